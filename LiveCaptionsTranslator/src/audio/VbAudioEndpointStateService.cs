/*
 * Finds VoiceMeeter endpoints by friendly name through NAudio and switches their visibility
 * through a Windows COM policy object. Enumerate lists the VoiceMeeter endpoints in one device
 * state, and InstanceIds turns that list into IDs for a bulk action. SetVisibility applies the
 * switch one ID at a time and folds the outcomes into one result. Each public method runs this
 * work on a thread-pool task. Its token is also checked between endpoints.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Lists, hides and re-enables VoiceMeeter's Windows audio endpoints. Hiding uses the same
/// endpoint visibility switch as the Sound control panel's "Disable", so a hidden endpoint is
/// Disabled and leaves the active list until it is shown again.
/// </summary>
public sealed class VbAudioEndpointStateService
{
    /// <summary>
    /// A case-insensitive substring match on the friendly name, so names such as "VoiceMeeter
    /// Input" and "VOICEMEETER Aux" both count.
    /// </summary>
    public static bool IsVoiceMeeter(string name) =>
        name.Contains("voicemeeter", StringComparison.OrdinalIgnoreCase);

    /// <summary>The active VoiceMeeter endpoints of both flows.</summary>
    public Task<IReadOnlyList<VbAudioEndpointState>> FindVoiceMeeterEndpointsAsync(
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Enumerate(DeviceState.Active), cancellationToken);

    /// <summary>Shows every VoiceMeeter endpoint Windows currently has disabled.</summary>
    public Task<VbAudioEndpointChangeResult> EnableAllVoiceMeeterEndpointsAsync(
        CancellationToken cancellationToken = default) =>
        Task.Run(() => SetVisibility(
            InstanceIds(DeviceState.Disabled, _ => true),
            true,
            "已显示全部 VoiceMeeter 端点。",
            cancellationToken), cancellationToken);

    /// <summary>Enables the given endpoints where they are disabled; active ones are left alone.</summary>
    public Task<VbAudioEndpointChangeResult> EnsureEndpointsEnabledAsync(
        IReadOnlyCollection<string> endpointIds,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => SetVisibility(
            InstanceIds(DeviceState.Disabled, id => endpointIds.Contains(id, StringComparer.OrdinalIgnoreCase)),
            true,
            "必要 VoiceMeeter 端点已启用。",
            cancellationToken), cancellationToken);

    /// <summary>Hides every active VoiceMeeter endpoint that is not protected.</summary>
    public Task<VbAudioEndpointChangeResult> HideUnusedAsync(
        IReadOnlyCollection<string> protectedEndpointIds,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => SetVisibility(
            InstanceIds(DeviceState.Active, id => !protectedEndpointIds.Contains(id, StringComparer.OrdinalIgnoreCase)),
            false,
            "已隐藏未使用的 VoiceMeeter 端点。",
            cancellationToken), cancellationToken);

    /// <summary>
    /// Hides exactly the given IDs without checking their current state or whether they are
    /// VoiceMeeter endpoints; blank IDs are skipped later in SetVisibility.
    /// </summary>
    public Task<VbAudioEndpointChangeResult> RehideEndpointsAsync(
        IReadOnlyCollection<string> endpointIds,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => SetVisibility(endpointIds, false, "临时显示的 VoiceMeeter 端点已重新隐藏。", cancellationToken),
            cancellationToken);

    /// <summary>
    /// Shows the given IDs as they are, unlike EnsureEndpointsEnabledAsync, which first narrows the
    /// list to VoiceMeeter endpoints that are currently disabled.
    /// </summary>
    public Task<VbAudioEndpointChangeResult> RestoreAsync(
        IReadOnlyCollection<string> endpointIds,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => SetVisibility(endpointIds, true, "已恢复隐藏的 VoiceMeeter 端点。", cancellationToken),
            cancellationToken);

    /// <summary>The instance IDs of the VoiceMeeter endpoints in the given state that pass the filter.</summary>
    private static string[] InstanceIds(DeviceState state, Func<string, bool> include) =>
        Enumerate(state).Select(endpoint => endpoint.InstanceId).Where(include).ToArray();

    /// <summary>
    /// DataFlow.All returns render and capture endpoints together; any endpoint whose flow is not
    /// Render is reported as Capture.
    /// </summary>
    private static IReadOnlyList<VbAudioEndpointState> Enumerate(DeviceState state)
    {
        using var enumerator = new MMDeviceEnumerator();
        var endpoints = new List<VbAudioEndpointState>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.All, state))
        {
            // Each device wrapper is disposed once its values are copied into the record,
            // including the ones skipped as not VoiceMeeter.
            using (device)
            {
                var name = device.FriendlyName;
                if (!IsVoiceMeeter(name)) continue;
                // The state is stored as the enum's name, for example "Active" or "Disabled".
                endpoints.Add(new VbAudioEndpointState(
                    device.ID,
                    name,
                    device.State.ToString(),
                    device.DataFlow == DataFlow.Render
                        ? VoiceMeeterEndpointFlow.Render
                        : VoiceMeeterEndpointFlow.Capture));
            }
        }
        return endpoints;
    }

    /// <summary>
    /// Every endpoint is attempted even after a failure; the failures are listed in the message.
    /// </summary>
    private static VbAudioEndpointChangeResult SetVisibility(
        IReadOnlyCollection<string> endpointIds,
        bool visible,
        string successMessage,
        CancellationToken cancellationToken)
    {
        var failures = new List<string>();
        var changed = 0;
        var policy = (IPolicyConfig)new PolicyConfigClient();
        try
        {
            // Blank IDs are dropped silently, so they count as neither changed nor failed.
            foreach (var id in endpointIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                // A cancel between endpoints throws out of the loop, so no result is returned and
                // the endpoints already switched stay switched.
                cancellationToken.ThrowIfCancellationRequested();
                // The native call returns an HRESULT; only 0 counts as a change, and any other
                // value is kept as eight hex digits beside its ID in the failure message.
                var result = policy.SetEndpointVisibility(id, visible ? 1 : 0);
                if (result == 0) changed++;
                else failures.Add($"{id}（0x{result:X8}）");
            }
        }
        finally
        {
            // Runs on cancellation too, so the COM object is released on every path out of the
            // loop.
            Marshal.ReleaseComObject(policy);
        }

        // An empty or all-blank ID list gives a success with zero changes. Partial success still
        // reports how many endpoints did change.
        return failures.Count == 0
            ? new VbAudioEndpointChangeResult(true, changed, successMessage)
            : new VbAudioEndpointChangeResult(false, changed,
                (visible ? "无法启用 VoiceMeeter 端点：" : "无法隐藏 VoiceMeeter 端点：") +
                string.Join("、", failures));
    }

    /// <summary>
    /// Creating this class makes the runtime instantiate the COM object registered under this class
    /// ID; the cast to IPolicyConfig then asks that object for the interface.
    /// </summary>
    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient
    {
    }

    /// <summary>
    /// Windows' audio policy interface. Only SetEndpointVisibility is called; the methods before it
    /// hold their slots in the interface's method table.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        /// <summary>
        /// These declarations must keep this order and count, because COM calls go by position in
        /// the method table; moving or dropping one makes SetEndpointVisibility reach a different
        /// native method.
        /// </summary>
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, out nint format);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int defaultFormat, out nint format);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint endpointFormat, nint mixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int defaultPeriod, out long period, out long minimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, ref long period);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, out nint mode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint key, out nint value);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint key, nint value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int visible);
    }
}
