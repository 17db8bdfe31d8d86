using System.Windows;

namespace LiveCaptionsTranslator.presentation;

/// <summary>Resolved outer viewport and target anchor before top-edge rounding.</summary>
internal readonly record struct OverlayViewportBounds(double Top, double Height, double AnchorY);

/// <summary>Resolves an intrinsic overlay viewport inside the hosted client area.</summary>
internal static class OverlayViewportGeometry {
    /// <summary>Maps a monitor anchor to viewport bounds with a valid below-anchor vertical extent.</summary>
    internal static OverlayViewportBounds Resolve(
        Rect workArea,
        double requestedAnchor,
        double historyHeight,
        double fixedAbove,
        double belowAnchor) {
        // The 16 is the 8-unit margin kept at top and bottom; the floor of 1 keeps a tiny work
        // area from giving zero or negative height.
        double hostHeight = System.Math.Max(1, workArea.Height - 16);
        fixedAbove = System.Math.Clamp(fixedAbove, 0, hostHeight);
        // The part below the anchor may only use what the fixed part above leaves free, so the two
        // together never exceed the host height.
        belowAnchor = System.Math.Clamp(belowAnchor, 0, System.Math.Max(0, hostHeight - fixedAbove));
        double minimum = workArea.Top + 8 + fixedAbove;
        // If the below part leaves no room, maximum collapses to minimum and the anchor is pinned
        // there.
        double maximum = System.Math.Max(minimum, workArea.Bottom - 8 - belowAnchor);
        // A NaN or infinite anchor falls back to the middle of the allowed range.
        double anchor = double.IsFinite(requestedAnchor)
            ? System.Math.Clamp(requestedAnchor, minimum, maximum)
            : (minimum + maximum) / 2;
        double availableHistory = System.Math.Max(
            0,
            anchor - workArea.Top - 8 - fixedAbove);
        double desiredAbove = System.Math.Max(0, historyHeight);
        // Example: work area top 0, anchor 500, fixedAbove 40 leaves 452 for history; a 600
        // history is cut to 452.
        double height = System.Math.Min(desiredAbove, availableHistory)
            + fixedAbove
            + belowAnchor;
        // Top is measured so the anchor sits exactly belowAnchor above the bottom edge.
        return new OverlayViewportBounds(anchor - height + belowAnchor, height, anchor);
    }
}
