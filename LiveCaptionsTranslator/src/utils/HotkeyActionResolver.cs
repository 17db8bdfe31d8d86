/*
 * Chooses which configured hotkey an incoming key or mouse event triggers, and collects the
 * gestures of the shortcuts enabled in settings, with the TTS ones counted only when TTS itself is
 * on.
 */
using System.Collections.Generic;
using System.Linq;
using LiveCaptionsTranslator.models;
using System.Windows.Input;

namespace LiveCaptionsTranslator.utils;

public static class HotkeyActionResolver
{
    /// <summary>
    /// A candidate must share key and mouse flag, have all its modifiers held, tolerate only extra
    /// Ctrl or Shift, and pass its own Matches using its modifiers; the one with the most
    /// modifiers, then the most side-specific flags, wins. Example: with F and Ctrl+F configured,
    /// Ctrl+Shift+F picks Ctrl+F, while Alt+F matches neither.
    /// </summary>
    public static HotkeyGesture? Resolve(HotkeyGesture incoming, IEnumerable<HotkeyGesture> configured) =>
        configured
            .Where(candidate =>
                candidate.VirtualKey == incoming.VirtualKey &&
                candidate.IsMouse == incoming.IsMouse &&
                incoming.Modifiers.HasFlag(candidate.Modifiers) &&
                (incoming.Modifiers & ~candidate.Modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) == 0 &&
                candidate.Matches(incoming with { Modifiers = candidate.Modifiers }))
            .OrderByDescending(candidate => System.Numerics.BitOperations.PopCount((uint)candidate.Modifiers))
            .ThenByDescending(candidate =>
                new[] {
                    candidate.LeftControl, candidate.RightControl,
                    candidate.LeftAlt, candidate.RightAlt,
                    candidate.LeftShift, candidate.RightShift
                }.Count(v => v))
            .FirstOrDefault();

    /// <summary>
    /// A disabled shortcut contributes null in its position instead of being left out of the list.
    /// </summary>
    public static IReadOnlyList<HotkeyGesture> EnabledBindings(Setting settings) =>
        GlobalInputHookService.ParseConfiguredGestures(new[] {
            settings.SelfPushToTalkShortcutEnabled ? settings.MicrophonePushToTalkKey : null,
            settings.OverlayLockShortcutEnabled ? settings.OverlayWindow.LockShortcut : null,
            settings.OverlayExpandShortcutEnabled ? settings.OverlayWindow.ExpandShortcut : null,
            settings.TtsEnabled && settings.TtsReplayShortcutEnabled ? settings.TtsReplayHotkey : null,
            settings.TtsEnabled && settings.TtsSendShortcutEnabled ? settings.TtsSendHotkey : null,
            settings.TtsEnabled && settings.TtsRoomSendShortcutEnabled ? settings.TtsRoomSendHotkey : null
        });
}
