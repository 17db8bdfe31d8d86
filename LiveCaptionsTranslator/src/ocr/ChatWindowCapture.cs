/*
 * Turns a rectangle the user drew on screen into a capture region stored relative to a game
 * window's client area, then finds that region again on the foreground window, grabs its pixels
 * and decides when to run recognition. Select records the owning process, the client size and the
 * offset; TryLocate later checks the foreground window against those values and returns the
 * region's screen origin. Capture reads those screen pixels into a frame with an edge mask.
 * OcrFrameSchedule receives a frame version and a time on each Observe and gates recognition runs,
 * and MarkStarted must follow each run it approves.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace LiveCaptionsTranslator.ocr;

public sealed record ChatCaptureRegion(string GameId, string ProcessName, int WindowWidth, int WindowHeight,
    int X, int Y, int Width, int Height);

public static class ChatWindowCapture
{
    public struct Point { public int X, Y; }
    public struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr handle, uint flags);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr handle, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr handle, ref Point point);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr handle);
    /// <summary>
    /// Sets the calling thread's DPI awareness context for the lifetime of a using block and
    /// restores the previous context on Dispose; if the entry point is missing, nothing is changed
    /// and nothing is restored.
    /// </summary>
    private sealed class PhysicalPixels : IDisposable
    {
        private readonly IntPtr previous;
        public PhysicalPixels() { try { previous = SetThreadDpiAwarenessContext((IntPtr)(-4)); } catch (EntryPointNotFoundException) { } }
        public void Dispose() { if (previous != 0) SetThreadDpiAwarenessContext(previous); }
    }

    public static ChatCaptureRegion Select(string game, int x, int y, int width, int height)
    {
        using var guard = new PhysicalPixels();
        // The window is found from the centre of the selection, so the region belongs to whichever
        // window lies under that point, even if the edges cross other windows.
        var center = new Point { X = x + width / 2, Y = y + height / 2 };
        var handle = GetAncestor(WindowFromPoint(center), 2);
        GetWindowThreadProcessId(handle, out var processId);
        // Rejects a selection that lands on this application's own window, or one where no window
        // or client rectangle could be found.
        if (processId == Environment.ProcessId || handle == 0 || !GetClientRect(handle, out var client))
            throw new InvalidOperationException("请框选游戏窗口中的聊天区域。");
        using var process = Process.GetProcessById((int)processId);
        var name = process.ProcessName;
        if (name is "explorer" or "dwm") throw new InvalidOperationException("请选择游戏聊天框，不要选择桌面。");
        var origin = new Point();
        ClientToScreen(handle, ref origin);
        // Offsets are stored relative to the client origin. For example, with the client at screen
        // (100,50) and a selection at (300,400), the region is X=200, Y=350.
        var region = new ChatCaptureRegion(game, process.ProcessName, client.Right, client.Bottom,
            x - origin.X, y - origin.Y, width, height);
        if (region.X < 0 || region.Y < 0 || region.X + width > client.Right || region.Y + height > client.Bottom)
            throw new InvalidOperationException("聊天区域必须完整位于同一个游戏窗口内。");
        return region;
    }

    public static bool TryLocate(ChatCaptureRegion region, out Point origin, out string reason)
        => TryLocate(region, out origin, out reason, out _);
    public static bool TryLocate(ChatCaptureRegion region, out Point origin, out string reason, out IntPtr handle)
    {
        using var guard = new PhysicalPixels();
        handle = 0; origin = new Point();
        reason = "切回游戏窗口后继续识别聊天。";
        // Besides bounds, size is limited to 30..2500 by 20..1500, and the region must fit inside
        // the recorded client size.
        if (region.X < 0 || region.Y < 0 || region.Width < 30 || region.Height < 20 || region.Width > 2500 || region.Height > 1500 || region.X + region.Width > region.WindowWidth || region.Y + region.Height > region.WindowHeight)
        { reason = "聊天区域无效，请重新选择。"; return false; }
        // Only the foreground window is checked. If another window has focus, the call fails with
        // the default reason asking the user to switch back.
        handle = GetForegroundWindow();
        uint pid;
        GetWindowThreadProcessId(handle, out pid);
        try
        {
            using var process = Process.GetProcessById((int)pid);
            if (IsIconic(handle) || process.ProcessName != region.ProcessName)
            { return false; }
            // A client size that differs from the one recorded at selection time invalidates the
            // stored offsets, so the region is refused instead of being shifted.
            if (!GetClientRect(handle, out var client) || client.Right != region.WindowWidth || client.Bottom != region.WindowHeight)
            { reason = "游戏窗口尺寸已变化，请重新选择聊天区域。"; return false; }
            if (!ClientToScreen(handle, ref origin))
                return false;
            origin.X += region.X; origin.Y += region.Y;
            return true;
        }
        catch
        { return false; }
    }
}

public sealed record ChatOcrFrame(int Width, int Height, byte[] Pixels, byte[] Edges);

public static class ChatFrameCapture
{
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public uint Size; public int Width, Height; public ushort Planes, Bits;
        public uint Compression, ImageSize; public int XMeter, YMeter; public uint Used, Important;
    }
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr to, int x, int y, int width, int height, IntPtr from, int sx, int sy, uint flags);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint first, uint lines, byte[] bits, ref BitmapInfo info, uint usage);

    /// <summary>
    /// Copies a screen rectangle in physical coordinates into a top-down 32-bit buffer; every GDI
    /// object is released in the finally block in reverse order of creation.
    /// </summary>
    public static ChatOcrFrame Capture(int x, int y, int width, int height)
    {
        if (width is < 10 or > 2500 || height is < 10 or > 1500) throw new ArgumentOutOfRangeException(nameof(width));
        IntPtr old = SetThreadDpiAwarenessContext(-4), screen = IntPtr.Zero, dc = IntPtr.Zero, bitmap = IntPtr.Zero, previous = IntPtr.Zero;
        try
        {
            screen = GetDC(0); dc = CreateCompatibleDC(screen); bitmap = CreateCompatibleBitmap(screen, width, height);
            if (screen == 0 || dc == 0 || bitmap == 0) throw new Win32Exception();
            previous = SelectObject(dc, bitmap);
            if (!BitBlt(dc, 0, 0, width, height, screen, x, y, 0x40CC0020)) throw new Win32Exception();
            SelectObject(dc, previous); previous = 0;
            // The size limits above keep this at most 2500*1500*4 = 15,000,000 bytes, so the
            // checked multiply cannot overflow.
            var pixels = new byte[checked(width * height * 4)];
            // A negative height asks for rows from the top down, so row 0 of the buffer is the top
            // of the screen area.
            var info = new BitmapInfo { Size = 40, Width = width, Height = -height, Planes = 1, Bits = 32 };
            // GetDIBits returns the number of lines copied; anything other than the full height
            // counts as failure.
            if (GetDIBits(screen, bitmap, 0, (uint)height, pixels, ref info, 0) != height) throw new Win32Exception();
            return new ChatOcrFrame(width, height, pixels, TextEdges(pixels, width, height));
        }
        finally
        {
            if (previous != 0) SelectObject(dc, previous);
            if (bitmap != 0) DeleteObject(bitmap); if (dc != 0) DeleteDC(dc);
            if (screen != 0) ReleaseDC(0, screen);
            if (old != 0) SetThreadDpiAwarenessContext(old);
        }
    }
    /// <summary>
    /// Marks bright pixels with a sharp drop in brightness to their left or right. Brightness is
    /// the mean of the first three bytes. Example: v=200 and l=170 give 30 &gt; 22, so the pixel is
    /// marked. The outer rows and columns stay 0.
    /// </summary>
    public static byte[] TextEdges(byte[] pixels, int width, int height)
    {
        var edges = new byte[width * height];
        for (var y = 1; y < height - 1; y++)
        for (var x = 1; x < width - 1; x++)
        {
            var i = (y * width + x) * 4;
            var v = (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3;
            var l = (pixels[i - 4] + pixels[i - 3] + pixels[i - 2]) / 3;
            var r = (pixels[i + 4] + pixels[i + 5] + pixels[i + 6]) / 3;
            if (v > 130 && (v - l > 22 || v - r > 22)) edges[y * width + x] = 1;
        }
        return edges;
    }
    /// <summary>
    /// Treats two masks as equal when at most 4 bytes differ; the fifth difference returns false. A
    /// null first array never counts as equal.
    /// </summary>
    public static bool Same(byte[] a, byte[] b)
    {
        if (a == null || a.Length != b.Length) return false;
        var changed = 0;
        for (var i = 0; i < a.Length; i++) if (a[i] != b[i] && ++changed > 4) return false;
        return true;
    }
}

public sealed class OcrFrameSchedule
{
    private long? observed, recognized, firstChange, lastChange, lastRun;
    private int retries;
    public bool IsStable { get; private set; }
    public string Decision { get; private set; } = "reset";
    public void Reset() { observed = recognized = firstChange = lastChange = lastRun = null; retries = 0; IsStable = false; Decision = "reset"; }
    /// <summary>
    /// Times are compared as plain numbers. A change counts as stable after 150 units with no new
    /// version, runs are at least 500 apart, and a version that keeps changing is still run 500
    /// after its first change.
    /// </summary>
    public bool Observe(long version, long now, bool needsConfirmation)
    {
        // A new version restarts the stability timer. It keeps the first-change time until
        // MarkStarted clears it, and it resets the retry count.
        if (observed != version) { observed = version; lastChange = now; firstChange ??= now; retries = 0; }
        IsStable = now - (lastChange ?? now) >= 150;
        if (lastRun is { } last && now - last < 500) return Decide(false, "minimum_interval");
        // An already recognized version is only rerun when confirmation is requested: every 500
        // for the first two retries, then every 5000.
        if (recognized == version) return Decide(needsConfirmation && lastRun != null && (retries < 2 ? now - lastRun.Value >= 500 : now - lastRun.Value >= 5000), !needsConfirmation ? "unchanged_frame" : retries < 2 ? "confirmation_recheck" : "confirmation_backoff");
        // Example: version 7 first seen at 1000 is not run at 1100 but is run at 1150 as stable.
        // If versions keep changing, the run comes at 1500 through the deadline.
        return Decide(IsStable || now - (firstChange ?? now) >= 500, IsStable ? "stable_changed_frame" : "waiting_stability_or_change_deadline");
    }
    private bool Decide(bool run, string reason) { Decision = reason; return run; }
    public void MarkStarted(long version, long now)
    {
        // Repeat runs on the same version count as retries, which switches Observe to the 5000
        // backoff after two of them; a new version starts again from zero.
        retries = recognized == version ? retries + 1 : 0;
        recognized = version; lastRun = now; firstChange = null;
    }
}
