/*
 * Records the outcome of restoring Windows default devices, with one entry per role and direction,
 * and builds a user-facing message from it. On success the message is a fixed confirmation;
 * otherwise it joins one line per failed entry, each labelled by direction and role.
 */
using System.Runtime.InteropServices;

namespace LiveCaptionsTranslator.audio;

public sealed record AudioRestoreResult(
    bool Success,
    IReadOnlyList<AudioRestoreRoleResult> Roles)
{
    public string Message => Success
        ? "Windows 默认播放和录音设备已按六个角色恢复并验证。"
        : string.Join(
            "\n",
            Roles.Where(item => !item.Success)
                .Select(item => $"{Describe(item.Direction, item.Role)}：{item.Message}"));

    private static string Describe(AudioEndpointDirection direction, AudioEndpointRole role)
    {
        string kind = direction == AudioEndpointDirection.Render ? "播放" : "录音";
        // Any role other than the three named gets a generic label that shows only the direction.
        return role switch
        {
            AudioEndpointRole.Console => $"{kind}默认设备",
            AudioEndpointRole.Multimedia => $"{kind}多媒体设备",
            AudioEndpointRole.Communications => $"{kind}默认通信设备",
            _ => $"{kind}设备"
        };
    }
}

/// <summary>
/// The restore outcome of one default-device role in one direction.
/// </summary>
public sealed record AudioRestoreRoleResult(
    AudioEndpointRole Role,
    AudioEndpointDirection Direction,
    bool Success,
    string Message);
