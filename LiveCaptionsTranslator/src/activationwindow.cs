/*
 * Runs an account dialog in one of three modes: an overview with balance, recharge, sign-out and
 * an optional activation restore; an email change; or a password reset by emailed code. Code sends
 * go through SendCodeAsync, which tracks each send in flight so closing can cancel it and passes
 * button cooldown to a controller. Confirm actions go through RunAsync, which keeps one request at
 * a time. The shared closing flag stops late UI writes, and every exit path sets it before
 * finishing through NonBlockingWindow.Complete with a boolean result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using wpf = System.Windows.Controls;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Set to true only in Recharge_Click, just before the dialog completes with true, so it
        /// can be read after completion.
        /// </summary>
        public bool OpenRechargeRequested { get; private set; }

        /// <summary>
        /// SignOut_Click sets this to true, and CloseDialog sets it to whether the client no longer
        /// holds an account session.
        /// </summary>
        public bool SignOutRequested { get; private set; }

        /// <summary>
        /// The reset challenge comes from the password-reset send. The email-change challenge and
        /// the address it was sent to are saved together and cleared together on any edit of
        /// NewEmailBox.
        /// </summary>
        private string? resetChallengeId, newEmailChangeChallengeId, newEmailChallengeAddress;

        /// <summary>
        /// Incremented on every NewEmailBox edit. BeginEmailChange_Click captures it before sending
        /// and compares after: captured 3, user types a character making it 4, so the reply is
        /// discarded as stale.
        /// </summary>
        private int emailRevision;

        /// <summary>
        /// Source for the single RunAsync request in progress, or null when none is running.
        /// </summary>
        private CancellationTokenSource? requestCancellation;

        /// <summary>
        /// Holds each code send in flight, so closing can cancel them all. NewEmailBox's handler
        /// also checks it to tell whether a send was pending when the address changed.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<CancellationTokenSource> emailCodeRequests = new();
        private readonly EmailCodeCooldownController codeCooldown;

        /// <summary>
        /// Once closing is true, pending handlers stop writing status text and buttons are not
        /// re-enabled.
        /// </summary>
        private bool signedIn, closing;

        private readonly CommercialClient client;

        private readonly AccountDialogMode mode;

        /// <summary>
        /// Stops the masked and visible password boxes from echoing each other's change back in an
        /// endless loop.
        /// </summary>
        private bool synchronizingSecurityPassword;

        /// <summary>
        /// Read only by ConfirmAccount_Click, to route the confirm button to
        /// RestoreActivation_Click in overview mode.
        /// </summary>
        private readonly bool restoringActivation;

        public ActivationWindow() : this(AccountDialogMode.Overview)
        {
        }

        /// <summary>
        /// Restoring shows the account overview with a sign-in-again action: the device's
        /// activation is bound again by a fresh sign-in, and the dialog completes with true once a
        /// session exists.
        /// </summary>
        public ActivationWindow(bool restoringActivation) : this(AccountDialogMode.Overview)
        {
            this.restoringActivation = restoringActivation;
            // When false, the dialog stays exactly as overview mode built it, with the confirm
            // button collapsed. When true, the button is shown again and retitled for the restore
            // flow.
            if (!restoringActivation) return;
            AccountDialogTitle.Text = Title = "恢复本机激活";
            AccountDialogDescription.Text = "本机的激活状态需要重新确认。重新登录账号后即可继续使用识别功能。";
            ConfirmAccountButton.Content = "重新登录";
            ConfirmAccountButton.Visibility = Visibility.Visible;
        }

        public ActivationWindow(
            AccountDialogMode mode,
            CommercialClient? commercialClient = null)
        {
            InitializeComponent();
            client = commercialClient ?? CommercialClient.Instance;
            this.mode = mode;
            // Non-overview modes hide the overview panel and show only the panel for their mode.
            // Any mode other than Email gets the password labels and sizes.
            if (mode != AccountDialogMode.Overview)
            {
                AccountOverviewPanel.Visibility = Visibility.Collapsed;
                EmailChangePanel.Visibility =
                    mode == AccountDialogMode.Email
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                PasswordChangePanel.Visibility =
                    mode == AccountDialogMode.Password
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                AccountDialogTitle.Text =
                    mode == AccountDialogMode.Email
                        ? "更换邮箱"
                        : "修改密码";
                AccountDialogDescription.Text =
                    mode == AccountDialogMode.Email
                        ? "验证新邮箱后更换；其他设备需重新登录。"
                        : "验证码发送到当前账号邮箱。";
                Title = AccountDialogTitle.Text;
                Width = mode == AccountDialogMode.Email ? 560 : 440;
                ModalHeader.Height = mode == AccountDialogMode.Email ? 100 : 88;
                HeaderKicker.Visibility = mode == AccountDialogMode.Email
                    ? Visibility.Visible : Visibility.Collapsed;
                ConfirmAccountButton.Width = mode == AccountDialogMode.Email ? 104 : 80;
                ConfirmAccountButton.Content =
                    mode == AccountDialogMode.Email ? "确认更换邮箱" : "确认修改";
            }
            else
            {
                Width = 620;
                ConfirmAccountButton.Visibility = Visibility.Collapsed;
            }

            // Runs after the mode setup so that its widths and styles replace the ones set above.
            // Email ends up 740 wide and Password 620.
            if (mode != AccountDialogMode.Overview)
                ApplySecurityPrototype();
            // The lambda reads closing each time it is called, so the controller sees the flag's
            // current value rather than its value at construction.
            codeCooldown = new EmailCodeCooldownController(() => closing);
            // Each password field pairs a masked PasswordBox with a visible TextBox, found by the
            // name suffixes "Box" and "VisibleBox". While the visible one is shown, edits in
            // either box are mirrored into the other.
            foreach (var name in new[] { "PasswordResetNew", "PasswordResetConfirm" })
            {
                var masked = (wpf.PasswordBox)FindName(name + "Box");
                var visible = (TextBox)FindName(name + "VisibleBox");
                masked.PasswordChanged += (_, _) =>
                {
                    if (synchronizingSecurityPassword || visible.Visibility != Visibility.Visible) return;
                    synchronizingSecurityPassword = true;
                    try { visible.Text = masked.Password; }
                    finally { synchronizingSecurityPassword = false; }
                };
                visible.TextChanged += (_, _) =>
                {
                    if (synchronizingSecurityPassword || visible.Visibility != Visibility.Visible) return;
                    synchronizingSecurityPassword = true;
                    try { masked.Password = visible.Text; }
                    finally { synchronizingSecurityPassword = false; }
                };
            }
            // Any edit of the new address invalidates the saved challenge and the typed code. The
            // status hint appears only if there was a challenge or a pending send to invalidate.
            NewEmailBox.TextChanged += (_, _) =>
            {
                emailRevision++;
                bool hadChallengeOrSend =
                    newEmailChangeChallengeId != null || emailCodeRequests.Count > 0;
                newEmailChangeChallengeId = newEmailChallengeAddress = null;
                NewEmailCodeBox.Clear();
                if (hadChallengeOrSend)
                    StatusText.Text = "邮箱已改变，请重新发送验证码。";
            };
            // The balance request is fire-and-forget. RefreshAccountBalanceAsync catches the
            // expected network failures itself.
            signedIn = client.HasAccountSession;
            RefreshAccountState();
            if (signedIn) _ = RefreshAccountBalanceAsync();
            // Passwords are hidden first, which clears the plain-text boxes. The closing flag is
            // set before cancelling, so code resuming from a cancelled await already sees closing
            // as true.
            Closing += (_, _) =>
            {
                HideSecurityPasswords();
                closing = true;
                requestCancellation?.Cancel();
                foreach (var request in emailCodeRequests) request.Cancel();
                codeCooldown.CancelAll();
            };
        }

        private void RefreshAccountState()
        {
            CommercialClient client = this.client;
            signedIn = client.HasAccountSession;
            // A session with no known email shows a generic signed-in label instead of an empty
            // one.
            AccountEmailText.Text = signedIn ? client.AccountEmail ?? "已登录" : "尚未登录";
            PasswordResetEmailBox.Text = signedIn ? client.AccountEmail ?? "" : "";
            if (!signedIn) AccountBalanceText.Text = "账号余额：尚未登录";
        }

        /// <summary>
        /// Uses the default token, so this request is not cancelled when the dialog closes. A null
        /// status and the three listed exception types all produce the same "cannot sync" balance
        /// line.
        /// </summary>
        private async Task RefreshAccountBalanceAsync()
        {
            try
            {
                var status = await client.GetStatusAsync(default);
                AccountBalanceText.Text =
                    status == null
                        ? "账号余额：暂时无法同步"
                        : "账号余额：" + AccountUiSupport.FormatDuration(status.RemainingSeconds);
            }
            catch (Exception ex) when (
                ex is System.Net.Http.HttpRequestException ||
                ex is TaskCanceledException ||
                ex is InvalidOperationException)
            {
                AccountBalanceText.Text = "账号余额：暂时无法同步";
            }
        }

        private async void SendPasswordResetCode_Click(object sender, RoutedEventArgs e)
        {
            string email = PasswordResetEmailBox.Text;
            // PasswordResetEmailBox holds the account email filled in by RefreshAccountState. This
            // check gives an account-specific message before SendCodeAsync's generic empty check
            // is reached.
            if (string.IsNullOrWhiteSpace(email))
            {
                StatusText.Text = "当前账号没有可用的邮箱。";
                return;
            }
            // The challenge is requested with the purpose "reset_password", and its id is kept in
            // resetChallengeId for CompletePasswordReset_Click.
            await SendCodeAsync(SendPasswordResetCodeButton, email,
                token => client.BeginAccountEmailChallengeAsync(email, "reset_password", token),
                id => resetChallengeId = id);
        }

        private async void CompletePasswordReset_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: a challenge exists, the new password passes
            // ValidateNewPassword, then both entries match. The code itself is not checked
            // locally; the server judges it.
            if (resetChallengeId == null) { StatusText.Text = "请先发送邮箱验证码。"; return; }
            string? error = AccountUiSupport.ValidateNewPassword(PasswordResetNewBox.Password);
            if (error != null) { StatusText.Text = error; return; }
            if (PasswordResetNewBox.Password != PasswordResetConfirmBox.Password)
            {
                StatusText.Text = "两次输入的密码不一致。";
                return;
            }
            await RunAsync(async token =>
            {
                // resetChallengeId is read when the lambda runs, after RunAsync has started, not
                // when the click happened.
                AccountSessionReply reply = await client.ResetAccountPasswordAsync(
                    resetChallengeId, PasswordResetCodeBox.Text, PasswordResetNewBox.Password, token);
                if (!reply.Success)
                {
                    StatusText.Text = AccountUiSupport.AccountError(reply.Error);
                    return;
                }
                // The challenge is cleared on success, so a second reset needs a freshly sent
                // code.
                resetChallengeId = null;
                PasswordResetCodeBox.Clear();
                PasswordResetNewBox.Clear();
                PasswordResetConfirmBox.Clear();
                HideSecurityPasswords();
                StatusText.Text = "密码已修改，其他设备的旧登录已失效。";
            });
        }

        /// <summary>
        /// Disables the button for the whole send. In finally, the button is re-enabled only if no
        /// cooldown was started; otherwise the cooldown controller takes over the button.
        /// isCurrent, when given, rejects replies that arrive after the input they were sent for
        /// has changed.
        /// </summary>
        private async Task SendCodeAsync(
            Button button,
            string email,
            Func<CancellationToken, Task<AccountChallengeReply>> send,
            Action<string> saveChallenge,
            Func<bool>? isCurrent = null)
        {
            if (string.IsNullOrWhiteSpace(email)) { StatusText.Text = "请先填写邮箱。"; return; }
            // A disabled button doubles as a re-entrancy guard, so a click while a send or
            // cooldown is running returns at once.
            if (!button.IsEnabled || closing) return;
            button.IsEnabled = false;
            bool cooldownStarted = false;
            var request = new CancellationTokenSource();
            try
            {
                emailCodeRequests.Add(request);
                StatusText.Text = "正在发送验证码…";
                AccountChallengeReply reply = await send(request.Token);
                // The window may have closed during the await, so nothing is written then.
                if (closing) return;
                if (isCurrent != null && !isCurrent())
                {
                    StatusText.Text = "邮箱已改变，请重新发送验证码。";
                    return;
                }
                // A reply that reports success but carries a blank challenge id is treated as a
                // failure.
                if (!reply.Success || string.IsNullOrWhiteSpace(reply.ChallengeId))
                {
                    StatusText.Text = AccountUiSupport.AccountError(
                        reply.Error, reply.RetryAfterSeconds);
                    // Only a rate_limited failure with a positive retry delay starts a cooldown.
                    // Every other failure leaves the button to be re-enabled in finally.
                    if (reply.Error == "rate_limited" && reply.RetryAfterSeconds > 0)
                    {
                        codeCooldown.Start(button, reply.RetryAfterSeconds);
                        cooldownStarted = true;
                    }
                    return;
                }
                saveChallenge(reply.ChallengeId);
                StatusText.Text = "验证码已发送，请检查邮箱。";
                // After a successful send the cooldown always starts, using whatever
                // RetryAfterSeconds the reply carries.
                codeCooldown.Start(button, reply.RetryAfterSeconds);
                cooldownStarted = true;
            }
            catch (OperationCanceledException) when (closing || request.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (
                ex is System.Net.Http.HttpRequestException ||
                ex is TaskCanceledException ||
                ex is System.IO.InvalidDataException)
            {
                if (!closing)
                    StatusText.Text = AccountUiSupport.AccountError("service_unavailable");
            }
            catch (Exception)
            {
                if (!closing)
                    StatusText.Text = AccountUiSupport.AccountError("service_unavailable");
            }
            finally
            {
                // Removing the source before disposing it keeps the set limited to live sources
                // that the Closing handler can still cancel.
                emailCodeRequests.Remove(request);
                request.Dispose();
                if (!cooldownStarted && !closing) button.IsEnabled = true;
            }
        }

        private void Recharge_Click(object sender, RoutedEventArgs e)
        {
            // Recharge needs a session. The closing flag is set before completing, so pending
            // requests stop touching the UI.
            if (!signedIn) { StatusText.Text = "请先登录账号。"; return; }
            OpenRechargeRequested = true;
            closing = true;
            NonBlockingWindow.Complete(this, true);
        }

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation prompt is awaited first. Sign-out happens only if the user accepts,
            // and the dialog then completes with false.
            if (closing) return;
            if (!await EchoConfirmWindow.ConfirmAsync(
                this, "退出账号", "退出后需要重新登录才能继续使用识别功能，本机的登录状态会被清除。确定退出当前账号吗？",
                "退出账号", "本机保存的翻译记录会保留。"))
                return;
            // No token is passed, so closing the dialog does not interrupt this sign-out.
            await client.SignOutAccountAsync();
            signedIn = false;
            SignOutRequested = true;
            RefreshAccountState();
            closing = true;
            NonBlockingWindow.Complete(this, false);
        }

        private async void BeginEmailChange_Click(object sender, RoutedEventArgs e)
        {
            // The address is trimmed and the revision captured before the await, so the isCurrent
            // check compares against the state at click time.
            string address = NewEmailBox.Text.Trim();
            int revision = emailRevision;
            await SendCodeAsync(SendEmailChangeCodeButton, address,
                token => client.BeginAccountEmailChangeAsync(address, token),
                id =>
                {
                    newEmailChangeChallengeId = id;
                    newEmailChallengeAddress = address;
                },
                () => revision == emailRevision);
        }

        private async void CompleteEmailChange_Click(object sender, RoutedEventArgs e)
        {
            if (newEmailChangeChallengeId == null || !string.Equals(
                    newEmailChallengeAddress,
                    NewEmailBox.Text.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            { StatusText.Text = "请先向新邮箱发送验证码。"; return; }
            // Copied to locals so that a later edit, which nulls the field, cannot change what
            // gets submitted.
            string challengeId = newEmailChangeChallengeId, code = NewEmailCodeBox.Text;
            await RunAsync(async token =>
            {
                AccountSessionReply reply = await client.CompleteAccountEmailChangeAsync(challengeId, code, token);
                if (!reply.Success)
                {
                    StatusText.Text = AccountUiSupport.AccountError(reply.Error);
                    return;
                }
                newEmailChangeChallengeId = null;
                NewEmailCodeBox.Clear();
                // Clearing the box raises TextChanged and bumps the revision. The challenge is
                // already null at that point, so no "email changed" hint replaces the success text
                // set below.
                NewEmailBox.Clear();
                // Picks up the new address from the client, which also refills the password-reset
                // email box.
                RefreshAccountState();
                StatusText.Text = "邮箱已更换，其他设备的旧登录已失效。";
            });
        }

        private void SecurityPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle's Tag carries the base field name, for example "PasswordResetNew", which
            // locates both boxes. Hiding empties the visible box, so the plain copy does not stay
            // in the TextBox.
            if (sender is not ToggleButton toggle || toggle.Tag is not string baseName) return;
            var masked = (wpf.PasswordBox)FindName(baseName + "Box");
            var visible = (TextBox)FindName(baseName + "VisibleBox");
            bool show = toggle.IsChecked == true;
            synchronizingSecurityPassword = true;
            try { visible.Text = show ? masked.Password : ""; }
            finally { synchronizingSecurityPassword = false; }
            visible.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            masked.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            string label = show ? "隐藏密码" : "显示密码";
            toggle.ToolTip = label;
            // The automation name is kept in step with the tooltip, so screen readers announce the
            // current action.
            System.Windows.Automation.AutomationProperties.SetName(toggle, label);
            if (show) { visible.Focus(); visible.CaretIndex = visible.Text.Length; }
            else masked.Focus();
        }

        /// <summary>
        /// Reuses the toggle handler directly, because setting IsChecked in code does not raise
        /// Click. This also moves focus to each masked box in turn.
        /// </summary>
        private void HideSecurityPasswords()
        {
            foreach (var baseName in new[] { "PasswordResetNew", "PasswordResetConfirm" })
            {
                var toggle = (ToggleButton)FindName(baseName + "Toggle");
                toggle.IsChecked = false;
                SecurityPasswordToggle_Click(toggle, new RoutedEventArgs());
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseDialog();
        }

        /// <summary>
        /// Routes the shared confirm button by mode. In plain overview mode the button is
        /// collapsed, and a click does nothing.
        /// </summary>
        private void ConfirmAccount_Click(object sender, RoutedEventArgs e)
        {
            if (mode == AccountDialogMode.Email)
                CompleteEmailChange_Click(sender, e);
            else if (mode == AccountDialogMode.Password)
                CompletePasswordReset_Click(sender, e);
            else if (restoringActivation)
                RestoreActivation_Click(sender, e);
        }

        /// <summary>
        /// Signs out inside RunAsync's token, then shows AuthWindow modally. Restoration counts
        /// only if that dialog returns true and the client holds a session afterwards.
        /// </summary>
        private async void RestoreActivation_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync(async token =>
            {
                // The old session is left first, so the new sign-in binds this device afresh.
                await client.SignOutAccountAsync(token);
                RefreshAccountState();
                // If the user closed the dialog during sign-out, the sign-in window is not opened.
                if (closing) return;
                bool restored = new AuthWindow(this).ShowDialog() == true && client.HasAccountSession;
                RefreshAccountState();
                if (!restored)
                {
                    StatusText.Text = "尚未重新登录，本机激活没有恢复。";
                    return;
                }
                // Success completes the dialog with true, as the restoring constructor's summary
                // describes.
                closing = true;
                NonBlockingWindow.Complete(this, true);
            });
        }

        /// <summary>
        /// Runs one account request at a time: a newer request cancels the older one, the confirm
        /// button stays disabled while it runs, and failures become a status line rather than
        /// escaping the async void handlers. Nothing is written once the window is closing.
        /// </summary>
        private async Task RunAsync(Func<CancellationToken, Task> request)
        {
            if (closing) return;
            // Older requests are cancelled rather than awaited. Example: A is running, B starts
            // and cancels A; A's finally finds B's source stored, so it leaves the button alone,
            // and B's finally re-enables it.
            requestCancellation?.Cancel();
            var current = new CancellationTokenSource();
            requestCancellation = current;
            ConfirmAccountButton.IsEnabled = false;
            StatusText.Text = "正在处理…";
            try
            {
                await request(current.Token);
            }
            catch (OperationCanceledException) when (closing || current.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (
                ex is System.Net.Http.HttpRequestException ||
                ex is TaskCanceledException ||
                ex is System.IO.InvalidDataException ||
                ex is InvalidOperationException)
            {
                if (!closing)
                    StatusText.Text = AccountUiSupport.AccountError("service_unavailable");
            }
            finally
            {
                // Only the request that is still current clears the field and restores the button.
                // Every source is disposed regardless.
                if (ReferenceEquals(requestCancellation, current))
                {
                    requestCancellation = null;
                    if (!closing) ConfirmAccountButton.IsEnabled = true;
                }
                current.Dispose();
            }
        }

        private void ApplySecurityPrototype()
        {
            // Loads named styles with FindResource, which throws if a key is absent from the
            // window's resources.
            Width = mode == AccountDialogMode.Email ? 740 : 620;
            // The shadow and the surface share one margin, so the shadow sits directly behind the
            // card.
            AccountShadow.Margin = AccountSurface.Margin = new Thickness(90, 62, 90, 118);
            AccountShadow.Visibility = Visibility.Visible;
            System.Windows.Media.TextOptions.SetTextFormattingMode(AccountCanvas, System.Windows.Media.TextFormattingMode.Ideal);
            System.Windows.Media.TextOptions.SetTextRenderingMode(AccountCanvas, System.Windows.Media.TextRenderingMode.Grayscale);
            AccountDialogTitle.Style = (Style)FindResource("PasswordTitle");
            AccountDialogTitle.Visibility = Visibility.Collapsed;
            PasswordTrackedTitle.Visibility = Visibility.Visible;
            AccountDialogDescription.Style = (Style)FindResource("PasswordDescription");
            AccountCloseButton.Style = (Style)FindResource("PasswordClose");
            PasswordCodeLabel.Style = PasswordNewLabel.Style = PasswordConfirmLabel.Style = (Style)FindResource("PasswordLabel");
            SendPasswordResetCodeButton.Style = (Style)FindResource("PasswordInline");
            PasswordResetCodeBox.Style = (Style)FindResource("PasswordField");
            PasswordResetNewBox.Style = PasswordResetConfirmBox.Style = (Style)FindResource("PasswordSecretField");
            AccountCancelButton.Style = (Style)FindResource("PasswordSecondary");
            ConfirmAccountButton.Style = (Style)FindResource("PasswordPrimary");
            StatusText.Style = (Style)FindResource("PasswordStatus");
            if (mode == AccountDialogMode.Email)
            {
                HeaderKicker.Visibility = Visibility.Collapsed;
                EmailTrackedKicker.Visibility = Visibility.Visible;
                AccountHeaderDivider.Visibility = Visibility.Visible;
                NewEmailLabel.Style = NewEmailCodeLabel.Style = (Style)FindResource("PasswordLabel");
                NewEmailBox.Style = NewEmailCodeBox.Style = (Style)FindResource("PasswordField");
                SendEmailChangeCodeButton.Style = (Style)FindResource("PasswordInline");
            }
            AccountFooter.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(228, 231, 233));
            AccountFooter.BorderThickness = new Thickness(0, .5, 0, 0);
            AccountFooterButtons.Margin = new Thickness(0, 16, 24, 0);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a window drag from the title bar unless the press began on a button, so
            // clicks on buttons still work. DragMove throws InvalidOperationException when the
            // left button is no longer down, and that case is ignored.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (e.OriginalSource is DependencyObject source &&
                FindVisualParent<System.Windows.Controls.Primitives.ButtonBase>(source) is not null) return;
            try { DragMove(); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Walks up the visual tree toward the root. It returns null on reaching a non-visual
        /// element such as a text Run, because VisualTreeHelper.GetParent throws for anything that
        /// is not a Visual or Visual3D.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject source)
            where T : DependencyObject
        {
            while (source is not null)
            {
                if (source is T typed) return typed;
                if (source is not System.Windows.Media.Visual && source is not System.Windows.Media.Media3D.Visual3D)
                    return null;
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
            return null;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Handled in the preview phase, so Escape closes the dialog before the focused
                // control can consume it.
                e.Handled = true;
                CloseDialog();
            }
        }

        private void CloseDialog()
        {
            closing = true;
            requestCancellation?.Cancel();
            // The flag is recomputed from the client, so it is true whenever no session remains,
            // even without a sign-out click. The dialog's result is the signedIn field at this
            // moment.
            SignOutRequested = !client.HasAccountSession;
            NonBlockingWindow.Complete(this, signedIn);
        }

    }
}
