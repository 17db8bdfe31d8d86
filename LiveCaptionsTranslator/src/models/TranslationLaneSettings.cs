using LiveCaptionsTranslator.translation;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Translation settings of one speaker lane, the local counterpart of the commercial
    /// ClientTranslationRuntime. Each side translates into the other side's language: teammate
    /// speech into Chinese, the player's speech into the home page (room) language.
    /// </summary>
    public class TranslationLaneSettings
    {
        public const string FollowRecognition = "follow-recognition";
        public const string FollowHomepage = "follow-homepage";

        /// <summary>
        /// "follow-recognition" translates from the language the recognition lane resolved;
        /// any other value is a fixed language code.
        /// </summary>
        public string SourceLanguage { get; set; } = FollowRecognition;
        /// <summary>
        /// "follow-homepage" translates into the home page language; any other value is a fixed
        /// language code.
        /// </summary>
        public string TargetLanguage { get; set; } = "zh-CN";
        public string ModelId { get; set; } = AlibabaLlmModelCatalog.Get(null).Id;
        public double Temperature { get; set; } = 0.1;
        public int TimeoutSeconds { get; set; } = 10;
        public bool EnableThinking { get; set; }
        public int ContextCount { get; set; } = 3;
        public bool StreamResults { get; set; } = true;
        public bool StreamFinalResponse { get; set; }
        public bool PreviewInterimTranslations { get; set; }
        public bool IncludeGameContext { get; set; } = true;
        public bool IncludeSourceContext { get; set; } = true;
        public bool IncludeTranslationContext { get; set; } = true;
        /// <summary>
        /// Empty by default: the lane's prompt profile carries the base prompt.
        /// </summary>
        public string BackgroundPrompt { get; set; } = "";
        public string TerminologyPrompt { get; set; } = "";

        public static TranslationLaneSettings CreateTeammate() => new();

        public static TranslationLaneSettings CreateSelf() => new() { TargetLanguage = FollowHomepage };

        public string ResolveSourceLanguage(string recognitionLanguage) =>
            SourceLanguage == FollowRecognition ? recognitionLanguage : SourceLanguage;

        public string ResolveTargetLanguage(string homepageLanguage) =>
            TargetLanguage == FollowHomepage ? homepageLanguage : TargetLanguage;

        /// <summary>
        /// Brings loaded values back into range: counts and timeouts are clamped to the bounds
        /// Setting uses, the temperature to the model's range, prompts are trimmed and cut to 2000
        /// characters, and invalid language codes fall back to following.
        /// </summary>
        public void Normalize()
        {
            SourceLanguage = NormalizeLanguage(SourceLanguage, FollowRecognition);
            TargetLanguage = NormalizeLanguage(TargetLanguage, FollowHomepage);
            var model = AlibabaLlmModelCatalog.Get(string.IsNullOrWhiteSpace(ModelId) ? null : ModelId.Trim());
            ModelId = model.Id;
            Temperature = double.IsFinite(Temperature)
                ? Math.Clamp(Temperature, model.MinimumTemperature, model.MaximumTemperature)
                : 0.1;
            TimeoutSeconds = Math.Clamp(TimeoutSeconds, 1, 120);
            ContextCount = Math.Clamp(ContextCount, 0, 5);
            BackgroundPrompt = Setting.LimitPrompt(BackgroundPrompt);
            TerminologyPrompt = Setting.LimitPrompt(TerminologyPrompt);
        }

        /// <summary>
        /// Keeps the follow marker or a code of letters, digits and '-' (for example "zh-CN").
        /// </summary>
        private static string NormalizeLanguage(string value, string follow)
        {
            string trimmed = value?.Trim() ?? "";
            return trimmed.Length > 0 && trimmed.All(character => char.IsLetterOrDigit(character) || character == '-')
                ? trimmed
                : follow;
        }
    }
}
