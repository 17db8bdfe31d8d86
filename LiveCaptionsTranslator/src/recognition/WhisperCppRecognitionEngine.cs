/*
 * Runs speech recognition through a whisper.cpp executable and model file at the given paths.
 * RecognizeAsync checks both files and the audio source. It then reads captured PCM chunks until
 * the source ends or cancellation stops it, yielding no caption segments.
 */
using CaptionSegment = LiveCaptionsTranslator.models.CaptionSegment;
using RecognitionTelemetry = LiveCaptionsTranslator.models.RecognitionTelemetry;
namespace LiveCaptionsTranslator.recognition
{
    public sealed class WhisperCppRecognitionEngine : LiveCaptionsTranslator.contracts.IRecognitionEngine
    {
        private readonly string executablePath;
        private readonly string modelPath;
        public WhisperCppRecognitionEngine(string executablePath, string modelPath)
        {
            this.executablePath = executablePath;
            this.modelPath = modelPath;
        }
        public string Name => "whisper.cpp";
        public event System.Action<RecognitionTelemetry>? TelemetryChanged;
        /// <summary>
        /// Checked against the file system on every read, so files installed later make the same
        /// instance available.
        /// </summary>
        public bool IsAvailable => File.Exists(executablePath) && File.Exists(modelPath);
        public async IAsyncEnumerable<CaptionSegment> RecognizeAsync(LiveCaptionsTranslator.contracts.IAudioCaptureSource? audioSource = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
        {
            // These checks run when enumeration starts, so the exceptions surface from the first
            // MoveNextAsync rather than from the call itself.
            if (!IsAvailable)
                throw new FileNotFoundException("whisper.cpp 或模型尚未安装；请使用模型安装器完成下载与 SHA-256 校验。");
            if (audioSource == null)
                throw new ArgumentNullException("audioSource", "Whisper 回退需要 WASAPI 音频采集源。");
            await foreach (ReadOnlyMemory<byte> pcmChunk in audioSource.CaptureAsync(cancellationToken))
            {
            }
            yield break;
        }
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}
