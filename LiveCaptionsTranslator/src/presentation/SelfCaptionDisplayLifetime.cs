/*
 * Tracks which caption identity is on screen and whether a finished translation is still inside
 * its hold window. ShowRecognition, ShowTerminalTranslation and Clear each raise a shared
 * generation counter whenever the display changes. A caller that schedules an expiry timer keeps
 * the returned generation and later passes it to CanExpire, which agrees only if nothing newer has
 * been shown and the deadline has passed. Segments are matched by ordinal session and segment ids,
 * and within a segment the revision decides which update wins.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.presentation
{
    public sealed class SelfCaptionDisplayLifetime
    {
        private CaptionDisplayIdentity? current;
        private long generation;

        public CaptionDisplayIdentity? Current => current;
        public DateTimeOffset? ExpiresAt { get; private set; }
        public long Generation => generation;

        public long ShowRecognition(CaptionDisplayIdentity identity)
        {
            // Accepted when nothing is shown, when the segment differs, or when the revision is
            // equal or newer. An older revision of the same segment is ignored and the unchanged
            // generation is returned. An equal revision still replaces a held terminal caption and
            // drops its expiry: a translation held at revision 3 is cleared by recognition at
            // revision 3.
            if (current is null || !SameSegment(current.Value, identity) || identity.Revision >= current.Value.Revision)
            {
                current = identity;
                ExpiresAt = null;
                generation++;
            }

            return generation;
        }

        public long ShowTerminalTranslation(CaptionDisplayIdentity identity, DateTimeOffset displayedAt, TimeSpan hold)
        {
            // A terminal translation never displaces a different segment. It is accepted only when
            // nothing is shown, or when it is the same segment at an equal or newer revision.
            if (current is not null && (!SameSegment(current.Value, identity) || identity.Revision < current.Value.Revision))
            {
                return generation;
            }

            current = identity;
            // A negative hold is clamped to zero, so ExpiresAt is never earlier than displayedAt.
            // For example, displayedAt 10:00:00 with a 3 s hold gives 10:00:03.
            ExpiresAt = displayedAt + (hold < TimeSpan.Zero ? TimeSpan.Zero : hold);
            generation++;
            return generation;
        }

        public void ObserveTtsEligibility(CaptionDisplayIdentity identity, DateTimeOffset observedAt)
        {
        }

        public void ObserveRecognitionStatus(RecognitionRunState state, DateTimeOffset observedAt)
        {
        }

        public bool ShouldKeepTerminalCaption(DateTimeOffset now)
        {
            // This is the complement of the deadline test in CanExpire: at now == expiresAt the
            // caption is no longer kept.
            return current is not null && ExpiresAt is { } expiresAt && now < expiresAt;
        }

        public bool CanExpire(CaptionDisplayIdentity identity, long timerGeneration, DateTimeOffset now)
        {
            // All four conditions must hold. These are the exact identity including revision, the
            // generation captured when the timer started, a set deadline, and a deadline that has
            // passed. For example, a timer started at generation 5 is refused once any Show or
            // Clear call has moved the generation to 6.
            return current is { } presented
                && SameIdentity(presented, identity)
                && generation == timerGeneration
                && ExpiresAt is { } expiresAt
                && now >= expiresAt;
        }

        public void Clear()
        {
            current = null;
            ExpiresAt = null;
            // Raising the generation here makes every pending timer stale, even though no identity
            // is shown any more.
            generation++;
        }

        private static bool SameSegment(CaptionDisplayIdentity first, CaptionDisplayIdentity second)
        {
            return string.Equals(first.SessionId, second.SessionId, StringComparison.Ordinal)
                && string.Equals(first.SegmentId, second.SegmentId, StringComparison.Ordinal);
        }

        private static bool SameIdentity(CaptionDisplayIdentity first, CaptionDisplayIdentity second)
        {
            return SameSegment(first, second) && first.Revision == second.Revision;
        }
    }
}
