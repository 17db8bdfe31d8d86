using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.glossary;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Offline hotword path: turns the active game's glossary into recognition hotwords and keeps one
/// DashScope customization vocabulary per game, model and language in step with it. The vocabulary
/// is rewritten only when the hotword content changes.
/// </summary>
public sealed class AlibabaVocabularySyncService : IDisposable
{
    private const int MaximumHotwords = 500;
    private const int MaximumCharacters = 15;
    private const int MaximumEnglishWords = 7;
    private const string CustomizationPath = "/api/v1/services/audio/asr/customization";

    private readonly IRecognitionEntryProvider entries;
    private readonly CloudRecognitionCredentialStore credentialStore;
    private readonly HttpClient client;
    private readonly bool ownsClient;
    private readonly string bindingPath;

    public AlibabaVocabularySyncService(
        IRecognitionEntryProvider? entries = null,
        CloudRecognitionCredentialStore? credentialStore = null,
        HttpClient? client = null,
        string? bindingPath = null)
    {
        this.entries = entries ?? new DevelopmentRecognitionEntryProvider();
        this.credentialStore = credentialStore ?? new CloudRecognitionCredentialStore();
        this.client = client ?? ClientNetwork.CreateRecognitionHttpClient(TimeSpan.FromSeconds(15));
        ownsClient = client is null;
        this.bindingPath = bindingPath ?? EchoAppData.PathFor("alibaba-vocabulary-bindings.json");
    }

    public async Task<AlibabaVocabularyResolution> ResolveAndSyncAsync(
        Setting settings,
        RecognitionChannel channel,
        CancellationToken cancellationToken = default)
    {
        var lane = channel == RecognitionChannel.Self ? settings.SelfRecognition : settings.TeammateRecognition;
        var language = AlibabaLanguageHintsPolicy.Normalize(lane.ResolveLanguage(settings.SourceLanguage));
        var modelId = lane.ModelId;
        var gameId = settings.ActiveGame;
        var glossary = await entries.GetEntriesAsync(
            gameId.Equals("other", StringComparison.OrdinalIgnoreCase) ? null! : gameId,
            language,
            cancellationToken).ConfigureAwait(false);
        // The compiler already leaves out hotwords that fail IsValidHotwordText.
        IReadOnlyList<RecognitionHotword> hotwords = GlossaryIndexCompiler.Compile(glossary, language).Hotwords
            .Take(MaximumHotwords)
            .ToArray();

        AlibabaVocabularyResolution Result(bool available, string vocabularyId, bool changed, string message) =>
            new(hotwords, new AlibabaVocabularySyncResult(available, vocabularyId, hotwords.Count, changed, message));

        if (settings.RecognitionEngine != RecognitionEngineFactory.AlibabaStreaming)
            return Result(false, "", false, "当前识别引擎不使用阿里热词表。");
        // The packaged shared vocabulary was built for one target model only.
        if (settings.UseSharedAlibabaVocabulary && !string.IsNullOrWhiteSpace(settings.AlibabaVocabularyId)
            && modelId.Equals(Setting.PackagedSharedVocabularyModel, StringComparison.OrdinalIgnoreCase))
            return Result(true, settings.AlibabaVocabularyId, false, "使用共享阿里热词表。");
        var model = AlibabaAsrModelCatalog.Models.FirstOrDefault(
            item => item.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase));
        if (model is not { SupportsHotwords: true })
            return Result(false, "", false, "所选识别模型不支持阿里热词表。");
        if (hotwords.Count == 0)
            return Result(false, "", false, "当前游戏词库没有可用热词。");
        var purpose = channel == RecognitionChannel.Self ? "self_asr" : "teammate_asr";
        var credentials = await credentialStore.LoadAlibabaAsync(model.Id, purpose, cancellationToken).ConfigureAwait(false);
        if (credentials is not { IsValid: true })
            return Result(false, "", false, "缺少阿里云凭据，未同步热词表。");

        var vocabulary = hotwords
            .Select(hotword => new Dictionary<string, object>
            {
                ["text"] = hotword.Text.Trim(),
                // DashScope accepts weights 1 to 5.
                ["weight"] = Math.Clamp(hotword.Weight, 1, 5),
                ["lang"] = string.IsNullOrWhiteSpace(hotword.Language) || hotword.Language == "auto" ? language : hotword.Language
            })
            .ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(model.Id + "\n" + JsonSerializer.Serialize(vocabulary))));
        var key = new VocabularyBindingKey(gameId, model.Id, language).ToStorageKey();
        var bindings = LoadBindings();
        if (bindings.TryGetValue(key, out var binding) && binding.ContentHash == hash)
            return Result(true, binding.VocabularyId, false, "阿里热词表已是最新。");

        string vocabularyId;
        if (binding is not null)
        {
            try
            {
                await SendAsync(credentials, model.Id, new Dictionary<string, object>
                {
                    ["action"] = "update_vocabulary",
                    ["vocabulary_id"] = binding.VocabularyId,
                    ["vocabulary"] = vocabulary
                }, cancellationToken).ConfigureAwait(false);
                vocabularyId = binding.VocabularyId;
            }
            catch (IOException exception)
            {
                // A vocabulary deleted in the console cannot be updated; a new one replaces it.
                DiagnosticLog.Warning("asr-hotwords", "更新阿里热词表失败，改为新建：" + exception.Message);
                vocabularyId = await CreateAsync(credentials, model.Id, vocabulary, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            vocabularyId = await CreateAsync(credentials, model.Id, vocabulary, cancellationToken).ConfigureAwait(false);
        }
        bindings[key] = new AlibabaVocabularyBinding(vocabularyId, model.Id, language, hash, hotwords.Count, DateTimeOffset.UtcNow);
        SaveBindings(bindings);
        return Result(true, vocabularyId, true, "阿里热词表已同步。");
    }

    private async Task<string> CreateAsync(
        AlibabaRecognitionCredentials credentials,
        string modelId,
        IReadOnlyList<Dictionary<string, object>> vocabulary,
        CancellationToken cancellationToken)
    {
        using var document = await SendAsync(credentials, modelId, new Dictionary<string, object>
        {
            ["action"] = "create_vocabulary",
            ["target_model"] = modelId,
            ["prefix"] = "gvcn",
            ["vocabulary"] = vocabulary
        }, cancellationToken).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("output", out var output)
            && output.TryGetProperty("vocabulary_id", out var id)
            && id.GetString() is { Length: > 0 } value
                ? value
                : throw new IOException("阿里云没有返回热词表编号。");
    }

    private async Task<JsonDocument> SendAsync(
        AlibabaRecognitionCredentials credentials,
        string modelId,
        Dictionary<string, object> input,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            AlibabaEndpointResolver.Api(credentials, CustomizationPath, modelId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        request.Content = JsonContent.Create(new { model = "speech-biasing", input });
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"阿里热词表请求失败：HTTP {(int)response.StatusCode} {json}");
        return JsonDocument.Parse(json);
    }

    private Dictionary<string, AlibabaVocabularyBinding> LoadBindings()
    {
        try
        {
            if (File.Exists(bindingPath)
                && JsonSerializer.Deserialize<Dictionary<string, AlibabaVocabularyBinding>>(File.ReadAllText(bindingPath)) is { } stored)
                return new Dictionary<string, AlibabaVocabularyBinding>(stored, StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            DiagnosticLog.Warning("asr-hotwords", "热词表绑定文件无法读取，将重新同步：" + exception.Message);
        }
        return new Dictionary<string, AlibabaVocabularyBinding>(StringComparer.Ordinal);
    }

    private void SaveBindings(Dictionary<string, AlibabaVocabularyBinding> bindings)
    {
        var directory = Path.GetDirectoryName(bindingPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(bindingPath, JsonSerializer.Serialize(bindings));
    }

    public static bool IsValidHotwordText(string? text) => GetInvalidHotwordReason(text).Length == 0;

    /// <summary>
    /// Empty for a usable hotword. A hotword with non-ASCII text may have at most 15 characters;
    /// an all-ASCII one at most 7 space-separated words.
    /// </summary>
    public static string GetInvalidHotwordReason(string? text)
    {
        var value = text?.Trim() ?? "";
        if (value.Length == 0)
            return "热词为空。";
        if (value.Any(char.IsControl))
            return "热词包含控制字符。";
        if (value.All(char.IsAscii))
        {
            return value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > MaximumEnglishWords
                ? $"英文热词不能超过 {MaximumEnglishWords} 个单词。"
                : "";
        }
        return value.EnumerateRunes().Count() > MaximumCharacters
            ? $"热词不能超过 {MaximumCharacters} 个字符。"
            : "";
    }

    public void Dispose()
    {
        if (ownsClient)
            client.Dispose();
    }
}
