/*
 * Maps two VoiceMeeter render endpoints (main and AUX input) and one capture endpoint (B1) to
 * device IDs and names. MapAsync keeps only active devices that IsVoiceMeeter accepts, then tries
 * unique standard display names, and falls back to signal mapping only when the names are
 * ambiguous. Signal mapping plays a test tone on each render while reading strip peaks through the
 * remote service. It then plays on the chosen AUX render to find the single capture that hears it,
 * and runs a second full pass before accepting the map. The remote routing is prepared before
 * signal mapping and restored from its snapshot afterwards.
 */
using System.Linq.Expressions;
namespace LiveCaptionsTranslator.audio;

/// <summary>
/// On failure the ID and name fields stay empty. UsedSignalMapping is true for signal-confirmed
/// maps and for failed signal attempts.
/// </summary>
public sealed record VoiceMeeterEndpointMap(
    bool Success,
    string Message,
    string MainInputId = "",
    string AuxInputId = "",
    string B1Id = "",
    string MainInputName = "",
    string AuxInputName = "",
    string B1Name = "",
    bool UsedSignalMapping = false);

public sealed class VoiceMeeterEndpointMappingService
{
    public async Task<VoiceMeeterEndpointMap> MapAsync(
        VoiceMeeterRemoteService remote,
        CancellationToken cancellationToken = default)
    {
        var renders = LoopbackAudioCaptureSource.GetActiveDevices().Where(IsVoiceMeeter).ToArray();
        var captures = MicrophoneAudioCaptureSource.GetActiveDevices().Where(IsVoiceMeeter).ToArray();
        // Signal mapping needs at least two render endpoints and one capture endpoint, so fewer
        // than that fails at once.
        if (renders.Length < 2 || captures.Length == 0)
            return new VoiceMeeterEndpointMap(false, "VoiceMeeter 虚拟端点未完全就绪；安装后请重启 Windows。 ");

        // A name match avoids playing tones and touching the remote routing.
        if (TryResolveStandardNames(renders, captures, out var mapped))
            return mapped;

        // The snapshot stays null if preparation throws, and then the finally block has nothing to
        // restore.
        VoiceMeeterMappingRouteSnapshot? mappingSnapshot = null;
        try
        {
            // Once the snapshot exists, the finally block restores it whether mapping returns
            // success, failure or throws. Restore errors are swallowed so they cannot replace the
            // result. Cancellation is rethrown, and any other exception becomes a failed map
            // carrying its message.
            mappingSnapshot = await remote.PrepareEndpointMappingAsync(cancellationToken);
            return await MapBySignalAsync(renders, captures, remote, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new VoiceMeeterEndpointMap(false, "端点信号映射失败：" + ex.Message);
        }
        finally
        {
            if (mappingSnapshot != null)
            {
                try
                {
                    remote.RestoreEndpointMapping(mappingSnapshot);
                }
                catch
                {
                }
            }
        }
    }

    private static async Task<VoiceMeeterEndpointMap> MapBySignalAsync(
        IReadOnlyList<AudioOutputDevice> renders,
        IReadOnlyList<AudioOutputDevice> captures,
        VoiceMeeterRemoteService remote,
        CancellationToken cancellationToken)
    {
        var mainHits = new List<AudioOutputDevice>();
        var auxHits = new List<AudioOutputDevice>();
        // Renders are measured one after another, each taking at least the 1.8 s meter window.
        foreach (var render in renders)
        {
            var peaks = await MeasureVirtualStripPeaksAsync(render.Id, remote, cancellationToken);
            // A render counts as a hit when its peak exceeds 0.0009 and is more than 1.8 times the
            // other peak. For example, main 0.01 and aux 0.004 gives a main hit, since 0.01 >
            // 0.0072, and no aux hit. The two conditions exclude each other, so one render never
            // lands in both lists.
            if (peaks.MainPeak > 0.0009 && peaks.MainPeak > peaks.AuxPeak * 1.8f)
                mainHits.Add(render);
            if (peaks.AuxPeak > 0.0009 && peaks.AuxPeak > peaks.MainPeak * 1.8f)
                auxHits.Add(render);
        }
        // Requires exactly one main and one AUX hit. Zero hits or several hits both fail.
        if (mainHits.Count != 1 || auxHits.Count != 1)
            return new VoiceMeeterEndpointMap(false,
                "无法唯一确认 VoiceMeeter Input/AUX Input；没有修改路由或隐藏端点。",
                UsedSignalMapping: true);

        // The tone plays on the AUX render chosen above. Every capture whose amplitude exceeds
        // MinimumDetectedAmplitude counts, and exactly one must.
        var captureObservations = await CaptureWhileToneAsync(captures, auxHits[0].Id, cancellationToken);
        var b1Hits = captureObservations
            .Where(pair => pair.Amplitude > SoftAudioTestSignal.MinimumDetectedAmplitude)
            .Select(pair => pair.Device).ToArray();
        if (b1Hits.Length != 1)
            return new VoiceMeeterEndpointMap(false,
                "无法唯一确认 VoiceMeeter B1；没有修改路由或隐藏端点。",
                UsedSignalMapping: true);

        return await VerifyMapAsync(
                mainHits[0], auxHits[0], b1Hits[0], captures, remote, cancellationToken)
            ? Result(mainHits[0], auxHits[0], b1Hits[0], true)
            : new VoiceMeeterEndpointMap(false,
                "端点反向信号验证未通过；没有修改路由或隐藏端点。",
                UsedSignalMapping: true);
    }

    /// <summary>
    /// Re-measures main and AUX separately under the same threshold and 1.8 ratio rules. It passes
    /// only if the tone on AUX is heard by exactly one capture, and that capture's ID equals b1's
    /// ignoring case.
    /// </summary>
    private static async Task<bool> VerifyMapAsync(
        AudioOutputDevice main,
        AudioOutputDevice aux,
        AudioOutputDevice b1,
        IReadOnlyList<AudioOutputDevice> captures,
        VoiceMeeterRemoteService remote,
        CancellationToken cancellationToken)
    {
        var mainPeaks = await MeasureVirtualStripPeaksAsync(main.Id, remote, cancellationToken);
        var auxPeaks = await MeasureVirtualStripPeaksAsync(aux.Id, remote, cancellationToken);
        var b1Observations = await CaptureWhileToneAsync(captures, aux.Id, cancellationToken);
        var b1Hits = b1Observations
            .Where(pair => pair.Amplitude > SoftAudioTestSignal.MinimumDetectedAmplitude)
            .ToArray();
        return mainPeaks.MainPeak > 0.0009 && mainPeaks.MainPeak > mainPeaks.AuxPeak * 1.8f
            && auxPeaks.AuxPeak > 0.0009 && auxPeaks.AuxPeak > auxPeaks.MainPeak * 1.8f
            && b1Hits.Length == 1 && b1Hits[0].Device.Id.Equals(b1.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for blank IDs or any non-cancellation error. The B1 ID is wrapped in a device
    /// record so CaptureWhileToneAsync probes only that endpoint. The result is true only when that
    /// single observation exceeds MinimumDetectedAmplitude.
    /// </summary>
    public async Task<bool> VerifyTtsToB1Async(
        string auxInputId,
        string b1Id,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(auxInputId) || string.IsNullOrWhiteSpace(b1Id))
            return false;
        try
        {
            var observations = await CaptureWhileToneAsync(
                    new[] { new AudioOutputDevice(b1Id, "mapped B1", AudioEndpointDirection.Render, AudioDeviceType.Standard) },
                    auxInputId,
                    cancellationToken);
            return observations.Length == 1 && observations[0].Amplitude > SoftAudioTestSignal.MinimumDetectedAmplitude;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    private static VoiceMeeterEndpointMap Result(
        AudioOutputDevice main, AudioOutputDevice aux, AudioOutputDevice b1, bool signal)
        => new(true,
            signal ? "已用信号确认 VoiceMeeter 端点映射。" : "已确认 VoiceMeeter 端点映射。",
            main.Id, aux.Id, b1.Id, main.Name, aux.Name, b1.Name, signal);

    /// <summary>
    /// Unlike ResolveRequiredRoles, this requires exactly one endpoint per role. A duplicate or
    /// missing name returns false with a failure map.
    /// </summary>
    public static bool TryResolveStandardNames(
        IReadOnlyList<AudioOutputDevice> renders,
        IReadOnlyList<AudioOutputDevice> captures,
        out VoiceMeeterEndpointMap map)
    {
        var mains = renders.Where(endpoint => HasStandardName(endpoint.Name, "Voicemeeter Input")).ToArray();
        var auxes = renders.Where(endpoint => HasStandardName(endpoint.Name, "Voicemeeter AUX Input")).ToArray();
        var b1s = captures.Where(endpoint => HasStandardName(endpoint.Name, "Voicemeeter Out B1")).ToArray();
        if (mains.Length == 1 && auxes.Length == 1 && b1s.Length == 1)
        {
            map = Result(mains[0], auxes[0], b1s[0], false);
            return true;
        }
        map = new VoiceMeeterEndpointMap(
            false,
            "端点显示名称不完整或重复，需要进行信号识别。");
        return false;
    }

    /// <summary>
    /// Uses the same exact-or-" (" rule as IsStandardRole, but name must not be null because Trim
    /// is called on it directly.
    /// </summary>
    private static bool HasStandardName(string name, string standardName)
    {
        var trimmed = name.Trim();
        return trimmed.Equals(standardName, StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith(standardName + " (", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVoiceMeeter(AudioOutputDevice endpoint)
        => VbAudioEndpointStateService.IsVoiceMeeter(endpoint.Name);

    /// <summary>
    /// The background loop samples strip indices 3 and 4 every 45 ms for 1.8 s from its start and
    /// keeps the maximum of each. The tone starts after a 150 ms delay, so the meter is already
    /// running when sound begins. The method returns only after both playback and the meter window
    /// finish.
    /// </summary>
    private static async Task<(float MainPeak, float AuxPeak)> MeasureVirtualStripPeaksAsync(
        string renderId,
        VoiceMeeterRemoteService remote,
        CancellationToken cancellationToken)
    {
        using var playback = new AudioTestPlayback(renderId, SoftAudioTestSignal.Create());
        float main = 0, aux = 0;
        // A linked source lets the finally block stop the meter loop when playback fails or the
        // caller cancels, without cancelling the caller's own token.
        using var measurement = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var meterTask = Task.Run(async () =>
        {
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(1.8);
            while (DateTime.UtcNow < until)
            {
                main = Math.Max(main, remote.ReadStripPeak(3));
                aux = Math.Max(aux, remote.ReadStripPeak(4));
                await Task.Delay(45, measurement.Token);
            }
        }, measurement.Token);
        try
        {
            await Task.Delay(150, cancellationToken);
            await playback.PlayAsync(cancellationToken);
            await meterTask;
            return (main, aux);
        }
        finally
        {
            // Cancelling and then awaiting makes sure the meter loop has ended before the playback
            // is disposed. Only the cancellation raised by this source is swallowed. On the
            // success path the task has already completed, so the second await returns at once.
            measurement.Cancel();
            try
            {
                await meterTask;
            }
            catch (OperationCanceledException) when (measurement.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Returns one tuple per capture, in input order, with amplitude 0 when the probe found no
    /// match. Single throws if the probe returns no observation, or more than one, for an ID.
    /// </summary>
    private static async Task<(AudioOutputDevice Device, float Amplitude)[]> CaptureWhileToneAsync(
        IReadOnlyList<AudioOutputDevice> captures,
        string renderId,
        CancellationToken cancellationToken)
    {
        var observations = await AudioTestSignalProbe.MeasureAsync(
                renderId,
                captures.Select(device => device.Id).ToArray(),
                cancellationToken);
        return captures.Select(device =>
        {
            var match = observations.Single(observation =>
                observation.EndpointId.Equals(device.Id, StringComparison.OrdinalIgnoreCase)).Match;
            return (device, match.Found ? match.Amplitude : 0f);
        }).ToArray();
    }
}
