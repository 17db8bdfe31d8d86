/*
 * Pairs a model id with one voice descriptor in an immutable record that compares by value.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

public sealed record ManagedTtsVoiceDescriptor(string ModelId, TtsVoiceDescriptor Voice);
