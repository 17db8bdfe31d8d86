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
    /// For rows built with an object initializer, such as merged visual rows.
    /// </summary>
    public OcrChatLine() : this("", 0, 0, 0, 0) { }

    /// <summary>
    /// Null means clipping was not determined, distinct from false. Settable, because the
    /// boundary check marks its own copy after the OCR result is read.
    /// </summary>
    public bool? IsClipped { get; set; }
}
public sealed record ChatTrackingDecision(string Outcome, string Reason,
    ScreenChatMessage? Message, int Observations);
