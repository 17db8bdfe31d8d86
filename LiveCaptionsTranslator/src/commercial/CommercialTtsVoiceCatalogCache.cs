namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Load accepts only SchemaVersion 1, and StoreAsync always writes 1.
/// </summary>
public sealed record CommercialTtsVoiceCatalogSnapshot(
    int SchemaVersion,
    DateTimeOffset SavedAt,
    CommercialTtsVoiceOption[] Voices);

/// <summary>最近一份有效音色目录，启动时先用它填充音色列表。</summary>
public sealed class CommercialTtsVoiceCatalogCache {
    private readonly string path;

    public CommercialTtsVoiceCatalogCache(string rootDirectory) {
        string root = Path.GetFullPath(rootDirectory);
        // The directory is created up front so that a later write finds it.
        Directory.CreateDirectory(root);
        path = Path.Combine(root, "tts-voices.json");
    }

    /// <summary>Returns an empty list when there is no valid snapshot.</summary>
    public CommercialTtsVoiceOption[] Load() =>
        CommercialCacheFile.Read<CommercialTtsVoiceCatalogSnapshot>(path) is { SchemaVersion: 1, Voices: { } voices } snapshot
            && snapshot.SavedAt != default && voices.All(IsValid) ? voices : [];

    public Task StoreAsync(IEnumerable<CommercialTtsVoiceOption> voices, DateTimeOffset savedAt,
        CancellationToken cancellationToken = default) {
        // The voices are enumerated once, so the list that is checked is the list that is written.
        var values = voices.ToArray();
        // Rejects the whole list if any voice is invalid, leaving the existing file untouched.
        if (!values.All(IsValid)) throw new InvalidDataException("音色目录不完整，保留上一份有效缓存。");
        return CommercialCacheFile.WriteAsync(path, new CommercialTtsVoiceCatalogSnapshot(1, savedAt, values), cancellationToken);
    }

    /// <summary>
    /// Languages must be present but may be empty; the id and the display name must contain text.
    /// </summary>
    private static bool IsValid(CommercialTtsVoiceOption? voice) => voice is { Languages: not null }
        && !string.IsNullOrWhiteSpace(voice.VoiceId) && !string.IsNullOrWhiteSpace(voice.DisplayName);
}
