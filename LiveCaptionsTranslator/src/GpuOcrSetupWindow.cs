/*
 * Runs a borderless dialog that downloads, prepares and warms up the GPU OCR component for one
 * language. The Install click resets the engine, prepares the component, then warms it up.
 * Download progress reaches the window through WindowProgress, which moves each report onto the UI
 * thread. Success completes the window with true. Skip completes it with false after setting one
 * of two request flags for the caller. The click handler and the Closed handler share the working
 * and closed flags and one cancellation source, and whichever finishes last disposes that source.
 */
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Input;
using System;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO;
using System.Threading;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.presentation;
using Application = System.Windows.Application;

namespace LiveCaptionsTranslator;

internal sealed class GpuOcrSetupWindow : Window
{
    private readonly TextBlock status, detail;
    private readonly ProgressBar progress;
    private readonly Button install, skip;
    /// <summary>
    /// Closing the window cancels this source, which stops a running preparation. It is disposed by
    /// the Closed handler when idle, or by the install handler's finally when closed mid-work, so
    /// it is never disposed while still being awaited.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// working blocks a second install run and gates progress updates, and closed stops any UI
    /// writes after the window is gone.
    /// </summary>
    private bool working, closed;
    internal bool SkipRequested { get; private set; }
    internal bool SwitchToLightRequested { get; private set; }

    public GpuOcrSetupWindow(string language, GpuChatOcr engine, bool gpuFailed = false)
    {
        Title = "准备增强识别";
        Width = 740;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/GameVoiceCN;component/src/presentation/Beta13DialogStyles.xaml", UriKind.Relative) });
        FontFamily = (FontFamily)FindResource("HomeUiFont");

        var root = new Border { Margin = new Thickness(90, 62, 90, 90), Padding = new Thickness(28), Background = (Brush)FindResource("BetaDialogBackground"), CornerRadius = new CornerRadius(32) };
        RoundedSurface.SetClipToRadius(root, true);
        var frame = new Grid();
        // This copy of the surface sits behind root with the same margin and radius and carries
        // only the drop shadow. It ignores clicks.
        frame.Children.Add(new Border { Margin = root.Margin, CornerRadius = root.CornerRadius, Background = root.Background, IsHitTestVisible = false, Effect = new DropShadowEffect { Color = Color.FromRgb(16, 20, 24), Opacity = .18, BlurRadius = 50, ShadowDepth = 14, Direction = 270 } });
        frame.Children.Add(root);
        Content = frame;
        var stack = new StackPanel();
        root.Child = stack;

        var header = new Grid();
        PrototypeDialog.SetIsDragHandle(header, true);
        stack.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "准备增强识别", Style = (Style)FindResource("BetaDialogTitle"), FontSize = 24, Margin = new Thickness(0, 0, 32, 0) });
        var close = new Button { Content = "×", ToolTip = "关闭", Style = (Style)FindResource("BetaDialogClose"), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        header.Children.Add(close);

        // Sizes are shown in MiB, so 157,286,400 missing bytes display as 150.0 MB, and zero means
        // everything is already downloaded.
        long missing = engine.Component.MissingDownloadBytes(language);
        detail = new TextBlock
        {
            Text = gpuFailed ? "GPU 暂不可用，请重试或切换轻量识别。" :
                missing == 0 ? "组件已下载，准备后即可使用。" :
                $"还需下载 {missing / 1_048_576.0:F1} MB。关闭后可继续下载，中英日共用组件。",
            Style = (Style)FindResource("BetaDialogDescription"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        };
        stack.Children.Add(detail);
        status = new TextBlock { Text = "等待准备", FontSize = 13, Margin = new Thickness(0, 24, 0, 10), Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 30)) };
        stack.Children.Add(status);
        progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 30)), Background = new SolidColorBrush(Color.FromRgb(235, 231, 223)), Visibility = Visibility.Collapsed };
        stack.Children.Add(progress);
        var actions = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        skip = new Button { Content = gpuFailed ? "切换轻量识别" : "本次仅用语音", Height = 42, Style = (Style)FindResource("BetaDialogButton") };
        skip.Click += (_, _) =>
        {
            // gpuFailed is the captured parameter, which a failed attempt sets to true. After a
            // failure an idle skip means switch to light recognition. During a download, when the
            // button reads as cancel, the same click sets SkipRequested instead. Exactly one of
            // the two flags ends up true.
            SwitchToLightRequested = !working && gpuFailed;
            SkipRequested = !SwitchToLightRequested;
            NonBlockingWindow.Complete(this, false);
        };
        install = new Button { Content = missing > 0 ? "下载并启用" : "开始准备", Height = 42, Style = (Style)FindResource("BetaDialogPrimary") };
        Grid.SetColumn(install, 2);
        actions.Children.Add(skip); actions.Children.Add(install);
        stack.Children.Add(actions);

        install.Click += async (_, _) =>
        {
            if (working)
                return;
            working = true;
            install.IsEnabled = false;
            install.Content = "正在准备…";
            skip.Content = "取消下载";
            progress.Visibility = Visibility.Visible;
            status.Text = "正在连接";
            progress.IsIndeterminate = true;
            try
            {
                // The engine is reset before preparing so the warm-up starts from a fresh state.
                await engine.ResetAsync(lifetime.Token);
                await engine.Component.PrepareAsync(language, new WindowProgress(this), lifetime.Token, gpuFailed);
                // The window may have closed during the await, so nothing is written to it
                // afterwards.
                if (closed)
                    return;
                status.Text = "正在加载 GPU";
                detail.Text = "组件已就绪，正在启动增强识别。";
                install.Content = "正在加载…";
                progress.IsIndeterminate = true;
                var warmup = await engine.WarmUpAsync(language, lifetime.Token);
                // A warm-up error becomes an exception so it goes through the same failure display
                // as a failed download.
                if (!string.IsNullOrEmpty(warmup.Error))
                    throw new InvalidOperationException(warmup.Error);
                if (!closed)
                    NonBlockingWindow.Complete(this, true);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (closed)
                    return;
                // InvalidDataException is shown as a verification failure, and HTTP or IO errors
                // as a download failure whose progress is kept. Anything else is shown as not
                // finished.
                status.Text = ex is InvalidDataException ? "组件校验失败" : ex is HttpRequestException || ex is IOException ? "下载失败" : "准备未完成";
                detail.Text = ex is HttpRequestException || ex is IOException ? "下载进度已保留，请检查网络后重试，或切换轻量识别。" : "请重试或切换轻量识别。";
                progress.IsIndeterminate = false;
                progress.Value = 0;
                install.Content = "重试";
                skip.Content = "切换轻量识别";
                // Marks the attempt as failed, so the next skip click requests the light engine.
                gpuFailed = true;
            }
            finally
            {
                working = false;
                // If the window closed during the run, the Closed handler skipped disposal because
                // working was still true, so it happens here.
                if (!closed)
                    install.IsEnabled = true;
                else
                    lifetime.Dispose();
            }
        };
        EchoMotion.SetDialog(this, true);
        Loaded += (_, _) => Keyboard.Focus(install);
        Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            if (!working)
                lifetime.Dispose();
        };
    }

    private void ShowProgress(GpuOcrProgress update)
    {
        if (closed || !working) return;
        progress.IsIndeterminate = update.Preparing || update.Total == 0;
        // The percentage is clamped to 0–100, so 50 MiB of 200 MiB gives 25 and the status reads
        // the stage followed by "· 25%".
        progress.Value = update.Total == 0 ? 0 : Math.Clamp(update.Downloaded * 100.0 / update.Total, 0, 100);
        status.Text = update.Stage + (progress.IsIndeterminate ? "" : $" · {progress.Value:F0}%");
        install.Content = update.Stage + "…";
        if (!update.Preparing && update.Total > 0)
        {
            long remaining = Math.Max(0, update.Total - update.Downloaded);
            double speed = update.BytesPerSecond;
            // At 2,097,152 B/s this shows "2.0 MB/s", and at 512,000 B/s it shows "500 KB/s".
            string rate = speed > 0
                ? speed >= 1_048_576 ? $" · {speed / 1_048_576:F1} MB/s" : $" · {speed / 1024:F0} KB/s"
                : "";
            double seconds = speed > 0 ? remaining / speed : 0;
            // For example, 100 MiB left at 1 MiB/s is 100 seconds, which rounds up to 2 minutes.
            // Under 60 seconds shows a less-than-a-minute note, and a day or more, or unknown
            // speed, shows no estimate.
            string eta = seconds > 0 && seconds < 86_400
                ? seconds < 60 ? " · 预计不到 1 分钟" : $" · 预计 {Math.Ceiling(seconds / 60):F0} 分钟"
                : "";
            detail.Text = $"剩余 {remaining / 1_048_576.0:F1} MB{rate}{eta}";
        }
        else if (update.Preparing)
            detail.Text = update.Stage.StartsWith("重新连接") ? "已保留下载进度，正在尝试重新连接。" :
                update.Stage == "正在切换下载源" ? "当前下载较慢，正在尝试备用来源，进度已保留。" :
                update.Stage == "正在校验" ? "正在检查已下载的组件是否完整。" :
                update.Stage == "正在安装" ? "正在安装已校验的组件，请稍候。" : "正在连接下载源，已下载的进度会保留。";
    }

    /// <summary>
    /// Reports may come from a background thread. Invoke runs ShowProgress on the UI thread and
    /// blocks the reporter until it returns.
    /// </summary>
    private sealed class WindowProgress(GpuOcrSetupWindow owner) : IProgress<GpuOcrProgress>
    {
        public void Report(GpuOcrProgress update)
        {
            if (owner.Dispatcher.CheckAccess())
                owner.ShowProgress(update);
            else owner.Dispatcher.Invoke(() => owner.ShowProgress(update));
        }
    }
}
