/*
 * None is the first member and the default suppression reason.
 */
namespace LiveCaptionsTranslator.recognition;

/// <summary>ASR 候选被屏蔽的原因。</summary>
public enum AsrTranscriptSuppressionReason
{
    None,
    InsufficientSpeech,
    LikelyContextEcho
}
