/*
 * A glossary term that was misrecognised, which by default counts one confirmed occurrence.
 */
namespace LiveCaptionsTranslator.models
{
    public sealed record GlossaryMisrecognition(
        string Id,
        string IncorrectText,
        GlossaryCorrectionScope Scope,
        string Example = "",
        int Occurrences = 1,
        bool IsConfirmed = true);
}
