/*
 * Appends sanitized, single-line diagnostic entries to a per-day file under the app-data logs
 * folder, tagged with level, a per-process session id and a category. Initialize runs once under
 * the shared lock: it creates the folder, prunes old files and writes a startup entry. Write calls
 * Initialize first, so no explicit setup is needed. Every message passes through Sanitize before
 * reaching disk, and failures are swallowed.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace LiveCaptionsTranslator.utils;

public static partial class DiagnosticLog
{
    public static string DirectoryPath { get; } = EchoAppData.PathFor("logs");

    private static readonly object Sync = new();
    /// <summary>
    /// The first eight hex characters of a fresh GUID, so entries from different runs on the same
    /// day can be told apart in one file.
    /// </summary>
    private static readonly string SessionId = Guid.NewGuid().ToString("N")[..8];
    private static bool initialized;

    /// <summary>
    /// Evaluated on every write in local time, so entries after midnight go to the next day's file.
    /// </summary>
    public static string CurrentFilePath =>
        Path.Combine(DirectoryPath, $"diagnostic-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Initialize()
    {
        lock (Sync)
        {
            if (initialized) return;
            initialized = true;
            Directory.CreateDirectory(DirectoryPath);
            DeleteExpiredFiles();
            string version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            // Calls WriteCore directly, since Write would re-enter Initialize; the lock is already
            // held here.
            WriteCore("INFO", "app", $"程序启动；版本={version}；系统={Environment.OSVersion}; 会话={SessionId}");
        }
    }

    public static void Info(string category, string message) => Write("INFO", category, message);
    public static void Warning(string category, string message) => Write("WARN", category, message);
    public static void Error(string category, string message, Exception? exception = null)
    {
        string detail = exception is null
            ? message
            : $"{message} | {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}";
        Write("ERROR", category, detail);
    }

    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        string sanitized = PrivateKeyRegex().Replace(value, "[PRIVATE KEY REDACTED]");
        // Example: {"password": "a b"} becomes {"password": "***"}, while password=a b later
        // becomes password=*** b, because \S+ stops at the first space.
        sanitized = QuotedSecretRegex().Replace(sanitized, "$1\"***\"");
        sanitized = ApiKeyRegex().Replace(sanitized, "$1***");
        sanitized = BearerRegex().Replace(sanitized, "$1***");
        sanitized = NamedSecretRegex().Replace(sanitized, "$1***");
        sanitized = QuerySecretRegex().Replace(sanitized, "$1***");
        return sanitized;
    }

    private static void Write(string level, string category, string message)
    {
        try
        {
            Initialize();
            lock (Sync) { WriteCore(level, category, message); }
        }
        catch
        {
            // Logging must never affect recognition or trigger recursive handling.
        }
    }

    private static void WriteCore(string level, string category, string message)
    {
        // Turning every line break into " | " keeps each entry on one line, including the stack
        // trace that Error appends.
        string sanitized = Sanitize(message)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace("\n", " | ", StringComparison.Ordinal);
        string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] [{SessionId}] [{category}] {sanitized}{Environment.NewLine}";
        File.AppendAllText(CurrentFilePath, line);
    }

    private static void DeleteExpiredFiles()
    {
        // Age is judged by the last write time in UTC, not by the date in the file name. Per-file
        // errors are ignored, so one locked file does not stop the sweep.
        DateTime cutoff = DateTime.UtcNow.AddDays(-14);
        foreach (string file in Directory.EnumerateFiles(DirectoryPath, "diagnostic-*.log"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
            }
            catch { }
        }
    }

    /// <summary>
    /// Keeps the prefix in group 1 and masks only runs of eight or more token characters, e.g.
    /// sk-abcdefgh12 becomes sk-***.
    /// </summary>
    [GeneratedRegex(@"(?i)(\bsk-(?:ws-)?)[A-Za-z0-9._\-]{8,}")]
    private static partial Regex ApiKeyRegex();
    [GeneratedRegex(@"(?i)((?:Bearer|Basic)\s+)[A-Za-z0-9._\-+/=]{8,}")]
    private static partial Regex BearerRegex();
    [GeneratedRegex(@"(?i)([""'](?:api[_ -]?key|secret[_ -]?key|access[_ -]?token|refresh[_ -]?token|device[_ -]?token|secret[_ -]?id|password|cookie|authorization)[""']\s*:\s*)(?:""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*')")]
    private static partial Regex QuotedSecretRegex();
    [GeneratedRegex(@"-----BEGIN (?:RSA |EC |ENCRYPTED )?PRIVATE KEY-----[\s\S]*?-----END (?:RSA |EC |ENCRYPTED )?PRIVATE KEY-----")]
    private static partial Regex PrivateKeyRegex();
    [GeneratedRegex(@"(?i)((?:api[_ -]?key|secret[_ -]?key|access[_ -]?token|refresh[_ -]?token|device[_ -]?token|secret[_ -]?id|password|cookie)\s*[:=]\s*)\S+")]
    private static partial Regex NamedSecretRegex();
    /// <summary>
    /// Masks a query value up to the next &amp; or whitespace.
    /// </summary>
    [GeneratedRegex(@"(?i)([?&](?:key|token|api_key|secret)=)[^&\s]+")]
    private static partial Regex QuerySecretRegex();
}
