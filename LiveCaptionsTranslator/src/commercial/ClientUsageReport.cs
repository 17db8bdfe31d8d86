/*
 * Records one metered operation's outcome and usage figures for reporting, keyed by runtime,
 * message, session and channel identifiers. The positional members stay init-only, but a subset is
 * redeclared with setters so the final figures can be written after construction.
 */
using System;

namespace LiveCaptionsTranslator.commercial;

public sealed record ClientUsageReport(
    string Operation,
    string Model,
    bool Success,
    string ProviderRequestId,
    long AudioMilliseconds,
    long ProviderAudioMilliseconds,
    long Characters,
    long LatencyMilliseconds,
    string ErrorCode,
    string RuntimeId,
    string MessageId,
    string SessionId,
    string Channel,
    long InputCharacters = 0,
    long OutputCharacters = 0,
    long InputTokens = 0,
    long OutputTokens = 0,
    long CachedInputTokens = 0,
    bool UsageObserved = true,
    string? UsageEventId = null,
    DateTimeOffset? OccurredAt = null,
    string Region = "",
    bool UsageComplete = true)
{
    // UsageAttempt fills these in place with the final figures when its metered call ends.
    public string ErrorCode { get; set; } = ErrorCode;
    /// <summary>
    /// Each settable property starts from the same-named positional parameter, so constructor
    /// values and copies made with a with-expression carry over until they are overwritten.
    /// </summary>
    public string ProviderRequestId { get; set; } = ProviderRequestId;
    public long InputTokens { get; set; } = InputTokens;
    public long OutputTokens { get; set; } = OutputTokens;
    public long CachedInputTokens { get; set; } = CachedInputTokens;
    public bool UsageObserved { get; set; } = UsageObserved;
    public long OutputCharacters { get; set; } = OutputCharacters;
    public long LatencyMilliseconds { get; set; } = LatencyMilliseconds;
    /// <summary>
    /// Defaults to true, like UsageObserved, so a report counts as complete unless a caller marks
    /// it otherwise.
    /// </summary>
    public bool UsageComplete { get; set; } = UsageComplete;
}
