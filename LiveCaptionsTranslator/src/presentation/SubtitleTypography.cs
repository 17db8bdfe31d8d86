/*
 * Widens a font-size stepper's upper limit so it includes the size already stored in the overlay
 * state.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.presentation
{
    internal static class SubtitleTypography
    {
        internal static (double Minimum, double Maximum) StepLimits(
            string name,
            double minimum,
            double maximum,
            OverlayWindowState state
        )
        {
            // Only the three font-size property names are matched, and the minimum is never
            // changed. For example, with maximum 48 and a stored TranslatedFontSize of 60 the
            // result is (minimum, 60), so a saved size above the normal cap stays reachable. Any
            // other name keeps its limits.
            return name switch
            {
                nameof(OverlayWindowState.TranslatedFontSize) => (
                    minimum,
                    Math.Max(maximum, state.TranslatedFontSize)
                ),
                nameof(OverlayWindowState.OriginalFontSize) => (
                    minimum,
                    Math.Max(maximum, state.OriginalFontSize)
                ),
                nameof(OverlayWindowState.PronunciationFontSize) => (
                    minimum,
                    Math.Max(maximum, state.PronunciationFontSize)
                ),
                _ => (minimum, maximum),
            };
        }
    }
}
