using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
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
    private const int CryptProtectUiForbidden = 0x1;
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
    /// Copies the managed bytes into native blobs for the call and frees every buffer in finally,
    /// also when the call fails.
    /// </summary>
    private static byte[] RunDpapi(byte[] data, string purpose, bool protect)
    {
        var input = DataBlob.From(data);
        var entropy = DataBlob.From(Encoding.UTF8.GetBytes(purpose));
        var output = new DataBlob();
        try
        {
            bool ok = protect
                ? CryptProtectData(ref input, null, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref output);
            if (!ok)
            {
                int error = Marshal.GetLastWin32Error();
                var failure = new Win32Exception(error);
                if (!protect && error is ErrorInvalidData or NteBadData)
                    throw new CryptographicException("受保护的数据无法解密：用途不符或数据已损坏。", failure);
                throw failure;
            }
            byte[] result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            input.Free();
            entropy.Free();
            // DPAPI allocates the output and it must be released with LocalFree.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob optionalEntropy, IntPtr reserved, IntPtr promptStruct, int flags, ref DataBlob dataOut);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob optionalEntropy, IntPtr reserved, IntPtr promptStruct, int flags, ref DataBlob dataOut);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// The native DATA_BLOB layout: size first, then pointer.
    /// </summary>
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;

        public static DataBlob From(byte[] bytes)
        {
            // At least one byte is allocated, so an empty input still passes a valid pointer.
            var blob = new DataBlob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
            Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
            return blob;
        }

        public void Free()
        {
            if (Data != IntPtr.Zero) Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
        }
    }
}
