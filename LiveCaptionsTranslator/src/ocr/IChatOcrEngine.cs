/*
 * OCR engines are warmed up for a language, read requests, reset and are disposed asynchronously.
 * ReadAsync takes its request as object, so the compiler does not check its type.
 */
namespace LiveCaptionsTranslator.ocr;

/// <summary>聊天屏幕 OCR 引擎统一接口。</summary>
public interface IChatOcrEngine : IAsyncDisposable
{
    string EngineName { get; }
    Task<WindowsChatOcr.Result> WarmUpAsync(string language, CancellationToken token);
    Task<WindowsChatOcr.Result> ReadAsync(object request, CancellationToken token);
    Task ResetAsync(CancellationToken token);
}
