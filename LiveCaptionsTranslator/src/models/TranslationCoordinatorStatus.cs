/*
 * Immutable snapshot of the translation coordinator: its state, active provider, primary failure
 * count, and an optional next probe time and message.
 */
using System;

namespace LiveCaptionsTranslator.models
{
    public sealed record TranslationCoordinatorStatus(
        TranslationCoordinatorState State,
        string ActiveProvider,
        int ConsecutivePrimaryFailures,
        DateTimeOffset? NextPrimaryProbeAt = null,
        string? Message = null);
}
