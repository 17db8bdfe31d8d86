/*
 * Turns a 0–100 spacing percentage into subtitle layout measurements, and gives a display label
 * for the same percentage. FromPercent moves each value linearly from its base at 0 to base plus
 * span at 100. The label converter uses IsCompact as its lower band, so the label and the compact
 * threshold stay in step.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LiveCaptionsTranslator.presentation
{
    internal readonly record struct SubtitleSpacingMetrics(
        double VerticalPadding,
        double CardGap,
        double HeadingGap,
        double TextGap,
        double SelfTextGap,
        double LineHeightFactor,
        double HistoryHeadingPadding,
        double StatusHeight)
    {
        internal static bool IsCompact(int percent) => percent < 40;

        internal static SubtitleSpacingMetrics FromPercent(int percent)
        {
            // Out-of-range input is clamped first, so 150 acts as 100. At 50 the ratio is 0.5,
            // giving VerticalPadding 12, LineHeightFactor 1.425 and StatusHeight 67.
            double ratio = Math.Clamp(percent, 0, 100) / 100.0;
            return new SubtitleSpacingMetrics(
                VerticalPadding: 6.0 + 12.0 * ratio,
                CardGap: 4.0 + 8.0 * ratio,
                HeadingGap: 2.0 + 8.0 * ratio,
                TextGap: 6.0 * ratio,
                SelfTextGap: 6.0 * ratio,
                LineHeightFactor: 1.25 + 0.35 * ratio,
                HistoryHeadingPadding: 4.0 + 8.0 * ratio,
                StatusHeight: 47.0 + 40.0 * ratio);
        }

        /// <summary>
        /// Rounded to two decimals. For example, fontSize 20 with factor 1.425 gives 28.5.
        /// </summary>
        internal double LineHeight(double fontSize) => Math.Round(fontSize * LineHeightFactor, 2);
    }

    public sealed class SubtitleSpacingLabelConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture
        )
        {
            // A non-int value, including null, gets the standard label.
            if (value is not int number)
                return "标准";
            return SpacingLabel(number);
        }

        private static string SpacingLabel(int number)
        {
            if (SubtitleSpacingMetrics.IsCompact(number))
                return "紧凑";

            // There are three bands: below 40 is compact, 40 to 60 inclusive is standard, and
            // above 60 is loose.
            return number <= 60 ? "标准" : "宽松";
        }

        /// <summary>
        /// The converter works in one direction only. Binding.DoNothing leaves the source value
        /// unchanged under a two-way binding.
        /// </summary>
        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture
        ) => Binding.DoNothing;
    }
}
