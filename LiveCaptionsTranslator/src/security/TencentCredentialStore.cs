/*
 * Stores Tencent Cloud credentials on disk as JSON encrypted with Windows DPAPI. Save validates
 * the credentials, serializes them, protects the bytes with a fixed entropy string and overwrites
 * the file. Load reverses these steps and returns null when the file is missing or cannot be read,
 * decrypted or parsed. RunDpapi wraps CryptProtectData and CryptUnprotectData, copying the data
 * into unmanaged DataBlob buffers and freeing them afterward.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.security;

public sealed class TencentCredentialStore
{
    private const int CryptProtectUiForbidden = 0x1;
    /// <summary>
    /// This value is passed as extra entropy on both protect and unprotect, so changing it makes
    /// every existing file fail to decrypt, and Load then returns null.
    /// </summary>
    private const string Entropy = "GameVoice CN Prototype/TencentCloud/v1";
    private readonly string path;
    public TencentCredentialStore(string? path = null) => this.path = path ?? EchoAppData.PathFor("credentials.dat");
    public bool Exists => File.Exists(path);
    public void Save(TencentCredentials credentials)
    {
        if (!credentials.IsValid) throw new ArgumentException("SecretId 和 SecretKey 不能为空。", nameof(credentials));
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        byte[] plainText = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(credentials));
        byte[] cipherText = Protect(plainText, Encoding.UTF8.GetBytes(Entropy));
        // Replaces any existing file in full. With no machine-scope flag, DPAPI ties the
        // ciphertext to the current Windows user.
        File.WriteAllBytes(path, cipherText);
    }
    public TencentCredentials? Load()
    {
        if (!File.Exists(path)) return null;
        try
        {
            byte[] plainText = Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(Entropy));
            return JsonSerializer.Deserialize<TencentCredentials>(plainText);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException or System.ComponentModel.Win32Exception)
        {
            // The listed failures become null, so callers treat an unreadable file like a missing
            // one; other exception types still propagate.
            return null;
        }
    }
    private static byte[] Protect(byte[] data, byte[] entropy) => RunDpapi(data, entropy, true);
    private static byte[] Unprotect(byte[] data, byte[] entropy) => RunDpapi(data, entropy, false);
    internal static byte[] RunDpapi(byte[] data, byte[] entropy, bool protect)
    {
        var input = DataBlob.From(data);
        var optionalEntropy = DataBlob.From(entropy);
        var output = new DataBlob();
        try
        {
            // SetLastError on both imports is what lets GetLastWin32Error report the DPAPI failure
            // code below.
            bool ok = protect
                ? CryptProtectData(ref input, null, ref optionalEntropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref optionalEntropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref output);
            // Surfaces as Win32Exception, which derives from ExternalException, not
            // CryptographicException, so Load's filter names it separately.
            if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // DPAPI allocates the output buffer itself, so its bytes are copied into a managed
            // array before the finally block releases that buffer with LocalFree.
            byte[] result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            input.Free();
            optionalEntropy.Free();
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string description, ref DataBlob optionalEntropy, IntPtr reserved, IntPtr promptStruct, int flags, ref DataBlob dataOut);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob optionalEntropy, IntPtr reserved, IntPtr promptStruct, int flags, ref DataBlob dataOut);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer, in that order.
    /// </summary>
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
        public static DataBlob From(byte[] bytes)
        {
            var blob = new DataBlob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
            Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
            return blob;
        }
        public void Free()
        {
            if (Data != IntPtr.Zero) Marshal.FreeHGlobal(Data);
            // Zeroing the pointer makes a second Free on the same variable do nothing.
            Data = IntPtr.Zero;
        }
    }
}
