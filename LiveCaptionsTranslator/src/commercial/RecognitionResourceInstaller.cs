/*
 * Gives each service identity and owner pair an RSA-2048 device key held in the protected
 * credential store. Open hashes the identity and current owner into a scope, then loads that
 * scope's PKCS#8 key or generates and saves one, and caches the bytes until the scope changes.
 * Apply signs a request with a timestamp, a random nonce and a PSS SHA-256 signature over a proof
 * string. Decode decrypts resource bytes with a context built from the descriptor's fields.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Echo.Security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.commercial;

/// <summary>规则化修正。</summary>
public sealed record RecognitionResourceCorrection(
    string RuleId,
    string IncorrectText,
    string Scope);

public sealed record UpdateManifest(
    string Version,
    string MinimumVersion,
    string Notes,
    string DownloadUrl,
    string Sha256,
    string Signature,
    bool ForceUpdate,
    DateTimeOffset PublishedAt,
    UpdateComponentOffer? Components = null);

internal sealed class CommercialDeviceIdentity(LiveCaptionsTranslator.translation.ProtectedCredentialStore store, string serviceIdentity, Func<string> owner) {
    private readonly object gate = new();
    private string identity = "";
    private byte[]? privateKey;
    /// <summary>
    /// owner() is read on every access, so a changed owner gives a new scope and, on the next Open,
    /// a different stored key.
    /// </summary>
    public string Scope => ResourceProtection.Hash(System.Text.Encoding.UTF8.GetBytes(serviceIdentity + "|" + owner()));
    private System.Security.Cryptography.RSA Open() {
        lock (gate) {
            string scope = Scope;
            // The key is reloaded only when the scope changed or no key is held; otherwise the
            // cached bytes are reused under the lock.
            if (identity != scope || privateKey == null) {
                if (privateKey != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(privateKey);
                if (store.Load("echo-device-" + scope) is { } fields && fields.TryGetValue("privateKey", out string? encoded))
                    privateKey = Convert.FromBase64String(encoded);
                else {
                    using var generated = System.Security.Cryptography.RSA.Create(2048);
                    privateKey = generated.ExportPkcs8PrivateKey();
                    store.Save("echo-device-" + scope, new Dictionary<string, string> { ["privateKey"] = Convert.ToBase64String(privateKey) });
                }
                identity = scope;
            }
            // Every call returns a new RSA instance owned by the caller, which is why Apply and
            // Decode dispose it.
            var result = System.Security.Cryptography.RSA.Create();
            try { result.ImportPkcs8PrivateKey(privateKey, out _); return result; } catch { result.Dispose(); throw; }
        }
    }
    public void Apply(HttpRequestMessage request, Uri absoluteUri, string token, byte[] body) {
        using var key = Open();
        string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Sixteen random bytes give a 32-character lowercase hex nonce.
        string nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        string proof = ResourceProtection.Proof(request.Method.Method, absoluteUri.PathAndQuery, timestamp, nonce, token, body);
        request.Headers.Add("X-Echo-Device-Key", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        request.Headers.Add("X-Echo-Proof-Time", timestamp);
        request.Headers.Add("X-Echo-Proof-Nonce", nonce);
        request.Headers.Add("X-Echo-Device-Proof",
            Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(proof), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pss)));
    }
    public byte[] Decode(RecognitionResourceDescriptor descriptor, byte[] bytes) {
        using var key = Open();
        return ResourceProtection.Decrypt(bytes, ResourceProtection.Context(descriptor.SchemaVersion, descriptor.ConfigVersion, descriptor.GameId, descriptor.Language, descriptor.Sha256), key);
    }
}

/// <summary>
/// Schema version 1 is the only one the product cache accepts on load.
/// </summary>
public sealed record CommercialPaymentProductSnapshot(
    int SchemaVersion,
    DateTimeOffset SavedAt,
    JianPayProductReply[] Products);
