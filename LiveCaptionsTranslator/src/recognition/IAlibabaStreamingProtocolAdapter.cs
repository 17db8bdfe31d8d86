/*
 * An adapter builds the task parameters for streaming recognition from options, a model, a sample
 * rate and a sentence silence length.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// 阿里巴巴流式 ASR 的协议适配器，负责生成任务参数。
/// </summary>
internal interface IAlibabaStreamingProtocolAdapter
{
    /// <summary>
    /// The values are nullable objects, so a key may be present with a null value.
    /// </summary>
    IReadOnlyDictionary<string, object?> BuildTaskParameters(
        AlibabaRecognitionOptions options,
        AlibabaAsrModelDescriptor model,
        int sampleRate,
        int sentenceSilenceMs);

    bool UsesDemandDrivenTeammateTasks { get; }
}
