using System;
using System.Collections.Generic;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Result produced after 1-pass term consistency enforcement.
/// </summary>
public sealed record TranslationTermEnforcementResult(
    string Text,
    bool Satisfied,
    IReadOnlyList<ExactTermPlaceholder> Missing,
    string Action);
