using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.glossary;

public interface IGameGlossaryStore
{
    /// <summary>
    /// Import, export and save methods all work on profiles under this directory.
    /// </summary>
    string GlossaryDirectory { get; }
    Task<GameGlossaryProfile> LoadCommonAsync(CancellationToken cancellationToken = default);
    Task<GameGlossaryProfile> LoadGameAsync(string gameId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GameGlossaryProfile>> ListProfilesAsync(CancellationToken cancellationToken = default);
    Task SaveCommonAsync(GameGlossaryProfile profile, CancellationToken cancellationToken = default);
    Task SaveGameAsync(GameGlossaryProfile profile, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GlossaryEntry>> GetEffectiveEntriesAsync(
        string gameId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GlossaryResolvedForm>> GetEffectiveFormsAsync(
        string gameId, CancellationToken cancellationToken = default);
    /// <summary>
    /// asCommon chooses between the common profile and a game profile as the import target.
    /// </summary>
    Task ImportAsync(string sourcePath, bool asCommon, CancellationToken cancellationToken = default);
    Task ExportAsync(string gameId, string destinationPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// When callers omit minimumOccurrences it is 3, so rarer terms are left out.
    /// </summary>
    Task<IReadOnlyList<GlossaryCandidate>> GenerateCandidatesAsync(
        IEnumerable<ChatRecord> records,
        string gameId,
        int minimumOccurrences = 3,
        CancellationToken cancellationToken = default);
}
