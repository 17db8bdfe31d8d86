using System;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Positional record: the first thirteen values must always be supplied, while the token,
/// character, region and timing fields default to zero or empty. A report counts as observed and
/// complete unless a caller sets otherwise.
/// </summary>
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
    bool UsageComplete = true);
