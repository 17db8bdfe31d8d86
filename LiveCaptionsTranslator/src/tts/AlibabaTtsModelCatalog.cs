/*
 * Holds the text-to-speech models offered by the provider and answers which voices a model can use
 * for a language. Built-in voice lists are fixed arrays. A managed catalog keyed by model ID can
 * be swapped in at runtime, and once any managed catalog is installed it replaces the built-in
 * lists for the Qwen-Audio models. VoicesFor merges the chosen list with personal voices and
 * filters by language, and the service's request validation relies on that result. The managed
 * catalog is one shared reference, guarded by ManagedVoiceSync and replaced whole rather than
 * edited in place.
 */
using System.Linq;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

public static class AlibabaTtsModelCatalog
{
    /// <summary>
    /// Only these three codes survive when a managed voice's languages are cleaned, and a voice
    /// left with none of them is dropped from the managed catalog.
    /// </summary>
    private static readonly IReadOnlySet<string> MainLanguages =
        new HashSet<string>(["ja", "en", "zh"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards every read and write of managedQwenAudioVoices, including the test scope's restore,
    /// so a lookup always sees one whole catalog reference.
    /// </summary>
    private static readonly object ManagedVoiceSync = new();
    /// <summary>
    /// Null means no managed catalog has been installed, so built-in voice lists apply; a non-null
    /// dictionary, even an empty one, makes Qwen-Audio models use only its entries.
    /// </summary>
    private static IReadOnlyDictionary<string, TtsVoiceDescriptor[]>? managedQwenAudioVoices;
    /// <summary>
    /// Normalizes each language code into a case-insensitive set, the same form VoicesFor compares
    /// against after normalizing the requested language.
    /// </summary>
    private static TtsVoiceDescriptor QwenAudioVoice(string id, string display,
        string gender, params string[] languages) => new(id, display, gender,
        new HashSet<string>(languages.Select(TtsModelDescriptor.NormalizeLanguage),
            StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Shared by both 3.0 models in BuiltIn, so editing an entry changes the voices of each.
    /// </summary>
    private static readonly TtsVoiceDescriptor[] QwenAudioVoices =
    [
        QwenAudioVoice("longanfengyue", "龙安风悦 · 自然亲切音", "女", "zh", "en"),
        QwenAudioVoice("longanyuanfei", "龙安元妃 · 高傲妃子音", "女", "zh", "en"),
        QwenAudioVoice("longanlingxi", "龙安灵希 · 可爱甜美音", "女", "zh", "en"),
        QwenAudioVoice("longanxiaoxin", "龙安小昕 · 亲切活泼音", "女", "zh", "en"),
        QwenAudioVoice("longanhuan_v3.6", "龙安欢 · 自然女声", "女", "zh", "en"),
        QwenAudioVoice("longjielidou_v3.6", "龙杰力豆 · 天真男童", "男", "zh", "en"),
        QwenAudioVoice("longpaopao_v3.6", "龙泡泡 · 软糯可爱音", "女", "zh", "en"),
        QwenAudioVoice("longhuohuo_v3.6", "龙火火 · 顽皮少年音", "男", "zh", "en"),
        QwenAudioVoice("longchuanshu_v3.6", "龙川叔 · 川普大叔音", "男", "zh", "en"),
        QwenAudioVoice("loongmary", "loongmary · 温暖英音", "女", "en"),
        QwenAudioVoice("loongeva_v3.6", "loongeva · 高智美音", "女", "en"),
        QwenAudioVoice("loongjohn", "loongJohn · 沉稳亲切美音", "男", "en"),
    ];
    private static readonly TtsVoiceDescriptor[] QwenAudio31Voices =
    [
        QwenAudioVoice("longanhuan_v3.1", "安欢", "女", "zh", "ja") with { Style = "多语种" },
        QwenAudioVoice("longanlingxin_v3.1", "灵心", "女", "zh", "ja") with { Style = "多语种" },
        QwenAudioVoice("longanfengyue_v3.1", "风悦", "女", "zh", "ja") with { Style = "多语种" },
        QwenAudioVoice("xunanchuan_v3.1", "南川", "男", "zh", "ja") with { Style = "多语种" },
        QwenAudioVoice("Emily_v3.1", "艾米", "女", "en") with { Style = "英式" },
        QwenAudioVoice("Luna_v3.1", "露娜", "女", "en") with { Style = "英式" },
        QwenAudioVoice("Eric_v3.1", "艾瑞", "男", "en") with { Style = "英式" },
        QwenAudioVoice("Luca_v3.1", "卢卡", "男", "en") with { Style = "英式" },
        QwenAudioVoice("Abby_v3.1", "艾比", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Annie_v3.1", "安妮", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Ava_v3.1", "艾娃", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Beth_v3.1", "贝丝", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Betty_v3.1", "贝蒂", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Cally_v3.1", "凯莉", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Cindy_v3.1", "辛迪", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Donna_v3.1", "唐娜", "女", "en") with { Style = "美式" },
        QwenAudioVoice("Andy_v3.1", "安德", "男", "en") with { Style = "美式" },
        QwenAudioVoice("Brian_v3.1", "布莱", "男", "en") with { Style = "美式" },
        QwenAudioVoice("David_v3.1", "大卫", "男", "en") with { Style = "美式" },
    ];
    private static readonly TtsModelDescriptor[] BuiltIn =
    [
        new("qwen-audio-3.1-tts-flash", "Qwen-Audio 3.1 TTS Flash",
            TtsTransport.WebSocket, QwenAudio31Voices),
        new("qwen-audio-3.0-tts-plus", "Qwen-Audio 3.0 TTS Plus",
            TtsTransport.WebSocket, QwenAudioVoices),
        new("qwen-audio-3.0-tts-flash", "Qwen-Audio 3.0 TTS Flash",
            TtsTransport.WebSocket, QwenAudioVoices),
        Disabled("cosyvoice-v3.5-plus", "CosyVoice 3.5 Plus", "需要创建或选择该模型专用音色ID。"),
        Disabled("cosyvoice-v3.5-flash", "CosyVoice 3.5 Flash", "需要创建或选择该模型专用音色ID。"),
        Disabled("qwen3-tts-vc-2026-01-22", "Qwen3-TTS 声音复刻", "需要先上传已获授权的录音并创建音色ID。",
            TtsTransport.CustomVoice),
        Disabled("qwen3-tts-vd-2026-01-26", "Qwen3-TTS 声音设计", "需要先创建声音设计音色ID。",
            TtsTransport.CustomVoice),
        Disabled("MiniMax/speech-2.8-hd", "MiniMax Speech 2.8 HD", "该模型使用独立请求格式，本版只展示能力状态。"),
    ];
    public static IReadOnlyList<TtsModelDescriptor> Models => BuiltIn;

    /// <summary>
    /// Matches IDs case-insensitively and never returns null. An unknown ID gets a fresh descriptor
    /// with the trimmed ID as both ID and name, no voices, HTTP transport and a reason text. A null
    /// ID yields an empty ID and the fixed unknown-model name.
    /// </summary>
    public static TtsModelDescriptor Get(string modelId) =>
        BuiltIn.FirstOrDefault(model => model.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase))
        ?? new TtsModelDescriptor(modelId?.Trim() ?? "", modelId?.Trim() ?? "未知TTS模型",
            TtsTransport.Http, [], false, "软件尚未验证该TTS模型的请求格式。");

    public static IReadOnlyList<TtsVoiceDescriptor> VoicesFor(string modelId, string language)
    {
        string normalized = TtsModelDescriptor.NormalizeLanguage(language);
        var catalog = Get(modelId);
        bool hasManagedCatalog;
        TtsVoiceDescriptor[]? managedVoices = null;
        // Only the dictionary reference is read under the lock; the arrays it holds are never
        // changed after being built, so they can be used after the lock is released.
        lock (ManagedVoiceSync)
        {
            hasManagedCatalog = managedQwenAudioVoices != null;
            if (managedQwenAudioVoices != null && !string.IsNullOrWhiteSpace(modelId))
                managedQwenAudioVoices.TryGetValue(modelId, out managedVoices);
        }
        // Example: when a managed catalog exists but lacks this model ID, the source is empty and
        // only personal voices can remain; with no managed catalog at all, the built-in list is
        // used.
        var source = IsQwenAudioModel(modelId) && hasManagedCatalog
            ? managedVoices ?? []
            : catalog.Voices;
        // Personal voices come after the catalog voices, so on an ID clash DistinctBy keeps the
        // catalog entry; voices that do not list the normalized language are removed first.
        return source
            .Concat(PersonalVoiceClient.Instance.Available(modelId, normalized))
            .Where(voice => voice.SupportedLanguages.Contains(normalized))
            .DistinctBy(voice => voice.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Replaces the managed voice catalog.</summary>
    public static void ReplaceManagedQwenAudioVoices(IEnumerable<TtsVoiceDescriptor> voices)
    {
        // Every voice is filed under qwen-audio-3.0-tts-flash only, and the result replaces the
        // managed catalog for all models, not just that one.
        var catalog = (voices ?? [])
            .Select(voice => new ManagedTtsVoiceDescriptor("qwen-audio-3.0-tts-flash", voice));
        ReplaceManagedQwenAudioVoiceCatalog(catalog);
    }

    /// <summary>Replaces every managed Qwen-Audio model catalog atomically.</summary>
    public static void ReplaceManagedQwenAudioVoiceCatalog(IEnumerable<ManagedTtsVoiceDescriptor> voices)
    {
        // Keeps entries for Qwen-Audio models whose voice ID uses allowed characters and whose
        // display name is set. It rewrites each voice's languages as normalized codes limited to
        // ja, en and zh: normalized languages ja and fr become just ja, and fr alone drops the
        // voice. Duplicate model-and-voice-ID pairs keep their first entry, with a separator
        // character joining the two parts of the key. The result is a case-insensitive dictionary
        // of voice arrays per model.
        var byModel = (voices ?? [])
            .Where(item => IsQwenAudioModel(item.ModelId) && IsSafeManagedVoiceId(item.Voice.Id)
                && !string.IsNullOrWhiteSpace(item.Voice.DisplayName))
            .Select(item => item with
            {
                Voice = item.Voice with
                {
                    SupportedLanguages = new HashSet<string>(item.Voice.SupportedLanguages
                        .Select(TtsModelDescriptor.NormalizeLanguage)
                        .Where(MainLanguages.Contains),
                        StringComparer.OrdinalIgnoreCase)
                }
            })
            .Where(item => item.Voice.SupportedLanguages.Count > 0)
            .DistinctBy(item => item.ModelId + "\u001f" + item.Voice.Id, StringComparer.OrdinalIgnoreCase)
            .GroupBy(item => item.ModelId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key,
                group => group.Select(item => item.Voice).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        // Assigned in one step, so concurrent VoicesFor calls see either the old or the new
        // catalog, never a mix.
        lock (ManagedVoiceSync) managedQwenAudioVoices = byModel;
    }

    /// <summary>Installs test voices and restores the exact prior catalog when the test scope ends.</summary>
    internal static IDisposable UseManagedQwenAudioVoiceCatalogForTesting(
        IEnumerable<ManagedTtsVoiceDescriptor> voices)
    {
        IReadOnlyDictionary<string, TtsVoiceDescriptor[]>? previous;
        // The prior reference, null included, is captured before the test voices are installed, so
        // Dispose can put back exactly that state.
        lock (ManagedVoiceSync) previous = managedQwenAudioVoices;
        ReplaceManagedQwenAudioVoiceCatalog(voices);
        return new ManagedVoiceCatalogTestScope(previous);
    }

    private sealed class ManagedVoiceCatalogTestScope(
        IReadOnlyDictionary<string, TtsVoiceDescriptor[]>? previous) : IDisposable
    {
        private IReadOnlyDictionary<string, TtsVoiceDescriptor[]>? previousCatalog = previous;
        private bool disposed;

        public void Dispose()
        {
            lock (ManagedVoiceSync)
            {
                // A second Dispose does nothing. The first restores the captured reference even if
                // other code replaced the catalog after the scope began.
                if (disposed) return;
                managedQwenAudioVoices = previousCatalog;
                previousCatalog = null;
                disposed = true;
            }
        }
    }

    private static bool IsQwenAudioModel(string modelId) =>
        TtsModelRuntimeProfile.IsQwenAudio(modelId);

    /// <summary>
    /// Accepts up to 160 ASCII letters, digits, hyphens, dots and underscores; blank IDs fail.
    /// </summary>
    private static bool IsSafeManagedVoiceId(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 160 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');

    /// <summary>
    /// Appends a fixed suffix to the display name and gives the model no voices, so VoicesFor can
    /// offer it only personal voices; the reason text travels with the descriptor.
    /// </summary>
    private static TtsModelDescriptor Disabled(string id, string name, string reason,
        TtsTransport transport = TtsTransport.Http) =>
        new(id, name + "（暂不可用）", transport, [], false, reason);
}
