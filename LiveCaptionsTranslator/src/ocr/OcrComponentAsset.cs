/*
 * Records that describe downloadable OCR components, each asset with its URL, size and SHA-256
 * hash for checking. Recognizers holds one model per group, keyed by model group. GpuOcrProgress
 * reports download progress.
 */
namespace LiveCaptionsTranslator.ocr
{
    public sealed record OcrComponentAsset(
        string Id,
        string FileName,
        string Url,
        long Bytes,
        string Sha256,
        string Kind,
        string Destination,
        string? StripPrefix = null,
        string[]? PreferredUrls = null);

    public sealed record OcrComponentManifest(
        string Version,
        OcrComponentAsset[] RuntimeAssets,
        Dictionary<string, OcrComponentAsset> Recognizers);

    public sealed record GpuOcrProgress(
        string Stage,
        long Downloaded = 0,
        long Total = 0,
        bool Preparing = false,
        double BytesPerSecond = 0);
}
