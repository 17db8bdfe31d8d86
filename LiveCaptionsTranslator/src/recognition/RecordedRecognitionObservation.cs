/*
 * Immutable value record of one recognition observation, with optional fields defaulting to empty
 * strings, zero counts, not audible and no audio bytes.
 */
using System;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Record equality compares every field by value, except Wav, whose byte array is compared by
/// reference rather than by content.
/// </summary>
internal readonly record struct RecordedRecognitionObservation(
    string Kind,
    string RequestId,
    long LastSequence,
    DateTimeOffset AudioStart,
    DateTimeOffset AudioEnd,
    DateTimeOffset ObservedAt,
    string Reason,
    string SegmentId = "",
    string ProviderRequestId = "",
    long ElapsedMs = 0,
    bool IsAudible = false,
    byte[]? Wav = null,
    string Text = "",
    int SubscriberCount = 0,
    int ExpectedSubscriberCount = 0);
