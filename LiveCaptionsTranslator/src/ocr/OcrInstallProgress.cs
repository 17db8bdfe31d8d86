/*
 * Immutable record describing one OCR install stage, progress percent, outcome and error.
 */
using System.Text.Json;

namespace LiveCaptionsTranslator.ocr;

internal sealed record OcrInstallProgress(string Stage, int? Percent = null, bool Complete = false,
    bool Success = false, bool RestartRequired = false, string? Error = null);
