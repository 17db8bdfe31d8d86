/*
 * Gives windows and borders a rounded, frameless look. ClipToRadius clips a Border to a rounded
 * rectangle and recomputes the clip on load and on every resize. AttachWindow waits until the
 * native window exists. It then hooks its message loop, removes the standard frame and background,
 * adjusts any WindowChrome already set, sets two DWM attributes and attaches EchoShellShadow. In
 * the hook, windows with ResizeMode.CanMinimize first lose resizing and maximizing. All windows
 * then have their maximized bounds kept inside the monitor work area.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace LiveCaptionsTranslator.presentation;

/// <summary>Clips a border to its own rounded rectangle.</summary>
public static class RoundedSurface {
    public const double Radius = 36;
    public const double CardRadius = 24;
    public static readonly DependencyProperty ClipToRadiusProperty =
        DependencyProperty.RegisterAttached("ClipToRadius", typeof(bool), typeof(RoundedSurface), new(false, Changed));

    public static bool GetClipToRadius(DependencyObject value) => (bool)value.GetValue(ClipToRadiusProperty);
    public static void SetClipToRadius(DependencyObject value, bool enabled) => value.SetValue(ClipToRadiusProperty, enabled);

    private static void Changed(DependencyObject value, DependencyPropertyChangedEventArgs args) {
        if (value is not Border border) {
            return;
        }
        // Detaching before attaching keeps one subscription per event. Turning the property off
        // removes the clip.
        border.Loaded -= Update;
        border.SizeChanged -= Update;
        if ((bool)args.NewValue) {
            border.Loaded += Update;
            border.SizeChanged += Update;
            // Handles a border that is already laid out. Before layout its size is zero, so Apply
            // returns and the Loaded handler does the work.
            Apply(border);
        } else {
            border.ClearValue(UIElement.ClipProperty);
        }
    }

    /// <summary>
    /// One handler serves both Loaded and SizeChanged, because SizeChangedEventArgs derives from
    /// RoutedEventArgs.
    /// </summary>
    private static void Update(object sender, RoutedEventArgs args) => Apply((Border)sender);

    private static void Apply(Border border) {
        if (border.ActualWidth <= 0 || border.ActualHeight <= 0) {
            return;
        }
        // Only the top-left corner radius is used, capped at half the shorter side. For a 100×40
        // border with radius 36: min(36, 40/2) = 20.
        double radius = Math.Min(border.CornerRadius.TopLeft, Math.Min(border.ActualWidth, border.ActualHeight) / 2);
        var geometry = new RectangleGeometry(new(0, 0, border.ActualWidth, border.ActualHeight), radius, radius);
        // Freezing makes the geometry unchangeable, so it can be assigned as the Clip without
        // change tracking.
        geometry.Freeze();
        border.Clip = geometry;
    }

    public static void AttachWindow(Window window) {
        // The handle is read inside SourceInitialized because the HWND exists only from that point
        // on.
        window.SourceInitialized += delegate(object? _, EventArgs _) {
            nint handle = new WindowInteropHelper(window).Handle;
            HwndSource? source = HwndSource.FromHwnd(handle);
            // The hook is kept in a variable so the same delegate instance can be removed when the
            // window closes. It reads ResizeMode from the window on every message.
            HwndSourceHook fixedWindowHook = (nint hwnd, int message, nint wParam, nint lParam, ref bool handled) =>
                KeepWindowFixed(window, hwnd, message, wParam, lParam, ref handled);
            source?.AddHook(fixedWindowHook);
            window.Closed += delegate { source?.RemoveHook(fixedWindowHook); };
            // SetCurrentValue changes the effective value without replacing bindings or local
            // values set on these properties.
            window.SetCurrentValue(Window.WindowStyleProperty, WindowStyle.None);
            window.SetCurrentValue(Control.BackgroundProperty, Brushes.Transparent);
            window.SetCurrentValue(Control.BorderThicknessProperty, new Thickness(0));
            WindowChrome? existingChrome = WindowChrome.GetWindowChrome(window);
            if (existingChrome is not null) {
                // Edits a copy, because chrome set through a style can be frozen.
                var chrome = (WindowChrome)existingChrome.CloneCurrentValue();
                chrome.GlassFrameThickness = new Thickness(0);
                chrome.CornerRadius = new CornerRadius(72);
                // Windows that cannot be resized get no resize border and no caption area.
                if (window.ResizeMode == ResizeMode.CanMinimize) {
                    chrome.ResizeBorderThickness = new Thickness(0);
                    chrome.CaptionHeight = 0;
                    chrome.UseAeroCaptionButtons = false;
                }
                WindowChrome.SetWindowChrome(window, chrome);
            }
            // Sets the native surface's clear colour to match the transparent WPF background.
            HwndTarget? target = HwndSource.FromHwnd(handle)?.CompositionTarget;
            if (target is not null) {
                target.BackgroundColor = Colors.Transparent;
            }
            int renderingPolicy = 1; // DWMNCRP_DISABLED
            DwmSetWindowAttribute(handle, 2, ref renderingPolicy, 4);
            int borderColor = -2; // DWMWA_COLOR_NONE
            DwmSetWindowAttribute(handle, 34, ref borderColor, 4);
            EchoShellShadow.Attach(window);
        };
    }
    /// <summary>
    /// These structs follow the Win32 POINT, MINMAXINFO, MONITORINFO and RECT field order.
    /// Marshalling relies on the default sequential layout.
    /// </summary>
    private struct NativePoint { public int X; public int Y; public NativePoint(int x, int y) { X = x; Y = y; } }
    private struct MinMaxInfo { public NativePoint Reserved; public NativePoint MaxSize; public NativePoint MaxPosition; public NativePoint MinTrackSize; public NativePoint MaxTrackSize; }
    private struct MonitorInfo { public int Size; public NativeRect Monitor; public NativeRect Work; public uint Flags; }
    private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }

    private static nint KeepWindowFixed(Window window, nint hwnd, int message, nint wParam, nint lParam, ref bool handled) {
        if (window.ResizeMode == ResizeMode.CanMinimize) {
            // WM_STYLECHANGING for GWL_STYLE: strip WS_THICKFRAME and WS_MAXIMIZEBOX from the new style.
            if (message == 0x7C && wParam.ToInt64() == -16 && lParam != 0) {
                // Offset 4 skips the old-style int in the structure that lParam points to, so this
                // reads and rewrites the new style.
                int style = Marshal.ReadInt32(lParam, 4);
                Marshal.WriteInt32(lParam, 4, style & ~0x50000);
            }
            // WM_SYSCOMMAND with SC_SIZE or SC_MAXIMIZE.
            bool sizing = message == 0x112;
            if (sizing) {
                // The low four bits of a system command are used by the system, so they are masked
                // off before comparing.
                long command = wParam.ToInt64() & 0xFFF0;
                sizing = command == 0xF000 || command == 0xF030;
            }
            // WM_NCLBUTTONDBLCLK on HTCAPTION.
            if (sizing || (message == 0xA3 && wParam.ToInt64() == 2)) {
                // Returning 0 as handled keeps the default window procedure from ever seeing the
                // resize or maximize request.
                handled = true;
                return 0;
            }
        }
        // Every message reaches this point unless it was handled above, whatever the window's
        // ResizeMode.
        return KeepMaximizedInWorkArea(hwnd, message, wParam, lParam, ref handled);
    }

    private static nint KeepMaximizedInWorkArea(nint hwnd, int message, nint wParam, nint lParam, ref bool handled) {
        // WM_GETMINMAXINFO: keep the maximized bounds within the monitor's work area.
        if (message == 0x24) {
            nint monitor = MonitorFromWindow(hwnd, utils.WindowsAPI.MONITOR_DEFAULTTONEAREST);
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            // On failure, returns without setting handled, so default processing fills in the
            // limits.
            if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) {
                return 0;
            }
            var limits = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            // MaxPosition is relative to the monitor's origin, so it is the work area's offset
            // within the monitor. For a monitor at (1920, 0) with work area 1920,0 to 3840,1040,
            // this gives MaxPosition (0, 0) and MaxSize 1920×1040.
            limits.MaxPosition = new NativePoint(
                info.Work.Left - info.Monitor.Left, info.Work.Top - info.Monitor.Top);
            limits.MaxSize = new NativePoint(
                info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top);
            Marshal.StructureToPtr(limits, lParam, false);
            handled = true;
        }
        return 0;
    }

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);
}
