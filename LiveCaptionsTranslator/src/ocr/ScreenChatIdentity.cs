using System.Text.RegularExpressions;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// Resolves a chat row's hero from a "(hero)" suffix on the player name or from one bracketed
/// label, and returns the row unchanged when neither yields exactly one agent concept.
/// </summary>
public static class ScreenChatIdentity
{
    public const string InterfaceLanguage = "zh";
    // Agent roster; concepts without one of these English names are not resolved.
    private static readonly HashSet<string> AgentNames = new(StringComparer.OrdinalIgnoreCase)
    { "Astra", "Breach", "Brimstone", "Chamber", "Clove", "Cypher", "Deadlock", "Fade", "Gekko", "Harbor", "Iso", "Jett", "KAY/O", "Killjoy", "Miks", "Neon", "Omen", "Phoenix", "Raze", "Reyna", "Sage", "Skye", "Sova", "Tejo", "Veto", "Viper", "Vyse", "Waylay", "Yoru" };

    public static ScreenChatMetadata ResolveForInterface(
        ScreenChatMetadata observed, IEnumerable<RecognitionResourceDocument> documents)
    {
        return Resolve(observed, documents, InterfaceLanguage);
    }

    public static ScreenChatMetadata Resolve(
        ScreenChatMetadata observed, IEnumerable<RecognitionResourceDocument> documents, string displayLanguage)
    {
        // Some rows are written as "名字(英雄身份)". The role token is the
        // source text for resolution, but the display name must keep only the
        // player name.
        var annotation = Regex.Match(observed.Player, @"^(?<player>.*?)\s*[(（](?<role>[^()（）]+)[)）]$");
        var sourceRole = annotation.Success ? annotation.Groups["role"].Value.Trim() : observed.RoleOriginal;
        var displayPlayer = annotation.Success ? annotation.Groups["player"].Value.Trim() : observed.Player;
        var candidateLabels = observed.UnclassifiedLabels
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // With no role text and no labels there is nothing to resolve, so the row comes back as
        // observed.
        if (sourceRole.Length == 0 && candidateLabels.Length == 0) return observed;
        var concepts = documents.SelectMany(document => document.Concepts)
            .Where(c => c.Enabled && IsAgent(c)).ToArray();
        string? roleTag = null;
        if (sourceRole.Length == 0)
        {
            // A row with a tag like "[Jett]" carries its hero only in the tag;
            // only exactly one matching tag is taken as unambiguous.
            var tags = candidateLabels.Where(label =>
                Matches(concepts, label.Trim('[', ']', '【', '】', '(', ')', '（', '）')) is [_]).ToArray();
            // Zero tags, or two or more distinct tags, leave the row untouched instead of picking
            // one.
            if (tags is not [var only]) return observed;
            roleTag = only;
            sourceRole = roleTag.Trim('[', ']', '【', '】', '(', ')', '（', '）').Trim();
        }
        var matches = Matches(concepts, sourceRole);
        // A role matching no agent concept, or several different concept ids, is ambiguous and
        // changes nothing.
        if (matches is not [var concept]) return observed;
        // Only the primary subtag is used, so "zh-CN" and "zh_TW" both look up "zh".
        var language = displayLanguage.ToLowerInvariant().Split('-', '_')[0];
        // Ordered expressions are tried before the preferred name.
        var translated = concept.Select(c =>
            c.OrderedExpressionsByLanguage?.GetValueOrDefault(language)?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
            ?? c.PreferredByLanguage.GetValueOrDefault(language) ?? "")
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

        // The label used as the role tag is removed so it is not kept as a channel or an
        // unclassified label.
        var channels = candidateLabels.Where(tag => tag != roleTag).ToArray();
        return observed with
        {
            Player = displayPlayer,
            RoleOriginal = sourceRole,
            RoleTranslated = translated,
            // When the channel was the role tag, the first remaining label takes its place.
            Channel = roleTag != null && observed.Channel == roleTag ? channels.FirstOrDefault() ?? "" : observed.Channel,
            UnclassifiedLabels = string.Join('\n', channels)
        };
    }

    /// <summary>
    /// Comparison ignores case and all whitespace, so "KAY / O" matches "KAY/O".
    /// </summary>
    private static IGrouping<string, RecognitionResourceConcept>[] Matches(
        RecognitionResourceConcept[] concepts, string value)
    {
        // Grouped by concept id, so one concept with several matching forms counts once.
        return concepts.Where(c => c.Forms.Any(f => string.Equals(StripWhitespace(f.Text), StripWhitespace(value), StringComparison.OrdinalIgnoreCase))
            || (c.PreferredByLanguage.Values.Any(text => string.Equals(StripWhitespace(text), StripWhitespace(value), StringComparison.OrdinalIgnoreCase))
                || c.OrderedExpressionsByLanguage?.Values.SelectMany(values => values)
                    .Any(text => string.Equals(StripWhitespace(text), StripWhitespace(value), StringComparison.OrdinalIgnoreCase)) == true))
            .GroupBy(c => c.ConceptId, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// A concept counts as an agent when an "en*" preferred name or an "en*" form, after trimming,
    /// is on the roster.
    /// </summary>
    private static bool IsAgent(RecognitionResourceConcept concept) =>
        concept.PreferredByLanguage.Any(pair => pair.Key.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            && AgentNames.Contains(pair.Value.Trim())) || concept.Forms.Any(form =>
            form.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) && AgentNames.Contains(form.Text.Trim()));
    internal static string StripWhitespace(string value) => Regex.Replace(value.Trim(), @"\s+", "");
}
