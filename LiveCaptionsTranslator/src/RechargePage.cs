using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>
/// Recharge: the package catalogue (the cached copy first, then the server's), the payment method,
/// a quote before a monthly package, the order with its payment QR code polled until it is paid
/// or ends, a pending monthly order picked up again, and key redemption. When the server has no
/// online catalogue, the manual QR packages are offered, paid by scanning and then marked as paid.
/// Opened after a start refused for lack of balance, it offers to go back and start recognition.
/// </summary>
public sealed class RechargePage : Page
{
    /// <summary>
    /// Time between two order reads; the first read also waits this long after the order is shown.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly MainWindow host;
    private readonly CommercialClient client;
    private readonly TextBlock balanceText, catalogueText, orderTitle, orderDetail, statusText;
    private readonly StackPanel products, offerPanel, orderPanel, methods;
    private readonly Image qrImage;
    private readonly Button payButton, openPaymentButton, claimPaidButton;
    /// <summary>
    /// lifetime belongs to the current load; polling is linked to it and belongs to the one order
    /// poll running.
    /// </summary>
    private CancellationTokenSource? lifetime, polling;
    private ProductChoice? selected;
    private OrderView? order;
    private bool busy;

    /// <summary>
    /// Compared by value, so a refreshed choice matches the old one only if id, label, monthly and
    /// manual all agree; a changed name or price drops the selection.
    /// </summary>
    private sealed record ProductChoice(long Id, string Label, bool Monthly, bool Manual);

    /// <summary>
    /// One order of either payment route, as far as the page shows it. An order past its expiry
    /// counts as ended even before the server says so.
    /// </summary>
    private sealed record OrderView(string Id, string Name, long AmountFen, string Status,
        DateTimeOffset ExpiresAt, string QrUrl, bool Manual)
    {
        public bool Paid => Status == "paid";
        /// <summary>
        /// A paid order never counts as ended, even past its expiry time.
        /// </summary>
        public bool Ended => !Paid && (JianPayOrderStatePolicy.IsTerminal(Status) || ExpiresAt <= DateTimeOffset.UtcNow);
    }

    public RechargePage(MainWindow host, bool offerReturnAndStart = false)
    {
        this.host = host;
        client = CommercialClient.Instance;
        Title = "充值";
        var root = new StackPanel { Margin = new Thickness(32, 24, 32, 24) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var back = new Button { Content = "返回", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 4, 12, 4) };
        back.Click += (_, _) => host.ReturnFromRechargePage();
        root.Children.Add(back);
        root.Children.Add(new TextBlock { Text = "充值", FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
        balanceText = Line(root, "正在同步余额…");

        offerPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 16, 0, 0) };
        Line(offerPanel, "余额不足，识别没有开始。充值到账后可以直接返回并开始识别。");
        var returnAndStart = new Button { Content = "返回并开始识别", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        returnAndStart.Click += ReturnAndStart_Click;
        offerPanel.Children.Add(returnAndStart);
        root.Children.Add(offerPanel);

        root.Children.Add(new TextBlock { Text = "选择套餐", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 24, 0, 4) });
        catalogueText = Line(root, "正在读取套餐…");
        products = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        root.Children.Add(products);

        methods = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        foreach (var (tag, label) in new[] { ("wx", "微信支付"), ("alipay", "支付宝") })
        {
            // The payment method lives on the host, so the choice carries over when the page is
            // opened again.
            var method = new RadioButton { Content = label, Tag = tag, GroupName = "RechargeMethod", Margin = new Thickness(0, 0, 16, 0), IsChecked = host.RechargePaymentMethod == tag };
            method.Checked += (_, _) => host.RechargePaymentMethod = tag;
            methods.Children.Add(method);
        }
        root.Children.Add(methods);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        payButton = new Button { Content = "去支付", Padding = new Thickness(16, 4, 16, 4) };
        payButton.Click += Pay_Click;
        var redeem = new Button { Content = "兑换激活码", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(16, 4, 16, 4) };
        redeem.Click += Redeem_Click;
        actions.Children.Add(payButton);
        actions.Children.Add(redeem);
        root.Children.Add(actions);

        orderPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 24, 0, 0) };
        orderTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        orderPanel.Children.Add(orderTitle);
        qrImage = new Image { Width = 200, Height = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        orderPanel.Children.Add(qrImage);
        orderDetail = Line(orderPanel, "");
        var orderActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        openPaymentButton = new Button { Content = "打开支付页面", Padding = new Thickness(12, 4, 12, 4), Visibility = Visibility.Collapsed };
        openPaymentButton.Click += OpenPayment_Click;
        claimPaidButton = new Button { Content = "我已付款", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), Visibility = Visibility.Collapsed };
        claimPaidButton.Click += ClaimPaid_Click;
        orderActions.Children.Add(openPaymentButton);
        orderActions.Children.Add(claimPaidButton);
        orderPanel.Children.Add(orderActions);
        root.Children.Add(orderPanel);

        statusText = Line(root, "");
        statusText.Margin = new Thickness(0, 16, 0, 0);

        if (offerReturnAndStart) OfferReturnAndStart();
        // Each load gets its own token, which unloading cancels together with any order polling.
        Loaded += async (_, _) =>
        {
            // A page can be loaded again after it was unloaded; Unloaded already cancelled the
            // previous source, which is replaced here.
            lifetime?.Dispose();
            lifetime = new CancellationTokenSource();
            await LoadAsync(lifetime.Token);
        };
        Unloaded += (_, _) =>
        {
            lifetime?.Cancel();
            polling?.Cancel();
        };
    }

    internal void OfferReturnAndStart() => offerPanel.Visibility = Visibility.Visible;

    private static TextBlock Line(Panel panel, string text)
    {
        var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(line);
        return line;
    }

    private async Task LoadAsync(CancellationToken token)
    {
        // The cached catalogue shows at once; the server's replaces it when it arrives.
        JianPayProductReply[] cached = client.GetCachedJianPayProducts();
        ShowCatalogue(cached, client.PaymentProductsCachedAt is { } savedAt
            ? $"套餐目录保存于 {savedAt.ToLocalTime():M月d日 HH:mm}，正在同步…" : "正在同步套餐…");
        try
        {
            await RefreshBalanceAsync(token);
            JianPayProductReply[] live;
            try { live = await client.GetJianPayProductsAsync(token); }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException
                && !token.IsCancellationRequested)
            {
                live = cached;
                catalogueText.Text = cached.Length > 0 ? "暂时无法同步套餐，显示的是上次保存的目录。" : "暂时无法同步套餐。";
            }
            if (token.IsCancellationRequested) return;
            if (live.Length > 0)
            {
                // When the cached copy came back as a fallback, the list is not rebuilt, so the
                // failure note set above stays visible.
                if (!ReferenceEquals(live, cached)) ShowCatalogue(live, "");
            }
            else
            {
                // Without an online catalogue the manual QR packages are offered, if any QR
                // codes are left for them.
                PaymentProductReply[] manual = await client.GetPaymentProductsAsync(token);
                if (token.IsCancellationRequested) return;
                // Durations are whole hours by integer division and prices are cents over 100,
                // e.g. 5400 s and 1990 read "1 小时 · ¥19.90".
                ShowChoices(manual.Where(product => product.AvailableQrCount > 0).Select(product => new ProductChoice(
                    product.Id, $"{product.Name} · {product.DurationSeconds / 3600} 小时 · ¥{product.ListPriceCents / 100.0:F2}",
                    false, true)).ToArray(), "扫码付款后点“我已付款”，客服确认后时长到账。");
                // A manual QR order has no payment method to choose.
                methods.Visibility = Visibility.Collapsed;
            }
            // An unpaid monthly order from before is shown again instead of starting a second one.
            if (order is null && await client.GetPendingMonthlyOrderAsync(token) is { } pending && !token.IsCancellationRequested)
                ShowOrder(FromJianPay(pending));
        }
        catch (Exception ex) when (IsServiceFailure(ex))
        {
            if (!token.IsCancellationRequested)
                statusText.Text = "充值服务暂时不可用：" + ClientSafePresentation.Error(ex.Message);
        }
    }

    /// <summary>
    /// The failures a load or an order shows as a status line; the handlers write nothing once
    /// the page's token is cancelled, so a cancellation by unloading passes silently.
    /// </summary>
    private static bool IsServiceFailure(Exception ex) => ex is HttpRequestException or InvalidDataException
        or JsonException or InvalidOperationException or OperationCanceledException;

    private async Task RefreshBalanceAsync(CancellationToken token)
    {
        LicenseReply? status = await client.GetStatusAsync(token);
        if (!token.IsCancellationRequested)
            balanceText.Text = status is null ? "账号余额：暂时无法同步" : "账号余额：" + AccountUiSupport.FormatDuration(status.RemainingSeconds);
    }

    /// <summary>
    /// Every kind other than "hours" counts as monthly; zero validity days shows as usable until
    /// used up, and a reference price appears only when above the list price.
    /// </summary>
    private void ShowCatalogue(JianPayProductReply[] catalogue, string note) =>
        ShowChoices(catalogue.Select(product => new ProductChoice(product.Id,
            $"{product.Name} · {product.DurationSeconds / 3600} 小时"
            + (product.ValidityDays > 0 ? $" · {product.ValidityDays} 天内有效" : " · 用完为止")
            + $" · ¥{product.ListPriceFen / 100.0:F2}"
            + (product.ReferencePriceFen > product.ListPriceFen ? $"（原价 ¥{product.ReferencePriceFen / 100.0:F2}）" : ""),
            !string.Equals(product.Kind, "hours", StringComparison.OrdinalIgnoreCase), false)).ToArray(), note);

    private void ShowChoices(ProductChoice[] choices, string note)
    {
        products.Children.Clear();
        // A product chosen before a refresh stays chosen if it is still offered.
        selected = choices.FirstOrDefault(choice => choice == selected);
        foreach (ProductChoice choice in choices)
        {
            var option = new RadioButton { Content = choice.Label, GroupName = "RechargeProduct", Margin = new Thickness(0, 4, 0, 0), IsChecked = choice == selected };
            option.Checked += (_, _) => selected = choice;
            products.Children.Add(option);
        }
        catalogueText.Text = choices.Length == 0 ? "当前没有可购买的套餐，可以兑换激活码或联系客服。" : note;
        // With nothing to buy, the pay button stays disabled.
        payButton.IsEnabled = choices.Length > 0;
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        // The load's source is kept, so a reload during the awaits below does not make this
        // handler write to the new load.
        if (busy || lifetime is not { IsCancellationRequested: false } current) return;
        if (selected is not { } product) { statusText.Text = "请先选择套餐。"; return; }
        busy = true;
        payButton.IsEnabled = false;
        statusText.Text = "正在创建订单…";
        try
        {
            if (product.Manual)
            {
                PaymentOrderReply? manual = await client.CreatePaymentOrderAsync(product.Id, current.Token);
                if (current.IsCancellationRequested) return;
                if (manual is null) { statusText.Text = "订单没有创建成功，请稍后重试。"; return; }
                // The order shows before its QR code is fetched by order id; an empty or missing
                // code leaves a message to pay through support.
                ShowOrder(FromManual(manual));
                byte[]? qr = await client.GetPaymentQrAsync(manual.OrderId, current.Token);
                if (current.IsCancellationRequested) return;
                if (qr is { Length: > 0 }) qrImage.Source = Decode(qr);
                else orderDetail.Text = "二维码暂时无法加载，请联系客服付款。";
                return;
            }
            string? quoteId = null;
            if (product.Monthly)
            {
                // A monthly package is quoted first, because the price depends on the package it
                // replaces or follows; the order then carries the accepted quote.
                MonthlyPurchaseQuote quote = await client.QuoteMonthlyPurchaseAsync(product.Id, current.Token);
                if (current.IsCancellationRequested) return;
                string detail = $"{quote.EffectiveAt.ToLocalTime():M月d日 HH:mm} 生效，{quote.ExpiresAt.ToLocalTime():M月d日 HH:mm} 到期，含 {quote.GrantedSeconds / 3600} 小时。"
                    + (quote.ReplacesId is not null ? "购买后将替换当前月包。" : "");
                // Declining creates no order and clears the status line.
                if (!await EchoConfirmWindow.ConfirmAsync(host, "确认购买" + quote.Name,
                        $"应付 ¥{quote.PayableCents / 100.0:F2}" + (quote.CreditCents > 0 ? $"（原价 ¥{quote.PriceCents / 100.0:F2}，已抵扣 ¥{quote.CreditCents / 100.0:F2}）" : ""),
                        "去支付", detail))
                {
                    statusText.Text = "";
                    return;
                }
                quoteId = quote.Id;
            }
            // The order carries the accepted quote, so it is charged as shown; hour packages send
            // no quote.
            JianPayOrderReply? created = await client.CreateJianPayOrderAsync(product.Id, host.RechargePaymentMethod, current.Token, quoteId);
            if (current.IsCancellationRequested) return;
            // A reply that carries an error counts as a failure even when it is not null.
            if (created is null || !string.IsNullOrWhiteSpace(created.Error))
            {
                statusText.Text = "订单没有创建成功：" + AccountUiSupport.AccountError(created?.Error ?? "service_unavailable");
                return;
            }
            ShowOrder(FromJianPay(created));
        }
        catch (Exception ex) when (IsServiceFailure(ex))
        {
            if (!current.IsCancellationRequested)
                statusText.Text = "订单没有创建成功：" + ClientSafePresentation.Error(ex.Message);
        }
        finally
        {
            busy = false;
            if (!current.IsCancellationRequested) payButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A missing QR address becomes an empty string, so the QR policy and LoadQr always get a
    /// string.
    /// </summary>
    private static OrderView FromJianPay(JianPayOrderReply reply) => new(reply.OrderId, reply.PackageName,
        reply.ExpectedAmountFen, reply.Status, reply.ExpiresAt, reply.QrCodeUrl ?? "", false);

    /// <summary>
    /// A manual order has no QR address; its QR image is fetched as bytes after the order is
    /// created.
    /// </summary>
    private static OrderView FromManual(PaymentOrderReply reply) => new(reply.OrderId, reply.PackageName,
        reply.ExpectedAmountFen, reply.Status, reply.ExpiresAt, "", true);

    /// <summary>Shows an order and, unless it has ended, polls it until it is paid or ends.</summary>
    private void ShowOrder(OrderView next)
    {
        OrderView? previous = order;
        order = next;
        orderPanel.Visibility = Visibility.Visible;
        orderTitle.Text = $"{next.Name} · 应付 ¥{next.AmountFen / 100.0:F2}";
        orderDetail.Text = next.Paid ? "已支付，时长已到账。"
            : next.Ended ? "订单已结束，请重新选择套餐下单。"
            : $"请在 {next.ExpiresAt.ToLocalTime():HH:mm} 前用{(next.Manual ? "" : host.RechargePaymentMethod == "alipay" ? "支付宝" : "微信")}扫码支付，到账后页面会自动更新。";
        claimPaidButton.Visibility = next.Manual && !next.Paid && !next.Ended ? Visibility.Visible : Visibility.Collapsed;
        // A manual QR code is cleared only for a new order, so polling the same order keeps the
        // decoded image.
        if (previous?.Id != next.Id && next.Manual) qrImage.Source = null;
        if (!next.Manual && !JianPayOrderStatePolicy.ShouldShowQr(next.Status, next.QrUrl))
        {
            qrImage.Source = null;
            openPaymentButton.Visibility = Visibility.Collapsed;
        }
        else if (!next.Manual && PaymentQrPresentationPolicy.ShouldReload(previous?.Id ?? "", previous?.QrUrl ?? "",
                next.Id, next.QrUrl, qrImage.Source is not null))
            LoadQr(next.QrUrl);
        if (next.Paid)
            _ = OnPaidAsync();
        else if (!next.Ended && previous?.Id != next.Id)
            _ = PollAsync(next);
    }

    /// <summary>
    /// A QR address that is no http(s) image, or one that fails to load, leaves the button that
    /// opens the payment page in the browser.
    /// </summary>
    private void LoadQr(string url)
    {
        qrImage.Source = null;
        // A relative address is resolved against the API; an empty one gives no address and hides
        // the open button.
        Uri? address = Uri.TryCreate(url, UriKind.Absolute, out Uri? absolute) ? absolute
            : url.Length > 0 ? client.ApiUri(url) : null;
        openPaymentButton.Tag = address;
        openPaymentButton.Visibility = address is null ? Visibility.Collapsed : Visibility.Visible;
        // A non-http(s) address is only offered through the browser button, never loaded as an
        // image.
        if (address is null || (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = address;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // A failed download or decode clears the image, leaving the browser button as the way
            // to pay.
            image.DownloadFailed += (_, _) => qrImage.Source = null;
            image.DecodeFailed += (_, _) => qrImage.Source = null;
            qrImage.Source = image;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException) { }
    }

    private static BitmapImage? Decode(byte[] bytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // OnLoad reads the stream fully at EndInit, and freezing makes the image read-only so
            // it can be shared across threads.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or FileFormatException) { return null; }
    }

    /// <summary>
    /// Cancels any earlier poll, so only one order is watched; unloading cancels it through the
    /// linked page token.
    /// </summary>
    private async Task PollAsync(OrderView watched)
    {
        polling?.Cancel();
        if (lifetime is not { IsCancellationRequested: false } page) return;
        using var current = CancellationTokenSource.CreateLinkedTokenSource(page.Token);
        polling = current;
        int failures = 0;
        try
        {
            while (true)
            {
                await Task.Delay(PollInterval, current.Token);
                OrderView? next = null;
                try
                {
                    next = watched.Manual
                        ? await client.GetPaymentOrderAsync(watched.Id, current.Token) is { } manual ? FromManual(manual) : null
                        : await client.GetJianPayOrderAsync(watched.Id, current.Token) is { } online ? FromJianPay(online) : null;
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException
                    || ex is TaskCanceledException && !current.IsCancellationRequested)
                {
                }
                if (current.IsCancellationRequested) return;
                if (next is null)
                {
                    // A few failed reads in a row are waited out; after that the user refreshes.
                    if (JianPayPollingPolicy.ShouldRetryAfterUnavailableOrder(++failures)) continue;
                    statusText.Text = "暂时无法查询订单状态。付款后请稍后重新打开充值页查看余额。";
                    return;
                }
                // Only consecutive failures count; a good read resets them.
                failures = 0;
                ShowOrder(next);
                // Polling stops once the status no longer calls for it or the order has expired.
                if (!JianPayOrderStatePolicy.ShouldContinuePolling(next.Status) || next.Ended) return;
            }
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested) { }
        finally
        {
            // A newer poll may already have replaced this one, and its source is not cleared here.
            if (ReferenceEquals(polling, current)) polling = null;
        }
    }

    private async Task OnPaidAsync()
    {
        // The paid message is shown even if the balance refresh below fails, which is swallowed.
        statusText.Text = "支付成功，时长已到账。" + (offerPanel.Visibility == Visibility.Visible ? "可以返回并开始识别。" : "");
        if (lifetime is not { IsCancellationRequested: false } current) return;
        try { await RefreshBalanceAsync(current.Token); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException) { }
    }

    private async void ClaimPaid_Click(object sender, RoutedEventArgs e)
    {
        // Only a manual order is claimed as paid; online orders are confirmed by polling.
        if (order is not { Manual: true } claimed || lifetime is not { IsCancellationRequested: false } current) return;
        claimPaidButton.IsEnabled = false;
        try
        {
            await client.MarkPaymentClaimedAsync(claimed.Id, current.Token);
            if (!current.IsCancellationRequested)
                statusText.Text = "已通知客服核对付款，确认后时长自动到账。";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            if (!current.IsCancellationRequested)
                statusText.Text = "暂时无法提交，请稍后重试。";
        }
        finally
        {
            if (!current.IsCancellationRequested) claimPaidButton.IsEnabled = true;
        }
    }

    private void OpenPayment_Click(object sender, RoutedEventArgs e)
    {
        if (openPaymentButton.Tag is not Uri address) return;
        try
        {
            // Shell execute opens the address with the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            EchoConfirmWindow.Notice(host, "打开支付页面", "无法打开链接，请手动访问：\n" + address.AbsoluteUri + "\n\n" + exception.Message);
        }
    }

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        var window = new RedeemKeyWindow(client) { Owner = host };
        window.ShowDialog();
        if (!window.Redeemed) return;
        // OnPaidAsync refreshes the balance and writes its own message, which the redeem message
        // then replaces.
        await OnPaidAsync();
        statusText.Text = "激活码已兑换，时长已到账。";
    }

    private async void ReturnAndStart_Click(object sender, RoutedEventArgs e)
    {
        // The page is left first, so the start and any error are shown from the home page.
        host.ReturnFromRechargePage();
        try
        {
            await CaptionPage.EnsureRecognitionRunningAsync();
        }
        catch (Exception exception)
        {
            // A start that is refused again for lack of balance comes back here; other failures
            // show on the home page.
            if (!CaptionPage.TryNavigateToRechargeForNoBalance(exception))
                CaptionPage.ShowRecognitionStartupError(exception);
        }
    }
}
