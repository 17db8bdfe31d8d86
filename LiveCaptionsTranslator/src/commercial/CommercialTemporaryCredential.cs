/*
 * Carries an expiring credential's id, model, endpoint, API key and expiry.
 */
namespace LiveCaptionsTranslator.commercial;

public sealed record CommercialTemporaryCredential(string CredentialId,string ModelId,string Endpoint,string ApiKey,DateTimeOffset ExpiresAt);
