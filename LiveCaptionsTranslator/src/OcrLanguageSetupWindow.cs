/*
 * Shows a borderless dialog that offers to install a Windows text-recognition language component,
 * reports its progress and then checks that recognition works. A successful check completes the
 * dialog with true, and the skip button completes it with false. Install_Click runs the whole
 * flow: it calls InstallAsync, switches to a re-check mode when a restart is required, and
 * otherwise calls VerifyAsync. The working, closeRequested, closed and awaitingRestart flags are
 * shared by the click, Closing and Closed handlers, and the lifetime token ties all pending work
 * to the window. A close attempted during work is held back until the click handler unwinds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>
/// Native, non-blocking setup dialog.  Parent windows remain interactive and
/// dialogs do not form a modal owner chain.
/// </summary>
internal sealed class OcrLanguageSetupWindow : Window
{
    /// <summary>
    /// Set only by the skip button, so a caller can tell an explicit skip apart from other ways the
    /// dialog ends.
    /// </summary>
    internal bool SkipRequested { get; private set; }

    /// <summary>
    /// Settable so a caller can replace the default installer. The result's Success,
    /// RestartRequired and Error values decide which branch Install_Click takes.
    /// </summary>
    internal Func<IProgress<OcrInstallProgress>, CancellationToken, Task<OcrInstallProgress>> InstallAsync { get; set; }

    /// <summary>
    /// Called after an install that needs no restart, and on every re-check. While awaitingRestart
    /// is set, false keeps the waiting state instead of raising an error.
    /// </summary>
    internal Func<CancellationToken, Task<bool>> VerifyAsync { get; set; }

    private readonly TextBlock status;

    private readonly TextBlock detail;

    private readonly ProgressBar progress;

    private readonly Button install;

    private readonly Button skip;

    /// <summary>
    /// Cancelled by OnClosing during work, and cancelled and disposed in Closed, so pending install
    /// and verify calls observe the shutdown.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

    /// <summary>
    /// True from the start of Install_Click until its finally block. It blocks re-entrant clicks
    /// and makes OnClosing hold back the close.
    /// </summary>
    private bool working;

    /// <summary>
    /// Set when a close is attempted during work. After that, progress updates and results stop
    /// changing the UI, and the finally block closes the window again.
    /// </summary>
    private bool closeRequested;

    /// <summary>
    /// Set in Closed, so the finally block neither touches controls nor calls Close on a closed
    /// window.
    /// </summary>
    private bool closed;

    /// <summary>
    /// Once set, later clicks skip the installer and only re-check, so nothing is downloaded twice.
    /// </summary>
    private bool awaitingRestart;

    internal OcrLanguageSetupWindow(
        string language,
        Func<CancellationToken, Task<bool>> verify)
    {
        VerifyAsync = verify;
        // The lambda captures language, so the default installer always targets the language this
        // dialog was built for.
        InstallAsync = (updates, token) =>
            WindowsOcrLanguageInstaller.InstallAsync(language, updates, token);
        Title = "准备聊天识别组件";
        Width = 740;
        SizeToContent = System.Windows.SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency with WindowStyle None. The transparent background
        // lets the rounded surface and its shadow margins show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                "/GameVoiceCN;component/src/presentation/Beta13DialogStyles.xaml",
                UriKind.Relative)
        });
        FontFamily = (System.Windows.Media.FontFamily)FindResource("HomeUiFont");

        Grid frame = new Grid();
        // The wide margins leave room inside the transparent window for the shadow's 90 blur
        // radius and its downward depth of 20.
        Border surface = new Border
        {
            Margin = new Thickness(90, 62, 90, 118),
            Padding = new Thickness(32),
            Background = (System.Windows.Media.Brush)FindResource("BetaDialogBackground"),
            CornerRadius = new CornerRadius(36)
        };
        RoundedSurface.SetClipToRadius(surface, true);
        // The shadow sits on a separate border under the surface, with the same geometry, so the
        // effect is not on the element marked for clipping. Hit testing is off, so clicks reach
        // the surface.
        Border shadow = new Border
        {
            Margin = surface.Margin,
            Background = surface.Background,
            CornerRadius = surface.CornerRadius,
            IsHitTestVisible = false,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(16, 20, 24),
                Opacity = .20,
                BlurRadius = 90,
                ShadowDepth = 20,
                Direction = 270
            }
        };
        frame.Children.Add(shadow);
        frame.Children.Add(surface);
        StackPanel root = new StackPanel();
        surface.Child = root;

        Grid header = new Grid();
        // The window has no title bar, so the header serves as the drag area.
        PrototypeDialog.SetIsDragHandle(header, true);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = $"准备{WindowsOcrLanguage.DisplayName(language)}聊天识别",
            Style = (Style)FindResource("BetaDialogTitle"),
            FontSize = 24,
            Margin = new Thickness(0, 0, 36, 0),
            TextWrapping = TextWrapping.Wrap
        });
        Button close = new Button
        {
            Content = "×",
            ToolTip = "关闭",
            Style = (Style)FindResource("BetaDialogClose"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        // Close goes through OnClosing, so during work this button only asks the work to stop.
        close.Click += (_, _) => Close();
        header.Children.Add(close);

        detail = new TextBlock
        {
            Text = "首次使用需要安装 Windows 文字识别组件，安装后可重复使用。",
            Style = (Style)FindResource("BetaDialogDescription"),
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        root.Children.Add(detail);
        status = new TextBlock
        {
            Text = "等待安装",
            FontSize = 13,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 60, 90)),
            Margin = new Thickness(0, 24, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        root.Children.Add(status);
        progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 6,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 60, 90)),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 231, 223)),
            BorderThickness = new Thickness(0),
            Visibility = Visibility.Collapsed
        };
        root.Children.Add(progress);

        Grid actions = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        // Columns 0 and 2 split the width equally with a 12-pixel gap. Skip stays in column 0 by
        // default.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        skip = new Button
        {
            Content = "本次仅用语音",
            Height = 44,
            Style = (Style)FindResource("BetaDialogButton")
        };
        skip.Click += (_, _) =>
        {
            SkipRequested = true;
            NonBlockingWindow.Complete(this, false);
        };
        install = new Button
        {
            Content = "安装组件",
            Height = 44,
            Style = (Style)FindResource("BetaDialogPrimary")
        };
        install.Click += Install_Click;
        Grid.SetColumn(install, 2);
        actions.Children.Add(skip);
        actions.Children.Add(install);
        root.Children.Add(actions);

        // Without a capability tag there is no automatic install, so skip and close are the only
        // actions left.
        if (WindowsOcrLanguage.CapabilityTag(language) is null)
        {
            install.IsEnabled = false;
            status.Text = "Windows 暂不支持自动安装这个语言的组件。";
        }

        Content = frame;
        EchoMotion.SetDialog(this, true);
        // Focus goes to install when it is enabled, otherwise to skip.
        Loaded += (_, _) => Keyboard.Focus(install.IsEnabled ? install : skip);
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // The flag is set before cancelling, so progress callbacks and the finally block
            // already see the window as closed.
            closed = true;
            lifetime.Cancel();
            lifetime.Dispose();
        };
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click while an install or check is running.
        if (working) return;
        working = true;
        install.IsEnabled = skip.IsEnabled = false;
        install.Content = "正在安装…";
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = true;
        detail.Text = awaitingRestart
            ? "正在检查已安装的组件是否可用，不会重复下载。"
            : "请允许 Windows 安装确认。组件由 Windows 官方服务下载，不会上传聊天截图。";
        try
        {
            // In re-check mode the installer is not called again. A locally built result goes
            // through the same checks as an installer result.
            OcrInstallProgress result = awaitingRestart
                ? new OcrInstallProgress("重新检测组件", null, false, true, false, null)
                : await InstallAsync(new Progress<OcrInstallProgress>(update =>
                {
                    // Updates that arrive after a close request are dropped.
                    if (closed || closeRequested) return;
                    // A Percent of 45 shows "Stage · 45%" and a determinate bar. A null Percent
                    // shows the stage alone and switches the bar to indeterminate.
                    status.Text = update.Percent is int p
                        ? $"{update.Stage} · {p}%"
                        : update.Stage;
                    progress.IsIndeterminate = update.Percent is null;
                    if (update.Percent is int value)
                        progress.Value = Math.Clamp(value, 0, 100);
                }), lifetime.Token);
            // The window may have started closing during the await. Returning here leaves the
            // close to the finally block.
            if (closed || closeRequested) return;
            // A failed result is raised as an exception so the catch shows it with the retry
            // label. A null Error is replaced by a generic message.
            if (!result.Success)
                throw new InvalidOperationException(
                    result.Error ?? "组件安装未完成，请重试。");

            // The dialog stays open and offers a re-check. The finally block re-enables both
            // buttons.
            if (result.RestartRequired)
            {
                awaitingRestart = true;
                status.Text = "组件已安装，等待 Windows 重启";
                detail.Text =
                    "重启电脑后即可启用聊天识别。现在可以先使用语音识别，也可以重新检测组件。";
                progress.IsIndeterminate = false;
                progress.Value = 100;
                install.Content = "重新检测";
                return;
            }

            status.Text = "正在确认文字识别组件";
            bool verified = await VerifyAsync(lifetime.Token);
            if (!verified)
            {
                // In re-check mode a failed check is expected until a reboot, so the waiting state
                // is restored instead of showing an error.
                if (awaitingRestart)
                {
                    status.Text = "组件已安装，等待 Windows 重启";
                    detail.Text =
                        "重启电脑后即可启用聊天识别。现在可以先使用语音识别，也可以重新检测组件。";
                    progress.IsIndeterminate = false;
                    progress.Value = 100;
                    install.Content = "重新检测";
                    return;
                }
                throw new InvalidOperationException(
                    "Windows 尚未提供这个语言的识别引擎。请重试，或重启后再使用聊天识别。");
            }
            status.Text = "组件已就绪";
            progress.IsIndeterminate = false;
            progress.Value = 100;
            install.Content = "已就绪";
            // Cleared before completing, so if completing the dialog closes the window, OnClosing
            // lets the close go through instead of holding it back.
            working = false;
            NonBlockingWindow.Complete(this, true);
            return;
        }
        catch (OperationCanceledException)
        {
            // Only cancellation of the lifetime token is expected here. The UI is left as it is,
            // and the finally block handles the close.
            return; // Dialog closed while an explicit install was in progress.
        }
        catch (Exception ex)
        {
            // Errors are not shown once the window is closing.
            if (!closed && !closeRequested)
            {
                status.Text = "安装未完成";
                detail.Text = ex.Message;
                progress.IsIndeterminate = false;
                progress.Value = 0;
                install.Content = "重试安装";
            }
        }
        finally
        {
            working = false;
            if (!closed)
            {
                install.IsEnabled = skip.IsEnabled = true;
                // The close held back by OnClosing is issued again now that working is false, so
                // it goes through.
                if (closeRequested) Close();
            }
        }
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closes while idle are not interfered with.
        if (!working) return;
        // Closing during work is cancelled and replaced by cancelling the token. Install_Click's
        // finally block then closes the window once the work unwinds.
        e.Cancel = true;
        closeRequested = true;
        lifetime.Cancel();
        status.Text = "正在停止组件安装…";
    }
}
