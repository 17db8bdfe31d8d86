/*
 * Tracks one push-to-talk key as a two-flag state machine. Press marks the key held with
 * activation pending, ActivateAfterHold turns a still-held press into an active one, and Release
 * tells the caller whether to drop a start that never happened or finish the recording. A single
 * lock guards the flags, so calls from timer and input threads always see a consistent state.
 */
namespace LiveCaptionsTranslator.utils;

/// <summary>
/// 按下按键后需保持一段时间才启动录音；在此之前松开则取消待启动的录音。
/// </summary>
public sealed class SelfPushToTalkHoldPolicy
{
    /// <summary>
    /// 计时器到期时，只有仍处于按下状态的输入才会激活。
    /// </summary>
    public const int ActivationDelayMilliseconds = 200;

    private readonly object sync = new();

    private bool isHeld;
    private bool activationPending;

    public SelfPushToTalkPress Press()
    {
        lock (sync)
        {
            // A second Press before Release is ignored, so an already pending or active hold is
            // not restarted.
            if (isHeld)
            {
                return SelfPushToTalkPress.Ignored;
            }

            isHeld = true;
            activationPending = true;
            return SelfPushToTalkPress.WaitForHold;
        }
    }

    public bool ActivateAfterHold()
    {
        lock (sync)
        {
            // Succeeds at most once per press: a released key or an already activated press yields
            // false.
            if (!isHeld || !activationPending)
            {
                return false;
            }

            activationPending = false;
            return true;
        }
    }

    public SelfPushToTalkRelease Release()
    {
        lock (sync)
        {
            if (!isHeld)
            {
                return SelfPushToTalkRelease.Ignored;
            }

            isHeld = false;
            // Releasing before activation cancels the pending start; releasing after it ends the
            // active utterance.
            if (activationPending)
            {
                activationPending = false;
                return SelfPushToTalkRelease.CancelPending;
            }

            return SelfPushToTalkRelease.CompleteActiveUtterance;
        }
    }

    /// <summary>
    /// Clears both flags without reporting anything, so a following Release returns Ignored.
    /// </summary>
    public void Reset()
    {
        lock (sync)
        {
            isHeld = false;
            activationPending = false;
        }
    }
}
