/*
 * Downloads, verifies and installs an x64 OCR runtime plus a per-language recognizer model, all
 * described by a manifest embedded in the assembly. PrepareAsync runs one install at a time
 * through a static semaphore. It first hash-checks what is already installed, then downloads each
 * asset whose cached copy in a sibling "downloads" folder is missing or fails its SHA-256 check. A
 * fresh runtime is assembled in a staging directory and swapped into Root by directory moves,
 * keeping the old tree until the swap succeeds. When the runtime is already marked ready, the
 * file-kind assets and the recognizer are copied over Root in place. InstallAssetAsync unpacks
 * file, zip and gzipped tar assets, routing every target path through SafeDestination.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.ocr
{
    /// <summary>
    /// Download tuning values: MinimumBytesPerSecond defaults to 128 * 1024 = 131072 and
    /// MinimumRemainingBeforeSwitch to 1 &lt;&lt; 20 = 1048576 bytes, and the TimeSpan members
    /// default to null.
    /// </summary>
    sealed record OcrDownloadOptions(
        int MaximumRetries = 2,
        TimeSpan? RetryDelay = null,
        TimeSpan? StallTimeout = null,
        TimeSpan? SlowSourceTimeout = null,
        TimeSpan? SpeedWindow = null,
        long MinimumBytesPerSecond = 128 * 1024,
        long MinimumRemainingBeforeSwitch = 1 << 20);

    public sealed class GpuOcrComponent(
        string? root = null,
        Func<HttpClient>? httpFactory = null)
    {
        /// <summary>
        /// Static, so every instance shares it, even instances with different roots; at most one
        /// prepare runs at a time in the process.
        /// </summary>
        private static readonly SemaphoreSlim InstallGate = new(1, 1);
        public static OcrComponentManifest Manifest => Pinned.Value;

        /// <summary>
        /// Lazy, so the embedded JSON is parsed once on first access; a missing resource or null
        /// JSON throws there, not at startup.
        /// </summary>
        private static readonly Lazy<OcrComponentManifest> Pinned = new(() =>
        {
            using Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Echo.GpuOcrAssets")!;
            return JsonSerializer.Deserialize<OcrComponentManifest>(stream)!;
        });
        /// <summary>
        /// The default client has no overall timeout, so a long download is not cut off at the
        /// HttpClient level.
        /// </summary>
        private readonly Func<HttpClient> createHttp = httpFactory ?? (() => ClientNetwork.CreateHttpClient(Timeout.InfiniteTimeSpan, true));
        /// <summary>
        /// The default root includes the manifest version, so a new manifest installs into a
        /// separate directory.
        /// </summary>
        public string Root { get; } = root ?? EchoAppData.PathFor("ocr-components", Manifest.Version);
        public string PythonPath => Path.Combine(Root, "python.exe");

        public static string? ModelGroup(string language)
        {
            // Example: " zh_Hant " trims to "zh_Hant", becomes "zh-Hant", and maps through "zh" to
            // "common"; an unmapped subtag yields null, which callers treat as unsupported.
            var primary = language.Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
            return primary switch
            {
                "ko" => "korean",
                "ru" or "uk" or "be" => "eslav",
                "el" => "el",
                "th" => "th",
                "ur" or "ar" or "fa" => "arabic",
                "bg" or "sr" => "cyrillic",
                "hi" or "mr" or "ne" => "devanagari",
                "ta" => "ta",
                "te" => "te",
                "zh" or "ja" or "en" or "fr" or "de" or "es" or "it" or "pt" or
                "nl" or "tr" or "vi" or "id" or "ms" or "tl" or "pl" or "cs" or
                "ro" or "hu" or "sv" or "da" or "no" or "nb" or "fi" or "sk" or
                "yue" => "common",
                _ => null
            };
        }

        /// <summary>
        /// A cheap check of existence and byte size only; hashes are not computed here, and
        /// PrepareAsync hashes the files separately before trusting them.
        /// </summary>
        public bool IsReady(string language)
        {
            string? group = ModelGroup(language);
            return group is not null && File.Exists(Path.Combine(Root, "runtime-ready")) && File.Exists(PythonPath) &&
                ModelAssets(group).All(a => File.Exists(Path.Combine(Root, a.Destination)) && new FileInfo(Path.Combine(Root, a.Destination)).Length == a.Bytes);
        }

        /// <summary>
        /// Only file-kind runtime assets are included, because zip and tar runtime assets are
        /// unpacked once when the runtime is built. Recognizers[group] throws if the manifest lacks
        /// that group.
        /// </summary>
        public static IReadOnlyList<OcrComponentAsset> ModelAssets(string group) =>
            Manifest.RuntimeAssets.Where(a => a.Kind == "file").Append(Manifest.Recognizers[group]).ToArray();

        public long MissingDownloadBytes(string language)
        {
            string group = ModelGroup(language) ?? throw new NotSupportedException("增强识别暂不支持这个语言，请使用轻量识别。");
            // With the ready marker present, only file assets and the recognizer count; otherwise
            // the whole runtime must come down.
            var assets = File.Exists(Path.Combine(Root, "runtime-ready"))
                ? ModelAssets(group)
                : Manifest.RuntimeAssets.Append(Manifest.Recognizers[group]);
            // Partial downloads count only their remainder: a 10 MB asset with 4 MB saved adds 6
            // MB. A cached file of the right size adds nothing, without any hash check.
            return assets.Where(a => !Cached(a)).Sum(a => a.Bytes - OcrAssetDownloader.SavedBytes(CachePath(a), a));
        }

        /// <summary>
        /// The cache is keyed by content hash and sits beside Root, so versioned roots under the
        /// same parent share it.
        /// </summary>
        private string CachePath(OcrComponentAsset a) => Path.Combine(Path.GetDirectoryName(Root)!, "downloads", a.Sha256 + ".asset");
        private bool Cached(OcrComponentAsset a) => File.Exists(CachePath(a)) && new FileInfo(CachePath(a)).Length == a.Bytes;

        public async Task PrepareAsync(string language, IProgress<GpuOcrProgress>? progress, CancellationToken token, bool forceRepair = false)
        {
            if (RuntimeInformation.OSArchitecture != Architecture.X64) throw new NotSupportedException("当前系统暂不支持增强识别，请使用轻量识别。");
            string group = ModelGroup(language) ?? throw new NotSupportedException("增强识别暂不支持这个语言，请使用轻量识别。");
            // Acquired outside the try, so a cancelled wait throws before the finally could
            // release a slot it never took.
            await InstallGate.WaitAsync(token);
            string? staging = null;
            try
            {
                if (!forceRepair && IsReady(language))
                {
                    bool ok = true;
                    // &= keeps hashing the remaining files after a failure; any mismatch falls
                    // through to a reinstall.
                    foreach (var a in ModelAssets(group)) ok &= await ValidAsync(Path.Combine(Root, a.Destination), a, token);
                    if (ok) return;
                }
                // forceRepair ignores the marker, so the whole runtime is rebuilt in a new staging
                // directory.
                bool runtimeReady = !forceRepair && File.Exists(Path.Combine(Root, "runtime-ready")) && File.Exists(PythonPath);
                var assets = (runtimeReady ? ModelAssets(group) : Manifest.RuntimeAssets.Append(Manifest.Recognizers[group])).ToArray();
                var downloads = new HashSet<string>();
                // Download decisions are keyed by asset Id, so two assets sharing an Id share one
                // decision.
                foreach (var a in assets) if (!Cached(a) || !await ValidAsync(CachePath(a), a, token)) downloads.Add(a.Id);
                // The total counts only assets that need downloading, so progress ignores cached
                // files.
                long total = assets.Where(a => downloads.Contains(a.Id)).Sum(a => a.Bytes), done = 0;
                using var http = createHttp();
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Echo-OCR/0.9.51.2");
                foreach (var a in assets)
                {
                    token.ThrowIfCancellationRequested();
                    string cache = CachePath(a);
                    if (downloads.Contains(a.Id))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                        // The downloader reports per-asset bytes, and done shifts them: if 30 MB
                        // are already finished and the current asset reports 5 MB, the report
                        // shows 35 MB of the total.
                        var downloadProgress = new InlineProgress<GpuOcrProgress>(update => progress?.Report(update with { Downloaded = done + update.Downloaded, Total = total }));
                        await new OcrAssetDownloader(http, null).DownloadAsync(a, cache, downloadProgress, token);
                        done += a.Bytes;
                    }
                }
                progress?.Report(new("正在安装", done, total, true, 0));
                if (!runtimeReady)
                {
                    // A random suffix keeps concurrent or leftover staging directories from
                    // colliding.
                    staging = Root + ".install-" + Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(staging);
                    foreach (var a in assets) await InstallAssetAsync(CachePath(a), staging, a, token);
                    // Standard embeddable-Python path file: it puts the stdlib zip, the install
                    // folder and site-packages on the path and enables site.
                    await File.WriteAllTextAsync(Path.Combine(staging, "python312._pth"), "python312.zip\n.\nLib/site-packages\nimport site\n", token);
                    // The marker is written after every asset is unpacked, so its presence implies
                    // a complete runtime.
                    await File.WriteAllTextAsync(Path.Combine(staging, "runtime-ready"), Manifest.Version, token);
                    string? previous = null;
                    if (Directory.Exists(Root))
                    {
                        string marker = Path.Combine(Root, "runtime-ready");
                        // An existing root without a matching marker is treated as a half-finished
                        // install and is not replaced automatically.
                        if (!File.Exists(marker) || await File.ReadAllTextAsync(marker, token) != Manifest.Version)
                            throw new IOException("组件目录存在未完成的安装，请重新检测。");
                        previous = Root + ".previous-" + Guid.NewGuid().ToString("N");
                        Directory.Move(Root, previous);
                    }
                    // Clearing staging stops the finally block from deleting the directory that is
                    // now Root.
                    try { Directory.Move(staging, Root); staging = null; }
                    catch { if (previous is not null && !Directory.Exists(Root)) Directory.Move(previous, Root); throw; }
                    if (previous is not null) Directory.Delete(previous, recursive: true);
                }
                else
                {
                    // The runtime stays in place; file assets and the recognizer overwrite their
                    // targets under Root.
                    foreach (var a in assets) await InstallAssetAsync(CachePath(a), Root, a, token);
                }
            }
            finally
            {
                // Removes a staging directory left by a failure or cancellation before the gate is
                // released.
                if (staging is not null && Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
                InstallGate.Release();
            }
        }

        public static async Task<bool> ValidAsync(string path, OcrComponentAsset asset, CancellationToken token)
        {
            // Checking size first avoids hashing a file that cannot match.
            if (!File.Exists(path) || new FileInfo(path).Length != asset.Bytes) return false;
            await using var stream = File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(stream, token);
            return Convert.ToHexString(hash).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        public static string SafeDestination(string root, string relative)
        {
            // The root is given a trailing separator so "...\ocr" does not prefix-match
            // "...\ocr-x"; a relative path like "..\x" resolves outside and throws.
            string full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, relative));
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("组件路径无效。");
            return full;
        }

        public static async Task InstallAssetAsync(string source, string root, OcrComponentAsset asset, CancellationToken token)
        {
            if (!await ValidAsync(source, asset, token)) throw new InvalidDataException("组件校验失败。");
            if (asset.Kind == "file")
            {
                string target = SafeDestination(root, asset.Destination);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Copying to a temp name and then moving over the target means the target is only
                // replaced once the copy is complete; the finally removes the temp file on
                // failure.
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.Copy(source, temp); token.ThrowIfCancellationRequested(); File.Move(temp, target, true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            else if (asset.Kind == "zip")
            {
                using var zip = ZipFile.OpenRead(source); foreach (var e in zip.Entries)
                {
                    // Names ending in '/' are directory entries.
                    token.ThrowIfCancellationRequested(); if (e.FullName.EndsWith('/')) continue;
                    // The top 16 bits of ExternalAttributes hold the Unix mode, and file type
                    // 0xA000 marks a symbolic link.
                    if ((e.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("组件包含不支持的链接。");
                    string target = SafeDestination(root, Path.Combine(asset.Destination, e.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await using var input = e.Open(); await using var output = File.Create(target); await input.CopyToAsync(output, token);
                }
            }
            else if (asset.Kind == "tar")
            {
                await using var raw = File.OpenRead(source); await using var gz = new GZipStream(raw, CompressionMode.Decompress);
                await using var tar = new System.Formats.Tar.TarReader(gz); System.Formats.Tar.TarEntry? e;
                // With copyData false, an entry's DataStream reads from the archive directly, so
                // it must be copied before advancing to the next entry.
                while ((e = await tar.GetNextEntryAsync(false, token)) is not null)
                {
                    // Entries under StripPrefix are runtime files with the prefix removed: with
                    // prefix "pkg/", "pkg/lib/a.dll" lands at Destination/lib/a.dll.
                    bool runtime = asset.StripPrefix is not null && e.Name.StartsWith(asset.StripPrefix, StringComparison.Ordinal);
                    string file = Path.GetFileName(e.Name);
                    // License files anywhere in the archive go to licenses/<Id>/<name>; same-named
                    // ones from different folders overwrite each other.
                    bool license = file.Equals("LICENSE", StringComparison.OrdinalIgnoreCase) || file.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase) || file.Equals("NOTICE", StringComparison.OrdinalIgnoreCase) || file.Equals("COPYING", StringComparison.OrdinalIgnoreCase);
                    if (!runtime && !license) continue;
                    if (e.EntryType == System.Formats.Tar.TarEntryType.Directory) continue;
                    // Only regular files pass; links and other special entries abort the install.
                    if (e.EntryType is not System.Formats.Tar.TarEntryType.RegularFile and not System.Formats.Tar.TarEntryType.V7RegularFile) throw new InvalidDataException("组件包含不支持的链接。");
                    string target = SafeDestination(root, runtime ? Path.Combine(asset.Destination, e.Name[asset.StripPrefix!.Length..]) : Path.Combine("licenses", asset.Id, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await using var output = File.Create(target); if (e.DataStream is not null) await e.DataStream.CopyToAsync(output, token);
                }
            }
            else throw new InvalidDataException("组件类型无效。");
        }

        /// <summary>
        /// Calls the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;,
        /// which posts to a captured synchronization context.
        /// </summary>
        private sealed class InlineProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
    }
}
