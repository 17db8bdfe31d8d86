using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.services;

/// <summary>
/// Holds the game's push-to-talk binding down through SendInput. Keys go out as scan codes,
/// because many games read the keyboard below the virtual-key layer; mouse side buttons go out as
/// X-button events. Everything pressed is remembered and released in reverse order.
/// </summary>
public sealed class GameInputInjectionService : IGameInputInjectionService
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventScanCode = 0x0008;
    private const uint MouseEventXDown = 0x0080;
    private const uint MouseEventXUp = 0x0100;
    private const int VkXButton2 = 0x06;

    private readonly object sync = new();
    private readonly Stack<Input> held = new();
    private bool disposed;

    public bool IsHolding
    {
        get { lock (sync) return held.Count > 0; }
    }

    public void Press(HotkeyGesture gesture)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var downs = new List<Input>();
            // Modifiers go down first with the side the binding names; an unsided binding uses the
            // left key.
            if (gesture.Modifiers.HasFlag(ModifierKeys.Control)) downs.Add(Key(gesture.RightControl ? 0xA3 : 0xA2));
            if (gesture.Modifiers.HasFlag(ModifierKeys.Alt)) downs.Add(Key(gesture.RightAlt ? 0xA5 : 0xA4));
            if (gesture.Modifiers.HasFlag(ModifierKeys.Shift)) downs.Add(Key(gesture.RightShift ? 0xA1 : 0xA0));
            if (gesture.Modifiers.HasFlag(ModifierKeys.Windows)) downs.Add(Key(0x5B));
            downs.Add(gesture.IsMouse ? XButton(gesture.VirtualKey) : Key(gesture.VirtualKey));
            foreach (var input in downs)
            {
                Send(input);
                held.Push(input);
            }
        }
    }

    public void ReleaseAll()
    {
        lock (sync)
        {
            // Every held input is released even when one release fails; the first failure is
            // reported afterwards.
            Exception? failure = null;
            while (held.TryPop(out var input))
            {
                try { Send(Release(input)); }
                catch (Win32Exception exception) { failure ??= exception; }
            }
            if (failure is not null) throw failure;
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
        }
        ReleaseAll();
    }

    private static Input Key(int virtualKey)
    {
        var scanCode = (ushort)MapVirtualKey((uint)virtualKey, 0);
        var flags = KeyEventScanCode | (IsExtended(virtualKey) ? KeyEventExtendedKey : 0);
        return new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = (ushort)virtualKey, ScanCode = scanCode, Flags = flags } }
        };
    }

    private static Input XButton(int virtualKey) => new()
    {
        Type = InputMouse,
        Data = new InputUnion
        {
            Mouse = new MouseInput
            {
                MouseData = virtualKey == VkXButton2 ? 2u : 1u,
                Flags = MouseEventXDown
            }
        }
    };

    /// <summary>
    /// The same input with its release flag: a key keeps its scan code and extended flag.
    /// </summary>
    private static Input Release(Input pressed)
    {
        if (pressed.Type == InputMouse) pressed.Data.Mouse.Flags = MouseEventXUp;
        else pressed.Data.Keyboard.Flags |= KeyEventKeyUp;
        return pressed;
    }

    /// <summary>
    /// Right-hand modifiers, the navigation block and the arrows carry the extended-key flag, or
    /// their scan codes read as the numeric keypad.
    /// </summary>
    private static bool IsExtended(int virtualKey) => virtualKey is 0xA3 or 0xA5 or 0x5B or 0x5C
        or (>= 0x21 and <= 0x28) or 0x2D or 0x2E or 0x6F or 0x90;

    private static void Send(Input input)
    {
        if (SendInput(1, new[] { input }, Marshal.SizeOf<Input>()) != 1)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法向游戏发送按键，请以相同权限运行游戏和本程序。");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);
}
