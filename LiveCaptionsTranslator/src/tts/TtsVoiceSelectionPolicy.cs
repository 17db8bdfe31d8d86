/*
 * Checks a voice choice against the configured TTS model and the voices listed for a language,
 * then writes it into settings, recording personal-voice details only when the user made the
 * choice.
 */
using System.Collections.Generic;
using System.Linq;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

internal static class TtsVoiceSelectionPolicy
{
    internal static IReadOnlyList<TtsVoiceDescriptor> AvailableVoices(Setting settings, string language) =>
        AlibabaTtsModelCatalog.VoicesFor(settings.TtsModelId, language);

    internal static bool TrySelect(Setting settings, string expectedModel, string voiceId,
        string language, bool userInitiated = true)
    {
        // Returns false and leaves settings untouched if the model differs, ignoring case, or no
        // listed voice matches the id.
        if (!settings.TtsModelId.Equals(expectedModel, System.StringComparison.OrdinalIgnoreCase) ||
            !AvailableVoices(settings, language).Any(voice => voice.Id.Equals(voiceId,
                System.StringComparison.OrdinalIgnoreCase)))
            return false;
        settings.TtsVoiceId = voiceId;
        if (userInitiated)
        {
            // For example "personal:abc" stores "abc"; other voice ids clear the field.
            settings.PersonalVoiceSelectionId = PersonalVoiceClient.IsPersonal(voiceId)
                ? voiceId["personal:".Length..] : "";
            settings.PersonalVoiceSelectionAccountId =
                PersonalVoiceClient.Instance.AccountId ?? 0;
        }
        settings.TtsVoiceUserSelected = userInitiated;
        return true;
    }
}
