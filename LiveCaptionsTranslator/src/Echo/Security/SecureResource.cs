/*
 * Encrypts and decrypts resources under a device RSA key and a context string. Encrypt imports a
 * base64 SubjectPublicKeyInfo key and makes a fresh 32-byte AES-GCM key. It seals the data with
 * the context as associated data, wraps the AES key with RSA-OAEP-SHA256 and returns a JSON
 * envelope. Decrypt checks the envelope's version, context and key id before it unwraps the key
 * and opens the data. Hash, Context and Proof build strings that both sides must reproduce byte
 * for byte.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Echo.Security;

/// <summary>
/// Byte fields are base64; KeyId is the lowercase hex SHA-256 of the recipient's
/// SubjectPublicKeyInfo.
/// </summary>
public sealed record SecureResourceEnvelope(
    int Version,
    string Context,
    string KeyId,
    string WrappedKey,
    string Nonce,
    string Tag,
    string Ciphertext);

public static class ResourceProtection
{
    public const string Protocol = "echo-device-v1";
    /// <summary>
    /// 16 MiB (16,777,216 bytes) of plaintext; Decrypt allows twice this for the envelope, since
    /// base64 and JSON make it larger than the data.
    /// </summary>
    public const int MaximumResourceBytes = 16 * 1024 * 1024;
    public const string PublicKeyHeader = "X-Echo-Device-Key";
    public const string TimeHeader = "X-Echo-Proof-Time";
    public const string NonceHeader = "X-Echo-Proof-Nonce";
    public const string ProofHeader = "X-Echo-Device-Proof";
    public const string ProtectionHeader = "X-Echo-Resource-Protection";

    public static string Hash(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Only the hash is lowercased, so game and language stay case-sensitive: Context(2, 7, "g",
    /// "en", "AB") gives "echo-device-v1|2|7|g|en|ab".
    /// </summary>
    public static string Context(int schema, long version, string game, string language, string hash) =>
        $"{Protocol}|{schema}|{version}|{game}|{language}|{hash.ToLowerInvariant()}";

    /// <summary>
    /// Builds seven newline-joined lines: method is uppercased ("get" becomes "GET"), path,
    /// timestamp and nonce are kept verbatim, and bearer and body appear only as hashes.
    /// </summary>
    public static string Proof(string method, string pathAndQuery, string timestamp, string nonce,
        string bearer, ReadOnlySpan<byte> body) =>
        string.Join('\n', Protocol, method.ToUpperInvariant(), pathAndQuery, timestamp,
            nonce, Hash(System.Text.Encoding.UTF8.GetBytes(bearer)), Hash(body));

    public static RSA ImportPublicKey(string encoded)
    {
        // 100 to 2048 base64 characters decode to roughly 75 to 1536 bytes, which bounds the work
        // before parsing.
        if (encoded.Length is < 100 or > 2048)
            throw new CryptographicException("Invalid device public key.");
        var bytes = Convert.FromBase64String(encoded);
        var key = RSA.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(bytes, out var read);
            // A read count below the array length means trailing bytes, which are rejected along
            // with keys outside 2048 to 4096 bits.
            if (read != bytes.Length || key.KeySize is < 2048 or > 4096)
                throw new CryptographicException("Invalid device public key size.");
            return key;
        }
        catch { key.Dispose(); throw; }
    }

    public static byte[] Encrypt(ReadOnlySpan<byte> bytes, string context, string publicKey)
    {
        if (bytes.Length > MaximumResourceBytes) throw new InvalidDataException("Resource exceeds its size limit.");
        using var rsa = ImportPublicKey(publicKey);
        // A new key for each call keeps each random nonce under its own key; the finally block
        // zeroes it once it is wrapped.
        var contentKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The maximum sizes are 12 nonce bytes and 16 tag bytes, which Decrypt requires
            // exactly.
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            var ciphertext = new byte[bytes.Length];
            using var gcm = new AesGcm(contentKey, AesGcm.TagByteSizes.MaxSize);
            // The context is associated data, so the ciphertext fails to open under any other
            // context string.
            gcm.Encrypt(nonce, bytes, ciphertext, tag, System.Text.Encoding.UTF8.GetBytes(context));
            var envelope = new SecureResourceEnvelope(
                1, context, Hash(rsa.ExportSubjectPublicKeyInfo()),
                Convert.ToBase64String(rsa.Encrypt(contentKey, RSAEncryptionPadding.OaepSHA256)),
                Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(ciphertext));
            return JsonSerializer.SerializeToUtf8Bytes(envelope);
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); }
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> bytes, string expectedContext, RSA privateKey)
    {
        if (bytes.Length > MaximumResourceBytes * 2L) throw new InvalidDataException("Encrypted resource exceeds its size limit.");
        var envelope = JsonSerializer.Deserialize<SecureResourceEnvelope>(bytes)
            ?? throw new InvalidDataException("Missing resource envelope.");
        // These checks run before the private-key operation, so a wrong context or recipient fails
        // cheaply.
        if (envelope.Version != 1 || envelope.Context != expectedContext ||
            envelope.KeyId != Hash(privateKey.ExportSubjectPublicKeyInfo()))
            throw new CryptographicException("Resource identity mismatch.");
        var nonce = Convert.FromBase64String(envelope.Nonce);
        var tag = Convert.FromBase64String(envelope.Tag);
        var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
        if (nonce.Length != AesGcm.NonceByteSizes.MaxSize || tag.Length != AesGcm.TagByteSizes.MaxSize ||
            ciphertext.Length > MaximumResourceBytes) throw new CryptographicException("Invalid encrypted resource.");
        var contentKey = privateKey.Decrypt(Convert.FromBase64String(envelope.WrappedKey), RSAEncryptionPadding.OaepSHA256);
        try
        {
            // Expects the 32-byte key made by Encrypt.
            if (contentKey.Length != 32) throw new CryptographicException("Invalid resource key.");
            var output = new byte[ciphertext.Length];
            try
            {
                using var gcm = new AesGcm(contentKey, AesGcm.TagByteSizes.MaxSize);
                // A wrong tag, nonce or context makes this throw; the catch zeroes the output so
                // no partial plaintext is returned.
                gcm.Decrypt(nonce, ciphertext, tag, output, System.Text.Encoding.UTF8.GetBytes(expectedContext));
                return output;
            }
            catch { CryptographicOperations.ZeroMemory(output); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); }
    }
}
