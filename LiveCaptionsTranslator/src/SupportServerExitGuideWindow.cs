using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>
/// Guide shown when the server states with authority that this device's licence is no longer
/// active: what it means, what to do next, and a way to reach support. It is modal to its owner,
/// so the owner closes only after the user has read it.
/// </summary>
public sealed class SupportServerExitGuideWindow : Window
{
    private SupportServerExitGuideWindow()
    {
        StackPanel content = DialogChrome.Apply(this, "本机授权已停用",
            "服务器确认这台电脑的授权已经停用，识别、翻译和语音功能将无法继续使用。", out _);
        var steps = DialogChrome.Text(this,
            "1. 如果刚刚兑换或续费，请稍后重新登录账号，再查看余额。\n" +
            "2. 如果确认已经付款或兑换成功，请联系客服，并在客服窗口上传诊断日志。\n" +
            "本机保存的翻译记录不会被删除。");
        steps.Margin = new Thickness(0, 24, 0, 0);
        content.Children.Add(steps);

        Button support = DialogChrome.Button(this, "联系客服");
        support.Click += (_, _) =>
        {
            // Support opens beside the main window, so it stays after this guide and its owner
            // have closed.
            Window owner = Application.Current?.MainWindow is { IsVisible: true } main ? main : this;
            _ = NonBlockingWindow.ShowAsync("support", () => new SupportWindow("", "") { Owner = owner });
            Close();
        };
        Button done = DialogChrome.Button(this, "知道了", primary: true);
        done.Click += (_, _) => Close();
        DialogChrome.Actions(content, support, done);
        Loaded += (_, _) => Keyboard.Focus(done);
    }

    public static void ShowOwned(Window owner) =>
        new SupportServerExitGuideWindow { Owner = owner }.ShowDialog();
}
