/*
 * Two immutable records carry one translation call: TranslationRequest bundles the caption
 * segment, its context segments and per-call options, and TranslationResult returns the translated
 * text with provider, latency and error details. The request's ObserveProviderPhase hook is set
 * with an init accessor, so it is attached when the request is built.
 */
using System;
using System.Collections.Generic;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Every option has a default, so a request built from only a segment and its context targets
    /// "zh-CN", streams, uses temperature 0.1 and a 45-second timeout. A whitespace-only
    /// SourceLanguageOverride counts as unset.
    /// </summary>
    public sealed record TranslationRequest(
        CaptionSegment Segment,
        IReadOnlyList<CaptionSegment> Context,
        string TargetLanguage = "zh-CN",
        IReadOnlyDictionary<string, string>? Glossary = null,
        IReadOnlyDictionary<string, string>? Metadata = null,
        TranslationDirection Direction = TranslationDirection.TeammateToChinese,
        string GameId = "valorant",
        string UserInstructions = "",
        string ModelId = "qwen3.7-flash",
        bool StreamResponse = true,
        bool EnableThinking = false,
        double Temperature = 0.1,
        string TerminologyInstructions = "",
        bool IncludeSourceContext = true,
        bool IncludeTranslationContext = true,
        bool IncludeGameContext = true,
        int TimeoutSeconds = 45,
        string SourceLanguageOverride = "",
        LiveCaptionsTranslator.translation.ComposedTranslationPrompt? ComposedPrompt = null,
        IReadOnlyList<LiveCaptionsTranslator.translation.MatchedTranslationTerm>? MatchedTerms = null,
        string PromptSourceTextOverride = "",
        IReadOnlyList<LiveCaptionsTranslator.translation.ExactTermPlaceholder>? ExactTermPlaceholders = null)
    {
        /// <summary>
        /// 内部通知钩。模型 provider 在请求阶段边界上调用，
        /// 让 UI 状态条读到精确的 "请求发送中 / 等待首字 / 接收中 / 完成"。
        /// </summary>
        internal Action<TranslationProviderPhase>? ObserveProviderPhase { get; init; }

        /// <summary>
        /// 源语言：优先使用覆盖值，否则取字幕片段的语言。
        /// </summary>
        public string? SourceLanguage => string.IsNullOrWhiteSpace(SourceLanguageOverride)
            ? Segment.Language
            : SourceLanguageOverride;

        /// <summary>
        /// 技术术语掩码步骤的源文本。
        /// </summary>
        public string SourceText => Segment.Text;
    }

    /// <summary>
    /// Error defaults to None, so a result built from only texts, provider and latency counts as a
    /// success.
    /// </summary>
    public sealed record TranslationResult(
        string SourceText,
        string TranslatedText,
        string Provider,
        TimeSpan Latency,
        TranslationError Error = TranslationError.None,
        string? ErrorMessage = null,
        bool UsedFallback = false,
        string? PrimaryProvider = null,
        ModelRequestSnapshot? RequestSnapshot = null)
    {
        /// <summary>
        /// Success depends on Error alone; a result with a non-null ErrorMessage but Error left at
        /// None still reports success.
        /// </summary>
        public bool IsSuccess => Error == TranslationError.None;
    }
}
