/*
 * Immutable UI snapshot of one channel's recognition phase, with empty strings and a default
 * timestamp when unset.
 */
using System;

namespace LiveCaptionsTranslator.models;

public sealed record RecognitionLaneUiState(
    RecognitionChannel Channel,
    RecognitionLanePhase Phase,
    string SessionId = "",
    string SegmentId = "",
    string Message = "",
    DateTimeOffset UpdatedAt = default);
