using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Challenge identifier and error are nullable; RetryAfterSeconds is optional and defaults to 0
/// whenever a reply is built without it.
/// </summary>
public sealed record AccountChallengeReply(
    bool Success,
    string? ChallengeId,
    int ExpiresInSeconds,
    string? Error,
    int RetryAfterSeconds = 0
);

/// <summary>
/// Only Success and RemainingSeconds are non-nullable, so a reply can carry just an Error with no
/// account, email or tokens.
/// </summary>
public sealed record AccountSessionReply(
    bool Success,
    long? AccountId,
    string? Email,
    string? AccessToken,
    string? RefreshToken,
    long RemainingSeconds,
    string? Error
);

/// <summary>
/// Outcome reads Error alone, not Success; for example "already_redeemed" maps to InvalidKey, while
/// an unlisted code such as "expired" falls through to Failed.
/// </summary>
public sealed record AccountOperationReply(
    bool Success,
    long RemainingSeconds,
    string? Error
)
{
    /// <summary>
    /// The server's error code sorted into the cases the redeem dialog tells apart; a refusal
    /// that carries no code leaves the outcome unknown.
    /// </summary>
    public CommercialOutcome Outcome => Error switch
    {
        "invalid_key" or "already_redeemed" => CommercialOutcome.InvalidKey,
        "quota_exceeded" => CommercialOutcome.QuotaExceeded,
        "not_configured" => CommercialOutcome.NotConfigured,
        "service_unavailable" => CommercialOutcome.ServerUnavailable,
        null or "" => CommercialOutcome.UnknownState,
        _ => CommercialOutcome.Failed,
    };
}

public sealed record ManualPurchaseSettingsReply(
    string? Instructions,
    string? ContactUrl,
    bool Enabled,
    DateTimeOffset? UpdatedAt
);

/// <summary>
/// Price is whole cents and duration whole seconds, both held as long integers.
/// </summary>
public sealed record PaymentProductReply(
    long Id,
    string Name,
    long DurationSeconds,
    long ListPriceCents,
    long AvailableQrCount
);
