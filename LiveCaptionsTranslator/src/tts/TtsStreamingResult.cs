/*
 * Outcome of a streaming TTS task: final state, optional audio and error text.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

public sealed record TtsStreamingResult(TtsTaskState State, TtsAudioResult? Audio, string? Error);
