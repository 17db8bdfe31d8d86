namespace LiveCaptionsTranslator.tts;

/// <summary>
/// What inspecting a chosen sample file found: its length in seconds and its source format.
/// </summary>
public sealed record PersonalVoiceAudioInfo(double Seconds, int SampleRate, int Channels);
