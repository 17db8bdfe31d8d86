/*
 * A full-screen dimmed overlay on which the user drags a rectangle to mark the chat region. Mouse
 * down records the anchor and captures the mouse, moves resize the rectangle through Update, and
 * release checks the size. If the rectangle is large enough, it is stored in screen pixels as
 * SelectedScreenPixels and the dialog returns true. Esc returns false. Setting DialogResult needs
 * the window to have been opened with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LiveCaptionsTranslator
{
    public sealed class ChatRegionSelectionWindow : Window
    {
        private readonly Canvas canvas;
        private readonly Rectangle selection;
        /// <summary>
        /// The drag anchor, in canvas units; only meaningful while dragging is true.
        /// </summary>
        private Point start;
        private bool dragging;

        /// <summary>
        /// Null unless a large enough rectangle has been released; Esc leaves it unset.
        /// </summary>
        public Rect? SelectedScreenPixels { get; private set; }

        public ChatRegionSelectionWindow()
        {
            canvas = new Canvas();
            selection = new Rectangle
            {
                Stroke = Brushes.White,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255))
            };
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
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            Background = new SolidColorBrush(Color.FromArgb(65, 0, 0, 0));
            Cursor = Cursors.Cross;
            Content = canvas;

            var hint = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(252, 251, 248)),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(22, 14, 22, 14),
                Child = new TextBlock
                {
                    Text = "框入频道、玩家／英雄名和完整消息，避开输入框 · 松开确认 · Esc 取消",
                    Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 30)),
                    FontSize = 18,
                }
            };
            Canvas.SetTop(hint, 30);
            Canvas.SetLeft(hint, 50);
            canvas.Children.Add(hint);
            // Added after the hint, so the selection draws on top of it where they overlap.
            canvas.Children.Add(selection);

            MouseLeftButtonDown += (_, e) =>
            {
                start = e.GetPosition(canvas); dragging = true;
                // Capturing keeps move and release events coming while the pointer passes over
                // other elements. Update(start) collapses any earlier rectangle to zero size at
                // the anchor.
                canvas.CaptureMouse(); Update(start);
            };
            MouseMove += (_, e) => { if (dragging) Update(e.GetPosition(canvas)); };
            MouseLeftButtonUp += (_, e) =>
            {
                if (!dragging) return;
                Update(e.GetPosition(canvas)); dragging = false;
                canvas.ReleaseMouseCapture();
                // A drag smaller than 30 by 20 units keeps the window open with no result, so the
                // user can simply drag again.
                if (selection.Width < 30 || selection.Height < 20) return;
                // PointToScreen turns canvas units back into physical screen pixels, the form the
                // preview window takes.
                Point topLeft = canvas.PointToScreen(new Point(Canvas.GetLeft(selection), Canvas.GetTop(selection)));
                Point bottomRight = canvas.PointToScreen(new Point(
                    Canvas.GetLeft(selection) + selection.Width,
                    Canvas.GetTop(selection) + selection.Height));
                SelectedScreenPixels = new Rect(topLeft, bottomRight);
                DialogResult = true;
            };
            KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        }

        /// <summary>
        /// Normalizes the drag in any direction. For example, start (200,150) and point (120,180)
        /// give left 120, top 150, width 80, height 30.
        /// </summary>
        private void Update(Point point)
        {
            Canvas.SetLeft(selection, Math.Min(start.X, point.X));
            Canvas.SetTop(selection, Math.Min(start.Y, point.Y));
            selection.Width = Math.Abs(point.X - start.X);
            selection.Height = Math.Abs(point.Y - start.Y);
        }
    }
}
