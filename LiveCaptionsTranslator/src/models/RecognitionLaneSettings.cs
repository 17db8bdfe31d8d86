namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Recognition settings of one speaker lane. A new instance holds the teammate defaults;
    /// CreateSelf gives the self lane's. Setting.Load calls Normalize after every load, so values
    /// from a file are brought back into range there.
    /// </summary>
    public class RecognitionLaneSettings
    {
        public const string FollowHomepage = "follow-homepage";
        public const string Automatic = "auto";
        public const string Fixed = "fixed";

        /// <summary>
        /// "follow-homepage" takes the language chosen on the home page, "auto" lets the service
        /// detect it and "fixed" uses LanguageCode.
        /// </summary>
        public string LanguageMode { get; set; } = FollowHomepage;
        public string LanguageCode { get; set; } = "ja";
        public string ModelId { get; set; } = Setting.PackagedSharedVocabularyModel;
        /// <summary>
        /// 0 leaves the sample rate to the model.
        /// </summary>
        public int SampleRate { get; set; }
        public double NoiseThreshold { get; set; }
        public int SentenceSilenceMs { get; set; } = 700;
        public int MaxSentenceDurationMs { get; set; } = 19000;
        public int LocalTaskFinishSilenceMs { get; set; } = 3000;
        /// <summary>
        /// "semantic" ends sentences by meaning, "silence" by pauses.
        /// </summary>
        public string SegmentationMode { get; set; } = "semantic";
        public bool LongSentenceProtection { get; set; } = true;
        public bool Heartbeat { get; set; } = true;
        public bool StreamResults { get; set; } = true;
        public string ContextPrompt { get; set; } = Setting.DefaultTeammateRecognitionPrompt;
        public bool ArabicNumberDisplay { get; set; } = true;
        public bool MisrecognitionCorrectionEnabled { get; set; } = true;
        public bool PreferredNameNormalizationEnabled { get; set; } = true;

        /// <summary>
        /// The self lane listens for the player's own language with a fixed code, Chinese until
        /// Setting.SelfRecognition sets it to SelfRecognitionLanguage.
        /// </summary>
        public static RecognitionLaneSettings CreateSelf() => new()
        {
            LanguageMode = Fixed,
            LanguageCode = "zh",
            ContextPrompt = Setting.DefaultSelfRecognitionPrompt,
            SegmentationMode = "silence"
        };

        /// <summary>
        /// Returns the language to recognize: "auto" for automatic detection, the home page
        /// language when the lane follows it (its own code when that is blank), otherwise the
        /// lane's code.
        /// </summary>
        public string ResolveLanguage(string homepageLanguage) => LanguageMode switch
        {
            Automatic => Automatic,
            FollowHomepage when !string.IsNullOrWhiteSpace(homepageLanguage) => homepageLanguage.Trim().ToLowerInvariant(),
            _ => LanguageCode
        };

        /// <summary>
        /// Puts every value back into its range. Unknown modes and blank texts take the lane's
        /// defaults; the time limits use the same bounds as Setting's flat properties.
        /// </summary>
        public void Normalize(bool self)
        {
            var defaults = self ? CreateSelf() : new RecognitionLaneSettings();
            LanguageMode = LanguageMode is FollowHomepage or Automatic or Fixed ? LanguageMode : defaults.LanguageMode;
            LanguageCode = Setting.NormalizeRecognitionLanguage(LanguageCode, defaults.LanguageCode);
            ModelId = string.IsNullOrWhiteSpace(ModelId) ? defaults.ModelId : ModelId.Trim();
            SampleRate = SampleRate is 8000 or 16000 ? SampleRate : 0;
            NoiseThreshold = double.IsFinite(NoiseThreshold) ? Math.Clamp(NoiseThreshold, -1.0, 1.0) : 0;
            SentenceSilenceMs = Math.Clamp(SentenceSilenceMs, 200, 6000);
            MaxSentenceDurationMs = Math.Clamp(MaxSentenceDurationMs, 3000, 30000);
            LocalTaskFinishSilenceMs = Math.Clamp(LocalTaskFinishSilenceMs, 200, 30000);
            SegmentationMode = SegmentationMode is "semantic" or "silence" ? SegmentationMode : defaults.SegmentationMode;
            ContextPrompt = string.IsNullOrWhiteSpace(ContextPrompt) ? defaults.ContextPrompt : ContextPrompt.Trim();
        }
    }
}
