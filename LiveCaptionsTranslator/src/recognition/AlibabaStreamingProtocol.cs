/*
 * Immutable records holding the streaming settings actually in effect, the outcome of a vocabulary
 * sync, and the hotwords resolved alongside that outcome.
 */
using System.Collections.Generic;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

internal sealed record AlibabaStreamingEffectiveConfiguration(
    int SentenceSilenceMs,
    int LocalTaskFinishSilenceMs,
    int MaxSentenceDurationMs,
    string VadSensitivity,
    int SampleRate,
    string ModelId,
    string Channel);

public sealed record AlibabaVocabularySyncResult(
    bool IsAvailable,
    string VocabularyId,
    int WordCount,
    bool Changed,
    string Message);

/// <summary>
/// Pairs the resolved hotword list with the sync result that produced it.
/// </summary>
public sealed record AlibabaVocabularyResolution(
    IReadOnlyList<RecognitionHotword> Hotwords,
    AlibabaVocabularySyncResult SyncResult);
