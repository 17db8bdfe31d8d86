using System;

namespace LiveCaptionsTranslator.commercial;

// Typed temporary-key reply returned to clients.
public sealed record RuntimeCredentialReply(
    string CredentialId,
    string[] Purposes,
    string ModelId,
    string Endpoint,
    string TemporaryKey,
    DateTimeOffset ExpiresAt);

// Typed runtime bundle that clients can refresh before dispatch.
public sealed record RuntimeCredentialBundle(
    string RuntimeId,
    int TemporaryKeyTtlSeconds,
    int RefreshBeforeExpirySeconds,
    RuntimeCredentialReply[] Credentials);
