namespace LiveCaptionsTranslator.recognition;

public static class AlibabaLanguageHintsPolicy
{
    /// <summary>Maps app settings to Fun-ASR's short language-hint codes.</summary>
    public static IReadOnlyList<string>? Resolve(string language)
    {
        string normalized = Normalize(language);
        return normalized switch
        {
            "ja" => ["ja", "en"],
            // Chinese remains primary while allowing mixed English phrases in competitive chat.
            "zh" => ["zh", "en"],
            "en" => ["en"],
            "auto" => null,
            _ => throw new ArgumentOutOfRangeException(nameof(language), language, "ASR language must be ja, zh, en, or auto.")
        };
    }

    /// <summary>
    /// Keeps the part before the first '-' or '_', lower-cased; e.g. "zh-CN" gives "zh". Null,
    /// blank, or a leading separator gives "auto".
    /// </summary>
    public static string Normalize(string? language)
    {
        string value = language?.Trim().ToLowerInvariant() ?? "auto";
        int separator = value.IndexOfAny(['-', '_']);
        value = separator > 0 ? value[..separator] : value;
        return string.IsNullOrWhiteSpace(value) ? "auto" : value;
    }
}
