using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>What the user chose in the licence status prompt.</summary>
public enum ActivationStatusAction
{
    CheckAgain,
    SignInAgain,
}

/// <summary>
/// The licence status prompt shown when recognition may not start. A plain refusal or a network
/// failure only explains; a recoverable activation (statusCheckedOn given) also offers to sign in
/// again. Every choice completes through NonBlockingWindow with true and records Action; closing
/// leaves CheckAgain.
/// </summary>
public sealed class ActivationStatusWindow : Window
{
    public ActivationStatusAction Action { get; private set; } = ActivationStatusAction.CheckAgain;

    public ActivationStatusWindow(string message, bool isNetworkFailure = false, DateTime? statusCheckedOn = null)
    {
        string title = isNetworkFailure ? "无法连接授权服务"
            : statusCheckedOn is null ? "暂时无法开始识别" : "需要恢复本机激活";
        StackPanel content = DialogChrome.Apply(this, title, message, out _);
        if (statusCheckedOn is { } checkedOn)
        {
            var detail = DialogChrome.Text(this,
                $"授权状态检查于 {checkedOn:yyyy年M月d日}。重新登录账号可以恢复本机激活；也可以稍后再检查。");
            detail.Margin = new Thickness(0, 24, 0, 0);
            content.Children.Add(detail);
        }

        Button later = DialogChrome.Button(this, statusCheckedOn is null ? "知道了" : "稍后再检查", primary: statusCheckedOn is null);
        later.Click += (_, _) => Choose(ActivationStatusAction.CheckAgain);
        Button signIn = DialogChrome.Button(this, "重新登录", primary: true);
        signIn.Click += (_, _) => Choose(ActivationStatusAction.SignInAgain);
        if (statusCheckedOn is null)
            DialogChrome.Actions(content, later);
        else
            DialogChrome.Actions(content, later, signIn);
        Loaded += (_, _) => Keyboard.Focus(later);
    }

    private void Choose(ActivationStatusAction action)
    {
        Action = action;
        NonBlockingWindow.Complete(this, true);
    }
}
