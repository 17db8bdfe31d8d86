/*
 * Tracks whether the window should be shown, with every field guarded by one lock. A version
 * counter lets asynchronous show callbacks detect that a newer request has superseded theirs.
 * RequestVisible hands out a version, a later RequestBackground invalidates it, and
 * ShowIfRequested then refuses to show.
 */
namespace LiveCaptionsTranslator.audio;

/// <summary>VoiceMeeter 托盘窗口可见性的并发安全状态机。</summary>
internal sealed class VoiceMeeterWindowVisibilityPolicy
{
    private readonly object sync = new();
    private bool managed;
    private bool visibleRequested;
    /// <summary>
    /// Every visible or background request increments this, so only the newest version can still
    /// show the window.
    /// </summary>
    private long requestVersion;

    public bool VisibleRequested
    {
        get { lock (sync) return visibleRequested; }
    }

    /// <summary>取得窗口在本应用中的唯一归属权。</summary>
    public void EnableBackgroundManagement()
    {
        lock (sync) managed = true;
    }

    /// <summary>同步认领窗口归属，并返回该次打开请求的序号。</summary>
    public long RequestVisible()
    {
        lock (sync)
        {
            managed = true;
            visibleRequested = true;
            return ++requestVersion;
        }
    }

    /// <summary>请求隐藏，并使尚未完成的显示请求失效。</summary>
    public void RequestBackground()
    {
        lock (sync)
        {
            managed = true;
            visibleRequested = false;
            // Example: RequestVisible returns 3, then this raises the counter to 4, so
            // ShowIfRequested(3, ...) returns false.
            requestVersion++;
        }
    }

    /// <summary>显示失败时撤销本次请求，保证后续隐藏不被阻止。</summary>
    public void VisibleRequestFailed(long version)
    {
        lock (sync)
        {
            // A failure reported for an older version is ignored, because a newer request already
            // owns the flag.
            if (requestVersion == version) visibleRequested = false;
        }
    }

    /// <summary>由异步加载回调执行；仅当最新请求仍是后台时隐藏。</summary>
    public bool HideIfBackground(Func<bool> hide)
    {
        lock (sync)
        {
            // The delegate runs inside the lock only when both checks pass, so no request can slip
            // in between the check and the hide.
            return managed && !visibleRequested && hide();
        }
    }

    /// <summary>由异步加载回调执行；请求已失效时不得显示。</summary>
    public bool ShowIfRequested(long version, Func<bool> show)
    {
        lock (sync)
        {
            // Short-circuiting means the show delegate is never invoked for a stale version or
            // after a background request.
            return visibleRequested && requestVersion == version && show();
        }
    }
}
