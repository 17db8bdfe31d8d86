/*
 * Holds a point-in-time view of global input state and renders it as a multi-line text report. The
 * state covers which capture paths are available, the bound gesture, the last press times and
 * source, the suppression reason, utterance progress and the last error.
 */
using System;

namespace LiveCaptionsTranslator.utils;

public sealed record GlobalInputDiagnosticSnapshot(
    bool HookAvailable,
    bool RawInputAvailable,
    bool PollingActive,
    string ConfiguredGesture,
    DateTimeOffset? LastDown,
    DateTimeOffset? LastUp,
    GlobalInputSource? LastSource,
    string SuppressionReason,
    string LastUtteranceId,
    string LastUtteranceStage,
    string LastError)
{
    public string ToSafeText()
    {
        // A blank or whitespace gesture or suppression reason gets a placeholder, but the
        // utterance id, stage and error are inserted as given, so a null prints as empty.
        return $"""
            Hook: {YesNo(HookAvailable)}
            Raw Input: {YesNo(RawInputAvailable)}
            Polling fallback: {YesNo(PollingActive)}
            Configured gesture: {(string.IsNullOrWhiteSpace(ConfiguredGesture) ? "Not bound" : ConfiguredGesture)}
            Last down: {Format(LastDown)}
            Last up: {Format(LastUp)}
            Last source: {LastSource?.ToString() ?? "-"}
            Suppression reason: {(string.IsNullOrWhiteSpace(SuppressionReason) ? "None" : SuppressionReason)}
            Last utterance id: {LastUtteranceId}
            Last utterance stage: {LastUtteranceStage}
            Last error: {LastError}
            """;
    }

    private static string YesNo(bool value)
    {
        return value ? "Available" : "Unavailable";
    }

    private static string Format(DateTimeOffset? value)
    {
        // Shows only time of day with milliseconds, for example 14:03:07.250. A missing time
        // prints as "-".
        return value?.ToString("HH:mm:ss.fff") ?? "-";
    }
}
