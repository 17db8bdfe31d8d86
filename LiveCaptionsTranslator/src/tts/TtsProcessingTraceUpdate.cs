/*
 * Carries one sentence's TTS processing trace: live key, source revision, spoken text and
 * generation time, plus optional first-playback timings and request snapshots.
 */
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LiveCaptionsTranslator.tts;

internal sealed record TtsProcessingTraceUpdate(
    string LiveKey,
    long SourceRevision,
    string SpeechText,
    long GenerationMs,
    long FirstPlaybackMs = 0,
    IReadOnlyList<ModelRequestSnapshot>? RequestSnapshots = null,
    long? KeyReleaseToFirstPlaybackMs = null);
