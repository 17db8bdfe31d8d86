/*
 * Classifies chat record changes and builds string keys for records, preferring the stored Id and
 * falling back to session and segment.
 */
namespace LiveCaptionsTranslator.models
{
    public sealed record ChatRecordChange(
        ChatRecordChangeKind Kind,
        ChatRecord Record)
    {
        public bool IsOverlayOnly =>
            Kind == ChatRecordChangeKind.OverlayDismissed;

        public bool RemovesPersistentHistory =>
            Kind == ChatRecordChangeKind.Dropped;
    }

    public static class ChatRecordIdentity
    {
        /// <summary>
        /// A positive Id gives "record:7"; an Id of zero or less uses the live session/segment key.
        /// </summary>
        public static string PersistentKey(ChatRecord record) =>
            record.Id > 0
                ? $"record:{record.Id}"
                : LiveKey(record.SessionId, record.SegmentId);

        public static string LiveKey(string sessionId, string segmentId) =>
            "session:" + sessionId + ":segment:" + segmentId;
    }
}
