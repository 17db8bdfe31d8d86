/*
 * Records describe whether VoiceMeeter's Main, AUX and B1 endpoint roles are present, each attempt
 * of a bounded wait for them, and that wait's final outcome.
 */
namespace LiveCaptionsTranslator.audio;

/// <summary>
/// 表示 VoiceMeeter 的三个必需音频端点角色。
/// </summary>
public sealed record VoiceMeeterRequiredEndpointRoles(
    bool MainInput,
    bool AuxInput,
    bool B1Output)
{
    /// <summary>三个角色都已可观察时才视为就绪。</summary>
    public bool IsReady => MainInput && AuxInput && B1Output;

    /// <summary>
    /// Built fresh on each access in the order Main, AUX, B1, so only AuxInput false yields
    /// ["AUX"].
    /// </summary>
    public IReadOnlyList<string> MissingRoles => new[]
    {
        MainInput ? null : "Main",
        AuxInput ? null : "AUX",
        B1Output ? null : "B1"
    }.Where(role => role is not null).Cast<string>().ToArray();

    public string DescribeMissingRoles()
    {
        var missing = MissingRoles;
        // An empty list gives the fixed "none" text instead of an empty join.
        return missing.Count == 0 ? "无" : string.Join("、", missing);
    }
}

/// <summary>每次有界轮询的观测；只含尝试次数、端点数量、角色和耗时。</summary>
public sealed record VoiceMeeterEndpointRoleWaitObservation(
    int Attempt,
    int MaxAttempts,
    int EndpointCount,
    VoiceMeeterRequiredEndpointRoles Roles,
    TimeSpan Elapsed);

/// <summary>有界端点角色等待的终局证据；失败时保留最后一次缺失角色。</summary>
public sealed record VoiceMeeterEndpointRoleWaitResult(
    bool Ready,
    int Attempts,
    int LastEndpointCount,
    IReadOnlyList<string> MissingRoles,
    TimeSpan Elapsed);
