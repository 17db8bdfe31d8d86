using System.Windows.Input;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Modifier-only keys, IME placeholders and unassigned key codes must never become
/// global bindings. Of the mouse inputs, only the two side buttons are bindable.
/// </summary>
public static class HotkeyRecordingPolicy
{
    // VK_PROCESSKEY and VK_PACKET are Win32 IME/input artifacts; 0xFF marks an unassigned key.
    const int VkProcessKey = 0xE5;
    const int VkPacket = 0xE7;
    const int VkUnassigned = 0xFF;

    public static bool IsBindable(HotkeyGesture gesture)
    {
        if (gesture.IsMouse)
        {
            // Only the raw X-button codes are accepted. Any other mouse code is refused, whatever
            // its modifiers.
            return gesture.VirtualKey is 0x05 or 0x06;
        }

        // These codes are refused before conversion, because they carry no real key to map.
        if (gesture.VirtualKey is 0 or VkProcessKey or VkPacket or VkUnassigned)
        {
            return false;
        }

        var key = KeyInterop.KeyFromVirtualKey(gesture.VirtualKey);
        // A binding must have a main key that is not a modifier. Key.System and the IME
        // placeholders are excluded for the same reason.
        return key is not Key.None and not Key.LeftCtrl and not Key.RightCtrl
            and not Key.LeftAlt and not Key.RightAlt and not Key.LeftShift
            and not Key.RightShift and not Key.LWin and not Key.RWin
            and not Key.ImeProcessed and not Key.System and not Key.DeadCharProcessed;
    }
}
