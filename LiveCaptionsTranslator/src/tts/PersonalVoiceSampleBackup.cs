/*
 * Seals a personal-voice sample into a password-protected backup and opens it again. Export
 * derives a 256-bit key with PBKDF2-SHA256 over a random salt and encrypts the JSON sample with
 * AES-GCM. Import reverses this and checks ownership. Validate, called by both and by the draft
 * store, checks the sample's fields and that its wave hashes to the recorded SHA-256.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using LiveCaptionsTranslator.contracts;

namespace LiveCaptionsTranslator.tts;

public sealed record PersonalVoiceSample(string Environment, long AccountId,
    string VoiceId, string Language, string Sha256, byte[] Wave);

public static class PersonalVoiceSampleBackup
{
    public const int MaximumWaveBytes = 1_000_000;
    /// <summary>
    /// PBKDF2 round count; Import derives with the same value, so changing it stops existing
    /// backups from opening.
    /// </summary>
    private const int Iterations = 600_000;
    private static readonly byte[] Magic = "ECHOVB01"u8.ToArray();

    public static byte[] Export(PersonalVoiceSample sample, string password)
    {
        Validate(sample);
        if (password.Length is < 10 or > 256) throw new InvalidDataException("备份密码需要 10–256 个字符。");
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
            // The magic header is passed as associated data, so altering it also fails the tag
            // check on import.
            aes.Encrypt(nonce, payload, ciphertext, tag, Magic);
            // Layout: 8-byte magic, 16-byte salt, 12-byte nonce, 16-byte tag, then ciphertext as
            // long as the JSON.
            List<byte> result = [.. Magic, .. salt, .. nonce, .. tag, .. ciphertext];
            return result.ToArray();
        }
        finally
        {
            // Key and plaintext are wiped; the returned array holds only header fields and
            // ciphertext.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// The reverse of Export. A wrong password and a changed file both fail the tag check and give
    /// the same message; the sample must then belong to the given environment, account and voice
    /// and match the hash the account records.
    /// </summary>
    public static PersonalVoiceSample Import(byte[] backup, string password, string environment,
        long accountId, string voiceId, string expectedSha256)
    {
        // 52 bytes precede the ciphertext: salt at offset 8, nonce at 24, tag at 36, and
        // ciphertext from 52.
        const int header = 8 + 16 + 12 + 16;
        if (password.Length is < 10 or > 256) throw new InvalidDataException("备份密码需要 10–256 个字符。");
        // At least one byte of ciphertext and at most 2,000,000 bytes in total are required, and
        // the first 8 bytes must equal the magic.
        if (backup.Length <= header || backup.Length > 2_000_000 || !backup.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("备份文件过大或格式无效。");
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, backup.AsSpan(8, 16), Iterations,
            HashAlgorithmName.SHA256, 32);
        byte[] payload = new byte[backup.Length - header];
        try
        {
            using var aes = new AesGcm(key, 16);
            try
            {
                aes.Decrypt(backup.AsSpan(24, 12), backup.AsSpan(header), backup.AsSpan(36, 16), payload, Magic);
            }
            catch (CryptographicException)
            {
                throw new InvalidDataException("备份密码错误或文件已损坏。");
            }
            PersonalVoiceSample sample;
            try
            {
                sample = JsonSerializer.Deserialize<PersonalVoiceSample>(payload)
                    ?? throw new InvalidDataException("备份文件过大或格式无效。");
            }
            catch (JsonException)
            {
                throw new InvalidDataException("备份文件过大或格式无效。");
            }
            Validate(sample);
            if (sample.Environment != environment || sample.AccountId != accountId || sample.VoiceId != voiceId
                || !sample.Sha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                // The decrypted wave of a sample that belongs elsewhere is wiped before the error
                // is raised.
                CryptographicOperations.ZeroMemory(sample.Wave);
                throw new InvalidDataException("备份不属于这个账号或音色。");
            }
            return sample;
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
        // The account id must be positive, VoiceId must be a GUID and the wave must be 44 to
        // 1,000,000 bytes. The hash comparison ignores case because Convert.ToHexString gives
        // upper case.
        if (sample.AccountId <= 0 || string.IsNullOrWhiteSpace(sample.Environment)
            || !Guid.TryParse(sample.VoiceId, out _) || string.IsNullOrWhiteSpace(sample.Language)
            || sample.Wave.Length is < 44 or > MaximumWaveBytes
            || !Convert.ToHexString(SHA256.HashData(sample.Wave)).Equals(sample.Sha256,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("音色样本内容或归属无效。");
    }
}
