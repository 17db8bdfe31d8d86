/*
 * Decides from Core Audio endpoint names whether the VoiceMeeter VAIO endpoints still carry
 * standard labels, and if not, runs an injected reset and polls until Windows shows healthy names.
 * The default reset relaunches this program elevated with HelperArgument, and that process enters
 * RunElevatedHelper. The helper finds and validates the VB-Audio VAIO control panel, starts it and
 * hides its window, then confirms by label the menu item with the reset command ID. It posts that
 * command, dismisses menu-less windows owned by the child, and polls for healthy names before
 * closing the child. The helper reports its outcome only through its integer exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Restores VoiceMeeter VAIO endpoint labels through VB-Audio's official,
/// aggregate Reset Pin Name and Icon Control Panel action.
/// </summary>
public sealed class VoiceMeeterPinNameRepairService
{
    /// <summary>
    /// ElevatedVoiceMeeterPinNameReset uses both switches to build the helper command line; the
    /// cancel switch must be followed by the event name.
    /// </summary>
    public const string HelperArgument = "--repair-voicemeeter-pin-names";
    public const string CancelEventArgument = "--cancel-event";

    /// <summary>
    /// NotApplicable means no endpoint name contains the VAIO driver string, so no reset is
    /// attempted.
    /// </summary>
    private enum PinNameState
    {
        Healthy,
        NeedsRepair,
        NotApplicable
    }

    private readonly IVoiceMeeterEndpointNameSource source;
    private readonly IVoiceMeeterPinNameReset reset;

    // VB-Audio's macro "Reset Pin Name and Icon 1" command.
    private const int ResetPinNameCommandId = 422;
    private const uint WmCommand = 0x0111;
    private const uint MfByPosition = 0x0400;
    private const int IdOk = 1;

    /// <summary>
    /// A null argument falls back to live Core Audio reads or to the elevated reset.
    /// </summary>
    public VoiceMeeterPinNameRepairService(
        IVoiceMeeterEndpointNameSource? source = null,
        IVoiceMeeterPinNameReset? reset = null)
    {
        this.source = source ?? new CoreAudioVoiceMeeterEndpointNameSource();
        this.reset = reset ?? new ElevatedVoiceMeeterPinNameReset();
    }

    public bool NeedsRepair() =>
        Analyze(source.GetAll()) == PinNameState.NeedsRepair;

    /// <summary>
    /// Healthy and NotApplicable both return success without any reset. The second flag is true
    /// only on the path where a reset ran and the names then read healthy.
    /// </summary>
    public async Task<VoiceMeeterPinNameRepairResult> RepairIfNeededAsync(
        CancellationToken cancellationToken = default)
    {
        var state = Analyze(source.GetAll());
        if (state == PinNameState.Healthy)
        {
            return new VoiceMeeterPinNameRepairResult(
                true, false, "VoiceMeeter 端点名称正常。");
        }

        if (state == PinNameState.NotApplicable)
        {
            return new VoiceMeeterPinNameRepairResult(
                true, false, "当前 VoiceMeeter 驱动不需要统一 VAIO 名称修复。");
        }

        var resetResult = await reset.ResetAsync(cancellationToken);
        if (!resetResult.Success)
        {
            return new VoiceMeeterPinNameRepairResult(
                false, false, resetResult.Message);
        }

        // Poll until Windows shows the standard names instead of assuming
        // they are published before the caller refreshes its lookup.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            // Cancellation is checked on each attempt as well as during the delay.
            cancellationToken.ThrowIfCancellationRequested();

            if (Analyze(source.GetAll()) == PinNameState.Healthy)
                return new VoiceMeeterPinNameRepairResult(
                    true,
                    true,
                    "VoiceMeeter 端点名称已恢复为 Input、AUX Input 和 Out B1。");

            // 20 attempts with 250 ms between them give the names about 5 seconds to appear after
            // a successful reset.
            await Task.Delay(250, cancellationToken);
        }

        // Here the reset itself reported success, but the names never read healthy during the
        // polling window.
        return new VoiceMeeterPinNameRepairResult(
            false,
            false,
            "官方名称重置已执行，但 Windows 尚未显示标准端点名称；请重启电脑后重试。");
    }

    // Minimal Win32 surface used only by the elevated helper.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetMenu(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetMenuItemCount(IntPtr menu);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetMenuItemID(IntPtr menu, int position);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetSubMenu(IntPtr menu, int position);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetMenuString(
        IntPtr menu,
        uint item,
        StringBuilder? text,
        int maximum,
        uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(
        IntPtr window,
        uint message,
        IntPtr wParam,
        IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ShowWindow(IntPtr window, int command);

    /// <summary>
    /// The callback returns true to keep EnumWindows enumerating.
    /// </summary>
    private delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(
        EnumWindowsCallback callback,
        IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(
        IntPtr window,
        out uint processId);

    /// <summary>
    /// Runs under a UAC-elevated token. It launches the VB-Audio VAIO Control
    /// Panel executable and selects its pin-name reset command by menu ID.
    /// </summary>
    public static int RunElevatedHelper(IReadOnlyList<string> arguments)
    {
        // Exit codes: 0 healthy names, 10 not running as Administrator, 11 no control panel, 12
        // start failed, 13 no main window, 14 menu label mismatch, 15 post failed, 16 timed out,
        // 17 any exception, 18 cancelled via the event.
        if (!IsCurrentProcessElevated())
            return 10;

        // When the switch is absent or the event cannot be opened, this is null. A null event
        // never reports cancellation, so the helper then ends only on its own timeouts or results.
        using var cancellationEvent = OpenCancellationEvent(arguments);
        if (IsCancellationRequested(cancellationEvent)) return 18;

        var controlPanel = FindUnifiedVaioControlPanel();
        if (controlPanel == null) return 11;

        try
        {
            // Any exception thrown by the validation falls to the outer catch and becomes code 17.
            VoiceMeeterSetupService.ValidateOfficialVbAudioExecutable(controlPanel);
            if (IsCancellationRequested(cancellationEvent)) return 18;

            var start = new ProcessStartInfo
            {
                FileName = controlPanel,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(controlPanel)!
            };

            using var process = Process.Start(start);
            if (process == null) return 12;

            try
            {
                // Failures here are ignored because WaitForMainWindow polls for the window anyway.
                try { process.WaitForInputIdle(5000); } catch { }
                if (IsCancellationRequested(cancellationEvent)) return 18;

                var window = WaitForMainWindow(
                    process, TimeSpan.FromSeconds(6), cancellationEvent);
                if (window == IntPtr.Zero)
                    return IsCancellationRequested(cancellationEvent) ? 18 : 13;

                // Keep the VB-Audio window hidden while its menu is used.
                ShowWindow(window, 0);
                var menu = GetMenu(window);
                // Null when the window has no menu or no item carries ID 422. The label check
                // rejects a menu that uses 422 for some other command.
                var label = FindMenuLabel(menu, ResetPinNameCommandId);
                if (label == null ||
                    !label.Contains("Reset Pin Name and Icon 1",
                        StringComparison.OrdinalIgnoreCase)) return 14;

                // The command ID, its menu label and the child process were
                // all verified above.
                if (!PostMessage(window,
                        WmCommand,
                        new IntPtr(ResetPinNameCommandId),
                        IntPtr.Zero)) return 15;

                // After the post, the loop polls every 200 ms for up to 8 seconds, about 40
                // rounds. The do-while runs the body at least once.
                var deadline = DateTimeOffset.UtcNow.AddSeconds(8);
                do
                {
                    if (IsCancellationRequested(cancellationEvent)) return 18;

                    // Each round sends OK to the child's menu-less windows, so a confirmation
                    // dialog raised by the reset cannot stall it.
                    DismissOwnedDialogs((uint)process.Id);

                    // A fresh Core Audio source is created because this static helper has no
                    // instance dependencies.
                    if (Analyze(new CoreAudioVoiceMeeterEndpointNameSource()
                            .GetAll()) == PinNameState.Healthy)
                        return 0;

                    Thread.Sleep(200);
                } while (DateTimeOffset.UtcNow < deadline);

                return 16;
            }
            finally
            {
                // Runs on every return after the child started, including success, timeout and
                // cancellation.
                TryCloseControlPanel(process);
            }
        }
        catch
        {
            return 17;
        }
    }

    private static bool IsCurrentProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static EventWaitHandle? OpenCancellationEvent(
        IReadOnlyList<string> arguments)
    {
        // The event name is the argument right after the switch; a switch in last position yields
        // null.
        var index = arguments.ToList().FindIndex(argument => argument.Equals(
            CancelEventArgument, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= arguments.Count) return null;

        try
        {
            return EventWaitHandle.OpenExisting(arguments[index + 1]);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsCancellationRequested(EventWaitHandle? cancellationEvent) =>
        cancellationEvent?.WaitOne(0) == true;

    private static IntPtr WaitForMainWindow(
        Process process,
        TimeSpan timeout,
        EventWaitHandle? cancellationEvent)
    {
        var deadline = DateTimeOffset.UtcNow.Add(timeout);
        do
        {
            if (IsCancellationRequested(cancellationEvent)) return IntPtr.Zero;

            // Process caches HasExited and MainWindowHandle, so it must be refreshed before each
            // check.
            process.Refresh();
            if (process.HasExited) return IntPtr.Zero;
            if (process.MainWindowHandle != IntPtr.Zero) return process.MainWindowHandle;
            Thread.Sleep(100);
        } while (DateTimeOffset.UtcNow < deadline);

        return IntPtr.Zero;
    }

    /// <summary>
    /// Searches the menu and its submenus depth first. GetSubMenu returns zero for items that open
    /// no submenu, which ends that branch. The label at the first matching position is read by
    /// position into a 256-character buffer.
    /// </summary>
    private static string? FindMenuLabel(IntPtr menu, uint commandId)
    {
        if (menu == IntPtr.Zero) return null;

        int count = GetMenuItemCount(menu);
        for (int index = 0; index < count; index++)
        {
            if (GetMenuItemID(menu, index) == commandId)
            {
                var text = new StringBuilder(256);
                GetMenuString(menu, (uint)index, text, text.Capacity, MfByPosition);
                return text.ToString();
            }

            var child = FindMenuLabel(GetSubMenu(menu, index), commandId);
            if (child != null) return child;
        }

        return null;
    }

    /// <summary>
    /// Sends an OK command to every top-level window of the given process that has no menu bar,
    /// treating those as dialogs. The main window has a menu, so it is skipped.
    /// </summary>
    private static void DismissOwnedDialogs(uint processId)
    {
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            if (owner == processId && GetMenu(window) == IntPtr.Zero)
                PostMessage(window, WmCommand, new IntPtr(IdOk), IntPtr.Zero);
            return true;
        }, IntPtr.Zero);
    }

    private static void TryCloseControlPanel(Process process)
    {
        try
        {
            if (process.HasExited) return;

            // A dialog may keep the owner alive after the reset. Close only
            // windows owned by this exact child.
            DismissOwnedDialogs((uint)process.Id);
            // CloseMainWindow only requests a close, so the process tree is killed if the process
            // has not exited after 1.5 seconds.
            process.CloseMainWindow();
            if (!process.WaitForExit(1500))
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // The child is non-essential after the reset action.
        }
    }

    /// <summary>
    /// Candidates are checked in order: next to the Banana executable, VB\VBVoicemeeterVAIOs under
    /// Program Files, then VB\Voicemeeter under Program Files (x86). Nulls and case-insensitive
    /// duplicates are dropped, and the first path that exists wins; the result is null if none
    /// exists.
    /// </summary>
    internal static string? FindUnifiedVaioControlPanel()
    {
        var banana = VoiceMeeterSetupService.FindBananaExecutable();
        var candidates = new[]
        {
            banana == null
                ? null
                : Path.Combine(Path.GetDirectoryName(banana)!,
                    "VBVoicemeeterVAIO_ControlPanel.exe"),
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles),
                "VB", "VBVoicemeeterVAIOs",
                "VBVoicemeeterVAIO_ControlPanel.exe"),
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86),
                "VB", "Voicemeeter",
                "VBVoicemeeterVAIO_ControlPanel.exe")
        };

        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Only names containing the VAIO driver string are judged. Example: a render "Voicemeeter
    /// Input", a render "Voicemeeter AUX Input" and a capture "Voicemeeter Out B1" are present, and
    /// every other VAIO endpoint matches a standard pattern, so the result is Healthy. One renamed
    /// VAIO endpoint turns it into NeedsRepair.
    /// </summary>
    private static PinNameState Analyze(
        IReadOnlyCollection<VoiceMeeterEndpointName> endpoints)
    {
        var voiceMeeter = endpoints
            .Where(endpoint => endpoint.FriendlyName.Contains(
                "VB-Audio Voicemeeter VAIO", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (voiceMeeter.Length == 0)
            return PinNameState.NotApplicable;

        return HasStandardRequiredNames(voiceMeeter) &&
               voiceMeeter.All(IsStandardUnifiedPinName)
                   ? PinNameState.Healthy
                   : PinNameState.NeedsRepair;
    }

    /// <summary>
    /// Render names must match the main input, AUX Input, VAIO3 Input or In 1–5; capture names must
    /// match Out A1–A5 or Out B1–B3. Every match is a case-insensitive substring test.
    /// </summary>
    private static bool IsStandardUnifiedPinName(VoiceMeeterEndpointName endpoint)
    {
        var name = endpoint.FriendlyName;
        if (endpoint.Flow == VoiceMeeterEndpointFlow.Render)
        {
            return IsMainInput(name) ||
                name.Contains("Voicemeeter AUX Input",
                    StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Voicemeeter VAIO3 Input",
                    StringComparison.OrdinalIgnoreCase) ||
                Enumerable.Range(1, 5).Any(index =>
                    name.Contains($"Voicemeeter In {index}",
                        StringComparison.OrdinalIgnoreCase));
        }

        return Enumerable.Range(1, 5).Any(index =>
            name.Contains($"Voicemeeter Out A{index}",
                StringComparison.OrdinalIgnoreCase)) ||
            Enumerable.Range(1, 3).Any(index =>
                name.Contains($"Voicemeeter Out B{index}",
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rejects a name that mentions AUX or VAIO3 anywhere, even in the device part of the friendly
    /// name.
    /// </summary>
    internal static bool IsMainInput(string name) =>
        name.Contains("Voicemeeter Input", StringComparison.OrdinalIgnoreCase) &&
        !name.Contains("AUX", StringComparison.OrdinalIgnoreCase) &&
        !name.Contains("VAIO3", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All three names must be present, each with its own flow, so an "Out B1" name on a render
    /// endpoint does not count.
    /// </summary>
    public static bool HasStandardRequiredNames(
        IReadOnlyCollection<VoiceMeeterEndpointName> endpoints) =>
        endpoints.Any(endpoint => endpoint.Flow == VoiceMeeterEndpointFlow.Render &&
            IsMainInput(endpoint.FriendlyName)) &&
        endpoints.Any(endpoint => endpoint.Flow == VoiceMeeterEndpointFlow.Render &&
            endpoint.FriendlyName.Contains("Voicemeeter AUX Input",
                StringComparison.OrdinalIgnoreCase)) &&
        endpoints.Any(endpoint => endpoint.Flow == VoiceMeeterEndpointFlow.Capture &&
            endpoint.FriendlyName.Contains("Voicemeeter Out B1",
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The switch may appear at any position and is matched case-insensitively.
    /// </summary>
    public static bool IsHelperInvocation(IReadOnlyList<string> arguments) =>
        arguments.Any(argument => argument.Equals(
            HelperArgument, StringComparison.OrdinalIgnoreCase));
}
