using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Named credential sets (string dictionaries), one file each, encrypted with Windows DPAPI for
/// the current user the way TencentCredentialStore is. The purpose string of ProtectBytes is the
/// DPAPI entropy, so data protected for one purpose does not open under another. DPAPI failures
/// other than undecryptable data surface as Win32Exception.
/// </summary>
public sealed class ProtectedCredentialStore
{
    /// <summary>
    /// The errors DPAPI reports for data it cannot decrypt: a wrong purpose, another user or
    /// machine, or damaged bytes.
    /// </summary>
    private const int ErrorInvalidData = 13;
    private const int NteBadData = unchecked((int)0x80090005);
    private readonly string directory;

    public ProtectedCredentialStore(string? dir = null) =>
        directory = dir ?? EchoAppData.PathFor("credentials");

    /// <summary>
    /// Replaces the whole set stored under the name. The file is written to a temporary name and
    /// moved over the old one, so a failed write leaves the previous set.
    /// </summary>
    public void Save(string name, IReadOnlyDictionary<string, string> values)
    {
        string path = PathFor(name);
        Directory.CreateDirectory(directory);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(values);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, ProtectBytes(json, Purpose(name)));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns null when nothing is stored under the name, or when the file cannot be decrypted
    /// (another user or machine, a file copied from another name) or holds no valid set; callers
    /// treat all of these as "not configured".
    /// </summary>
    public IReadOnlyDictionary<string, string>? Load(string name)
    {
        string path = PathFor(name);
        if (!File.Exists(path)) return null;
        byte[]? json = null;
        try
        {
            json = UnprotectBytes(File.ReadAllBytes(path), Purpose(name));
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            return null;
        }
        finally
        {
            if (json != null) CryptographicOperations.ZeroMemory(json);
        }
    }

    public void Delete(string name)
    {
        string path = PathFor(name);
        if (File.Exists(path)) File.Delete(path);
    }

    public static byte[] ProtectBytes(byte[] data, string purpose) => RunDpapi(data, purpose, true);

    /// <summary>
    /// Throws CryptographicException when the data was protected for another purpose (or user,
    /// or machine) or is damaged.
    /// </summary>
    public static byte[] UnprotectBytes(byte[] data, string purpose) => RunDpapi(data, purpose, false);

    /// <summary>
    /// Each set is bound to its own name, so renaming a file does not make it load as another set.
    /// </summary>
    private static string Purpose(string name) => "credential/" + name;

    /// <summary>
    /// Names become file names, so only letters, digits, '-', '_' and '.' are accepted.
    /// </summary>
    private string PathFor(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim('.').Length == 0
            || !name.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.'))
            throw new ArgumentException("凭据名称只能包含字母、数字、'-'、'_' 和 '.'。", nameof(name));
        return Path.Combine(directory, name + ".dat");
    }

    /// <summary>
    /// The DPAPI call is TencentCredentialStore's; on unprotect, the errors DPAPI reports for data
    /// it cannot decrypt become CryptographicException.
    /// </summary>
    private static byte[] RunDpapi(byte[] data, string purpose, bool protect)
    {
        try
        {
            return TencentCredentialStore.RunDpapi(data, Encoding.UTF8.GetBytes(purpose), protect);
        }
        catch (Win32Exception failure) when (!protect && failure.NativeErrorCode is ErrorInvalidData or NteBadData)
        {
            throw new CryptographicException("受保护的数据无法解密：用途不符或数据已损坏。", failure);
        }
    }
}
