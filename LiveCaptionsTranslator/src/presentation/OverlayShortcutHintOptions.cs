/*
 * Holds one flag per overlay shortcut hint, choosing which hints show.
 */
namespace LiveCaptionsTranslator.presentation;

public readonly record struct OverlayShortcutHintOptions(
    bool ShowSelfPushToTalk,
    bool ShowTtsReplay,
    bool ShowTtsSend,
    bool ShowTtsRoomSend,
    bool ShowExpand,
    bool ShowLock);
