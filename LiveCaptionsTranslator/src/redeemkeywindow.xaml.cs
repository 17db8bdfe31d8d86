/*
 * Runs the dialog where the user redeems an account key through a CommercialClient, which defaults
 * to the shared instance. Redeem_Click sends the trimmed key and either closes the dialog with a
 * true result or changes the buttons to match the reply's outcome. An UnknownState reply keeps the
 * key in unknownKey and offers two paths: RefreshRedeemStatus_Click checks the license again, and
 * RetryUnknownRedeem_Click sends the same key again. The busy and closing flags stop handlers from
 * overlapping and stop UI updates after the window starts closing. One CancellationTokenSource,
 * cancelled on Closing, ends any pending request.
 */
using System.Windows;
using System.Windows.Media.Animation;
using LiveCaptionsTranslator.commercial;
using Wpf.Ui.Controls;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using MediaDoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;

namespace LiveCaptionsTranslator
{
    public partial class RedeemKeyWindow : System.Windows.Window
    {
        /// <summary>
        /// Set once in the constructor, from the argument or from CommercialClient.Instance when
        /// the argument is null.
        /// </summary>
        private readonly CommercialClient client;
        /// <summary>
        /// Passed to every client call, cancelled when Closing fires and disposed on Closed, so a
        /// request that is still running stops when the window goes away.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private bool closing;
        private bool busy;
        /// <summary>
        /// Holds the key whose redeem came back UnknownState, so it can be sent again without
        /// retyping. Null means no retry is pending.
        /// </summary>
        private string unknownKey;

        /// <summary>
        /// Set true only after a successful redeem or a refresh that finds usable local trust, just
        /// before the window closes.
        /// </summary>
        public bool Redeemed { get; private set; }

        public RedeemKeyWindow(CommercialClient commercialClient = null)
        {
            InitializeComponent();
            client = commercialClient ?? CommercialClient.Instance;
            // Cancelling in Closing, which comes before Closed and its Dispose, means awaiting
            // handlers see closing set and get their cancellation before the source is disposed.
            Closing += (_, _) => { closing = true; lifetime.Cancel(); };
            Closed += (_, _) => lifetime.Dispose();
        }

        private async void Redeem_Click(object sender, RoutedEventArgs e)
        {
            // These handlers are async void, so a second click during an await would start another
            // request. The busy flag turns that click away.
            if (busy || closing) return;
            var key = KeyBox.Text.Trim();

            busy = true;
            RedeemButton.IsEnabled = false;
            RetryUnknownRedeemButton.IsEnabled = false;
            RefreshRedeemStatusButton.IsEnabled = false;
            if (StatusText.Visibility == Visibility.Hidden)
            {
                StatusText.Visibility = Visibility.Visible;
            }
            StatusText.Text = LanguageManager.GetText("Commercial.Redeem.Redeeming");

            try
            {
                var reply = await client.RedeemAccountKeyAsync(key, lifetime.Token);
                // The window may have begun closing during the await. Returning here skips all UI
                // updates, and the finally block also leaves the buttons alone.
                if (closing) return;
                if (reply.Success)
                {
                    Redeemed = true;
                    CloseRedeemButton.IsEnabled = false;
                    RedeemButton.Visibility = Visibility.Collapsed;
                    RefreshRedeemStatusButton.Visibility = Visibility.Collapsed;
                    RetryUnknownRedeemButton.Visibility = Visibility.Collapsed;
                    // Setting DialogResult only works when the window was opened with ShowDialog.
                    // The true value tells the caller that the key was accepted.
                    DialogResult = true;
                    Close();
                    return;
                }

                switch (reply.Outcome)
                {
                    case CommercialOutcome.UnknownState:
                        // The server's result is unknown, so the key is kept and the Redeem button
                        // is replaced by Retry and Refresh.
                        unknownKey = key;
                        StatusText.Text = LanguageManager.GetText("Commercial.Redeem.Unknown");
                        RedeemButton.Visibility = Visibility.Collapsed;
                        RetryUnknownRedeemButton.Visibility = Visibility.Visible;
                        RefreshRedeemStatusButton.Visibility = Visibility.Visible;
                        break;
                    case CommercialOutcome.QuotaExceeded:
                        StatusText.Text = LanguageManager.GetText("Commercial.Redeem.QuotaExceeded");
                        CloseRedeemButton.IsEnabled = true;
                        // The finally block enables the three buttons again, so hiding Redeem is
                        // what stops the same key from being sent again after quota or invalid-key
                        // replies.
                        RedeemButton.Visibility = Visibility.Collapsed;
                        break;
                    case CommercialOutcome.InvalidKey:
                        StatusText.Text = LanguageManager.GetText("Commercial.Redeem.InvalidKey");
                        CloseRedeemButton.IsEnabled = true;
                        RedeemButton.Visibility = Visibility.Collapsed;
                        break;
                    case CommercialOutcome.NotConfigured:
                        StatusText.Text = LanguageManager.GetText("Commercial.Warning.NotConfigured");
                        RedeemButton.IsEnabled = true;
                        break;
                    case CommercialOutcome.ServerUnavailable:
                        StatusText.Text = LanguageManager.GetText("Commercial.Redeem.Unavailable");
                        RedeemButton.IsEnabled = true;
                        break;
                    default:
                        StatusText.Text = LanguageManager.GetText("Commercial.Redeem.Failed", reply.Error);
                        RedeemButton.IsEnabled = true;
                        break;
                }
            }
            catch (OperationCanceledException) when (closing) { }
            finally
            {
                busy = false;
                if (!closing)
                {
                    RedeemButton.IsEnabled = true;
                    RetryUnknownRedeemButton.IsEnabled = true;
                    RefreshRedeemStatusButton.IsEnabled = true;
                }
            }
        }

        private async void RefreshRedeemStatus_Click(object sender, RoutedEventArgs e)
        {
            if (busy || closing) return;
            busy = true;
            RefreshRedeemStatusButton.IsEnabled = false;
            RedeemButton.IsEnabled = false;
            if (StatusText.Visibility == Visibility.Hidden) StatusText.Visibility = Visibility.Visible;
            StatusText.Text = LanguageManager.GetText("Commercial.Redeem.Refreshing");
            try
            {
                var status = await client.GetLicenseAsync(lifetime.Token);
                if (closing) return;
                // A license that the server reports as inactive shows the exit guide and clears
                // the stored key. The clearing runs without being awaited, and the dialog closes
                // without a true result.
                if (CommercialClient.IsAuthoritativeInactive(status))
                {
                    SupportServerExitGuideWindow.ShowOwned(this);
                    _ = ClaimedKeyStore.TryClearCurrentAsync();
                    Close();
                    return;
                }
                // Usable local trust counts as a redeem that went through, even after an
                // UnknownState reply. The pending key is cleared and the default button layout is
                // restored before closing.
                if (client.HasUsableLocalTrust(status))
                {
                    unknownKey = null;
                    RetryUnknownRedeemButton.Visibility = Visibility.Collapsed;
                    RefreshRedeemStatusButton.Visibility = Visibility.Collapsed;
                    RedeemButton.Visibility = Visibility.Visible;
                    Redeemed = true;
                    CloseRedeemButton.IsEnabled = false;
                    DialogResult = true;
                    Close();
                    return;
                }
                switch (status.Outcome)
                {
                    case CommercialOutcome.ServerUnavailable:
                        StatusText.Text = LanguageManager.GetText("Commercial.Redeem.Unavailable");
                        RefreshRedeemStatusButton.IsEnabled = true;
                        // When a retry key is pending, only Retry stays usable. Otherwise only
                        // Redeem does. The finally block here re-enables just the Close button, so
                        // these choices stay in place.
                        RedeemButton.IsEnabled = unknownKey == null;
                        RetryUnknownRedeemButton.IsEnabled = unknownKey != null;
                        break;
                    default:
                        StatusText.Text = LanguageManager.GetText("Commercial.Redeem.Failed", status.Code);
                        RefreshRedeemStatusButton.IsEnabled = true;
                        RedeemButton.IsEnabled = unknownKey == null;
                        RetryUnknownRedeemButton.IsEnabled = unknownKey != null;
                        break;
                }
            }
            catch (OperationCanceledException) when (closing) { }
            finally
            {
                busy = false;
                if (!closing)
                {
                    CloseRedeemButton.IsEnabled = true;
                }
            }
        }

        private void RetryUnknownRedeem_Click(object sender, RoutedEventArgs e)
        {
            // Checking IsEnabled as well stops a retry while Refresh has Retry disabled, because a
            // pending key only re-enables it after the refresh finishes.
            if (busy || closing || unknownKey == null || !RetryUnknownRedeemButton.IsEnabled)
            {
                return;
            }
            KeyBox.Text = unknownKey;
            // Clearing the key and restoring the default layout first means Redeem_Click starts
            // from a normal state. A new UnknownState reply would store the key again.
            unknownKey = null;
            RetryUnknownRedeemButton.Visibility = Visibility.Collapsed;
            RefreshRedeemStatusButton.Visibility = Visibility.Collapsed;
            RedeemButton.Visibility = Visibility.Visible;
            // Called without await. Redeem_Click runs synchronously up to its first await, so busy
            // is already set when this returns.
            Redeem_Click(sender, e);
        }
    }
}
