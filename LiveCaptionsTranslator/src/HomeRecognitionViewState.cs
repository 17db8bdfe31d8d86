namespace LiveCaptionsTranslator;

/// <summary>
/// The home page's recognition hero: State is the short status word, Title the button's label,
/// Busy shows preparation, CanClick enables the toggle and Error marks a failure.
/// </summary>
public sealed record HomeRecognitionViewState(
    string State,
    string Title,
    string Message,
    bool Busy,
    bool CanClick,
    bool Error);
