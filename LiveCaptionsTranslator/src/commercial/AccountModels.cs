/*
 * Immutable positional records carrying payment-order and product data, with money in long fields
 * suffixed Fen and durations in seconds.
 */
using System;
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.commercial
{
    /// <summary>
    /// Records compare by value, so two replies with equal fields are equal; PaidAt is its only
    /// nullable field.
    /// </summary>
    public sealed record PaymentOrderReply(
        string OrderId,
        string PaymentMethod,
        string PackageName,
        long DurationSeconds,
        long ListPriceFen,
        long ExpectedAmountFen,
        string Status,
        DateTimeOffset CreatedAt,
        DateTimeOffset ExpiresAt,
        DateTimeOffset? PaidAt,
        string QrImagePath
    );

    /// <summary>
    /// Trailing parameters have defaults, so callers may omit them: Kind becomes "hours", Tier
    /// null, and the numbers zero.
    /// </summary>
    public sealed record JianPayProductReply(
        long Id,
        string Name,
        long DurationSeconds,
        long ListPriceFen,
        string Kind = "hours",
        string? Tier = null,
        int ValidityDays = 0,
        long ReferencePriceFen = 0
    );

    /// <summary>
    /// Shares its first ten fields with PaymentOrderReply, but carries QrCodeUrl and Error where
    /// that record has QrImagePath.
    /// </summary>
    public sealed record JianPayOrderReply(
        string OrderId,
        string PaymentMethod,
        string PackageName,
        long DurationSeconds,
        long ListPriceFen,
        long ExpectedAmountFen,
        string Status,
        DateTimeOffset CreatedAt,
        DateTimeOffset ExpiresAt,
        DateTimeOffset? PaidAt,
        string QrCodeUrl,
        string Error,
        long PackageId = 0,
        string Kind = "hours",
        int ValidityDays = 0
    );
}
