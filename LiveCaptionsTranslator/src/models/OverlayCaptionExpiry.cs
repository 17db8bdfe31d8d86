/*
 * Tracks which caption the overlay is showing, so a delayed expiry clears only the caption it was
 * scheduled for. Show gives each new session/segment pair a higher version. CanExpire accepts only
 * the current identity. Clear raises the version, so identities issued earlier stop matching.
 */
namespace LiveCaptionsTranslator.models;

public sealed class OverlayCaptionExpiry
{
    private long nextDisplayVersion;

    public OverlayCaptionDisplayIdentity Current { get; private set; } = new("", "", 0);

    public OverlayCaptionDisplayIdentity Show(string sessionId, string segmentId)
    {
        // Showing the same pair again keeps its version, so an expiry already pending for it still
        // applies.
        if (Current.SessionId == sessionId && Current.SegmentId == segmentId)
        {
            return Current;
        }
        return Current = new OverlayCaptionDisplayIdentity(sessionId, segmentId, ++nextDisplayVersion);
    }

    public bool CanExpire(OverlayCaptionDisplayIdentity identity)
        => !string.IsNullOrWhiteSpace(identity.SessionId)
            && !string.IsNullOrWhiteSpace(identity.SegmentId)
            && Current == identity;

    public void Clear() => Current = new OverlayCaptionDisplayIdentity("", "", ++nextDisplayVersion);
}

public readonly record struct OverlayCaptionDisplayIdentity(string SessionId, string SegmentId, long DisplayVersion);
