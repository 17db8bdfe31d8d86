/*
 * Holds whether one translation, identified by its live key, may still be sent to TTS.
 */
namespace LiveCaptionsTranslator.models;

/// <summary>
/// 表示某条翻译是否仍具有临时 TTS 发送资格。
/// </summary>
public sealed record TtsSendEligibility(
    string LiveKey,
    bool IsEligible,
    DateTimeOffset? EligibleUntil,
    string Status)
{
    public static TtsSendEligibility None { get; } = new("", false, null, "当前没有可发送的语音");

    public bool IsActive(DateTimeOffset now)
    {
        if (!IsEligible || LiveKey.Length == 0)
            return false;
        // A null deadline never expires; otherwise eligibility lapses once now reaches the
        // deadline.
        return EligibleUntil == null || EligibleUntil.Value > now;
    }
}
