namespace LiveCaptionsTranslator.commercial;

public sealed record CommercialBootstrapSnapshot(
    int SchemaVersion,
    DateTimeOffset SavedAt,
    ClientBootstrapReply Bootstrap);

/// <summary>最近一份有效服务器配置，离线时用于恢复游戏、语言和风格选项。</summary>
public sealed class CommercialBootstrapCache {
    private readonly string path;

    public CommercialBootstrapCache(string rootDirectory) {
        string root = Path.GetFullPath(rootDirectory);
        Directory.CreateDirectory(root);
        path = Path.Combine(root, "bootstrap.json");
    }

    /// <summary>
    /// Read off the caller's thread, since the first load runs while the main window appears. An
    /// invalid snapshot is ignored as if there were none.
    /// </summary>
    public Task<CommercialBootstrapSnapshot?> LoadAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => CommercialCacheFile.Read<CommercialBootstrapSnapshot>(path) is { SchemaVersion: 1 } snapshot
            && snapshot.SavedAt != default && IsValidBootstrap(snapshot.Bootstrap) ? snapshot : null,
            cancellationToken);

    public Task StoreAsync(ClientBootstrapReply bootstrap, DateTimeOffset savedAt,
        CancellationToken cancellationToken = default) {
        // An incomplete reply never replaces the last valid snapshot.
        if (!IsValidBootstrap(bootstrap)) throw new InvalidDataException("服务器配置不完整，保留上一份有效缓存。");
        return CommercialCacheFile.WriteAsync(path, new CommercialBootstrapSnapshot(1, savedAt, bootstrap), cancellationToken);
    }

    /// <summary>
    /// The pages select the first game, language and style when the saved one is missing, so each
    /// list must hold at least one option with an id and a name. A positive config version and a
    /// local policy are required as well.
    /// </summary>
    internal static bool IsValidBootstrap(ClientBootstrapReply? bootstrap) => bootstrap is {
        ConfigVersion: > 0, Games.Length: > 0, Languages.Length: > 0, TranslationStyles.Length: > 0,
        Features: not null, LocalPolicy: not null
    } && new[] { bootstrap.Games, bootstrap.Languages, bootstrap.TranslationStyles }.All(options =>
        options.All(option => option is not null
            && !string.IsNullOrWhiteSpace(option.Id) && !string.IsNullOrWhiteSpace(option.Name)));
}
