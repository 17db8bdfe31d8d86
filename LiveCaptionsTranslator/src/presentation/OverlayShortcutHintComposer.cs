/*
 * Joins a label and shortcut for each visible control into one line, in a fixed order, with " · "
 * between entries. For example, if only replay and lock are shown with shortcuts "F1" and "F2",
 * the result is "重播 F1 · 锁定 F2". If no control is visible, the result is an empty string.
 */
namespace LiveCaptionsTranslator.presentation;

/// <summary>Composes requested visible controls from one shortcut projection.</summary>
public static class OverlayShortcutHintComposer {
    /// <summary>Writes shortcuts in stable control order.</summary>
    public static string Compose(
        OverlayShortcutHintOptions options,
        string selfPushToTalk,
        string replay,
        string send,
        string roomSend,
        string expand,
        string @lock) {
        var parts = new System.Collections.Generic.List<string>(6);
        Add(parts, options.ShowSelfPushToTalk, "翻译", selfPushToTalk);
        Add(parts, options.ShowTtsReplay, "重播", replay);
        Add(parts, options.ShowTtsSend, "发送", send);
        Add(parts, options.ShowTtsRoomSend, "房间", roomSend);
        Add(parts, options.ShowExpand, "展开", expand);
        Add(parts, options.ShowLock, "锁定", @lock);
        return string.Join(" · ", parts);
    }

    private static void Add(
        System.Collections.Generic.ICollection<string> parts,
        bool visible,
        string label,
        string shortcut) {
        // Hidden controls add nothing, so separators appear only between the entries that are
        // shown.
        if (visible) {
            parts.Add($"{label} {shortcut}");
        }
    }
}
