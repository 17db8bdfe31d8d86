namespace LiveCaptionsTranslator.glossary;

/// <summary>
/// The text of one final segment at each normalization stage: as recognized, after misrecognition
/// corrections, after preferred-name canonicalization and after number normalization, with the
/// rule ids that were applied and the ambiguous ones that were skipped.
/// </summary>
public sealed record RecognitionNormalizationTrace(
    string RawText,
    string CorrectedText,
    string CanonicalizedText,
    string NumberNormalizedText,
    IReadOnlyList<string> AppliedRuleIds,
    IReadOnlyList<string> SkippedAmbiguousRuleIds);
