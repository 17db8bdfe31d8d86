/*
 * Rewrites known misrecognitions in caption text into their glossary terms, using one profile's
 * entries cached in static fields. CorrectAsync loads entries through GetEntriesAsync, which
 * returns the cache when the profile matches and otherwise reloads under a semaphore. Invalidate
 * clears the cached profile so that the next call reloads.
 */
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;

namespace LiveCaptionsTranslator.glossary;

public static class RecognitionGlossaryCorrector
{
    /// <summary>
    /// Gate serializes reloads; cachedProfile names the profile whose entries are held in
    /// cachedEntries.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string cachedProfile = "";
    private static IReadOnlyList<GlossaryEntry> cachedEntries = Array.Empty<GlossaryEntry>();

    public static async Task<string> CorrectAsync(
        string text,
        string? profile,
        string language,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // Applies only enabled entries whose Language equals the requested language or "all".
        foreach (GlossaryEntry entry in (await GetEntriesAsync(profile, cancellationToken))
            .Where(entry => entry.IsEnabled
                && (entry.Language.Equals(language, StringComparison.OrdinalIgnoreCase)
                    || entry.Language.Equals("all", StringComparison.OrdinalIgnoreCase))))
        {
            // Longest first, so a shorter misrecognition cannot rewrite part of a longer one
            // before it matches.
            foreach (string misrecognition in entry.CommonMisrecognitions
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .OrderByDescending(value => value.Length))
            {
                // Only the exact value "en" uses boundaries, so "cat" is not replaced inside
                // "catalog". Any other value, including "en-US", gets case-insensitive substring
                // replacement.
                text = language == "en"
                    ? Regex.Replace(
                        text,
                        "(?<![\\p{L}\\p{N}])" + Regex.Escape(misrecognition)
                        + "(?![\\p{L}\\p{N}])",
                        entry.Term,
                        RegexOptions.IgnoreCase)
                    : text.Replace(
                        misrecognition,
                        entry.Term,
                        StringComparison.OrdinalIgnoreCase);
            }
        }
        return text;
    }

    /// <summary>
    /// The empty key never matches, because profiles are normalized to a non-blank name, so the
    /// next call reloads.
    /// </summary>
    public static void Invalidate()
    {
        cachedProfile = "";
    }

    private static async Task<IReadOnlyList<GlossaryEntry>> GetEntriesAsync(
        string? profile,
        CancellationToken cancellationToken)
    {
        // A blank profile maps to the default name, which is passed to the store as null.
        profile = string.IsNullOrWhiteSpace(profile) ? "通用" : profile;
        // Unlocked fast path. The check is repeated after acquiring Gate because another caller
        // may have loaded the same profile while this one waited.
        if (cachedProfile.Equals(profile, StringComparison.OrdinalIgnoreCase))
        {
            return cachedEntries;
        }

        await Gate.WaitAsync(cancellationToken);
        try
        {
            if (cachedProfile.Equals(profile, StringComparison.OrdinalIgnoreCase))
            {
                return cachedEntries;
            }
            cachedEntries = await new GameGlossaryStore().GetEffectiveEntriesAsync(
                profile.Equals("通用", StringComparison.OrdinalIgnoreCase) ? null : profile,
                cancellationToken);
            cachedProfile = profile;
            return cachedEntries;
        }
        finally
        {
            Gate.Release();
        }
    }
}
