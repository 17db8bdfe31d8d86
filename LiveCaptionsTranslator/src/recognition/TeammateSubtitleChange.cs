using System.Collections.Generic;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Published live-caption synchronization snapshot.
/// </summary>
public sealed record TeammateSubtitleChange(
    IReadOnlyList<TeammateSubtitleSegment> Segments,
    IReadOnlyList<string> ReplacedSegmentIds,
    CaptionSegment? Source = null,
    IReadOnlyList<string>? RemovedSegmentIds = null)
{
    /// <summary>
    /// Empty teammate-subtitle change used when no visible caption changed.
    /// </summary>
    public static readonly TeammateSubtitleChange Empty = new([], [], null);

    /// <summary>
    /// Removed live-caption segment ids in the order captions were removed.
    /// </summary>
    public IReadOnlyList<string> Removed => RemovedSegmentIds ?? [];

    /// <summary>
    /// True when the teammate pipeline has any pending work.
    /// </summary>
    public bool HasChanges => Segments.Count > 0 || ReplacedSegmentIds.Count > 0 || Removed.Count > 0;
}
