/*
 * Picks the protocol adapter for an Alibaba streaming recognition model and builds the parameter
 * dictionary for its recognition task. Resolve checks one exact Qwen Audio 3 model id first, so
 * that model skips the transport check. Any other model must use the DashScope task WebSocket
 * transport, and its family then picks the Fun-ASR, Paraformer or base adapter. Each subclass
 * copies the base dictionary and adds its own keys, and each adapter is served as a shared
 * Instance singleton.
 */
using LiveCaptionsTranslator.models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiveCaptionsTranslator.recognition;

internal static class AlibabaStreamingProtocolAdapters
{
    public static IAlibabaStreamingProtocolAdapter Resolve(AlibabaAsrModelDescriptor model)
    {
        // The comparison is ordinal and ignores case, so an upper-case form of this id also
        // resolves to the Qwen adapter.
        if (model.Id.Equals("qwen-audio-3.0-asr-flash-streaming", StringComparison.OrdinalIgnoreCase))
            return QwenAudio3StreamingAdapter.Instance;
        if (model.Transport != AlibabaAsrTransport.DashScopeTaskWebSocket)
            throw new NotSupportedException($"模型 {model.Id} 不使用 DashScope task WebSocket 协议。");

        // Family names must match exactly, including case; any other family, including null, falls
        // back to the base adapter.
        return model.Family switch
        {
            "Fun-ASR" => FunAsrStreamingAdapter.Instance,
            "Paraformer" => ParaformerStreamingAdapter.Instance,
            _ => DashScopeStreamingAdapter.Instance
        };
    }
}

internal class DashScopeStreamingAdapter : IAlibabaStreamingProtocolAdapter
{
    /// <summary>
    /// The subclasses hide this property with their own Instance, so each class exposes a distinct
    /// singleton.
    /// </summary>
    public static DashScopeStreamingAdapter Instance { get; } = new();
    /// <summary>
    /// The base and Paraformer adapters report false; the Fun-ASR and Qwen adapters override it to
    /// true.
    /// </summary>
    public virtual bool UsesDemandDrivenTeammateTasks => false;

    public virtual IReadOnlyDictionary<string, object> BuildTaskParameters(AlibabaRecognitionOptions options, AlibabaAsrModelDescriptor model, int sampleRate, int sentenceSilenceMs)
    {
        var parameters = new Dictionary<string, object>
        {
            ["format"] = "pcm",
            ["sample_rate"] = sampleRate,
            ["heartbeat"] = options.Heartbeat
        };

        var languageHints = AlibabaLanguageHintsPolicy.Resolve(options.LanguageCode);
        // The property pattern skips both null and empty hint lists, so no empty language_hints
        // array is sent.
        if (languageHints is { Count: > 0 })
            parameters["language_hints"] = languageHints.ToArray();
        if (model.SupportsPunctuation)
            parameters["semantic_punctuation_enabled"] = options.SemanticPunctuationEnabled;
        // Sentence-silence and multi-threshold settings are sent only while semantic punctuation
        // is off; with it on, both keys are left out even if the model supports them.
        if (model.SupportsSentenceSilence && !options.SemanticPunctuationEnabled)
            parameters["max_sentence_silence"] = sentenceSilenceMs;
        if (model.SupportsMultiThreshold && !options.SemanticPunctuationEnabled)
            parameters["multi_threshold_mode_enabled"] = options.LongSentenceProtection && options.MultiThresholdEnabled;
        if (model.SupportsHotwords && !string.IsNullOrWhiteSpace(options.VocabularyId))
            parameters["vocabulary_id"] = options.VocabularyId.Trim();

        return parameters;
    }
}

internal sealed class FunAsrStreamingAdapter : DashScopeStreamingAdapter
{
    public new static FunAsrStreamingAdapter Instance { get; } = new();
    public override bool UsesDemandDrivenTeammateTasks => true;

    public override IReadOnlyDictionary<string, object> BuildTaskParameters(AlibabaRecognitionOptions options, AlibabaAsrModelDescriptor model, int sampleRate, int sentenceSilenceMs)
    {
        // The base result is copied into a new mutable dictionary before extra keys are added.
        var parameters = new Dictionary<string, object>(base.BuildTaskParameters(options, model, sampleRate, sentenceSilenceMs));
        // Out-of-range values are pinned, so 1.5 becomes 1 and -3 becomes -1, while 0.4 passes
        // through unchanged.
        parameters["speech_noise_threshold"] = Math.Clamp(options.VadThreshold, -1d, 1d);
        return parameters;
    }
}

internal sealed class ParaformerStreamingAdapter : DashScopeStreamingAdapter
{
    public new static ParaformerStreamingAdapter Instance { get; } = new();

    public override IReadOnlyDictionary<string, object> BuildTaskParameters(AlibabaRecognitionOptions options, AlibabaAsrModelDescriptor model, int sampleRate, int sentenceSilenceMs)
    {
        var parameters = new Dictionary<string, object>(base.BuildTaskParameters(options, model, sampleRate, sentenceSilenceMs));
        // Punctuation prediction is always sent as true, whatever the options hold.
        parameters["punctuation_prediction_enabled"] = true;
        parameters["inverse_text_normalization_enabled"] = options.InverseTextNormalizationEnabled;
        parameters["disfluency_removal_enabled"] = options.DisfluencyRemovalEnabled;
        return parameters;
    }
}

internal sealed class QwenAudio3StreamingAdapter : DashScopeStreamingAdapter
{
    public new static QwenAudio3StreamingAdapter Instance { get; } = new();
    public override bool UsesDemandDrivenTeammateTasks => true;

    public override IReadOnlyDictionary<string, object> BuildTaskParameters(AlibabaRecognitionOptions options, AlibabaAsrModelDescriptor model, int sampleRate, int sentenceSilenceMs)
    {
        var parameters = new Dictionary<string, object>(base.BuildTaskParameters(options, model, sampleRate, sentenceSilenceMs));
        parameters["speech_noise_threshold"] = Math.Clamp(options.VadThreshold, -1d, 1d);
        return parameters;
    }
}
