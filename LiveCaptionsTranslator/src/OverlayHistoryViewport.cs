using System;

namespace LiveCaptionsTranslator;

/// <summary>
/// After requesting the newest caption, a smaller pending layout pass still
/// reports the original maximum offset.  Keep this invariant separate from
/// ScrollViewer so tests do not need a rendered WPF tree or a display adapter.
/// </summary>
public static class OverlayHistoryViewport
{
    /// <summary>
    /// Returns -1 for an empty list. The self feed is newest-first, so index 0; otherwise the last
    /// index, e.g. count 5 gives 4.
    /// </summary>
    public static int LatestIndex(int count, bool self)
        => count <= 0 ? -1 : (self ? 0 : count - 1);

    /// <summary>
    /// Visual history keeps the oldest record on top, while the self-talk
    /// feed is newest-first.  Both modes use an absolute "latest" offset;
    /// avoid stepping in item heights, which caused drag into blank space.
    /// </summary>
    public static double LatestOffset(double scrollableHeight, bool self)
        => self ? 0 : Math.Max(0, scrollableHeight);

    /// <summary>
    /// The older edge is the bottom in the self feed and the top otherwise, with 1 pixel tolerance;
    /// e.g. height 300 counts offset 299 as reached.
    /// </summary>
    public static bool ReachedOlderEdge(
        double verticalOffset,
        double scrollableHeight,
        bool self)
        => self
            ? verticalOffset >= Math.Max(0, scrollableHeight) - 1
            : verticalOffset <= 1;
}
