/*
 * Merges down and up reports of one key or mouse button arriving from several input sources, so
 * each physical press publishes one down and one up. Only the first source's down is published.
 * The press stays active until every source that reported down has reported up. All state is
 * guarded by one lock, so sources on different threads can call in concurrently.
 */
using System.Collections.Generic;

namespace LiveCaptionsTranslator.utils;

public sealed class GlobalInputEventDeduplicator
{
    private sealed class ActiveGesture
    {
        public ActiveGesture(HotkeyGesture gesture, GlobalInputSource source)
        {
            Gesture = gesture;
            Sources = [source];
        }

        public HotkeyGesture Gesture { get; }
        public HashSet<GlobalInputSource> Sources { get; }
    }

    private readonly object sync = new();
    /// <summary>
    /// Matching uses only the mouse flag and virtual key; other parts of a gesture are ignored.
    /// </summary>
    private readonly Dictionary<(bool IsMouse, int VirtualKey), ActiveGesture> active = new();

    public bool TryObserve(
        GlobalInputSource source,
        HotkeyGesture gesture,
        bool down,
        out HotkeyGesture published)
    {
        lock (sync)
        {
            var key = (gesture.IsMouse, gesture.VirtualKey);
            if (down)
            {
                if (active.TryGetValue(key, out var existing))
                {
                    // A later source joining an active press is recorded, not republished; a
                    // repeated down from the same source is absorbed by the set.
                    existing.Sources.Add(source);
                    published = null;
                    return false;
                }
                active[key] = new ActiveGesture(gesture, source);
                published = gesture;
                return true;
            }

            // An up from a source that never reported down for this key is dropped, so it cannot
            // end a press another source still holds.
            if (!active.TryGetValue(key, out var current) || !current.Sources.Remove(source))
            {
                published = null;
                return false;
            }

            // Example: hook and raw input both report down; the hook's up leaves raw input
            // pending, so nothing is published until raw input's up arrives.
            if (current.Sources.Count > 0)
            {
                published = null;
                return false;
            }

            active.Remove(key);
            // Publishes the gesture stored at the first down, not the one passed with this up.
            published = current.Gesture;
            return true;
        }
    }

    /// <summary>
    /// Pending ups after this are dropped, and the next down publishes again.
    /// </summary>
    public void Clear()
    {
        lock (sync)
        {
            active.Clear();
        }
    }
}
