using System.Security.Cryptography;
using System.Text;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// The source text as the model sees it, with each protected term replaced by its token, and the
/// placeholders in source order. Without placeholders the text is the source unchanged.
/// </summary>
public sealed record ExactTermProtection(
    string ProtectedSourceText,
    IReadOnlyList<ExactTermPlaceholder> Placeholders);

/// <summary>
/// Replaces exact glossary terms in the source with opaque tokens of the form
/// ⟦GVTERM_{32 hex}_{n}⟧, so the model carries each one through untranslated and the executor can
/// put the required target text in its place.
/// </summary>
public static class ExactTermPlaceholderProtector
{
    public static ExactTermProtection Protect(string sourceText, IReadOnlyList<MatchedTranslationTerm> matchedTerms)
    {
        // Only an unambiguous exact term is protected: one fixed target, no ordered candidates for
        // the model to choose between, and not a registered misrecognition that may need the
        // original wording. Candidates for one span share a target, so the first stands for them.
        var terms = matchedTerms
            .Where(term => term.Constraint == GlossaryTranslationConstraint.Exact
                && !term.SourceIsAmbiguousMisrecognition
                && term.OrderedTargetExpressions.Count <= 1
                && !string.IsNullOrWhiteSpace(term.TargetText)
                && term.StartIndex >= 0 && term.Length > 0 && term.StartIndex + term.Length <= sourceText.Length
                && sourceText.AsSpan(term.StartIndex, term.Length).Equals(term.SourceText, StringComparison.OrdinalIgnoreCase))
            .GroupBy(term => term.CandidateGroupId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(term => term.StartIndex)
            .ToArray();
        if (terms.Length == 0)
            return new ExactTermProtection(sourceText, Array.Empty<ExactTermPlaceholder>());

        // The hash of the source keeps tokens stable for one text and unlike any word a speaker
        // could say; the ordinal tells two occurrences apart.
        var nonce = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceText)), 0, 16).ToLowerInvariant();
        var placeholders = terms
            .Select((term, index) => new ExactTermPlaceholder($"⟦GVTERM_{nonce}_{index + 1}⟧", term))
            .ToArray();
        var text = new StringBuilder(sourceText);
        // Spans are replaced from the end so earlier start indices stay valid.
        foreach (var placeholder in placeholders.Reverse())
            text.Remove(placeholder.Term.StartIndex, placeholder.Term.Length).Insert(placeholder.Term.StartIndex, placeholder.Token);
        return new ExactTermProtection(text.ToString(), placeholders);
    }
}
