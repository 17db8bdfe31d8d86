namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Holds the short-lived cloud credentials of one runtime (or of one standalone TTS model) and
/// hands them out by model and purpose. Expired credentials are never handed out. A refresh runs
/// once the earliest credential is within RefreshBeforeExpirySeconds of expiry, and only one
/// refresh runs at a time: callers that asked meanwhile share its result.
/// </summary>
internal sealed class CommercialTemporaryCredentialManager(
    Func<CancellationToken, Task<RuntimeCredentialBundle>> refresh,
    TimeProvider? clock = null) : IDisposable
{
    private readonly object gate = new();
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private RuntimeCredentialBundle? bundle;
    // Bumped by every Replace and Clear. A refresh that finishes after the credentials were
    // cleared or replaced is discarded, so a stopped runtime never gets its keys back.
    private long generation;

    public CommercialTemporaryCredential? Resolve(string modelId, string purpose)
    {
        DateTimeOffset now = clock.GetUtcNow();
        lock (gate)
        {
            RuntimeCredentialReply? match = bundle?.Credentials.FirstOrDefault(credential =>
                credential.ModelId.Equals(modelId, StringComparison.OrdinalIgnoreCase)
                && credential.Purposes.Contains(purpose, StringComparer.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(credential.TemporaryKey)
                && credential.ExpiresAt > now);
            return match is null ? null : new CommercialTemporaryCredential(
                match.CredentialId, match.ModelId, match.Endpoint, match.TemporaryKey, match.ExpiresAt);
        }
    }

    public async Task EnsureFreshAsync(CancellationToken cancellationToken = default)
    {
        if (!NeedsRefresh())
            return;
        await refreshGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate: a caller that waited here finds the credentials the
            // previous holder fetched and does not refresh a second time.
            if (!NeedsRefresh())
                return;
            long started = Interlocked.Read(ref generation);
            RuntimeCredentialBundle fresh = await refresh(cancellationToken);
            lock (gate)
            {
                if (generation != started)
                    return;
                bundle = fresh;
                generation++;
            }
        }
        finally
        {
            refreshGate.Release();
        }
    }

    public void Replace(RuntimeCredentialBundle credentials)
    {
        lock (gate)
        {
            bundle = credentials;
            generation++;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            bundle = null;
            generation++;
        }
    }

    public void Dispose()
    {
        Clear();
        refreshGate.Dispose();
    }

    /// <summary>
    /// No credentials at all also counts as due, so a caller that finds none asks the server once.
    /// </summary>
    private bool NeedsRefresh()
    {
        DateTimeOffset now = clock.GetUtcNow();
        lock (gate)
        {
            if (bundle is not { Credentials.Length: > 0 })
                return true;
            TimeSpan lead = TimeSpan.FromSeconds(Math.Max(0, bundle.RefreshBeforeExpirySeconds));
            return bundle.Credentials.Min(credential => credential.ExpiresAt) - lead <= now;
        }
    }
}
