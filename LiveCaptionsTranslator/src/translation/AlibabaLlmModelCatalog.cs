/*
 * Holds a fixed list of Qwen model descriptors for DashScope's OpenAI-compatible endpoint and
 * resolves model ids against it. Get maps an id to a built-in entry or to an unknown-model
 * descriptor, and Merge extends the built-in list with ids fetched online, calling Get for each
 * new one.
 */
namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Static capabilities for DashScope's OpenAI-compatible LLM endpoint.
/// </summary>
public sealed record AlibabaLlmModelDescriptor(
    string Id,
    string DisplayName,
    bool SupportsStreaming = true,
    bool SupportsThinking = false,
    bool SupportsTemperature = true,
    double MinimumTemperature = 0.0,
    double MaximumTemperature = 2.0,
    bool IsKnown = true);

public static class AlibabaLlmModelCatalog
{
    /// <summary>
    /// Order matters: the first entry is what Get returns for a blank id, and Merge keeps this
    /// order ahead of any online ids.
    /// </summary>
    private static readonly AlibabaLlmModelDescriptor[] BuiltIn =
    [
        new("qwen3.7-flash", "Qwen3.7 Flash（低延迟）", SupportsThinking: true),
        new("qwen3.7-plus", "Qwen3.7 Plus（高质量）", SupportsThinking: true),
        new("qwen3.7-max", "Qwen3.7 Max（最高质量）", SupportsThinking: true),
        new("qwen3.6-flash", "Qwen3.6 Flash", SupportsThinking: true),
        new("qwen3.6-plus", "Qwen3.6 Plus", SupportsThinking: true),
        new("qwen3.5-flash", "Qwen3.5 Flash", SupportsThinking: true),
        new("qwen3.5-plus", "Qwen3.5 Plus", SupportsThinking: true),
        new("qwen-plus", "Qwen Plus"),
        new("qwen-flash", "Qwen Flash")
    ];

    public static IReadOnlyList<AlibabaLlmModelDescriptor> Models => BuiltIn;

    public static AlibabaLlmModelDescriptor Get(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return BuiltIn[0];
        // Matching ignores case; an unmatched id yields a descriptor whose Id and DisplayName are
        // both the trimmed id, with temperature disabled and IsKnown false.
        return BuiltIn.FirstOrDefault(model => model.Id.Equals(
                   id, StringComparison.OrdinalIgnoreCase))
               ?? new AlibabaLlmModelDescriptor(
                   string.IsNullOrWhiteSpace(id) ? "qwen3.7-flash" : id.Trim(),
                   string.IsNullOrWhiteSpace(id) ? "Qwen3.7 Flash" : id.Trim(),
                   SupportsTemperature: false, IsKnown: false);
    }

    /// <summary>Appends online model identifiers that are not built in.</summary>
    public static IReadOnlyList<AlibabaLlmModelDescriptor> Merge(
        IEnumerable<string> onlineModelIds)
    {
        var merged = BuiltIn.ToList();
        // Example: online ids "QWEN-PLUS", " custom ", "Custom" and "" add one entry, "custom",
        // since blanks are dropped, duplicates collapse ignoring case and built-in ids are
        // skipped.
        foreach (var id in onlineModelIds.Where(value => !string.IsNullOrWhiteSpace(value))
                     .Select(value => value.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!merged.Any(model => model.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                merged.Add(Get(id));
        }
        return merged;
    }
}
