/*
 * Records for personal-voice stream messages; the two trailing nullable values are left out of
 * serialized JSON when null.
 */
namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Only Type is required; the other values default to null or 0.
/// </summary>
public sealed record PersonalVoiceStreamFrame(
  string Type,
  string? Data = null,
  int SampleRate = 0,
  string? Model = null,
  string? Error = null,
  [property: System.Text.Json.Serialization.JsonIgnore(
    Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  string? RequestSnapshot = null,
  [property: System.Text.Json.Serialization.JsonIgnore(
    Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  PersonalVoiceRelayCompletion? RelayCompletion = null);

/// <summary>
/// Relay completion details attached to a frame.
/// </summary>
public sealed record PersonalVoiceRelayCompletion(
  long AccountId,
  string VoiceId,
  string Model,
  string RuntimeId);
