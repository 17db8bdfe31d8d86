/*
 * Immutable result records reporting success, a message, and either a changed count or revealed
 * endpoint IDs.
 */
using System.Collections.Generic;

namespace LiveCaptionsTranslator.audio;

public sealed record VbAudioEndpointChangeResult(
    bool Success,
    int ChangedCount,
    string Message);

public sealed record VbAudioEndpointPreparationResult(
    bool Success,
    IReadOnlyList<string> RevealedEndpointIds,
    string Message);
