/*
 * Builds a size-capped zip of recent diagnostic material and posts it to the configured server.
 * UploadAsync runs one upload at a time, calls BuildBundle on a worker thread and deletes the zip
 * afterwards whether or not the upload succeeds. BuildBundle clears old staging files, then
 * CreateBundle writes a sanitized summary, the tails of OCR trace files and of two log folders,
 * and a collection.json record of what was kept, skipped or missing. One byte budget is shared
 * across those sources in a fixed order, so sources collected earlier can leave less for later
 * ones.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Packages the app's own diagnostic files for the operator. No other source is
/// accepted, so neither media data nor server data can enter the bundle.
/// </summary>
internal static class DiagnosticBundleUploader
{
    /// <summary>
    /// Holds at most one upload; a second caller is turned away at once instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim UploadGate = new(1, 1);
    /// <summary>
    /// Shared by every upload; the 90-second timeout bounds the whole POST, including the zip body.
    /// </summary>
    private static readonly HttpClient Client = ClientNetwork.CreateHttpClient(TimeSpan.FromSeconds(90), true);
    /// <summary>
    /// Upper bound on the bundle size, 25165824 bytes; CreateBundle also clamps any requested limit
    /// to this value.
    /// </summary>
    private const int MaxBundleBytes = 24 * 1024 * 1024;

    /// <summary>
    /// ReferenceId is null on every failure, and also on success when the server's JSON has no "id"
    /// property; Message is the text shown to the user.
    /// </summary>
    public sealed record UploadResult(bool Success, string? ReferenceId, string Message);

    public static async Task<UploadResult> UploadAsync(CancellationToken token)
    {
        // A zero timeout makes WaitAsync return false right away when another upload holds the
        // gate.
        if (!await UploadGate.WaitAsync(0, token))
        {
            return new UploadResult(false, null, "诊断包正在上传，请等待当前上传完成。");
        }
        // Stays null until BuildBundle returns, so the finally block only deletes a bundle that
        // was fully written.
        string? bundlePath = null;
        try
        {
            var client = CommercialClient.Instance;
            if (!client.Enabled)
            {
                return new UploadResult(false, null, "当前未连接服务器，无法上传。");
            }
            var config = client.Config;
            // Only absolute http or https base addresses are accepted; the endpoint path is
            // resolved relative to this address.
            if (!Uri.TryCreate(config.BaseUrl, UriKind.Absolute, out var endpoint)
                || endpoint.Scheme is not ("http" or "https"))
            {
                return new UploadResult(false, null, "服务器地址无效，无法上传。");
            }
            // The token can only stop the task from starting; once BuildBundle is running it
            // finishes or throws on its own.
            bundlePath = await Task.Run(BuildBundle, token);
            using var content = new MultipartFormDataContent();
            await using var stream = new FileStream(
                bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var file = new StreamContent(stream);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            // The zip goes in the "bundle" field under a fixed file name, so the temporary GUID
            // name never leaves the machine.
            content.Add(file, "bundle", "echo-diagnostics.zip");
            content.Add(new StringContent(AppVersion.Display), "appVersion");
            content.Add(new StringContent(config.Environment ?? ""), "environment");
            content.Add(new StringContent(config.UpdateChannel ?? ""), "updateChannel");
            content.Add(new StringContent(OperatingSystemText()), "operatingSystem");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(endpoint, "api/v1/diagnostics/bundle")) { Content = content };
            // The bearer header is sent only when a non-empty device token exists; otherwise the
            // request is unauthenticated.
            if (client.DeviceToken is { Length: > 0 })
            {
                request.Headers.TryAddWithoutValidation("Authorization",
                    "Bearer " + client.DeviceToken);
            }
            using var response = await Client.SendAsync(request, token);
            if (!response.IsSuccessStatusCode)
            {
                return new UploadResult(false, null,
                    $"上传失败（服务器返回 {(int)response.StatusCode}）。");
            }
            await using var payload = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(payload, cancellationToken: token);
            // The server's "id" is optional and becomes the reference shown to the user when
            // present.
            string? reference = document.RootElement.TryGetProperty("id", out var id)
                ? id.GetString() : null;
            DiagnosticLog.Info("diagnostics",
                $"诊断包已上传；编号={reference ?? "未知"}；大小={new FileInfo(bundlePath).Length}");
            return new UploadResult(true, reference,
                reference is null ? "上传成功，客服已收到。"
                    : $"上传成功，编号 {reference}。");
        }
        catch (OperationCanceledException)
        {
            return new UploadResult(false, null, "上传已取消。");
        }
        catch (Exception failure)
        {
            // Only a sanitized exception message reaches the user; the full exception goes to the
            // diagnostic log.
            DiagnosticLog.Error("diagnostics", "诊断包上传失败。", failure);
            return new UploadResult(false, null,
                "上传失败：" + DiagnosticLog.Sanitize(failure.Message));
        }
        finally
        {
            if (bundlePath is not null)
            {
                // Deletion failures are ignored so that releasing the gate below always runs;
                // PruneBundleStaging clears leftovers on a later run.
                try { File.Delete(bundlePath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            UploadGate.Release();
        }
    }

    /// <summary>
    /// Used both for the uploaded "operatingSystem" field and in the summary text.
    /// </summary>
    private static string OperatingSystemText()
        => $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} " +
           $"({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";

    private static string BuildBundle()
    {
        // Bundles are staged under the app's data folder, not the system temp folder.
        var staging = EchoAppData.PathFor("diagnostics", "bundles");
        Directory.CreateDirectory(staging);
        // Pruning runs before the new bundle is created, so leftovers over a day old from earlier
        // runs are removed.
        PruneBundleStaging(staging, DateTime.UtcNow);
        // The "N" GUID format gives 32 hex digits with no dashes, the exact shape
        // PruneBundleStaging parses before it deletes anything.
        var path = Path.Combine(staging, $"echo-diagnostics-{Guid.NewGuid():N}.zip");
        try
        {
            CreateBundle(path, DiagnosticLog.DirectoryPath,
                VoiceMeeterBootstrapTrace.ResolveDirectory(null),
                EchoAppData.PathFor("diagnostics", "chat-ocr"),
                BuildSummary());
            return path;
        }
        catch
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            throw;
        }
    }

    /// <summary>
    /// Takes the current time as an argument, so the one-day cutoff is relative to the caller's
    /// clock.
    /// </summary>
    internal static void PruneBundleStaging(string directory, DateTime utcNow)
    {
        // A missing folder or one that is a reparse point is left untouched.
        if (!Directory.Exists(directory) ||
            (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        {
            return;
        }
        foreach (var file in new DirectoryInfo(directory)
            .EnumerateFiles("echo-diagnostics-*.zip"))
        {
            // Strips the fixed prefix and suffix, leaving the part that must parse as an "N" GUID.
            var identifier = file.Name[
                "echo-diagnostics-".Length..^".zip".Length];
            // A file is deleted only if its name is a GUID written this way, it is not a reparse
            // point and its last write was at least a day before utcNow.
            if (!Guid.TryParseExact(identifier, "N", out _) ||
                (file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                file.LastWriteTimeUtc >= utcNow.AddDays(-1))
            {
                continue;
            }
            try
            {
                file.Delete();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// One row of collection.json per file examined; Truncated means the entry holds less than the
    /// whole file, and Error holds only an exception type name.
    /// </summary>
    private sealed record CollectedFile(
        string Entry,
        long SourceBytes,
        int ReadBytes,
        int IncludedBytes,
        int IncludedLines,
        int SkippedLines,
        bool Truncated,
        string? Error = null);

    internal static void CreateBundle(
        string path,
        string logDirectory,
        string bootstrapDirectory,
        string ocrDirectory,
        string summary,
        int maximumBytes = MaxBundleBytes)
    {
        // Requests below 256 KiB are raised to 256 KiB and requests above the cap are lowered to
        // it.
        maximumBytes = Math.Clamp(
            maximumBytes, 256 * 1024, MaxBundleBytes);
        // 64 KiB is held back from the content budget; with the default cap, 25100288 bytes remain
        // for the summary and collected lines.
        int remainingBudget = maximumBytes - 64 * 1024;
        var collected = new List<CollectedFile>();
        var missing = new List<string>();
        // Copies complete trailing lines of matching files in one folder into the archive and
        // charges them to both the shared budget and this call's own allowance.
        void Collect(
            ZipArchive archive,
            string directory,
            string pattern,
            string prefix,
            bool jsonLines,
            int allowance)
        {
            // Missing folders, reparse-point folders and capacity stops are recorded as
            // "prefix:reason" strings in the missing list instead of failing the bundle.
            if (!Directory.Exists(directory))
            {
                missing.Add(prefix + ":not_found");
                return;
            }
            if ((File.GetAttributes(directory) &
                 FileAttributes.ReparsePoint) != 0)
            {
                missing.Add(prefix + ":reparse_directory_skipped");
                return;
            }
            // Reparse-point files are skipped, and in JSON-lines mode only names accepted by
            // ChatOcrTraceLog.IsOwnedFileName are kept; newest files come first, with ties ordered
            // by name.
            var files = new DirectoryInfo(directory)
                .EnumerateFiles(pattern, SearchOption.TopDirectoryOnly)
                .Where(file => (file.Attributes &
                                FileAttributes.ReparsePoint) == 0 &&
                               (!jsonLines ||
                                ChatOcrTraceLog.IsOwnedFileName(file.Name)))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenBy(file => file.Name, StringComparer.Ordinal)
                .ToArray();
            if (files.Length == 0)
            {
                missing.Add(prefix + ":no_owned_files");
            }
            foreach (var file in files)
            {
                // Files last written more than three days ago are passed over and not counted.
                if (file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-3))
                {
                    continue;
                }
                // Stops this folder once 48 files have been recorded across all folders or less
                // than 512 bytes remain in either budget.
                if (collected.Count >= 48 || allowance < 512 ||
                    remainingBudget < 512)
                {
                    missing.Add(prefix + ":capacity_limit");
                    return;
                }
                string entry = prefix + file.Name;
                try
                {
                    // Reads at most 2 MiB from the end of the file and never more than either
                    // budget allows.
                    int tail = Math.Min(
                        2 * 1024 * 1024,
                        Math.Min(remainingBudget, allowance));
                    using var stream = new FileStream(
                        file.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    long length = stream.Length;
                    // For example a 5 MiB file with a 2 MiB tail starts reading at 3 MiB; a 1 KiB
                    // file is read from offset 0.
                    long start = Math.Max(0, length - tail);
                    stream.Position = start;
                    var buffer = new byte[(int)Math.Min(length, tail)];
                    // The file can shrink while it is open, so a short read is accepted and
                    // bytesRead is used from here on.
                    int bytesRead = stream.ReadAtLeast(
                        buffer, buffer.Length, throwOnEndOfStream: false);
                    int offset = 0;
                    // Reading from mid-file probably begins inside a line, so everything up to and
                    // including the first newline is dropped.
                    if (start > 0)
                    {
                        int separator = Array.IndexOf(buffer, (byte)'\n', 0, bytesRead);
                        offset = separator < 0 ? bytesRead : separator + 1;
                    }
                    // A trailing fragment with no newline is left out because the writer may still
                    // be appending it.
                    int lastSeparator = bytesRead == 0
                        ? -1
                        : Array.LastIndexOf(buffer, (byte)'\n', bytesRead - 1, bytesRead);
                    // With the bytes "abc\ndef" read from mid-file, offset is 4 and the last
                    // newline is at 3, so no lines are kept.
                    string[] lines = lastSeparator < offset
                        ? Array.Empty<string>()
                        : Encoding.UTF8
                            .GetString(buffer, offset, lastSeparator - offset)
                            .Split('\n');
                    var retained = new List<byte[]>();
                    int retainedBytes = 0;
                    int skipped = 0;
                    // Walks from the newest line backwards, so when space runs out it is the
                    // oldest lines that are dropped.
                    for (int index = lines.Length - 1; index >= 0; index--)
                    {
                        string line = lines[index];
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }
                        // Single lines over 64 KiB are counted as skipped and not copied.
                        if (Encoding.UTF8.GetByteCount(line) > 64 * 1024)
                        {
                            skipped++;
                            continue;
                        }
                        string safe;
                        if (jsonLines)
                        {
                            JsonNode? parsed;
                            try
                            {
                                // Lines that are not valid JSON or not a JSON object are skipped
                                // rather than copied raw.
                                parsed = JsonNode.Parse(line);
                            }
                            catch (JsonException)
                            {
                                skipped++;
                                continue;
                            }
                            if (parsed is not JsonObject)
                            {
                                skipped++;
                                continue;
                            }
                            // RedactJson changes the parsed tree in place, then it is written back
                            // as one compact line.
                            safe = RedactJson(parsed).ToJsonString();
                        }
                        else
                        {
                            // Removes the carriage return left over from CRLF line endings before
                            // sanitizing.
                            safe = DiagnosticLog.Sanitize(line.TrimEnd('\r'));
                        }
                        byte[] encoded = Encoding.UTF8.GetBytes(safe + "\n");
                        // A line that does not fit is skipped, not a stop point, so shorter older
                        // lines can still fill the space left.
                        if (retainedBytes + encoded.Length > tail)
                        {
                            skipped++;
                            continue;
                        }
                        retained.Add(encoded);
                        retainedBytes += encoded.Length;
                    }

                    if (retained.Count > 0)
                    {
                        var archiveEntry = archive.CreateEntry(
                            entry, CompressionLevel.Optimal);
                        using var writer = archiveEntry.Open();
                        // Retained lines were gathered newest first, so writing them in reverse
                        // restores the file's original order.
                        for (int index = retained.Count - 1; index >= 0; index--)
                        {
                            writer.Write(retained[index]);
                        }
                        // Budgets count uncompressed bytes; the compressed archive size is only
                        // checked after the zip is closed.
                        remainingBudget -= retainedBytes;
                        allowance -= retainedBytes;
                    }
                    collected.Add(new CollectedFile(
                        entry, length, bytesRead, retainedBytes, retained.Count,
                        skipped,
                        start > 0 || skipped > 0 ||
                        lastSeparator < bytesRead - 1));
                }
                catch (Exception exception) when
                    (exception is IOException or UnauthorizedAccessException)
                {
                    // Open or read failures are recorded with the exception type name only, and
                    // the folder scan moves on to the next file.
                    collected.Add(new CollectedFile(
                        entry, file.Length, 0, 0, 0, 0, false,
                        exception.GetType().Name));
                }
            }
        }

        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            var summaryBytes = Encoding.UTF8.GetBytes(
                DiagnosticLog.Sanitize(summary));
            // An oversized summary is replaced by a fixed notice and is not cut short.
            if (summaryBytes.Length > 32 * 1024)
            {
                summaryBytes = Encoding.UTF8.GetBytes(
                    "Summary exceeded size limit.\n");
            }
            AddBytes(archive, "summary.txt", summaryBytes);
            remainingBudget -= summaryBytes.Length;
            // OCR traces get at most half of what is left, capped at 8 MiB.
            Collect(archive, ocrDirectory, "*.jsonl", "ocr/", true,
                Math.Min(8 * 1024 * 1024, remainingBudget / 2));
            // Logs keep back a quarter of the remainder, at most 2 MiB, for the bootstrap logs;
            // with about 25 MB left the log allowance is that amount minus 2 MiB.
            Collect(archive, logDirectory, "*.log", "logs/diagnostic-", false,
                remainingBudget - Math.Min(2 * 1024 * 1024, remainingBudget / 4));
            // Bootstrap logs may use whatever budget the earlier sources left.
            Collect(archive, bootstrapDirectory, "*.log",
                "logs/voicemeeter-bootstrap-", false, remainingBudget);
            // Written last so that it lists every file and every missing reason from the three
            // collection passes.
            AddBytes(archive, "collection.json", JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    schema = 1,
                    generatedAt = DateTimeOffset.UtcNow,
                    maximumFileAgeDays = 3,
                    maximumBundleBytes = maximumBytes,
                    maximumTailFileBytes = 2 * 1024 * 1024,
                    strategy = "recent files and complete tail lines first",
                    includes = "OCR text/layout/decisions, runtime logs and device summary; no media or database",
                    missing,
                    files = collected
                }));
        }
        // The compressed size is only known once the archive is disposed; an oversized zip throws
        // here, and BuildBundle deletes it.
        if (new FileInfo(path).Length > maximumBytes)
        {
            throw new IOException("诊断包超过上传容量限制。");
        }
    }

    /// <summary>
    /// Changes objects and arrays in place and returns the same node; only string values come back
    /// as new nodes.
    /// </summary>
    private static JsonNode RedactJson(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied to an array first because values are replaced while the loop runs.
            foreach (var key in obj.Select(pair => pair.Key).ToArray())
            {
                // Underscores and dashes are removed and case is folded, so "Api_Key" and
                // "access-token" match; a key such as "userToken" does not, since only these exact
                // names are masked.
                string normalized = key.Replace("_", "").Replace("-", "").ToLowerInvariant();
                if (normalized is "apikey" or "secret" or "cookie"
                    or "accesstoken" or "refreshtoken" or "token"
                    or "authorization" or "password" or "secretid" or "secretkey")
                {
                    obj[key] = "***";
                }
                else
                {
                    var child = obj[key];
                    var sanitized = RedactJson(child!);
                    // Only new string nodes are assigned back; objects and arrays were already
                    // changed in place, and reassigning a node that still has a parent would fail.
                    if (!ReferenceEquals(child, sanitized))
                    {
                        obj[key] = sanitized;
                    }
                }
            }
        }
        else if (node is JsonArray array)
        {
            for (int index = 0; index < array.Count; index++)
            {
                var child = array[index];
                var sanitized = RedactJson(child!);
                if (!ReferenceEquals(child, sanitized))
                {
                    array[index] = sanitized;
                }
            }
        }
        else if (node is JsonValue value && value.TryGetValue<string>(out string? text))
        {
            return JsonValue.Create(DiagnosticLog.Sanitize(text))!;
        }
        return node;
    }

    private static void AddBytes(ZipArchive archive, string entryName, byte[] bytes)
    {
        // Writes one whole in-memory entry; used for the summary and for collection.json.
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    private static string BuildSummary()
    {
        var builder = new StringBuilder();
        // Every data line passes through DiagnosticLog.Sanitize; the bracketed section headers are
        // appended as they are.
        void Line(string text) => builder.AppendLine(DiagnosticLog.Sanitize(text));
        Line($"生成时间：{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        Line("客户端版本：" + AppVersion.Display);
        var config = CommercialClient.Instance.Config;
        Line("服务器：" + config.BaseUrl);
        Line($"环境：{config.Environment ?? "—"} / 通道：{config.UpdateChannel ?? "—"}");
        Line("操作系统：" + OperatingSystemText());
        Line("运行时：" + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        Line("进程位数：" + (Environment.Is64BitProcess ? "64" : "32"));
        Line("机器名：" + Environment.MachineName);

        builder.AppendLine();
        builder.AppendLine("[VoiceMeeter]");
        // Each VoiceMeeter probe is wrapped in Safe, so one failing query becomes a text line
        // instead of stopping the summary.
        Line("Banana 可执行文件：" + Safe(() =>
            VoiceMeeterSetupService.FindBananaExecutable() ?? "未找到"));
        Line("Banana 进程运行中：" + Safe(() => VoiceMeeterSetupService.IsBananaRunning().ToString()));
        Line("已安装版本：" + Safe(() => VoiceMeeterSetupService.GetInstalledBananaVersion()));
        Line("卸载注册项存在：" + Safe(() =>
            VoiceMeeterSetupService.HasBananaInstallationRegistration().ToString()));

        builder.AppendLine();
        builder.AppendLine("[播放设备]");
        WriteDevices(builder, SafeDevices(() => LoopbackAudioCaptureSource.GetActiveDevices()));
        builder.AppendLine();
        builder.AppendLine("[录制设备]");
        WriteDevices(builder, SafeDevices(() => LoopbackAudioCaptureSource.GetActiveCaptureDevices()));
        builder.AppendLine();
        builder.AppendLine("[VoiceMeeter 端点]");
        // Lists every active endpoint whose name IsMainVoiceMeeterInput accepts, then writes a
        // fallback line when none match.
        var allDevices = SafeDevices(() => LoopbackAudioCaptureSource.GetAllActiveDevices());
        foreach (var device in allDevices.Where(device =>
                     VoiceMeeterSetupService.IsMainVoiceMeeterInput(device.Name)))
        {
            Line($"命中：{device.Name}（{device.Direction}）");
        }
        if (!allDevices.Any(device =>
                VoiceMeeterSetupService.IsMainVoiceMeeterInput(device.Name)))
        {
            Line("未检测到 VoiceMeeter Input 端点。");
        }

        builder.AppendLine();
        builder.AppendLine("[设置]");
        // Settings may be null; the interpolated values then print as empty text.
        var setting = Translator.Setting;
        Line("麦克风设备 ID：" + (string.IsNullOrWhiteSpace(setting?.MicrophoneDeviceId)
            ? "未设置" : setting!.MicrophoneDeviceId));
        Line($"识别启用：{setting?.RecognitionEnabled}；OCR启用：{setting?.ChatOcrEnabled}；模式：{setting?.ChatOcrMode}");
        var region = setting?.ChatOcrRegion;
        if (region is not null)
        {
            Line($"OCR选区：窗口={region.WindowWidth}x{region.WindowHeight}；区域={region.X},{region.Y},{region.Width},{region.Height}");
        }
        Line($"TTS启用：{setting?.TtsEnabled}；自动试听：{setting?.TtsAutoPreview}；自动发送：{setting?.TtsAutoSendToTeammates}；发送窗口毫秒：{setting?.SelfCurrentHoldMs}");
        Line("计时状态：" + CommercialClient.Instance.MeteringDiagnostics);
        return builder.ToString();
    }

    private static void WriteDevices(
        StringBuilder builder,
        IReadOnlyList<AudioOutputDevice> devices)
    {
        // An empty list, including one returned by SafeDevices after a failure, prints a single
        // placeholder line.
        if (devices.Count == 0)
        {
            builder.AppendLine("（无）");
            return;
        }
        foreach (var device in devices)
        {
            builder.AppendLine(DiagnosticLog.Sanitize(
                $"- {device.Name} | 类型={device.DeviceType} | 方向={device.Direction}"));
        }
    }

    /// <summary>
    /// A failed device query is logged as a warning and turned into an empty list, so the summary
    /// is still produced.
    /// </summary>
    private static IReadOnlyList<AudioOutputDevice> SafeDevices(
        Func<IReadOnlyList<AudioOutputDevice>> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning("diagnostics", "读取音频设备失败：" +
                DiagnosticLog.Sanitize(exception.Message));
            return Array.Empty<AudioOutputDevice>();
        }
    }

    /// <summary>
    /// Returns the read value, or a failure line with the sanitized exception message in place of
    /// the value.
    /// </summary>
    private static string Safe(Func<string> read)
    {
        try { return read(); }
        catch (Exception exception) { return "读取失败：" + DiagnosticLog.Sanitize(exception.Message); }
    }
}
