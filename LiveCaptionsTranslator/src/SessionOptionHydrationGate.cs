namespace LiveCaptionsTranslator;

/// <summary>
/// While the home page refills its option boxes, the selection changes it causes are not user
/// choices and must not be saved. Scopes nest; a selection is committed only outside every scope
/// and only when it names a value. Used on the UI thread only.
/// </summary>
internal sealed class SessionOptionHydrationGate
{
    private int depth;

    public IDisposable BeginHydration()
    {
        depth++;
        return new Scope(this);
    }

    public bool ShouldCommitSelection(string? value) => depth == 0 && !string.IsNullOrWhiteSpace(value);

    private sealed class Scope(SessionOptionHydrationGate gate) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            gate.depth--;
        }
    }
}
