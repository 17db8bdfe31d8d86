namespace LiveCaptionsTranslator.models
{
    /// <summary>Engine-neutral recognition hotword hint.</summary>
    public sealed record RecognitionHotword(
        string Text,
        int Weight = 7,
        string Language = "",
        string ConceptId = "",
        string FormId = "");
}
