/*
 * Holds all user settings as one bindable object. It reads them from a per-user JSON file and
 * upgrades older files to the current schema, one numbered block at a time. Property setters trim,
 * clamp or default their input and call OnPropertyChanged. That raises PropertyChanged and
 * restarts a shared 300 ms one-shot timer, so a burst of edits ends in a single Save of the loaded
 * settings. Load parses the file, runs the migration blocks in order, fills appearance fields the
 * file lacks, then normalizes lanes, languages, hotkeys and the per-API config lists; with no file
 * it builds packaged defaults instead. Save writes a temporary file under a named mutex and swaps
 * it in, and a static read-only switch stops all writing.
 */
using LiveCaptionsTranslator.apis;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.tts;
using LiveCaptionsTranslator.utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Backing fields hold raw values exactly as the file, a migration step or
    /// CreatePackagedTesterDefaults left them. Many public properties therefore clamp or default on
    /// read as well as on write, so a field assigned directly, without its setter, is still seen in
    /// range through the property.
    /// </summary>
    public class Setting : INotifyPropertyChanged
    {
        /// <summary>
        /// After the numbered blocks run, Load raises every file it reads to at least this number.
        /// The last block tests for versions below 37, so a file at 37 reaches 38 only through that
        /// final stamp. Raising this constant without adding a block changes the stamp and nothing
        /// else.
        /// </summary>
        public const int CurrentSchemaVersion = 38;
        /// <summary>
        /// Context prompt for the teammate recognition lane. CreatePackagedTesterDefaults puts it
        /// into that lane's ContextPrompt for first-run settings.
        /// </summary>
        public const string DefaultTeammateRecognitionPrompt =
            "这是多人战术竞技游戏瓦洛兰特中的语音聊天，请优先识别地图名、角色名、武器名和简短报点。";
        public const string DefaultSelfRecognitionPrompt =
            "这是多人战术竞技游戏中的语音聊天，请优先识别地图名、角色名、武器名和简短报点。";
        /// <summary>
        /// The schema-16 block gives each lane one of these when the old single prompt was blank or
        /// equal to LegacyDefaultTranslationPrompt. MigratePromptProfileToSchema25 also swaps one
        /// in for a profile base prompt that still equals the matching LegacyV0928 text.
        /// </summary>
        public const string DefaultTeammateTranslationPrompt =
            "你是游戏实时语音翻译助手。译文要简短、地道、自然、口语化，适合游戏队友交流；保留游戏术语，不添加原文没有的信息。";
        public const string DefaultSelfTranslationPrompt =
            "你是游戏实时语音翻译助手。译文要简短、地道、自然，适合游戏队友交流；保留游戏术语，不添加原文没有的信息。";
        /// <summary>
        /// These two private texts are read only by MigratePromptProfileToSchema25. A lane or base
        /// prompt equal to one of them is treated there as an untouched default, not as text the
        /// user wrote.
        /// </summary>
        private const string LegacyV0928TeammateTranslationPrompt =
            "你是游戏实时语音翻译助手。请把输入翻译成目标语言，译文要简短、地道、口语化；保留游戏术语，不添加原文没有的信息。如果遇到中文句子，就不需要翻译不用回复，只翻译除了中文以外的";
        private const string LegacyV0928SelfTranslationPrompt =
            "你是游戏实时语音翻译助手。请把输入翻译成目标语言， 并且再翻译一遍罗马音的版本。译文要简短、地道,适用于瓦洛兰特的游戏和初次相识的队友沟通，尽量使用日式英语的片假名；保留游戏术语，不添加原文没有的信息,";
        /// <summary>
        /// First-run settings store this id in alibabaVocabularyId together with
        /// useSharedAlibabaVocabulary set to true.
        /// </summary>
        public const string PackagedSharedVocabularyId = "vocab-placeholder-id";
        /// <summary>
        /// The teammate and self model ids fall back to this value when blank, in the property
        /// getters and setters, in the schema-11 block and in NormalizeAlibabaSelections. It also
        /// seeds the teammate lane's ModelId in the packaged defaults.
        /// </summary>
        public const string PackagedSharedVocabularyModel = "fun-asr-realtime";
        public const string PackagedAlibabaRecognitionEndpoint = "wss://asr-workspace.example/api-ws/v1/inference";
        /// <summary>
        /// Guards deferredSaveSetting and deferredSaveTimer. Property setters on any thread and the
        /// timer callback on a thread-pool thread both touch them.
        /// </summary>
        private static readonly object DeferredSaveSync = new();
        public static readonly string FILENAME = "setting.json";
        /// <summary>
        /// A named mutex in the session-local namespace, so processes of this app in the same
        /// session take turns writing the file. Only Save takes it, waiting at most five seconds;
        /// Load reads without it.
        /// </summary>
        private static readonly Mutex SettingsFileMutex = new(false, @"Local\GameVoiceCN.SettingsFile");

        /// <summary>
        /// The schema-8 block writes this text over an old prompt that contains a certain English
        /// phrase. The schema-16 block then treats this exact text like a blank prompt, so each
        /// lane gets its own new default.
        /// </summary>
        private const string LegacyDefaultTranslationPrompt =
            "你是游戏实时语音翻译助手。请把输入翻译成目标语言，译文要简短、自然、口语化；保留游戏术语，不改变原意，不遗漏内容，不添加解释或原文没有的信息。";
        /// <summary>
        /// Fallback for any blank TTS model id in TtsModelId, ResolveTtsProfile and Load. It is
        /// also the model the schema-36 block moves files to when their stored model starts with
        /// "qwen3-tts-".
        /// </summary>
        private const string DefaultTtsModelId = "qwen-audio-3.0-tts-flash";
        /// <summary>
        /// Voice paired with DefaultTtsModelId when schema 36 resets an old model id. Load also
        /// uses it as the fallback for a blank stored voice id.
        /// </summary>
        private const string DefaultTtsVoiceId = "longanhuan_v3.6";

        private int maxIdleInterval;
        private int maxSyncInterval;
        private int numContexts;
        private int displaySentences;
        private bool contextAware;
        private bool gameMode;
        private bool recognitionEnabled;
        private bool translationEnabled;
        private bool selfSpeechEnabled;
        private bool teammateOverlayVisible;
        private bool selfOverlayVisible;
        private bool showUnifiedOverlay;
        private bool overlayMiniModeEnabled;
        private bool showTeammatePronunciation;
        private bool showSelfPronunciation;
        private bool showOriginal;
        private bool refinementEnabled;
        private bool automaticLocalFallback;
        private int sentenceSilenceMs;
        private int maxSentenceDurationMs;
        private int teammateHistoryExpandHeight;
        private int selfHistoryExpandHeight;
        private int teammateHistoryCollapsedHeight;
        private int selfHistoryCollapsedHeight;
        private int teammateCurrentHoldMs;
        private int selfCurrentHoldMs;
        private int subtitleWidth;
        private int subtitleSpacingPercent;
        private int recentSubtitleMaxCount;
        private int expandedSubtitleCount;
        private double? overlayAnchorScreenY;
        private int recognitionPanelOpacity;
        private bool vbCableListenEnabled;
        private string vbCableListenOutputDeviceId;
        private string alibabaTeammateModel;
        private string alibabaSelfModel;
        private string alibabaTeammateLanguageMode;
        private string alibabaSelfLanguageMode;
        private string selfRecognitionLanguage;
        /// <summary>
        /// On an object built with new Setting() both hint lists start null. Load runs
        /// NormalizeLanguageHints on them, which turns a null list into a one-item list holding the
        /// lane's language.
        /// </summary>
        private List<string> alibabaTeammateLanguageHints;
        private List<string> alibabaSelfLanguageHints;
        private bool alibabaSemanticPunctuationEnabled;
        private bool alibabaMultiThresholdEnabled;
        private bool alibabaInverseTextNormalizationEnabled;
        private bool alibabaWordTimestampsEnabled;
        private bool alibabaSpeakerDiarizationEnabled;
        private bool alibabaEmotionEnabled;
        private bool alibabaDisfluencyRemovalEnabled;
        private int alibabaSpeakerCount;
        private double alibabaVadThreshold;
        private string alibabaVocabularyId;
        private bool useSharedAlibabaVocabulary;
        private string alibabaContextPrompt;
        /// <summary>
        /// Read only by the schema-17 block, which copies it into both translation lanes. The
        /// public TranslationStreamMode property reads the teammate lane, not this field.
        /// </summary>
        private TranslationStreamMode translationStreamMode;
        /// <summary>
        /// The four prompt and context-count fields mirror lane values. The public properties read
        /// the lane objects; these fields carry the values into the lanes at schema 17, and Load
        /// limits or clamps them again on every load.
        /// </summary>
        private string teammateTranslationPrompt;
        private string selfTranslationPrompt;
        private int teammateTranslationContextCount;
        private int selfTranslationContextCount;
        private bool selfTranslationAutoCopy;
        private bool ttsEnabled;
        private string ttsModelId;
        private string ttsVoiceId;
        private bool ttsVoiceUserSelected;
        /// <summary>
        /// Keyed by model id with case ignored. Each entry keeps the voice and options chosen for
        /// one model, and TtsVoiceId reads through the entry of the current model, so switching
        /// TtsModelId brings back that model's stored voice.
        /// </summary>
        private Dictionary<string, TtsModelRuntimeProfile> ttsModelProfiles;
        private string ttsAuditionText;
        private bool useJapaneseKanaForTts;
        private string ttsOutputDeviceId;
        private string ttsVirtualInputDeviceId;
        private double ttsVolume;
        private bool ttsAutoPreview;
        private bool ttsIgnorePunctuation;
        private string ttsSendHotkey;
        private string ttsReplayHotkey;
        private string ttsGamePushToTalkKey;
        private bool showSelfPushToTalkShortcutHint;
        private bool showTtsReplayShortcutHint;
        private bool showTtsSendShortcutHint;
        private bool showTtsRoomSendShortcutHint;
        private bool showOverlayExpandShortcutHint;
        private bool showOverlayLockShortcutHint;
        private bool ttsAutomaticGamePttEnabled;
        private bool ttsAutoSendToTeammates;
        private bool ttsAutomaticGamePttRiskAcknowledged;
        private bool ttsAutoSendRiskAcknowledged;
        private int ttsPttLeadMs;
        private int ttsPttTailMs;
        private int cloudAsrTimeoutSeconds;
        private int cloudLlmTimeoutSeconds;
        private int cloudTtsTimeoutSeconds;
        private bool recognitionNameNormalizationEnabled;
        private string apiName;
        private string recognitionEngine;
        private string instantRecognitionEngine;
        private string refinementRecognitionEngine;
        private string modelRoot;
        private string audioDeviceId;
        private string microphoneDeviceId;
        private string vadSensitivity;
        private string microphonePushToTalkKey;
        private bool selfPushToTalkHoldProtectionEnabled;
        private int selfPushToTalkHoldDelayMs;
        private string activeGlossaryProfile;
        private string activeGame;
        private string commercialTranslationStyleId;
        private string commercialPronunciationMode;
        private string commercialTeammateTargetLanguage;
        private string commercialSelfTargetLanguage;
        private string chineseTeammateHandling;
        private string teammateTextColorHex;
        private string recognitionAccentColorHex;
        private string selfTextColorHex;
        private string teammateHistoryAccentColorHex;
        private string selfHistoryAccentColorHex;
        private string subtitleBackgroundColorHex;
        private string historyDirectory;
        private string sourceLanguage;
        private string targetLanguage;
        private string prompt;
        private string ignoredUpdateVersion;
        private MainWindowState mainWindowState;
        private OverlayWindowState overlayWindowState;
        private OverlayWindowState selfOverlayWindowState;
        /// <summary>
        /// Maps a window name to a string of four comma-separated numbers. Load adds entries for
        /// "SelfOverlayWindow" and "UnifiedOverlayWindow" when the file has none.
        /// </summary>
        private Dictionary<string, string> windowBounds;
        /// <summary>
        /// Each API name maps to a list of configs, and configIndices picks the active entry in
        /// that list. Load makes sure every name in TranslateAPI.TRANSLATE_FUNCTIONS has both a
        /// list and an index.
        /// </summary>
        private Dictionary<string, List<TranslateAPIConfig>> configs;
        private Dictionary<string, int> configIndices;
        private int settingsSchemaVersion;
        private VoiceMeeterEnvironmentState voiceMeeterEnvironment;
        private RecognitionLaneSettings teammateRecognition;
        private RecognitionLaneSettings selfRecognition;
        private TranslationLaneSettings teammateTranslation;
        private TranslationLaneSettings selfTranslation;
        private TranslationPromptProfile teammatePromptProfile;
        private TranslationPromptProfile selfPromptProfile;
        private bool chatOcrEnabled;
        private string chatOcrMode;
        private ChatCaptureRegion chatOcrRegion;
        private string ttsRoomSendHotkey;
        private string ttsRoomPushToTalkKey;
        private string chatTextColorHex;
        /// <summary>
        /// Static, so it applies to every instance in the process. Once UseReadOnlyExternalHost
        /// sets it, nothing here clears it, and Save, OnPropertyChanged and ScheduleCurrentSave all
        /// skip writing from then on.
        /// </summary>
        private static bool externalReadOnlyHost;

        private bool selfPushToTalkShortcutEnabled;
        private bool ttsReplayShortcutEnabled;
        private bool ttsSendShortcutEnabled;
        private bool ttsRoomSendShortcutEnabled;
        private bool overlayExpandShortcutEnabled;
        private bool overlayLockShortcutEnabled;
        /// <summary>
        /// These six toggles return early when the value is unchanged, so binding the same value
        /// again neither raises PropertyChanged nor restarts the save timer. Neither Load nor the
        /// packaged defaults set their fields, so they start false unless the file holds them.
        /// </summary>
        public bool SelfPushToTalkShortcutEnabled { get => selfPushToTalkShortcutEnabled; set { if (selfPushToTalkShortcutEnabled == value) return; selfPushToTalkShortcutEnabled = value; OnPropertyChanged(); } }
        public bool TtsReplayShortcutEnabled { get => ttsReplayShortcutEnabled; set { if (ttsReplayShortcutEnabled == value) return; ttsReplayShortcutEnabled = value; OnPropertyChanged(); } }
        public bool TtsSendShortcutEnabled { get => ttsSendShortcutEnabled; set { if (ttsSendShortcutEnabled == value) return; ttsSendShortcutEnabled = value; OnPropertyChanged(); } }
        public bool TtsRoomSendShortcutEnabled { get => ttsRoomSendShortcutEnabled; set { if (ttsRoomSendShortcutEnabled == value) return; ttsRoomSendShortcutEnabled = value; OnPropertyChanged(); } }
        public bool OverlayExpandShortcutEnabled { get => overlayExpandShortcutEnabled; set { if (overlayExpandShortcutEnabled == value) return; overlayExpandShortcutEnabled = value; OnPropertyChanged(); } }
        public bool OverlayLockShortcutEnabled { get => overlayLockShortcutEnabled; set { if (overlayLockShortcutEnabled == value) return; overlayLockShortcutEnabled = value; OnPropertyChanged(); } }

        /// <summary>
        /// Every read goes through EchoAppData. Save(), Load() and IsConfigExist all use this path,
        /// and Save(path) compares its target with it to decide whether to raise AutoSaveCompleted.
        /// </summary>
        public static string DefaultPath => EchoAppData.PathFor(FILENAME);

        /// <summary>
        /// Starts every collection and nested state empty, so a file that lacks them, new
        /// Setting() and the packaged defaults all read without null checks. The setters that
        /// run while a file is deserialized (the TTS voice, the background opacity percent) read
        /// these before the file's own values arrive.
        /// </summary>
        public Setting()
        {
            // The profile map gets a case-insensitive comparer from the start. Model ids looked up
            // by ResolveTtsProfile and the TtsVoiceId setter therefore match regardless of case,
            // even before any file value replaces the map.
            configs = new Dictionary<string, List<TranslateAPIConfig>>();
            configIndices = new Dictionary<string, int>();
            windowBounds = new Dictionary<string, string>();
            ttsModelProfiles = new Dictionary<string, TtsModelRuntimeProfile>(StringComparer.OrdinalIgnoreCase);
            // Both window states exist from the start because the SubtitleBackgroundOpacityPercent
            // setter, which can run while a file is read, dereferences OverlayWindow.
            mainWindowState = new MainWindowState();
            overlayWindowState = new OverlayWindowState();
            prompt = "";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Plain auto-properties: setting them raises no PropertyChanged. They reach the file only
        /// when some other change or an explicit Save writes the whole object.
        /// </summary>
        public string PersonalVoiceSelectionId { get; set; } = "";
        public long PersonalVoiceSelectionAccountId { get; set; } = 0;

        /// <summary>
        /// Setting this raises no notification. It is public so the number round-trips through the
        /// file and tells the next Load which blocks still need to run; Load itself stamps the
        /// backing field directly.
        /// </summary>
        public int SettingsSchemaVersion { get => settingsSchemaVersion; set => settingsSchemaVersion = value; }

        /// <summary>
        /// The getter creates an empty state on first read. The setter turns null into a new state
        /// and calls Normalize on whatever it stores before notifying.
        /// </summary>
        public VoiceMeeterEnvironmentState VoiceMeeterEnvironment
        {
            get => voiceMeeterEnvironment ??= new VoiceMeeterEnvironmentState();
            set
            {
                voiceMeeterEnvironment = value ?? new VoiceMeeterEnvironmentState();
                voiceMeeterEnvironment.Normalize();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The lane getters create a default lane on first read, and the setters turn null into the
        /// same default, so callers never see null. The teammate recognition lane uses the plain
        /// constructor; the other three lanes use their Create factories.
        /// </summary>
        public RecognitionLaneSettings TeammateRecognition
        {
            get => teammateRecognition ??= new RecognitionLaneSettings();
            set { teammateRecognition = value ?? new RecognitionLaneSettings(); OnPropertyChanged(); }
        }
        public RecognitionLaneSettings SelfRecognition
        {
            // The self lane's fixed language is the player's own language chosen on the home page.
            get { var lane = selfRecognition ??= RecognitionLaneSettings.CreateSelf(); lane.LanguageCode = SelfRecognitionLanguage; return lane; }
            // The getter above writes SelfRecognitionLanguage into the lane on every read. A
            // LanguageCode set directly on this lane object is therefore replaced the next time
            // the property is read.
            set { selfRecognition = value ?? RecognitionLaneSettings.CreateSelf(); OnPropertyChanged(); }
        }
        public TranslationLaneSettings TeammateTranslation
        {
            get => teammateTranslation ??= TranslationLaneSettings.CreateTeammate();
            set { teammateTranslation = value ?? TranslationLaneSettings.CreateTeammate(); OnPropertyChanged(); }
        }
        public TranslationLaneSettings SelfTranslation
        {
            get => selfTranslation ??= TranslationLaneSettings.CreateSelf();
            set { selfTranslation = value ?? TranslationLaneSettings.CreateSelf(); OnPropertyChanged(); }
        }
        /// <summary>
        /// Both setters pass the value through TranslationPromptCatalog.NormalizeOrDefault with the
        /// lane's self flag: false here, true for SelfPromptProfile. Load does the same after
        /// migrating, so a stored profile is normalized whichever way it arrives.
        /// </summary>
        public TranslationPromptProfile TeammatePromptProfile
        {
            get => teammatePromptProfile ??= TranslationPromptCatalog.CreateTeammate();
            set { teammatePromptProfile = TranslationPromptCatalog.NormalizeOrDefault(value, false); OnPropertyChanged(); }
        }
        public TranslationPromptProfile SelfPromptProfile
        {
            get => selfPromptProfile ??= TranslationPromptCatalog.CreateSelf();
            set { selfPromptProfile = TranslationPromptCatalog.NormalizeOrDefault(value, true); OnPropertyChanged(); }
        }
        public int MaxIdleInterval
        {
            get => maxIdleInterval;
        }

        public int MaxSyncInterval
        {
            get => maxSyncInterval;
            set
            {
                maxSyncInterval = value;
                OnPropertyChanged();
            }
        }

        public int NumContexts
        {
            get => numContexts;
            set
            {
                numContexts = value;
                OnPropertyChanged();
            }
        }

        public int DisplaySentences
        {
            get => displaySentences;
            set
            {
                displaySentences = value;
                OnPropertyChanged();
            }
        }

        public bool ContextAware
        {
            get => contextAware;
            set
            {
                contextAware = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Turning game mode on caps DisplaySentences at 2, or at NumContexts when that is smaller.
        /// With NumContexts 5 it becomes 2; with 1 it becomes 1. Turning the mode off leaves
        /// DisplaySentences unchanged. The DisplaySentences notification fires before the one for
        /// GameMode.
        /// </summary>
        public bool GameMode
        {
            get => gameMode;
            set
            {
                gameMode = value;
                if (value) DisplaySentences = Math.Min(2, NumContexts);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// JsonIgnore keeps this out of the file, so every start begins with it false until code
        /// sets it.
        /// </summary>
        [JsonIgnore]
        public bool RecognitionEnabled
        {
            get => recognitionEnabled;
            set
            {
                recognitionEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Always reads true, and any assignment stores true. A value read from the file therefore
        /// has no effect here, though the assignment still notifies and so schedules a save.
        /// </summary>
        public bool TranslationEnabled
        {
            get => true;
            set
            {
                translationEnabled = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Any value other than the exact text "enhanced" is stored as "light"; this includes null
        /// and "Enhanced".
        /// </summary>
        public string ChatOcrMode
        {
            get => chatOcrMode;
            set
            {
                chatOcrMode = value == "enhanced" ? "enhanced" : "light";
                OnPropertyChanged();
            }
        }

        public bool ChatOcrEnabled
        {
            get => chatOcrEnabled;
            set { chatOcrEnabled = value; OnPropertyChanged(); }
        }

        public ChatCaptureRegion ChatOcrRegion
        {
            get => chatOcrRegion;
            set { chatOcrRegion = value; OnPropertyChanged(); }
        }

        public bool SelfSpeechEnabled
        {
            get => selfSpeechEnabled;
            set
            {
                selfSpeechEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool SelfTranslationAutoCopy
        {
            get => selfTranslationAutoCopy;
            set { selfTranslationAutoCopy = value; OnPropertyChanged(); }
        }

        public bool TtsEnabled
        {
            get => ttsEnabled;
            set { ttsEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// A blank model id becomes DefaultTtsModelId on both read and write, and other values are
        /// trimmed. TtsVoiceId is notified as well because its value is looked up through the
        /// profile of the current model.
        /// </summary>
        public string TtsModelId
        {
            get => string.IsNullOrWhiteSpace(ttsModelId) ? DefaultTtsModelId : ttsModelId;
            set { ttsModelId = string.IsNullOrWhiteSpace(value) ? DefaultTtsModelId : value.Trim(); OnPropertyChanged(); OnPropertyChanged(nameof(TtsVoiceId)); }
        }

        /// <summary>
        /// The incoming map is copied into a new case-insensitive dictionary, so the caller's
        /// dictionary is not the one stored. Keys that differ only in case, such as "A" and "a",
        /// collide in the copy and make the Dictionary constructor throw ArgumentException. Null
        /// becomes an empty map.
        /// </summary>
        public Dictionary<string, TtsModelRuntimeProfile> TtsModelProfiles
        {
            get => ttsModelProfiles;
            set { ttsModelProfiles = value == null ? new Dictionary<string, TtsModelRuntimeProfile>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, TtsModelRuntimeProfile>(value, StringComparer.OrdinalIgnoreCase); OnPropertyChanged(); OnPropertyChanged(nameof(TtsVoiceId)); }
        }

        /// <summary>
        /// Resolves the profile for the current TtsModelId.
        /// </summary>
        public TtsModelRuntimeProfile ResolveTtsProfile() => ResolveTtsProfile(TtsModelId);

        /// <summary>
        /// Returns the stored profile for the trimmed id. When none is stored, it returns a copy of
        /// TtsModelRuntimeProfile.DevelopmentDefault carrying that id, and nothing is stored. The
        /// copy keeps ttsVoiceId only when the id is the current model, so that field still applies
        /// to the current model until it has a profile. Example: current model "m", ttsVoiceId "v",
        /// no entry for "m": the result has ModelId "m" and VoiceId "v". Asking for "n" instead
        /// gives the default voice.
        /// </summary>
        public TtsModelRuntimeProfile ResolveTtsProfile(string? modelId)
        {
            modelId = string.IsNullOrWhiteSpace(modelId) ? DefaultTtsModelId : modelId.Trim();
            return ttsModelProfiles.TryGetValue(modelId, out var profile)
                ? profile
                : TtsModelRuntimeProfile.DevelopmentDefault with
                {
                    ModelId = modelId,
                    VoiceId = modelId.Equals(TtsModelId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ttsVoiceId) ? ttsVoiceId : TtsModelRuntimeProfile.DevelopmentDefault.VoiceId
                };
        }

        /// <summary>
        /// Validation runs before any state changes, so a profile that fails it leaves the settings
        /// as they were. The profile is then stored under its own ModelId, that model becomes
        /// current and its voice is copied into ttsVoiceId. The three notifications each restart
        /// the same deferred save, so one write follows.
        /// </summary>
        public void SaveTtsProfile(TtsModelRuntimeProfile profile)
        {
            TtsModelCapabilities.Validate(profile);
            ttsModelProfiles[profile.ModelId] = profile;
            ttsModelId = profile.ModelId;
            ttsVoiceId = profile.VoiceId;
            OnPropertyChanged(nameof(TtsModelProfiles));
            OnPropertyChanged(nameof(TtsModelId));
            OnPropertyChanged(nameof(TtsVoiceId));
        }

        /// <summary>
        /// Reads through the current model's profile. A write trims the voice and keeps the
        /// profile's voice when the value is blank. The result is stored twice: in ttsVoiceId and
        /// in a copy of the profile under TtsModelId, which creates the entry if it was missing.
        /// Example: model "m" with no profile and input " v2 " adds profile "m" with VoiceId "v2".
        /// </summary>
        public string TtsVoiceId
        {
            get => ResolveTtsProfile().VoiceId;
            set
            {
                var profile = ResolveTtsProfile();
                var voice = string.IsNullOrWhiteSpace(value) ? profile.VoiceId : value.Trim();
                ttsVoiceId = voice;
                ttsModelProfiles[TtsModelId] = profile with { VoiceId = voice };
                OnPropertyChanged();
                OnPropertyChanged(nameof(TtsModelProfiles));
            }
        }

        public bool TtsVoiceUserSelected
        {
            get => ttsVoiceUserSelected;
            set { if (ttsVoiceUserSelected == value) return; ttsVoiceUserSelected = value; OnPropertyChanged(); }
        }

        public string TtsAuditionText
        {
            get => ttsAuditionText ?? "";
            set { ttsAuditionText = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public bool UseJapaneseKanaForTts
        {
            get => useJapaneseKanaForTts;
            set { if (useJapaneseKanaForTts == value) return; useJapaneseKanaForTts = value; OnPropertyChanged(); }
        }

        public string TtsOutputDeviceName { get; set; } = "";
        public string MicrophoneDeviceName { get; set; } = "";

        /// <summary>
        /// Device ids and hotkeys in this area trim on write and turn null into "". Most getters
        /// also read a null field as "", so callers compare with "" rather than null.
        /// </summary>
        public string TtsOutputDeviceId
        {
            get => ttsOutputDeviceId ?? "";
            set { ttsOutputDeviceId = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public string TtsVirtualInputDeviceId
        {
            get => ttsVirtualInputDeviceId ?? "";
            set { ttsVirtualInputDeviceId = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        /// <summary>
        /// Clamped on read as well as on write because migrations and Load assign the field
        /// directly. For example, 1.5 reads as 1.0 and -0.2 reads as 0.0.
        /// </summary>
        public double TtsVolume
        {
            get => Math.Clamp(ttsVolume, 0.0, 1.0);
            set { ttsVolume = Math.Clamp(value, 0.0, 1.0); OnPropertyChanged(); }
        }

        public bool TtsAutoPreview
        {
            get => ttsAutoPreview;
            set { ttsAutoPreview = value; OnPropertyChanged(); }
        }

        public bool TtsIgnorePunctuation
        {
            get => ttsIgnorePunctuation;
            set
            {
                if (ttsIgnorePunctuation == value) return;
                ttsIgnorePunctuation = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Unlike TtsSendHotkey, this getter and TtsRoomPushToTalkKey's return the field without
        /// coalescing. An object whose field was never assigned therefore reads null. First-run
        /// settings set "F5" and "U".
        /// </summary>
        public string TtsRoomSendHotkey
        {
            get => ttsRoomSendHotkey;
            set { ttsRoomSendHotkey = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public string TtsRoomPushToTalkKey
        {
            get => ttsRoomPushToTalkKey;
            set { ttsRoomPushToTalkKey = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        /// <summary>
        /// Load gives a blank send hotkey "F4", then clears it to "" when it matches the game
        /// push-to-talk key with case ignored, so the two keys never share a value right after
        /// loading. This setter does not enforce that rule.
        /// </summary>
        public string TtsSendHotkey
        {
            get => ttsSendHotkey ?? "";
            set { ttsSendHotkey = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public string TtsReplayHotkey
        {
            get => ttsReplayHotkey ?? "";
            set { ttsReplayHotkey = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public string TtsGamePushToTalkKey
        {
            get => ttsGamePushToTalkKey ?? "";
            set { ttsGamePushToTalkKey = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        /// <summary>
        /// These hint toggles notify on every assignment, even an unchanged one, and each
        /// notification restarts the deferred save timer.
        /// </summary>
        public bool ShowSelfPushToTalkShortcutHint { get => showSelfPushToTalkShortcutHint; set { showSelfPushToTalkShortcutHint = value; OnPropertyChanged(); } }
        public bool ShowTtsReplayShortcutHint { get => showTtsReplayShortcutHint; set { showTtsReplayShortcutHint = value; OnPropertyChanged(); } }
        public bool ShowTtsSendShortcutHint { get => showTtsSendShortcutHint; set { showTtsSendShortcutHint = value; OnPropertyChanged(); } }
        public bool ShowTtsRoomSendShortcutHint { get => showTtsRoomSendShortcutHint; set { showTtsRoomSendShortcutHint = value; OnPropertyChanged(); } }
        public bool ShowOverlayExpandShortcutHint { get => showOverlayExpandShortcutHint; set { showOverlayExpandShortcutHint = value; OnPropertyChanged(); } }
        public bool ShowOverlayLockShortcutHint { get => showOverlayLockShortcutHint; set { showOverlayLockShortcutHint = value; OnPropertyChanged(); } }

        /// <summary>
        /// The automatic push-to-talk and auto-send toggles and their two risk acknowledgements are
        /// independent properties here. Within this class they are coupled only by the schema-28
        /// block, which turns all four off.
        /// </summary>
        public bool TtsAutomaticGamePttEnabled
        {
            get => ttsAutomaticGamePttEnabled;
            set { ttsAutomaticGamePttEnabled = value; OnPropertyChanged(); }
        }

        public bool TtsAutoSendToTeammates
        {
            get => ttsAutoSendToTeammates;
            set { ttsAutoSendToTeammates = value; OnPropertyChanged(); }
        }

        public bool TtsAutomaticGamePttRiskAcknowledged
        {
            get => ttsAutomaticGamePttRiskAcknowledged;
            set { ttsAutomaticGamePttRiskAcknowledged = value; OnPropertyChanged(); }
        }
        public bool TtsAutoSendRiskAcknowledged
        {
            get => ttsAutoSendRiskAcknowledged;
            set { ttsAutoSendRiskAcknowledged = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The schema-27 block copies this global switch into both recognition lanes, setting their
        /// misrecognition-correction and preferred-name flags.
        /// </summary>
        public bool RecognitionNameNormalizationEnabled
        {
            get => recognitionNameNormalizationEnabled;
            set { recognitionNameNormalizationEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Milliseconds, clamped to 0..1000 on read and write. The schema-20 block sets 80 for the
        /// lead and 150 for the tail.
        /// </summary>
        public int TtsPttLeadMs
        {
            get => Math.Clamp(ttsPttLeadMs, 0, 1000);
            set { ttsPttLeadMs = Math.Clamp(value, 0, 1000); OnPropertyChanged(); }
        }

        public int TtsPttTailMs
        {
            get => Math.Clamp(ttsPttTailMs, 0, 1000);
            set { ttsPttTailMs = Math.Clamp(value, 0, 1000); OnPropertyChanged(); }
        }

        /// <summary>
        /// Seconds, clamped to 1..120 on read and write. A field left at 0, for example by new
        /// Setting() or the packaged defaults, therefore reads as 1.
        /// </summary>
        public int CloudAsrTimeoutSeconds
        {
            get => Math.Clamp(cloudAsrTimeoutSeconds, 1, 120);
            set { cloudAsrTimeoutSeconds = Math.Clamp(value, 1, 120); OnPropertyChanged(); }
        }

        public int CloudLlmTimeoutSeconds
        {
            get => Math.Clamp(cloudLlmTimeoutSeconds, 1, 120);
            set { cloudLlmTimeoutSeconds = Math.Clamp(value, 1, 120); OnPropertyChanged(); }
        }

        public int CloudTtsTimeoutSeconds
        {
            get => Math.Clamp(cloudTtsTimeoutSeconds, 1, 120);
            set { cloudTtsTimeoutSeconds = Math.Clamp(value, 1, 120); OnPropertyChanged(); }
        }

        public bool TeammateOverlayVisible
        {
            get => teammateOverlayVisible;
            set
            {
                teammateOverlayVisible = value;
                OnPropertyChanged();
            }
        }

        public bool SelfOverlayVisible
        {
            get => selfOverlayVisible;
            set
            {
                selfOverlayVisible = value;
                OnPropertyChanged();
            }
        }

        public bool ShowUnifiedOverlay
        {
            get => showUnifiedOverlay;
            set
            {
                showUnifiedOverlay = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null means no anchor. NaN and the infinities count as null on both read and write, and
        /// storing a value equal to the current one returns before notifying. The packaged defaults
        /// use half the primary screen height, for example 540 on a 1080-pixel screen.
        /// </summary>
        public double? OverlayAnchorScreenY
        {
            get => overlayAnchorScreenY is { } value && double.IsFinite(value) ? value : null;
            set
            {
                var next = value is { } number && double.IsFinite(number) ? number : (double?)null;
                if (overlayAnchorScreenY == next) return;
                overlayAnchorScreenY = next;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Always reads true. The first assignment of any value sets the field true and notifies;
        /// every later assignment returns early.
        /// </summary>
        public bool OverlayMiniModeEnabled
        {
            get => true;
            set
            {
                if (overlayMiniModeEnabled) return;
                overlayMiniModeEnabled = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Clamped to 200..6000 ms, so 100 is stored as 200. The schema-17 block copies the stored
        /// field into both recognition lanes.
        /// </summary>
        public int SentenceSilenceMs
        {
            get => Math.Clamp(sentenceSilenceMs, 200, 6000);
            set
            {
                sentenceSilenceMs = Math.Clamp(value, 200, 6000);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Expand heights for both lanes share 100..1200. Collapsed heights differ by lane: 0..360
        /// for the teammate lane and 0..220 for the self lane. These are the same ranges the
        /// schema-18 block applies to the stored fields.
        /// </summary>
        public int TeammateHistoryExpandHeight
        {
            get => Math.Clamp(teammateHistoryExpandHeight, 100, 1200);
            set { teammateHistoryExpandHeight = Math.Clamp(value, 100, 1200); OnPropertyChanged(); }
        }

        public int SelfHistoryExpandHeight
        {
            get => Math.Clamp(selfHistoryExpandHeight, 100, 1200);
            set { selfHistoryExpandHeight = Math.Clamp(value, 100, 1200); OnPropertyChanged(); }
        }

        public int TeammateHistoryCollapsedHeight
        {
            get => Math.Clamp(teammateHistoryCollapsedHeight, 0, 360);
            set { teammateHistoryCollapsedHeight = Math.Clamp(value, 0, 360); OnPropertyChanged(); }
        }

        public int SelfHistoryCollapsedHeight
        {
            get => Math.Clamp(selfHistoryCollapsedHeight, 0, 220);
            set { selfHistoryCollapsedHeight = Math.Clamp(value, 0, 220); OnPropertyChanged(); }
        }

        /// <summary>
        /// The setter also notifies TeammateCurrentHoldSeconds, because that property has no field
        /// of its own and reads this one.
        /// </summary>
        public int TeammateCurrentHoldMs
        {
            get => Math.Clamp(teammateCurrentHoldMs, 0, 60000);
            set { teammateCurrentHoldMs = Math.Clamp(value, 0, 60000); OnPropertyChanged(); OnPropertyChanged(nameof(TeammateCurrentHoldSeconds)); }
        }

        /// <summary>
        /// JsonIgnore, so only the millisecond value is written to the file. A write clamps to
        /// 0..60 seconds and rounds to whole milliseconds: 2.5 gives 2500, 0.0004 gives 0, and 75
        /// gives 60000.
        /// </summary>
        [JsonIgnore]
        public double TeammateCurrentHoldSeconds
        {
            get => TeammateCurrentHoldMs / 1000.0;
            set => TeammateCurrentHoldMs = (int)Math.Round(Math.Clamp(value, 0, 60) * 1000);
        }

        public int SelfCurrentHoldMs
        {
            get => Math.Clamp(selfCurrentHoldMs, 0, 60000);
            set { selfCurrentHoldMs = Math.Clamp(value, 0, 60000); OnPropertyChanged(); OnPropertyChanged(nameof(SelfCurrentHoldSeconds)); }
        }

        [JsonIgnore]
        public double SelfCurrentHoldSeconds
        {
            get => SelfCurrentHoldMs / 1000.0;
            set => SelfCurrentHoldMs = (int)Math.Round(Math.Clamp(value, 0, 60) * 1000);
        }

        /// <summary>
        /// Clamped to 200..600 on both read and write. The setter compares the clamped value with
        /// the stored field and returns early when they match, so a repeated assignment neither
        /// notifies nor saves.
        /// </summary>
        public int SubtitleWidth
        {
            get => Math.Clamp(subtitleWidth, 200, 600);
            set
            {
                int v = Math.Clamp(value, 200, 600);
                if (subtitleWidth == v) return;
                subtitleWidth = v;
                OnPropertyChanged();
            }
        }

        public int SubtitleSpacingPercent
        {
            get => Math.Clamp(subtitleSpacingPercent, 0, 100);
            set
            {
                int v = Math.Clamp(value, 0, 100);
                if (subtitleSpacingPercent == v) return;
                subtitleSpacingPercent = v;
                OnPropertyChanged();
            }
        }

        public int RecentSubtitleMaxCount
        {
            get => Math.Clamp(recentSubtitleMaxCount, 1, 5);
            set
            {
                int v = Math.Clamp(value, 1, 5);
                if (recentSubtitleMaxCount == v) return;
                recentSubtitleMaxCount = v;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The lower bound is the current RecentSubtitleMaxCount, which is 1..5, and the upper
        /// bound is 10, so Math.Clamp always gets min below max. Example: recent 5 with a stored 3
        /// reads 5; recent 2 with a stored 12 reads 10.
        /// </summary>
        public int ExpandedSubtitleCount
        {
            get => Math.Clamp(expandedSubtitleCount, RecentSubtitleMaxCount, 10);
            set
            {
                expandedSubtitleCount = Math.Clamp(value, RecentSubtitleMaxCount, 10);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stored on a 0..255 scale with a floor of 20. The schema-10 block sets 194.
        /// </summary>
        public int RecognitionPanelOpacity
        {
            get => Math.Clamp(recognitionPanelOpacity, 20, 255);
            set
            {
                recognitionPanelOpacity = Math.Clamp(value, 20, 255);
                OnPropertyChanged();
            }
        }

        public bool VbCableListenEnabled
        {
            get => vbCableListenEnabled;
            set
            {
                vbCableListenEnabled = value;
                OnPropertyChanged();
            }
        }

        public string VbCableListenOutputDeviceId
        {
            get => vbCableListenOutputDeviceId;
            set
            {
                vbCableListenOutputDeviceId = value?.Trim() ?? "";
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A blank value reads and writes as PackagedSharedVocabularyModel. Whether the id exists
        /// in the model catalog is checked only by NormalizeAlibabaSelections during Load, not
        /// here.
        /// </summary>
        public string AlibabaTeammateModel
        {
            get => string.IsNullOrWhiteSpace(alibabaTeammateModel) ? PackagedSharedVocabularyModel : alibabaTeammateModel;
            set { alibabaTeammateModel = string.IsNullOrWhiteSpace(value) ? PackagedSharedVocabularyModel : value.Trim(); OnPropertyChanged(); }
        }

        public string AlibabaSelfModel
        {
            get => string.IsNullOrWhiteSpace(alibabaSelfModel) ? PackagedSharedVocabularyModel : alibabaSelfModel;
            set { alibabaSelfModel = string.IsNullOrWhiteSpace(value) ? PackagedSharedVocabularyModel : value.Trim(); OnPropertyChanged(); }
        }

        /// <summary>
        /// Only "auto" and "multiple" are kept; anything else, null included, becomes "single".
        /// During Load, NormalizeAlibabaSelections narrows these further to what the chosen model
        /// supports.
        /// </summary>
        public string AlibabaTeammateLanguageMode
        {
            get => NormalizeLanguageMode(alibabaTeammateLanguageMode);
            set { alibabaTeammateLanguageMode = NormalizeLanguageMode(value); OnPropertyChanged(); }
        }

        public string AlibabaSelfLanguageMode
        {
            get => NormalizeLanguageMode(alibabaSelfLanguageMode);
            set { alibabaSelfLanguageMode = NormalizeLanguageMode(value); OnPropertyChanged(); }
        }

        /// <summary>
        /// Reads "zh" while the field is blank. The SelfRecognition getter copies this value into
        /// the self lane on every read.
        /// </summary>
        public string SelfRecognitionLanguage
        {
            get => string.IsNullOrWhiteSpace(selfRecognitionLanguage) ? "zh" : selfRecognitionLanguage;
            set { selfRecognitionLanguage = NormalizeRecognitionLanguage(value, "zh"); OnPropertyChanged(); }
        }

        /// <summary>
        /// Normalized like a recognition language: trimmed, lowercased and kept only if it is made
        /// of letters and hyphens. The fallback is returned as written, so an invalid entry gives
        /// "zh-CN" while a typed "zh-CN" is stored as "zh-cn".
        /// </summary>
        public string CommercialTeammateTargetLanguage
        {
            get => commercialTeammateTargetLanguage;
            set { commercialTeammateTargetLanguage = NormalizeRecognitionLanguage(value, "zh-CN"); OnPropertyChanged(); }
        }

        public string CommercialSelfTargetLanguage
        {
            get => commercialSelfTargetLanguage;
            set { commercialSelfTargetLanguage = NormalizeRecognitionLanguage(value, "ja"); OnPropertyChanged(); }
        }

        /// <summary>
        /// The setter's fallback is SourceLanguage at that moment; if that is still null,
        /// NormalizeLanguageHints falls back to "ja". Example: ["JA", "ja", "auto"] with
        /// SourceLanguage "ko" becomes ["ja"], and an empty list becomes ["ko"].
        /// </summary>
        public List<string> AlibabaTeammateLanguageHints
        {
            get => alibabaTeammateLanguageHints;
            set { alibabaTeammateLanguageHints = NormalizeLanguageHints(value, SourceLanguage); OnPropertyChanged(); }
        }

        public List<string> AlibabaSelfLanguageHints
        {
            get => alibabaSelfLanguageHints;
            set { alibabaSelfLanguageHints = NormalizeLanguageHints(value, SelfRecognitionLanguage); OnPropertyChanged(); }
        }

        public bool AlibabaSemanticPunctuationEnabled
        {
            get => alibabaSemanticPunctuationEnabled;
            set { alibabaSemanticPunctuationEnabled = value; OnPropertyChanged(); }
        }

        public bool AlibabaMultiThresholdEnabled
        {
            get => alibabaMultiThresholdEnabled;
            set { alibabaMultiThresholdEnabled = value; OnPropertyChanged(); }
        }

        public bool AlibabaInverseTextNormalizationEnabled
        {
            get => alibabaInverseTextNormalizationEnabled;
            set { alibabaInverseTextNormalizationEnabled = value; OnPropertyChanged(); }
        }

        public bool AlibabaWordTimestampsEnabled
        {
            get => alibabaWordTimestampsEnabled;
            set { alibabaWordTimestampsEnabled = value; OnPropertyChanged(); }
        }

        public bool AlibabaSpeakerDiarizationEnabled
        {
            get => alibabaSpeakerDiarizationEnabled;
            set { alibabaSpeakerDiarizationEnabled = value; OnPropertyChanged(); }
        }

        public bool AlibabaEmotionEnabled
        {
            get => alibabaEmotionEnabled;
            set { alibabaEmotionEnabled = value; OnPropertyChanged(); }
        }

        public bool AlibabaDisfluencyRemovalEnabled
        {
            get => alibabaDisfluencyRemovalEnabled;
            set { alibabaDisfluencyRemovalEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Values outside 2..100 become 0 instead of being clamped, so 1 and 101 both read as 0,
        /// while 2 and 100 are kept.
        /// </summary>
        public int AlibabaSpeakerCount
        {
            get => alibabaSpeakerCount is >= 2 and <= 100 ? alibabaSpeakerCount : 0;
            set { alibabaSpeakerCount = value is >= 2 and <= 100 ? value : 0; OnPropertyChanged(); }
        }

        /// <summary>
        /// Clamped to -1..1. The schema-11 block sets 0, and the schema-17 block copies the field
        /// into both lanes as NoiseThreshold.
        /// </summary>
        public double AlibabaVadThreshold
        {
            get => Math.Clamp(alibabaVadThreshold, -1.0, 1.0);
            set { alibabaVadThreshold = Math.Clamp(value, -1.0, 1.0); OnPropertyChanged(); }
        }

        public string AlibabaVocabularyId
        {
            get => alibabaVocabularyId ?? "";
            set { alibabaVocabularyId = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public bool UseSharedAlibabaVocabulary
        {
            get => useSharedAlibabaVocabulary;
            set { useSharedAlibabaVocabulary = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// A blank value reads, and is stored, as a fixed Chinese default sentence; other values
        /// are trimmed.
        /// </summary>
        public string AlibabaContextPrompt
        {
            get => string.IsNullOrWhiteSpace(alibabaContextPrompt) ? "这是多人游戏语音聊天。" : alibabaContextPrompt;
            set { alibabaContextPrompt = string.IsNullOrWhiteSpace(value) ? "这是多人游戏语音聊天。" : value.Trim(); OnPropertyChanged(); }
        }

        /// <summary>
        /// Clamped to 3000..30000 ms. The schema-7 block sets 8000, and the schema-17 block copies
        /// the field into both lanes.
        /// </summary>
        public int MaxSentenceDurationMs
        {
            get => Math.Clamp(maxSentenceDurationMs, 3000, 30000);
            set
            {
                maxSentenceDurationMs = Math.Clamp(value, 3000, 30000);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Derived from the teammate lane's StreamResults rather than from the field:
        /// RealtimePreview when it is true, FinalOnly otherwise. The setter also writes the field,
        /// but reading back always reflects the teammate lane. The self lane is not touched.
        /// </summary>
        public TranslationStreamMode TranslationStreamMode
        {
            get => TeammateTranslation.StreamResults ? TranslationStreamMode.RealtimePreview : TranslationStreamMode.FinalOnly;
            set
            {
                translationStreamMode = value;
                TeammateTranslation.StreamResults = value == TranslationStreamMode.RealtimePreview;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// LimitPrompt trims the value and cuts it to 2000 characters before it is stored on the
        /// teammate lane. The getter returns the lane's BackgroundPrompt; the field keeps a copy
        /// that Load limits again.
        /// </summary>
        public string TeammateTranslationPrompt
        {
            get => TeammateTranslation.BackgroundPrompt;
            set
            {
                teammateTranslationPrompt = LimitPrompt(value);
                TeammateTranslation.BackgroundPrompt = teammateTranslationPrompt;
                OnPropertyChanged();
            }
        }

        public string SelfTranslationPrompt
        {
            get => SelfTranslation.BackgroundPrompt;
            set
            {
                selfTranslationPrompt = LimitPrompt(value);
                SelfTranslation.BackgroundPrompt = selfTranslationPrompt;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Clamped to 0..5 before it reaches the lane, so 9 is stored as 5. The getter reads the
        /// lane's value directly.
        /// </summary>
        public int TeammateTranslationContextCount
        {
            get => TeammateTranslation.ContextCount;
            set
            {
                teammateTranslationContextCount = Math.Clamp(value, 0, 5);
                TeammateTranslation.ContextCount = teammateTranslationContextCount;
                OnPropertyChanged();
            }
        }

        public int SelfTranslationContextCount
        {
            get => SelfTranslation.ContextCount;
            set
            {
                selfTranslationContextCount = Math.Clamp(value, 0, 5);
                SelfTranslation.ContextCount = selfTranslationContextCount;
                OnPropertyChanged();
            }
        }

        public bool RefinementEnabled
        {
            get => refinementEnabled;
            set
            {
                refinementEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool AutomaticLocalFallback
        {
            get => automaticLocalFallback;
            set
            {
                automaticLocalFallback = value;
                OnPropertyChanged();
            }
        }

        public string ApiName
        {
            get => apiName;
            set
            {
                apiName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A blank value becomes "cloud-unconfigured". Load always replaces the stored engine with
        /// "alibaba-streaming", so a value set here lasts only until the next load.
        /// </summary>
        public string RecognitionEngine
        {
            get => string.IsNullOrWhiteSpace(recognitionEngine) ? "cloud-unconfigured" : recognitionEngine;
            set { recognitionEngine = string.IsNullOrWhiteSpace(value) ? "cloud-unconfigured" : value; OnPropertyChanged(); }
        }

        public string InstantRecognitionEngine
        {
            get => string.IsNullOrWhiteSpace(instantRecognitionEngine) ? "nemotron-streaming" : instantRecognitionEngine;
            set { instantRecognitionEngine = string.IsNullOrWhiteSpace(value) ? "nemotron-streaming" : value.Trim(); OnPropertyChanged(); }
        }

        /// <summary>
        /// A blank value gets a different default on each side: an unset field reads as
        /// "reazon-int8", while assigning a blank value stores "none".
        /// </summary>
        public string RefinementRecognitionEngine
        {
            get => string.IsNullOrWhiteSpace(refinementRecognitionEngine) ? "reazon-int8" : refinementRecognitionEngine;
            set { refinementRecognitionEngine = string.IsNullOrWhiteSpace(value) ? "none" : value.Trim(); OnPropertyChanged(); }
        }

        /// <summary>
        /// A blank assignment stores a fixed drive path. The getter has no default, so it returns
        /// whatever the file supplied, or null.
        /// </summary>
        public string ModelRoot
        {
            get => modelRoot;
            set { modelRoot = string.IsNullOrWhiteSpace(value) ? @"D:\Echo" : value.Trim(); OnPropertyChanged(); }
        }

        public string AudioDeviceId
        {
            get => audioDeviceId;
            set { audioDeviceId = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public string MicrophoneDeviceId
        {
            get => microphoneDeviceId;
            set { microphoneDeviceId = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        /// <summary>
        /// Only "strict" and "sensitive" are kept; everything else, null included, becomes
        /// "standard".
        /// </summary>
        public string VadSensitivity
        {
            get => vadSensitivity;
            set { vadSensitivity = value is "strict" or "sensitive" ? value : "standard"; OnPropertyChanged(); }
        }

        public string MicrophonePushToTalkKey
        {
            get => microphonePushToTalkKey;
            set { microphonePushToTalkKey = value?.Trim() ?? ""; OnPropertyChanged(); }
        }

        public bool SelfPushToTalkHoldProtectionEnabled
        {
            get => selfPushToTalkHoldProtectionEnabled;
            set { selfPushToTalkHoldProtectionEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The setter clamps to 100..2000 ms, but the getter returns the field as stored. Load
        /// clamps the field the same way, and the schema-37 block starts it at 300.
        /// </summary>
        public int SelfPushToTalkHoldDelayMs
        {
            get => selfPushToTalkHoldDelayMs;
            set { selfPushToTalkHoldDelayMs = Math.Clamp(value, 100, 2000); OnPropertyChanged(); }
        }

        /// <summary>
        /// A blank value becomes a fixed default glossary id. The ActiveGame setter assigns this
        /// property on every call.
        /// </summary>
        public string ActiveGlossaryProfile
        {
            get => activeGlossaryProfile;
            set
            {
                activeGlossaryProfile = string.IsNullOrWhiteSpace(value) ? "valorant" : value.Trim();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Trims and lowercases the game id, then keeps ActiveGlossaryProfile in step: the id
        /// "other" selects the "common" glossary, and any other id selects the glossary of the same
        /// name. Example: " OTHER " stores "other" and sets the glossary to "common". Both
        /// properties notify.
        /// </summary>
        public string ActiveGame
        {
            get => string.IsNullOrWhiteSpace(activeGame) ? "valorant" : activeGame;
            set
            {
                activeGame = string.IsNullOrWhiteSpace(value) ? "valorant" : value.Trim().ToLowerInvariant();
                ActiveGlossaryProfile = activeGame == "other" ? "common" : activeGame;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A blank value reads and writes as "casual". Other values are lowercased but are not
        /// checked against any list here.
        /// </summary>
        public string CommercialTranslationStyleId
        {
            get => string.IsNullOrWhiteSpace(commercialTranslationStyleId) ? "casual" : commercialTranslationStyleId;
            set { commercialTranslationStyleId = string.IsNullOrWhiteSpace(value) ? "casual" : value.Trim().ToLowerInvariant(); OnPropertyChanged(); }
        }

        public string CommercialPronunciationMode
        {
            get => string.IsNullOrWhiteSpace(commercialPronunciationMode) ? "none" : commercialPronunciationMode;
            set { commercialPronunciationMode = string.IsNullOrWhiteSpace(value) ? "none" : value.Trim().ToLowerInvariant(); OnPropertyChanged(); }
        }

        public bool ShowTeammatePronunciation
        {
            get => showTeammatePronunciation;
            set { showTeammatePronunciation = value; OnPropertyChanged(); }
        }

        public bool ShowSelfPronunciation
        {
            get => showSelfPronunciation;
            set { showSelfPronunciation = value; OnPropertyChanged(); }
        }

        public bool ShowOriginal
        {
            get => showOriginal;
            set { showOriginal = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Has no field of its own. It converts to and from OverlayWindow.BackgroundOpacity on a
        /// 0..255 scale after clamping the percent to 20..100. Example: 50 stores Math.Round(127.5)
        /// = 128, using banker's rounding to the even neighbour, and reads back as Math.Round(50.2)
        /// = 50. A value of 10 is raised to 20 and stores 51.
        /// </summary>
        public int SubtitleBackgroundOpacityPercent
        {
            get => (int)Math.Round(OverlayWindow.BackgroundOpacity / 255.0 * 100.0);
            set
            {
                int clamped = Math.Clamp(value, 20, 100);
                OverlayWindow.BackgroundOpacity = (int)Math.Round(clamped / 100.0 * 255.0);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Always reads "show", and any assignment stores "show". The schema-8 and schema-15 blocks
        /// still write the field directly.
        /// </summary>
        public string ChineseTeammateHandling
        {
            get => "show";
            set { chineseTeammateHandling = "show"; OnPropertyChanged(); }
        }

        /// <summary>
        /// The colour setters go through NormalizeHex: a missing '#' is added, exactly six hex
        /// digits are required and the result is upper-cased. So "ff00aa" stores "#FF00AA", while
        /// "#FFF" gives the default. The getters fill in the default only for a blank field.
        /// ApplyMissingNewUiAppearance resets several of these on every load.
        /// </summary>
        public string TeammateTextColorHex
        {
            get => string.IsNullOrWhiteSpace(teammateTextColorHex) ? "#FFFFFF" : teammateTextColorHex;
            set { teammateTextColorHex = NormalizeHex(value, "#FFFFFF"); OnPropertyChanged(); }
        }

        public string ChatTextColorHex
        {
            get => string.IsNullOrWhiteSpace(chatTextColorHex) ? "#FFFFFF" : chatTextColorHex;
            set { chatTextColorHex = NormalizeHex(value, "#FFFFFF"); OnPropertyChanged(); }
        }

        public string RecognitionAccentColorHex
        {
            get => string.IsNullOrWhiteSpace(recognitionAccentColorHex) ? "#008476" : recognitionAccentColorHex;
            set { recognitionAccentColorHex = NormalizeHex(value, "#008476"); OnPropertyChanged(); }
        }

        public string SelfTextColorHex
        {
            get => string.IsNullOrWhiteSpace(selfTextColorHex) ? "#FFFFFF" : selfTextColorHex;
            set { selfTextColorHex = NormalizeHex(value, "#FFFFFF"); OnPropertyChanged(); }
        }

        public string TeammateHistoryAccentColorHex
        {
            get => string.IsNullOrWhiteSpace(teammateHistoryAccentColorHex) ? "#FFFFFF" : teammateHistoryAccentColorHex;
            set { teammateHistoryAccentColorHex = NormalizeHex(value, "#FFFFFF"); OnPropertyChanged(); }
        }

        public string SelfHistoryAccentColorHex
        {
            get => string.IsNullOrWhiteSpace(selfHistoryAccentColorHex) ? "#FFFFFF" : selfHistoryAccentColorHex;
            set { selfHistoryAccentColorHex = NormalizeHex(value, "#FFFFFF"); OnPropertyChanged(); }
        }

        public string SubtitleBackgroundColorHex
        {
            get => string.IsNullOrWhiteSpace(subtitleBackgroundColorHex) ? "#22272C" : subtitleBackgroundColorHex;
            set { subtitleBackgroundColorHex = NormalizeHex(value, "#22272C"); OnPropertyChanged(); }
        }

        /// <summary>
        /// A blank value reads and writes as the "history" folder under the app's data path; other
        /// values are trimmed.
        /// </summary>
        public string HistoryDirectory
        {
            get => string.IsNullOrWhiteSpace(historyDirectory) ? EchoAppData.PathFor("history") : historyDirectory;
            set { historyDirectory = string.IsNullOrWhiteSpace(value) ? EchoAppData.PathFor("history") : value.Trim(); OnPropertyChanged(); }
        }

        /// <summary>
        /// Normalized with "ja" as the fallback. The getter returns the field as stored, which is
        /// null until a file or migration supplies one. During Load, NormalizeAlibabaSelections
        /// also forces the value into the teammate model's supported languages.
        /// </summary>
        public string SourceLanguage
        {
            get => sourceLanguage;
            set { sourceLanguage = NormalizeRecognitionLanguage(value, "ja"); OnPropertyChanged(); }
        }

        public string TargetLanguage
        {
            get => targetLanguage;
            set
            {
                targetLanguage = value;
                OnPropertyChanged();
            }
        }

        // Deprecated legacy prompt. Preserve it while older-schema migrations read it,
        // but do not write it into new setting.json files.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Prompt
        {
            get => null;
            // Null from the file becomes "". The migration blocks call Trim and Contains on this
            // field, so it must never be null when they run.
            set => prompt = value ?? "";
        }

        public string IgnoredUpdateVersion
        {
            get => ignoredUpdateVersion;
            set
            {
                ignoredUpdateVersion = value;
                OnPropertyChanged();
            }
        }

        public MainWindowState MainWindow
        {
            get => mainWindowState;
            set
            {
                mainWindowState = value;
                OnPropertyChanged();
            }
        }

        public OverlayWindowState OverlayWindow
        {
            get => overlayWindowState;
            set
            {
                overlayWindowState = value;
                OnPropertyChanged();
            }
        }

        public OverlayWindowState SelfOverlayWindow
        {
            get => selfOverlayWindowState;
            // Unlike MainWindow and OverlayWindow, this setter replaces null with a new state, and
            // Load also creates one when it is missing.
            set { selfOverlayWindowState = value ?? new OverlayWindowState(); OnPropertyChanged(); }
        }

        public Dictionary<string, string> WindowBounds
        {
            get => windowBounds;
            set
            {
                windowBounds = value;
                OnPropertyChanged();
            }
        }

        [JsonIgnore]
        public Dictionary<string, List<TranslateAPIConfig>> Configs
        {
            get => configs;
            set
            {
                configs = value;
                OnPropertyChanged();
            }
        }

        public Dictionary<string, int> ConfigIndices
        {
            get => configIndices;
            set
            {
                configIndices = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns a new, unsaved TranslateAPIConfig when either dictionary lacks the key, so
        /// unknown APIs give an object, not null. Otherwise it indexes the list at the stored
        /// position, which must lie within the list, or the list indexer throws
        /// ArgumentOutOfRangeException. Load gives every known API a one-element list and index 0.
        /// </summary>
        public TranslateAPIConfig? this[string key]
        {
            get
            {
                if (!configs.ContainsKey(key) || !configIndices.ContainsKey(key))
                    return new TranslateAPIConfig();

                return configs[key][configIndices[key]];
            }
        }

        /// <summary>
        /// Loads the per-user file after creating its folder. Exceptions other than JsonException,
        /// such as a file that cannot be read, propagate to the caller.
        /// </summary>
        public static Setting Load()
        {
            string localPath = DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

            // Looks in the current working directory. A setting.json found there is copied only
            // when no per-user file exists yet.
            string workingDirectory = Directory.GetCurrentDirectory();
            string workingDirectoryFile = Path.Combine(workingDirectory, FILENAME);
            if (!File.Exists(localPath) && File.Exists(workingDirectoryFile))
                File.Copy(workingDirectoryFile, localPath);

            try
            {
                return Load(localPath);
            }
            catch (JsonException)
            {
                // A file that fails to parse is moved to "<path>.bak", overwriting any earlier
                // backup, so the user's text is kept. The second Load then finds no file and
                // returns the packaged defaults.
                var backupPath = localPath + ".bak";
                File.Move(localPath, backupPath, overwrite: true);
                return Load(localPath);
            }
        }

        /// <summary>
        /// Reads, migrates and normalizes the file at jsonPath, or builds packaged defaults when
        /// the file does not exist. The migration blocks write backing fields, so they run no
        /// setter rules and raise no notifications. Setters do still run while the serializer fills
        /// the object. This method itself never calls Save.
        /// </summary>
        public static Setting Load(string jsonPath)
        {
            Setting? setting;
            if (File.Exists(jsonPath))
            {
                // The text is parsed into a JsonDocument first, to ask which keys exist: the
                // schema version, the engine, colours and overlay fields. After deserialization a
                // missing key and a default value look the same. The document stays alive to the
                // end of this branch because ApplyMissingNewUiAppearance reads it.
                using var existingDocument = JsonDocument.Parse(File.ReadAllText(jsonPath));
                bool originalSchemaVersionMissing = !existingDocument.RootElement.TryGetProperty("SettingsSchemaVersion", out _);
                // The file is opened a second time for the serializer. The sharing flags let other
                // processes write or delete the file while this read is in progress.
                using var stream = new FileStream(jsonPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new ConfigDictConverter() }
                };
                // A file whose content is the JSON literal null deserializes to null. It is
                // replaced by an empty Setting so the blocks below have an object to work on.
                setting = JsonSerializer.Deserialize<Setting>(stream, options) ?? new Setting();
                // A file without a SettingsSchemaVersion key counts as the oldest kind. Its engine
                // becomes "tencent-streaming" when RecognitionEngine is absent, is not a string,
                // or names a cloud engine; otherwise it becomes "cloud-unconfigured". The file
                // then jumps straight to schema 5, so the block below runs only for files carrying
                // a version under 5.
                if (originalSchemaVersionMissing)
                {
                    setting.recognitionEngine = !existingDocument.RootElement.TryGetProperty("RecognitionEngine", out var legacyEngine) ||
                                                legacyEngine.ValueKind != JsonValueKind.String ||
                                                IsCloudRecognition(legacyEngine.GetString() ?? "")
                        ? "tencent-streaming"
                        : "cloud-unconfigured";
                    setting.sourceLanguage = "ja";
                    setting.refinementEnabled = false;
                    setting.settingsSchemaVersion = 5;
                }

                // From here on, each block runs only when the stored version is below its number
                // and ends by stamping that number. A file at version N therefore runs every
                // higher block once, in ascending order. Later blocks read what earlier ones
                // wrote; for example, schema 17 builds lanes from fields set at schema 11.
                if (setting.settingsSchemaVersion < 5)
                {
                    setting.sentenceSilenceMs = 400;
                    setting.translationStreamMode = TranslationStreamMode.RealtimePreview;
                    setting.selfSpeechEnabled = false;
                    setting.selfOverlayWindowState ??= new OverlayWindowState();
                    setting.settingsSchemaVersion = 5;
                }

                // v0.9.7 also carried the removed standard subtitle toggle.
                if (setting.settingsSchemaVersion < 6)
                {
                    // v0.9.7 called this "display subtitle"; keep it decoupled
                    // from the remaining recognition toggle.
                    setting.translationEnabled = true;
                    setting.teammateOverlayVisible = true;
                    setting.selfOverlayVisible = true;
                    setting.settingsSchemaVersion = 6;
                }

                if (setting.settingsSchemaVersion < 7)
                {
                    setting.maxSentenceDurationMs = 8000;
                    setting.settingsSchemaVersion = 7;
                }

                // Derives the game from the old glossary profile: a blank profile or the default
                // game id keeps the default game, and any other profile becomes "other". The block
                // also forces a cloud engine id, clears a local translation API, and swaps an old
                // English-language prompt for LegacyDefaultTranslationPrompt so schema 16 treats
                // it as a default.
                if (setting.settingsSchemaVersion < 8)
                {
                    setting.showUnifiedOverlay = true;
                    setting.activeGame = string.IsNullOrWhiteSpace(setting.activeGlossaryProfile)
                        ? "valorant"
                        : setting.activeGlossaryProfile == "valorant" ? "valorant" : "other";
                    setting.chineseTeammateHandling = "hide";
                    setting.teammateHistoryExpandHeight = 520;
                    setting.teammateOverlayVisible = true;
                    setting.selfOverlayVisible = true;

                    if (!IsCloudRecognition(setting.recognitionEngine))
                        setting.recognitionEngine = "cloud-unconfigured";

                    // v0.9.0 translation config is key/model based. Local-only
                    // translation engines are intentionally not available here.
                    if (IsLocalTranslation(setting.apiName))
                        setting.apiName = "";

                    if (setting.prompt.Contains("professional simultaneous interpreter", StringComparison.OrdinalIgnoreCase))
                        setting.prompt = LegacyDefaultTranslationPrompt;

                    setting.settingsSchemaVersion = 8;
                }

                if (setting.settingsSchemaVersion < 9)
                {
                    setting.teammateCurrentHoldMs = 5000;
                    // A width of 720 lies above the 200..600 range. The SubtitleWidth getter reads
                    // it as 600 until the schema-18 block clamps the field itself.
                    setting.subtitleWidth = 720;
                    if (!IsCloudRecognition(setting.recognitionEngine))
                        setting.recognitionEngine = "cloud-unconfigured";
                    if (IsLocalTranslation(setting.apiName))
                        setting.apiName = "";
                    setting.settingsSchemaVersion = 9;
                }
                if (setting.settingsSchemaVersion < 10)
                {
                    setting.recognitionPanelOpacity = 194;
                    setting.vbCableListenEnabled = false;
                    setting.vbCableListenOutputDeviceId = "";
                    setting.settingsSchemaVersion = 10;
                }
                if (setting.settingsSchemaVersion < 11)
                {
                    // Seeds the per-lane model and language settings. The teammate hint list
                    // starts with the normalized source language, so a stored "JA" gives ["ja"];
                    // the self list starts with "zh".
                    setting.alibabaTeammateModel = PackagedSharedVocabularyModel;
                    setting.alibabaSelfModel = PackagedSharedVocabularyModel;
                    setting.alibabaTeammateLanguageMode = "single";
                    setting.alibabaSelfLanguageMode = "single";
                    setting.selfRecognitionLanguage = "zh";
                    setting.alibabaTeammateLanguageHints = [NormalizeRecognitionLanguage(setting.sourceLanguage, "ja")];
                    setting.alibabaSelfLanguageHints = ["zh"];
                    setting.alibabaSemanticPunctuationEnabled = false;
                    setting.alibabaMultiThresholdEnabled = true;
                    setting.alibabaInverseTextNormalizationEnabled = true;
                    setting.alibabaEmotionEnabled = true;
                    setting.alibabaVadThreshold = 0;
                    setting.settingsSchemaVersion = 11;
                }
                // Schemas 12, 31 and 35 change no data; their blocks only advance the version
                // number.
                if (setting.settingsSchemaVersion < 12)
                {
                    setting.settingsSchemaVersion = 12;
                }
                if (setting.settingsSchemaVersion < 13)
                {
                    setting.alibabaDisfluencyRemovalEnabled = false;
                    setting.alibabaSpeakerCount = 0;
                    setting.alibabaVocabularyId = "";
                    setting.settingsSchemaVersion = 13;
                }

                // v0.9.24 dual-lane UI, color and hold controls.
                if (setting.settingsSchemaVersion < 14)
                {
                    setting.teammateHistoryCollapsedHeight = 118;
                    setting.selfHistoryCollapsedHeight = 64;
                    setting.recognitionAccentColorHex = "#27D7D0";
                    setting.overlayWindowState ??= new OverlayWindowState();
                    // The new self-lane font sizes start as copies of the shared sizes, so both
                    // lanes look the same right after the upgrade.
                    setting.overlayWindowState.SelfOriginalFontSize = setting.overlayWindowState.OriginalFontSize;
                    setting.overlayWindowState.SelfTranslatedFontSize = setting.overlayWindowState.TranslatedFontSize;

                    // Previous non-Aqua defaults are older seed colors; only
                    // rewrite those exact legacy seeds.
                    if (string.Equals(setting.teammateTextColorHex, "#73D2FF", StringComparison.OrdinalIgnoreCase))
                        setting.teammateTextColorHex = "#FFFFFF";

                    if (string.Equals(setting.selfTextColorHex, "#9BE4AE", StringComparison.OrdinalIgnoreCase))
                        setting.selfTextColorHex = "#FFFFFF";

                    setting.settingsSchemaVersion = 14;
                }

                if (setting.settingsSchemaVersion < 15)
                {
                    setting.chineseTeammateHandling = "show";
                    setting.settingsSchemaVersion = 15;
                }

                // v0.9.28: split translation prompts/context and move Alibaba
                // translation from experimental MT to the generation model.
                if (setting.settingsSchemaVersion < 16)
                {
                    // A custom single prompt is copied into both lane prompts, cut to 2000
                    // characters. A blank prompt, or one equal to LegacyDefaultTranslationPrompt
                    // in an ordinal comparison after trimming, gives each lane its own default
                    // instead.
                    string oldPrompt = setting.prompt.Trim();
                    if (!string.IsNullOrWhiteSpace(oldPrompt) &&
                        !string.Equals(oldPrompt, LegacyDefaultTranslationPrompt, StringComparison.Ordinal))
                    {
                        setting.teammateTranslationPrompt = LimitPrompt(oldPrompt);
                        setting.selfTranslationPrompt = LimitPrompt(oldPrompt);
                    }
                    else
                    {
                        setting.teammateTranslationPrompt = DefaultTeammateTranslationPrompt;
                        setting.selfTranslationPrompt = DefaultSelfTranslationPrompt;
                    }

                    setting.teammateTranslationContextCount = 3;
                    setting.selfTranslationContextCount = 3;
                    if (string.Equals(setting.apiName, "AlibabaCloudMT", StringComparison.Ordinal))
                        setting.apiName = "AlibabaBailian";
                    // Prompt is deprecated and must not survive into schema 16.
                    setting.prompt = "";
                    setting.settingsSchemaVersion = 16;
                }

                if (setting.settingsSchemaVersion < 17)
                {
                    // Forces the cloud engine and translation API, then builds both recognition
                    // lanes from the flat fields. The teammate lane follows the home-page language
                    // unless its mode was "auto"; the self lane uses a fixed language unless its
                    // mode was "auto". Semantic punctuation selects "semantic" segmentation,
                    // otherwise "silence". Both lanes get sample rate 0 and the heartbeat.
                    setting.recognitionEngine = "alibaba-streaming";
                    setting.apiName = "AlibabaBailian";
                    setting.teammateRecognition = new RecognitionLaneSettings
                    {
                        ModelId = setting.alibabaTeammateModel,
                        StreamResults = true,
                        SampleRate = 0,
                        LanguageMode = setting.alibabaTeammateLanguageMode == "auto" ? "auto" : "follow-homepage",
                        LanguageCode = setting.sourceLanguage,
                        ContextPrompt = setting.alibabaContextPrompt,
                        SegmentationMode = setting.alibabaSemanticPunctuationEnabled ? "semantic" : "silence",
                        SentenceSilenceMs = setting.sentenceSilenceMs,
                        LongSentenceProtection = setting.alibabaMultiThresholdEnabled,
                        MaxSentenceDurationMs = setting.maxSentenceDurationMs,
                        NoiseThreshold = setting.alibabaVadThreshold,
                        Heartbeat = true
                    };
                    setting.selfRecognition = new RecognitionLaneSettings
                    {
                        ModelId = setting.alibabaSelfModel,
                        StreamResults = true,
                        SampleRate = 0,
                        LanguageMode = setting.alibabaSelfLanguageMode == "auto" ? "auto" : "fixed",
                        LanguageCode = setting.selfRecognitionLanguage,
                        ContextPrompt = setting.alibabaContextPrompt,
                        SegmentationMode = setting.alibabaSemanticPunctuationEnabled ? "semantic" : "silence",
                        SentenceSilenceMs = setting.sentenceSilenceMs,
                        LongSentenceProtection = setting.alibabaMultiThresholdEnabled,
                        MaxSentenceDurationMs = setting.maxSentenceDurationMs,
                        NoiseThreshold = setting.alibabaVadThreshold,
                        Heartbeat = true
                    };
                    // The translation lanes take the prompts and context counts set at schema 16.
                    // The old global stream mode is applied to both lanes alike.
                    setting.teammateTranslation = TranslationLaneSettings.CreateTeammate();
                    setting.teammateTranslation.BackgroundPrompt = setting.teammateTranslationPrompt;
                    setting.teammateTranslation.ContextCount = setting.teammateTranslationContextCount;
                    setting.teammateTranslation.StreamResults = setting.translationStreamMode == TranslationStreamMode.RealtimePreview;
                    setting.selfTranslation = TranslationLaneSettings.CreateSelf();
                    setting.selfTranslation.BackgroundPrompt = setting.selfTranslationPrompt;
                    setting.selfTranslation.ContextCount = setting.selfTranslationContextCount;
                    setting.selfTranslation.StreamResults = setting.translationStreamMode == TranslationStreamMode.RealtimePreview;
                    setting.settingsSchemaVersion = 17;
                }

                // v0.9.34 narrows legacy height sliders to the values kept in
                // the new UI.
                if (setting.settingsSchemaVersion < 18)
                {
                    setting.subtitleWidth = Math.Clamp(setting.subtitleWidth, 200, 600);
                    setting.teammateHistoryCollapsedHeight = Math.Clamp(setting.teammateHistoryCollapsedHeight, 0, 360);
                    setting.selfHistoryCollapsedHeight = Math.Clamp(setting.selfHistoryCollapsedHeight, 0, 220);
                    // The teammate hold is capped at 10000 ms here. The schema-23 block later
                    // clamps it again with the wider 60000 ms limit, leaving values already under
                    // 10000 unchanged.
                    setting.teammateCurrentHoldMs = Math.Clamp(setting.teammateCurrentHoldMs, 0, 10000);

                    // Do not import a stale self-lane hold value.
                    setting.selfCurrentHoldMs = 10000;
                    // The history accent colours start from the current text colours. A missing or
                    // invalid text colour falls back to a fixed default for each lane.
                    setting.teammateHistoryAccentColorHex = NormalizeHex(setting.teammateTextColorHex, "#FFC857");
                    setting.selfHistoryAccentColorHex = NormalizeHex(setting.selfTextColorHex, "#42BDF5");
                    setting.settingsSchemaVersion = 18;
                }

                // The new roster rail is 100-1,200 px, replacing the old
                // shared 200-2,400 px limit. The old total is split between
                // the two lanes.
                if (setting.settingsSchemaVersion < 19)
                {
                    // Example: a stored 1001 splits into 501 for the teammate lane (ceiling) and
                    // 500 for the self lane (floor). A stored 3000 is first capped at 2400 and
                    // gives 1200 each. A stored 150 is raised to 200 and gives 100 each.
                    int total = Math.Clamp(setting.teammateHistoryExpandHeight, 200, 2400);
                    setting.teammateHistoryExpandHeight = Math.Clamp((int)Math.Ceiling(total / 2.0), 100, 1200);
                    setting.selfHistoryExpandHeight = Math.Clamp((int)Math.Floor(total / 2.0), 100, 1200);
                    setting.settingsSchemaVersion = 19;
                }

                // v0.9.48 side-effect free TTS defaults.
                if (setting.settingsSchemaVersion < 20)
                {
                    setting.ttsEnabled = false;
                    // Model and voice ids set here start with "qwen3-tts-" for the model, so the
                    // schema-36 block moves them to DefaultTtsModelId in the same Load.
                    setting.ttsModelId = "qwen3-tts-flash";
                    setting.ttsVoiceId = "Cherry";
                    setting.ttsOutputDeviceId = "";
                    setting.ttsVolume = 1.0;
                    setting.ttsAutoPreview = true;
                    setting.ttsSendHotkey = "";
                    setting.ttsGamePushToTalkKey = "";
                    setting.ttsAutomaticGamePttEnabled = false;
                    setting.ttsPttLeadMs = 80;
                    setting.ttsPttTailMs = 150;
                    setting.settingsSchemaVersion = 20;
                }
                if (setting.settingsSchemaVersion < 21)
                {
                    // "F4" fills only a blank send hotkey. Load applies the same default again
                    // after all blocks have run.
                    if (string.IsNullOrWhiteSpace(setting.ttsSendHotkey)) setting.ttsSendHotkey = "F4";
                    setting.ttsAutoSendToTeammates = false;
                    setting.recognitionNameNormalizationEnabled = true;
                    setting.settingsSchemaVersion = 21;
                }
                if (setting.settingsSchemaVersion < 22)
                {
                    // The compact overlay is now the only live presentation.
                    setting.overlayMiniModeEnabled = true;
                    // Both collapsed history heights are set to 0, the lower end of their ranges.
                    setting.teammateHistoryCollapsedHeight = 0;
                    setting.selfHistoryCollapsedHeight = 0;
                    setting.settingsSchemaVersion = 22;
                }
                if (setting.settingsSchemaVersion < 23)
                {
                    // Older files used a 60-second range as a UI cap rather
                    // than an invariant. Preserve user values up to the newly
                    // documented maximum while preventing corrupted negatives
                    // or arbitrary huge timers from reaching the renderer.
                    setting.teammateCurrentHoldMs = Math.Clamp(setting.teammateCurrentHoldMs, 0, 60000);
                    setting.selfCurrentHoldMs = Math.Clamp(setting.selfCurrentHoldMs, 0, 60000);
                    setting.ttsReplayHotkey = "";
                    setting.settingsSchemaVersion = 23;
                }

                if (setting.settingsSchemaVersion < 24)
                {
                    // Builds the prompt profiles from the translation lanes' background and
                    // terminology prompts. It dereferences both lane objects, which come from the
                    // file or from the schema-17 block, and turns interim previews off.
                    setting.teammatePromptProfile = TranslationPromptCatalog.CreateTeammate();
                    setting.teammatePromptProfile.BasePrompt = setting.teammateTranslation.BackgroundPrompt;
                    setting.teammatePromptProfile.TerminologyRule = setting.teammateTranslation.TerminologyPrompt;
                    setting.selfPromptProfile = TranslationPromptCatalog.CreateSelf();
                    setting.selfPromptProfile.BasePrompt = setting.selfTranslation.BackgroundPrompt;
                    setting.selfPromptProfile.TerminologyRule = setting.selfTranslation.TerminologyPrompt;
                    setting.teammateTranslation.PreviewInterimTranslations = false;
                    setting.selfTranslation.PreviewInterimTranslations = false;
                    setting.settingsSchemaVersion = 24;
                }
                if (setting.settingsSchemaVersion < 25)
                {
                    // Each profile is migrated together with its own lane. The flag selects the
                    // self defaults for the second call.
                    MigratePromptProfileToSchema25(setting.teammatePromptProfile, setting.teammateTranslation, false);
                    MigratePromptProfileToSchema25(setting.selfPromptProfile, setting.selfTranslation, true);
                    setting.settingsSchemaVersion = 25;
                }
                if (setting.settingsSchemaVersion < 26)
                {
                    // Interim previews and streamed final responses are turned off for both lanes,
                    // whatever the file held.
                    setting.teammateTranslation.PreviewInterimTranslations = false;
                    setting.selfTranslation.PreviewInterimTranslations = false;
                    setting.teammateTranslation.StreamFinalResponse = false;
                    setting.selfTranslation.StreamFinalResponse = false;
                    setting.settingsSchemaVersion = 26;
                }

                // Move correction behavior into the active recognition lanes.
                // Do not silently enable a new capability for custom schema-26
                // files; mirror the old global switch exactly.
                if (setting.settingsSchemaVersion < 27)
                {
                    setting.teammateRecognition.MisrecognitionCorrectionEnabled = setting.recognitionNameNormalizationEnabled;
                    setting.teammateRecognition.PreferredNameNormalizationEnabled = setting.recognitionNameNormalizationEnabled;
                    setting.selfRecognition.MisrecognitionCorrectionEnabled = setting.recognitionNameNormalizationEnabled;
                    setting.selfRecognition.PreferredNameNormalizationEnabled = setting.recognitionNameNormalizationEnabled;
                    setting.settingsSchemaVersion = 27;
                }

                // Neither automatic game push-to-talk nor auto-send to teammates
                // may activate because an older file contained a saved hotkey;
                // both risk acknowledgements must be given again.
                if (setting.settingsSchemaVersion < 28)
                {
                    setting.ttsAutomaticGamePttEnabled = false;
                    setting.ttsAutoSendToTeammates = false;
                    setting.ttsAutomaticGamePttRiskAcknowledged = false;
                    setting.ttsAutoSendRiskAcknowledged = false;
                    setting.settingsSchemaVersion = 28;
                }

                if (setting.settingsSchemaVersion < 29)
                {
                    // Schemas 29 and 30 both create the state if it is missing and normalize it;
                    // Load normalizes it once more at the end.
                    setting.voiceMeeterEnvironment ??= new VoiceMeeterEnvironmentState();
                    setting.voiceMeeterEnvironment.Normalize();
                    setting.settingsSchemaVersion = 29;
                }

                if (setting.settingsSchemaVersion < 30)
                {
                    setting.voiceMeeterEnvironment ??= new VoiceMeeterEnvironmentState();
                    setting.voiceMeeterEnvironment.Normalize();
                    setting.settingsSchemaVersion = 30;
                }
                if (setting.settingsSchemaVersion < 31)
                {
                    setting.settingsSchemaVersion = 31;
                }
                if (setting.settingsSchemaVersion < 32)
                {
                    // The voice counts as user-selected exactly when the file holds a non-blank
                    // voice id.
                    setting.ttsVoiceUserSelected = !string.IsNullOrWhiteSpace(setting.ttsVoiceId);
                    setting.settingsSchemaVersion = 32;
                }
                if (setting.settingsSchemaVersion < 33)
                {
                    setting.showTeammatePronunciation = true;
                    setting.showSelfPronunciation = true;
                    setting.showOriginal = true;
                    setting.settingsSchemaVersion = 33;
                }
                if (setting.settingsSchemaVersion < 34)
                {
                    // Sets 3 recent and 4 expanded lines, which satisfies the
                    // ExpandedSubtitleCount rule that expanded is never below recent.
                    setting.recentSubtitleMaxCount = 3;
                    setting.expandedSubtitleCount = 4;
                    setting.settingsSchemaVersion = 34;
                }
                if (setting.settingsSchemaVersion < 35)
                {
                    setting.settingsSchemaVersion = 35;
                }

                if (setting.settingsSchemaVersion < 36)
                {
                    // A model id starting with "qwen3-tts-", case ignored, is replaced by
                    // DefaultTtsModelId with DefaultTtsVoiceId, and the user-selected mark is
                    // cleared. The matching profile keys are copied into an array before removal,
                    // because removing entries while enumerating the dictionary itself would
                    // throw. TryAdd then seeds the default profile without overwriting one already
                    // present.
                    string retiredModelPrefix = "qwen3-tts-";
                    if (setting.ttsModelId.StartsWith(retiredModelPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        setting.ttsModelId = DefaultTtsModelId;
                        setting.ttsVoiceId = DefaultTtsVoiceId;
                        setting.ttsVoiceUserSelected = false;
                    }
                    setting.ttsModelProfiles ??= new Dictionary<string, TtsModelRuntimeProfile>(StringComparer.OrdinalIgnoreCase);
                    // Old QwenTtsRealtime ranges must not survive under the
                    // retired model name. Keep new-model work/development
                    // settings while removing every retired Qwen3 profile.
                    foreach (string retiredProfile in setting.ttsModelProfiles.Keys.Where(model => model.StartsWith(retiredModelPrefix, StringComparison.OrdinalIgnoreCase)).ToArray())
                        setting.ttsModelProfiles.Remove(retiredProfile);
                    setting.ttsModelProfiles.TryAdd(DefaultTtsModelId, TtsModelRuntimeProfile.DevelopmentDefault);
                    setting.settingsSchemaVersion = 36;
                }
                if (setting.settingsSchemaVersion < 37)
                {
                    // Hold protection starts off, with a 300 ms delay.
                    setting.selfPushToTalkHoldProtectionEnabled = false;
                    setting.selfPushToTalkHoldDelayMs = 300;
                    setting.settingsSchemaVersion = 37;
                }
                // Runs for every file whatever its version, so colours and overlay fields are
                // checked against the raw JSON on each load.
                setting.ApplyMissingNewUiAppearance(existingDocument.RootElement);
                // Covers versions that have no block of their own, currently 38. A file carrying a
                // higher number is left as it is.
                if (setting.settingsSchemaVersion < CurrentSchemaVersion)
                    setting.settingsSchemaVersion = CurrentSchemaVersion;
            }
            else
            {
                setting = CreatePackagedTesterDefaults();
            }

            // Everything from here runs both for loaded files and for the packaged defaults.
            setting.selfOverlayWindowState ??= new OverlayWindowState();
            // Example on a 1920x1080 primary screen: left is (1920 - 650) / 2 = 635 and top is
            // 1080 * 2 / 3 - 135 = 585, giving "635, 585, 650, 135". The invariant culture keeps
            // the decimal separator a period.
            if (!setting.windowBounds.ContainsKey("SelfOverlayWindow"))
            {
                var width = SystemParameters.PrimaryScreenWidth; var height = SystemParameters.PrimaryScreenHeight;
                setting.windowBounds["SelfOverlayWindow"] = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}",
                    (width - 650) / 2, height * 2 / 3 - 135, 650, 135);
            }
            // On a 1080-pixel-high screen the top is (1080 - 480) / 2 = 300. The width is
            // subtitleWidth clamped to 200..600.
            if (!setting.windowBounds.ContainsKey("UnifiedOverlayWindow"))
            {
                var height = SystemParameters.PrimaryScreenHeight;
                setting.windowBounds["UnifiedOverlayWindow"] = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}",
                    28, (height - 480) / 2, Math.Clamp(setting.subtitleWidth, 200, 600), 480);
            }
            if (!IsCloudRecognition(setting.recognitionEngine))
                setting.recognitionEngine = "cloud-unconfigured";
            // Every path that reaches this point has a schema of at least 17, so the engine and
            // translation API are always pinned to these values here, whatever the file held.
            if (setting.settingsSchemaVersion >= 17)
            {
                setting.recognitionEngine = "alibaba-streaming";
                setting.apiName = "AlibabaBailian";
            }
            if (IsLocalTranslation(setting.apiName))
                setting.apiName = "";
            if (string.Equals(setting.apiName, "AlibabaCloudMT", StringComparison.Ordinal))
                setting.apiName = "AlibabaBailian";
            // Prompts and context counts are limited again because the file can hold values that
            // never went through the setters.
            setting.teammateTranslationPrompt = Setting.LimitPrompt(setting.teammateTranslationPrompt);
            setting.selfTranslationPrompt = Setting.LimitPrompt(setting.selfTranslationPrompt);
            setting.teammateTranslationContextCount = Math.Clamp(setting.teammateTranslationContextCount, 0, 5);
            setting.selfTranslationContextCount = Math.Clamp(setting.selfTranslationContextCount, 0, 5);
            setting.prompt = "";
            // Lanes missing from the file are created before Normalize runs; the flag passed to
            // Normalize marks the self lane.
            setting.teammateRecognition ??= new RecognitionLaneSettings();
            setting.selfRecognition ??= RecognitionLaneSettings.CreateSelf();
            setting.teammateTranslation ??= TranslationLaneSettings.CreateTeammate();
            setting.selfTranslation ??= TranslationLaneSettings.CreateSelf();
            setting.teammateRecognition.Normalize(false);
            setting.selfRecognition.Normalize(true);
            setting.teammateTranslation.Normalize();
            setting.selfTranslation.Normalize();
            setting.teammatePromptProfile = TranslationPromptCatalog.NormalizeOrDefault(setting.teammatePromptProfile, false);
            setting.selfPromptProfile = TranslationPromptCatalog.NormalizeOrDefault(setting.selfPromptProfile, true);
            // A blank model or voice gets the package defaults, and other values are trimmed.
            setting.ttsModelId = string.IsNullOrWhiteSpace(setting.ttsModelId) ? DefaultTtsModelId : setting.ttsModelId.Trim();
            setting.ttsVoiceId = string.IsNullOrWhiteSpace(setting.ttsVoiceId) ? DefaultTtsVoiceId : setting.ttsVoiceId.Trim();
            setting.ttsOutputDeviceId = setting.ttsOutputDeviceId?.Trim() ?? "";
            setting.ttsVirtualInputDeviceId = setting.ttsVirtualInputDeviceId?.Trim() ?? "";
            setting.voiceMeeterEnvironment ??= new VoiceMeeterEnvironmentState();
            setting.voiceMeeterEnvironment.Normalize();
            setting.alibabaVocabularyId = setting.alibabaVocabularyId?.Trim() ?? "";
            setting.ttsVolume = Math.Clamp(setting.ttsVolume, 0.0, 1.0);
            // Example: send "v" with push-to-talk "V" clears the send hotkey to "". A blank send
            // hotkey first becomes "F4" and is cleared only if the push-to-talk key is also F4.
            setting.ttsSendHotkey = string.IsNullOrWhiteSpace(setting.ttsSendHotkey) ? "F4" : setting.ttsSendHotkey.Trim();
            setting.ttsGamePushToTalkKey = setting.ttsGamePushToTalkKey?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(setting.ttsSendHotkey) &&
                string.Equals(setting.ttsSendHotkey, setting.ttsGamePushToTalkKey, StringComparison.OrdinalIgnoreCase))
                setting.ttsSendHotkey = "";
            setting.ttsPttLeadMs = Math.Clamp(setting.ttsPttLeadMs, 0, 1000);
            setting.ttsPttTailMs = Math.Clamp(setting.ttsPttTailMs, 0, 1000);
            setting.selfPushToTalkHoldDelayMs = Math.Clamp(setting.selfPushToTalkHoldDelayMs, 100, 2000);
            // The languages are normalized first so they can serve as fallbacks for the hint
            // lists. NormalizeAlibabaSelections then checks both languages and lists against the
            // chosen models, and may replace them.
            setting.sourceLanguage = NormalizeRecognitionLanguage(setting.sourceLanguage, "ja");
            setting.selfRecognitionLanguage = NormalizeRecognitionLanguage(setting.selfRecognitionLanguage, "zh");
            setting.commercialTeammateTargetLanguage = NormalizeRecognitionLanguage(setting.commercialTeammateTargetLanguage, "zh-CN");
            setting.commercialSelfTargetLanguage = NormalizeRecognitionLanguage(setting.commercialSelfTargetLanguage, "ja");
            setting.alibabaTeammateLanguageHints = NormalizeLanguageHints(setting.alibabaTeammateLanguageHints, setting.sourceLanguage);
            setting.alibabaSelfLanguageHints = NormalizeLanguageHints(setting.alibabaSelfLanguageHints, setting.selfRecognitionLanguage);
            NormalizeAlibabaSelections(setting);

            // Each name in TranslateAPI.TRANSLATE_FUNCTIONS that has no list gets one holding a
            // new instance of the config type that ConfigDictConverter.ConfigType returns.
            // Existing lists are kept as they are.
            foreach (var apiName in TranslateAPI.TRANSLATE_FUNCTIONS.Keys)
            {
                if (!setting.Configs.ContainsKey(apiName))
                {
                    setting.Configs[apiName] = new List<TranslateAPIConfig>
                    {
                        (TranslateAPIConfig)Activator.CreateInstance(ConfigDictConverter.ConfigType(apiName))!
                    };
                }
            }

            // The index defaults to 0, which points at the first entry of the list created above.
            foreach (var apiName in TranslateAPI.TRANSLATE_FUNCTIONS.Keys)
            {
                if (!setting.ConfigIndices.ContainsKey(apiName))
                    setting.ConfigIndices[apiName] = 0;
            }

            return setting;
        }

        /// <summary>
        /// Resets appearance fields from the raw JSON instead of trusting the deserialized values.
        /// Each colour keeps the file's text only when that key holds a string matching '#' plus
        /// six hex digits; otherwise it gets its default. Example: a file value "ff00aa" is stored
        /// by the setter as "#FF00AA" while the file is read, but fails the check here, so it
        /// becomes "#FFFFFF". RecognitionAccentColorHex is not among the checked colours.
        /// </summary>
        private void ApplyMissingNewUiAppearance(JsonElement json)
        {
            bool HasColor(JsonElement value, string key) =>
                value.TryGetProperty(key, out var property) &&
                property.ValueKind == JsonValueKind.String &&
                System.Text.RegularExpressions.Regex.IsMatch(property.GetString() ?? "", "^#[0-9a-fA-F]{6}$");

            teammateTextColorHex = HasColor(json, nameof(TeammateTextColorHex)) ? json.GetProperty(nameof(TeammateTextColorHex)).GetString()! : "#FFFFFF";
            selfTextColorHex = HasColor(json, nameof(SelfTextColorHex)) ? json.GetProperty(nameof(SelfTextColorHex)).GetString()! : "#FFFFFF";
            chatTextColorHex = HasColor(json, nameof(ChatTextColorHex)) ? json.GetProperty(nameof(ChatTextColorHex)).GetString()! : "#FFFFFF";
            teammateHistoryAccentColorHex = HasColor(json, nameof(TeammateHistoryAccentColorHex)) ? json.GetProperty(nameof(TeammateHistoryAccentColorHex)).GetString()! : "#FFFFFF";
            selfHistoryAccentColorHex = HasColor(json, nameof(SelfHistoryAccentColorHex)) ? json.GetProperty(nameof(SelfHistoryAccentColorHex)).GetString()! : "#FFFFFF";
            subtitleBackgroundColorHex = HasColor(json, nameof(SubtitleBackgroundColorHex)) ? json.GetProperty(nameof(SubtitleBackgroundColorHex)).GetString()! : "#000000";
            // The width gets its default only when the key is absent; a present value is kept and
            // clamped by the getter.
            if (!json.TryGetProperty(nameof(SubtitleWidth), out _)) subtitleWidth = SubtitleAppearanceDefaults.Width;

            // A missing or non-object OverlayWindow replaces the whole overlay state with the
            // defaults. An existing object only has the four fields below filled where their keys
            // are absent, so the user's other values stay.
            if (!json.TryGetProperty(nameof(OverlayWindow), out var overlay) || overlay.ValueKind != JsonValueKind.Object)
            {
                overlayWindowState = SubtitleAppearanceDefaults.CreateOverlay();
                return;
            }
            // Existing schema-14 files may already have partial Overlay values.
            // Complete the newly visible fields without resetting user choices.
            if (!overlay.TryGetProperty(nameof(OverlayWindowState.OriginalFontSize), out _)) overlayWindowState.OriginalFontSize = SubtitleAppearanceDefaults.OriginalFontSize;
            if (!overlay.TryGetProperty(nameof(OverlayWindowState.TranslatedFontSize), out _)) overlayWindowState.TranslatedFontSize = SubtitleAppearanceDefaults.TranslatedFontSize;
            if (!overlay.TryGetProperty(nameof(OverlayWindowState.PronunciationFontSize), out _)) overlayWindowState.PronunciationFontSize = SubtitleAppearanceDefaults.PronunciationFontSize;
            if (!overlay.TryGetProperty(nameof(OverlayWindowState.BackgroundOpacity), out _)) overlayWindowState.BackgroundOpacity = SubtitleAppearanceDefaults.BackgroundOpacity;
        }

        /// <summary>
        /// Builds first-run settings by assigning backing fields in an object initializer, which
        /// code inside the class may do. No setter rule, notification or deferred save runs for
        /// these values.
        /// </summary>
        private static Setting CreatePackagedTesterDefaults()
        {
            static string Bounds(double left, double top, double width, double height) =>
                string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", left, top, width, height);
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            // The main window is 1472 by 926, or the screen size if smaller, centred on screen: on
            // 1920x1080 it sits at 224, 77. The unified overlay is 434 by 164 at left 40,
            // vertically centred, for example top 458 on a 1080-pixel screen. On screens narrower
            // than 474 it moves left and shrinks.
            double mainWidth = Math.Min(1472, screenWidth);
            double mainHeight = Math.Min(926, screenHeight);
            var setting = new Setting
            {
                // Stamped current, so the file these defaults are saved to is not migrated again
                // as an unversioned one on the next start.
                settingsSchemaVersion = CurrentSchemaVersion,
                teammateRecognition = new RecognitionLaneSettings
                {
                    ModelId = PackagedSharedVocabularyModel,
                    StreamResults = true,
                    SampleRate = 0,
                    LanguageMode = "follow-homepage",
                    LanguageCode = "ja",
                    ContextPrompt = DefaultTeammateRecognitionPrompt,
                    SegmentationMode = "semantic",
                    SentenceSilenceMs = 700,
                    LongSentenceProtection = true,
                    MaxSentenceDurationMs = 19000,
                    NoiseThreshold = 0,
                    Heartbeat = true
                },
                selfRecognition = RecognitionLaneSettings.CreateSelf(),
                teammateTranslation = TranslationLaneSettings.CreateTeammate(),
                selfTranslation = TranslationLaneSettings.CreateSelf(),
                selfTranslationAutoCopy = true,
                ttsEnabled = true,
                ttsAutoPreview = true,
                ttsSendHotkey = "F2",
                ttsReplayHotkey = "F1",
                ttsRoomSendHotkey = "F5",
                ttsGamePushToTalkKey = "V",
                ttsRoomPushToTalkKey = "U",
                showSelfPushToTalkShortcutHint = true,
                showTtsReplayShortcutHint = false,
                showTtsSendShortcutHint = true,
                showTtsRoomSendShortcutHint = true,
                showOverlayExpandShortcutHint = true,
                showOverlayLockShortcutHint = true,
                ttsAutoSendToTeammates = false,
                recognitionNameNormalizationEnabled = true,
                showUnifiedOverlay = true,
                overlayMiniModeEnabled = true,
                showOriginal = true,
                showTeammatePronunciation = false,
                showSelfPronunciation = true,
                teammateHistoryExpandHeight = SubtitleAppearanceDefaults.HistoryHeight,
                selfHistoryExpandHeight = 260,
                teammateHistoryCollapsedHeight = 0,
                selfHistoryCollapsedHeight = 0,
                subtitleWidth = SubtitleAppearanceDefaults.Width,
                subtitleSpacingPercent = SubtitleAppearanceDefaults.SpacingPercent,
                recentSubtitleMaxCount = SubtitleAppearanceDefaults.RecentCount,
                expandedSubtitleCount = 4,
                overlayAnchorScreenY = SystemParameters.PrimaryScreenHeight / 2.0,
                recognitionPanelOpacity = SubtitleAppearanceDefaults.RecognitionOpacity,
                teammateCurrentHoldMs = SubtitleAppearanceDefaults.HoldMilliseconds,
                selfCurrentHoldMs = SubtitleAppearanceDefaults.HoldMilliseconds,
                activeGame = "valorant",
                commercialTranslationStyleId = "polite",
                commercialPronunciationMode = "kana",
                teammateTextColorHex = "#FFFFFF",
                recognitionAccentColorHex = "#27D7D0",
                selfTextColorHex = "#FFFFFF",
                teammateHistoryAccentColorHex = "#FFFFFF",
                selfHistoryAccentColorHex = "#FFFFFF",
                subtitleBackgroundColorHex = "#000000",
                alibabaVocabularyId = PackagedSharedVocabularyId,
                useSharedAlibabaVocabulary = true,
                mainWindowState = new MainWindowState(),
                overlayWindowState = SubtitleAppearanceDefaults.CreateOverlay(),
                selfOverlayWindowState = OverlayWindowState.CreatePackagedDefault(14, 17, 14, 17, 62, 9),
                windowBounds = new Dictionary<string, string>
                {
                    ["MainWindow"] = Bounds(Math.Max(0, (screenWidth - mainWidth) / 2), Math.Max(0, (screenHeight - mainHeight) / 2), mainWidth, mainHeight),
                    ["OverlayWindow"] = "40.5,256.5,650,471",
                    ["SelfOverlayWindow"] = "684.5,586,650,240",
                    ["UnifiedOverlayWindow"] = Bounds(Math.Min(40, Math.Max(0, screenWidth - 434)), Math.Max(0, (screenHeight - 164) / 2), Math.Min(434, screenWidth), 164)
                }
            };
            // The self lanes come from their factories and are then adjusted: self recognition
            // gets semantic segmentation with no streamed results and no heartbeat, and self
            // translation does not stream results.
            setting.selfRecognition.StreamResults = false;
            setting.selfRecognition.SegmentationMode = "semantic";
            setting.selfRecognition.Heartbeat = false;
            // Global system prompts are not part of new prompt-profile UX.
            setting.teammateTranslation.BackgroundPrompt = "";
            setting.selfTranslation.BackgroundPrompt = "";
            setting.selfTranslation.StreamResults = false;
            return setting;
        }

        /// <summary>
        /// Writes to DefaultPath after making sure its folder exists.
        /// </summary>
        public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!); Save(DefaultPath); }
        /// <summary>
        /// Raised with true after a successful save to DefaultPath, and with false when a deferred
        /// save throws. A failing direct Save(path) throws to its caller instead and raises
        /// nothing. It may be raised on the timer's thread.
        /// </summary>
        public static event Action<bool>? AutoSaveCompleted;

        /// <summary>
        /// Writes by swapping in a whole file. It serializes into a temporary file beside the
        /// target, named with the process id and a GUID, and flushes that file to disk. It then
        /// replaces the target, or moves the temporary file into place when no target exists. After
        /// five seconds without the mutex it throws IOException. The finally block deletes any
        /// leftover temporary file and releases the mutex only if it was acquired.
        /// </summary>
        public void Save(string jsonPath)
        {
            if (externalReadOnlyHost) return;
            var normalized = Path.GetFullPath(jsonPath);
            Directory.CreateDirectory(Path.GetDirectoryName(normalized)!);
            var temporaryPath = normalized + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            bool mutexHeld = false;
            try
            {
                try
                {
                    mutexHeld = SettingsFileMutex.WaitOne(TimeSpan.FromSeconds(5));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still passes ownership to this thread, so it is treated
                    // as held and released in finally.
                    mutexHeld = true;
                }
                if (!mutexHeld) throw new IOException("设置文件正被另一个程序占用，请稍后重试。");
                using var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new ConfigDictConverter() }
                };
                JsonSerializer.Serialize(stream, this, options);
                // Flushing through to disk before the swap means the replaced file's bytes are
                // stored before the target starts to point at them.
                stream.Flush(flushToDisk: true);
                stream.Close();
                // File.Replace is given no backup path, so the previous file is discarded once the
                // swap succeeds.
                if (File.Exists(normalized)) ReplaceFileWithRetry(temporaryPath, normalized);
                else File.Move(temporaryPath, normalized);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                {
                    try { File.Delete(temporaryPath); }
                    catch (IOException ex) { DiagnosticLog.Warning("settings", "清理设置临时文件失败，将在以后重试：" + ex.Message); }
                }
                if (mutexHeld) SettingsFileMutex.ReleaseMutex();
            }
            // Full paths are compared with case ignored, so only saves to the default file raise
            // the event.
            if (string.Equals(normalized, Path.GetFullPath(DefaultPath), StringComparison.OrdinalIgnoreCase)) AutoSaveCompleted?.Invoke(true);
        }

        /// <summary>
        /// Raises PropertyChanged first, then schedules a save of Translator.Setting, falling back
        /// to this object when no settings are loaded yet. A change on any Setting instance
        /// therefore saves the loaded settings when they exist.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            if (externalReadOnlyHost) return;
            // Merge a rapid burst of edits into one deferred save.
            ScheduleDeferredSave(Translator.Setting ?? this);
        }

        public static bool IsReadOnlyExternalHost => externalReadOnlyHost;

        /// <summary>
        /// For the objects held inside the settings (API configs, overlay state): their changes
        /// schedule the deferred save of the loaded settings, unless the host is read-only or no
        /// settings are loaded yet.
        /// </summary>
        internal static void ScheduleCurrentSave()
        {
            if (externalReadOnlyHost || Translator.Setting is not { } setting) return;
            ScheduleDeferredSave(setting);
        }
        /// <summary>
        /// A one-way switch; no member here turns it off.
        /// </summary>
        public static void UseReadOnlyExternalHost() => externalReadOnlyHost = true;

        /// <summary>
        /// Records which settings to save and restarts a one-shot 300 ms timer, created on first
        /// use. Each call pushes the deadline back, so edits at 0, 100 and 250 ms lead to one save
        /// near 550 ms. The setting passed in last is the one saved.
        /// </summary>
        private static void ScheduleDeferredSave(Setting setting)
        {
            lock (DeferredSaveSync)
            {
                deferredSaveSetting = setting;
                deferredSaveTimer ??= new Timer(_ => FlushPendingSave());
                deferredSaveTimer.Change(300, Timeout.Infinite);
            }
        }
        private static Timer? deferredSaveTimer;
        private static Setting? deferredSaveSetting;
        /// <summary>
        /// Runs on a thread-pool thread when the timer fires, and can also be called directly to
        /// write a pending change at once. Under the lock it takes and clears the pending setting
        /// and stops the timer; it saves outside the lock, so new edits need not wait for the disk.
        /// It returns at once when nothing is pending.
        /// </summary>
        public static void FlushPendingSave()
        {
            Setting? setting;
            lock (DeferredSaveSync)
            {
                setting = deferredSaveSetting;
                deferredSaveSetting = null;
                deferredSaveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            if (setting == null) return;
            try { setting.Save(); }
            catch (Exception ex)
            {
                // A failed save is logged and reported through AutoSaveCompleted(false), so the
                // exception does not escape the timer callback.
                DiagnosticLog.Error("settings", "异步合并保存设置失败；程序继续运行。", ex);
                AutoSaveCompleted?.Invoke(false);
            }
        }

        /// <summary>
        /// Retries File.Replace after IOException or UnauthorizedAccessException, for up to five
        /// attempts. It sleeps 20 shifted left by attempt minus one between them: 20, 40, 80 and
        /// then 160 ms. A fifth failure, or any other exception type, propagates to Save.
        /// </summary>
        private static void ReplaceFileWithRetry(string temporaryPath, string destinationPath)
        {
            for (int attempt = 1; ; attempt++)
            {
                try { File.Replace(temporaryPath, destinationPath, null, ignoreMetadataErrors: true); return; }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 5)
                {
                    System.Threading.Thread.Sleep(20 << (attempt - 1));
                }
            }
        }

        public static bool IsConfigExist() => File.Exists(DefaultPath);
        /// <summary>
        /// Exactly two engine ids count as cloud engines, and the comparison is case-sensitive.
        /// </summary>
        private static bool IsCloudRecognition(string value) => value is "tencent-streaming" or "alibaba-streaming";
        private static bool IsLocalTranslation(string value) => value is "Ollama" or "Hy-MT2" or "Qwen3-1.7B";
        /// <summary>
        /// Null becomes "", surrounding whitespace is dropped, and the result is cut to its first
        /// 2000 UTF-16 characters. A 2500-character prompt keeps characters 0 through 1999.
        /// </summary>
        internal static string LimitPrompt(string value)
        {
            string normalized = value?.Trim() ?? "";
            return normalized.Length > 2000 ? normalized[..2000] : normalized;
        }
        /// <summary>
        /// Clears the lane's background prompt when it only repeats the profile's base prompt or
        /// the lane's old default; a lane prompt the user wrote that differs from both is kept. A
        /// base prompt still equal to the old default is replaced with the current default. The
        /// method then fills language defaults and normalizes the profile for the lane.
        /// </summary>
        private static void MigratePromptProfileToSchema25(TranslationPromptProfile profile, TranslationLaneSettings lane, bool self)
        {
            string oldBase = LimitPrompt(profile.BasePrompt);
            string oldLane = LimitPrompt(lane.BackgroundPrompt);
            string legacyDefault = self ? LegacyV0928SelfTranslationPrompt : LegacyV0928TeammateTranslationPrompt;
            if (SamePrompt(oldLane, oldBase) || SamePrompt(oldLane, legacyDefault)) lane.BackgroundPrompt = "";
            if (SamePrompt(oldBase, legacyDefault)) profile.BasePrompt = self ? DefaultSelfTranslationPrompt : DefaultTeammateTranslationPrompt;
            TranslationPromptCatalog.EnsureLanguageDefaults(profile);
            profile.Normalize(self);
        }
        /// <summary>
        /// A blank left side never matches, so an empty lane prompt is not taken as equal to an
        /// empty base prompt. Both sides are limited by LimitPrompt before an ordinal comparison.
        /// </summary>
        private static bool SamePrompt(string left, string right) =>
            !string.IsNullOrWhiteSpace(left) && string.Equals(LimitPrompt(left), LimitPrompt(right), StringComparison.Ordinal);

        /// <summary>
        /// Applies the same rule as TryNormalizeHex but returns fallback instead of false. For
        /// example, "12345G" fails the hex-digit check.
        /// </summary>
        private static string NormalizeHex(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            value = value.Trim();
            if (!value.StartsWith('#')) value = "#" + value;
            if (value.Length != 7 || value.Skip(1).Any(character => !Uri.IsHexDigit(character))) return fallback;
            return value.ToUpperInvariant();
        }

        /// <summary>
        /// Accepts the value only if, after trimming and lowercasing, it is made of letters and
        /// hyphens: " ZH-CN " gives "zh-cn", while "en_US" or "x1" give the fallback. char.IsLetter
        /// also accepts non-ASCII letters, and "auto" passes like any other word.
        /// </summary>
        internal static string NormalizeRecognitionLanguage(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            string normalized = value.Trim().ToLowerInvariant();
            return normalized.All(character => char.IsLetter(character) || character == '-') ? normalized : fallback;
        }

        /// <summary>
        /// Each hint is normalized with "" as its fallback, so invalid entries drop out with the
        /// empty ones and "auto". Duplicates go and at most 8 are kept. An empty result takes the
        /// fallback, itself normalized with "ja", unless the fallback is "auto", which leaves the
        /// list empty. A null list behaves like an empty one.
        /// </summary>
        private static List<string> NormalizeLanguageHints(IEnumerable<string>? values, string fallback)
        {
            var hints = values?.Select(value => NormalizeRecognitionLanguage(value, ""))
                .Where(value => !string.IsNullOrWhiteSpace(value) && value != "auto")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8).ToList() ?? [];
            if (hints.Count == 0 && fallback != "auto") hints.Add(NormalizeRecognitionLanguage(fallback, "ja"));
            return hints;
        }

        private static string NormalizeLanguageMode(string value) =>
            value is "auto" or "multiple" ? value : "single";

        /// <summary>
        /// Brings the flat model and language fields in line with the model catalog, working on
        /// fields, so nothing notifies. Unknown models fall back to PackagedSharedVocabularyModel,
        /// and for the "Fun-ASR" family "fil" becomes "tl". Language modes drop to what each model
        /// supports, and languages outside a model's list are replaced. Hint lists are mapped,
        /// filtered to supported languages, deduplicated and capped at 8, and the lane language is
        /// added when nothing remains.
        /// </summary>
        private static void NormalizeAlibabaSelections(Setting setting)
        {
            if (!AlibabaAsrModelCatalog.ForTeammate().Any(model => model.Id.Equals(setting.alibabaTeammateModel, StringComparison.OrdinalIgnoreCase)))
                setting.alibabaTeammateModel = PackagedSharedVocabularyModel;
            if (!AlibabaAsrModelCatalog.ForSelf().Any(model => model.Id.Equals(setting.alibabaSelfModel, StringComparison.OrdinalIgnoreCase)))
                setting.alibabaSelfModel = PackagedSharedVocabularyModel;

            var teammate = AlibabaAsrModelCatalog.Get(setting.alibabaTeammateModel);
            var self = AlibabaAsrModelCatalog.Get(setting.alibabaSelfModel);
            if (teammate.Family == "Fun-ASR" && setting.sourceLanguage == "fil") setting.sourceLanguage = "tl";
            if (self.Family == "Fun-ASR" && setting.selfRecognitionLanguage == "fil") setting.selfRecognitionLanguage = "tl";
            if (!teammate.SupportsAutomaticLanguage && setting.alibabaTeammateLanguageMode == "auto") setting.alibabaTeammateLanguageMode = "single";
            // The self lane keeps "multiple" only with a "Paraformer" model that uses recorded
            // async transport. Otherwise it becomes "auto" when the model supports automatic
            // language, else "single". The next line then turns an unsupported "auto" into
            // "single". The teammate lane's "multiple" is not narrowed here.
            bool recordedParaformerSelfSupportsMultipleHints =
                self.Transport == AlibabaAsrTransport.RecordedAsync && self.Family == "Paraformer";
            if (setting.alibabaSelfLanguageMode == "multiple" && !recordedParaformerSelfSupportsMultipleHints)
                setting.alibabaSelfLanguageMode = self.SupportsAutomaticLanguage ? "auto" : "single";
            if (!self.SupportsAutomaticLanguage && setting.alibabaSelfLanguageMode == "auto") setting.alibabaSelfLanguageMode = "single";
            // An unsupported source language becomes "ja" when the model lists it; otherwise it
            // becomes the model's first supported language. The self lane does the same with "zh".
            if (!teammate.SupportedLanguages.Contains(setting.sourceLanguage))
                setting.sourceLanguage = teammate.SupportedLanguages.Contains("ja") ? "ja" : teammate.SupportedLanguages.First();
            if (!self.SupportedLanguages.Contains(setting.selfRecognitionLanguage))
                setting.selfRecognitionLanguage = self.SupportedLanguages.Contains("zh") ? "zh" : self.SupportedLanguages.First();
            setting.alibabaTeammateLanguageHints = setting.alibabaTeammateLanguageHints
                .Select(value => teammate.Family == "Fun-ASR" && value == "fil" ? "tl" : value)
                .Where(teammate.SupportedLanguages.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
            // If every hint was filtered out, the lane's own language, already checked above,
            // becomes the single hint.
            if (setting.alibabaTeammateLanguageHints.Count == 0) setting.alibabaTeammateLanguageHints.Add(setting.sourceLanguage);
            setting.alibabaSelfLanguageHints = setting.alibabaSelfLanguageHints
                .Select(value => self.Family == "Fun-ASR" && value == "fil" ? "tl" : value)
                .Where(self.SupportedLanguages.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
            if (setting.alibabaSelfLanguageHints.Count == 0) setting.alibabaSelfLanguageHints.Add(setting.selfRecognitionLanguage);
        }

        /// <summary>
        /// Reports failure instead of substituting a fallback. "abc123" gives true with "#ABC123";
        /// "#12345" or null give false, leaving normalized as "".
        /// </summary>
        public static bool TryNormalizeHex(string? value, out string normalized)
        {
            normalized = "";
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();
            if (!value.StartsWith('#')) value = "#" + value;
            if (value.Length != 7 || !value.Skip(1).All(Uri.IsHexDigit)) return false;
            normalized = value.ToUpperInvariant();
            return true;
        }
    }
}
