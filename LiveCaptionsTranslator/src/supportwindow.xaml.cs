/*
 * Shows a support dialog with contact instructions, a contact link and a copyable support email,
 * plus a two-step upload of diagnostics. The contact link is shown only when the given URL is an
 * absolute http or https address, and the fallback panel appears when there are instructions or
 * such a link. An upload needs a first click that reveals a confirmation panel and a second click
 * on its confirm button. The upload then runs through a replaceable delegate with a token that is
 * cancelled when the window closes.
 */
using System.Windows;
using LiveCaptionsTranslator.commercial;
using WpfButton = System.Windows.Controls.Button;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace LiveCaptionsTranslator
{
    public partial class SupportWindow : System.Windows.Window
    {
        /// <summary>
        /// Replaceable upload function, DiagnosticBundleUploader.UploadAsync by default. It
        /// receives the window's lifetime token and returns a result whose Message is shown to the
        /// user.
        /// </summary>
        internal Func<CancellationToken, Task<DiagnosticBundleUploader.UploadResult>> UploadDiagnosticsAsync { get; set; }
            = DiagnosticBundleUploader.UploadAsync;

        private readonly string contactUrl;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private bool closed;
        private bool uploading;

        public SupportWindow(string instructions, string contactUrl)
        {
            InitializeComponent();
            // Closed sets the flag before cancelling, so an awaiting upload sees closed and skips
            // UI updates, and its cancellation is swallowed.
            Closed += (_, _) =>
            {
                closed = true;
                lifetime.Cancel();
                lifetime.Dispose();
            };

            this.contactUrl = NormalizeUrl(contactUrl);
            var hasInstructions = !string.IsNullOrWhiteSpace(instructions);
            if (hasInstructions)
            {
                ContactInstructionsText.Text = instructions.Trim();
            }
            ContactFallbackPanel.Visibility = hasInstructions || this.contactUrl != null
                ? Visibility.Visible : Visibility.Collapsed;
            ContactLinkButton.Visibility = this.contactUrl != null
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CopySupportEmail_Click(object sender, RoutedEventArgs e)
        {
            SupportCopyStatus.Visibility = Visibility.Visible;
            try
            {
                // Clipboard access can throw when another process holds the clipboard, so any
                // failure becomes a retry message instead of a crash.
                System.Windows.Clipboard.SetText(SupportEmailText.Text);
                SupportCopyStatus.Text = "邮箱已复制。";
            }
            catch (Exception)
            {
                SupportCopyStatus.Text = "剪贴板暂时不可用，请重试。";
            }
        }

        private static string NormalizeUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Trims the value and keeps only absolute http or https URIs, returned in Uri's
            // normalized form. A relative path, a mailto value or whitespace gives null, which
            // hides the link button.
            return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    ? uri.ToString()
                    : null;
        }

        private void ContactLink_Click(object sender, RoutedEventArgs e)
        {
            if (contactUrl == null) return;
            try
            {
                // UseShellExecute is required for a URL to open in the default browser rather than
                // be treated as an executable path.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(contactUrl) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                // If launching fails, the notice includes the URL so the user can open it by hand.
                EchoConfirmWindow.Notice(this, "联系客服", "无法打开链接，请手动访问：\n" + contactUrl + "\n\n" + exception.Message);
            }
        }

        private void UploadDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            if (uploading || closed) return;
            // Spatially separate, explicit confirmation before any bundle is read or uploaded.
            UploadConfirmationPanel.Visibility = Visibility.Visible;
            UploadDiagnosticsStatus.Visibility = Visibility.Collapsed;
        }

        private void CancelUpload_Click(object sender, RoutedEventArgs e)
        {
            // The panel stays open during an upload so its disabled buttons and status remain
            // visible.
            if (uploading) return;
            UploadConfirmationPanel.Visibility = Visibility.Collapsed;
        }

        private async void ConfirmUpload_Click(object sender, RoutedEventArgs e)
        {
            // Requiring the visible confirmation panel means Confirm does nothing unless
            // UploadDiagnostics_Click ran first and Cancel has not hidden the panel since.
            if (uploading || closed || UploadConfirmationPanel.Visibility != Visibility.Visible) return;
            uploading = true;
            // All three upload buttons are disabled together so no second upload or cancel can
            // start until the finally block re-enables them.
            UploadDiagnosticsButton.IsEnabled = ConfirmUploadButton.IsEnabled = CancelUploadButton.IsEnabled = false;
            UploadDiagnosticsStatus.Visibility = Visibility.Visible;
            UploadDiagnosticsStatus.Text = "正在收集日志并上传，请稍候…";
            try
            {
                var result = await UploadDiagnosticsAsync(lifetime.Token);
                if (closed) return;
                UploadDiagnosticsStatus.Text = result.Message;
                // The panel is hidden only after a result comes back, so confirming again needs a
                // fresh click on the upload button.
                UploadConfirmationPanel.Visibility = Visibility.Collapsed;
            }
            catch (OperationCanceledException) when (closed) { }
            catch (Exception exception)
            {
                // Any failure other than a cancellation after close is shown with its message.
                // Nothing is written once the window has closed.
                if (!closed) UploadDiagnosticsStatus.Text = "上传失败：" + exception.Message;
            }
            finally
            {
                uploading = false;
                if (!closed) UploadDiagnosticsButton.IsEnabled = ConfirmUploadButton.IsEnabled = CancelUploadButton.IsEnabled = true;
            }
        }
    }
}
