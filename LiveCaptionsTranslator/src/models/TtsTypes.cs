/*
 * Immutable records describe text-to-speech voices and models, and carry one synthesis request
 * with its timeouts, callbacks and optional streaming player. A model counts as supporting a
 * language when any of its voices lists the normalized code for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.tts;

namespace LiveCaptionsTranslator.models;

public sealed record TtsVoiceDescriptor(string Id, string DisplayName, string Gender,
    IReadOnlySet<string> SupportedLanguages, string Style = "");

public sealed record TtsModelDescriptor(
    string Id, string DisplayName, TtsTransport Transport,
    IReadOnlyList<TtsVoiceDescriptor> Voices,
    bool IsEnabled = true, string UnavailableReason = "",
    bool SupportsInstructions = false)
{
    /// <summary>
    /// The query is normalized but the voice sets are not, so they must already hold short codes;
    /// "en-US" then matches a voice listing "en".
    /// </summary>
    public bool SupportsLanguage(string language) =>
        Voices.Any(voice => voice.SupportedLanguages.Contains(NormalizeLanguage(language)));

    /// <summary>
    /// Any tag starting with ja, en or zh in any case maps to that code, so "EN-gb" gives "en";
    /// other tags keep the part before the first hyphen, lowercased, so "Fr-CA" gives "fr".
    /// </summary>
    public static string NormalizeLanguage(string language) =>
        language switch
        {
            _ when language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) => "ja",
            _ when language.StartsWith("en", StringComparison.OrdinalIgnoreCase) => "en",
            _ when language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) => "zh",
            _ => language.Split('-', 2)[0].ToLowerInvariant(),
        };
}

public sealed record TtsSynthesisRequest(
    string Text, string Language, string ModelId, string VoiceId,
    TtsModelRuntimeProfile? RuntimeProfile = null,
    ITtsChunkPlayer? StreamingPlayer = null,
    Action? StreamingInputCompleted = null,
    int ConnectionTimeoutSeconds = 5,
    int FirstAudioTimeoutSeconds = 3,
    int InterPacketTimeoutSeconds = 5,
    int TotalTimeoutSeconds = 45,
    Action<string, string>? WireRequestSent = null,
    UsageContext? UsageContext = null,
    Action<TtsAudioResult>? AudioReady = null)
{
    /// <summary>
    /// Internal and init-only, so only this assembly can set it, through an object initializer.
    /// </summary>
    internal Action<LiveTtsAuthorization>? LiveAudioAuthorized { get; init; }
}

internal sealed record LiveTtsAuthorization(
    Action Verify,
    Func<System.Threading.CancellationTokenSource, IDisposable> Watch);
