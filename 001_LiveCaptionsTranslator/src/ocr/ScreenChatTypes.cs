namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// Records give value equality, so two messages with the same player, channel, text and init
/// properties compare equal.
/// </summary>
public sealed record ScreenChatMessage(string Player, string Channel, string Text)
{
    public LiveCaptionsTranslator.models.ScreenChatMetadata? Metadata { get; init; }
    /// <summary>
    /// Defaults to true; a message counts as complete unless marked otherwise.
    /// </summary>
    public bool IsComplete { get; init; } = true;
    public string RawText { get; init; } = "";
    public string OccurrenceId { get; init; } = "";
    public double? VisualTop { get; init; }
    public double? VisualLeft { get; init; }
    public double? VisualHeight { get; init; }
}

public sealed record OcrChatLine(string Text, double X, double Y, double Width, double Height, double? Confidence = null)
{
    /// <summary>
    /// Null means clipping was not determined, distinct from false.
    /// </summary>
    public bool? IsClipped { get; init; }
}
public sealed record ChatTrackingDecision(string Outcome, string Reason,
    ScreenChatMessage? Message, int Observations);
