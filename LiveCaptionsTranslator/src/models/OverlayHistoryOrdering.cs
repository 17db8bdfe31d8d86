/*
 * Finds where an item belongs in a history list that is already sorted by timestamp, then record
 * id, then segment id compared ordinally. GetInsertIndex scans from the start and returns the
 * first position the candidate should come before, or the end. On equal keys the candidate goes
 * after the matching items.
 */
namespace LiveCaptionsTranslator.models;

public static class OverlayHistoryOrdering
{
    public static int GetInsertIndex(
        IReadOnlyList<OverlayChatItem> items, OverlayChatItem candidate, bool newestFirst)
    {
        for (int i = 0; i < items.Count; i++)
        {
            int comparison = Compare(candidate, items[i]);
            // A newest-first list inserts before the first older item. An oldest-first list
            // inserts before the first newer item.
            if (newestFirst ? comparison > 0 : comparison < 0)
            {
                return i;
            }
        }
        return items.Count;
    }

    private static int Compare(OverlayChatItem left, OverlayChatItem right)
    {
        int result = left.Timestamp.CompareTo(right.Timestamp);
        if (result != 0)
        {
            return result;
        }
        result = left.RecordId.CompareTo(right.RecordId);
        return result != 0 ? result : string.Compare(
            left.SegmentId, right.SegmentId, StringComparison.Ordinal);
    }
}
