/*
 * Scales a bound viewport width by a fraction, 0.8 unless the converter parameter gives one, and
 * caps it to get a maximum bubble width.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LiveCaptionsTranslator
{
    public sealed class HistoryBubbleMaxWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-double, NaN or infinite input leaves the width unlimited.
            if (value is not double viewportWidth || !double.IsFinite(viewportWidth))
            {
                return double.PositiveInfinity;
            }

            const double desiredFraction = 0.8;
            double fraction = desiredFraction;
            if (parameter is string fractionText &&
                double.TryParse(fractionText, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedFraction))
            {
                // The parsed fraction is clamped to 0.1–1, and text that fails to parse keeps 0.8.
                fraction = Math.Clamp(parsedFraction, 0.1, 1);
            }

            // For example, 1000 × 0.8 = 800 is capped to 668, and negative widths give 0.
            return Math.Min(668, Math.Max(0, viewportWidth * fraction));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
