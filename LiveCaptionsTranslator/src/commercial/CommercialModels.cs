/*
 * Holds immutable records for an account's seconds balance, its monthly entitlements and a monthly
 * purchase quote, plus two stateless policies used while paying. One policy limits retries after
 * consecutive unavailable-order polls; the other decides when a payment QR image must be reloaded.
 */
using System;
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial
{
    public sealed record MonthlyEntitlement(
        long Id,
        long PackageId,
        string Tier,
        string Name,
        long GrantedSeconds,
        long RemainingSeconds,
        long PaidCents,
        DateTimeOffset StartsAt,
        DateTimeOffset ExpiresAt,
        DateTimeOffset? ReplacedAt);

    public sealed record AccountBalanceSummary(
        long PermanentSeconds,
        long MonthlySeconds,
        long AvailableSeconds,
        string BillingSource,
        MonthlyEntitlement Current,
        MonthlyEntitlement[] Queued,
        DateTimeOffset ServerTime);

    public sealed record MonthlyPurchaseQuote(
        string Id,
        long PackageId,
        string Name,
        string Tier,
        long GrantedSeconds,
        int ValidityDays,
        string Intent,
        long PriceCents,
        long CreditCents,
        long PayableCents,
        long? ReplacesId,
        DateTimeOffset EffectiveAt,
        DateTimeOffset ExpiresAt,
        long? SnapshotEntitlementId = null);

    public static class JianPayPollingPolicy
    {
        public const int MaxTransientFailures = 3;

        /// <summary>
        /// With the limit of 3, this retries after 0, 1 or 2 consecutive failures and stops once
        /// the count reaches 3.
        /// </summary>
        public static bool ShouldRetryAfterUnavailableOrder(int consecutiveFailures)
            => consecutiveFailures < MaxTransientFailures;
    }

    public static class PaymentQrPresentationPolicy
    {
        /// <summary>
        /// Reloads when no image is shown, or when the order id or QR URL differs by ordinal,
        /// case-sensitive comparison; two null ids or URLs count as equal.
        /// </summary>
        public static bool ShouldReload(
            string currentOrderId,
            string currentQrUrl,
            string nextOrderId,
            string nextQrUrl,
            bool hasImage)
            => !hasImage
               || !string.Equals(currentOrderId, nextOrderId, StringComparison.Ordinal)
               || !string.Equals(currentQrUrl, nextQrUrl, StringComparison.Ordinal);
    }
}
