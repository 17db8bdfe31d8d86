/*
 * Holds one glossary term matched in source text, with its position, target text, constraint and
 * priority, plus optional init-only details.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

public sealed record MatchedTranslationTerm(
    string ConceptId,
    string SourceFormId,
    string SourceText,
    string TargetText,
    GlossaryTranslationConstraint Constraint,
    int Priority,
    int StartIndex,
    int Length)
{
    /// <summary>
    /// Matches with the same span and source text share this key, e.g. StartIndex 4, Length 3,
    /// SourceText "cat" give "4:3:cat".
    /// </summary>
    public string CandidateGroupId => $"{StartIndex}:{Length}:{SourceText}";
    public string ConceptLabel { get; init; } = "";
    public string ConceptCategory { get; init; } = "";
    public IReadOnlyList<string> OrderedTargetExpressions { get; init; } = Array.Empty<string>();
    public string TranslationPromptNecessity { get; init; } = "suggested";
    public bool SourceIsAmbiguousMisrecognition { get; init; }
    public string CorrectionTargetText { get; init; } = "";
}
