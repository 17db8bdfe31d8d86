/*
 * Decides whether a record belongs in the overlay's current caption slot or in history. It tracks
 * the active segment and a set of superseded segments. ObserveSegment switches the active segment
 * and returns the one it replaced. MarkCurrentMoved retires a segment explicitly, and
 * MarkHistoryDelivered forgets a superseded segment. RouteRecord reads this state.
 */
namespace LiveCaptionsTranslator.models;

public sealed class OverlayRecordRouter
{
    private readonly HashSet<string> supersededSegments = new(StringComparer.Ordinal);

    public string CurrentSegmentId { get; private set; } = "";

    public string ObserveSegment(string segmentId)
    {
        if (string.IsNullOrWhiteSpace(segmentId)
            || string.Equals(CurrentSegmentId, segmentId, StringComparison.Ordinal))
        {
            return null;
        }
        string moved = CurrentSegmentId;
        if (!string.IsNullOrWhiteSpace(moved))
        {
            supersededSegments.Add(moved);
        }
        CurrentSegmentId = segmentId;
        // Returns null when there was no previous segment, so callers act only on a real move.
        return string.IsNullOrWhiteSpace(moved) ? null : moved;
    }

    public OverlayRecordRoute RouteRecord(string segmentId)
    {
        // Superseded segments route to history even if their id matches the current segment.
        if (supersededSegments.Contains(segmentId))
        {
            return OverlayRecordRoute.History;
        }
        // When no segment is active, the first record routed takes the current slot.
        if (string.IsNullOrWhiteSpace(CurrentSegmentId))
        {
            CurrentSegmentId = segmentId;
            return OverlayRecordRoute.Current;
        }
        return string.Equals(CurrentSegmentId, segmentId, StringComparison.Ordinal)
            ? OverlayRecordRoute.Current : OverlayRecordRoute.History;
    }

    public void MarkCurrentMoved(string segmentId)
    {
        if (string.IsNullOrWhiteSpace(segmentId))
        {
            return;
        }
        supersededSegments.Add(segmentId);
        if (string.Equals(CurrentSegmentId, segmentId, StringComparison.Ordinal))
        {
            CurrentSegmentId = "";
        }
    }

    /// <summary>
    /// After removal, a record for this segment goes to history only when it differs from the
    /// current segment.
    /// </summary>
    public void MarkHistoryDelivered(string segmentId) => supersededSegments.Remove(segmentId);

    public void Reset()
    {
        supersededSegments.Clear();
        CurrentSegmentId = "";
    }
}
