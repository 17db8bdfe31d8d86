/*
 * Saves and restores window bounds in Setting.WindowBounds, keyed by a caller-given key or the
 * window's type name. SaveState stores RestoreBounds as invariant-culture text and saves the
 * settings. LoadState parses that text back and returns Rect.Empty if the window, the settings or
 * the entry is missing, or if the text is malformed. RestoreState ignores an empty rect, applies
 * the size only for manually sized windows, and keeps the position inside the virtual screen.
 */
using System.Windows;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.utils;

public static class WindowHandler
{
    public static Rect SaveState(Window? window, Setting? setting)
    {
        // A null window yields a null key, and the overload below then returns Rect.Empty.
        return SaveState(window, setting, window?.GetType().Name);
    }

    public static Rect SaveState(Window? window, Setting? setting, string? stateKey)
    {
        if (window == null || setting == null)
        {
            return Rect.Empty;
        }

        // A blank key falls back to the type name the same way LoadState does, so both reach the
        // same entry.
        string key = string.IsNullOrWhiteSpace(stateKey) ? window.GetType().Name : stateKey!;
        // RestoreBounds keeps the normal size and position even while the window is maximized or
        // minimized; the regex truncates decimals rather than rounding them, so 123.456789 becomes
        // 123.4.
        setting.WindowBounds[key] = System.Text.RegularExpressions.Regex.Replace(
            window.RestoreBounds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            @"(\d+\.\d{1})\d+",
            "$1");
        setting.Save();
        return window.RestoreBounds;
    }

    public static Rect LoadState(Window? window, Setting? setting)
    {
        return LoadState(window, setting, window?.GetType().Name);
    }

    public static Rect LoadState(Window? window, Setting? setting, string? stateKey)
    {
        if (window == null || setting == null)
        {
            return Rect.Empty;
        }

        string key = string.IsNullOrWhiteSpace(stateKey) ? window.GetType().Name : stateKey!;
        if (!setting.WindowBounds.TryGetValue(key, out string? boundsString))
        {
            return Rect.Empty;
        }

        try
        {
            // Only FormatException is treated as having no saved state.
            return Rect.Parse(boundsString);
        }
        catch (FormatException)
        {
            return Rect.Empty;
        }
    }

    public static void RestoreState(Window? window, Rect bound)
    {
        if (window == null || bound.IsEmpty)
        {
            return;
        }

        double width = window.Width;
        double height = window.Height;

        // SizeToContent 已接管尺寸时,旧尺寸不能再把长文本或窗口缩窄。
        if (window.SizeToContent == SizeToContent.Manual)
        {
            // Non-finite or non-positive saved sizes keep the window's current size.
            if (double.IsFinite(bound.Width) && bound.Width > 0)
            {
                width = bound.Width;
            }

            if (double.IsFinite(bound.Height) && bound.Height > 0)
            {
                height = bound.Height;
            }

            window.Width = width;
            window.Height = height;
        }

        double screenLeft = SystemParameters.VirtualScreenLeft;
        double screenTop = SystemParameters.VirtualScreenTop;
        double screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
        double screenBottom = screenTop + SystemParameters.VirtualScreenHeight;
        // The window's right edge stays on screen, and a window wider than the screen is pinned to
        // the left edge. Example: a 0–1920 screen, a width of 800 and a saved Left of 1500 give a
        // Left of 1120.
        double maxLeft = Math.Max(screenLeft, screenRight - width);
        double maxTop = Math.Max(screenTop, screenBottom - height);
        // A non-finite saved coordinate moves the window to that edge of the virtual screen.
        double restoredLeft = double.IsFinite(bound.Left)
            ? Math.Clamp(bound.Left, screenLeft, maxLeft)
            : screenLeft;
        double restoredTop = double.IsFinite(bound.Top)
            ? Math.Clamp(bound.Top, screenTop, maxTop)
            : screenTop;
        window.Left = restoredLeft;
        window.Top = restoredTop;
    }
}
