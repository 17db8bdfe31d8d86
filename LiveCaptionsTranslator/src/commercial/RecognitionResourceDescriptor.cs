namespace LiveCaptionsTranslator.commercial;

// Manifest row describing a downloadable recognition resource.
public sealed record RecognitionResourceDescriptor(
    int SchemaVersion,
    long ConfigVersion,
    string GameId,
    string Language,
    string Sha256,
    string DownloadPath,
    string Protection = "");
