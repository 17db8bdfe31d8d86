/*
 * Holds an accept-or-reject verdict, its reason and audio figures; Invalid builds a rejection with
 * every figure zero.
 */
namespace LiveCaptionsTranslator.tts;

public sealed record TtsAudioSafetyCheck(bool IsAccepted, string Reason, TimeSpan ActualDuration, TimeSpan MaximumDuration, int SampleRate, int Channels, int BlockAlign, int DataBytes)
{
    public static TtsAudioSafetyCheck Invalid(string reason) => new(false, reason, TimeSpan.Zero, TimeSpan.Zero, 0, 0, 0, 0);
}
