using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Lets one Echo process at a time run beta recognition on this machine, so two windows never
/// meter the same account at once. Leases inside one process are counted; the machine-wide lock
/// file is held from the first lease until the last one is disposed.
/// </summary>
public static class BetaRecognitionLease
{
    private static readonly object Sync = new();
    private static FileStream? lockFile;
    private static int holders;

    /// <summary>
    /// Throws when another process holds the lease. Disposing the result more than once releases
    /// it only once.
    /// </summary>
    public static IDisposable Acquire()
    {
        lock (Sync)
        {
            if (holders == 0)
            {
                try
                {
                    lockFile = new FileStream(
                        EchoAppData.PathFor("recognition.lease"),
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        1,
                        FileOptions.DeleteOnClose);
                }
                catch (IOException exception)
                {
                    throw new InvalidOperationException("另一个窗口正在使用语音识别，请先在那里停止识别。", exception);
                }
            }
            holders++;
            return new Lease();
        }
    }

    private static void Release()
    {
        lock (Sync)
        {
            if (holders == 0 || --holders > 0)
                return;
            lockFile?.Dispose();
            lockFile = null;
        }
    }

    private sealed class Lease : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
                Release();
        }
    }
}
