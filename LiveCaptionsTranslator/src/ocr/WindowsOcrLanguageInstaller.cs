/*
 * Installs a Windows OCR language capability through DISM in a second, UAC-elevated copy of the
 * same executable, and reports progress back to the unelevated client. InstallAsync creates a
 * named pipe with a restricted ACL, launches the helper with the capability tag and pipe name,
 * then reads one JSON OcrInstallProgress per line until one is marked Complete. RunHelper
 * validates its arguments and admin role, connects to that pipe, and runs DismAddCapability while
 * streaming progress. Cancellation goes the other way: the client writes a "cancel" line, which
 * the helper turns into the DISM cancel event.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;

namespace LiveCaptionsTranslator.ocr;

/// <summary>Installs the missing Windows OCR language feature in an elevated helper process.</summary>
internal static class WindowsOcrLanguageInstaller
{
    /// <summary>
    /// First argument that IsHelperInvocation and RunHelper check; InstallAsync passes it, the tag
    /// and the pipe name, in that order.
    /// </summary>
    private const string HelperArgument = "--install-windows-ocr";
    /// <summary>
    /// RunHelper accepts only pipe names made of this prefix plus a GUID in "N" format (32 hex
    /// digits, no dashes).
    /// </summary>
    private const string PipePrefix = "Echo.OcrSetup.";
    private const string OnlineImage = @"DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";

    /// <summary>
    /// Must stay referenced while DISM may call it; see the GC.KeepAlive after DismAddCapability.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DismProgress(uint current, uint total, IntPtr userData);

    [DllImport("DismApi.dll", CharSet = CharSet.Unicode, EntryPoint = "DismInitialize")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismInitialize(int level, string? logPath, string? scratch);

    [DllImport("DismApi.dll", CharSet = CharSet.Unicode, EntryPoint = "DismOpenSession")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismOpenSession(string image, string? windows, string? systemDrive, out uint session);

    [DllImport("DismApi.dll", EntryPoint = "DismCloseSession")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismCloseSession(uint session);

    [DllImport("DismApi.dll", EntryPoint = "DismShutdown")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismShutdown();

    [DllImport("DismApi.dll", CharSet = CharSet.Unicode, EntryPoint = "DismAddCapability")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismAddCapability(
        uint session,
        string name,
        [MarshalAs(UnmanagedType.Bool)] bool limitAccess,
        IntPtr sourcePaths,
        uint count,
        IntPtr cancelEvent,
        DismProgress? progress,
        IntPtr userData);

    /// <summary>Whether <paramref name="args"/> select the elevated setup helper.</summary>
    internal static bool IsHelperInvocation(IReadOnlyList<string> args) =>
        args.Count > 0 && args[0] == HelperArgument;

    /// <summary>Starts the elevated helper and relays its progress until it reports a final status.</summary>
    internal static async Task<OcrInstallProgress> InstallAsync(
        string language,
        IProgress<OcrInstallProgress> progress,
        CancellationToken token)
    {
        // A language without a capability tag is rejected before any pipe or process is created.
        var capability = WindowsOcrLanguage.CapabilityTag(language)
            ?? throw new InvalidOperationException("Windows 暂不支持自动准备这个语言的文字识别组件。");
        token.ThrowIfCancellationRequested();
        // A fresh GUID gives each install its own pipe, so concurrent or repeated attempts do not
        // collide.
        var pipeName = PipePrefix + Guid.NewGuid().ToString("N");

        // The server pipe exists before the helper starts, so the helper's 15-second connect can
        // succeed.
        using var pipe = CreateProgressPipe(pipeName);
        var executable = Environment.ProcessPath;
        if (executable is null)
            throw new InvalidOperationException("无法定位客户端安装目录。");
        // Elevate the exact running client executable, never an OCR native host found via PATH.
        if (!Path.GetFileName(executable).Equals("GameVoiceCN.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请从完整客户端运行组件安装。");
        // ShellExecute with the "runas" verb is what triggers the UAC prompt; ArgumentList handles
        // quoting of the three arguments.
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var arg in new[] { HelperArgument, capability, pipeName })
            startInfo.ArgumentList.Add(arg);

        progress.Report(new OcrInstallProgress("请在 Windows 提示中允许安装组件"));
        Process? started;
        try
        {
            started = Process.Start(startInfo);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new OcrInstallProgress(
                "尚未安装",
                null,
                true,
                false,
                false,
                "你取消了 Windows 安装确认，可以重新尝试。");
        }

        using var process = started
            ?? throw new InvalidOperationException("Windows 组件安装进程未启动。");
        // The helper gets 30 seconds to connect; a timeout becomes TimeoutException, while caller
        // cancellation propagates as OperationCanceledException.
        using var connectDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var linkedConnect = CancellationTokenSource.CreateLinkedTokenSource(connectDeadline.Token, token);
        try
        {
            await pipe.WaitForConnectionAsync(linkedConnect.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("无法连接 Windows 组件安装进程，请重新尝试。");
        }

        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
        {
            AutoFlush = true,
        };
        // The lock keeps a cancel write from the token callback from interleaving with any other
        // write on the same writer.
        var sync = new object();
        void RequestCancel()
        {
            try
            {
                lock (sync)
                    writer.WriteLine("cancel");
            }
            catch (IOException)
            {
                // The helper may already have exited and closed its end of the pipe.
            }
            catch (InvalidOperationException)
            {
                // The helper closes its end after converting cancellation into an Error status.
            }
        }
        // Cancelling the caller's token only asks the helper to stop; reading continues so the
        // helper's final Error status can still arrive.
        using var cancelOnAppExit = token.Register(RequestCancel);
        using var lifetimeDeadline = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        using var cancelGrace = new CancellationTokenSource();
        // After caller cancellation the read loop gets a 20-second grace period before it is
        // forced to stop.
        using var cancelGraceRegistration = token.Register(() => cancelGrace.CancelAfter(TimeSpan.FromSeconds(20)));
        // Without cancellation, the read loop is cut off after 30 minutes.
        using var linkedLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetimeDeadline.Token, cancelGrace.Token);
        OcrInstallProgress? terminal = null;
        try
        {
            while (true)
            {
                var line = await reader.ReadLineAsync(linkedLifetime.Token).ConfigureAwait(false);
                // EOF before any Complete update leaves terminal null, which becomes the
                // interrupted IOException below.
                if (line is null)
                    break;
                // Each line is one serialized OcrInstallProgress; a line that deserializes to null
                // aborts the install with IOException.
                var update = JsonSerializer.Deserialize<OcrInstallProgress>(line)
                    ?? throw new IOException("安装状态无效。");
                progress.Report(update);
                if (update.Complete)
                {
                    terminal = update;
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Sends "cancel" again; this matters for the 30-minute deadline, where the caller
            // never cancelled.
            RequestCancel();
            // Preserve the caller's cancellation contract; otherwise this is the safety deadline.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("Windows 组件安装用时过长，已请求停止；请稍后重试。");
        }

        // Even if a terminal status was read after the caller cancelled, the caller still gets
        // cancellation rather than a result.
        token.ThrowIfCancellationRequested();
        return terminal ?? throw new IOException("Windows 组件安装中断，请重试。");
    }

    /// <summary>Runs inside the UAC-elevated copy of this executable.</summary>
    internal static int RunHelper(IReadOnlyList<string> args)
    {
        // All four checks must pass: exactly three arguments, the helper flag first, an allowed
        // capability tag, and a prefixed GUID pipe name.
        if (args.Count != 3 || !IsHelperInvocation(args) ||
            !WindowsOcrLanguage.IsAllowedCapabilityTag(args[1]) ||
            !args[2].StartsWith(PipePrefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(args[2][PipePrefix.Length..], "N", out _))
        {
            // Exit codes here are 10 for bad arguments, 11 when not running as Administrator, 12
            // when the connected helper throws; the helper's own 0 or 1 is returned otherwise.
            return 10;
        }

        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            return 11;

        try
        {
            return RunConnectedHelperAsync(args[1], args[2]).GetAwaiter().GetResult();
        }
        catch
        {
            return 12;
        }
    }

    // Accept only the unelevated client user, Administrators and SYSTEM; CREATOR OWNER is meaningless to a UAC pipe client.
    internal static NamedPipeServerStream CreateProgressPipe(string pipeName)
    {
        var security = new PipeSecurity();
        // Protects the ACL from inherited rules, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        // Network logons are denied outright, whatever else matches them.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        // The current user's SID is taken from the unelevated client process that creates the
        // pipe, so the elevated helper running as that user can open it.
        using var identity = WindowsIdentity.GetCurrent();
        var allowed = new[]
        {
            identity.User!,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        };
        foreach (var sid in allowed)
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));

        // Only one server instance is allowed, so a second process cannot host a pipe under the
        // same name.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 4096,
            outBufferSize: 4096,
            security);
    }

    private static async Task<int> RunConnectedHelperAsync(string tag, string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits at most 15,000 ms for the client's server pipe; a timeout throws and RunHelper
        // maps it to exit code 12.
        await pipe.ConnectAsync(15_000).ConfigureAwait(false);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
        {
            AutoFlush = true,
        };
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        using var cancelEvent = new ManualResetEvent(false);
        using var readLifetime = new CancellationTokenSource();
        var sendSync = new object();
        // A failed write means the client is gone, so the DISM operation is cancelled rather than
        // left running unobserved.
        void Send(OcrInstallProgress update)
        {
            try
            {
                lock (sendSync)
                    writer.WriteLine(JsonSerializer.Serialize(update));
            }
            catch (IOException)
            {
                // If the app is gone, the administrative operation must fail safely.
                cancelEvent.Set();
            }
        }

        // Background reader that waits for one line; "cancel", EOF or an I/O error all set the
        // cancel event that DISM polls.
        var cancelReader = Task.Run(async () =>
        {
            try
            {
                var line = await reader.ReadLineAsync(readLifetime.Token).ConfigureAwait(false);
                // EOF is a closed pipe, not a successful cancellation request.
                if (line is null || line == "cancel") cancelEvent.Set();
            }
            catch (OperationCanceledException)
            {
                // The helper completed first; there is no cancel line to observe.
            }
            catch (IOException)
            {
                cancelEvent.Set();
            }
        });
        var initialized = false;
        // Zero doubles as "no session opened", which the finally block relies on.
        uint session = 0;
        try
        {
            Send(new OcrInstallProgress("正在准备 Windows 文字识别组件"));
            Marshal.ThrowExceptionForHR(DismInitialize(0, null, null));
            initialized = true;
            Marshal.ThrowExceptionForHR(DismOpenSession(OnlineImage, null, null, out session));
            // Checks for cancellation before starting the long DISM call.
            if (cancelEvent.WaitOne(0)) throw new OperationCanceledException();

            var lastPercent = -1;
            DismProgress callback = (current, total, _) =>
            {
                if (total == 0) return;
                // The 64-bit multiply avoids uint overflow; for example current 37 and total 200
                // give 3700 / 200 = 18 percent, capped at 100.
                var percent = (int)Math.Min(100, current * 100UL / total);
                // Only changes in whole percent are sent, which limits pipe traffic from frequent
                // callbacks.
                if (percent == lastPercent) return;
                lastPercent = percent;
                Send(new OcrInstallProgress("正在下载并安装文字识别组件", percent));
            };
            // The blocking native call runs on a pool thread; the cancel event's raw handle lets
            // DISM stop when the event is set.
            var result = await Task.Run(() => DismAddCapability(
                    session,
                    "Language.OCR~~~" + tag + "~0.0.1.0",
                    false,
                    IntPtr.Zero,
                    0,
                    cancelEvent.SafeWaitHandle.DangerousGetHandle(),
                    callback,
                    IntPtr.Zero))
                .ConfigureAwait(false);
            // Keeps the delegate alive until DISM has returned, so the native side never calls a
            // collected callback.
            GC.KeepAlive(callback);
            // A cancel during the call counts as cancellation even if DISM returned a result code.
            if (cancelEvent.WaitOne(0)) throw new OperationCanceledException();
            // Both the HRESULT-wrapped and raw forms of this code are treated as success that
            // needs a Windows restart.
            var restart = result == unchecked((int)0x80070BC2) || result == 0x00000BC2;
            if (!restart) Marshal.ThrowExceptionForHR(result);
            // This update sets Complete, which ends the client's read loop.
            Send(new OcrInstallProgress(restart ? "安装完成，需要重新启动 Windows" : "组件安装完成，正在确认可用性", 100, true, true, restart));
            return 0;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, is reported as a completed, unsuccessful
            // status, so the client's read loop ends with a terminal result.
            Send(new OcrInstallProgress(
                "安装未完成",
                null,
                true,
                false,
                false,
                ex is OperationCanceledException
                    ? "已取消安装。"
                    : $"Windows 无法完成组件安装（0x{ex.HResult:X8}），请检查网络与 Windows 更新后重试。"));
            return 1;
        }
        finally
        {
            // The session is closed before DismShutdown, and each step runs only if its setup
            // succeeded.
            if (session != 0) DismCloseSession(session);
            if (initialized) DismShutdown();
            // Stops the background reader and awaits it before the reader and pipe are disposed.
            readLifetime.Cancel();
            await cancelReader.ConfigureAwait(false);
        }
    }
}
