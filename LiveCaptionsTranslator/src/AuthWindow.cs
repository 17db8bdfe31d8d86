using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>
/// The sign-in gate before the main window: sign in (a remembered login is filled in), register
/// with an e-mail code, or reset the password with an e-mail code. Registering and resetting also
/// sign in, so every success ends the dialog with true and a session in the client.
/// </summary>
public sealed class AuthWindow : Window
{
    private enum Mode { SignIn, Register, Reset }

    private readonly CommercialClient client = CommercialClient.Instance;
    private readonly EmailCodeCooldownController codeCooldown;
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock description, passwordLabel, status;
    private readonly TextBox emailBox, codeBox;
    private readonly PasswordBox passwordBox, confirmBox;
    private readonly FrameworkElement codeRow, confirmRow;
    private readonly CheckBox rememberBox;
    private readonly Button sendCodeButton, submitButton, switchButton, resetButton;
    private Mode mode = Mode.SignIn;
    private string? challengeId, challengeEmail;
    private bool busy, closing;

    public AuthWindow(Window? owner = null)
    {
        if (owner is not null) Owner = owner;
        // The description starts empty and SetMode fills it in, like the switch and submit button
        // captions.
        StackPanel content = DialogChrome.Apply(this, "登录回音石", "", out description, width: 620);
        if (owner is null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var kicker = new TextBlock { Text = "回音石 ECHO", FontSize = 11, Margin = new Thickness(0, 0, 0, 8) };
        AuthTypography.SetTracking(kicker, 2);
        // Inserted at index 0 so the kicker sits above everything DialogChrome.Apply put into the
        // panel.
        content.Children.Insert(0, kicker);

        emailBox = new TextBox { Style = (Style)FindResource("PasswordField") };
        Row(content, "邮箱", emailBox, out _);
        var codeGrid = new Grid();
        codeGrid.ColumnDefinitions.Add(new ColumnDefinition());
        codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        codeBox = new TextBox { Style = (Style)FindResource("PasswordField") };
        sendCodeButton = new Button { Content = "发送验证码", Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("PasswordInline") };
        Grid.SetColumn(sendCodeButton, 1);
        codeGrid.Children.Add(codeBox);
        codeGrid.Children.Add(sendCodeButton);
        codeRow = Row(content, "验证码", codeGrid, out _);
        passwordBox = new PasswordBox { Style = (Style)FindResource("PasswordSecretField") };
        Row(content, "密码", passwordBox, out passwordLabel);
        confirmBox = new PasswordBox { Style = (Style)FindResource("PasswordSecretField") };
        confirmRow = Row(content, "确认密码", confirmBox, out _);
        rememberBox = new CheckBox { Content = "记住登录", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(rememberBox);
        status = new TextBlock { Style = (Style)FindResource("PasswordStatus"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(status);

        switchButton = DialogChrome.Button(this, "");
        resetButton = DialogChrome.Button(this, "忘记密码");
        submitButton = DialogChrome.Button(this, "", primary: true);
        // Enter submits from any field, so Submit_Click guards against a second submit with busy.
        submitButton.IsDefault = true;
        DialogChrome.Actions(content, switchButton, resetButton, submitButton);

        // The controller reads the closing flag through this delegate rather than a copy, so it
        // sees the window closing.
        codeCooldown = new EmailCodeCooldownController(() => closing);
        sendCodeButton.Click += SendCode_Click;
        submitButton.Click += Submit_Click;
        switchButton.Click += (_, _) => SetMode(mode == Mode.SignIn ? Mode.Register : Mode.SignIn);
        resetButton.Click += (_, _) => SetMode(Mode.Reset);
        // A code belongs to the address it was sent to, so editing the address drops it.
        emailBox.TextChanged += (_, _) =>
        {
            if (challengeId is null || string.Equals(challengeEmail, emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            challengeId = challengeEmail = null;
            codeBox.Clear();
        };
        Closing += (_, _) =>
        {
            // Set first, so every handler whose await ends after the cancellation below writes
            // nothing and re-enables nothing.
            closing = true;
            lifetime.Cancel();
            codeCooldown.CancelAll();
        };
        // Disposed only after Closing has cancelled it, since pending requests still hold its
        // token until then.
        Closed += (_, _) => lifetime.Dispose();

        // Filled before SetMode(SignIn), which keeps the password box in sign-in mode, so the
        // remembered password survives.
        if (client.TryLoadRememberedLogin(out string? email, out string? password))
        {
            emailBox.Text = email;
            passwordBox.Password = password;
        }
        SetMode(Mode.SignIn);
        Loaded += (_, _) => Keyboard.Focus(string.IsNullOrEmpty(emailBox.Text) ? emailBox : passwordBox);
    }

    /// <summary>
    /// Returns the whole row so SetMode can collapse label and field together; the caption comes
    /// out so the label can be renamed.
    /// </summary>
    private FrameworkElement Row(Panel panel, string label, FrameworkElement field, out TextBlock caption)
    {
        var row = new StackPanel();
        caption = new TextBlock { Text = label, Style = (Style)FindResource("PasswordLabel"), Margin = new Thickness(0, 12, 0, 4) };
        row.Children.Add(caption);
        row.Children.Add(field);
        panel.Children.Add(row);
        return row;
    }

    private void SetMode(Mode next)
    {
        mode = next;
        bool signIn = next == Mode.SignIn;
        Title = signIn ? "登录回音石" : next == Mode.Register ? "注册账号" : "重置密码";
        description.Text = signIn ? "登录后即可使用识别、翻译和语音功能。"
            : next == Mode.Register ? "用邮箱验证码注册，注册后自动登录。"
            : "验证码会发送到账号邮箱，设置新密码后自动登录；其他设备的旧登录会失效。";
        codeRow.Visibility = confirmRow.Visibility = signIn ? Visibility.Collapsed : Visibility.Visible;
        rememberBox.Visibility = signIn ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed, so the action row keeps its layout when the button is not
        // offered.
        resetButton.Visibility = signIn ? Visibility.Visible : Visibility.Hidden;
        passwordLabel.Text = next == Mode.Reset ? "新密码" : "密码";
        submitButton.Content = signIn ? "登录" : next == Mode.Register ? "注册并登录" : "重置并登录";
        switchButton.Content = signIn ? "注册账号" : "返回登录";
        // A code was sent for one purpose, so switching between register and reset drops it.
        challengeId = challengeEmail = null;
        codeBox.Clear();
        confirmBox.Clear();
        // Register and reset start with an empty new password; sign-in keeps what was typed or
        // remembered.
        if (!signIn) passwordBox.Clear();
        status.Text = "";
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        string email = emailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email)) { status.Text = "请先填写邮箱。"; return; }
        // A disabled button means a send or a cooldown is running.
        if (!sendCodeButton.IsEnabled || closing) return;
        sendCodeButton.IsEnabled = false;
        bool cooldownStarted = false;
        // Captured before the await, so the reply can be checked against the mode in force when it
        // arrives.
        Mode purpose = mode;
        status.Text = "正在发送验证码…";
        try
        {
            AccountChallengeReply reply = await client.BeginAccountEmailChallengeAsync(
                email, purpose == Mode.Register ? "register" : "reset_password", lifetime.Token);
            // A reply for another mode or an edited address is dropped.
            if (closing || mode != purpose || !string.Equals(email, emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            if (!reply.Success || string.IsNullOrWhiteSpace(reply.ChallengeId))
            {
                // A null error is passed as an empty string, so AccountError always gets a code.
                status.Text = AccountUiSupport.AccountError(reply.Error ?? "", reply.RetryAfterSeconds);
                // Only a rate limit with a positive wait starts the cooldown; any other failure
                // leaves the button enabled for a retry.
                if (reply.Error == "rate_limited" && reply.RetryAfterSeconds > 0)
                {
                    codeCooldown.Start(sendCodeButton, reply.RetryAfterSeconds);
                    cooldownStarted = true;
                }
                return;
            }
            challengeId = reply.ChallengeId;
            challengeEmail = email;
            status.Text = "验证码已发送，请检查邮箱。";
            codeCooldown.Start(sendCodeButton, reply.RetryAfterSeconds);
            cooldownStarted = true;
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            if (!closing) status.Text = AccountUiSupport.AccountError("service_unavailable");
        }
        finally
        {
            // Once a cooldown has started it owns the button, so it is re-enabled here only when
            // none was started.
            if (!cooldownStarted && !closing) sendCodeButton.IsEnabled = true;
        }
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (busy || closing) return;
        string email = emailBox.Text.Trim();
        string password = passwordBox.Password;
        if (string.IsNullOrWhiteSpace(email)) { status.Text = "请填写邮箱。"; return; }
        if (mode == Mode.SignIn && password.Length == 0) { status.Text = "请填写密码。"; return; }
        if (mode != Mode.SignIn)
        {
            // Register and reset need a code sent to this address in this mode; editing the
            // address or switching mode clears it.
            if (challengeId is null) { status.Text = "请先发送邮箱验证码。"; return; }
            if (AccountUiSupport.ValidateNewPassword(password) is { } invalid) { status.Text = invalid; return; }
            if (password != confirmBox.Password) { status.Text = "两次输入的密码不一致。"; return; }
        }
        busy = true;
        submitButton.IsEnabled = false;
        status.Text = mode == Mode.SignIn ? "正在登录…" : "正在提交…";
        try
        {
            AccountSessionReply? reply = mode switch
            {
                Mode.SignIn => await client.LoginAccountAsync(email, password, lifetime.Token, rememberBox.IsChecked == true),
                Mode.Register => await client.RegisterAccountAsync(challengeId!, codeBox.Text.Trim(), password, lifetime.Token),
                _ => await client.ResetAccountPasswordAsync(challengeId!, codeBox.Text.Trim(), password, lifetime.Token),
            };
            if (closing) return;
            // Register and reset sign in as well, so success needs both a successful reply and a
            // session in the client.
            if (reply is not { Success: true } || !client.HasAccountSession)
            {
                status.Text = AccountUiSupport.AccountError(reply?.Error ?? "");
                return;
            }
            // Set before completing, so the finally block leaves the submit button disabled.
            closing = true;
            NonBlockingWindow.Complete(this, true);
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            if (!closing) status.Text = AccountUiSupport.AccountError("service_unavailable");
        }
        finally
        {
            busy = false;
            if (!closing) submitButton.IsEnabled = true;
        }
    }
}
