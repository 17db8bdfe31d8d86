/*
 * Edits a translation prompt profile and its lane settings for either the user's own speech or
 * teammates' speech, and runs a preview or a live test translation. Configure swaps in the
 * profile, lane and direction, then RefreshEditor copies the normalized profile into the controls
 * while the loading flag holds back every change handler. Edit handlers write all boxes back into
 * the profile, normalize it and save the global setting. Tone and pronunciation changes also
 * refresh the editor, because they change which prompt is shown. Preview and live test build the
 * same request from the test sentence, and only the live test streams it through a provider.
 */
using System.Windows;
using System.Windows.Controls;
using LiveCaptionsTranslator.glossary;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;

namespace LiveCaptionsTranslator.controls;

public partial class TranslationPromptEditorControl : UserControl
{
    /// <summary>
    /// Set in the constructor and cleared only at the end of RefreshEditor, so events raised during
    /// InitializeComponent or while controls are being filled write nothing back, and before
    /// Configure runs the placeholder profile is never saved.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Picks the direction: it shows the tone and pronunciation options, chooses the self defaults
    /// on reset, uses a zh-CN test source and selects SelfToRoomLanguage.
    /// </summary>
    private bool self;
    /// <summary>
    /// This and lane hold the constructor's teammate defaults until Configure replaces them, so
    /// handlers never see null.
    /// </summary>
    private TranslationPromptProfile profile;
    private TranslationLaneSettings lane;

    public static bool IsDevelopmentEditorAvailable => false;

    public TranslationPromptEditorControl()
    {
        loading = true;
        profile = TranslationPromptCatalog.CreateTeammate();
        lane = TranslationLaneSettings.CreateTeammate();
        // Runs after loading is set, so slider and combo box events raised while XAML defaults are
        // applied return early.
        InitializeComponent();
        Visibility = IsDevelopmentEditorAvailable ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Configure(
        TranslationPromptProfile promptProfile,
        TranslationLaneSettings laneSettings,
        bool isSelf)
    {
        profile = promptProfile;
        lane = laneSettings;
        self = isSelf;
        RefreshEditor();
    }

    private void RefreshEditor()
    {
        loading = true;
        try
        {
            // Normalize runs before any field is read, so the boxes show the normalized profile.
            profile.Normalize(self);
            var game = CurrentGame();
            var targetLanguage = CurrentTargetLanguage();
            BasePromptBox.Text = profile.BasePrompt;
            GamePromptLabel.Text = $"当前游戏规则 · {game}";
            // A game with no entry shows an empty box; typing into it creates the entry through
            // SetGamePrompt.
            GamePromptBox.Text = profile.GamePrompts.GetValueOrDefault(game, "");
            LanguagePromptLabel.Text = $"目标语言提示词 · {LanguageDisplay(targetLanguage)}";
            LanguagePromptBox.Text = profile.LanguagePrompts.GetValueOrDefault(targetLanguage, "");
            TerminologyRuleBox.Text = profile.TerminologyRule;
            ContextRuleBox.Text = profile.ContextRule;
            OutputRuleBox.Text = profile.OutputRule;
            // Setting the slider raises ValueChanged, which returns early because loading is true.
            ContextCountSlider.Value = lane.ContextCount;
            ContextCountText.Text = $"最近 {lane.ContextCount} 句";

            SelfOptionsPanel.Visibility = self ? Visibility.Visible : Visibility.Collapsed;
            if (self)
            {
                // Changing the selection here raises SelectionChanged, and the loading flag stops
                // it from saving and calling RefreshEditor again.
                SelectTag(ToneBox, profile.Tone.ToString());
                SelectTag(PronunciationBox, profile.Pronunciation.ToString());
                TonePromptLabel.Text = $"{targetLanguage} · {ToneDisplay(profile.Tone)}规则";
                TonePromptBox.Text = TonePrompt(targetLanguage, profile.Tone);
                // The pronunciation prompt is shown only for targets starting with "ja" in any
                // case, such as "ja" or "JA-jp", and only when a pronunciation mode is chosen.
                var showPronunciation = targetLanguage.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
                    && profile.Pronunciation != PronunciationMode.None;
                PronunciationPromptPanel.Visibility = showPronunciation ? Visibility.Visible : Visibility.Collapsed;
                PronunciationPromptBox.Text = profile.PronunciationPrompts.GetValueOrDefault(profile.Pronunciation, "");
            }

            // The sample is written only into an empty box, so a test sentence the user typed
            // survives later refreshes.
            if (string.IsNullOrWhiteSpace(TestSourceBox.Text))
            {
                TestSourceBox.Text = self
                    ? "A点有两个人，先别进。"
                    : (Translator.Setting?.SourceLanguage == "en"
                        ? "Two at A, don't push yet."
                        : "Aに二人いる、まだ入らないで。");
            }
        }
        finally
        {
            // Cleared in finally so that an exception while filling controls does not leave every
            // handler disabled.
            loading = false;
        }
    }

    private void PromptBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (loading)
            return;
        // Any single box change writes every box back, so the profile always matches all of the
        // editor at once.
        var game = CurrentGame();
        profile.BasePrompt = BasePromptBox.Text;
        TranslationPromptProfileEditor.SetGamePrompt(profile, game, GamePromptBox.Text);
        TranslationPromptProfileEditor.SetLanguagePrompt(profile, CurrentTargetLanguage(), LanguagePromptBox.Text);
        profile.TerminologyRule = TerminologyRuleBox.Text;
        profile.ContextRule = ContextRuleBox.Text;
        profile.OutputRule = OutputRuleBox.Text;
        if (self)
        {
            var targetLanguage = CurrentTargetLanguage();
            TranslationPromptProfileEditor.SetTonePrompt(profile, targetLanguage, profile.Tone, TonePromptBox.Text);
            // With mode None there is no pronunciation entry to edit, so none is written.
            if (profile.Pronunciation != PronunciationMode.None)
                profile.PronunciationPrompts[profile.Pronunciation] = PronunciationPromptBox.Text;
        }
        Save();
    }

    private void ContextCountSlider_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (loading)
            return;
        // The slider value is a double; Math.Round uses banker's rounding, so 3.6 becomes 4 and
        // 2.5 becomes 2.
        lane.ContextCount = (int)Math.Round(e.NewValue);
        ContextCountText.Text = $"最近 {lane.ContextCount} 句";
        Save();
    }

    private void ToneBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Tone is only offered for the self direction; an empty selection or a tag that does not
        // parse as an enum name is ignored.
        if (loading || !self)
            return;
        var value = SelectedTag(ToneBox);
        if (value is null || !Enum.TryParse(value, out TranslationTone tone))
            return;
        profile.Tone = tone;
        Save();
        // Refreshed after saving because the tone label and prompt box are keyed by the new tone.
        RefreshEditor();
    }

    private void PronunciationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loading || !self)
            return;
        var value = SelectedTag(PronunciationBox);
        if (value is null || !Enum.TryParse(value, out PronunciationMode mode))
            return;
        profile.Pronunciation = mode;
        Save();
        RefreshEditor();
    }

    private void ResetCurrentModuleButton_Click(object sender, RoutedEventArgs e)
    {
        // A fresh default profile is built, and only the module named by the ResetModuleBox tag is
        // copied from it. An unknown tag, or tone or pronunciation outside self, copies nothing
        // but still saves and refreshes.
        var defaults = self
            ? TranslationPromptCatalog.CreateSelf()
            : TranslationPromptCatalog.CreateTeammate();
        switch (SelectedTag(ResetModuleBox))
        {
            case "base":
                profile.BasePrompt = defaults.BasePrompt;
                break;
            case "game":
                // If the defaults lack this game, its prompt is reset to an empty string.
                profile.GamePrompts[CurrentGame()] = defaults.GamePrompts.GetValueOrDefault(CurrentGame(), "");
                break;
            case "language":
                TranslationPromptProfileEditor.SetLanguagePrompt(
                    profile,
                    CurrentTargetLanguage(),
                    defaults.LanguagePrompts.GetValueOrDefault(CurrentTargetLanguage(), ""));
                break;
            case "terminology":
                profile.TerminologyRule = defaults.TerminologyRule;
                break;
            case "context":
                profile.ContextRule = defaults.ContextRule;
                break;
            case "output":
                profile.OutputRule = defaults.OutputRule;
                break;
            case "tone" when self:
                // The per-language tone dictionary is created when missing, so the reset value has
                // somewhere to go.
                if (!profile.TonePrompts.TryGetValue(
                    CurrentTargetLanguage(),
                    out var tones))
                {
                    tones = new();
                    profile.TonePrompts[CurrentTargetLanguage()] = tones;
                }
                tones[profile.Tone] = defaults.TonePrompts
                    .GetValueOrDefault(CurrentTargetLanguage(), new())
                    .GetValueOrDefault(profile.Tone, "");
                break;
            case "pronunciation" when self:
                profile.PronunciationPrompts[profile.Pronunciation] =
                    defaults.PronunciationPrompts.GetValueOrDefault(profile.Pronunciation, "");
                break;
        }
        Save();
        RefreshEditor();
    }

    private async void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // No timeout here; the preview only builds the request and shows both prompt texts.
            var request = await BuildTestRequestAsync(CancellationToken.None);
            ShowPreview(request);
            TestStatusText.Text = "已生成最终请求预览；没有访问云端，也没有写入字幕记录。";
        }
        catch (Exception exception)
        {
            TestStatusText.Text = $"预览失败：{exception.Message}";
        }
    }

    private async void RealTestButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so that tests cannot overlap; the finally block enables it again on success,
        // failure or timeout.
        RealTestButton.IsEnabled = false;
        TranslationResultText.Text = "";
        PronunciationResultText.Text = "";
        TestStatusText.Text = "正在调用正式翻译请求构造器和当前云端模型……";
        try
        {
            // One token covers request building and the whole stream; with TimeoutSeconds 10 both
            // together must finish within ten seconds.
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(lane.TimeoutSeconds));
            var request = await BuildTestRequestAsync(timeout.Token);
            ShowPreview(request);
            var provider = TranslationProviderFactory.Create(
                "AlibabaBailian",
                Translator.Setting?.ModelRoot ?? "");
            TranslationUpdate? last = null;
            await foreach (var update in provider.TranslateStreamAsync(request, timeout.Token))
            {
                last = update;
                // When the output contract defines fields, each streamed chunk is parsed against
                // it; otherwise the raw text becomes the translation and pronunciation stays
                // empty.
                var parsed = TranslationOutputParser.HasFields(request.ComposedPrompt?.OutputContract)
                    ? TranslationOutputParser.ParseForContract(
                        update.TranslatedText,
                        update.IsFinal,
                        request.ComposedPrompt?.OutputContract,
                        request.Direction != TranslationDirection.SelfToRoomLanguage)
                    : new TranslationOutputParseResult(update.TranslatedText, "", "", false, false, "", false);
                // A null parse result skips that chunk, and the previous text stays on screen.
                if (parsed is null)
                    continue;
                TranslationResultText.Text = $"译文：{parsed.Translation}";
                PronunciationResultText.Text = string.IsNullOrWhiteSpace(parsed.Pronunciation)
                    ? ""
                    : $"注音：{parsed.Pronunciation}";
            }
            // last stays null only when the stream yielded no updates.
            TestStatusText.Text = last is null
                ? "测试失败：云端没有返回内容。"
                : $"测试完成 · {last.Provider} · {last.Latency.TotalMilliseconds:F0} ms · 未写入历史";
        }
        catch (Exception exception)
        {
            TestStatusText.Text = $"真实测试失败：{exception.Message}";
        }
        finally
        {
            RealTestButton.IsEnabled = true;
        }
    }

    private Task<TranslationRequest> BuildTestRequestAsync(CancellationToken cancellationToken)
    {
        // Falls back to a new Setting, so a test can still be built when no global setting is
        // loaded.
        var setting = Translator.Setting ?? new Setting();
        var now = DateTimeOffset.UtcNow;
        // A new GUID gives every test its own segment id; start and end share one timestamp.
        var source = new CaptionSegment(
            $"dev-prompt-test-{Guid.NewGuid():N}",
            1,
            self ? "zh-CN" : setting.SourceLanguage,
            TestSourceBox.Text.Trim(),
            now,
            now,
            true)
        {
            Speaker = self ? SpeakerRole.Self : SpeakerRole.Teammate,
        };
        return TranslationRequestBuilder.BuildAsync(
            setting,
            new GameGlossaryStore(),
            source,
            [],
            self ? TranslationDirection.SelfToRoomLanguage : TranslationDirection.TeammateToChinese,
            cancellationToken);
    }

    private void ShowPreview(TranslationRequest request)
    {
        SystemPreviewBox.Text = request.ComposedPrompt?.SystemPrompt ?? "";
        UserPreviewBox.Text = request.ComposedPrompt?.UserPrompt ?? "";
    }

    /// <summary>
    /// Falls back to "valorant", then trims and lowercases, so " Valorant " becomes "valorant",
    /// which is the key form used for game prompts.
    /// </summary>
    private string CurrentGame() =>
        (Translator.Setting?.ActiveGame ?? "valorant").Trim().ToLowerInvariant();

    /// <summary>
    /// The lane resolves the target from the source language (default "ja"), and the catalog
    /// normalizes it into the key form used by the language and tone dictionaries.
    /// </summary>
    private string CurrentTargetLanguage() =>
        TranslationPromptCatalog.NormalizeLanguage(
            lane.ResolveTargetLanguage(Translator.Setting?.SourceLanguage ?? "ja"));

    /// <summary>
    /// A missing language or tone yields an empty string instead of throwing.
    /// </summary>
    private string TonePrompt(string language, TranslationTone tone) =>
        profile.TonePrompts.GetValueOrDefault(language, new()).GetValueOrDefault(tone, "");

    private void Save()
    {
        // The profile is normalized before persisting; when no global setting exists, nothing is
        // written.
        profile.Normalize(self);
        Translator.Setting?.Save();
    }

    private static string ToneDisplay(TranslationTone tone) => tone switch
    {
        TranslationTone.Polite => "礼貌口语",
        TranslationTone.Direct => "直接口语",
        _ => "自然口语",
    };

    /// <summary>
    /// Codes without a display name are shown as they are.
    /// </summary>
    private static string LanguageDisplay(string language) => language switch
    {
        "ja" => "日语",
        "en" => "英语",
        "zh" => "中文",
        _ => language,
    };

    /// <summary>
    /// Null when nothing is selected or the item has no tag.
    /// </summary>
    private static string? SelectedTag(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag?.ToString();

    private static void SelectTag(ComboBox box, string tag)
    {
        // The match ignores case, so tag "polite" matches enum text "Polite"; with no match the
        // selection is cleared.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(
                item.Tag?.ToString(),
                tag,
                StringComparison.OrdinalIgnoreCase));
    }
}
