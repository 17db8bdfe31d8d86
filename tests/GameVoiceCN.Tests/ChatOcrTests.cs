using System.Net;
using System.Security.Cryptography;
using GameVoiceCN.Tests.Support;
using LiveCaptionsTranslator.ocr;

namespace GameVoiceCN.Tests;

/// <summary>
/// Screen chat OCR after the Windows host has read a frame: ChatOcrCoordinator's steps from the
/// OCR result to the messages it submits, and the download of the enhanced mode's assets.
/// </summary>
public sealed class ChatOcrTests
{
    private const int Width = 400, Height = 120;
    private readonly ChatMessageTracker tracker = new();

    private static OcrChatLine Row(string text, double y) => new(text, 4, y, 220, 16, 0.93);

    /// <summary>One OCR pass over a Valorant chat region, from the worker's result on.</summary>
    private IReadOnlyList<ScreenChatMessage> Frame(bool stable, params OcrChatLine[] rows) =>
        Frame(stable, new byte[Width * Height * 4], rows);

    private IReadOnlyList<ScreenChatMessage> Frame(bool stable, byte[] pixels, params OcrChatLine[] rows)
    {
        var result = new WindowsChatOcr.Result(rows.Select(row => row.Text).ToArray(), "", rows);
        var lines = ChatTextBoundary.Annotate(result.Details!, pixels, Width, Height);
        // The tracker is a field, so it keeps its state across the frames of one test. xUnit
        // builds a new instance for each test.
        return tracker.ObserveForGame("valorant", lines, stable, Height, Width,
            metadata => ScreenChatIdentity.ResolveForInterface(metadata, []));
    }

    private static (string, string, string)[] Said(IEnumerable<ScreenChatMessage> messages) =>
        messages.Select(message => (message.Player, message.Channel, message.Text)).ToArray();

    [Fact]
    public void ThreeFramesOfValorantChatYieldEachNewMessageOnce()
    {
        var team = Row("[Team] Kirito: rotate B", 20);
        var all = Row("[All] Tenz: nice try", 44);
        var party = Row("(Party) Miu: 我来补枪", 68);

        // Lines present in the first frame are treated as history and yield nothing. In stable
        // frames a new line is submitted in the first frame it appears.
        Assert.Empty(Frame(true, team));
        var second = Frame(true, team, all);
        var third = Frame(true, team, all, party);

        Assert.Equal([("Tenz", "all", "nice try")], Said(second));
        Assert.Equal([("Miu", "party", "我来补枪")], Said(third));
    }

    [Fact]
    public void AChatRowReadAsTwoSegmentsIsOneMessage()
    {
        var team = Row("[Team] Kirito: rotate B", 20);
        Frame(true, team);

        // Both segments share y 44, and the second starts at x 100, just after the first ends at x
        // 94. They are joined into one message.
        var said = Frame(true, team, new OcrChatLine("[All] Tenz:", 4, 44, 90, 16, 0.93), new OcrChatLine("nice try", 100, 44, 70, 16, 0.93));

        Assert.Equal([("Tenz", "all", "nice try")], Said(said));
    }

    [Fact]
    public void ALineSeenAgainOrScrolledIsNotSubmittedAgain()
    {
        var team = Row("[Team] Kirito: rotate B", 20);
        var all = Row("[All] Tenz: nice try", 44);
        Frame(false, team);

        // In unstable frames a new line is submitted only on its second sighting. This frame
        // yields nothing, the next identical frame yields Tenz, and later frames never yield Tenz
        // again.
        Assert.Empty(Frame(false, team, all));
        Assert.Equal([("Tenz", "all", "nice try")], Said(Frame(false, team, all)));
        Assert.Empty(Frame(false, team, all));
        // Tenz has moved from y 44 to y 20, so it counts as a scrolled line and is not submitted
        // again. The new Kirito line waits one more frame.
        Assert.Empty(Frame(false, Row("[All] Tenz: nice try", 20), Row("[Team] Kirito: ok", 44)));
        Assert.Equal([("Kirito", "team", "ok")],
            Said(Frame(false, Row("[All] Tenz: nice try", 20), Row("[Team] Kirito: ok", 44))));
    }

    [Fact]
    public void ALineCutByTheRegionEdgeWaitsUntilItIsSeenWhole()
    {
        var team = Row("[Team] Kirito: rotate B", 20);
        // The row's top is at 120 − 17 = 103 and it is 16 high, so it reaches row 119, the last
        // pixel row of the region.
        var cut = Row("[All] Tenz: nice try", Height - 17);
        var pixels = new byte[Width * Height * 4];
        // Bright glyph pixels on the region's last row: the text goes on below the capture.
        for (var x = 10; x < 12; x++)
            pixels.AsSpan(((Height - 1) * Width + x) * 4, 3).Fill(255);
        Frame(true, team);

        Assert.Empty(Frame(true, pixels, team, cut));
        Assert.Contains(tracker.LastTrackingDecisions, decision => decision.Reason == "incomplete_boundary");
        // The same text, clear of the bottom edge and over blank pixels, is submitted.
        Assert.Equal([("Tenz", "all", "nice try")], Said(Frame(true, team, Row("[All] Tenz: nice try", 80))));
    }

    [Fact]
    public void TheWorkersAndAModelForEveryEnhancedLanguageGroupShipInsideTheApp()
    {
        var assembly = typeof(WindowsChatOcr).Assembly;
        Assert.All(new[] { "Echo.WindowsOcr", "Echo.GpuOcrWorker" },
            name => Assert.NotNull(assembly.GetManifestResourceStream(name)));
        // Every listed language must map to a model group whose last asset is an .onnx file.
        foreach (var language in new[] { "en", "ko", "ru", "el", "th", "ar", "bg", "hi", "ta", "te" })
            Assert.EndsWith(".onnx", GpuOcrComponent.ModelAssets(GpuOcrComponent.ModelGroup(language)!)[^1].FileName);
    }

    private static (OcrComponentAsset Asset, string Cache) Asset(LoopbackServer server, byte[] payload, string? sha256 = null)
    {
        // A new GUID folder for each call keeps partials from other tests out of the way.
        var cache = Path.Combine(TestHost.Root, "ocr-" + Guid.NewGuid().ToString("N"), "downloads", "det.asset");
        return (new OcrComponentAsset("detector", "det.onnx", new Uri(server.BaseUri, "det.onnx").AbsoluteUri,
            payload.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(payload)), "file", "models/det.onnx"), cache);
    }

    [Fact]
    public async Task TheAssetDownloadResumesWhereAnInterruptedOneStopped()
    {
        var payload = RandomNumberGenerator.GetBytes(64 * 1024);
        var interrupt = true;
        await using var server = new LoopbackServer(async context =>
        {
            if (!interrupt)
            {
                await LoopbackServer.WriteRangeAsync(context, payload, "\"v1\"");
                return;
            }
            // The first transfer breaks off after 16 KiB.
            interrupt = false;
            context.Response.AddHeader("ETag", "\"v1\"");
            // The full length is declared before the connection breaks. The client therefore sees
            // a truncated body, not a short complete file.
            context.Response.ContentLength64 = payload.Length;
            await context.Response.OutputStream.WriteAsync(payload.AsMemory(0, 16 * 1024));
            await context.Response.OutputStream.FlushAsync();
            context.Response.Abort();
        });
        var (asset, cache) = Asset(server, payload);
        var downloader = new OcrAssetDownloader(new HttpClient());

        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadAsync(asset, cache, null, default));
        await downloader.DownloadAsync(asset, cache, null, default);

        Assert.Equal(payload, File.ReadAllBytes(cache));
        // The resume asks for the rest of the file from byte 16384, after the 16 KiB the first
        // attempt kept.
        Assert.Equal("bytes=16384-", server.Requests[1].Headers["Range"]);
        // Only the finished file is left in the downloads folder, with no partial beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(cache)!));
    }

    [Fact]
    public async Task AnAssetPartialTheServerNoLongerResumesIsDroppedForTheNextTry()
    {
        var payload = RandomNumberGenerator.GetBytes(64 * 1024);
        // The server ignores ranges and answers the whole file.
        await using var server = new LoopbackServer(async context => await context.Response.OutputStream.WriteAsync(payload));
        var (asset, cache) = Asset(server, payload);
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        File.WriteAllBytes(OcrAssetDownloader.PartialPath(cache, asset.Url), payload[..(16 * 1024)]);
        var downloader = new OcrAssetDownloader(new HttpClient());

        // The first try fails because the server answers with the whole file despite the 16 KiB
        // partial. That partial is dropped, so the second try succeeds.
        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadAsync(asset, cache, null, default));
        await downloader.DownloadAsync(asset, cache, null, default);

        Assert.Equal(payload, File.ReadAllBytes(cache));
    }

    [Fact]
    public async Task TheAssetDownloadRejectsAFileWithTheWrongHash()
    {
        var payload = RandomNumberGenerator.GetBytes(4096);
        await using var server = new LoopbackServer(async context => await context.Response.OutputStream.WriteAsync(payload));
        var (asset, cache) = Asset(server, payload, sha256: new string('0', 64));

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new OcrAssetDownloader(new HttpClient()).DownloadAsync(asset, cache, null, default));

        // Directory.GetFiles throws when the folder is missing. So the folder exists, but neither
        // the rejected file nor a partial is kept in it.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(cache)!));
    }
}
