namespace LiveCaptionsTranslator.models;

/// <summary>
/// Converts a completed utterance's audio end time into a monotonic wall-clock
/// deadline. Signal services may deliver the same finalized event more than
/// once; anchoring the window to the event's receive time would let every
/// redelivery extend the player's hold-to-read period.
/// </summary>
public static class CaptionSpeechDeadline
{
    /// <summary>
    /// A default end time falls back to the current time, so a segment without audio timing still
    /// gets a full hold.
    /// </summary>
    public static DateTimeOffset At(DateTimeOffset speechEndedAt, TimeSpan hold)
    {
        var anchor = speechEndedAt == default
            ? DateTimeOffset.UtcNow
            : speechEndedAt;
        // A negative hold is clamped to zero, so the deadline is never before the anchor.
        return anchor + (hold < TimeSpan.Zero ? TimeSpan.Zero : hold);
    }

    public static TimeSpan Remaining(DateTimeOffset deadline, DateTimeOffset now)
        => deadline > now ? deadline - now : TimeSpan.Zero;
}
