using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GameVoiceCN.Tests;

/// <summary>The updater run as the main program starts it from MainWindow.Pages.CheckForUpdates.</summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("gvcn-updater-").FullName;
    private readonly string target;

    public UpdaterTests()
    {
        target = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        File.WriteAllText(Path.Combine(target, "GameVoiceCN.exe"), "old");
        File.WriteAllText(Path.Combine(target, "keep.txt"), "old");
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task InstallsThePackageAndRestartsTheApp()
    {
        // The fake exe writes restarted.txt beside itself, proving the restart ran from the target
        // folder.
        var package = Package(("GameVoiceCN.exe", "#!/bin/sh\necho ran > \"$(dirname \"$0\")/restarted.txt\"\n"), ("data/new.txt", "new"));
        var code = await RunAsync("--package", package, "--sha256", Sha256(package), "--target", target,
            "--process-id", ExitedProcessId().ToString(), "--restart", Path.Combine(target, "GameVoiceCN.exe"));

        Assert.Equal(0, code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "data", "new.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "keep.txt")));
        Assert.False(File.Exists(package));
        var restarted = Path.Combine(target, "restarted.txt");
        // The restart is launched without being awaited, so poll for up to 50 × 100 ms = 5 s.
        for (var i = 0; i < 50 && !File.Exists(restarted); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(restarted));
    }

    [Fact]
    public async Task InstallsIntoATargetGivenWithATrailingSeparator()
    {
        // No --sha256 is passed, so the hash check is optional.
        var package = Package(("GameVoiceCN.exe", "#!/bin/sh\n"));
        var code = await RunAsync("--package", package, "--target", target + Path.DirectorySeparatorChar,
            "--process-id", ExitedProcessId().ToString(), "--restart", Path.Combine(target, "GameVoiceCN.exe"));

        Assert.Equal(0, code);
        Assert.Equal("#!/bin/sh\n", File.ReadAllText(Path.Combine(target, "GameVoiceCN.exe")));
    }

    [Fact]
    public async Task RefusesMissingArgumentsAndMissingPackage()
    {
        Assert.Equal(2, await RunAsync("--package", "x.zip", "--target", target));
        Assert.Equal(2, await RunAsync("--package", "x.zip", "--target", target, "--process-id", "abc", "--restart", "GameVoiceCN.exe"));
        Assert.Equal(3, await RunAsync("--package", Path.Combine(root, "missing.zip"), "--target", target,
            "--process-id", "0", "--restart", Path.Combine(target, "GameVoiceCN.exe")));
    }

    [Theory]
    [InlineData("no-exe", 5)]
    [InlineData("hash-mismatch", 10)]
    [InlineData("outside-target", 10)]
    public async Task LeavesTheTargetUntouchedWhenThePackageIsRejected(string fault, int expected)
    {
        var package = fault switch
        {
            "no-exe" => Package(("data/new.txt", "new")),
            "outside-target" => Package(("GameVoiceCN.exe", "new"), ("../escaped.txt", "new")),
            _ => Package(("GameVoiceCN.exe", "new")),
        };
        // Sixty-four zeros is a well-formed SHA-256 hex digest that cannot match the package.
        var hash = fault == "hash-mismatch" ? new string('0', 64) : Sha256(package);
        var before = Snapshot();

        var code = await RunAsync("--package", package, "--sha256", hash, "--target", target,
            "--process-id", "0", "--restart", Path.Combine(target, "GameVoiceCN.exe"));

        Assert.Equal(expected, code);
        Assert.Equal(before, Snapshot());
        // The "../" entry would resolve into root, one level above target.
        Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
    }

    /// <summary>
    /// Sorted relative paths with their contents, so an unchanged tree compares equal whatever
    /// order GetFiles returns.
    /// </summary>
    private string Snapshot() => string.Join("|", Directory.GetFiles(target, "*", SearchOption.AllDirectories)
        .Order().Select(path => Path.GetRelativePath(target, path) + "=" + File.ReadAllText(path)));

    private string Package(params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            var entry = zip.CreateEntry(name);
            // Unix mode 100755 (regular file, rwxr-xr-x, parsed as octal) sits in the upper 16
            // bits, so the extracted GameVoiceCN.exe can run as a shell script.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(text);
        }
        return path;
    }

    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private static int ExitedProcessId()
    {
        // "true" exits at once, so the updater is handed the id of a process that is already gone
        // and need not wait.
        using var process = Process.Start("true")!;
        process.WaitForExit();
        return process.Id;
    }

    private static async Task<int> RunAsync(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameVoiceCN.Updater.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Fails the test with a TimeoutException after 60 s instead of hanging on a stuck updater.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return process.ExitCode;
    }
}
