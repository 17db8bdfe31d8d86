/*
 * Persisted VoiceMeeter setup state: the setup stage, the endpoint ID mapping, verification
 * timestamps, the last failure, acknowledged notices, hidden endpoints and an optional snapshot of
 * the original routing. Normalize repairs loaded data by trimming strings, replacing null
 * collections, deduplicating and capping lists, and deriving the readiness flags from the mapping
 * and stage. It should therefore run after deserialization and before those flags are read.
 */
namespace LiveCaptionsTranslator.models;

public sealed class VoiceMeeterAcknowledgedNotice
{
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTimeOffset AcknowledgedUtc { get; set; }
}

public sealed class VoiceMeeterRouteRestoreSnapshot
{
    public string A1DeviceName { get; set; } = "";
    public string MicrophoneDeviceName { get; set; } = "";
    public Dictionary<string, float> Parameters { get; set; } = new();
}

public sealed class VoiceMeeterEnvironmentState
{
    public VoiceMeeterEnvironmentStage Stage { get; set; }
    public string BananaVersion { get; set; } = string.Empty;
    public bool DriverEndpointsReady { get; set; }
    public bool BananaRouteConfigured { get; set; }
    public DateTimeOffset? LastVerifiedUtc { get; set; }
    public DateTimeOffset? LastEngineSignalVerifiedUtc { get; set; }
    public DateTimeOffset? LastAuxB1SignalVerifiedUtc { get; set; }
    public DateTimeOffset? LastHealthCheckUtc { get; set; }
    public bool RestartDeferred { get; set; }
    public bool FirstRunGuideShown { get; set; }
    public string GameHeadsetEndpointId { get; set; } = string.Empty;
    public string GameMicrophoneEndpointId { get; set; } = string.Empty;
    public string MainInputEndpointId { get; set; } = string.Empty;
    public string AuxInputEndpointId { get; set; } = string.Empty;
    public string B1EndpointId { get; set; } = string.Empty;
    public string MainInputDisplayName { get; set; } = string.Empty;
    public string AuxInputDisplayName { get; set; } = string.Empty;
    public string B1DisplayName { get; set; } = string.Empty;
    public VoiceMeeterFailureStage LastFailureStage { get; set; }
    public string LastFailure { get; set; } = string.Empty;
    public List<VoiceMeeterAcknowledgedNotice> AcknowledgedNotices { get; set; } = new();
    public List<string> HiddenEndpointIds { get; set; } = new();
    public List<VoiceMeeterEndpointRecord> HiddenEndpoints { get; set; } = new();
    public VoiceMeeterRouteRestoreSnapshot? OriginalRouteSnapshot { get; set; }

    /// <summary>
    /// True only when the main input, aux input and B1 IDs are all non-blank; Normalize trims them
    /// first, so whitespace-only IDs count as missing.
    /// </summary>
    public bool HasRequiredMap =>
        !string.IsNullOrWhiteSpace(MainInputEndpointId) &&
        !string.IsNullOrWhiteSpace(AuxInputEndpointId) &&
        !string.IsNullOrWhiteSpace(B1EndpointId);

    public void Normalize()
    {
        BananaVersion = BananaVersion?.Trim() ?? "";
        GameHeadsetEndpointId = GameHeadsetEndpointId?.Trim() ?? "";
        GameMicrophoneEndpointId = GameMicrophoneEndpointId?.Trim() ?? "";
        MainInputEndpointId = MainInputEndpointId?.Trim() ?? "";
        AuxInputEndpointId = AuxInputEndpointId?.Trim() ?? "";
        B1EndpointId = B1EndpointId?.Trim() ?? "";
        MainInputDisplayName = MainInputDisplayName?.Trim() ?? "";
        AuxInputDisplayName = AuxInputDisplayName?.Trim() ?? "";
        B1DisplayName = B1DisplayName?.Trim() ?? "";
        // These flags are only ever raised here, never cleared: a complete map marks the drivers
        // ready, and a healthy stage with a complete map marks the route configured.
        if (HasRequiredMap) DriverEndpointsReady = true;
        if (Stage == VoiceMeeterEnvironmentStage.Healthy && HasRequiredMap)
            BananaRouteConfigured = true;
        // Either a healthy stage or a configured route, including one just set above, marks the
        // first-run guide as shown.
        if (Stage == VoiceMeeterEnvironmentStage.Healthy || BananaRouteConfigured)
            FirstRunGuideShown = true;
        LastFailure = LastFailure?.Trim() ?? "";
        // Drops notices with a blank title or detail, trims the rest into new objects, and keeps
        // the 10 latest by acknowledgement time; for example, 14 valid notices leave the newest
        // 10, in ascending order.
        AcknowledgedNotices = (AcknowledgedNotices ?? new())
            .Where(notice => !string.IsNullOrWhiteSpace(notice.Title) && !string.IsNullOrWhiteSpace(notice.Detail))
            .Select(notice => new VoiceMeeterAcknowledgedNotice
            {
                Title = notice.Title.Trim(),
                Detail = notice.Detail.Trim(),
                AcknowledgedUtc = notice.AcknowledgedUtc
            })
            .OrderBy(notice => notice.AcknowledgedUtc)
            .TakeLast(10)
            .ToList();
        // Blank IDs are dropped, and case-insensitive duplicates collapse to the first trimmed
        // spelling, so "Abc " and "ABC" leave just "Abc".
        HiddenEndpointIds = (HiddenEndpointIds ?? new())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Groups records by trimmed ID, ignoring case; each group yields one record that uses the
        // first member's ID spelling, friendly name and flow.
        HiddenEndpoints = (HiddenEndpoints ?? new())
            .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint.EndpointId))
            .GroupBy(endpoint => endpoint.EndpointId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new VoiceMeeterEndpointRecord
            {
                EndpointId = group.Key,
                FriendlyName = group.First().FriendlyName?.Trim() ?? "",
                Flow = group.First().Flow?.Trim() ?? ""
            })
            .ToList();
    }
}
