/*
 * Turns a raw endpoint list into AudioDeviceOption entries, each tagged with one purpose. Teammate
 * recognition uses the VoiceMeeter main input, SelfMicrophone uses physical capture, TtsAudition
 * uses physical playback, and TtsSend uses the VoiceMeeter AUX input. Classify drops blank ids and
 * duplicates, then detects virtual devices and channels from name markers. A verified endpoint-id
 * map can override the channel of playback devices. The private constructor then splits the sorted
 * options by purpose. The Resolve methods look up a saved id within one purpose list. Teammate and
 * send fall back to the first option on their channel; microphone and audition return null when
 * the id is absent.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// VirtualChannel holds a tag such as "voicemeeter-main" or "physical", and DisplayName is the
/// composed label built by CreateOption.
/// </summary>
public sealed record AudioDeviceOption(string Id, string Name, string DisplayName,
    AudioEndpointDirection Direction, bool IsVirtual, string VirtualChannel, AudioDevicePurpose Purpose);

/// <summary>纯音频路径分类服务：先建立完整目录，再按用途分组，避免 UI 自行拼装设备列表。</summary>
public sealed class AudioDeviceSelectionService
{
    private readonly IReadOnlyList<AudioDeviceOption> all;
    /// <summary>
    /// Markers are matched as case-insensitive substrings of the trimmed name. The trailing space
    /// in "vac " requires text to follow it.
    /// </summary>
    private static readonly string[] VirtualMarkers = ["voicemeeter", "vb-audio", "cable input", "cable output", "virtual audio", "virtual cable", "sonar", "vac "];
    /// <summary>
    /// Capture endpoints whose names contain one of these are kept out of the microphone list, for
    /// example "Stereo Mix (Realtek)".
    /// </summary>
    private static readonly string[] MixMarkers = ["stereo mix", "立体声混音", "what u hear", "wave out mix", "回放", "loopback"];
    /// <summary>
    /// The per-purpose lists are filtered from the already sorted array, so each one keeps its
    /// display-name order.
    /// </summary>
    private AudioDeviceSelectionService(IReadOnlyList<AudioDeviceOption> all) { this.all = all;
        TeammateRecognition = all.Where(option => option.Purpose == AudioDevicePurpose.TeammateRecognition).ToArray();
        SelfMicrophones = all.Where(option => option.Purpose == AudioDevicePurpose.SelfMicrophone).ToArray();
        TtsAudition = all.Where(option => option.Purpose == AudioDevicePurpose.TtsAudition).ToArray();
        TtsSend = all.Where(option => option.Purpose == AudioDevicePurpose.TtsSend).ToArray(); }
    public IReadOnlyList<AudioDeviceOption> All => all;
    public IReadOnlyList<AudioDeviceOption> TeammateRecognition { get; }
    public IReadOnlyList<AudioDeviceOption> SelfMicrophones { get; }
    public IReadOnlyList<AudioDeviceOption> TtsAudition { get; }
    public IReadOnlyList<AudioDeviceOption> TtsSend { get; }

    public static AudioDeviceSelectionService Classify(IEnumerable<AudioOutputDevice> devices, VoiceMeeterEnvironmentState? verifiedMap = null)
    {
        // Endpoints with blank ids are discarded, and ids that differ only in case keep their
        // first occurrence.
        var concrete = devices.Where(device => !string.IsNullOrWhiteSpace(device.Id)).GroupBy(device => device.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToArray();
        // Names that repeat across endpoints later get an id suffix; for example, two endpoints
        // both named "Speakers" are told apart by the last eight alphanumerics of their ids.
        var nameCounts = concrete.GroupBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var options = new List<AudioDeviceOption>();
        foreach (var device in concrete)
        {
            // Example: a playback endpoint "Voicemeeter Input (VB-Audio Voicemeeter VAIO)" is
            // virtual through the "voicemeeter" marker and gets channel "voicemeeter-main", so it
            // is added only as a teammate-recognition option.
            var virtualDevice = IsVirtualName(device.Name);
            var virtualChannel = DetectVirtualChannel(device.Name, device.Direction);
            // 完整端点 ID 能稳定区分系统同名声道；同名其他虚拟设备仍不猜角色。
            if (device.Direction == AudioEndpointDirection.Render && verifiedMap?.HasRequiredMap == true
                && verifiedMap.BananaRouteConfigured && verifiedMap.LastVerifiedUtc.HasValue
                && !string.Equals(verifiedMap.MainInputEndpointId, verifiedMap.AuxInputEndpointId, StringComparison.OrdinalIgnoreCase))
            {
                // 映射已验证时才按端点 ID 把设备归为主通道或 AUX。
                if (string.Equals(device.Id, verifiedMap.MainInputEndpointId, StringComparison.OrdinalIgnoreCase)) { virtualChannel = "voicemeeter-main"; virtualDevice = true; }
                else if (string.Equals(device.Id, verifiedMap.AuxInputEndpointId, StringComparison.OrdinalIgnoreCase)) { virtualChannel = "voicemeeter-aux"; virtualDevice = true; }
            }
            var duplicated = nameCounts.TryGetValue(device.Name, out var count) && count > 1;
            // 队友识别只接受 VoiceMeeter 主通道。
            if (virtualChannel == "voicemeeter-main")
                options.Add(CreateOption(device, virtualDevice, virtualChannel, AudioDevicePurpose.TeammateRecognition, duplicated));
            // Virtual capture endpoints and mix endpoints never appear as the user's own
            // microphone.
            if (device.Direction == AudioEndpointDirection.Capture && !virtualDevice && !IsMixEndpoint(device.Name))
                options.Add(CreateOption(device, false, "physical-microphone", AudioDevicePurpose.SelfMicrophone, duplicated));
            // Any non-virtual playback endpoint becomes an audition option. A verified-map
            // override sets virtualDevice, which keeps mapped VoiceMeeter inputs out of this list.
            if (device.Direction == AudioEndpointDirection.Render && !virtualDevice)
                options.Add(CreateOption(device, virtualDevice, virtualChannel, AudioDevicePurpose.TtsAudition, duplicated));
            if (virtualChannel == "voicemeeter-aux")
                options.Add(CreateOption(device, true, virtualChannel, AudioDevicePurpose.TtsSend, duplicated));
        }
        // Options are sorted by the Purpose enum's order, then by display name ignoring case under
        // the current culture.
        return new(options.OrderBy(option => option.Purpose).ThenBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray());
    }
    /// <summary>决策：队友翻译只允许选择队友播放混音，绝不能自动降级到物理麦克风。</summary>
    public static string? ResolveTeammateDeviceId(IEnumerable<AudioOutputDevice> devices, string? selectedId)
        => Classify(devices).ResolveTeammate(selectedId)?.Id;
    /// <summary>
    /// Without a valid saved id, this falls back to the first main-channel option; it stays null
    /// only when no such device exists.
    /// </summary>
    public AudioDeviceOption? ResolveTeammate(string? selectedId) => ResolveSelected(TeammateRecognition, selectedId) ?? TeammateRecognition.FirstOrDefault(option => option.VirtualChannel == "voicemeeter-main");
    /// <summary>
    /// There is no fallback, so a missing or stale microphone id yields null.
    /// </summary>
    public AudioDeviceOption? ResolveSelfMicrophone(string? selectedId) => ResolveSelected(SelfMicrophones, selectedId);
    /// <summary>我的耳机是本机试听设备，独立于语音发送的 VoiceMeeter AUX。</summary>
    public AudioDeviceOption? ResolveTtsAudition(string? selectedId) => ResolveSelected(TtsAudition, selectedId);
    public AudioDeviceOption? ResolveTtsSend(string? selectedId) => ResolveSelected(TtsSend, selectedId) ?? TtsSend.FirstOrDefault(option => option.VirtualChannel == "voicemeeter-aux");
    /// <summary>
    /// A purpose outside the four known values resolves to null.
    /// </summary>
    public AudioDeviceOption? Resolve(AudioDevicePurpose purpose, string? selectedId) => purpose switch
    {
        AudioDevicePurpose.TeammateRecognition => ResolveTeammate(selectedId),
        AudioDevicePurpose.SelfMicrophone => ResolveSelfMicrophone(selectedId),
        AudioDevicePurpose.TtsAudition => ResolveTtsAudition(selectedId),
        AudioDevicePurpose.TtsSend => ResolveTtsSend(selectedId),
        _ => null
    };
    private static AudioDeviceOption CreateOption(AudioOutputDevice device, bool isVirtual, string channel, AudioDevicePurpose purpose, bool duplicated)
    {
        // Every non-Render direction is labelled as recording.
        var direction = device.Direction == AudioEndpointDirection.Render ? "播放" : "录音";
        var channelText = channel switch { "voicemeeter-main" => "VoiceMeeter主通道", "voicemeeter-aux" => "VoiceMeeter AUX",
            "voicemeeter-b1" => "VoiceMeeter B1", "voicemeeter-b2" => "VoiceMeeter B2", "vb-cable-input" => "VB-Cable输入",
            "vb-cable-output" => "VB-Cable输出", "physical-microphone" => "实体麦克风", _ => isVirtual ? "虚拟设备" : "实体设备" };
        var use = purpose switch { AudioDevicePurpose.TeammateRecognition => "队友识别", AudioDevicePurpose.SelfMicrophone => "自己的麦克风", AudioDevicePurpose.TtsAudition => "我的耳机", AudioDevicePurpose.TtsSend => "语音发送", _ => "音频设备" };
        var suffix = duplicated ? " · " + ShortId(device.Id) : "";
        return new(device.Id, device.Name, $"{device.Name} · {direction} · {channelText} · {use}{suffix}", device.Direction, isVirtual, channel, purpose);
    }
    private static AudioDeviceOption? ResolveSelected(IReadOnlyList<AudioDeviceOption> source, string? selectedId)
    {
        if (string.IsNullOrWhiteSpace(selectedId)) return null;
        // The saved id is trimmed and then compared case-insensitively; blank input returns null
        // before any lookup.
        return source.FirstOrDefault(option => string.Equals(option.Id, selectedId.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    private static bool IsVirtualName(string? name) { var normalized = name?.Trim() ?? ""; return VirtualMarkers.Any(marker => normalized.Contains(marker, StringComparison.OrdinalIgnoreCase)); }
    private static bool IsMixEndpoint(string? name) { var normalized = name?.Trim() ?? ""; return MixMarkers.Any(marker => normalized.Contains(marker, StringComparison.OrdinalIgnoreCase)); }
    private static string DetectVirtualChannel(string? name, AudioEndpointDirection direction)
    {
        var normalized = name?.Trim() ?? "";
        // The AUX test comes first, so a name containing both "Voicemeeter" and "AUX" becomes
        // "voicemeeter-aux" even if it also says "Voicemeeter Input".
        if (direction == AudioEndpointDirection.Render)
        {
            // "Voicemeeter Input (VB-Audio Voicemeeter VAIO)" 呈现主输入：
            // 识别为队友识别入口。
            if (normalized.Contains("Voicemeeter", StringComparison.OrdinalIgnoreCase) && normalized.Contains("AUX", StringComparison.OrdinalIgnoreCase)) return "voicemeeter-aux";
            // Because && binds tighter than ||, the VAIO3 exclusions guard only the "Voicemeeter
            // VAIO" test, and any name containing "Voicemeeter Input" matches on its own.
            if (normalized.Contains("Voicemeeter Input", StringComparison.OrdinalIgnoreCase) || normalized.Contains("Voicemeeter VAIO", StringComparison.OrdinalIgnoreCase)
                && !normalized.Contains("VAIO3", StringComparison.OrdinalIgnoreCase) && !normalized.Contains("VAIO 3", StringComparison.OrdinalIgnoreCase)) return "voicemeeter-main";
            if (normalized.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase)) return "vb-cable-input";
        }
        else
        {
            // B2 is tested before B1, so "AUX Output" capture names map to "voicemeeter-b2".
            if (normalized.Contains("Out B2", StringComparison.OrdinalIgnoreCase) || normalized.Contains("AUX Output", StringComparison.OrdinalIgnoreCase)) return "voicemeeter-b2";
            if (normalized.Contains("Out B1", StringComparison.OrdinalIgnoreCase) || normalized.Contains("Voicemeeter Output", StringComparison.OrdinalIgnoreCase)) return "voicemeeter-b1";
            if (normalized.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase)) return "vb-cable-output";
        }
        // Names with no specific channel become "virtual-other" if a virtual marker matches, and
        // "physical" otherwise.
        return IsVirtualName(normalized) ? "virtual-other" : "physical";
    }
    /// <summary>
    /// Example: "AB-12-cd-34-EF" is cleaned to "AB12cd34EF" (10 characters) and shortened to its
    /// last 8, "12cd34EF"; ids of 8 or fewer cleaned characters are returned whole.
    /// </summary>
    private static string ShortId(string id) { var clean = new string(id.Where(char.IsLetterOrDigit).ToArray()); return clean.Length <= 8 ? clean : clean[^8..]; }
}
