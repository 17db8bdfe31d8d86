using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LiveCaptionsTranslator.commercial;

public enum ActivationStatusFailureAction
{
    ShowCardDialog,

    ReportDevelopmentRuntimeUnavailable,

    Recover,
}

/// <summary>
/// Only in-progress stages are listed; completion and failure are not members.
/// </summary>
public enum UpdateDownloadStage
{
    Connecting,
    Downloading,
    Verifying,
    Paused,
    Retrying,
}
