/*
 * Results of push-to-talk key presses and releases; Ignored is the first member of each enum and
 * its default.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.utils;

public enum SelfPushToTalkPress
{
    Ignored,

    /// <summary>等待确认按键为按住说话。</summary>
    WaitForHold
}

public enum SelfPushToTalkRelease
{
    Ignored,
    CancelPending,
    CompleteActiveUtterance
}
