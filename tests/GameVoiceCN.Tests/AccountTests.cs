/*
 * Tests that run the client's update download, component updates, caption feedback, recharge
 * catalogue and diagnostic bundle against a LoopbackServer each test starts, then check the
 * requests that server recorded and the files produced. One static RSA key signs every manifest
 * (Manifest) and component offer (Offer), and Client hands the client its public half, so a
 * manifest verifies only if it was signed here over the same text. Each test instance gets its own
 * random package and scratch folder. The constructor clears the app-data updates cache so that no
 * test resumes another test's partial download. Serve answers the manifest at updates/latest and
 * the package bytes, ranges included, at any other path.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameVoiceCN.Tests.Support;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace GameVoiceCN.Tests;

/// <summary>
/// Update download, recharge catalogue and support uploads, run through CommercialClient's
/// internal constructor against a loopback server the test owns. Sign-in, activation and the
/// windows are not run: the device fingerprint reads the Windows Registry and the windows are WPF.
/// </summary>
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, so the manifest Serve writes has the shape the
    /// client reads from the server.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so it is shared by every test in the class; Manifest and Offer sign with it and
    /// Client passes its public PEM as UpdatePublicKeyPem.
    /// </summary>
    private static readonly RSA UpdateKey = RSA.Create(2048);
    /// <summary>
    /// 300,000 random bytes per test instance, so the pause test's first part of 100,000 bytes is a
    /// third of the package.
    /// </summary>
    private readonly byte[] package = RandomNumberGenerator.GetBytes(300_000);
    private readonly string scratch = Directory.CreateTempSubdirectory("gvcn-account-").FullName;

    public AccountTests()
    {
        // DownloadUpdateAsync keeps its cache in the app data; each test starts without one.
        string updates = EchoAppData.PathFor("updates");
        if (Directory.Exists(updates)) Directory.Delete(updates, true);
    }

    /// <summary>
    /// Only the scratch folder is removed here; the app-data updates folder is left for the next
    /// constructor to clear.
    /// </summary>
    public void Dispose() => Directory.Delete(scratch, true);

    [Fact]
    public async Task UpdateIsFoundDownloadedAndVerified()
    {
        await using var server = new LoopbackServer(context => Serve(context, Manifest()));
        using CommercialClient client = Client(server);

        // IsType fails the test if the client answers null, so a manifest must have come back from
        // updates/latest.
        UpdateManifest manifest = Assert.IsType<UpdateManifest>(await client.GetLatestUpdateAsync());
        var stages = new List<UpdateDownloadStage>();
        string path = await client.DownloadUpdateAsync(manifest, new Reports(p => stages.Add(p.Stage)));

        Assert.Equal(package, await File.ReadAllBytesAsync(path));
        // Verifying being the last reported stage shows the hash check ran after the final bytes
        // arrived, before the path was returned.
        Assert.Equal(UpdateDownloadStage.Verifying, stages[^1]);
    }

    [Fact]
    public async Task UpdateWithoutUpdatesAnswersNull()
    {
        await using var server = new LoopbackServer(context =>
        {
            // 204 with no body is how the server says there is no update; the client turns it into
            // null.
            context.Response.StatusCode = 204;
            return Task.CompletedTask;
        });
        using CommercialClient client = Client(server);

        Assert.Null(await client.GetLatestUpdateAsync());
    }

    [Fact]
    public async Task UpdateWithABadSignatureIsRefusedBeforeDownloading()
    {
        await using var server = new LoopbackServer(context => Serve(context, Manifest()));
        using CommercialClient client = Client(server);
        // Version is the first line of the signed text, so changing it alone makes the signature
        // fail for UpdateKey.
        UpdateManifest forged = Manifest() with { Version = "9.9.9" };

        await Assert.ThrowsAsync<CryptographicException>(() => client.DownloadUpdateAsync(forged));
        // No request for the package path shows the signature is checked before any byte is
        // fetched.
        Assert.DoesNotContain(server.Requests, request => request.PathAndQuery == "/package.zip");
    }

    /// <summary>A corrupted package is refused, and the next try ("重新下载") starts again from zero.</summary>
    [Fact]
    public async Task UpdateWithACorruptedPackageIsRefusedAndDownloadedAgain()
    {
        // The manifest is built before the last byte is flipped, so its SHA-256 matches the intact
        // package and the served bytes fail the check.
        UpdateManifest manifest = Manifest();
        package[^1] ^= 0xFF;
        await using var server = new LoopbackServer(context => Serve(context, manifest));
        using CommercialClient client = Client(server);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadUpdateAsync(manifest));
        Assert.Contains("SHA256", error.Message);

        package[^1] ^= 0xFF;
        // The byte is flipped back first, so this second attempt gets bytes that match the
        // manifest.
        string path = await client.DownloadUpdateAsync(manifest);

        Assert.Equal(package, await File.ReadAllBytesAsync(path));
        // No request carries a Range header, so the refused download was not kept and resumed; the
        // retry fetched from byte zero.
        Assert.All(server.Requests, request => Assert.Null(request.Headers["Range"]));
    }

    [Fact]
    public async Task UpdatePausedAndResumedContinuesWithARangeRequest()
    {
        // The byte count at which the progress callback pauses and the first response stops
        // writing.
        const int firstPart = 100_000;
        // Completed by the first request that is not a plain package request, which marks the
        // client's return.
        var resumed = new TaskCompletionSource();
        await using var server = new LoopbackServer(async context =>
        {
            // Any other path, or a package request with a Range header, is served normally and
            // releases the stalled first response.
            if (context.Request.Url!.AbsolutePath != "/package.zip" || context.Request.Headers["Range"] is not null)
            {
                resumed.TrySetResult();
                await Serve(context, Manifest());
                return;
            }
            // The first transfer stops half way until the client has come back for the rest.
            context.Response.AddHeader("ETag", "\"pkg\"");
            // The full length is declared but only the first part is written, so the client sees
            // an unfinished body.
            context.Response.ContentLength64 = package.Length;
            await context.Response.OutputStream.WriteAsync(package.AsMemory(0, firstPart));
            await context.Response.OutputStream.FlushAsync();
            // Holds the first response open until the client comes back; after 20 seconds
            // WaitAsync throws in the handler instead.
            await resumed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        });
        using CommercialClient client = Client(server);
        using var control = new UpdateDownloadControl();
        var stages = new List<UpdateDownloadStage>();
        // Reports runs on the downloader's thread, so Pause takes effect at about 100,000 bytes,
        // and Resume is called as soon as Paused is reported.
        var reports = new Reports(p =>
        {
            stages.Add(p.Stage);
            if (p.Stage == UpdateDownloadStage.Downloading && p.BytesReceived >= firstPart && !resumed.Task.IsCompleted)
                control.Pause();
            else if (p.Stage == UpdateDownloadStage.Paused)
                control.Resume();
        });

        string path = await client.DownloadUpdateAsync(Manifest(), reports, control: control);

        Assert.Equal(package, await File.ReadAllBytesAsync(path));
        // Single also proves there was exactly one ranged request.
        var ranged = server.Requests.Single(request => request.Headers["Range"] is not null);
        // An open-ended range from byte 100,000 asks for the rest of the file.
        Assert.Equal($"bytes={firstPart}-", ranged.Headers["Range"]);
        // If-Range carries the ETag of the first response, so by HTTP rules a changed file would
        // be sent whole rather than as a range.
        Assert.Equal("\"pkg\"", ranged.Headers["If-Range"]);
        // A pause is no failed attempt: the transfer reconnects at once, without a retry.
        Assert.DoesNotContain(UpdateDownloadStage.Retrying, stages);
    }

    /// <summary>A partial download of a package that has changed since is dropped and fetched again from zero.</summary>
    [Fact]
    public async Task UpdateResumedOnAChangedPackageStartsAgainFromZero()
    {
        // The cache is seeded before the client exists, at the names download.partial and
        // validator in the app-data updates folder.
        string updates = Directory.CreateDirectory(EchoAppData.PathFor("updates")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(updates, "download.partial"), new byte[1000]);
        // "old" differs from the "pkg" ETag that Serve sends, so the 1000 zero bytes belong to a
        // different package.
        await File.WriteAllTextAsync(Path.Combine(updates, "validator"), "\"old\"");
        await using var server = new LoopbackServer(context => Serve(context, Manifest()));
        using CommercialClient client = Client(server);

        string path = await client.DownloadUpdateAsync(Manifest());

        // Matching bytes show the 1000 stale zero bytes were not kept in front of the new
        // download.
        Assert.Equal(package, await File.ReadAllBytesAsync(path));
    }

    /// <summary>
    /// A component offer downloads only the files whose installed copy differs, and the package
    /// always carries the main program, taken from the install folder when it is unchanged.
    /// </summary>
    [Fact]
    public async Task ComponentUpdateDownloadsOnlyChangedFiles()
    {
        string install = Directory.CreateDirectory(Path.Combine(scratch, "install")).FullName;
        byte[] exe = Encoding.UTF8.GetBytes("current exe");
        // The installed exe is "current exe", 11 bytes, identical to what the offer lists for it.
        await File.WriteAllBytesAsync(Path.Combine(install, "GameVoiceCN.exe"), exe);
        Directory.CreateDirectory(Path.Combine(install, "res"));
        // "old data" differs from the package bytes the offer lists for res/data.bin, so only this
        // file needs fetching.
        await File.WriteAllTextAsync(Path.Combine(install, "res", "data.bin"), "old data");
        UpdateComponentFile[] files =
        [
            new("GameVoiceCN.exe", exe.Length, Sha256(exe), "files/exe"),
            new("res/data.bin", package.Length, Sha256(package), "files/data"),
        ];
        UpdateManifest manifest = Manifest();
        await using var server = new LoopbackServer(context =>
            Serve(context, manifest, context.Request.Url!.AbsolutePath == "/files/exe" ? exe : package));
        // ComponentUpdatePreparer gets a plain HttpClient on the server's base address, so the
        // relative paths in the offer resolve to it.
        using var http = new HttpClient { BaseAddress = server.BaseUri };

        string zipPath = await new ComponentUpdatePreparer(http, Path.Combine(scratch, "cache"), new UpdateDownloadOptions())
            .PrepareAsync(Offer(manifest, files), manifest.Version, manifest.MinimumVersion, manifest.Sha256,
                manifest.ForceUpdate, UpdateKey.ExportSubjectPublicKeyInfoPem(), install, null, null, default);

        using ZipArchive zip = ZipFile.OpenRead(zipPath);
        // Both files are in the zip even though only one was downloaded.
        Assert.Equal(["GameVoiceCN.exe", "res/data.bin"], zip.Entries.Select(entry => entry.FullName).Order());
        // The only request is for the changed file, so the exe came from the install folder and
        // the preparer fetched no manifest.
        Assert.Equal(["/files/data"], server.Requests.Select(request => request.PathAndQuery));
        using var data = new MemoryStream();
        await zip.GetEntry("res/data.bin")!.Open().CopyToAsync(data);
        Assert.Equal(package, data.ToArray());
    }

    /// <summary>A component offer that fails its check falls back to the whole package.</summary>
    [Fact]
    public async Task UpdateWithAnUnverifiedComponentOfferFallsBackToThePackage()
    {
        // The component list is not part of the manifest's signed text, so the manifest still
        // verifies; the offer's signature is 256 zero bytes that UpdateKey never produced, so the
        // offer fails its own check.
        UpdateManifest manifest = Manifest() with
        {
            Components = new([new("GameVoiceCN.exe", 1, Sha256([1]), "files/exe")], Convert.ToBase64String(new byte[256]))
        };
        await using var server = new LoopbackServer(context => Serve(context, manifest));
        using CommercialClient client = Client(server);

        string path = await client.DownloadUpdateAsync(manifest);

        Assert.Equal(package, await File.ReadAllBytesAsync(path));
        // No request for the component file shows the failed offer was dropped for the whole
        // package.
        Assert.DoesNotContain(server.Requests, request => request.PathAndQuery == "/files/exe");
    }

    [Fact]
    public async Task CaptionFeedbackIsPostedWithItsAudio()
    {
        // Every request gets "{}" so the test only inspects what the client sent.
        await using var server = new LoopbackServer(context => LoopbackServer.WriteAsync(context, "{}"));
        using CommercialClient client = Client(server, SignedIn());
        var audio = new CaptionAudioStore(Path.Combine(scratch, "audio"));
        // 16000 × 4 bytes ÷ 10 = 6400 bytes, a tenth of a second of 32-bit float samples at 16,000
        // per second.
        byte[] pcm = new byte[16000 * sizeof(float) / 10];
        // A 0.5 first sample keeps the audio from being all zeros.
        BitConverter.GetBytes(0.5f).CopyTo(pcm, 0);
        // Saved under the same session and segment ids the draft names, so the service can find
        // it.
        await audio.SaveAsync("session-1", "segment-1",
            [new AudioFrame(1, DateTimeOffset.UtcNow, default, default, "device", "device", pcm)]);
        var draft = new CaptionFeedbackDraft("session-1", "segment-1", CaptionFeedbackKind.RecognitionIncorrect,
            "gg", "好局", "打得好", "teammate", DateTimeOffset.UtcNow);

        var result = await new CaptionFeedbackService(client, audio).SubmitAsync(draft, includeSourceAudio: true);

        Assert.True(result.SourceAudioIncluded);
        var posted = Assert.Single(server.Requests);
        Assert.Equal("/api/v1/caption-feedback", posted.PathAndQuery);
        // access-1 is the token SignedIn stored, sent as a bearer token.
        Assert.Equal("Bearer access-1", posted.Headers["Authorization"]);
        using JsonDocument body = JsonDocument.Parse(posted.Body);
        Assert.Equal("打得好", body.RootElement.GetProperty("draft").GetProperty("correctedText").GetString());
        Assert.Equal("audio/wav", body.RootElement.GetProperty("audioContentType").GetString());
        byte[] wav = Convert.FromBase64String(body.RootElement.GetProperty("audioBase64").GetString()!);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        // After the 44-byte WAV header come the stored PCM bytes unchanged, so the samples are
        // sent as they were saved.
        Assert.Equal(pcm, wav[44..]);
    }

    /// <summary>
    /// The recharge page shows the last catalogue at once, before the server answers; a catalogue
    /// with an invalid package is refused and the last valid one stays.
    /// </summary>
    [Fact]
    public async Task RechargeCatalogueIsKeptForTheNextOpening()
    {
        // One product at 1000 fen, the catalogue the first client fetches and keeps.
        string catalogue = """[{"id":1,"name":"10 小时","durationSeconds":36000,"listPriceFen":1000}]""";
        // The lambda reads catalogue when each request arrives, so reassigning it below changes
        // what the next client receives.
        await using var server = new LoopbackServer(context => LoopbackServer.WriteAsync(context, catalogue));
        ProtectedCredentialStore credentials = SignedIn();
        using (CommercialClient first = Client(server, credentials))
            Assert.Single(await first.GetJianPayProductsAsync());
        // A zero list price is the invalid catalogue the next client must refuse.
        catalogue = """[{"id":2,"name":"免费","durationSeconds":36000,"listPriceFen":0}]""";
        using CommercialClient next = Client(server, credentials);

        await Assert.ThrowsAsync<InvalidDataException>(() => next.GetJianPayProductsAsync());

        JianPayProductReply cached = Assert.Single(next.GetCachedJianPayProducts());
        // The kept product is still the first catalogue's 10-hour package at 1000 fen, not the
        // refused one.
        Assert.Equal(("10 小时", 1000L), (cached.Name, cached.ListPriceFen));
        Assert.NotNull(next.PaymentProductsCachedAt);
        // Every request was for the products path, so the cached list came from no other endpoint.
        Assert.All(server.Requests, request => Assert.Equal("/api/v1/account/jianpay/products", request.PathAndQuery));
    }

    /// <summary>
    /// The bundle the diagnostic upload sends holds the tails of recent logs: complete lines only,
    /// secrets masked, files older than three days left out. The upload's HTTP leg is not run: the
    /// shipped configuration admits only HTTPS at its own address.
    /// </summary>
    [Fact]
    public void DiagnosticBundleHoldsTheLogTails()
    {
        string logs = Directory.CreateDirectory(Path.Combine(scratch, "logs")).FullName;
        // A line with a secret-like value, and a last line with no newline, to check masking and
        // that only complete lines are kept.
        File.WriteAllText(Path.Combine(logs, "diagnostic-today.log"),
            "line one\nrequest api_key=abc123secret\nhalf writ");
        string old = Path.Combine(logs, "diagnostic-old.log");
        File.WriteAllText(old, "old line\n");
        // Four days old, past the three-day limit, so it must be left out.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-4));
        string zipPath = Path.Combine(scratch, "bundle.zip");

        // The two other folders are never created, so only the logs and the summary feed the
        // bundle.
        DiagnosticBundleUploader.CreateBundle(zipPath, logs, Path.Combine(scratch, "none"),
            Path.Combine(scratch, "none"), "summary");

        using ZipArchive zip = ZipFile.OpenRead(zipPath);
        // Log entries are named logs/diagnostic- plus the file name, hence the doubled prefix.
        Assert.Equal(["collection.json", "logs/diagnostic-diagnostic-today.log", "summary.txt"],
            zip.Entries.Select(entry => entry.FullName).Order());
        string tail = new StreamReader(zip.GetEntry("logs/diagnostic-diagnostic-today.log")!.Open()).ReadToEnd();
        // The text is kept up to "api_key=" and the value after it is masked.
        Assert.StartsWith("line one\nrequest api_key=", tail);
        Assert.DoesNotContain("abc123secret", tail);
        // The unfinished last line is dropped.
        Assert.DoesNotContain("half writ", tail);
    }

    /// <summary>
    /// UseProxy false sends the loopback requests straight to the test server and not through a
    /// system proxy; without a store given, the client starts signed out with an empty one in
    /// scratch.
    /// </summary>
    private CommercialClient Client(LoopbackServer server, ProtectedCredentialStore? credentials = null) =>
        new(new CommercialConfig(server.BaseUri.ToString(), LicensingRequired: true,
                UpdatePublicKeyPem: UpdateKey.ExportSubjectPublicKeyInfoPem()),
            new SocketsHttpHandler { UseProxy = false },
            credentials ?? new ProtectedCredentialStore(Path.Combine(scratch, "credentials")));

    /// <summary>
    /// An account session as sign-in leaves it; sign-in itself needs the Registry's device
    /// fingerprint and is not run here.
    /// </summary>
    private ProtectedCredentialStore SignedIn()
    {
        var credentials = new ProtectedCredentialStore(Path.Combine(scratch, "credentials"));
        // The session key and the accessToken field are what the client reads for its bearer
        // token; access-1 is what the feedback test expects.
        credentials.Save("gamevoice-account-session", new Dictionary<string, string>
        {
            ["accessToken"] = "access-1", ["email"] = "player@example.com"
        });
        return credentials;
    }

    /// <summary>A manifest for the test's package, signed with the test's update key.</summary>
    private UpdateManifest Manifest()
    {
        // Convert.ToHexString gives upper-case hex, the form the signed text uses.
        string sha = Sha256(package);
        byte[] signature = UpdateKey.SignData(Encoding.UTF8.GetBytes($"1.2.3\n1.0.0\n{sha}\nfalse"),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The download URL "package.zip" is relative, so it resolves against the server's base
        // address to /package.zip, which Serve answers with the package.
        return new("1.2.3", "1.0.0", "notes", "package.zip", sha, Convert.ToBase64String(signature), false,
            DateTimeOffset.UtcNow);
    }

    private UpdateComponentOffer Offer(UpdateManifest manifest, UpdateComponentFile[] files)
    {
        // The offer's text is the manifest's signed text with force always written as false,
        // followed by path, SHA-256 and size for each file; for the component test it ends
        // "\nGameVoiceCN.exe\n<SHA>\n11\nres/data.bin\n<SHA>\n300000".
        var text = new StringBuilder($"{manifest.Version}\n{manifest.MinimumVersion}\n{manifest.Sha256}\nfalse");
        foreach (UpdateComponentFile file in files)
            text.Append($"\n{file.Path}\n{file.Sha256}\n{file.Size}");
        return new(files, Convert.ToBase64String(UpdateKey.SignData(Encoding.UTF8.GetBytes(text.ToString()),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    /// <summary>The update endpoint answers the manifest; any other path serves the bytes, ranges included.</summary>
    private Task Serve(HttpListenerContext context, UpdateManifest manifest, byte[]? bytes = null) =>
        context.Request.Url!.AbsolutePath == "/api/v1/updates/latest"
            ? LoopbackServer.WriteAsync(context, JsonSerializer.Serialize(manifest, Web))
            : LoopbackServer.WriteRangeAsync(context, bytes ?? package, "\"pkg\"");

    /// <summary>
    /// Upper-case hex, as in the manifest and the offer.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>Progress reported on the downloader's own thread, so a test can pause at a known point.</summary>
    private sealed class Reports(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }
}
