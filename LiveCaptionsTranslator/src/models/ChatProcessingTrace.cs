/*
 * Holds the record of how one chat line was processed. It keeps the raw, locally corrected,
 * model-corrected and final original text, the text prepared for speech and pronunciation, the
 * glossary rules and concepts that matched, the run context, stage timings, and the captured model
 * requests with a recording status for each stage. Every required member carries a default, so a
 * partly filled or older stored trace still produces a complete object.
 */
namespace LiveCaptionsTranslator.models;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record ChatProcessingTrace
{
    /// <summary>
    /// Every required member has a default, so an initializer (or a stored trace) that leaves
    /// some out still builds a complete trace.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public ChatProcessingTrace() { }

    public ScreenChatMetadata? ChatMetadata { get; init; }
    public required string RawOriginal { get; init; } = "";
    public required string LocalCorrectedOriginal { get; init; } = "";
    public required string LlmCorrectedOriginal { get; init; } = "";
    /// <summary>
    /// Defaults to "unknown" rather than empty, so a trace that never set it reads as undetermined
    /// instead of as blank evidence.
    /// </summary>
    public required string ModelCorrectionEvidence { get; init; } = "unknown";
    public required string FinalOriginal { get; init; } = "";
    public required string TtsText { get; init; } = "";
    public required string PronunciationText { get; init; } = "";
    /// <summary>
    /// Nullable on purpose: null means readiness was never recorded, which is kept distinct from an
    /// explicit false.
    /// </summary>
    public bool? TranslationReadyForSpeech { get; init; }
    public required IReadOnlyList<string> AppliedRuleIds { get; init; } = Array.Empty<string>();
    public required IReadOnlyList<string> AmbiguousCandidates { get; init; } = Array.Empty<string>();
    public required IReadOnlyList<string> MatchedConceptIds { get; init; } = Array.Empty<string>();
    public required string GlossaryVersion { get; init; } = "";
    public required string Game { get; init; } = "";
    public required string Language { get; init; } = "";
    public required string Model { get; init; } = "";
    public required string PromptContractVersion { get; init; } = "";
    public required ChatProcessingDurations Durations { get; init; } = new();
    public required IReadOnlyList<ModelRequestSnapshot> RequestSnapshots { get; init; } = Array.Empty<ModelRequestSnapshot>();
    /// <summary>
    /// Overall snapshot status; the same marker is the per-stage default below, so older traces
    /// without snapshots report "not recorded" instead of an empty status.
    /// </summary>
    public required string RequestSnapshotStatus { get; init; } = "not_recorded_legacy_or_unsupported";
    /// <summary>
    /// The default dictionary compares keys with OrdinalIgnoreCase, so a lookup of "ASR" or "Llm"
    /// finds the "asr" or "llm" entry; it starts with exactly the three stages asr, llm and tts.
    /// </summary>
    public required IReadOnlyDictionary<string, string> RequestSnapshotStageStatuses { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["asr"] = "not_recorded_legacy_or_unsupported",
            ["llm"] = "not_recorded_legacy_or_unsupported",
            ["tts"] = "not_recorded_legacy_or_unsupported"
        };
}
