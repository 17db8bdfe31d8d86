/*
 * Loads the VoiceMeeter Remote library on first use, keeps one login session for the whole
 * process, and drives Banana's routing through named float and string parameters. Most public
 * operations run in the same order: EnsureLoaded binds the exports, EnsureBananaReadyAsync logs in
 * and then starts Banana or waits until it reports type 2, and parameters are written and then
 * read back for confirmation. The library handle, the delegates and the loggedIn flag are static
 * and shared by every instance; SessionSync guards loading, login and shutdown, and a ProcessExit
 * hook logs out once. Snapshots capture and restore the managed strip and bus values around route
 * rebuilds, and the level readers map strips and buses to Banana's fixed channel indices.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// An instance holds only its disposed flag, and all native state is static. Disposing one instance
/// therefore makes its own EnsureLoaded calls throw, but it neither unloads the library nor ends
/// the shared login.
/// </summary>
public sealed class VoiceMeeterRemoteService : IDisposable
{
    /// <summary>
    /// nint.Zero means the library is not loaded yet. EnsureLoaded tests this under SessionSync so
    /// that the library is loaded at most once.
    /// </summary>
    private static nint library;
    /// <summary>
    /// These delegates stay null until EnsureLoaded binds them. Callers use the ! operator on them
    /// only after they have called EnsureLoaded.
    /// </summary>
    private static LoginDelegate? login;
    private static LogoutDelegate? logout;
    private static RunVoiceMeeterDelegate? runVoiceMeeter;
    private static SetParameterFloatDelegate? setFloat;
    private static SetParameterStringDelegate? setString;
    private static GetParameterFloatDelegate? getFloat;
    private static GetParameterStringDelegate? getString;
    private static GetLevelDelegate? getLevel;
    private static GetVoiceMeeterTypeDelegate? getVoiceMeeterType;
    private static IsParametersDirtyDelegate? isParametersDirty;
    private static GetDeviceNumberDelegate? getOutputDeviceNumber;
    private static GetDeviceDescriptionDelegate? getOutputDeviceDescription;
    /// <summary>
    /// The flag is volatile because level readers and EnsureBananaReadyAsync read it outside the
    /// lock. Several methods set it directly, as well as LoginShared inside the lock.
    /// </summary>
    private static volatile bool loggedIn = false;
    private static readonly object SessionSync = new();
    /// <summary>
    /// Once ShutdownSharedSession sets this, it is never cleared. From then on LoginShared returns
    /// -1 and no new session opens during exit.
    /// </summary>
    private static bool shuttingDown;
    private bool disposed;

    /// <summary>以下 VoiceMeeter STRIP 参数属于耳机发声路由；不回退任何 BUS 全局参数。</summary>
    private static readonly string[] ManagedRouteParameterNames =
    [
        // Strip[0]是实体麦克风 A/B 路由；该 VoiceMeeter 是 WDM，不得混用 MME 键值。
        "Strip[0].A1", "Strip[0].A2", "Strip[0].A3", "Strip[0].B1", "Strip[0].B2",
        "Strip[0].Mute", "Strip[0].Gain",
        "Strip[3].A1", "Strip[3].A2", "Strip[3].A3", "Strip[3].B1", "Strip[3].B2",
        "Strip[3].Mute", "Strip[3].Gain",
        "Strip[4].A1", "Strip[4].A2", "Strip[4].A3", "Strip[4].B1", "Strip[4].B2",
        "Strip[4].Mute", "Strip[4].Gain",
        "Bus[0].Mute", "Bus[0].Gain",
        "Bus[3].Mute", "Bus[3].Gain"
    ];

    /// <summary>
    /// Runs once before the type is first used, so the exit hook is registered a single time
    /// however many instances exist.
    /// </summary>
    static VoiceMeeterRemoteService()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownSharedSession();
    }

    /// <summary>
    /// Validates both names, brings Banana to a ready state, sets the A1 headphone (unless
    /// preserveCurrentA1 is set) and the WDM microphone, then writes the fixed route until the
    /// readback passes. Cancellation propagates. Any other failure is returned as a failed result
    /// carrying the exception message. On success the microphone name is returned in the fifth
    /// field.
    /// </summary>
    public async Task<VoiceMeeterRouteResult> ConfigureAsync(string headphoneName, string microphoneName,
                                                             CancellationToken cancellationToken = default,
                                                             bool preserveCurrentA1 = false,
                                                             string? headphoneEndpointId = null)
    {
        // Blank names fail before any native call is made.
        if (string.IsNullOrWhiteSpace(headphoneName))
        {
            return new(false, "请先选择你实际使用的耳机或扬声器。", "", "", "");
        }
        if (string.IsNullOrWhiteSpace(microphoneName))
        {
            return new(false, "请先在“自己发言设置”选择实体麦克风。", "", "", "");
        }
        try
        {
            EnsureLoaded();
            await EnsureBananaReadyAsync(cancellationToken);
            VoiceMeeterSetupService.TryHideBananaWindow();
            // Driver prefixes are stripped, so "WDM: Headset Mic" becomes "Headset Mic".
            var headphone = NormalizeDeviceName(headphoneName);
            var microphone = NormalizeDeviceName(microphoneName);
            // When preserveCurrentA1 is set, A1 is left alone and the readback compares it with
            // the normalized headphoneName as given.
            if (!preserveCurrentA1)
            {
                // The selected name is replaced by the exact MME name that VoiceMeeter enumerates,
                // so the later readback compares against that same name.
                headphone = ResolveMmeOutputName(headphone, headphoneEndpointId);
                await SetStringWithRetryAsync("Bus[0].Device.MME", headphone, cancellationToken);
            }
            await SetStringWithRetryAsync("Strip[0].Device.WDM", microphone, cancellationToken);
            // This 1200 ms pause lets the engine apply the device changes before the route values
            // are written. The retry loop below covers slower cases.
            await Task.Delay(1200, cancellationToken);

            Exception? readbackFailure = null;
            // Up to four passes. Each pass rewrites every mute, gain and route value, waits 350 ms
            // and reads back. A passing readback clears readbackFailure and leaves the loop. After
            // four failures the last exception is rethrown.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                // Mutes are cleared and gains set to 0 on strips 0, 3 and 4 and on buses 0 and 3,
                // which are the same values the snapshot list records.
                SetFloat("Strip[0].Mute", 0f);
                SetFloat("Strip[0].Gain", 0f);
                SetFloat("Strip[3].Mute", 0f);
                SetFloat("Strip[3].Gain", 0f);
                SetFloat("Strip[4].Mute", 0f);
                SetFloat("Strip[4].Gain", 0f);
                SetFloat("Bus[0].Mute", 0f);
                SetFloat("Bus[0].Gain", 0f);
                SetFloat("Bus[3].Mute", 0f);
                SetFloat("Bus[3].Gain", 0f);
                SetRoute("Strip[0]", false, true); // 真实麦克风只进 B1，丌进 A1，避免环回。
                SetRoute("Strip[3]", true, false);
                SetRoute("Strip[4]", true, true);   // TTS 双路：A1本地 + B1录制

                await Task.Delay(350, cancellationToken);
                // Polling the dirty flag makes the reads that follow see the values just written.
                // Its return value is ignored.
                isParametersDirty?.Invoke();
                try
                {
                    ValidateRouteReadback(headphone, microphone);
                    readbackFailure = null;
                    break;
                }
                catch (Exception exception)
                {
                    readbackFailure = exception;
                }
            }
            if (readbackFailure != null)
            {
                // This is thrown inside the try, so the general catch below turns it into a failed
                // result built from its message.
                throw readbackFailure;
            }
            VoiceMeeterSetupService.TryHideBananaWindow();
            return new(true, "VoiceMeeter Banana 路由已写入并通过 Remote API 回读验证。", "", "", microphone);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported, so callers can tell aborting apart
            // from failing.
            throw;
        }
        catch (Exception exception)
        {
            return new(false, "VoiceMeeter 配置失败：" + exception.Message, "", "", "");
        }
    }

    /// <summary>
    /// Acts only while Banana is running and the saved endpoint ID is among the active loopback
    /// devices. Otherwise it returns a failure and leaves the settings as they are. It rewrites the
    /// A1 MME name, restarts the engine and confirms A1 by readback.
    /// </summary>
    public async Task<VoiceMeeterRouteResult> ReconnectHeadsetAsync(
        string headphoneName,
        string endpointId,
        CancellationToken cancellationToken)
    {
        if (!VoiceMeeterSetupService.IsBananaRunning())
        {
            return new(false, "VoiceMeeter 尚未运行，保留耳机设置等待恢复。", "", "", "");
        }
        // The endpoint IDs are compared without regard to case.
        if (!LoopbackAudioCaptureSource.GetActiveDevices().Any(
            device => device.Id.Equals(endpointId, StringComparison.OrdinalIgnoreCase)))
        {
            return new(false, "原耳机尚未连接，保留原设备等待恢复。", "", "", "");
        }
        try
        {
            EnsureLoaded();
            await EnsureBananaReadyAsync(cancellationToken);
            var mmeName = ResolveMmeOutputName(headphoneName, endpointId);
            await SetStringWithRetryAsync("Bus[0].Device.MME", mmeName, cancellationToken);
            // A failed restart result is returned unchanged, so its message reaches the caller.
            var restart = await RestartAudioEngineAsync(cancellationToken);
            if (!restart.Success)
            {
                return restart;
            }
            // DeviceReadbackMatches accepts a readback that VoiceMeeter has truncated to 31
            // characters.
            if (!DeviceReadbackMatches(ReadString("Bus[0].Device.Name"), mmeName))
            {
                return new(false, "原耳机已连接，VoiceMeeter A1 尚未恢复。", "", "", "");
            }
            return new(true, "原耳机的 MME 共享连接已恢复。", "", "", "");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return new(false, "恢复原耳机连接失败：" + exception.Message, "", "", "");
        }
    }

    /// <summary>
    /// Writes 1 to Command.Restart, waits 1600 ms and then requires a type result of 0 with type 2.
    /// A timeout or a wrong type gives a failed result instead of an exception.
    /// </summary>
    public async Task<VoiceMeeterRouteResult> RestartAudioEngineAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            EnsureLoaded();
            await EnsureBananaReadyAsync(cancellationToken);
            SetFloat("Command.Restart", 1f);
            await Task.Delay(1600, cancellationToken);
            isParametersDirty?.Invoke();
            // C# evaluates arguments from left to right, so the call fills type before the second
            // argument reads it.
            return IsBananaReady(getVoiceMeeterType!(out var type), type)
                ? new(true, "VoiceMeeter 音频引擎已重新启动。", "", "", "")
                : new(false, "VoiceMeeter 音频引擎重启后尚未就绪。", "", "", "");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return new(false, "VoiceMeeter 音频引擎重启失败：" + exception.Message, "", "", "");
        }
    }

    /// <summary>
    /// A check that only reads. It never launches Banana and never writes parameters. It logs in if
    /// needed, then fails on any login code other than 0 or on any type other than 2. It has no
    /// awaits, so it completes synchronously.
    /// </summary>
    public async Task<VoiceMeeterRouteResult> ValidateCurrentConfigurationAsync(
        string headphoneName, string microphoneName, CancellationToken cancellationToken = default,
        string? headphoneEndpointId = null)
    {
        try
        {
            EnsureLoaded();
            // LoginShared returns 0 at once when a session is already open. Any nonzero code fails
            // here, 1 included.
            if (!loggedIn) { var result = LoginShared(); if (result != 0) return new(false, $"VoiceMeeter Remote API 未连接（代码 {result}）。", "", "", ""); loggedIn = true; }
            if (getVoiceMeeterType!(out var type) != 0 || type != 2) return new(false, "当前运行的不是 VoiceMeeter Banana；请关闭 Standard/Potato 后修复。 ", "", "", "");
            cancellationToken.ThrowIfCancellationRequested();
            isParametersDirty?.Invoke();
            // Passing the endpoint ID lets the readback re-resolve the MME name when the raw names
            // differ.
            ValidateRouteReadback(NormalizeDeviceName(headphoneName), NormalizeDeviceName(microphoneName), headphoneEndpointId);
            return new(true, "VoiceMeeter Remote API、Banana类型、A1、麦克风和固定路由均已回读通过。", "", "", "");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { return new(false, "VoiceMeeter 健康检查失败：" + exception.Message, "", "", ""); }
    }

    /// <summary>保存重建 VoiceMeeter 路由前的真实 A1/B-mic/Strip 值。</summary>
    public async Task<VoiceMeeterRouteRestoreSnapshot> CaptureManagedRouteSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        await EnsureBananaReadyAsync(cancellationToken);
        // Device names are read with only Trim applied, so any driver prefix survives for the
        // restore. ReadFloat throws on any failed read, so a partial snapshot is never returned.
        return new VoiceMeeterRouteRestoreSnapshot
        {
            A1DeviceName = ReadString("Bus[0].Device.Name"),
            MicrophoneDeviceName = ReadString("Strip[0].Device.Name"),
            Parameters = ManagedRouteParameterNames.ToDictionary(
                key => key, ReadFloat, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Fails at once on a null snapshot or an empty parameter set. Otherwise it writes the devices
    /// first and then every float, and waits 800 ms. Here every exception, cancellation included,
    /// is reported as a failed result.
    /// </summary>
    public async Task<VoiceMeeterRouteResult> RestoreManagedRouteSnapshotAsync(
        VoiceMeeterRouteRestoreSnapshot? snapshot,
        CancellationToken cancellationToken = default)
    {
        if (snapshot is null || snapshot.Parameters.Count == 0)
        {
            return new(false, "没有找到可恢复的回音石路由快照。", "", "", "");
        }
        try
        {
            EnsureLoaded();
            await EnsureBananaReadyAsync(cancellationToken);
            // 设备参数按快照中的驱动前缀写回；未带前缀时使用默认驱动类型。
            if (!string.IsNullOrWhiteSpace(snapshot.A1DeviceName))
            {
                // A value without a prefix is written to the MME key for A1. The microphone below
                // falls back to the WDM key.
                await SetSnapshotDeviceAsync(
                    "Bus[0].Device", "MME", snapshot.A1DeviceName, cancellationToken);
            }
            if (!string.IsNullOrWhiteSpace(snapshot.MicrophoneDeviceName))
            {
                await SetSnapshotDeviceAsync(
                    "Strip[0].Device", "WDM", snapshot.MicrophoneDeviceName, cancellationToken);
            }
            // The first write that is rejected throws, and the values after it are left as they
            // are.
            foreach (var (key, value) in snapshot.Parameters)
            {
                SetFloat(key, value);
            }
            await Task.Delay(800, cancellationToken);
            isParametersDirty?.Invoke();
            return new(true, "已恢复回音石写入前保存的 VoiceMeeter 路由快照。", "", "", "");
        }
        catch (Exception exception)
        {
            return new(false, "恢复 VoiceMeeter 路由失败：" + exception.Message, "", "", "");
        }
    }

    /// <summary>
    /// Checks only Windows endpoints through the capture sources and makes no Remote API call.
    /// "Voicemeeter AUX Input" satisfies the AUX test but is excluded from virtualOutput because
    /// its name contains AUX.
    /// </summary>
    public VoiceMeeterRouteResult ValidateEndpoints()
    {
        var outputs = LoopbackAudioCaptureSource.GetActiveDevices();
        var inputs = MicrophoneAudioCaptureSource.GetActiveDevices();
        var virtualOutput = outputs.FirstOrDefault(device => Contains(device.Name, "Voicemeeter Input") && !Contains(device.Name, "AUX"));
        var virtualAux = outputs.FirstOrDefault(device => Contains(device.Name, "Voicemeeter AUX Input"));
        // && binds tighter than ||. The test reads as: "Out B1", or "Output" without "AUX".
        var virtualMicrophone = inputs.FirstOrDefault(device => Contains(device.Name, "Voicemeeter Out B1")
            || Contains(device.Name, "Voicemeeter Output") && !Contains(device.Name, "AUX"));
        if (virtualOutput is null || virtualAux is null || virtualMicrophone is null)
        {
            List<string> missing = [];
            if (virtualOutput is null) { missing.Add("Voicemeeter Input"); }
            if (virtualAux is null) { missing.Add("Voicemeeter AUX Input"); }
            if (virtualMicrophone is null) { missing.Add("Voicemeeter Out B1"); }
            return new(false, "驱动端点尚未就绪：" + string.Join("、", missing) + "。安装后请重启 Windows。", "", "", "");
        }
        // On success the fields hold the main input, the AUX input and the B1 capture name, in
        // that order.
        return new(true, "VoiceMeeter Banana 必需虚拟端点已就绪。", virtualOutput.Name, virtualAux.Name, virtualMicrophone.Name);
    }

    /// <summary>
    /// Returns 0 when no login is possible or when anything throws. Otherwise it takes the highest
    /// usable type-3 level across the bus's eight channels; bus 3, for example, reads channels 24
    /// to 31.
    /// </summary>
    public float ReadOutputBusPeak(int busIndex = 0)
    {
        try
        {
            EnsureLoaded();
            if (!loggedIn && LoginShared() == 0) { loggedIn = true; }
            if (!loggedIn) { return 0f; }
            isParametersDirty?.Invoke();
            var peak = 0f;
            var (firstChannel, channelCount) = GetBananaOutputChannelRange(busIndex);
            for (var channel = firstChannel; channel < firstChannel + channelCount; channel++)
            {
                // Failed reads and out-of-range values are skipped, so a silent or unreadable bus
                // reports 0.
                if (getLevel!(3, channel, out var value) == 0 && IsUsableNormalLevel(value))
                {
                    peak = Math.Max(peak, value);
                }
            }
            return peak;
        }
        catch { return 0f; }
    }

    /// <summary>读用于 VoiceMeeter Input 映射检测的 Strip 3/4 输入层级。</summary>
    public float ReadStripPeak(int stripIndex)
    {
        try
        {
            EnsureLoaded();
            if (!loggedIn && LoginShared() == 0) { loggedIn = true; }
            if (!loggedIn) { return 0f; }
            isParametersDirty?.Invoke();
            var peak = 0f;
            // 输入层级矩阵和输出层级矩阵使用各自的通道坐标系。混用同一坐标会
            // 读到原样静音的 Voicemeeter Input，挡住用户已经正确设置的输出映射。
            var (firstChannel, channelCount) = GetBananaInputChannelRange(stripIndex);
            for (var channel = firstChannel; channel < firstChannel + channelCount; channel++)
            {
                // Type 0 reads input levels. Strip 4 maps to channels 14 to 21.
                if (getLevel!(0, channel, out var value) == 0 && IsUsableNormalLevel(value))
                { peak = Math.Max(peak, value); }
            }
            return peak;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// Strips 0 to 2 have two channels each (0–1, 2–3, 4–5), and strips 3 and 4 have eight each,
    /// starting at 6 and at 14. Any other index throws. Strip 2, for example, gives (4, 2).
    /// </summary>
    public static (int FirstChannel, int ChannelCount) GetBananaInputChannelRange(int stripIndex)
    {
        return stripIndex switch
        {
            0 or 1 or 2 => (stripIndex * 2, 2),
            3 => (6, 8),
            4 => (14, 8),
            _ => throw new ArgumentOutOfRangeException(nameof(stripIndex))
        };
    }

    /// <summary>枚举Banana每个总线的真实硬件输出通道。</summary>
    public static (int FirstChannel, int ChannelCount) GetBananaOutputChannelRange(int busIndex)
    {
        // Only buses 0 to 4 are accepted. Bus 4 gives (32, 8), ending at channel 39, the last one
        // the 40-channel diagnostic scan covers.
        if (busIndex < 0 || busIndex > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(busIndex));
        }
        return (busIndex * 8, 8);
    }

    /// <summary>只接受 0 到 1.5 之间的有限层级值。</summary>
    public static bool IsUsableNormalLevel(float value)
    {
        // NaN and the infinities are rejected, and the bounds are inclusive: 1.5 passes, while
        // -0.1 and 2.0 fail.
        return !float.IsNaN(value) &&
               !float.IsInfinity(value) &&
               value >= 0f &&
               value <= 1.5f;
    }

    /// <summary>
    /// Captures 14 values for strips 3 and 4, then routes strip 3 to no output and strip 4 to B1
    /// only, both unmuted, so the level on each strip can be told apart. Gains are recorded but not
    /// changed. The caller must pass the returned snapshot to RestoreEndpointMapping.
    /// </summary>
    public async Task<VoiceMeeterMappingRouteSnapshot> PrepareEndpointMappingAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        await EnsureBananaReadyAsync(cancellationToken);
        // Strip 3/4的层级等于“进入总线”，必须同时含输出分组开关。
        // 用有限脉冲推断会被Voicemeeter Input输出映射和综合音量覆盖。
        var original = new[]
        {
            "Strip[3].A1", "Strip[3].A2", "Strip[3].A3", "Strip[3].B1", "Strip[3].B2",
            "Strip[4].A1", "Strip[4].A2", "Strip[4].A3", "Strip[4].B1", "Strip[4].B2",
            "Strip[3].Mute", "Strip[4].Mute", "Strip[3].Gain", "Strip[4].Gain"
        }.ToDictionary(key => key, ReadFloat, StringComparer.Ordinal);
        SetRoute("Strip[3]", false, false);
        SetRoute("Strip[4]", false, true); // 只让B1录制作为TTS检测通道
        SetFloat("Strip[3].Mute", 0f);
        SetFloat("Strip[4].Mute", 0f);
        // 不静音A1：玩家必须继续听到耳机本身。
        return new(original);
    }

    /// <summary>
    /// Runs synchronously and does not call EnsureLoaded, so it depends on the delegates already
    /// bound by PrepareEndpointMappingAsync. The first rejected write throws and stops the rest.
    /// </summary>
    public void RestoreEndpointMapping(VoiceMeeterMappingRouteSnapshot snapshot)
    {
        foreach (var (key, value) in snapshot.Parameters)
        {
            SetFloat(key, value);
        }
    }

    /// <summary>
    /// For each level type from 0 to 3 it reports the channel with the highest usable level. ch-1
    /// with 0% means no channel rose above zero. Any exception becomes a text result instead of
    /// propagating.
    /// </summary>
    public string ReadLevelDiagnostic()
    {
        try
        {
            EnsureLoaded();
            if (!loggedIn && LoginShared() == 0) { loggedIn = true; }
            if (!loggedIn) { return "VoiceMeeter Remote API not logged in."; }
            isParametersDirty?.Invoke();
            // type=3 返回物理输出总线电平；type=0 返回输入通道。
            // VoiceMeeter输出通道是固定坐标系，每线8路，丌是当前耳机设备的物理路数。
            // 输出类型覆盖最多40路，其余类型扫描22路；未知通道会安全返回0。
            List<string> parts = [];
            for (var type = 0; type <= 3; type++)
            {
                var best = 0f; var peakChannel = -1;
                // 40 channels means five buses of eight each.
                var scanLimit = type == 3 ? 40 : 22;
                for (var channel = 0; channel < scanLimit; channel++)
                {
                    // The strict > keeps the first channel when levels tie and never records a
                    // zero level as the peak.
                    if (getLevel!(type, channel, out var value) == 0 && IsUsableNormalLevel(value) && value > best)
                    {
                        best = value;
                        peakChannel = channel;
                    }
                }
                // P0 formats the level as a whole percentage, so 0.42 appears as about 42%.
                parts.Add($"type{type}:ch{peakChannel}={best:P0}");
            }
            return string.Join(", ", parts);
        }
        catch (Exception exception) { return "level diagnostic failed: " + exception.Message; }
    }

    /// <summary>
    /// Checks the six A1/B1 switches, then the A1 and microphone names, and throws
    /// InvalidOperationException at the first mismatch. A2, A3, B2, mute and gain are not checked
    /// here.
    /// </summary>
    private void ValidateRouteReadback(string headphoneName, string microphoneName,
                                       string? headphoneEndpointId = null)
    {
        // 实体麦克风只进B1，不回环进耳机；Strip 3/4 必须进A1，TTS 同时进B1。
        ExpectRoute("Strip[0].A1", false);
        ExpectRoute("Strip[0].B1", true);
        ExpectRoute("Strip[3].A1", true);
        ExpectRoute("Strip[3].B1", false);
        ExpectRoute("Strip[4].A1", true);
        ExpectRoute("Strip[4].B1", true);
        var actualA1 = ReadString("Bus[0].Device.Name");
        var actualMicrophone = ReadString("Strip[0].Device.Name");
        // Re-resolves only when an endpoint ID is present and the normalized A1 readback differs
        // from the expected name exactly. The matching itself still goes through
        // DeviceReadbackMatches.
        if (!string.IsNullOrWhiteSpace(headphoneEndpointId)
            && !NormalizeDeviceName(actualA1).Equals(headphoneName, StringComparison.OrdinalIgnoreCase))
        {
            // VoiceMeeter只回读到31个字符；校验原值时被截断的同名设备仍能通过。
            // 有CoreAudio端点标识时始终按端点ID重新解析MME名称。
            headphoneName = ResolveMmeOutputName(headphoneName, headphoneEndpointId);
        }
        if (!DeviceReadbackMatches(actualA1, headphoneName))
        {
            throw new InvalidOperationException($"A1设备回读不一致：当前“{actualA1}”。");
        }
        if (!DeviceReadbackMatches(actualMicrophone, microphoneName))
        {
            throw new InvalidOperationException($"麦克风设备回读不一致：当前“{actualMicrophone}”。");
        }
    }

    /// <summary>
    /// A switch counts as on at 0.5 or above, so 1.0 reads as on and 0.0 as off. A negative read
    /// code throws before the value is compared.
    /// </summary>
    private void ExpectRoute(string name, bool expected)
    {
        var result = getFloat!(name, out var value);
        if (result < 0) { throw new InvalidOperationException($"Remote API无法读取参数{name}（代码{result}）。"); }
        if ((value >= 0.5f) != expected)
        { throw new InvalidOperationException($"路由参数{name}未生效。");
        }
    }

    /// <summary>
    /// Reads into a 512-character buffer and trims the result. Any negative code throws instead of
    /// returning an empty name.
    /// </summary>
    private string ReadString(string name)
    {
        var builder = new StringBuilder(512);
        var result = getString!(name, builder);
        if (result < 0)
        { throw new InvalidOperationException($"Remote API无法读取设备{name}（代码{result}）。");
        }
        return builder.ToString().Trim();
    }

    /// <summary>读取失败时抛出异常，不返回伪装成功的默认值。</summary>
    private float ReadFloat(string name)
    {
        var result = getFloat!(name, out var value);
        if (result < 0)
        { throw new InvalidOperationException($"Remote API无法读取参数{name}（代码{result}）。");
        }
        return value;
    }

    /// <summary>Remote API写入MME耳机时只接受VoiceMeeter枚举出的精确名称。</summary>
    private string ResolveMmeOutputName(string selectedName, string? endpointId)
    {
        // Without an endpoint ID, the name must match exactly one active loopback device, ignoring
        // case. No match, or several matches, throws.
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            var matches = LoopbackAudioCaptureSource.GetActiveDevices()
                .Where(device => device.Name.Equals(selectedName, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1)
            { throw new InvalidOperationException("无法唯一确定所选耳机，请刷新设备并重新选择。"); }
            endpointId = matches[0].Id;
        }

        // 必须使用与VoiceMeeter完全一致的MME设备枚举，随后按端点ID和硬件ID唯一确定。
        List<string> mmeOutputNames = [];
        // A count outside 0 to 1024 is treated as an enumeration failure.
        var count = getOutputDeviceNumber!();
        if (count < 0 || count > 1024)
        { throw new InvalidOperationException("VoiceMeeter 无法枚举音频输出设备。"); }
        for (var index = 0; index < count; index++)
        {
            var name = new StringBuilder(1024);
            var hardwareId = new StringBuilder(1024);
            // Only entries read with code 0 and type 1 are collected. The hardware ID buffer is
            // filled but not used here.
            if (getOutputDeviceDescription!(index, out var type,
                name, hardwareId) == 0 && type == 1)
            {
                mmeOutputNames.Add(name.ToString().Trim());
            }
        }

        // MmeOutputDeviceCatalog.Resolve maps the endpoint to one of the collected names. When it
        // fails, its message becomes the exception text.
        var match = MmeOutputDeviceCatalog.Resolve(endpointId, MmeOutputDeviceCatalog.Enumerate(), mmeOutputNames);
        if (!match.Success)
        { throw new InvalidOperationException(match.Message); }
        // Only the name lengths are logged, never the names themselves.
        DiagnosticLog.Info("voicemeeter-remote",
            $"阶段=匹配MME耳机；完整名称长度={selectedName.Length}；MME名称长度={match.Name.Length}；共享连接=保留");
        return match.Name;
    }

    /// <summary>VoiceMeeter按MME规则截断设备名；完整端点名仅需唯一映射。</summary>
    public static bool DeviceReadbackMatches(string actual, string expected)
    {
        // Both sides are normalized first, and an empty side never matches. A suffix match in
        // either direction passes, so "Headphones" matches "USB Headphones". A 31-character
        // readback also passes when it is the start of a longer expected name; a 30-character
        // prefix does not.
        actual = NormalizeDeviceName(actual);
        expected = NormalizeDeviceName(expected);
        if (actual.Length == 0 || expected.Length == 0) { return false; }
        if (actual.Equals(expected, StringComparison.OrdinalIgnoreCase)
            || actual.EndsWith(expected, StringComparison.OrdinalIgnoreCase)
            || expected.EndsWith(actual, StringComparison.OrdinalIgnoreCase)) { return true; }
        return actual.Length == 31 && expected.Length > actual.Length &&
               expected.StartsWith(actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>VoiceMeeter 写入值可以带驱动前缀；回读与显示统一用设备名。</summary>
    public static string NormalizeDeviceName(string value)
    {
        // Only the first matching prefix is removed, ignoring case, so " mme: Speakers " becomes
        // "Speakers".
        var trimmed = value.Trim();
        foreach (var prefix in new[] { "WDM:", "KS:", "MME:", "ASIO:" })
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            { return trimmed[prefix.Length..].Trim(); }
        }
        return trimmed;
    }

    /// <summary>
    /// Reuses an open session that already reports Banana. Otherwise it logs in, accepting codes 0,
    /// 1 and -2, and checks the type. If that fails, it launches Banana through the API, or through
    /// the executable when the API call returns a negative code, and polls every 250 ms for up to
    /// 60 tries, about 15 seconds, before throwing with every code collected.
    /// </summary>
    private async Task EnsureBananaReadyAsync(CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        if (loggedIn && TryGetBananaType(out var existingResult, out var existingType))
        {
            DiagnosticLog.Info("voicemeeter-remote", $"阶段=复用会话；类型返回码={existingResult}；类型={existingType}；累计等待={stopwatch.ElapsedMilliseconds}ms");
            return;
        }

        var loginResult = 0;
        if (RequiresRemoteLogin(loggedIn))
        {
            loginResult = LoginShared();
            DiagnosticLog.Info("voicemeeter-remote", $"阶段=首次登录；尝试=1；返回码={loginResult}；累计等待={stopwatch.ElapsedMilliseconds}ms");
            // Any code other than 0, 1 or -2 throws.
            if (!IsRemoteLoginAccepted(loginResult) && !ShouldWaitForRemoteReady(loginResult))
            {
                throw new InvalidOperationException($"VoiceMeeter Remote API 登录失败（代码 {loginResult}）。");
            }
            // loggedIn is set even after -2, so later calls treat the session as open and rely on
            // the type checks.
            loggedIn = true;
        }
        if (TryGetBananaType(out var typeResult, out var type))
        {
            DiagnosticLog.Info("voicemeeter-remote", $"阶段=类型检查；尝试=1；返回码={typeResult}；类型={type}；累计等待={stopwatch.ElapsedMilliseconds}ms");
            await RefreshRemoteSessionAfterColdStartAsync(loginResult, cancellationToken);
            return;
        }
        // The argument 2 is the same type value that IsBananaReady expects.
        var runResult = runVoiceMeeter!(2);
        DiagnosticLog.Info("voicemeeter-remote", $"阶段=启动Banana；返回码={runResult}；累计等待={stopwatch.ElapsedMilliseconds}ms");
        if (runResult < 0)
        {
            var executable = VoiceMeeterSetupService.FindBananaExecutable();
            if (executable is null)
            { throw new InvalidOperationException($"没有找到 VoiceMeeter Banana，Remote API 启动代码为 {runResult}。"); }
            // The fallback launch starts the executable minimized through the shell.
            System.Diagnostics.Process.Start(new ProcessStartInfo(executable)
            { UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized });
        }

        var lastTypeResult = typeResult;
        var lastType = type;
        for (var attempt = 1; attempt <= 60; attempt++)
        {
            await Task.Delay(250, cancellationToken);
            var ready = TryGetBananaType(out lastTypeResult, out lastType);
            DiagnosticLog.Info("voicemeeter-remote", $"阶段=等待就绪；尝试={attempt}；返回码={lastTypeResult}；类型={lastType}；累计等待={stopwatch.ElapsedMilliseconds}ms");
            if (ready)
            {
                await RefreshRemoteSessionAfterColdStartAsync(
                    loginResult, cancellationToken);
                DiagnosticLog.Info("voicemeeter-remote", $"阶段=就绪；尝试={attempt}；首次登录返回码={loginResult}；启动返回码={runResult}；累计等待={stopwatch.ElapsedMilliseconds}ms");
                return;
            }
        }
        throw new InvalidOperationException($"VoiceMeeter Banana 已启动，但 Remote API 在15秒内未就绪（首次登录代码 {loginResult}，启动代码 {runResult}，最后类型返回码 {lastTypeResult}，类型 {lastType}，累计等待 {stopwatch.ElapsedMilliseconds}ms）。");
    }

    private bool TryGetBananaType()
    {
        return TryGetBananaType(out _, out _);
    }

    /// <summary>
    /// Returns the raw API code and type along with the readiness decision, so that callers can log
    /// them.
    /// </summary>
    private bool TryGetBananaType(out int result, out int type)
    {
        result = getVoiceMeeterType!(out type);
        return IsBananaReady(result, type);
    }

    /// <summary>
    /// A login code of 0 or 1 counts as accepted. LoginShared marks the session open only for these
    /// two codes.
    /// </summary>
    public static bool IsRemoteLoginAccepted(int result)
    {
        return result is 0 or 1;
    }

    /// <summary>
    /// Code 1 is both accepted and a reason to wait. Code -2 only allows waiting.
    /// </summary>
    public static bool ShouldWaitForRemoteReady(int result)
    {
        // -2是安装探测成功后的常见握手瞬态；继续重连并等待Banana类型就绪，
        // 丌能把启动失败误写入本地运行快照。
        return result is -2 or 1;
    }

    public static bool RequiresRemoteLogin(bool isLoggedIn)
    {
        return !isLoggedIn;
    }

    /// <summary>
    /// Both conditions must hold: (0, 1) is not ready, and neither is (-1, 2).
    /// </summary>
    public static bool IsBananaReady(int result, int type)
    {
        return result == 0 && type == 2;
    }

    /// <summary>冷启动握手后需要注销并重新登录一次。</summary>
    public static bool RequiresSessionRefresh(int initialLoginResult)
    {
        return initialLoginResult == 1;
    }

    /// <summary>
    /// Only a first login that returned 1 triggers this. It logs out, clears loggedIn, waits 250 ms
    /// and logs in again. The new login must return exactly 0, so a second 1 throws.
    /// </summary>
    private async Task RefreshRemoteSessionAfterColdStartAsync(
        int initialLoginResult, CancellationToken cancellationToken)
    {
        if (!RequiresSessionRefresh(initialLoginResult)) { return; }
        var stopwatch = Stopwatch.StartNew();
        var logoutResult = logout!();
        DiagnosticLog.Info("voicemeeter-remote",
            $"阶段=冷启动注销；返回码={logoutResult}；累计等待={stopwatch.ElapsedMilliseconds}ms");
        // loggedIn must be cleared first, because LoginShared would otherwise return 0 without
        // calling the native login.
        loggedIn = false;
        await Task.Delay(250, cancellationToken);
        var reconnectResult = LoginShared();
        DiagnosticLog.Info("voicemeeter-remote",
            $"阶段=冷启动重连；尝试=1；返回码={reconnectResult}；累计等待={stopwatch.ElapsedMilliseconds}ms");
        if (reconnectResult != 0)
        {
            throw new InvalidOperationException(
                $"VoiceMeeter启动后重新连接Remote API失败（代码 {reconnectResult}）。");
        }
        loggedIn = true;
    }

    /// <summary>
    /// Treats a successful login as the sign that Banana is running. It launches the executable
    /// when one is found, falls back to the API launch, then polls LoginShared every 250 ms for up
    /// to 60 tries. Only a result of 0 counts. After a login returns 1, LoginShared has already
    /// marked the session open, so the next poll returns 0.
    /// </summary>
    private async Task EnsureBananaRunningAsync(CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = LoginShared();
        DiagnosticLog.Info("voicemeeter-remote", $"阶段=运行检查登录；尝试=1；返回码={result}；累计等待={stopwatch.ElapsedMilliseconds}ms");
        if (result == 0) { loggedIn = true; return; }
        var executable = VoiceMeeterSetupService.FindBananaExecutable();
        if (executable is not null)
        { System.Diagnostics.Process.Start(new ProcessStartInfo(executable)
            { UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized }); }
        else if (runVoiceMeeter!(2) < 0)
        { throw new InvalidOperationException("没有找到 VoiceMeeter Banana，请先安装并重启 Windows。"); }
        for (var attempt = 1; attempt <= 60; attempt++)
        {
            await Task.Delay(250, cancellationToken);
            result = LoginShared();
            DiagnosticLog.Info("voicemeeter-remote", $"阶段=运行检查重连；尝试={attempt}；返回码={result}；累计等待={stopwatch.ElapsedMilliseconds}ms");
            if (result == 0) { loggedIn = true; return; }
        }
        throw new InvalidOperationException($"VoiceMeeter Banana Remote API 连接超时（最后返回码 {result}，累计等待 {stopwatch.ElapsedMilliseconds}ms）。");
    }

    /// <summary>
    /// Only A1 and B1 follow the arguments. A2, A3 and B2 are always switched off.
    /// </summary>
    private void SetRoute(string strip, bool a1, bool b1)
    {
        SetFloat(strip + ".A1", a1 ? 1f : 0f);
        SetFloat(strip + ".A2", 0f);
        SetFloat(strip + ".A3", 0f);
        SetFloat(strip + ".B1", b1 ? 1f : 0f);
        SetFloat(strip + ".B2", 0f);
    }

    /// <summary>
    /// Negative codes throw; zero and positive codes are accepted.
    /// </summary>
    private void SetFloat(string name, float value)
    {
        var result = setFloat!(name, value);
        if (result < 0)
        { throw new InvalidOperationException($"Remote API 拒绝参数 {name}（代码 {result}）。"); }
    }

    private void SetString(string name, string value)
    {
        var result = setString!(name, value);
        if (result < 0)
        { throw new InvalidOperationException($"Remote API 拒绝设备参数 {name}（代码 {result}）。"); }
    }

    /// <summary>
    /// Up to 24 attempts, with a 250 ms wait after each failure, so a constant failure throws after
    /// about 6 seconds. The logged wait is estimated as attempt × 250 ms, not measured.
    /// </summary>
    private async Task SetStringWithRetryAsync(string name, string value, CancellationToken cancellationToken)
    {
        // 冷启动的MME共享设备会在改组后重排坐标；即使返回码为0，也必须由调用方按新坐标回读一次。

        var lastResult = -1;
        for (var attempt = 0; attempt < 24; attempt++)
        {
            lastResult = setString!(name, value);
            DiagnosticLog.Info("voicemeeter-remote", $"阶段=写入设备参数；参数={name}；尝试={attempt + 1}；返回码={lastResult}；累计等待={attempt * 250}ms");
            if (lastResult >= 0) { return; }
            await Task.Delay(250, cancellationToken);
        }
        throw new InvalidOperationException($"Remote API 在音频引擎启动后仍无法写入设备参数 {name}（代码 {lastResult}）。");
    }

    /// <summary>
    /// A captured "KS: Mic" with the prefix "Strip[0].Device" is written as Strip[0].Device.KS =
    /// "Mic". A value without a prefix uses the fallback key, for example Strip[0].Device.WDM.
    /// </summary>
    private async Task SetSnapshotDeviceAsync(
        string parameterPrefix, string fallbackMode, string capturedValue,
        CancellationToken cancellationToken)
    {
        var mode = fallbackMode;
        var name = capturedValue.Trim();
        foreach (var driver in new[] { "MME", "WDM", "KS", "ASIO" })
        {
            var prefix = driver + ":";
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                mode = driver;
                name = name[prefix.Length..].Trim();
                break;
            }
        }
        await SetStringWithRetryAsync(
            $"{parameterPrefix}.{mode}", NormalizeDeviceName(name), cancellationToken);
    }

    /// <summary>
    /// Throws when this instance is disposed. Under the lock it looks for the library under Program
    /// Files (x86) first and then Program Files, picks the 64-bit or 32-bit DLL to match the
    /// process, and binds every export. A missing DLL throws FileNotFoundException.
    /// </summary>
    private void EnsureLoaded()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        lock (SessionSync)
        {
            if (library != nint.Zero) { return; }
            string[] directories =
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "VB", "Voicemeeter"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VB", "Voicemeeter")
            ];
            var dllName = Environment.Is64BitProcess ? "VoicemeeterRemote64.dll" : "VoicemeeterRemote.dll";
            var dll = directories.Select(directory => Path.Combine(directory, dllName)).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("未找到 VoiceMeeter Remote API。请安装 Banana 并重启 Windows。");
            library = NativeLibrary.Load(dll);
            login = Load<LoginDelegate>("VBVMR_Login");
            logout = Load<LogoutDelegate>("VBVMR_Logout");
            runVoiceMeeter = Load<RunVoiceMeeterDelegate>("VBVMR_RunVoicemeeter");
            setFloat = Load<SetParameterFloatDelegate>("VBVMR_SetParameterFloat");
            setString = Load<SetParameterStringDelegate>("VBVMR_SetParameterStringW");
            getFloat = Load<GetParameterFloatDelegate>("VBVMR_GetParameterFloat");
            getString = Load<GetParameterStringDelegate>("VBVMR_GetParameterStringW");
            getLevel = Load<GetLevelDelegate>("VBVMR_GetLevel");
            getVoiceMeeterType = Load<GetVoiceMeeterTypeDelegate>("VBVMR_GetVoicemeeterType");
            isParametersDirty = Load<IsParametersDirtyDelegate>("VBVMR_IsParametersDirty");
            getOutputDeviceNumber = Load<GetDeviceNumberDelegate>("VBVMR_Output_GetDeviceNumber");
            getOutputDeviceDescription = Load<GetDeviceDescriptionDelegate>("VBVMR_Output_GetDeviceDescW");
        }
    }

    /// <summary>
    /// NativeLibrary.GetExport throws when the export is missing, so a bad library fails inside
    /// EnsureLoaded rather than at the first call.
    /// </summary>
    private T Load<T>(string export) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, export));

    /// <summary>
    /// Case-insensitive substring test used to find the virtual endpoints by name.
    /// </summary>
    private static bool Contains(string source, string value) =>
        source.Contains(value, StringComparison.OrdinalIgnoreCase);
    public void Dispose() { disposed = true; }

    /// <summary>
    /// Runs under SessionSync, so two callers never both call the native login. It returns -1
    /// during shutdown, returns 0 without calling the API when a session is already open, and marks
    /// the session open only for codes 0 and 1.
    /// </summary>
    private static int LoginShared()
    {
        lock (SessionSync)
        {
            if (shuttingDown) { return -1; }
            if (loggedIn) { return 0; }
            var result = login!();
            if (IsRemoteLoginAccepted(result)) { loggedIn = true; }
            return result;
        }
    }

    /// <summary>
    /// Runs at most once. It logs out only when a session is open, and swallows any exception so
    /// that process exit is not blocked.
    /// </summary>
    private static void ShutdownSharedSession()
    {
        lock (SessionSync)
        {
            if (shuttingDown) { return; }
            shuttingDown = true;
            try { if (loggedIn) { logout?.Invoke(); } }
            catch { /* 进程正在退出，避免退出阶段遗留卡死。 */ }
            loggedIn = false;
        }
    }

    /// <summary>
    /// Every export uses the stdcall convention. Parameter names are marshaled as ANSI strings,
    /// while the W exports take and return UTF-16 device strings.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int LoginDelegate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int LogoutDelegate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int RunVoiceMeeterDelegate(int type);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int SetParameterFloatDelegate(string name, float value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetParameterStringDelegate([MarshalAs(UnmanagedType.LPStr)] string name,
                                                    [MarshalAs(UnmanagedType.LPWStr)] string value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int GetParameterFloatDelegate(string name, out float value);
    /// <summary>
    /// The caller sizes the StringBuilder, and the native side writes the parameter value into it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetParameterStringDelegate([MarshalAs(UnmanagedType.LPStr)] string name,
                                                    [MarshalAs(UnmanagedType.LPWStr)] StringBuilder value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetLevelDelegate(int type, int channel, out float value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetVoiceMeeterTypeDelegate(out int type);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int IsParametersDirtyDelegate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDeviceNumberDelegate();
    /// <summary>
    /// Both buffers are supplied by the caller as 1024-character StringBuilders, and the type comes
    /// back through the out parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDeviceDescriptionDelegate(int index, out int type,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder hardwareId);
}
