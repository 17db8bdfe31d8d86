/*
 * Describes a global hotkey as a virtual-key code, a mouse flag, aggregate modifiers and optional
 * left/right sides for Ctrl, Alt and Shift. Gestures are captured from WPF input through FromKey
 * or FromMouse. They are saved as text with ToString and read back with TryParse, which accepts
 * the same labels ToString writes. Incoming input events are compared with Matches, while
 * IsPressed polls the live Win32 key state for use outside input events.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Record equality compares every side flag. To test input against a binding, use Matches, which
/// ignores the sides the stored gesture left unset.
/// </summary>
public sealed record HotkeyGesture(int VirtualKey, bool IsMouse, ModifierKeys Modifiers,
                                   bool LeftControl = false, bool RightControl = false,
                                   bool LeftAlt = false, bool RightAlt = false,
                                   bool LeftShift = false, bool RightShift = false)
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    // GetAsyncKeyState reports X buttons, but WPF's MouseButton enum has no names for
    // VK_XBUTTON1/VK_XBUTTON2. Keep the raw Win32 codes at the serialization boundary.
    private const int VkXButton1 = 0x05;
    private const int VkXButton2 = 0x06;

    public string DisplayText => ToString();

    /// <summary>
    /// Side flags come from the keyboard state at the moment of the call, not from the modifiers
    /// argument. The result therefore reflects which physical modifiers are held during the event
    /// being handled.
    /// </summary>
    public static HotkeyGesture FromKey(Key key, ModifierKeys modifiers) =>
        new(KeyInterop.VirtualKeyFromKey(key), false, modifiers,
            Keyboard.IsKeyDown(Key.LeftCtrl), Keyboard.IsKeyDown(Key.RightCtrl),
            Keyboard.IsKeyDown(Key.LeftAlt), Keyboard.IsKeyDown(Key.RightAlt),
            Keyboard.IsKeyDown(Key.LeftShift), Keyboard.IsKeyDown(Key.RightShift));

    /// <summary>
    /// Any button other than XButton2, including Left or Right, is stored as X button 1.
    /// </summary>
    public static HotkeyGesture FromMouse(MouseButton button, ModifierKeys modifiers) =>
        new(button == MouseButton.XButton2 ? VkXButton2 : VkXButton1, true, modifiers,
            Keyboard.IsKeyDown(Key.LeftCtrl), Keyboard.IsKeyDown(Key.RightCtrl),
            Keyboard.IsKeyDown(Key.LeftAlt), Keyboard.IsKeyDown(Key.RightAlt),
            Keyboard.IsKeyDown(Key.LeftShift), Keyboard.IsKeyDown(Key.RightShift));

    /// <summary>
    /// Key, mouse flag and modifier set must match exactly. Sides count only where this gesture
    /// chose one, so stored Ctrl+K matches incoming LeftCtrl+K, but stored LeftCtrl+K rejects
    /// RightCtrl+K.
    /// </summary>
    public bool Matches(HotkeyGesture incoming) =>
        VirtualKey == incoming.VirtualKey && IsMouse == incoming.IsMouse
        && Modifiers == incoming.Modifiers
        && SideMatches(LeftControl, RightControl, incoming.LeftControl, incoming.RightControl)
        && SideMatches(LeftAlt, RightAlt, incoming.LeftAlt, incoming.RightAlt)
        && SideMatches(LeftShift, RightShift, incoming.LeftShift, incoming.RightShift);

    /// <summary>
    /// Existing profiles and modifier records carry no explicit side.
    /// Treat an absent side as an aggregate modifier and compare only
    /// the sides a hotkey explicitly selected.
    /// </summary>
    private static bool SideMatches(bool left, bool right, bool incomingLeft, bool incomingRight) =>
        left || right ? left == incomingLeft && right == incomingRight : true;

    /// <summary>Polls the live key state, for use outside input events.</summary>
    public bool IsPressed()
    {
        // The high bit of GetAsyncKeyState is set while the key is down.
        if ((GetAsyncKeyState(VirtualKey) & 0x8000) == 0)
        {
            return false;
        }

        // Each required aggregate modifier is satisfied by either side (0xA2/0xA3 Ctrl, 0xA4/0xA5
        // Alt, 0xA0/0xA1 Shift). Modifiers held beyond the required ones do not block a match.
        if (Modifiers.HasFlag(ModifierKeys.Control) && !IsEitherPressed(0xA2, 0xA3)
            || Modifiers.HasFlag(ModifierKeys.Alt) && !IsEitherPressed(0xA4, 0xA5)
            || Modifiers.HasFlag(ModifierKeys.Shift) && !IsEitherPressed(0xA0, 0xA1))
        {
            return false;
        }

        // Then every side this gesture explicitly chose must itself be held.
        return !(LeftControl && !IsPressed(0xA2) || RightControl && !IsPressed(0xA3)
                 || LeftAlt && !IsPressed(0xA4) || RightAlt && !IsPressed(0xA5)
                 || LeftShift && !IsPressed(0xA0) || RightShift && !IsPressed(0xA1));
    }

    public override string ToString()
    {
        void AddModifier(ICollection<string> values, ModifierKeys flag, string text)
        {
            if (Modifiers.HasFlag(flag)) values.Add(text);
        }

        var values = new List<string>();
        // A side label is written only when its flag is set, and the left label wins if both sides
        // are set.
        AddModifier(values, ModifierKeys.Control, LeftControl ? "左Ctrl" : RightControl ? "右Ctrl" : "Ctrl");
        AddModifier(values, ModifierKeys.Alt, LeftAlt ? "左Alt" : RightAlt ? "右Alt" : "Alt");
        AddModifier(values, ModifierKeys.Shift, LeftShift ? "左Shift" : RightShift ? "右Shift" : "Shift");
        if (Modifiers.HasFlag(ModifierKeys.Windows)) values.Add("Win");
        // Keyboard keys are written as WPF Key names, which the default branch of TryParse reads
        // back.
        values.Add(IsMouse
            ? VirtualKey == VkXButton2 ? "鼠标侧键2" : "鼠标侧键1"
            : KeyInterop.KeyFromVirtualKey(VirtualKey).ToString());
        return string.Join("+", values);
    }

    public static bool TryParse(string? value, out HotkeyGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Tokens are split on '+', trimmed and matched case-insensitively, so " ctrl + k " parses
        // the same as "Ctrl+K".
        var tokens = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var modifiers = ModifierKeys.None;
        var leftCtrl = false;
        var rightCtrl = false;
        var leftAlt = false;
        var rightAlt = false;
        var leftShift = false;
        var rightShift = false;
        var virtualKey = 0;
        var isMouse = false;

        foreach (var token in tokens)
        {
            switch (token.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= ModifierKeys.Control; break;
                case "左ctrl" or "leftctrl": modifiers |= ModifierKeys.Control; leftCtrl = true; break;
                case "右ctrl" or "rightctrl": modifiers |= ModifierKeys.Control; rightCtrl = true; break;
                case "alt": modifiers |= ModifierKeys.Alt; break;
                case "左alt" or "leftalt": modifiers |= ModifierKeys.Alt; leftAlt = true; break;
                case "右alt" or "rightalt": modifiers |= ModifierKeys.Alt; rightAlt = true; break;
                case "shift": modifiers |= ModifierKeys.Shift; break;
                case "leftshift" or "左shift": modifiers |= ModifierKeys.Shift; leftShift = true; break;
                case "右shift" or "rightshift": modifiers |= ModifierKeys.Shift; rightShift = true; break;
                case "windows" or "win": modifiers |= ModifierKeys.Windows; break;
                case "鼠标侧键1" or "xbutton1" or "x1": virtualKey = VkXButton1; isMouse = true; break;
                case "鼠标侧键2" or "xbutton2" or "x2": virtualKey = VkXButton2; isMouse = true; break;
                default:
                    // Any unrecognized token rejects the whole string. When several key tokens
                    // appear, the last one wins.
                    if (!Enum.TryParse<Key>(token, true, out var key) || key == Key.None) return false;
                    virtualKey = KeyInterop.VirtualKeyFromKey(key);
                    break;
            }
        }

        // Modifier-only input such as "Ctrl+Shift" leaves the key at 0 and fails.
        if (virtualKey == 0) return false;
        gesture = new HotkeyGesture(virtualKey, isMouse, modifiers, leftCtrl, rightCtrl,
                                    leftAlt, rightAlt, leftShift, rightShift);
        return true;
    }

    private static bool IsEitherPressed(int left, int right) =>
        (GetAsyncKeyState(left) & 0x8000) != 0 || (GetAsyncKeyState(right) & 0x8000) != 0;

    private static bool IsPressed(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
}
