using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Interop;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Publishes the configured shortcuts globally. The low-level keyboard hook reports keys and Raw
/// Input reports the mouse side buttons while any window has focus; while recognition runs,
/// configured gestures are also polled for games that swallow hooked input. All sources are merged
/// so each physical press gives one press and one release.
/// </summary>
public sealed class GlobalInputHookService
{
    private static readonly TimeSpan PollingInterval = TimeSpan.FromMilliseconds(15);
    private const int WmInput = 0x00FF;
    private const uint RidInput = 0x10000003;
    private const uint RimTypeMouse = 0;
    private const uint RidevInputSink = 0x00000100;
    // Raw mouse button flags for the side buttons and their virtual keys (VK_XBUTTON1/2).
    private static readonly (ushort Flag, int VirtualKey, bool Down)[] SideButtonFlags =
        [(0x0040, 0x05, true), (0x0080, 0x05, false), (0x0100, 0x06, true), (0x0200, 0x06, false)];

    private readonly object sync = new();
    private readonly GlobalInputEventDeduplicator deduplicator = new();
    private readonly HashSet<int> heldKeys = new();
    private readonly GlobalKeyboardHook? keyboardHook;
    private readonly HwndSource? rawInputWindow;
    private PollingLease? polling;
    private int suppressions;

    public GlobalInputHookService()
    {
        try
        {
            keyboardHook = new GlobalKeyboardHook();
            keyboardHook.KeyStateChanged += OnHookKey;
        }
        catch (Exception exception)
        {
            // Without the hook only polling remains, which runs while recognition is on.
            DiagnosticLog.Warning("global-input", "全局键盘钩子不可用，仅在识别运行时轮询快捷键：" + exception.Message);
        }
        try
        {
            // A message-only window receives the mouse's Raw Input even while a game has focus.
            rawInputWindow = new HwndSource(new HwndSourceParameters("GameVoiceCN.RawInput") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            rawInputWindow.AddHook(OnWindowMessage);
            var mouse = new RawInputDevice { UsagePage = 0x01, Usage = 0x02, Flags = RidevInputSink, Target = rawInputWindow.Handle };
            if (!RegisterRawInputDevices([mouse], 1, (uint)Marshal.SizeOf<RawInputDevice>()))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        catch (Exception exception)
        {
            rawInputWindow?.Dispose();
            rawInputWindow = null;
            DiagnosticLog.Warning("global-input", "鼠标侧键的全局输入不可用：" + exception.Message);
        }
    }

    /// <summary>
    /// The enabled action shortcuts that hooked keys are resolved against.
    /// </summary>
    public Func<IReadOnlyList<HotkeyGesture>> ActionGestureProvider { get; set; } = () => [];

    /// <summary>
    /// Raised with the configured gesture on its press and release. Presses are published even
    /// while actions are suppressed; each handler decides, so a held key can still be released.
    /// </summary>
    public event Action<HotkeyGesture, bool>? GestureStateChanged;

    /// <summary>
    /// Raised on the input thread for every hooked key and mouse side button, bound or not, with
    /// the modifiers held.
    /// </summary>
    public event Action<HotkeyGesture, bool>? PhysicalGestureObserved;

    public bool ActionsSuppressed => Volatile.Read(ref suppressions) > 0;

    /// <summary>
    /// Suppresses shortcut actions, e.g. while a hotkey is being recorded, until the result is
    /// disposed. Suppressions nest.
    /// </summary>
    public IDisposable SuppressActions(string reason)
    {
        Interlocked.Increment(ref suppressions);
        DiagnosticLog.Info("global-input", "快捷键动作已暂停；原因=" + reason);
        return new Suppression(this);
    }

    public void ReportUtteranceStage(string? utteranceId, string stage, string? detail = null)
    {
        DiagnosticLog.Info(
            "global-input",
            $"utterance={utteranceId ?? "none"};stage={stage}" +
            (string.IsNullOrWhiteSpace(detail) ? "" : ";detail=" + detail));
    }

    /// <summary>
    /// Polls the given shortcuts until the result is disposed; a new call replaces the previous
    /// polling. Gestures still held when polling stops are released.
    /// </summary>
    public IDisposable StartConfiguredGesturePolling(IEnumerable<string?> configured)
    {
        var lease = new PollingLease(this, new GlobalInputPollingState(ParseConfiguredGestures(configured)));
        PollingLease? previous;
        lock (sync)
        {
            previous = polling;
            polling = lease;
        }
        previous?.Dispose();
        lease.Start();
        return lease;
    }

    /// <summary>
    /// Blank and unparsable entries are skipped, and repeated bindings appear once.
    /// </summary>
    public static IReadOnlyList<HotkeyGesture> ParseConfiguredGestures(IEnumerable<string?> configured) =>
        configured
            .Select(value => HotkeyGesture.TryParse(value, out var gesture) ? gesture : null)
            .OfType<HotkeyGesture>()
            .Distinct()
            .ToArray();

    private void OnHookKey(int virtualKey, bool down)
    {
        HotkeyGesture incoming;
        lock (heldKeys)
        {
            if (down)
                heldKeys.Add(virtualKey);
            else
                heldKeys.Remove(virtualKey);
            incoming = Describe(virtualKey);
        }
        OnPhysicalInput(GlobalInputSource.Hook, incoming, down);
    }

    private IntPtr OnWindowMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WmInput)
            return IntPtr.Zero;
        var headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
        uint size = 0;
        GetRawInputData(lParam, RidInput, IntPtr.Zero, ref size, headerSize);
        if (size < headerSize + 8)
            return IntPtr.Zero;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(lParam, RidInput, buffer, ref size, headerSize) != size
                || Marshal.PtrToStructure<RawInputHeader>(buffer).Type != RimTypeMouse)
                return IntPtr.Zero;
            // RAWMOUSE starts with usFlags and two bytes of padding; usButtonFlags follows.
            var buttonFlags = (ushort)Marshal.ReadInt16(buffer, (int)headerSize + 4);
            foreach (var (flag, virtualKey, down) in SideButtonFlags)
            {
                if ((buttonFlags & flag) == 0)
                    continue;
                HotkeyGesture incoming;
                lock (heldKeys)
                    incoming = Describe(virtualKey) with { IsMouse = true };
                OnPhysicalInput(GlobalInputSource.RawInput, incoming, down);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        return IntPtr.Zero;
    }

    private void OnPhysicalInput(GlobalInputSource source, HotkeyGesture incoming, bool down)
    {
        try
        {
            PhysicalGestureObserved?.Invoke(incoming, down);
            // Raw Input can report a last press after the button was already released, so its
            // presses must still be physically held.
            if (!GlobalInputPhysicalStatePolicy.ShouldAccept(source, down, source == GlobalInputSource.RawInput && incoming.IsPressed()))
                return;
            if (!down)
            {
                // A release is matched by key alone; its modifiers may already be up.
                Observe(source, incoming, false);
                return;
            }
            if (HotkeyActionResolver.Resolve(incoming, ActionGestureProvider()) is { } configured)
                Observe(source, configured, true);
        }
        catch (Exception exception)
        {
            // An exception must never return into the native hook or message chain.
            DiagnosticLog.Error("global-input", "处理全局按键失败。", exception);
        }
    }

    /// <summary>
    /// Modifier sides come from the keys the hook has seen held: 0xA0/0xA1 Shift, 0xA2/0xA3 Ctrl,
    /// 0xA4/0xA5 Alt, 0x5B/0x5C Windows.
    /// </summary>
    private HotkeyGesture Describe(int virtualKey)
    {
        bool leftShift = heldKeys.Contains(0xA0), rightShift = heldKeys.Contains(0xA1);
        bool leftControl = heldKeys.Contains(0xA2), rightControl = heldKeys.Contains(0xA3);
        bool leftAlt = heldKeys.Contains(0xA4), rightAlt = heldKeys.Contains(0xA5);
        var modifiers = ModifierKeys.None;
        if (leftControl || rightControl) modifiers |= ModifierKeys.Control;
        if (leftAlt || rightAlt) modifiers |= ModifierKeys.Alt;
        if (leftShift || rightShift) modifiers |= ModifierKeys.Shift;
        if (heldKeys.Contains(0x5B) || heldKeys.Contains(0x5C)) modifiers |= ModifierKeys.Windows;
        return new HotkeyGesture(virtualKey, false, modifiers,
            leftControl, rightControl, leftAlt, rightAlt, leftShift, rightShift);
    }

    private void Observe(GlobalInputSource source, HotkeyGesture gesture, bool down)
    {
        if (deduplicator.TryObserve(source, gesture, down, out var published))
            GestureStateChanged?.Invoke(published, down);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

    private sealed class Suppression(GlobalInputHookService owner) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                Interlocked.Decrement(ref owner.suppressions);
        }
    }

    private sealed class PollingLease(GlobalInputHookService owner, GlobalInputPollingState state) : IDisposable
    {
        private readonly CancellationTokenSource cancellation = new();
        private int disposed;

        public void Start() => _ = Task.Run(RunAsync);

        private async Task RunAsync()
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    foreach (var transition in state.Observe(gesture => gesture.IsPressed()))
                        owner.Observe(GlobalInputSource.Polling, transition.Gesture, transition.Pressed);
                    await Task.Delay(PollingInterval, cancellation.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                DiagnosticLog.Error("global-input", "快捷键轮询失败。", exception);
            }
            finally
            {
                // The state is released on the polling task itself, so it is never touched by two
                // threads.
                foreach (var release in state.ReleasePressed())
                    owner.Observe(GlobalInputSource.Polling, release.Gesture, false);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;
            lock (owner.sync)
            {
                if (ReferenceEquals(owner.polling, this))
                    owner.polling = null;
            }
            cancellation.Cancel();
        }
    }
}
