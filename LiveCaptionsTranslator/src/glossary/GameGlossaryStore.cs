using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.glossary;

/// <summary>
/// A term seen often enough in caption history that is not yet in the glossary.
/// </summary>
public sealed record GlossaryCandidate(
    string Text,
    string Language,
    int Occurrences,
    string Example);

/// <summary>
/// Local glossary profiles, one JSON file per profile under <see cref="GlossaryDirectory"/>:
/// common.json for the entries every game shares and {gameId}.json for each game.
/// </summary>
public sealed class GameGlossaryStore : IGameGlossaryStore
{
    private const string CommonId = "common";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // Glossary files are meant to be read and edited, so CJK text is written as is.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    public GameGlossaryStore(string? glossaryDirectory = null)
    {
        GlossaryDirectory = Path.GetFullPath(glossaryDirectory ?? EchoAppData.PathFor("glossaries"));
    }

    public string GlossaryDirectory { get; }

    public Task<GameGlossaryProfile> LoadCommonAsync(CancellationToken cancellationToken = default)
        => LoadProfileAsync(CommonId, cancellationToken);

    public Task<GameGlossaryProfile> LoadGameAsync(string gameId, CancellationToken cancellationToken = default)
        => LoadProfileAsync(ProfileId(gameId), cancellationToken);

    public async Task<IReadOnlyList<GameGlossaryProfile>> ListProfilesAsync(CancellationToken cancellationToken = default)
    {
        // The common profile is always listed first, even before its file exists; games follow by id.
        var profiles = new List<GameGlossaryProfile> { await LoadCommonAsync(cancellationToken) };
        if (!Directory.Exists(GlossaryDirectory))
            return profiles;
        foreach (var id in Directory.EnumerateFiles(GlossaryDirectory, "*.json")
                     .Select(Path.GetFileNameWithoutExtension)
                     .Where(id => !string.IsNullOrWhiteSpace(id) && !id.Equals(CommonId, StringComparison.OrdinalIgnoreCase))
                     .Order(StringComparer.OrdinalIgnoreCase))
            profiles.Add(await LoadProfileAsync(id!, cancellationToken));
        return profiles;
    }

    public Task SaveCommonAsync(GameGlossaryProfile profile, CancellationToken cancellationToken = default)
        => WriteProfileAsync(PathFor(CommonId), profile with { Id = CommonId }, cancellationToken);

    public Task SaveGameAsync(GameGlossaryProfile profile, CancellationToken cancellationToken = default)
        => WriteProfileAsync(PathFor(ProfileId(profile.Id)), profile with { Id = ProfileId(profile.Id) }, cancellationToken);

    /// <summary>
    /// Common entries plus the game's own; a game entry replaces a common entry with the same id.
    /// A null, blank or "common" game id gives the common entries alone.
    /// </summary>
    public async Task<IReadOnlyList<GlossaryEntry>> GetEffectiveEntriesAsync(
        string? gameId, CancellationToken cancellationToken = default)
    {
        var entries = (await LoadCommonAsync(cancellationToken)).Entries.ToList();
        if (string.IsNullOrWhiteSpace(gameId) || ProfileId(gameId) == CommonId)
            return entries;
        foreach (var entry in (await LoadGameAsync(gameId, cancellationToken)).Entries)
        {
            entries.RemoveAll(existing => existing.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase));
            entries.Add(entry);
        }
        return entries;
    }

    public async Task<IReadOnlyList<GlossaryResolvedForm>> GetEffectiveFormsAsync(
        string gameId, CancellationToken cancellationToken = default)
        => (await GetEffectiveEntriesAsync(gameId, cancellationToken))
            .Where(entry => entry.IsEnabled)
            .SelectMany(entry => entry.Forms.Select(form => new GlossaryResolvedForm(entry.Id, entry.GameId, form)))
            .ToArray();

    public async Task ImportAsync(string sourcePath, bool asCommon, CancellationToken cancellationToken = default)
    {
        var profile = await ReadProfileAsync(sourcePath, cancellationToken)
            ?? throw new InvalidDataException("词库文件为空。");
        if (asCommon)
            await SaveCommonAsync(profile, cancellationToken);
        else
            await SaveGameAsync(profile, cancellationToken);
    }

    public async Task ExportAsync(string gameId, string destinationPath, CancellationToken cancellationToken = default)
    {
        var profile = string.IsNullOrWhiteSpace(gameId)
            ? await LoadCommonAsync(cancellationToken)
            : await LoadGameAsync(gameId, cancellationToken);
        await WriteProfileAsync(Path.GetFullPath(destinationPath), profile, cancellationToken);
    }

    /// <summary>
    /// Counts Latin words of three or more letters and katakana runs of three or more characters
    /// in the records' source text, once per record, and returns those that no enabled entry of
    /// the game already names, most frequent first.
    /// </summary>
    public async Task<IReadOnlyList<GlossaryCandidate>> GenerateCandidatesAsync(
        IEnumerable<ChatRecord> records,
        string gameId,
        int minimumOccurrences = 3,
        CancellationToken cancellationToken = default)
    {
        var known = (await GetEffectiveEntriesAsync(gameId, cancellationToken))
            .Where(entry => entry.IsEnabled)
            .SelectMany(entry => new[] { entry.Term, entry.Translation, entry.JapaneseWriting, entry.EnglishWriting, entry.ChineseWriting }
                .Concat(entry.JapaneseAliases).Concat(entry.EnglishAliases).Concat(entry.ChineseAliases)
                .Concat(entry.Aliases).Concat(entry.CommonMisrecognitions)
                .Concat(entry.Forms.Select(form => form.Text)))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => text.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var counts = new Dictionary<string, (string Language, int Count, string Example)>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (Match match in CandidatePattern.Matches(record.SourceText ?? "")
                         .DistinctBy(match => match.Value, StringComparer.OrdinalIgnoreCase))
            {
                if (known.Contains(match.Value)) continue;
                counts[match.Value] = counts.TryGetValue(match.Value, out var seen)
                    ? seen with { Count = seen.Count + 1 }
                    : (match.Groups["latin"].Success ? "en" : "ja", 1, record.SourceText!);
            }
        }
        return counts
            .Where(pair => pair.Value.Count >= minimumOccurrences)
            .OrderByDescending(pair => pair.Value.Count)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new GlossaryCandidate(pair.Key, pair.Value.Language, pair.Value.Count, pair.Value.Example))
            .ToArray();
    }

    private static readonly Regex CandidatePattern = new(
        @"(?<latin>(?<![A-Za-z])[A-Za-z]{3,}(?![A-Za-z]))|(?<kana>[\u30A1-\u30FA\u30FC]{3,})",
        RegexOptions.CultureInvariant);

    private async Task<GameGlossaryProfile> LoadProfileAsync(string id, CancellationToken cancellationToken)
    {
        // A profile without a file is an empty one, so a fresh install has a working common
        // profile and every game starts with no entries of its own.
        var profile = await ReadProfileAsync(PathFor(id), cancellationToken);
        return profile is null
            ? new GameGlossaryProfile { Id = id, DisplayName = id == CommonId ? "通用" : id }
            : profile with { Id = id, Entries = profile.Entries.Select(WithLanguageKeysIgnoringCase).ToArray() };
    }

    private static async Task<GameGlossaryProfile?> ReadProfileAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<GameGlossaryProfile>(stream, JsonOptions, cancellationToken);
    }

    private static async Task WriteProfileAsync(string path, GameGlossaryProfile profile, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The new file is written beside the old one and moved over it, so a failed write never
        // leaves a half-written profile.
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, profile, JsonOptions, cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Language-keyed maps read from JSON compare keys ordinally; lookups use lower-case codes
    /// while authored files may write "ZH" or "zh-Hans".
    /// </summary>
    private static GlossaryEntry WithLanguageKeysIgnoringCase(GlossaryEntry entry) => entry with
    {
        PreferredByLanguage = new Dictionary<string, string>(entry.PreferredByLanguage, StringComparer.OrdinalIgnoreCase),
        OrderedExpressionsByLanguage = new Dictionary<string, string[]>(entry.OrderedExpressionsByLanguage, StringComparer.OrdinalIgnoreCase)
    };

    private string PathFor(string id) => Path.Combine(GlossaryDirectory, id + ".json");

    /// <summary>
    /// Profile ids name files, so they are trimmed, lower-cased and limited to one file name.
    /// </summary>
    private static string ProfileId(string id)
    {
        var normalized = id.Trim().ToLowerInvariant();
        if (normalized is "通用") return CommonId;
        if (normalized.Length == 0 || normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || normalized.Contains("..", StringComparison.Ordinal) || normalized.Contains('/') || normalized.Contains('\\'))
            throw new ArgumentException($"词库名称无效：{id}", nameof(id));
        return normalized;
    }
}
