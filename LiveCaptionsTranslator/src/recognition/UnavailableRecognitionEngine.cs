/*
 * Describes a recognition engine that cannot run and reports the given reason to callers.
 * IsAvailable is always false. Descriptor derives its mode from the id, and its location from
 * RecognitionEngineFactory.IsCloud. RecognizeAsync publishes an Error telemetry event carrying the
 * reason, then fails with InvalidOperationException.
 */
using CaptionSegment = LiveCaptionsTranslator.models.CaptionSegment;
using RecognitionChannel = LiveCaptionsTranslator.models.RecognitionChannel;
using RecognitionEngineDescriptor = LiveCaptionsTranslator.models.RecognitionEngineDescriptor;
using RecognitionEngineLocation = LiveCaptionsTranslator.models.RecognitionEngineLocation;
using RecognitionProcessingMode = LiveCaptionsTranslator.models.RecognitionProcessingMode;
using RecognitionRunState = LiveCaptionsTranslator.models.RecognitionRunState;
using RecognitionTelemetry = LiveCaptionsTranslator.models.RecognitionTelemetry;
namespace LiveCaptionsTranslator.recognition
{
    internal sealed class UnavailableRecognitionEngine : LiveCaptionsTranslator.contracts.IRecognitionEngine
    {
        private string id;
        private string displayName;
        private string reason;
        public UnavailableRecognitionEngine(string id, string displayName, string reason)
        {
            this.id = id;
            this.displayName = displayName;
            this.reason = reason;
        }
        public string Name => displayName;
        public event System.Action<RecognitionTelemetry>? TelemetryChanged;
        public bool IsAvailable => false;
        /// <summary>
        /// A new descriptor is built on each read. For an id such as "x-Streaming", the
        /// case-insensitive check finds "streaming" and picks Streaming; any other id gets
        /// Utterance. The language set is fixed to ja, en and zh.
        /// </summary>
        public RecognitionEngineDescriptor Descriptor => new RecognitionEngineDescriptor(id, displayName, RecognitionEngineFactory.IsCloud(id) ? RecognitionEngineLocation.Cloud : RecognitionEngineLocation.Local, id.Contains("streaming", StringComparison.OrdinalIgnoreCase) ? RecognitionProcessingMode.Streaming : RecognitionProcessingMode.Utterance, new HashSet<string>([
"ja",
"en",
"zh"], StringComparer.OrdinalIgnoreCase), false, false);
        public async IAsyncEnumerable<CaptionSegment> RecognizeAsync(LiveCaptionsTranslator.contracts.IAudioCaptureSource? audioSource = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
        {
            // The yield statement makes this method an async iterator, so this runs on the first
            // MoveNextAsync and not when the method is called. The reason fills both message
            // fields, and the source name falls back to an empty string when no audio source is
            // given.
            TelemetryChanged?.Invoke(new RecognitionTelemetry(RecognitionRunState.Error, audioSource?.Name ?? "", default(int), default(int), reason, reason, default(long), default(long), default(int), default(int), RecognitionChannel.Teammate));
            await Task.Yield();
            throw new InvalidOperationException(reason);
            yield break;
        }
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}
