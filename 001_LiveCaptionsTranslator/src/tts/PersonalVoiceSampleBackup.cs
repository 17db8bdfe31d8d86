using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using LiveCaptionsTranslator.contracts;

namespace LiveCaptionsTranslator.tts;

public sealed record PersonalVoiceSample(string Environment, long AccountId,
    string VoiceId, string Language, string Sha256, byte[] Wave);

/// <summary>
/// Backup layout: 8-byte magic, 16-byte salt, 12-byte nonce, 16-byte tag, then ciphertext of the
/// sample JSON.
/// </summary>
public static class PersonalVoiceSampleBackup
{
    public const int MaximumWaveBytes = 1_000_000;
    private const int Iterations = 600_000;
    private static readonly byte[] Magic = "ECHOVB01"u8.ToArray();

    public static byte[] Export(PersonalVoiceSample sample, string password)
    {
        Validate(sample);
        if (password.Length is < 10 or > 256) throw new InvalidDataException("备份密码需要 10–256 个字符。");
        // A fresh salt and nonce for each export means two backups of the same sample with the
        // same password differ.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations,
            HashAlgorithmName.SHA256, 32);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(sample);
        try
        {
            byte[] ciphertext = new byte[payload.Length];
            byte[] tag = new byte[16];
            using var aes = new AesGcm(key, 16);
            // The magic is passed as associated data, so a changed header makes decryption fail
            // authentication.
            aes.Encrypt(nonce, payload, ciphertext, tag, Magic);
            List<byte> result = [.. Magic, .. salt, .. nonce, .. tag, .. ciphertext];
            return result.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public static void Validate(PersonalVoiceSample sample)
    {
        PersonalVoiceWave.Validate(sample.Wave);
        if (sample.AccountId <= 0 || string.IsNullOrWhiteSpace(sample.Environment)
            || !Guid.TryParse(sample.VoiceId, out _) || string.IsNullOrWhiteSpace(sample.Language)
            || sample.Wave.Length is < 44 or > MaximumWaveBytes
            || !Convert.ToHexString(SHA256.HashData(sample.Wave)).Equals(sample.Sha256,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("音色样本内容或归属无效。");
    }
}
