using LiveCaptionsTranslator.commercial;

namespace LiveCaptionsTranslator;

/// <summary>
/// Releases recognition, metering, chat OCR, translation and history when the app exits. The
/// pass runs off the UI thread, whose dispatcher is blocked while App waits for it, and is bounded:
/// past the timeout it throws TimeoutException and the process exits anyway.
/// </summary>
internal static class ApplicationShutdownCoordinator
{
    public static Task ShutdownAsync(TimeSpan timeout) =>
        Task.Run(ShutdownCoreAsync).WaitAsync(timeout);

    private static async Task ShutdownCoreAsync()
    {
        // Recognition stops before metering, so no audio is still recognised once billing ends;
        // the caption pipelines are disposed last because recognition and OCR feed them.
        if (Translator.RecognitionController is { } recognition)
            await recognition.DisposeAsync();
        await CommercialClient.Instance.StopMeteringAsync();
        if (Translator.ChatOcr is { } chatOcr)
            await chatOcr.DisposeAsync();
        if (Translator.CaptionService is { } captions)
            await captions.DisposeAsync();
    }
}
