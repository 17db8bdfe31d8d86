namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Display and export form of a ChatRecord, as the history page and the CSV export read it.
    /// Texts are already localized (speaker, status, language names).
    /// </summary>
    public class TranslationHistoryEntry
    {
        public string SessionId { get; set; } = "";
        public string SegmentId { get; set; } = "";
        public string Timestamp { get; set; } = "";
        public string TimestampFull { get; set; } = "";
        public string SourceText { get; set; } = "";
        public string TranslatedText { get; set; } = "";
        public string PronunciationText { get; set; } = "";
        public string TargetLanguage { get; set; } = "";
        public string ApiUsed { get; set; } = "";
        public string Speaker { get; set; } = "";
        public string Status { get; set; } = "";
        public string RecognitionDetails { get; set; } = "";
        public ScreenChatMetadata? ChatMetadata { get; set; }
        public long RecognitionLatencyMs { get; set; }
        public long TranslationLatencyMs { get; set; }
        public long TtsLatencyMs { get; set; }
        public long? SpeechToFirstTranslationMs { get; set; }
        public long? KeyReleaseToFirstPlaybackMs { get; set; }
    }
}
