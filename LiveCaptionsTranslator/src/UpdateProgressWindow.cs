using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>
/// Shows an update download as it runs, with pause and resume through the download control.
/// Cancelling or closing raises DownloadCancellationRequested; the window stays until the caller
/// hands over to the updater or gives up, and CloseForHandoff closes it without asking to cancel.
/// </summary>
public sealed class UpdateProgressWindow : Window
{
    private readonly UpdateDownloadControl control;
    private readonly TextBlock status, detail;
    private readonly ProgressBar progress;
    private readonly Button pause, cancel;
    private bool handoff, closed;

    public event Action? DownloadCancellationRequested;

    public UpdateProgressWindow(string notes, UpdateDownloadControl control)
    {
        this.control = control;
        StackPanel content = DialogChrome.Apply(this, "正在更新回音石",
            "下载完成并校验后会自动安装，回音石将短暂退出并重新启动。", out _);
        // The first note's title tells what this update is about while it downloads.
        var summary = DialogChrome.Text(this, UpdateNotePresentation.Parse(notes)[0].Title);
        summary.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(summary);
        status = new TextBlock { Text = "正在连接", FontSize = 13, Margin = new Thickness(0, 24, 0, 10), Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 30)) };
        content.Children.Add(status);
        progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, IsIndeterminate = true, BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 30)), Background = new SolidColorBrush(Color.FromRgb(235, 231, 223)) };
        content.Children.Add(progress);
        detail = DialogChrome.Text(this, "");
        detail.Margin = new Thickness(0, 10, 0, 0);
        content.Children.Add(detail);

        pause = DialogChrome.Button(this, "暂停");
        pause.Click += (_, _) =>
        {
            if (control.IsPaused) control.Resume();
            else control.Pause();
            ShowPaused(control.IsPaused);
        };
        cancel = DialogChrome.Button(this, "取消更新");
        cancel.Click += (_, _) => Close();
        DialogChrome.Actions(content, cancel, pause);
        Closed += (_, _) => closed = true;
    }

    /// <summary>Closing other than by handoff asks the caller to cancel the download.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!handoff && !e.Cancel)
        {
            // The cancellation comes first, so a paused download wakes up to it and ends.
            DownloadCancellationRequested?.Invoke();
            control.Resume();
        }
    }

    public void Report(UpdateDownloadProgress value)
    {
        if (closed || handoff) return;
        bool known = value.TotalBytes is > 0;
        progress.IsIndeterminate = !known || value.Stage is UpdateDownloadStage.Connecting or UpdateDownloadStage.Verifying;
        if (known)
            progress.Value = Math.Clamp(value.BytesReceived * 100.0 / value.TotalBytes!.Value, 0, 100);
        // A pause the user chose wins over whatever stage the downloader reports meanwhile.
        if (control.IsPaused)
        {
            ShowPaused(true);
            return;
        }
        status.Text = value.Stage switch
        {
            UpdateDownloadStage.Connecting => "正在连接",
            UpdateDownloadStage.Downloading => known ? $"正在下载 · {progress.Value:F0}%" : "正在下载",
            UpdateDownloadStage.Verifying => "正在校验更新包",
            UpdateDownloadStage.Paused => "已暂停",
            UpdateDownloadStage.Retrying => $"网络中断，{Math.Ceiling(value.RetryAfter?.TotalSeconds ?? 0):F0} 秒后第 {value.Attempt + 1} 次重试",
            _ => status.Text
        };
        if (value.Stage != UpdateDownloadStage.Downloading)
            return;
        string size = $"{value.BytesReceived / 1_048_576.0:F1} MB" + (known ? $" / {value.TotalBytes!.Value / 1_048_576.0:F1} MB" : "");
        string rate = value.BytesPerSecond >= 1_048_576 ? $" · {value.BytesPerSecond / 1_048_576:F1} MB/s"
            : value.BytesPerSecond > 0 ? $" · {value.BytesPerSecond / 1024:F0} KB/s" : "";
        string eta = value.EstimatedRemaining is { } remaining && remaining < TimeSpan.FromDays(1)
            ? remaining.TotalSeconds < 60 ? " · 预计不到 1 分钟" : $" · 预计 {Math.Ceiling(remaining.TotalMinutes):F0} 分钟"
            : "";
        detail.Text = size + rate + eta;
    }

    /// <summary>The download is complete; nothing can be paused or cancelled any more.</summary>
    public void ShowLaunching()
    {
        if (closed) return;
        status.Text = "正在启动更新程序…";
        detail.Text = "";
        progress.IsIndeterminate = true;
        pause.IsEnabled = cancel.IsEnabled = false;
    }

    /// <summary>Safe to call more than once.</summary>
    public void CloseForHandoff()
    {
        handoff = true;
        if (!closed) Close();
    }

    private void ShowPaused(bool paused)
    {
        pause.Content = paused ? "继续" : "暂停";
        if (paused) status.Text = "已暂停，继续时从已下载的位置接着下载";
    }
}
