/*
 * Lists the classic waveOut playback devices and checks that a device picked by endpoint ID can be
 * named without ambiguity. Enumerate asks winmm for the device count, reads each device's display
 * name from its capabilities and its endpoint ID via a two-step driver query, and keeps only
 * devices that report an ID. Resolve takes that list, the selected ID and a second list of names.
 * It succeeds only when the ID, the name within the Windows list, and the name within the second
 * list each match exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Windows' classic WinMM/MME waveOut endpoint list.
/// Enumeration is read-only and never opens an output stream.
/// </summary>
public static class MmeOutputDeviceCatalog
{
    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    /// <summary>
    /// Sequential Unicode layout lets Marshal.SizeOf supply the structure size that
    /// waveOutGetDevCapsW expects; Name is a fixed 32-character inline buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveOutCapabilities
    {
        public ushort Manufacturer;
        public ushort Product;
        public uint Version;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;

        public uint Formats;
        public ushort Channels;
        public ushort Reserved;
        public uint Support;
    }

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint waveOutGetDevCapsW(
        nuint device,
        out WaveOutCapabilities capabilities,
        uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveOutMessage(
        nint device,
        uint message,
        nint parameter1,
        nint parameter2);

    /// <summary>
    /// Resolves the UI's WASAPI device by its MME/CoreAudio endpoint GUID,
    /// then confirms both playback enumerations expose the same exact label.
    /// This returns VoiceMeeter's matching MME name while still treating the
    /// WASAPI endpoint identifier as the human's selected device.
    /// </summary>
    public static MmeOutputSelection Resolve(
        string endpointId,
        IReadOnlyList<MmeOutputDevice> windowsDevices,
        IReadOnlyList<string> voiceMeeterNames)
    {
        if (string.IsNullOrWhiteSpace(endpointId))
            return new(false, "", "请先选择需要连接的耳机设备。");

        // Only the requested ID is trimmed; stored IDs are compared as-is, ignoring case.
        var matches = windowsDevices
            .Where(device => device.EndpointId.Equals(endpointId.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
            return new(false, "", "所选耳机尚未出现在 Windows 的 MME 设备列表中，请确认连接后重试。");

        // A unique ID still fails if another device shares its name, e.g. two entries named alike
        // with different IDs give a name count of 2.
        if (matches.Length != 1 ||
            windowsDevices.Count(device => device.Name.Equals(matches[0].Name, StringComparison.OrdinalIgnoreCase)) != 1)
        {
            return new(false, "", "存在重名的 MME 耳机，无法安全区分。请先在 Windows 中为设备设置不同名称。");
        }

        string name = matches[0].Name;
        // The name must occur exactly once in the second list; zero or duplicate hits both fail.
        if (string.IsNullOrWhiteSpace(name) ||
            voiceMeeterNames.Count(candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase)) != 1)
        {
            return new(false, "", "VoiceMeeter 尚未列出所选耳机对应的唯一 MME 设备，请刷新设备或重新打开音频引擎后重试。");
        }

        return new(true, name, "已通过设备 ID 匹配 MME 耳机，保留共享播放兼容性。");
    }

    public static IReadOnlyList<MmeOutputDevice> Enumerate()
    {
        var devices = new List<MmeOutputDevice>();
        uint count = waveOutGetNumDevs();

        // A count above 1024 is treated as a bad result before any per-device allocation loop
        // runs.
        if (count > 1024) throw new InvalidOperationException("Windows 返回了异常的 MME 设备数量。");

        for (uint index = 0; index < count; index++)
        {
            // A nonzero return is an error code; that device index is skipped.
            if (waveOutGetDevCapsW(index, out var capabilities, (uint)Marshal.SizeOf<WaveOutCapabilities>()) != 0)
                continue;

            string endpointId = ReadEndpointId(index);
            // Devices without an endpoint ID are dropped here, so Resolve can never match them.
            if (!string.IsNullOrWhiteSpace(endpointId))
                devices.Add(new(endpointId, capabilities.Name ?? ""));
        }

        return devices;
    }

    // DRV_QUERYFUNCTIONINSTANCEID
    private const uint DriverQueryFunctionInstanceId = 0x0811;

    // DRV_QUERYFUNCTIONINSTANCEIDSIZE
    private const uint DriverQueryFunctionInstanceIdSize = 0x0812;

    private static string ReadEndpointId(uint index)
    {
        nint size = Marshal.AllocHGlobal(nint.Size);
        nint buffer = nint.Zero;
        try
        {
            // Zeroing first means a driver that writes nothing yields length 0, which the range
            // check rejects.
            Marshal.WriteIntPtr(size, nint.Zero);
            if (waveOutMessage((nint)index, DriverQueryFunctionInstanceIdSize, size, nint.Zero) != 0) return "";

            var length = Marshal.ReadIntPtr(size).ToInt64();
            // Length is in bytes of UTF-16 text including the terminator, so it must be even; 110
            // bytes reads as 55 characters.
            if (length is < 2 or > 16384 || (length % 2) != 0) return "";

            buffer = Marshal.AllocHGlobal((int)length);
            Marshal.WriteInt16(buffer, 0);
            if (waveOutMessage((nint)index, DriverQueryFunctionInstanceId, buffer, (nint)length) != 0) return "";

            // The whole buffer is read, then cut at the first NUL, so trailing padding is
            // discarded.
            string raw = Marshal.PtrToStringUni(buffer, (int)length / 2) ?? "";
            int terminator = raw.IndexOf('\0');
            return terminator < 0 ? raw : raw[..terminator];
        }
        finally
        {
            // The ID buffer is freed only if the size check let it be allocated.
            if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(size);
        }
    }
}

public sealed record MmeOutputDevice(string EndpointId, string Name);

public sealed record MmeOutputSelection(bool Success, string Name, string Message);
