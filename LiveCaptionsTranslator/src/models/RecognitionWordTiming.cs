/*
 * Recognized word text with its start and end offsets in milliseconds.
 */
namespace LiveCaptionsTranslator.models;

public sealed record RecognitionWordTiming(string Text, long BeginTimeMs, long EndTimeMs);
