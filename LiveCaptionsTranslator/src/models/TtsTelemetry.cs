/*
 * Describes one TTS status report: run state, message and optional model, voice, latency, error
 * and failure-stage details, with a shared idle value.
 */
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.models;

public sealed record TtsTelemetry(
	TtsRunState State,
	string Message,
	string ModelId = "",
	string VoiceId = "",
	long LatencyMs = 0,
	string Error = "",
	string LiveKey = "",
	DateTimeOffset? EligibleUntil = null,
	TtsFailureStage FailureStage = TtsFailureStage.None,
	bool IsFirstPlaybackLatency = false)
{
	/// <summary>
	/// Built once and returned on every access; all other fields keep their defaults.
	/// </summary>
	public static TtsTelemetry Idle { get; } =
		new(TtsRunState.Idle, "TTS待命");
}
