using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using LiveCaptionsTranslator.commercial;

namespace LiveCaptionsTranslator.feedback;

public enum CaptionFeedbackKind
{
    UnifiedReport,
    RecognitionIncorrect,
    TranslationIncorrect,
    CorrectWording,
    HideSimilarContent,
}

/// <summary>
/// Snapshot returns frames between the two timestamps.
/// </summary>
public interface ICaptionAudioSnapshotProvider
{
    IReadOnlyList<models.AudioFrame> Snapshot(DateTimeOffset startedAt, DateTimeOffset endedAt);
    /// <summary>
    /// Implementers that don't override this return no frames.
    /// </summary>
    IReadOnlyList<models.AudioFrame> SnapshotAll() => Array.Empty<models.AudioFrame>();
}
