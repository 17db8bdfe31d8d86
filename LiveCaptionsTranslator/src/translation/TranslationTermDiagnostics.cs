/*
 * Builds a one-line diagnostic string showing which glossary terms matched a translation request
 * and which terminology sections its composed system prompt carried. Format groups the matches by
 * candidate group, and ExtractTerminologyPrompt copies tagged blocks out of the system prompt to
 * append at the end.
 */
using LiveCaptionsTranslator.models;
using System.Text;

namespace LiveCaptionsTranslator.translation;

public static class TranslationTermDiagnostics
{
    public static string Format(TranslationRequest request)
    {
        // A null MatchedTerms list is treated as empty and produces just matchedTerms=0.
        IReadOnlyList<MatchedTranslationTerm> matches = request.MatchedTerms ?? [];
        if (matches.Count == 0)
        {
            return "matchedTerms=0";
        }

        var output = new StringBuilder($"matchedTerms={matches.Count}");
        // Matches that share a CandidateGroupId, compared case-insensitively, print as one span
        // ordered by the first member's StartIndex. For example, two candidates at index 4 with
        // length 3 print span=4:3 once, followed by both candidates sorted ordinally by ConceptId.
        foreach (IGrouping<string, MatchedTranslationTerm> group in matches
            .GroupBy(term => term.CandidateGroupId, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.First().StartIndex))
        {
            MatchedTranslationTerm first = group.First();
            output.Append("; span=").Append(first.StartIndex)
                .Append(':')
                .Append(first.Length)
                .Append("; sourceForm=").Append(first.SourceText)
                .Append("; candidates=[");
            output.AppendJoin(", ", group
                .OrderBy(term => term.ConceptId, StringComparer.Ordinal)
                .Select(term => $"concept={term.ConceptId}|constraint={term.Constraint.ToString().ToLowerInvariant()}|target={term.TargetText}"));
            output.Append(']');
        }

        string terminologyPrompt = ExtractTerminologyPrompt(request.ComposedPrompt?.SystemPrompt ?? "");
        if (!string.IsNullOrWhiteSpace(terminologyPrompt))
        {
            output.Append("; terminologyPrompt=").Append(terminologyPrompt);
        }

        return output.ToString();
    }

    private static string ExtractTerminologyPrompt(string systemPrompt)
    {
        // Blocks are output in this list's order, not in their order within the prompt, and only
        // the first occurrence of each tag is used.
        string[] names =
        [
            "exact-term-token-contract",
            "exact-terms",
            "preferred-terms",
            "semantic-phrases",
            "ambiguous-terms"
        ];
        var output = new StringBuilder();
        foreach (string name in names)
        {
            string open = $"[{name}]";
            string close = $"[/{name}]";
            int start = systemPrompt.IndexOf(open, StringComparison.Ordinal);
            if (start < 0)
            {
                continue;
            }

            // The close tag is searched for after the open tag, and a section missing either tag
            // is skipped. A block that is found is copied with both tags and joined to the others
            // by " || ".
            int end = systemPrompt.IndexOf(close, start + open.Length, StringComparison.Ordinal);
            if (end < 0)
            {
                continue;
            }

            if (output.Length > 0)
            {
                output.Append(" || ");
            }

            output.Append(systemPrompt.AsSpan(start, end + close.Length - start));
        }

        return output.ToString();
    }
}
