/*
 * Collects a feedback reason for one caption, with optional extra details and choices to attach
 * source audio and TTS audio, and can run a caller-supplied upload step. The constructor fills the
 * caption summary and turns on each audio checkbox only when that audio exists. Submit_Click
 * checks that a reason was entered, locks the inputs, and awaits SubmitAsync with a token tied to
 * the window's lifetime. It then completes the window, or shows the error and unlocks the inputs
 * for a retry. Closing the window cancels that token, and the closed flag keeps later code from
 * touching the UI.
 */
using LiveCaptionsTranslator.presentation;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace LiveCaptionsTranslator
{
    public partial class CaptionFeedbackWindow : Window
    {
        /// <summary>
        /// Cancelled and disposed when the window closes, so an upload still running gets a
        /// cancellation request.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Kept so the audio checkboxes can go back to their original availability after a submit
        /// attempt disables them.
        /// </summary>
        private readonly bool sourceAudioAvailable;
        private readonly bool ttsAudioAvailable;
        /// <summary>
        /// Stops a second click from starting another upload while one is still being awaited.
        /// </summary>
        private bool submitting;
        private bool closed;

        public CaptionFeedbackWindow(
            bool hasSourceAudio,
            bool hasTtsAudio,
            string source = "",
            string translated = "",
            string pronunciation = "")
        {
            InitializeComponent();
            sourceAudioAvailable = hasSourceAudio;
            ttsAudioAvailable = hasTtsAudio;
            // Sets closed before cancelling, so code that resumes after the await sees the window
            // as closed.
            Closed += (_, _) => { closed = true; lifetime.Cancel(); lifetime.Dispose(); };
            IncludedContentText.Text =
                "将提交：识别原文、翻译内容、反馈原因、有限上下文和处理链实际请求快照\n" +
                "请求快照可能包含当时的提示词、热词、译文上下文、TTS文本与参数；密钥和认证请求头不会保存或上传。旧记录可能显示未记录，过长内容会明确截断。\n" +
                "ASR、LLM、TTS 会分别标明已捕获、尚未发送或发送前失败；未发送阶段不会生成虚假请求。\n" +
                "本机可用的原声和 TTS 译音已默认勾选。你可以在提交前取消任一项。";
            // An unavailable audio box is both disabled and unchecked, so the user cannot opt into
            // audio that is not there.
            IncludeSourceAudioBox.IsEnabled = hasSourceAudio;
            IncludeSourceAudioBox.IsChecked = hasSourceAudio;
            IncludeTtsAudioBox.IsEnabled = hasTtsAudio;
            IncludeTtsAudioBox.IsChecked = hasTtsAudio;
            SourceAvailability.Text = hasSourceAudio ? "" : "本机原声不可用";
            TtsAvailability.Text = hasTtsAudio ? "" : "本机译音不可用";
            SourceSummary.Text = $"原文  {source}";
            TranslatedSummary.Text = $"译文  {translated}";
            PronunciationSummary.Text = $"注音  {pronunciation}";
            // The pronunciation line is hidden when there is no pronunciation, rather than showing
            // an empty label.
            PronunciationSummary.Visibility = string.IsNullOrWhiteSpace(pronunciation)
                ? Visibility.Collapsed : Visibility.Visible;
            ReasonBox.Focus();
        }

        /// <summary>
        /// Trims both fields and joins the non-empty ones with a newline; for example, " lag " and
        /// "" gives "lag".
        /// </summary>
        public string Reason => string.Join("\n",
            new[] { ReasonBox.Text.Trim(), DetailsBox.Text.Trim() }.Where(x => x.Length > 0));

        /// <summary>
        /// IsChecked is nullable, and comparing with true treats null as unchecked.
        /// </summary>
        public bool IncludeSourceAudio => IncludeSourceAudioBox.IsChecked == true;
        public bool IncludeTtsAudio => IncludeTtsAudioBox.IsChecked == true;
        public Func<CancellationToken, Task>? SubmitAsync { get; set; }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (submitting || closed) return;
            if (string.IsNullOrWhiteSpace(ReasonBox.Text))
            {
                FeedbackStatusText.Text = "请填写反馈原因。";
                FeedbackStatusText.Visibility = Visibility.Visible;
                ReasonBox.Focus();
                return;
            }
            // Without a delegate, the window completes with true at once and runs no upload step
            // itself.
            if (SubmitAsync is null)
            {
                NonBlockingWindow.Complete(this, true);
                return;
            }

            submitting = true;
            ReasonBox.IsEnabled = DetailsBox.IsEnabled = false;
            IncludeSourceAudioBox.IsEnabled = IncludeTtsAudioBox.IsEnabled = false;
            SubmitFeedbackButton.IsEnabled = false;
            SubmitFeedbackButton.Content = "正在提交…";
            FeedbackStatusText.Visibility = Visibility.Collapsed;
            try
            {
                await SubmitAsync(lifetime.Token);
                // The window may have closed during the await, so it is completed only if it is
                // still open.
                if (!closed) NonBlockingWindow.Complete(this, true);
            }
            catch (OperationCanceledException) when (closed)
            {
            }
            catch (Exception ex)
            {
                // Cancellation after closing is swallowed by the filter above. Any other failure
                // is shown only while the window is open, and the finally block unlocks the inputs
                // for a retry.
                if (!closed)
                {
                    FeedbackStatusText.Text = $"提交失败：{ex.Message} 请重试。";
                    FeedbackStatusText.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                submitting = false;
                if (!closed)
                {
                    ReasonBox.IsEnabled = DetailsBox.IsEnabled = true;
                    // Restores each box to its availability rather than to enabled, so missing
                    // audio stays locked.
                    IncludeSourceAudioBox.IsEnabled = sourceAudioAvailable;
                    IncludeTtsAudioBox.IsEnabled = ttsAudioAvailable;
                    SubmitFeedbackButton.IsEnabled = true;
                    SubmitFeedbackButton.Content = "提交反馈";
                }
            }
        }
    }
}
