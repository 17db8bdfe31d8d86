namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// One answer of the licence service. Outcome stays null when the server itself answered, and
/// names the failure otherwise; Code is then the server's licence status or the failure code.
/// AudioConfigFile lists the active game's recognition resources while they still have to be
/// installed before listening starts.
/// </summary>
public sealed record CommercialLicense(
    CommercialOutcome? Outcome,
    string Code,
    LicenseReply? Reply,
    ClientGlossaryManifest? AudioConfigFile = null);

/// <summary>
/// Whether listening may start. ActionRequired is null when it may; otherwise it names what the
/// user can do, and ShowReactivation tells whether that is an action the user can take here.
/// </summary>
public sealed record CommercialAudioStatus(
    bool Allowed,
    bool ShowReactivation,
    ActivationStatusFailureAction? ActionRequired,
    string StartupMessage);
