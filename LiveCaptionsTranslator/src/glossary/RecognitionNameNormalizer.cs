/*
 * Replaces aliases and misrecognized spellings of glossary names with each entry's preferred
 * writing for the text's language. Replacement pairs come from an entry's surface forms when it
 * has any, and otherwise from its per-language writing and alias fields. NormalizeAsync loads
 * entries from the glossary store and caches the pairs per profile and language in static fields,
 * guarded by a semaphore. Normalize builds pairs from caller-supplied entries without caching.
 * Both apply the pairs in order of descending source length, so longer names win over their
 * substrings.
 */
using System.Text.RegularExpressions;
using System.Threading;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;

namespace LiveCaptionsTranslator.glossary;

public static class RecognitionNameNormalizer
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string cachedKey = "";
    private static IReadOnlyList<Replacement> cachedReplacements =
        Array.Empty<Replacement>();

    public static async Task<string> NormalizeAsync(
        string text,
        string? profile,
        string language,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        IReadOnlyList<Replacement> replacements = await GetReplacementsAsync(
            profile,
            language,
            cancellationToken);
        return ApplyReplacements(text, replacements);
    }

    /// <summary>
    /// Rebuilds the pairs on every call. Ties in length keep entry order, because there is no
    /// secondary sort.
    /// </summary>
    public static string Normalize(
        string text,
        IReadOnlyList<GlossaryEntry> entries,
        string language)
    {
        string normalizedLanguage = NormalizeLanguage(language);
        // DistinctBy runs before sorting, so when several entries share a source ignoring case,
        // the first entry's target wins.
        Replacement[] replacements = entries
            .Where(entry => entry.IsEnabled)
            .SelectMany(entry => BuildReplacements(entry, normalizedLanguage))
            .Where(item => !string.IsNullOrWhiteSpace(item.Source)
                && !string.IsNullOrWhiteSpace(item.Target))
            .DistinctBy(item => item.Source, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(item => item.Source.Length)
            .ToArray();

        return ApplyReplacements(text, replacements);
    }

    private static string ApplyReplacements(
        string text,
        IReadOnlyList<Replacement> replacements)
    {
        foreach (Replacement replacement in replacements)
        {
            // Pairs that differ only in case are skipped, so the text keeps its existing casing.
            if (replacement.Source.Equals(replacement.Target,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // ASCII sources match only where no ASCII letter, digit or underscore adjoins them, so
            // "Al" is not replaced inside "Also". Other sources, such as Japanese names, use
            // case-insensitive substring replacement.
            text = IsAsciiWordOrPhrase(replacement.Source)
                ? Regex.Replace(
                    text,
                    "(?<![A-Za-z0-9_])"
                    + Regex.Escape(replacement.Source)
                    + "(?![A-Za-z0-9_])",
                    replacement.Target,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                : text.Replace(
                    replacement.Source,
                    replacement.Target,
                    StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    /// <summary>
    /// Clears both the key and the pairs, so the next NormalizeAsync reloads from the store.
    /// </summary>
    public static void Invalidate()
    {
        cachedKey = "";
        cachedReplacements = Array.Empty<Replacement>();
    }

    private static async Task<IReadOnlyList<Replacement>> GetReplacementsAsync(
        string? profile,
        string language,
        CancellationToken cancellationToken)
    {
        // A blank profile becomes "common", which loads with a null profile. For example, ("",
        // "ja-JP") gives the key "common|ja".
        profile = string.IsNullOrWhiteSpace(profile) ? "common" : profile;
        language = NormalizeLanguage(language);
        string key = profile + "|" + language;
        if (cachedKey.Equals(key, StringComparison.OrdinalIgnoreCase))
        {
            return cachedReplacements;
        }

        await Gate.WaitAsync(cancellationToken);
        try
        {
            if (cachedKey.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return cachedReplacements;
            }

            IReadOnlyList<GlossaryEntry> entries = await new GameGlossaryStore()
                .GetEffectiveEntriesAsync(
                    profile.Equals("common", StringComparison.OrdinalIgnoreCase)
                        ? null
                        : profile,
                    cancellationToken);

            // The alphabetical tiebreak gives a stable order among sources of equal length.
            cachedReplacements = entries
                .Where(entry => entry.IsEnabled)
                .SelectMany(entry => BuildReplacements(entry, language))
                .Where(item => !string.IsNullOrWhiteSpace(item.Source)
                    && !string.IsNullOrWhiteSpace(item.Target))
                .DistinctBy(item => item.Source, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(item => item.Source.Length)
                .ThenBy(item => item.Source, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            cachedKey = key;
            return cachedReplacements;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static IEnumerable<Replacement> BuildReplacements(
        GlossaryEntry entry,
        string language)
    {
        // An entry with forms uses only its forms, even if they yield no pairs, and its legacy
        // fields are ignored.
        if (entry.Forms.Count > 0)
        {
            foreach (Replacement replacement in BuildFormReplacements(entry, language))
            {
                yield return replacement;
            }
            yield break;
        }

        // Picks the first non-blank writing for the lane; only "zh" also tries Translation. An
        // all-blank result is an empty target, which the callers' filter drops.
        string target = language switch
        {
            "ja" => FirstNonEmpty(entry.JapaneseWriting, entry.Term,
                entry.EnglishWriting, entry.ChineseWriting),
            "en" => FirstNonEmpty(entry.EnglishWriting, entry.Term,
                entry.JapaneseWriting, entry.ChineseWriting),
            "zh" => FirstNonEmpty(entry.ChineseWriting, entry.Translation, entry.Term),
            _ => FirstNonEmpty(entry.Term, entry.EnglishWriting)
        };

        // The "ja" lane also rewrites English aliases into the Japanese writing; "multi" gathers
        // aliases of every language.
        IEnumerable<string> sources = language switch
        {
            "ja" => entry.JapaneseAliases
                .Concat(entry.CommonMisrecognitions)
                .Concat(entry.EnglishAliases),
            "en" => entry.EnglishAliases.Concat(entry.CommonMisrecognitions),
            "zh" => entry.ChineseAliases.Concat(entry.CommonMisrecognitions),
            _ => entry.JapaneseAliases
                .Concat(entry.EnglishAliases)
                .Concat(entry.ChineseAliases)
                .Concat(entry.CommonMisrecognitions)
        };

        foreach (string source in sources)
        {
            // Sources are trimmed here and targets by FirstNonEmpty, so stray spaces do not stop
            // matches.
            yield return new Replacement(source.Trim(), target);
        }
    }

    private static IEnumerable<Replacement> BuildFormReplacements(
        GlossaryEntry entry,
        string language)
    {
        // Only alias forms in the lane language are used; on the "multi" lane this matches only
        // forms whose language is literally "multi".
        foreach (GlossarySurfaceForm form in entry.Forms.Where(form =>
            form.Kind == GlossaryFormKind.Alias
            && form.Language.Equals(language, StringComparison.OrdinalIgnoreCase)))
        {
            // The target is the first preferred-display form in the same language; an alias
            // without one yields no pair.
            GlossarySurfaceForm? preferred = entry.Forms.FirstOrDefault(candidate =>
                candidate.IsPreferredDisplay
                && candidate.Language.Equals(form.Language,
                    StringComparison.OrdinalIgnoreCase));
            if (preferred is not null)
            {
                yield return new Replacement(form.Text.Trim(), preferred.Text.Trim());
            }
        }
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or "" when all values are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Unlike the compiler's mapping, an unrecognized language becomes "multi" rather than "zh".
    /// </summary>
    private static string NormalizeLanguage(string language)
        => language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? "ja"
            : language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en"
            : language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh"
            : "multi";

    /// <summary>
    /// "R2-D2" qualifies, while "---" lacks a letter or digit and "東京" is not ASCII.
    /// </summary>
    private static bool IsAsciiWordOrPhrase(string value)
        => value.All(character => character <= 127) && value.Any(char.IsLetterOrDigit);

    /// <summary>
    /// Pairs a text to find with the writing that replaces it.
    /// </summary>
    private sealed record Replacement(string Source, string Target);
}
