using LiveCaptionsTranslator.apis;
using LiveCaptionsTranslator.models;

namespace GameVoiceCN.Tests;

/// <summary>
/// Setting.Load of files the test writes. Every setter run while a file is deserialized schedules
/// a save through Translator.Setting, whose static start loads the whole app; the read-only host
/// switch is the code's own way to load settings without it (it also turns saving off for the
/// process). Load's body names WPF's SystemParameters, so the test build places WPF's assemblies
/// beside the tests for the JIT; the files here hold both overlay bounds, so no WPF code runs.
/// </summary>
public sealed class SettingsTests
{
    private const string Bounds = """
        "WindowBounds": { "SelfOverlayWindow": "1,2,3,4", "UnifiedOverlayWindow": "5,6,7,8" }
        """;

    public SettingsTests() => Setting.UseReadOnlyExternalHost();

    [Fact]
    public void LoadGivesTheFilesValuesWithNormalizedLanes()
    {
        var setting = Load($$"""
            {
              "SettingsSchemaVersion": {{Setting.CurrentSchemaVersion}},
              "SourceLanguage": "KO",
              "SubtitleWidth": 500,
              "TtsGamePushToTalkKey": "v",
              "TtsSendHotkey": "V",
              "TeammateRecognition": { "LanguageMode": "sometimes", "LanguageCode": " KO ", "SentenceSilenceMs": 50 },
              "SelfTranslation": { "TargetLanguage": "ja", "ContextCount": 9, "TimeoutSeconds": 0 },
              {{Bounds}}
            }
            """);

        Assert.Equal("ko", setting.SourceLanguage);
        Assert.Equal(500, setting.SubtitleWidth);
        Assert.Equal("1,2,3,4", setting.WindowBounds["SelfOverlayWindow"]);
        // The send hotkey may not be the game's push-to-talk key.
        Assert.Equal("", setting.TtsSendHotkey);
        Assert.Equal(RecognitionLaneSettings.FollowHomepage, setting.TeammateRecognition.LanguageMode);
        Assert.Equal("ko", setting.TeammateRecognition.LanguageCode);
        Assert.Equal(200, setting.TeammateRecognition.SentenceSilenceMs);
        Assert.Equal("zh", setting.SelfRecognition.LanguageCode);
        // The player's own language chosen on the home page is the one the self lane recognises.
        setting.SelfRecognitionLanguage = "EN";
        Assert.Equal("en", setting.SelfRecognition.ResolveLanguage(setting.SourceLanguage));
        Assert.Equal("ja", setting.SelfTranslation.ResolveTargetLanguage("en"));
        Assert.Equal(5, setting.SelfTranslation.ContextCount);
        Assert.Equal(1, setting.SelfTranslation.TimeoutSeconds);
        Assert.Equal("zh-CN", setting.TeammateTranslation.TargetLanguage);
        // Every translation API gets a config of its own class and a selected index.
        Assert.Equal(TranslateAPI.TRANSLATE_FUNCTIONS.Keys.Order(), setting.ConfigIndices.Keys.Order());
        Assert.IsType<OpenRouterConfig>(setting.Configs["OpenRouter"][0]);
    }

    [Fact]
    public void AnOlderFileIsMigratedIntoTheLanes()
    {
        var setting = Load($$"""
            {
              "SettingsSchemaVersion": 16,
              "RecognitionEngine": "tencent-streaming",
              "SourceLanguage": "ko",
              "AlibabaTeammateLanguageMode": "auto",
              "AlibabaSemanticPunctuationEnabled": true,
              "SentenceSilenceMs": 900,
              {{Bounds}}
            }
            """);

        Assert.Equal(Setting.CurrentSchemaVersion, setting.SettingsSchemaVersion);
        Assert.Equal("alibaba-streaming", setting.RecognitionEngine);
        Assert.Equal(RecognitionLaneSettings.Automatic, setting.TeammateRecognition.LanguageMode);
        Assert.Equal("ko", setting.TeammateRecognition.LanguageCode);
        Assert.Equal("semantic", setting.TeammateRecognition.SegmentationMode);
        Assert.Equal(900, setting.TeammateRecognition.SentenceSilenceMs);
        Assert.Equal(RecognitionLaneSettings.Fixed, setting.SelfRecognition.LanguageMode);
    }

    /// <summary>
    /// A settings file that is not JSON is moved aside to ".bak", and packaged defaults are built in
    /// its place. The defaults read the screen size through WPF, whose native start fails off
    /// Windows, so here only the set-aside is checked.
    /// </summary>
    [Fact]
    public void AFileThatIsNotJsonIsSetAside()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Setting.DefaultPath)!);
        File.WriteAllText(Setting.DefaultPath, "{ not json");

        try { Setting.Load(); }
        catch (TypeInitializationException) when (!OperatingSystem.IsWindows()) { }

        Assert.Equal("{ not json", File.ReadAllText(Setting.DefaultPath + ".bak"));
        Assert.False(File.Exists(Setting.DefaultPath));
    }

    private static Setting Load(string json)
    {
        var path = Path.Combine(TestHost.Root, $"setting-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return Setting.Load(path);
    }
}
