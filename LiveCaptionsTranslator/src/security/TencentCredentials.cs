/*
 * Holds a secret pair whose IsValid requires both parts to contain non-whitespace characters.
 */
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.translation;

namespace LiveCaptionsTranslator.security;

/// <summary>
/// Tencent Cloud credentials.
/// </summary>
public sealed record TencentCredentials(string SecretId, string SecretKey)
{
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(SecretId) && !string.IsNullOrWhiteSpace(SecretKey);
}
