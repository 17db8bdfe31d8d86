namespace LiveCaptionsTranslator.presentation;

/// <summary>Identifies one prototype translation row revision for rendering churn checks.</summary>
public readonly record struct CaptionDisplayIdentity(string SessionId, string SegmentId, long Revision);
