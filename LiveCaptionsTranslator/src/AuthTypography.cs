/*
 * Adds an attached double property that spaces out a TextBlock's letters by rebuilding its text as
 * one inline per character. A change to the value triggers the rebuild. A zero or positive value
 * puts an empty fixed-width Border after each character. A negative value wraps each character in
 * its own nested TextBlock with a negative right margin. If the TextBlock is not loaded yet, the
 * rebuild waits for its next Loaded event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LiveCaptionsTranslator
{
    /// <summary>
    /// 認証UI専用：文字間隔
    /// 標準の FrameworkElement には Letter Spacing プロパティがないので、
    /// TextBlock の文字ごとに Inline を分けて間隔を付ける
    /// </summary>
    public static class AuthTypography
    {
        public static readonly DependencyProperty TrackingProperty =
            DependencyProperty.RegisterAttached(
                "Tracking",
                typeof(double),
                typeof(AuthTypography),
                new PropertyMetadata(0.0, TrackingChanged));

        public static double GetTracking(DependencyObject element)
            => (double)element.GetValue(TrackingProperty);
        public static void SetTracking(DependencyObject element, double value)
            => element.SetValue(TrackingProperty, value);

        private static void TrackingChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            if (element is not TextBlock tb) return;
            if (tb.IsLoaded) ApplyTracking(tb);
            else
            {
                // The handler starts as null so the lambda can refer to itself, unsubscribe and
                // run only once.
                RoutedEventHandler loaded = null;
                loaded = (_, _) =>
                {
                    tb.Loaded -= loaded;
                    ApplyTracking(tb);
                };
                tb.Loaded += loaded;
            }
        }

        private static void ApplyTracking(TextBlock tb)
        {
            // Text を1文字ずつ Run に分け、各文字の後に Border(Width=tracking) を置く
            var raw = tb.Text;
            // Text is read into raw before the inlines are cleared, because the rebuild replaces
            // that content.
            tb.Inlines.Clear();

            foreach (var ch in raw)
            {
                // Skipping '\r' makes "\r\n" yield a single LineBreak, the same as "\n".
                if (ch == '\r') continue;
                if (ch == '\n')
                {
                    tb.Inlines.Add(new LineBreak());
                    continue;
                }

                // For example, a value of -1.5 gives each character a right margin of -1.5, which
                // pulls the next character 1.5 units closer.
                if (GetTracking(tb) < 0)
                {
                    // 負の間隔：右マージンで文字を詰める
                    var overRun = new InlineUIContainer(
                        new Border
                        {
                            Child = new TextBlock
                            {
                                Text = ch.ToString(),
                                FontFamily = tb.FontFamily,
                                FontSize = tb.FontSize,
                                FontWeight = tb.FontWeight,
                                Foreground = tb.Foreground,
                                Margin = new Thickness(0, 0, GetTracking(tb), 0)
                            }
                        })
                    {
                        BaselineAlignment = BaselineAlignment.Center
                    };
                    tb.Inlines.Add(overRun);
                }
                else
                {
                    tb.Inlines.Add(new Run(ch.ToString()));
                    // For "AB" with a value of 2, this gives A, a 2-wide gap, B and another 2-wide
                    // gap, so the last character also gets trailing space; the zero height adds
                    // nothing to the line.
                    tb.Inlines.Add(new InlineUIContainer(new Border { Width = GetTracking(tb), Height = 0 }));
                }
            }
        }
    }
}
