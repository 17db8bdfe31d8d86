/*
 * Client settings for the commercial backend: server address, licensing requirement, update key,
 * environment and update channel.
 */
namespace LiveCaptionsTranslator.commercial;

public sealed record CommercialConfig(string BaseUrl = "http://localhost:5080", bool LicensingRequired = false, string UpdatePublicKeyPem = "", bool ManagedRuntime = false, string Environment = "", string UpdateChannel = "stable");
