using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Builds the scene text that context-aware ASR models receive: the backend's game context first,
/// then the lane's own prompt, cut to the model's length limit.
/// </summary>
public static class AsrContextComposer
{
    /// <summary>
    /// Models that take no context get an empty string. A blank lane prompt falls back to the
    /// packaged default; the teammate default names Valorant, so other games get the generic one.
    /// </summary>
    public static string Compose(
        RecognitionChannel channel,
        string? gameId,
        string? language,
        string? contextPrompt,
        string? gameContextPrompt,
        int maximumLength,
        string modelId)
    {
        var model = AlibabaAsrModelCatalog.Models.FirstOrDefault(
            item => item.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase));
        if (model is not { SupportsContextPrompt: true } || maximumLength <= 0)
            return "";
        var lanePrompt = contextPrompt?.Trim();
        if (string.IsNullOrEmpty(lanePrompt))
        {
            lanePrompt = channel == RecognitionChannel.Teammate
                && string.Equals(gameId, "valorant", StringComparison.OrdinalIgnoreCase)
                    ? Setting.DefaultTeammateRecognitionPrompt
                    : Setting.DefaultSelfRecognitionPrompt;
        }
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(gameContextPrompt))
            parts.Add(gameContextPrompt.Trim());
        // A lane prompt already contained in the game context is not repeated.
        if (!parts.Any(part => part.Contains(lanePrompt, StringComparison.Ordinal)))
            parts.Add(lanePrompt);
        var text = string.Join("\n", parts);
        return text.Length <= maximumLength ? text : text[..maximumLength];
    }
}
