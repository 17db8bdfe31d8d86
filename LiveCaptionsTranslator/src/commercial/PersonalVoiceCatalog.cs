/*
 * Immutable value-compared records that carry a list of personal voices together with catalog-wide
 * limits, model names and service flags.
 */
namespace LiveCaptionsTranslator.commercial;

public sealed record PersonalVoiceItem(
    string Id,
    string Name,
    string State,
    string SampleLanguage,
    string SampleSha256,
    string ActiveModel,
    string CandidateModel,
    string Error,
    long Revision,
    bool Deleted,
    string? CreationRequestKey = null);

/// <summary>
/// Omitted trailing arguments take the shown defaults; AllowedOldModels becomes null rather than an
/// empty array, so readers must check for null.
/// </summary>
public sealed record PersonalVoiceCatalog(
    PersonalVoiceItem[] Items,
    int MaximumVoices,
    int DailySubmissions,
    string MigrationModel,
    string CurrentModel = "",
    string[]? AllowedOldModels = null,
    bool ServiceAvailable = true,
    bool DirectSynthesisEnabled = false);
