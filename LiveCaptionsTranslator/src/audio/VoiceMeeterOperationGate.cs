namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Process-wide gate serialising VoiceMeeter operations in this app.
/// At most one VoiceMeeter operation runs at a time; callers wait (bounded by
/// their own cancellation) instead of starting a second one.
/// </summary>
internal static class VoiceMeeterOperationGate
{
    /// <summary>
    /// Initial and maximum count of one makes this a mutex that can be awaited without blocking a
    /// thread.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Waits for exclusive use of VoiceMeeter until the returned lease is
    /// disposed. Throws <see cref="OperationCanceledException"/> when
    /// <paramref name="cancellationToken"/> fires while still waiting.
    /// </summary>
    public static async Task<IDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        // If cancelled while waiting, no slot is taken, so no lease is returned and nothing needs
        // releasing.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Lease();
    }

    private sealed class Lease : IDisposable
    {
        private int released;

        public void Dispose()
        {
            // Only the first dispose releases the slot; a second dispose would otherwise let two
            // operations run.
            if (Interlocked.Exchange(ref released, 1) == 0)
                Gate.Release();
        }
    }
}
