using System;
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;

internal sealed record DevelopmentBootstrapRequest(
    string Environment,
    bool ManagedRuntime,
    bool LicensingRequired,
    string DeviceFingerprint,
    string DeviceName);

internal sealed record DevelopmentBootstrapReply(bool Success, string DeviceToken);

/// <summary>
/// RemainingSeconds is a long count of seconds, read alongside the reply's ServerTime.
/// </summary>
public sealed record LicenseReply(
    bool Valid,
    long RemainingSeconds,
    string Status,
    DateTimeOffset ServerTime,
    string[] Features,
    AccountBalanceSummary? Balance = null);

/// <summary>
/// Balance and PersonalVoiceGrant default to null, so replies that omit them still deserialize. The
/// grant stays a raw JsonElement, leaving its shape unfixed here.
/// </summary>
public sealed record MeterReply(
    bool Active,
    string SessionId,
    long RemainingSeconds,
    DateTimeOffset ServerTime,
    string Reason,
    AccountBalanceSummary? Balance = null,
    JsonElement? PersonalVoiceGrant = null);

public sealed record CommercialOption(string Id, string Name)
{
    /// <summary>
    /// The name under the property that the home page's language boxes show, as on the offline
    /// RecognitionLanguageOption items. Not written to the bootstrap cache.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => Name;
}
