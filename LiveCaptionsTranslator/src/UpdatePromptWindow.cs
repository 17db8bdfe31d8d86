using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>
/// Offers an update with its notes. Accepting completes with true; declining or closing gives
/// false, which for a forced update means the program exits and for an optional one that this
/// version is skipped. restartDownload words it as a retry after a failed install.
/// </summary>
public sealed class UpdatePromptWindow : Window
{
    public UpdatePromptWindow(string latestVersion, string currentVersion, string notes, bool forced, bool restartDownload)
    {
        string title = restartDownload ? "更新没有完成" : forced ? "需要更新后继续使用" : "发现新版本";
        string description = restartDownload
            ? $"版本 {latestVersion} 没有安装成功，已下载的部分会保留，可以重新下载。"
            : $"当前版本 {currentVersion}，最新版本 {latestVersion}。" + (forced ? "这个版本必须更新，不更新将退出回音石。" : "");
        StackPanel content = DialogChrome.Apply(this, title, description, out _);

        // Each paragraph of the notes becomes a card: icon, title line and the lines below it.
        var cards = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        foreach (UpdateNotePresentation.Note note in UpdateNotePresentation.Parse(notes))
        {
            var card = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var icon = new Image { Width = 24, Height = 24, Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top, Source = HomeIconSources.Svg(note.Icon) };
            DockPanel.SetDock(icon, Dock.Left);
            card.Children.Add(icon);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = note.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (note.Description.Length > 0)
                text.Children.Add(DialogChrome.Text(this, note.Description));
            card.Children.Add(text);
            cards.Children.Add(card);
        }
        content.Children.Add(new ScrollViewer { Content = cards, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Button decline = DialogChrome.Button(this, forced ? "退出" : restartDownload ? "暂不更新" : "跳过此版本");
        decline.Click += (_, _) => NonBlockingWindow.Complete(this, false);
        Button accept = DialogChrome.Button(this, restartDownload ? "重新下载" : "立即更新", primary: true);
        accept.Click += (_, _) => NonBlockingWindow.Complete(this, true);
        DialogChrome.Actions(content, decline, accept);
        // Declining is never the default, so a stray Enter does not skip or exit.
        Loaded += (_, _) => Keyboard.Focus(accept);
    }
}
