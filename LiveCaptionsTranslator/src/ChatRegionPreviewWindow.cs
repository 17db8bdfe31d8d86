/*
 * Shows an existing chat recognition region, given in screen pixels, over the whole virtual
 * desktop. Everything except the region is dimmed, the region gets a white outline, and a label
 * with reselect and close buttons sits above it. All drawing waits for Loaded, because converting
 * screen points to canvas coordinates and reading the canvas size need the window to be shown.
 * After closing, ReselectRequested tells the caller whether the user asked to pick the region
 * again; Esc and the close button leave it false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace LiveCaptionsTranslator
{
    public sealed class ChatRegionPreviewWindow : Window
    {
        public bool ReselectRequested { get; private set; }

        public ChatRegionPreviewWindow(Rect screenPixels)
        {
            // Merges the shared style dictionary so that the HomeUiFont and HomeButton lookups
            // below can resolve; FindResource throws if a key is missing.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/GameVoiceCN;component/src/presentation/FigmaLibraryStyles.xaml", UriKind.Relative)
            });
            FontFamily = (FontFamily)FindResource("HomeUiFont");
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            // Spans every monitor by covering the virtual screen, which is measured in
            // device-independent units.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            Background = Brushes.Transparent;

            var canvas = new Canvas();
            Content = canvas;
            Loaded += (_, _) =>
            {
                // Converts the pixel rectangle into canvas units, so the outline stays aligned
                // when display scaling differs from 100%.
                Point topLeft = canvas.PointFromScreen(screenPixels.TopLeft);
                Point bottomRight = canvas.PointFromScreen(screenPixels.BottomRight);
                var rect = new Rect(topLeft, bottomRight);
                // With EvenOdd, the area covered by both the full-canvas rectangle and the region
                // counts as outside. The region becomes a hole in a black fill with alpha 100 of
                // 255.
                var dimmed = new GeometryGroup { FillRule = FillRule.EvenOdd };
                dimmed.Children.Add(new RectangleGeometry(new Rect(0, 0, canvas.ActualWidth, canvas.ActualHeight)));
                dimmed.Children.Add(new RectangleGeometry(rect));
                canvas.Children.Add(new Path
                {
                    Data = dimmed,
                    Fill = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0))
                });
                // Not hit-testable, so the outline never takes mouse input.
                var frame = new Rectangle
                {
                    Width = rect.Width,
                    Height = rect.Height,
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(frame, rect.X);
                Canvas.SetTop(frame, rect.Y);
                canvas.Children.Add(frame);

                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                actions.Children.Add(new TextBlock
                {
                    Text = "当前聊天识别区域",
                    Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 30)),
                    FontSize = 18,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 20, 0)
                });
                var reselect = new Button
                {
                    Content = "重新框选",
                    Style = (Style)FindResource("HomeButton"),
                    Padding = new Thickness(18, 8, 18, 8),
                    Margin = new Thickness(0, 0, 10, 0)
                };
                // The flag is set before Close so the caller reads true once the window has
                // closed.
                reselect.Click += (_, _) => { ReselectRequested = true; Close(); };
                actions.Children.Add(reselect);
                var close = new Button
                {
                    Content = "关闭 · Esc",
                    Style = (Style)FindResource("HomeButton"),
                    Padding = new Thickness(18, 8, 18, 8)
                };
                close.Click += (_, _) => Close();
                actions.Children.Add(close);
                var label = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(252, 251, 248)),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(22, 14, 22, 14),
                    Child = actions
                };
                // Measuring with unlimited space gives DesiredSize before layout runs, which the
                // clamping below needs.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Aligns the label with the region's left edge but keeps it 20 units inside both
                // canvas edges. For example, with a canvas 1920 wide, a label 400 wide and rect.X
                // at 1700, the result is min(1700, 1500) = 1500.
                Canvas.SetLeft(label, Math.Max(20, Math.Min(rect.X, canvas.ActualWidth - label.DesiredSize.Width - 20)));
                // Places the label 80 units above the region, but never above 20. A region at Y 50
                // therefore gets its label at 20, overlapping the region's top.
                Canvas.SetTop(label, Math.Max(20, rect.Y - 80));
                canvas.Children.Add(label);
            };
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }
    }
}
