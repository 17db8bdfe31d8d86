namespace LiveCaptionsTranslator.contracts;

/// <summary>
/// Owners release this service with DisposeAsync, so disposal must be awaited.
/// </summary>
public interface ILocalLlmService : IAsyncDisposable
{
    Uri Endpoint { get; }

    Task EnsureStartedAsync(CancellationToken cancellationToken = default);
}
