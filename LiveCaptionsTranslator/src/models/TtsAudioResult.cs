/*
 * Holds one synthesized clip with its provider, timing, token usage and optional personal-voice
 * owner; two init-only properties sit outside the constructor.
 */
namespace LiveCaptionsTranslator.models;

/// <summary>Audio bytes returned by a TTS provider with execution metadata.</summary>
public sealed record TtsAudioResult(
	byte[] Audio,
	string ContentType,
	string Provider,
	string ModelId,
	string VoiceId,
	string Language,
	string Text,
	TimeSpan Latency,
	string RequestId = "",
	ModelTokenUsage TokenUsage = default,
	PersonalVoiceAudioOwner PersonalVoiceOwner = null)
{
	/// <summary>
	/// A zero-length Audio array counts as invalid.
	/// </summary>
	public bool IsValid => Audio.Length > 0;
	/// <summary>
	/// System.Text.Json leaves this flag out when writing and reading, so serialized copies lose
	/// it.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public bool CostUsageRecorded { get; init; }
	internal PersonalVoiceAuthorization DirectVoiceAuthorization { get; init; }
}
