/*
 * Appends one-line, timestamped setup entries to a per-day log in a fixed folder under the temp
 * directory, swallowing every exception so logging cannot break the caller.
 */
using System.IO;
using System.Text;

namespace LiveCaptionsTranslator.audio;

/// Appends short setup breadcrumbs to a daily log file under the temp directory.
public static class VoiceMeeterBootstrapTrace
{
    private static readonly object Sync = new();

    /// <summary>
    /// A null or blank path falls back to the system temp path, and GetFullPath turns relative
    /// input into an absolute path.
    /// </summary>
    public static string ResolveDirectory(string? tempPath = null) =>
        Path.Combine(Path.GetFullPath(string.IsNullOrWhiteSpace(tempPath)
            ? Path.GetTempPath()
            : tempPath), "Echo-bootstrap");

    public static void Write(string stage, string detail)
    {
        try
        {
            var directory = ResolveDirectory();
            Directory.CreateDirectory(directory);
            // The file name uses the UTC date while each line carries local time, so entries near
            // midnight can land in a file dated differently from their stamp.
            var logPath = Path.Combine(
                directory,
                $"voicemeeter-bootstrap-{DateTime.UtcNow:yyyy-MM-dd}.log");
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} " +
                       $"[{stage}] {Sanitize(detail)}{Environment.NewLine}";
            // Serializes appends only among threads of this process.
            lock (Sync)
            {
                File.AppendAllText(logPath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnostics must never interfere with driver setup.
        }
    }

    /// <summary>
    /// Turning CR and LF into spaces keeps each entry on exactly one line, and null becomes empty.
    /// </summary>
    private static string Sanitize(string value) =>
        (value ?? "")
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
}
