/*
 * Describes one recognition engine: where and how it processes audio, its supported languages,
 * hotword support, and availability.
 */
using System.Collections.Generic;

namespace LiveCaptionsTranslator.models
{
    public sealed record RecognitionEngineDescriptor(
        string Id,
        string DisplayName,
        RecognitionEngineLocation Location,
        RecognitionProcessingMode ProcessingMode,
        IReadOnlySet<string> SupportedLanguages,
        bool SupportsHotwords,
        bool IsAvailable);
}
