/*
 * Declares an audio owner (account and environment), an authorization snapshot of a runtime id and
 * version counters, and an access exception.
 */
namespace LiveCaptionsTranslator.models;

public sealed record PersonalVoiceAudioOwner(long AccountId, string Environment);

sealed record PersonalVoiceAuthorization(string RuntimeId, long Revision,
	long ConfigVersion, long AccountEpoch, long Revocation);

sealed class PersonalVoiceAudioAccessException(string message)
	: InvalidOperationException(message);
