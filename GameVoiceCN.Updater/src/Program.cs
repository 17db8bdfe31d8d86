/*
 * Installs an update from a zip package into a target directory, then restarts a program from that
 * directory. Arguments are parsed first. An optional SHA-256 check runs on the package stream, and
 * the updater waits for the given process to exit. The package is then extracted to a temporary
 * staging folder, and each file is copied over the target after any existing file is backed up. If
 * copying or restarting fails, Rollback walks the recorded relative paths to undo the changes.
 * Exit codes are 2 for bad arguments, 3 for a missing package or target, 4 for a wait timeout, 5
 * for a package without GameVoiceCN.exe, 10 for any exception (logged) and 0 for success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

sealed record Args(string Package, string Target, int ProcessId, string Restart, string? Sha256)
{
    public static Args? Parse(string[] values)
    {
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read as key/value pairs, so an unpaired trailing value is ignored and a
        // repeated key keeps its last value; for example, ["--target","a","--restart"] stores only
        // --target.
        for (var index = 0; index + 1 < values.Length; index += 2) parsed[values[index]] = values[index + 1];
        if (!parsed.TryGetValue("--package", out var package) || !parsed.TryGetValue("--target", out var target) ||
            !parsed.TryGetValue("--restart", out var restart) || !parsed.TryGetValue("--process-id", out var raw) ||
            !int.TryParse(raw, out var processId)) return null;
        // --sha256 is optional and stays null when absent, which skips the hash check.
        return new Args(package, target, processId, restart, parsed.GetValueOrDefault("--sha256"));
    }
}

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        var arguments = Args.Parse(args);
        if (arguments == null) return 2;
        var target = Path.GetFullPath(arguments.Target);
        var package = Path.GetFullPath(arguments.Package);
        if (!File.Exists(package) || !Directory.Exists(target)) return 3;
        try
        {
            // The single handle is shared only for reading, so the package cannot be rewritten
            // between the hash check and extraction.
            await using var packageStream = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (arguments.Sha256 is { } expected)
            {
                // Hashing reads the stream to its end, so the position is reset before the zip
                // reads it.
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(packageStream));
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新包在交接后发生变化，已停止安装。");
                packageStream.Position = 0;
            }
            // A process id of zero or less skips waiting entirely.
            if (arguments.ProcessId > 0)
            {
                try
                {
                    using var process = Process.GetProcessById(arguments.ProcessId);
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (ArgumentException) { }
                catch (TimeoutException) { return 4; }
            }
            var staging = Path.Combine(Path.GetTempPath(), "GameVoiceCN-update-" + Guid.NewGuid().ToString("N"));
            var extracted = Path.Combine(staging, "new");
            var backup = Path.Combine(staging, "backup");
            Directory.CreateDirectory(extracted); Directory.CreateDirectory(backup);
            // leaveOpen keeps packageStream alive so it can be disposed explicitly before the
            // package is deleted.
            using (var zip = new ZipArchive(packageStream, ZipArchiveMode.Read, true)) zip.ExtractToDirectory(extracted);
            var entries = Directory.GetFiles(extracted, "*", SearchOption.AllDirectories);
            if (!entries.Any(path => Path.GetFileName(path).Equals("GameVoiceCN.exe", StringComparison.OrdinalIgnoreCase)))
                return 5;
            var replaced = new List<string>();
            try
            {
                foreach (var entry in entries)
                {
                    var relative = Path.GetRelativePath(extracted, entry);
                    if (relative.StartsWith("..", StringComparison.Ordinal)) throw new InvalidDataException("更新包路径无效。");
                    var destination = Path.GetFullPath(Path.Combine(target, relative));
                    if (!destination.StartsWith(target, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包试图写入目标目录之外。");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (File.Exists(destination))
                    {
                        var backupPath = Path.Combine(backup, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                        File.Copy(destination, backupPath, true);
                    }
                    // The path is recorded before the copy, so a copy that fails partway is still
                    // restored or removed by Rollback.
                    replaced.Add(relative);
                    File.Copy(entry, destination, true);
                }
                var executable = Path.GetFullPath(arguments.Restart);
                // The restart executable must sit strictly inside the target, which is enforced by
                // appending a separator to the trimmed target path.
                if (!executable.StartsWith(Path.TrimEndingDirectorySeparator(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(executable)) throw new InvalidDataException("Restart executable is outside the target directory.");
                if (Process.Start(new ProcessStartInfo { FileName = executable, WorkingDirectory = target, UseShellExecute = true }) == null)
                    throw new InvalidOperationException("无法重新启动回音石。");
            }
            catch
            {
                Rollback(target, backup, replaced);
                // Rethrowing sends the error to the outer handler, which logs it and returns 10.
                throw;
            }
            try { Directory.Delete(staging, true); } catch (IOException) { }
            // The open handle would otherwise block deleting the package file.
            packageStream.Dispose();
            try { File.Delete(package); } catch (IOException) { }
            return 0;
        }
        catch (Exception exception)
        {
            // Each failure overwrites the same log file with a timestamp and the full exception
            // text.
            await File.WriteAllTextAsync(Path.Combine(Path.GetTempPath(), "GameVoiceCN-update-error.log"), $"{DateTimeOffset.Now:O}\n{exception}");
            return 10;
        }
    }

    /// <summary>
    /// Paths are undone newest first. A file with a backup is restored, while a file without one
    /// was newly added and is deleted. Per-file IO and access errors are swallowed so the remaining
    /// files are still processed.
    /// </summary>
    internal static void Rollback(string target, string backup, IEnumerable<string> replaced)
    {
        foreach (var relative in replaced.Reverse())
        {
            var current = Path.Combine(target, relative);
            var previous = Path.Combine(backup, relative);
            try
            {
                if (File.Exists(previous)) File.Copy(previous, current, true);
                else if (File.Exists(current)) File.Delete(current);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
