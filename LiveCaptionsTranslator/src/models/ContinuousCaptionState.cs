/*
 * Keeps the latest caption text for the current segment and decides whether each incoming segment
 * update is taken. Apply changes state only for non-blank text that starts a new segment or has a
 * revision no older than the current one. Every call returns the resulting state.
 */
using System;

namespace LiveCaptionsTranslator.models
{
    public readonly record struct ContinuousCaptionUpdate(
        bool Accepted,
        bool IsNewSegment,
        string SegmentId,
        long Revision,
        string Text);

    public sealed class ContinuousCaptionState
    {
        public string SegmentId { get; private set; } = "";
        public long Revision { get; private set; }
        public string Text { get; private set; } = "";

        public ContinuousCaptionUpdate Apply(CaptionSegment segment)
        {
            if (string.IsNullOrWhiteSpace(segment.Text))
            {
                return new ContinuousCaptionUpdate(
                    false,
                    false,
                    SegmentId,
                    Revision,
                    Text);
            }

            var isNewSegment = !string.Equals(
                SegmentId,
                segment.Id,
                StringComparison.Ordinal);
            // An older revision of the same segment is rejected; an equal revision is accepted and
            // overwrites the text.
            if (!isNewSegment && segment.Revision < Revision)
            {
                return new ContinuousCaptionUpdate(
                    false,
                    false,
                    SegmentId,
                    Revision,
                    Text);
            }

            if (isNewSegment)
            {
                SegmentId = segment.Id;
                Revision = 0L;
            }

            Revision = segment.Revision;
            Text = segment.Text;
            return new ContinuousCaptionUpdate(
                true,
                isNewSegment,
                SegmentId,
                Revision,
                Text);
        }

        /// <summary>
        /// Text is kept, but the next segment counts as new even if its Id matches the previous
        /// one.
        /// </summary>
        public void ResetIdentity()
        {
            SegmentId = "";
            Revision = 0L;
        }
    }
}
