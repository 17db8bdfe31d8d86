/*
 * Computes where the overlay window goes when it expands to show history. Teammate history grows
 * upward and self history grows downward. Each is limited by the work-area space above or below
 * the collapsed window. The result holds the new top, the total height and both history heights.
 */
namespace LiveCaptionsTranslator.models;

public readonly record struct OverlayExpansionLayout(
    double Top,
    double Height,
    double TeammateHistoryHeight,
    double SelfHistoryHeight)
{
    /// <summary>
    /// Keeps the recognition area at the same screen position. Example: a screen top of 500 with an
    /// offset of 120 gives a window top of 380.
    /// </summary>
    public static double WindowTopForRecognitionAnchor(
        double recognitionScreenTop, double recognitionOffsetInWindow)
        => recognitionScreenTop - recognitionOffsetInWindow;

    public static OverlayExpansionLayout Compute(
        double collapsedTop,
        double collapsedHeight,
        double workTop,
        double workBottom,
        double teammateCollapsedHeight,
        double selfCollapsedHeight,
        double teammateRequestedHeight,
        double selfRequestedHeight,
        bool hasTeammateHistory,
        bool hasSelfHistory)
    {
        teammateCollapsedHeight = Math.Max(0, teammateCollapsedHeight);
        selfCollapsedHeight = Math.Max(0, selfCollapsedHeight);
        double upwardAvailable = Math.Max(0, collapsedTop - workTop);
        double downwardAvailable = Math.Max(0,
            workBottom - (collapsedTop + collapsedHeight));
        // The requested height is raised to at least the collapsed height, then capped at the
        // collapsed height plus the room above. Example: collapsed 100, requested 300 and 150 free
        // above gives 250.
        double teammateHistory = hasTeammateHistory
            ? Math.Min(Math.Max(teammateCollapsedHeight,
                teammateRequestedHeight), teammateCollapsedHeight + upwardAvailable)
            : teammateCollapsedHeight;
        double selfHistory = hasSelfHistory
            ? Math.Min(Math.Max(selfCollapsedHeight,
                selfRequestedHeight), selfCollapsedHeight + downwardAvailable)
            : selfCollapsedHeight;
        // Only the growth beyond the collapsed sizes moves the top up or adds height, so a window
        // without history keeps its collapsed bounds.
        double topExtension = Math.Max(0, teammateHistory - teammateCollapsedHeight);
        double bottomExtension = Math.Max(0, selfHistory - selfCollapsedHeight);
        return new OverlayExpansionLayout(
            collapsedTop - topExtension,
            collapsedHeight + topExtension + bottomExtension,
            teammateHistory,
            selfHistory);
    }
}
