/*
 * A control that lays out and draws its text one character at a time, adding LetterSpacing after
 * each character. MeasureOverride and OnRender use the same Format call and the same advance per
 * character, so the measured width matches the drawn width. Both dependency properties are
 * registered with AffectsMeasure and AffectsRender, so changing either one triggers a new layout
 * and redraw.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCaptionsTranslator.presentation
{
    public sealed class TrackingTextBlock : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(TrackingTextBlock),
            new FrameworkPropertyMetadata(
                "",
                FrameworkPropertyMetadataOptions.AffectsMeasure
                | FrameworkPropertyMetadataOptions.AffectsRender
            )
        );

        public static readonly DependencyProperty LetterSpacingProperty = DependencyProperty
            .Register(
                nameof(LetterSpacing),
                typeof(double),
                typeof(TrackingTextBlock),
                new FrameworkPropertyMetadata(
                    0.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure
                    | FrameworkPropertyMetadataOptions.AffectsRender
                )
            );

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public double LetterSpacing
        {
            get => (double)GetValue(LetterSpacingProperty);
            set => SetValue(LetterSpacingProperty, value);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Spacing is added after every character, including the last. For example, three
            // characters 10 wide with spacing 2 measure 36. A negative spacing can push the sum
            // below zero, which Math.Max turns into 0.
            double width = Text.Sum(character => Format(character).WidthIncludingTrailingWhitespace + LetterSpacing);
            // Height does not depend on the text; it is FontSize × 25/21 rounded up. For example,
            // FontSize 21 gives 25 and FontSize 20 gives 24.
            return new Size(Math.Max(0, width), Math.Ceiling(FontSize * 25.0 / 21.0));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double offset = 0;
            foreach (char character in Text)
            {
                FormattedText text = Format(character);
                // Each character is centred vertically on its own, within the arranged height.
                double y = (RenderSize.Height - text.Height) / 2.0;
                drawingContext.DrawText(text, new Point(offset, y));
                offset += text.WidthIncludingTrailingWhitespace + LetterSpacing;
            }
        }

        /// <summary>
        /// Each character is shaped in isolation. It uses the current UI culture, the control's
        /// flow direction, font settings and foreground, and the control's own DPI for the
        /// pixels-per-dip scale.
        /// </summary>
        private FormattedText Format(char character)
        {
            return new FormattedText(
                character.ToString(),
                CultureInfo.CurrentUICulture,
                FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize,
                Foreground,
                VisualTreeHelper.GetDpi(this).PixelsPerDip
            );
        }
    }
}
