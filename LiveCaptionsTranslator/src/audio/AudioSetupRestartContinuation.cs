using Microsoft.Win32;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Registers the fixed startup continuation used after the required VoiceMeeter restart.
/// The RunOnce value only means "start this app" and is written for the current user.
/// </summary>
public static class AudioSetupRestartContinuation
{
    /// <summary>
    /// A fixed value name, so each registration overwrites the previous one instead of piling up
    /// entries.
    /// </summary>
    internal const string RunOnceValueName = "Echo.ResumeAudioSetup";
    internal const string ResumeArgument = "--resume-audio-setup";

    public static void RegisterForCurrentUser()
    {
        string? executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            throw new InvalidOperationException("无法确定回音石程序路径，不能设置重启后续接。");
        }

        // RunOnce entries under the current user run once at that user's next sign-in and Windows
        // then deletes them, so no cleanup is needed.
        using var runOnce = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            writable: true) ?? throw new InvalidOperationException("无法打开 Windows 一次性启动配置。");

        runOnce.SetValue(RunOnceValueName, BuildCommand(executable), RegistryValueKind.String);
    }

    /// <summary>
    /// Quoting keeps paths with spaces as a single executable token.
    /// </summary>
    internal static string BuildCommand(string executable) =>
        $"\"{executable.Trim()}\" {ResumeArgument}";

    /// <summary>
    /// The flag is matched case-insensitively anywhere in the argument list.
    /// </summary>
    public static bool IsResumeInvocation(IReadOnlyCollection<string> arguments) =>
        arguments.Any(argument => argument.Equals(
            ResumeArgument, StringComparison.OrdinalIgnoreCase));
}
