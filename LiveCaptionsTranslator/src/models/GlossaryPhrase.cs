/*
 * Immutable records hold glossary wording: a surface form with its recognition data, that form
 * linked to concept and game ids, and a standalone phrase.
 */
namespace LiveCaptionsTranslator.models;

public sealed record GlossarySurfaceForm(
    string Id,
    string Language,
    string Text,
    GlossaryFormKind Kind,
    bool IsPreferredDisplay,
    bool IsHotwordCandidate,
    int RecognitionWeight,
    IReadOnlyList<GlossaryMisrecognition> Misrecognitions,
    IReadOnlyList<GlossaryMisrecognition>? AmbiguousMisrecognitions = null);

public sealed record GlossaryResolvedForm(
    string ConceptId,
    string GameId,
    GlossarySurfaceForm Form);

public sealed record GlossaryPhrase
{
    public required string Text { get; init; }
    /// <summary>
    /// Unless set at creation, SourceReference is "editorial", IsHotwordCandidate is true, and
    /// RecognitionWeight stays null.
    /// </summary>
    public string? SourceReference { get; init; } = "editorial";
    public bool IsHotwordCandidate { get; init; } = true;
    public int? RecognitionWeight { get; init; }
}
