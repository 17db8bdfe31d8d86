/*
 * Shows the signed-in account's email, login state, account id and remaining time from the
 * commercial client, and offers refresh, copy, recharge, help, security dialogs and sign-out. Each
 * Loaded event creates a fresh cancellation source, redraws the identity and starts a balance
 * fetch. Unloaded cancels that source, and the async handlers check it after awaiting so that late
 * results are not written to a page that has left. Navigation and the header email display are
 * passed back to the host window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCaptionsTranslator.commercial;

namespace LiveCaptionsTranslator
{
    public partial class AccountPage : Page
    {
        private readonly MainWindow host;
        private readonly CommercialClient client;
        /// <summary>
        /// One source per load and cancelled on unload; it stays null before the first load, so
        /// refresh and help clicks do nothing until then.
        /// </summary>
        private CancellationTokenSource? lifetime;
        /// <summary>
        /// Cached from the last id fetch so Copy_Click can copy it and the error path can still
        /// show it after a later call fails.
        /// </summary>
        private string? accountId;

        public AccountPage(MainWindow host, CommercialClient? commercialClient = null)
        {
            this.host = host;
            client = commercialClient ?? CommercialClient.Instance;
            InitializeComponent();
            VersionText.Text = $"回音石 ECHO · {utils.AppVersion.Display}";
            Loaded += async (_, _) =>
            {
                // The page can be loaded again after navigating back, so the previous source is
                // disposed before it is replaced.
                lifetime?.Dispose();
                lifetime = new CancellationTokenSource();
                RefreshIdentity();
                await RefreshAsync(lifetime.Token);
            };
            Unloaded += (_, _) => lifetime?.Cancel();
        }

        private void RefreshIdentity()
        {
            AccountEmailText.Text = client.AccountEmail ?? "尚未登录";
            LoginStatusText.Text = client.HasAccountSession ? "已登录" : "尚未登录";
            LoginStatusDot.Fill = new SolidColorBrush(client.HasAccountSession
                ? Color.FromRgb(0x60, 0xBF, 0x68)
                : Color.FromRgb(0x85, 0x8D, 0x95));
            // Keeps the host window's own email display in step with this page.
            host.RefreshAccountEmail();
        }

        private async Task RefreshAsync(CancellationToken token)
        {
            RefreshBalanceButton.IsEnabled = false;
            BalanceText.Text = "正在同步…";
            try
            {
                // After each await the token is checked because an unload may have happened
                // meanwhile; the method then returns without touching any control.
                accountId = (await client.GetAccountIdAsync(token))?.ToString();
                if (token.IsCancellationRequested)
                    return;

                AccountIdText.Text = accountId ?? "暂时无法读取";
                var status = await client.GetStatusAsync(token);
                if (token.IsCancellationRequested)
                    return;

                // Integer division drops leftover seconds, e.g. 7500 seconds gives 7500/3600 = 2
                // hours and 7500%3600/60 = 5 minutes, shown as "2 小时 5 分".
                BalanceText.Text = status != null
                    ? $"{status.RemainingSeconds / 3600} 小时 {status.RemainingSeconds % 3600 / 60} 分"
                    : "暂时无法同步";
                var balance = status?.Balance;
                // All three detail lines are hidden first so text from an earlier refresh does not
                // linger when the new balance has fewer parts or is null.
                MonthlyBalanceText.Visibility = PermanentBalanceText.Visibility = QueuedMonthlyText.Visibility = Visibility.Collapsed;
                if (balance != null)
                {
                    if (balance.Current is { } current)
                    {
                        // With a current monthly pack, this replaces the total set above with the
                        // monthly seconds only.
                        BalanceText.Text = $"{current.Name} · 剩余 {balance.MonthlySeconds / 3600} 小时 {balance.MonthlySeconds % 3600 / 60} 分";
                        MonthlyBalanceText.Text = $"{current.ExpiresAt.ToLocalTime():yyyy年M月d日 HH:mm} 到期 · 月包优先";
                        MonthlyBalanceText.Visibility = Visibility.Visible;
                    }
                    PermanentBalanceText.Text = $"小时包及历史时长：{balance.PermanentSeconds / 3600} 小时 {balance.PermanentSeconds % 3600 / 60} 分 · 用完为止";
                    PermanentBalanceText.Visibility = Visibility.Visible;
                    if (balance.Queued.Length > 0)
                    {
                        QueuedMonthlyText.Text = string.Join("\n", balance.Queued.Select(q =>
                            $"待生效：{q.Name} · {q.StartsAt.ToLocalTime():M月d日 HH:mm} 起，{q.GrantedSeconds / 3600} 小时"));
                        QueuedMonthlyText.Visibility = Visibility.Visible;
                    }
                }
                // Identity is redrawn after the fetch so the status reflects the client as it is
                // at that point.
                RefreshIdentity();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException
                or InvalidOperationException)
            {
                // Cancellation from this page's token ends silently in the catch above, while an
                // OperationCanceledException with the token still live lands here and shows the
                // fallback texts.
                if (!token.IsCancellationRequested)
                {
                    AccountIdText.Text = accountId ?? "暂时无法读取";
                    BalanceText.Text = "暂时无法同步";
                }
            }
            finally
            {
                // After an unload the button is left disabled.
                if (!token.IsCancellationRequested)
                    RefreshBalanceButton.IsEnabled = true;
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Clicks before the first load or after unload are ignored.
            if (lifetime is { IsCancellationRequested: false })
                await RefreshAsync(lifetime.Token);
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 720 wide the value panel spans three columns and both buttons drop to row 1
            // with a top margin.
            var compact = e.NewSize.Width < 720;
            Grid.SetColumnSpan(BalanceValuePanel, compact ? 3 : 1);
            Grid.SetRow(RefreshBalanceButton, compact ? 1 : 0);
            Grid.SetColumn(RefreshBalanceButton, compact ? 0 : 1);
            Grid.SetRow(RechargeBalanceButton, compact ? 1 : 0);
            RefreshBalanceButton.Margin = RechargeBalanceButton.Margin = compact ? new Thickness(0, 16, 0, 0) : new Thickness(0);
        }

        private void Return_Click(object sender, RoutedEventArgs e) => host.ReturnFromAccountPage();

        private void Recharge_Click(object sender, RoutedEventArgs e) => host.NavigateToRechargePage(false);

        private async void Help_Click(object sender, RoutedEventArgs e)
        {
            // The disabled button guards against a second click while the settings request runs,
            // and the source is captured so a later reload cannot change which token this call
            // watches.
            if (lifetime is not { IsCancellationRequested: false } current || !HelpButton.IsEnabled)
                return;
            HelpButton.IsEnabled = false;
            try
            {
                string? instructions = null, url = null;
                try
                {
                    var settings = await client.GetManualPurchaseSettingsAsync(current.Token);
                    // Only enabled settings supply text, so otherwise the support window opens
                    // with null instructions and url.
                    if (settings?.Enabled == true)
                    {
                        instructions = settings.Instructions;
                        url = settings.ContactUrl;
                    }
                }
                catch (OperationCanceledException) when (current.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
                {
                }
                // A failed request still opens the support window, just without content.
                if (IsLoaded && !current.IsCancellationRequested)
                    await presentation.NonBlockingWindow.ShowAsync("support", () => new SupportWindow(
                        instructions, url) { Owner = host });
            }
            finally
            {
                if (IsLoaded)
                    HelpButton.IsEnabled = true;
            }
        }

        private void Password_Click(object sender, RoutedEventArgs e) => OpenSecurityDialog(AccountDialogMode.Password);
        private void Email_Click(object sender, RoutedEventArgs e) => OpenSecurityDialog(AccountDialogMode.Email);
        private async void OpenSecurityDialog(AccountDialogMode mode)
        {
            // One key per mode, so a repeated click activates the dialog already shown instead of
            // creating another.
            var key = "account-security-" + mode;
            if (presentation.NonBlockingWindow.ActivateExisting(key)) return;
            var dialog = new ActivationWindow(mode, client) { Owner = host };
            await presentation.NonBlockingWindow.ShowAsync(key, () => dialog);
            // Once ShowAsync has completed the identity is redrawn, and a requested sign-out is
            // handled before a recharge request.
            if (IsLoaded) RefreshIdentity();
            if (dialog.SignOutRequested) host.ReturnToAccountGate();
            else if (dialog.OpenRechargeRequested) host.NavigateToRechargePage();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // A button tagged "id" copies the cached account id and any other copies the client's
            // email.
            var text = (sender as Button)?.Tag as string == "id" ? accountId : client.AccountEmail;
            if (string.IsNullOrWhiteSpace(text)) { StatusText.Text = "当前没有可复制的内容。"; return; }
            // Clipboard access can throw ExternalException, which is reported in the status line
            // instead of being raised.
            try { Clipboard.SetText(text); StatusText.Text = "已复制。"; }
            catch (System.Runtime.InteropServices.ExternalException) { StatusText.Text = "剪贴板暂时不可用，请重试。"; }
        }

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            var confirmed = await EchoConfirmWindow.ConfirmAsync(host, "退出登录",
                "退出后需要重新登录才能继续识别，确定退出当前账号吗？", "退出登录", "本机保存的翻译记录会保留。");
            if (!confirmed) return;
            // Disabled so a second click cannot start another sign-out while the first one is
            // awaited.
            SignOutButton.IsEnabled = false;
            await client.SignOutAccountAsync();
            host.ReturnToAccountGate();
        }
    }
}
