using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// The files of a release one by one, so an update downloads only those that differ from the
/// installed copy. Signature is RSA PKCS#1 SHA-256 with the update key over the manifest's
/// signed text followed by one "path\nSHA256(upper)\nsize" block per file.
/// </summary>
public sealed record UpdateComponentOffer(UpdateComponentFile[] Files, string Signature);

/// <summary>Path is relative to the install folder, with '/' or '\' as separator.</summary>
public sealed record UpdateComponentFile(string Path, long Size, string Sha256, string DownloadUrl);

/// <summary>
/// Builds an update package from a component offer: files whose installed copy already has the
/// offered hash are skipped, the others are downloaded and verified, and the package always
/// carries GameVoiceCN.exe, which the updater requires.
/// </summary>
internal sealed class ComponentUpdatePreparer(
    HttpClient client,
    string cacheDirectory,
    UpdateDownloadOptions options)
{
    private const string Executable = "GameVoiceCN.exe";

    public async Task<string> PrepareAsync(
        UpdateComponentOffer offer,
        string version,
        string minimumVersion,
        string sha256,
        bool forceUpdate,
        string publicKeyPem,
        string installDirectory,
        IProgress<UpdateDownloadProgress>? progress,
        UpdateDownloadControl? control,
        CancellationToken cancellationToken)
    {
        Verify(offer, version, minimumVersion, sha256, forceUpdate, publicKeyPem);
        if (!offer.Files.Any(file => IsExecutable(file.Path)))
            throw new InvalidDataException("更新组件中缺少主程序。");

        var changed = new List<UpdateComponentFile>();
        foreach (UpdateComponentFile file in offer.Files)
        {
            string installed = Path.Combine(installDirectory, Relative(file.Path));
            if (!File.Exists(installed)
                || !await UpdatePackageDownloader.MatchesAsync(installed, file.Sha256, cancellationToken))
                changed.Add(file);
        }
        long totalBytes = changed.Sum(file => file.Size);
        options.Trace($"components: {changed.Count} of {offer.Files.Length} changed, {totalBytes} bytes");

        // Every file downloads into its own cache folder named by its hash, so an interrupted
        // update resumes file by file; progress is shown over all changed files together.
        var downloaded = new Dictionary<UpdateComponentFile, string>();
        long done = 0;
        foreach (UpdateComponentFile file in changed)
        {
            Uri uri = Uri.TryCreate(file.DownloadUrl, UriKind.Absolute, out Uri? absolute) ? absolute
                : new Uri(client.BaseAddress!, file.DownloadUrl.TrimStart('/'));
            long before = done;
            var fileProgress = progress is null ? null : new Progress<UpdateDownloadProgress>(value =>
                progress.Report(value with { BytesReceived = before + value.BytesReceived, TotalBytes = totalBytes }));
            downloaded[file] = await new UpdatePackageDownloader(client,
                    Path.Combine(cacheDirectory, "components", file.Sha256.ToLowerInvariant()), options)
                .DownloadAsync(uri, file.Sha256, file.Sha256, fileProgress, control, cancellationToken);
            done += file.Size;
        }

        string package = Path.Combine(cacheDirectory, $"components-{version}.zip");
        File.Delete(package);
        using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (UpdateComponentFile file in offer.Files)
            {
                string entry = Relative(file.Path).Replace('\\', '/');
                if (downloaded.TryGetValue(file, out string? source))
                    zip.CreateEntryFromFile(source, entry);
                else if (IsExecutable(file.Path))
                    zip.CreateEntryFromFile(Path.Combine(installDirectory, Relative(file.Path)), entry);
            }
        }
        progress?.Report(new(UpdateDownloadStage.Verifying, totalBytes, totalBytes));
        return package;
    }

    /// <summary>
    /// The offer must be signed with the update key for this very manifest; a missing key or a bad
    /// signature refuses the component path.
    /// </summary>
    private static void Verify(UpdateComponentOffer offer, string version, string minimumVersion,
        string sha256, bool forceUpdate, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem) || offer.Files is not { Length: > 0 })
            throw new CryptographicException("更新组件清单无法验证。");
        var message = new StringBuilder($"{version}\n{minimumVersion}\n{sha256.ToUpperInvariant()}\n" +
            forceUpdate.ToString().ToLowerInvariant());
        foreach (UpdateComponentFile file in offer.Files)
            message.Append($"\n{file.Path}\n{file.Sha256.ToUpperInvariant()}\n{file.Size}");
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(message.ToString()), Convert.FromBase64String(offer.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("更新组件清单签名无效。");
    }

    /// <summary>An absolute path or one that climbs out of the install folder is refused.</summary>
    private static string Relative(string path)
    {
        string relative = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)
            || relative.Split(Path.DirectorySeparatorChar).Any(part => part is ".." or ""))
            throw new InvalidDataException("更新组件路径无效。");
        return relative;
    }

    private static bool IsExecutable(string path) =>
        Path.GetFileName(Relative(path)).Equals(Executable, StringComparison.OrdinalIgnoreCase);
}
