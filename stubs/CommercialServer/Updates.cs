// Stand-in for the update service of the program's own server. With nothing in its folder it has
// no update (204). With a package there it offers it: updates/package.zip is the update, and
// updates/version.txt holds the version, then optionally the minimum version and the word "force";
// updates/notes.txt, if present, is the release notes. The manifest is signed with the stand-in's
// private key, update-signing-key.pem, whose public half the shipped gamevoice-server.json carries.
using System.Security.Cryptography;
using System.Text;

namespace CommercialServer;

internal sealed class Updates(string folder, string privateKeyPem)
{
    public const string PackagePath = "api/v1/updates/package";

    public string Package => Path.Combine(folder, "package.zip");

    /// <summary>Null when the folder holds no package and version.</summary>
    public object? Manifest()
    {
        string versionFile = Path.Combine(folder, "version.txt");
        if (!File.Exists(Package) || !File.Exists(versionFile)) return null;
        string[] lines = File.ReadAllLines(versionFile).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (lines.Length == 0) return null;
        string version = lines[0];
        string minimumVersion = lines.Length > 1 && !lines[1].Equals("force", StringComparison.OrdinalIgnoreCase) ? lines[1] : "0.0.0";
        bool force = lines.Any(line => line.Equals("force", StringComparison.OrdinalIgnoreCase));
        string notesFile = Path.Combine(folder, "notes.txt");
        string notes = File.Exists(notesFile) ? File.ReadAllText(notesFile) : "";
        string sha256;
        using (FileStream stream = File.OpenRead(Package))
            sha256 = Convert.ToHexString(SHA256.HashData(stream));
        // The client verifies RSA PKCS#1 SHA-256 over "version\nminimum\nSHA256 upper\nforce lower".
        string message = $"{version}\n{minimumVersion}\n{sha256}\n{force.ToString().ToLowerInvariant()}";
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        string signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return new
        {
            version, minimumVersion, notes, downloadUrl = PackagePath, sha256, signature, forceUpdate = force,
            publishedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(Package)), components = (object?)null
        };
    }
}
