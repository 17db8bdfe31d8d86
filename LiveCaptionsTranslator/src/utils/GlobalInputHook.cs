/*
 * Reports hotkey press and release edges in two ways: GlobalInputPollingState compares a
 * caller-supplied pressed test against its stored state on each Observe call, and
 * GlobalKeyboardHook raises KeyStateChanged with the virtual key and a down flag for every key
 * message seen by a system-wide low-level hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LiveCaptionsTranslator.utils;

public sealed class GlobalInputPollingState
{
    /// <summary>
    /// One slot per virtual key and mouse flag, holding all gestures on that key and the one
    /// currently reported as held, or null when none is.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(int, bool), (HotkeyGesture[], HotkeyGesture?)> pressed;

    public GlobalInputPollingState(System.Collections.Generic.IEnumerable<HotkeyGesture> gestures)
    {
        // Duplicate gestures are dropped before grouping, and every slot starts released.
        pressed = gestures.Distinct()
            .GroupBy(g => (g.VirtualKey, g.IsMouse))
            .ToDictionary(group => group.Key, group => (group.ToArray(), null as HotkeyGesture));
    }

    public IReadOnlyList<GlobalInputPollTransition> Observe(Func<HotkeyGesture, bool> isPressed)
    {
        var transitions = new List<GlobalInputPollTransition>();
        // Iterates a snapshot because slots are reassigned inside the loop.
        foreach (var (key, entry) in pressed.ToArray())
        {
            var (group, matched) = entry;
            var current = group.FirstOrDefault(isPressed);
            // Only a flip between held and free counts as an edge; moving from one held gesture to
            // another on the same key reports nothing and keeps the first one recorded.
            if ((current is null) != (matched is null))
            {
                pressed[key] = (group, current);
                // A release names the gesture recorded at press time rather than the new lookup,
                // so press and release events pair up.
                transitions.Add(new GlobalInputPollTransition(current ?? matched!, current is not null));
            }
        }
        return transitions;
    }

    public IReadOnlyList<GlobalInputPollTransition> ReleasePressed()
    {
        var releases = new List<GlobalInputPollTransition>();
        foreach (var (key, (group, matched)) in pressed.ToArray())
        {
            if (matched is not null)
            {
                pressed[key] = (group, null);
                releases.Add(new GlobalInputPollTransition(matched, false));
            }
        }
        return releases;
    }
}

public readonly record struct GlobalInputPollTransition(HotkeyGesture Gesture, bool Pressed);

public sealed class GlobalKeyboardHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;

    private readonly HookProc callback;
    private nint hook;

    public event Action<int, bool>? KeyStateChanged;

    public GlobalKeyboardHook()
    {
        // Kept in a field so the delegate handed to native code is not collected while the hook is
        // installed.
        callback = OnHook;
        // Thread id 0 together with the process module handle makes the hook global rather than
        // tied to one thread.
        hook = SetWindowsHookEx(WhKeyboardLl, callback, GetModuleHandle(null), 0);
        if (hook == 0)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    private nint OnHook(int code, nint message, nint data)
    {
        // Negative codes must go straight to the next hook without processing.
        if (code >= 0)
        {
            int wm = message.ToInt32();
            bool isDown = wm == WmKeyDown || wm == WmSysKeyDown;
            bool isUp = wm == WmKeyUp || wm == WmSysKeyUp;
            if (isDown || isUp)
            {
                // The first field of the low-level keyboard struct that data points to is the
                // virtual key code.
                int vkCode = Marshal.ReadInt32(data);
                KeyStateChanged?.Invoke(vkCode, isDown);
            }
        }
        // Keys are always passed on, so this hook observes input but never swallows it.
        return CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        if (hook == 0) return;
        UnhookWindowsHookEx(hook);
        hook = 0;
        GC.SuppressFinalize(this);
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
