/*
 * Encrypts local data files. Protect puts a fixed magic header in front of bytes encrypted by
 * ProtectedCredentialStore, under a purpose prefixed with "local-data/". Unprotect rejects input
 * without that header and decrypts the rest with the same prefixed purpose. WriteAsync protects
 * the bytes, writes them to a temporary file and moves that file over the target.
 */
using LiveCaptionsTranslator.translation;
using System.IO;

namespace LiveCaptionsTranslator.security;

public static class LocalDataProtection
{
    private static readonly byte[] Magic = "ECHO-PRIVATE-1\n"u8.ToArray();

    public static bool IsProtected(ReadOnlySpan<byte> bytes) => bytes.StartsWith(Magic);

    public static byte[] Protect(byte[] clear, string purpose)
    {
        byte[] encrypted = ProtectedCredentialStore.ProtectBytes(clear, "local-data/" + purpose);
        var output = new byte[Magic.Length + encrypted.Length];
        int offset = 0;
        Magic.AsSpan().CopyTo(output.AsSpan(offset, Magic.Length));
        offset += Magic.Length;
        encrypted.AsSpan().CopyTo(output.AsSpan(offset, encrypted.Length));
        offset += encrypted.Length;
        return output;
    }

    /// <summary>
    /// The purpose must be the one given to Protect; for example, purpose "history" is used as
    /// "local-data/history" in both directions.
    /// </summary>
    public static byte[] Unprotect(byte[] encrypted, string purpose)
    {
        if (!IsProtected(encrypted))
        {
            throw new System.Security.Cryptography.CryptographicException("Unprotected local data rejected.");
        }

        return ProtectedCredentialStore.UnprotectBytes(encrypted[Magic.Length..], "local-data/" + purpose);
    }

    public static async Task WriteAsync(string path, byte[] clear, string purpose, CancellationToken cancellationToken = default)
    {
        byte[] encrypted = Protect(clear, purpose);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The unique sibling name keeps concurrent writers apart, and the target is replaced only
        // after the whole content has been written.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, encrypted, cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file is still present here only when writing or moving it failed or
            // was cancelled.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
