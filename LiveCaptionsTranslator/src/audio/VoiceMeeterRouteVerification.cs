using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// One tone check: the soft test signal's peak as heard on the endpoint it was played into and on
/// the endpoint the route should carry it to.
/// </summary>
public sealed record VoiceMeeterPathCheck(
    bool Success,
    float SourcePeak,
    float DestinationPeak,
    string Message);

public sealed record VoiceMeeterRouteCheckPair(VoiceMeeterPathCheck A1, VoiceMeeterPathCheck AuxB1)
{
    public bool Success => A1.Success && AuxB1.Success;
}

public static class VoiceMeeterRouteChecks
{
    /// <summary>
    /// Checks the headset (A1) and then AUX→B1; AUX→B1 is only tried once A1 has passed. When a
    /// check fails and recovery is given and succeeds, both checks run once more and that second
    /// round is the result.
    /// </summary>
    public static async Task<VoiceMeeterRouteCheckPair> VerifyAsync(
        Func<CancellationToken, Task<VoiceMeeterPathCheck>> verifyA1,
        Func<CancellationToken, Task<VoiceMeeterPathCheck>> verifyAuxB1,
        Func<CancellationToken, Task<bool>>? recoverAsync,
        CancellationToken cancellationToken)
    {
        VoiceMeeterRouteCheckPair first = await RunAsync(verifyA1, verifyAuxB1, cancellationToken);
        if (first.Success || recoverAsync is null)
            return first;
        if (!await recoverAsync(cancellationToken))
            return first;
        return await RunAsync(verifyA1, verifyAuxB1, cancellationToken);
    }

    private static async Task<VoiceMeeterRouteCheckPair> RunAsync(
        Func<CancellationToken, Task<VoiceMeeterPathCheck>> verifyA1,
        Func<CancellationToken, Task<VoiceMeeterPathCheck>> verifyAuxB1,
        CancellationToken cancellationToken)
    {
        VoiceMeeterPathCheck a1 = await verifyA1(cancellationToken);
        if (!a1.Success)
            return new(a1, new VoiceMeeterPathCheck(false, 0f, 0f, "耳机线路未通过，尚未检查 AUX→B1 发送线路。"));
        return new(a1, await verifyAuxB1(cancellationToken));
    }
}

/// <summary>
/// Plays the soft test signal into a VoiceMeeter input endpoint and listens for it where the
/// route should deliver it: the physical headset for Main→A1, and the B1 recording endpoint for
/// AUX→B1.
/// </summary>
public sealed class VoiceMeeterRouteVerificationService
{
    public Task<VoiceMeeterPathCheck> VerifyTeammatePathAsync(
        string mainInputId,
        string headsetId,
        VoiceMeeterRemoteService remote,
        CancellationToken cancellationToken) =>
        VerifyPathAsync(mainInputId, headsetId, remote,
            "Main→A1 耳机线路已听到提示音。",
            "耳机没有收到经 VoiceMeeter A1 输出的提示音。",
            cancellationToken);

    public Task<VoiceMeeterPathCheck> VerifyTtsToB1Async(
        string auxInputId,
        VoiceMeeterRemoteService remote,
        CancellationToken cancellationToken,
        string b1Id) =>
        VerifyPathAsync(auxInputId, b1Id, remote,
            "AUX→B1 游戏麦克风线路已听到提示音。",
            "B1 游戏麦克风没有收到从 AUX 输入的提示音，TTS 将无法进入游戏。",
            cancellationToken);

    private static async Task<VoiceMeeterPathCheck> VerifyPathAsync(
        string sourceId,
        string destinationId,
        VoiceMeeterRemoteService remote,
        string successMessage,
        string failureMessage,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourceId) || string.IsNullOrWhiteSpace(destinationId))
            return new(false, 0f, 0f, "VoiceMeeter 端点尚未映射，无法验证线路。");

        AudioTestSignalObservation[] observations = await AudioTestSignalProbe.MeasureAsync(
            sourceId, [sourceId, destinationId], cancellationToken).ConfigureAwait(false);
        AudioTestSignalMatch source = Find(observations, sourceId);
        AudioTestSignalMatch destination = Find(observations, destinationId);
        if (destination.Found)
            return new(true, source.Amplitude, destination.Amplitude, successMessage);

        // The meters show whether the engine itself saw the tone, which tells a silent engine from
        // a silent device.
        DiagnosticLog.Warning("voicemeeter-engine", "提示音未到达目标端点；" + remote.ReadLevelDiagnostic());
        return new(false, source.Amplitude, destination.Amplitude,
            source.Found
                ? failureMessage
                : failureMessage + "（提示音没有进入 VoiceMeeter 输入端点）");
    }

    private static AudioTestSignalMatch Find(AudioTestSignalObservation[] observations, string endpointId) =>
        observations.First(observation =>
            observation.EndpointId.Equals(endpointId, StringComparison.OrdinalIgnoreCase)).Match;
}
