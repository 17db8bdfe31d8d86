/*
 * Turns recognition resource documents into glossary entries and handles two document shapes.
 * Schema version 3 and above has ordered expression lists per language, explicit deterministic and
 * ambiguous misrecognitions, and an enabled filter. Older documents have one preferred value per
 * language and correction rules. GetEntriesAsync resolves a single document through an injected
 * delegate and converts it. ConvertAll converts many documents and folds entries that share a
 * concept Id into one cross-language entry, using the priority helpers to pick the winning
 * necessity and constraint.
 */
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.glossary;

public sealed class CommercialRecognitionEntryProvider : IRecognitionEntryProvider
{
    /// <summary>
    /// Called with the selected profile and the language, and returns null when nothing matches. It
    /// is invoked synchronously on every GetEntriesAsync call.
    /// </summary>
    private readonly Func<string, string, RecognitionResourceDocument?> _resolve;

    public CommercialRecognitionEntryProvider(
        Func<string, string, RecognitionResourceDocument?> resolve)
    {
        _resolve = resolve;
    }

    public Task<IReadOnlyList<GlossaryEntry>> GetEntriesAsync(
        string profile,
        string language,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace profile falls back to "common".
        var selectedProfile = string.IsNullOrWhiteSpace(profile)
            ? "common"
            : profile;
        var document = _resolve(selectedProfile, language);
        // A missing document yields an empty list rather than an error. All work happens before
        // the task is returned, so the cancellation token is never observed.
        return Task.FromResult(document is null
            ? Array.Empty<GlossaryEntry>()
            : Convert(document));
    }

    /// <summary>
    /// Builds one entry per concept. Disabled concepts are dropped only for schema 3 and above;
    /// older documents keep them and carry the flag in IsEnabled.
    /// </summary>
    public static IReadOnlyList<GlossaryEntry> Convert(RecognitionResourceDocument document)
    {
        return document.Concepts
            .Where(concept => document.SchemaVersion < 3 || concept.Enabled)
            .Select(concept =>
            {
                var schemaThree = document.SchemaVersion >= 3;
                var ordered = schemaThree
                    ? NormalizeOrderedExpressions(concept.OrderedExpressionsByLanguage)
                    : LegacyOrderedExpressions(concept.PreferredByLanguage);
                // Returns the first expression listed for the language code, or "" when that
                // language is absent. Lookup ignores case because both builders create the
                // dictionary with OrdinalIgnoreCase.
                string Preferred(string code) => ordered.GetValueOrDefault(code)?.FirstOrDefault() ?? "";
                var term = Preferred(document.Language);
                if (string.IsNullOrWhiteSpace(term))
                {
                    // Falls back to the alphabetically earliest language key that has any
                    // expression, then to the concept Id. Example: document language "ko" with
                    // {"ja":["X"], "en":["Y"]} sorts "en" first and gives "Y".
                    term = ordered.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .SelectMany(pair => pair.Value)
                        .FirstOrDefault()
                        ?? concept.ConceptId;
                }
                // Matches language and the "alias" kind case-insensitively, and keeps the first
                // spelling of case-insensitive duplicates.
                IReadOnlyList<string> Aliases(string code) => concept.Forms
                    .Where(form => form.Language.Equals(code, StringComparison.OrdinalIgnoreCase)
                        && form.Kind.Equals("alias", StringComparison.OrdinalIgnoreCase))
                    .Select(form => form.Text)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var forms = concept.Forms.Select(form =>
                {
                    // Schema 3 word lists become word-boundary corrections. Older forms take their
                    // rules from LegacyMisrecognitions.
                    var deterministicMisrecognitions = schemaThree
                        ? ToMisrecognitions(
                            form.FormId,
                            "deterministic",
                            form.DeterministicMisrecognitions,
                            GlossaryCorrectionScope.WordBoundary)
                        : LegacyMisrecognitions(form);
                    // Ambiguous misrecognitions exist only in schema 3, and they apply only to
                    // short utterances.
                    var ambiguousMisrecognitions = schemaThree
                        ? ToMisrecognitions(
                            form.FormId,
                            "ambiguous",
                            form.AmbiguousMisrecognitions,
                            GlossaryCorrectionScope.ShortUtterance)
                        : Array.Empty<GlossaryMisrecognition>();
                    // Any kind other than "alias" counts as official. The preferred-display flag
                    // is honoured only for older documents, because in schema 3 the position in
                    // the ordered lists takes that role.
                    return new GlossarySurfaceForm(
                        form.FormId,
                        form.Language,
                        form.Text,
                        form.Kind.Equals("alias", StringComparison.OrdinalIgnoreCase)
                            ? GlossaryFormKind.Alias
                            : GlossaryFormKind.Official,
                        !schemaThree && form.IsPreferredDisplay,
                        form.IsHotwordCandidate,
                        form.RecognitionWeight,
                        deterministicMisrecognitions,
                        ambiguousMisrecognitions);
                }).ToArray();
                // Translation and ChineseWriting both read the "zh" list. CommonMisrecognitions
                // only includes forms in the document's own language. Schema 3 entries get an
                // empty PreferredByLanguage and an Exact constraint. An older constraint string is
                // parsed case-insensitively and falls back to Preferred. An entry without forms
                // gets weight 5.
                return new GlossaryEntry
                {
                    Id = concept.ConceptId,
                    Term = term,
                    Translation = Preferred("zh"),
                    GameId = document.GameId,
                    Language = document.Language,
                    JapaneseWriting = Preferred("ja"),
                    EnglishWriting = Preferred("en"),
                    ChineseWriting = Preferred("zh"),
                    JapaneseAliases = Aliases("ja"),
                    EnglishAliases = Aliases("en"),
                    ChineseAliases = Aliases("zh"),
                    Aliases = forms
                        .Where(form => form.Kind == GlossaryFormKind.Alias)
                        .Select(form => form.Text)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    CommonMisrecognitions = forms
                        .Where(form => form.Language.Equals(
                            document.Language,
                            StringComparison.OrdinalIgnoreCase))
                        .SelectMany(form => form.Misrecognitions)
                        .Select(rule => rule.IncorrectText)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    Forms = forms,
                    PreferredByLanguage = schemaThree
                        ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        : new(concept.PreferredByLanguage, StringComparer.OrdinalIgnoreCase),
                    OrderedExpressionsByLanguage = ordered,
                    TranslationPromptNecessity = NormalizeNecessity(concept.TranslationPromptNecessity),
                    UsesOrderedTranslationCandidates = schemaThree,
                    TranslationConstraint = schemaThree
                        ? GlossaryTranslationConstraint.Exact
                        : Enum.TryParse<GlossaryTranslationConstraint>(
                            concept.TranslationConstraint,
                            true,
                            out var constraint)
                            ? constraint
                            : GlossaryTranslationConstraint.Preferred,
                    RecognitionWeight = forms.Length == 0
                        ? 5
                        : forms.Max(form => form.RecognitionWeight),
                    IsEnabled = concept.Enabled,
                    DeterministicCorrectionEnabled = !schemaThree || document.DeterministicCorrectionEnabled,
                    ResourceVersion = document.ConfigVersion,
                    UpdatedAtUtc = DateTimeOffset.UnixEpoch,
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Entries are grouped by Id ignoring case, so "Foo" and "foo" from different documents merge.
    /// The result is sorted by Id.
    /// </summary>
    public static IReadOnlyList<GlossaryEntry> ConvertAll(
        IEnumerable<RecognitionResourceDocument> documents)
    {
        return documents
            .SelectMany(Convert)
            .GroupBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var entries = group.ToArray();
                var first = entries[0];
                // Forms are deduplicated by form Id, and the first occurrence in document order
                // wins.
                var forms = entries
                    .SelectMany(entry => entry.Forms)
                    .GroupBy(form => form.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(formsById => formsById.First())
                    .ToArray();
                // Keeps the first non-blank value per language across the group. Only older-schema
                // entries contribute here, since schema 3 entries carry an empty map.
                var preferred = entries
                    .SelectMany(entry => entry.PreferredByLanguage)
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                    .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(grouping => grouping.First())
                    .ToDictionary(
                        grouping => grouping.Key,
                        grouping => grouping.Value,
                        StringComparer.OrdinalIgnoreCase);
                // OrderByDescending on the flag puts schema 3 entries first, and the stable sort
                // keeps document order within each side. A schema 3 list for "ja" therefore beats
                // an older single value for "ja" even when the older document comes first.
                var ordered = entries
                    .OrderByDescending(entry => entry.UsesOrderedTranslationCandidates)
                    .SelectMany(entry => entry.OrderedExpressionsByLanguage)
                    .Where(pair => pair.Value.Length > 0)
                    .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(grouping => grouping.First())
                    .ToDictionary(
                        grouping => grouping.Key,
                        grouping => grouping.Value,
                        StringComparer.OrdinalIgnoreCase);
                // The record copy means fields not reassigned below, such as Id and GameId, come
                // from the first entry, and the converted entries themselves stay unchanged.
                var merged = entries[0] with { };
                // Looks up the ordered lists first, then the older preferred values, then "".
                string PreferredValue(string code) => ordered.GetValueOrDefault(code)?.FirstOrDefault()
                    ?? preferred.GetValueOrDefault(code)
                    ?? "";
                IReadOnlyList<string> Aliases(string code) => forms
                    .Where(form => form.Language.Equals(code, StringComparison.OrdinalIgnoreCase)
                        && form.Kind == GlossaryFormKind.Alias)
                    .Select(form => form.Text)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The merged term prefers Japanese, whereas Convert uses the document language. It
                // then falls back to the first non-blank term in the group, then to the Id.
                merged.Term = PreferredValue("ja");
                if (string.IsNullOrWhiteSpace(merged.Term))
                    merged.Term = entries
                        .Select(entry => entry.Term)
                        .FirstOrDefault(term => !string.IsNullOrWhiteSpace(term))
                        ?? first.Id;
                merged.Translation = PreferredValue("zh");
                // "all" marks the entry as spanning several documents rather than one language.
                merged.Language = "all";
                merged.JapaneseWriting = PreferredValue("ja");
                merged.EnglishWriting = PreferredValue("en");
                merged.ChineseWriting = PreferredValue("zh");
                merged.JapaneseAliases = Aliases("ja");
                merged.EnglishAliases = Aliases("en");
                merged.ChineseAliases = Aliases("zh");
                merged.Aliases = forms
                    .Where(form => form.Kind == GlossaryFormKind.Alias)
                    .Select(form => form.Text)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Unlike Convert, misrecognitions from every language are gathered here.
                merged.CommonMisrecognitions = forms
                    .SelectMany(form => form.Misrecognitions)
                    .Select(rule => rule.IncorrectText)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                merged.Forms = forms;
                merged.PreferredByLanguage = preferred;
                merged.OrderedExpressionsByLanguage = ordered;
                // The highest rank wins: required over suggested over none. On a tie the earliest
                // entry is kept, because the sort is stable.
                merged.TranslationPromptNecessity = entries.Select(entry => entry.TranslationPromptNecessity)
                    .OrderByDescending(NecessityPriority)
                    .First();
                // One schema 3 source is enough to mark the merged entry as using ordered
                // candidates.
                merged.UsesOrderedTranslationCandidates = entries.Any(entry => entry.UsesOrderedTranslationCandidates);
                // Exact beats Preferred, which beats any other value, so one schema 3 source makes
                // the merged constraint Exact.
                merged.TranslationConstraint = entries
                    .Select(entry => entry.TranslationConstraint)
                    .OrderByDescending(ConstraintPriority)
                    .First();
                // When no forms exist, the first entry's own weight is reused. That is 5 when it
                // came from a form-less concept.
                merged.RecognitionWeight = forms.Length == 0
                    ? first.RecognitionWeight
                    : forms.Max(form => form.RecognitionWeight);
                // A single disabled source disables the merged entry. The same all-or-nothing rule
                // applies to deterministic correction.
                merged.IsEnabled = entries.All(entry => entry.IsEnabled);
                merged.DeterministicCorrectionEnabled = entries.All(
                    entry => entry.DeterministicCorrectionEnabled);
                // The merged entry reports the newest resource version in the group.
                merged.ResourceVersion = entries.Max(entry => entry.ResourceVersion);
                return merged;
            })
            .OrderBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Map a TranslationConstraint to its preference rank for cross-pack merge.
    /// Higher = wins when multiple entries share the canonical Id.
    /// </summary>
    private static int ConstraintPriority(GlossaryTranslationConstraint constraint) => constraint switch
    {
        GlossaryTranslationConstraint.Exact => 2,
        GlossaryTranslationConstraint.Preferred => 1,
        _ => 0,
    };

    /// <summary>
    /// A null map or null arrays become empty. Blank values are removed and case-insensitive
    /// duplicates are dropped, keeping the first in order. ToDictionary throws if two keys differ
    /// only by case.
    /// </summary>
    private static Dictionary<string, string[]> NormalizeOrderedExpressions(
        Dictionary<string, string[]> values)
    {
        return (values ?? new Dictionary<string, string[]>())
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value?.Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                    ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each non-blank value is wrapped as a one-element list. Blank languages are omitted, so
    /// Preferred returns "" for them.
    /// </summary>
    private static Dictionary<string, string[]> LegacyOrderedExpressions(
        Dictionary<string, string> values)
    {
        return values.Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .ToDictionary(
                pair => pair.Key,
                pair => new[] { pair.Value },
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Explicit correction rules take precedence. Only when there are none are confirmed
    /// misrecognitions used, with generated Ids.
    /// </summary>
    private static IReadOnlyList<GlossaryMisrecognition> LegacyMisrecognitions(
        RecognitionResourceForm form)
    {
        var rules = form.CorrectionRules;
        if (rules == null || rules.Length == 0)
        {
            // Generated Ids follow "{FormId}-commercial-{index}" and always use the
            // short-utterance scope.
            return form.ConfirmedMisrecognitions
                .Select((text, index) => new GlossaryMisrecognition(
                    $"{form.FormId}-commercial-{index}",
                    text,
                    GlossaryCorrectionScope.ShortUtterance))
                .ToArray();
        }
        return rules.Select(rule =>
        {
            // Underscores are stripped before a case-insensitive parse, so "word_boundary" becomes
            // "wordboundary" and matches WordBoundary. Unparseable scopes become ShortUtterance.
            return new GlossaryMisrecognition(
                rule.RuleId,
                rule.IncorrectText,
                Enum.TryParse<GlossaryCorrectionScope>(
                    rule.Scope.Replace("_", ""),
                    true,
                    out var scope)
                    ? scope
                    : GlossaryCorrectionScope.ShortUtterance);
        }).ToArray();
    }

    /// <summary>
    /// Indexes are assigned after filtering and deduplication. Example: ["a","","A","b"] for form
    /// "F1" and kind "deterministic" gives "F1-deterministic-0" for "a" and "F1-deterministic-1"
    /// for "b".
    /// </summary>
    private static IReadOnlyList<GlossaryMisrecognition> ToMisrecognitions(
        string formId,
        string kind,
        string[] values,
        GlossaryCorrectionScope scope)
    {
        return (values ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((value, index) => new GlossaryMisrecognition(
                $"{formId}-{kind}-{index}",
                value,
                scope))
            .ToArray();
    }

    /// <summary>
    /// Trims and lowercases the value. Null, empty or unknown values become "suggested", so merged
    /// entries only ever see these three values.
    /// </summary>
    private static string NormalizeNecessity(string value) => value?.Trim().ToLowerInvariant() switch
    {
        "required" => "required",
        "none" => "none",
        _ => "suggested",
    };

    /// <summary>
    /// Ranks used by ConvertAll to pick the strongest necessity in a group. Anything other than the
    /// two listed values ranks 0.
    /// </summary>
    private static int NecessityPriority(string value) => value switch
    {
        "required" => 2,
        "suggested" => 1,
        _ => 0,
    };
}
