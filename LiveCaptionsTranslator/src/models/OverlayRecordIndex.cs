/*
 * Keeps two lookups so updates reach the same overlay item whether they carry a stored record id
 * or only a live session/segment key. Items are first created under their live key, from caption
 * segments or from records. RegisterPersisted files an item under its PersistentKey, which becomes
 * the record key once RecordId is positive, and also points the live key at it. Lookups by record
 * or by translation update try the persisted map first.
 */
namespace LiveCaptionsTranslator.models;

public sealed class OverlayRecordIndex
{
    private readonly Dictionary<string, OverlayChatItem> persisted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, OverlayChatItem> live = new(StringComparer.Ordinal);

    public int PersistedCount => persisted.Count;

    public OverlayChatItem GetOrCreate(ChatRecord record, Func<ChatRecord, OverlayChatItem> factory)
    {
        string persistentKey = ChatRecordIdentity.PersistentKey(record);
        if (persisted.TryGetValue(persistentKey, out OverlayChatItem item))
        {
            // Points the live key at the stored item, so later live updates for this segment reach
            // it.
            live[ChatRecordIdentity.LiveKey(record.SessionId, record.SegmentId)] = item;
            return item;
        }

        string liveKey = ChatRecordIdentity.LiveKey(record.SessionId, record.SegmentId);
        if (live.TryGetValue(liveKey, out item))
        {
            return item;
        }
        // The factory's item is stored only under the live key. A persisted entry needs a separate
        // RegisterPersisted call.
        item = factory(record);
        live[liveKey] = item;
        return item;
    }

    public OverlayChatItem GetOrCreateLive(CaptionSegment segment)
    {
        string key = ChatRecordIdentity.LiveKey(segment.SessionId, segment.Id);
        if (!live.TryGetValue(key, out OverlayChatItem item))
        {
            // A starting revision of -1 lets ApplyRecognition accept the segment's first revision,
            // including 0.
            item = new OverlayChatItem(
                segment.Id, segment.StartedAt.ToLocalTime(), ChatSpeaker.Teammate, "", "",
                -1, false, ChatTranslationStatus.Waiting, sessionId: segment.SessionId);
            live[key] = item;
        }
        return item;
    }

    public void RemoveUnpersisted(string sessionId, string segmentId)
    {
        string key = ChatRecordIdentity.LiveKey(sessionId, segmentId);
        // Only items without a record id are dropped. Items that have a record id stay in the live
        // map.
        if (live.TryGetValue(key, out OverlayChatItem item) && item.RecordId == 0)
        {
            live.Remove(key);
        }
    }

    public OverlayChatItem RegisterPersisted(OverlayChatItem item)
    {
        string key = item.PersistentKey;
        // The first registration for a key wins. A duplicate returns the existing item for the
        // caller to use instead.
        if (persisted.TryGetValue(key, out OverlayChatItem existing))
        {
            return existing;
        }
        persisted[key] = item;
        live[item.LiveKey] = item;
        return item;
    }

    public bool TryGet(TranslationUpdate update, out OverlayChatItem item)
    {
        // The record id is checked first. Updates without a positive id, or with an unknown one,
        // fall back to the live key.
        if (update.RecordId > 0
            && persisted.TryGetValue($"record:{update.RecordId}", out item))
        {
            return true;
        }
        return live.TryGetValue(update.LiveKey, out item);
    }

    public void Remove(ChatRecord record)
    {
        live.Remove(ChatRecordIdentity.LiveKey(record.SessionId, record.SegmentId));
        if (record.Id > 0)
        {
            persisted.Remove($"record:{record.Id}");
        }
    }
}
