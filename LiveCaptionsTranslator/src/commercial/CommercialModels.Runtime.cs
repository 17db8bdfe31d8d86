/*
 * Defines the reply records for client bootstrap and runtime preparation, the exceptions raised
 * when recognition cannot start, and small policies that map status and reason strings to UI
 * decisions. The JianPay policy classifies an order status string to decide whether to show a QR
 * code and whether to keep polling, and the recharge policy maps a recognition failure reason to
 * whether recharge should open.
 */
using System;
namespace LiveCaptionsTranslator.commercial;
public sealed record ClientBootstrapReply(
long ConfigVersion,
CommercialOption[] Games,
CommercialOption[] Languages,
CommercialOption[] TranslationStyles,
string[] Features,
CommercialLocalPolicy LocalPolicy,
DateTimeOffset ServerTime,
PublicPronunciationOption[]? PronunciationOptions = null
);
public sealed record PublicPronunciationOption(
    string Language,
    string Id,
    string Name);
/// <summary>
/// When the reply omits them, the profile, resource and credential arrays stay null, and the key
/// TTL defaults to 300 seconds with refresh 60 seconds earlier.
/// </summary>
public sealed record RuntimePrepareReply(
bool Success,
string? RuntimeId,
long ConfigVersion,
long RemainingSeconds,
CommercialLocalPolicy LocalPolicy,
DateTimeOffset ServerTime,
string? Reason,
ClientRecognitionRuntime[]? RecognitionProfiles = null,
RecognitionResourceDescriptor[]? RecognitionResources = null,
ClientTranslationRuntime[]? TranslationProfiles = null,
int TemporaryKeyTtlSeconds = 300,
int RefreshBeforeExpirySeconds = 60,
RuntimeCredentialReply[]? Credentials = null);
public sealed class ConcurrentRecognitionException(
    ) : InvalidOperationException(
        "此账号正在另一台电脑上识别。");
public static class JianPayOrderStatePolicy
{
    /// <summary>
    /// Exact, case-sensitive comparison, so "Paid" or null is not terminal.
    /// </summary>
    public static bool IsTerminal(string? status)
        => status == "paid" || status == "expired" || status == "failed";

    public static bool ShouldShowQr(string? status, string? qrCodeUrl)
        => status == "pending" && !string.IsNullOrWhiteSpace(qrCodeUrl);

    /// <summary>
    /// Null or unrecognised statuses keep polling, so only paid, expired or failed stop it.
    /// </summary>
    public static bool ShouldContinuePolling(string? status)
        => !IsTerminal(status);
}
public sealed class RecognitionStartFailureException(
    string reason,
    string message) : InvalidOperationException(message)
{
    public string Reason { get; } = reason;
}
public static class CommercialRecognitionFailurePolicy
{
    /// <summary>
    /// Ordinal comparison, so null or differently cased reasons return false.
    /// </summary>
    public static bool ShouldOpenRecharge(string? reason)
        => string.Equals(
            reason,
            "no_balance",
            StringComparison.Ordinal);
}
