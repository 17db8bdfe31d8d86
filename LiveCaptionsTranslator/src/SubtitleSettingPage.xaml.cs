/*
 * Settings page for subtitle appearance, bound to the shared Translator.Setting object. Page-level
 * handlers treat mouse presses, arrow or paging keys, slider drags and button clicks as user
 * adjustments; each one shows the overlay preview, but only while no recognition is running.
 * Stepper buttons carry a "Property|min|max|delta" Tag: Step_Click changes the named property by
 * reflection, and RefreshStepLimits re-enables or disables every stepper afterwards. A popup edits
 * one of three text colors, chosen through colorTarget. Width changes move the cards between a
 * one-column and a multi-column layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;
namespace LiveCaptionsTranslator
{
    public partial class SubtitleSettingPage : Page
    {
        /// <summary>
        /// Selects which color setting the shared popup writes to in ApplyColor.
        /// </summary>
        private enum TextColorTarget { Teammate, Chat, Self }
        private TextColorTarget colorTarget = TextColorTarget.Teammate;
        /// <summary>
        /// True while OpenColor fills the text box, so CustomColor_TextChanged does not re-apply
        /// the color that is already stored.
        /// </summary>
        private bool openingColor = false;

        public SubtitleSettingPage()
        {
            InitializeComponent();
            DataContext = Translator.Setting;
            // Stepper states depend on current setting values, so they are computed once the
            // visual tree exists; NotifyUserAdjustment returns early before IsLoaded.
            Loaded += (_, _) => { RefreshStepLimits(); NotifyUserAdjustment(); };
            // handledEventsToo is true, so these handlers still run when inner controls such as
            // sliders or buttons have already marked the event handled.
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(UserSlider_PreviewMouseLeftButtonDown), true);
            AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(UserSlider_PreviewKeyDown), true);
            // ValueChanged bubbles from any RangeBase, scrollbars included;
            // UserSlider_ValueChanged filters it down to dragged sliders.
            AddHandler(System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(UserSlider_ValueChanged), true);
            // Catches clicks from every ButtonBase on the page, including steppers, toggles and
            // color buttons.
            AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(UserToggle_Click), true);
            // When the page leaves, the overlay is restored from preview mode and the color popup
            // is closed.
            Unloaded += (_, _) =>
            {
                (System.Windows.Application.Current?.MainWindow as MainWindow)?.UnifiedOverlayWindow?.RestoreAfterPreview();
                ColorPopup.IsOpen = false;
            };
        }

        private void NotifyUserAdjustment()
        {
            if (!IsLoaded) return;
            var overlay = (System.Windows.Application.Current.MainWindow as MainWindow)?.UnifiedOverlayWindow;
            // The preview would compete with live captions, so it is skipped while recognition
            // runs or the overlay has an active recognition task.
            if (overlay == null || Translator.RecognitionController.IsRunning || overlay.HasActiveRecognitionTask) return;
            overlay.ShowPreview();
        }

        private void UserSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => NotifyUserAdjustment();

        private void UserSlider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
                NotifyUserAdjustment();
        }

        private void UserSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only changes made while the slider holds mouse capture (dragging) count; changes
            // from bindings or Reset produce no preview.
            if (e.OriginalSource is Slider slider && slider.IsMouseCaptureWithin) NotifyUserAdjustment();
        }

        private void UserToggle_Click(object sender, RoutedEventArgs e) => NotifyUserAdjustment();

        private void ResetAppearanceButton_Click(object sender, RoutedEventArgs e)
        {
            NotifyUserAdjustment();
            SubtitleAppearanceDefaults.Reset(Translator.Setting);
            // Reset changes values outside Step_Click, so stepper enabled states must be
            // recomputed.
            RefreshStepLimits();
        }

        private void PageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (WheelScrollRouter.TryRoute(e)) e.Handled = true;
        }

        private void ResetPositionButton_Click(object sender, RoutedEventArgs e)
        {
            var overlay = (System.Windows.Application.Current.MainWindow as MainWindow)?.UnifiedOverlayWindow;
            // Anchors the overlay at the vertical middle of the work area, e.g. Top 0 and Height
            // 1040 give 520.
            Translator.Setting.OverlayAnchorScreenY = System.Windows.SystemParameters.WorkArea.Top + System.Windows.SystemParameters.WorkArea.Height / 2.0;
            if (overlay != null) overlay.ResetVisiblePosition();
            else Translator.Setting.WindowBounds.Remove("UnifiedOverlayWindow");
            Translator.Setting.Save();
            SnackbarHost.Show("位置已恢复", "字幕窗已恢复默认位置。", SnackbarType.Success, 500);
        }

        private void TeamColor_Click(object sender, RoutedEventArgs e) => OpenColor(TextColorTarget.Teammate, (Button)sender);

        private void SelfColor_Click(object sender, RoutedEventArgs e) => OpenColor(TextColorTarget.Self, (Button)sender);

        private void ChatColor_Click(object sender, RoutedEventArgs e) => OpenColor(TextColorTarget.Chat, (Button)sender);

        private void OpenColor(TextColorTarget target, Button anchor)
        {
            // openingColor brackets only the programmatic Text assignment; it is reset before any
            // user typing can occur.
            colorTarget = target; openingColor = true;
            ColorPopupTitle.Text = target == TextColorTarget.Teammate ? "队友语音字幕颜色" : target == TextColorTarget.Chat ? "聊天框文字颜色" : "自己语音颜色";
            CustomColorBox.Text = target == TextColorTarget.Teammate ? Translator.Setting.TeammateTextColorHex : target == TextColorTarget.Chat ? Translator.Setting.ChatTextColorHex : Translator.Setting.SelfTextColorHex;
            openingColor = false;
            // Swatches are rebuilt each time the popup opens.
            ColorPresets.Children.Clear();
            var hexes = new[] { "#63B9DE", "#C3AC37", "#EB777A", "#9B8CDB", "#73B99E", "#FFFFFF", "#262D34" };
            foreach (var hex in hexes)
            {
                var swatch = new Button
                {
                    Width = 34, Height = 34, Margin = new Thickness(0, 0, 10, 0),
                    ToolTip = hex, Style = (Style)FindResource("HomePlainButton"),
                    Content = new Ellipse { Width = 26, Height = 26, Fill = (Brush)new BrushConverter().ConvertFromString(hex), Stroke = Brushes.LightGray, StrokeThickness = 1 }
                };
                // ApplyColor runs first; setting the text then fires TextChanged, which applies
                // the same uppercase value again.
                swatch.Click += (_, _) => { ApplyColor(hex); CustomColorBox.Text = hex; };
                ColorPresets.Children.Add(swatch);
            }
            ColorPopup.PlacementTarget = anchor; ColorPopup.IsOpen = true;
        }

        private void ApplyColor(string hex)
        {
            // Teammate and Self colors also set their history accent color to the same hex; Chat
            // sets only its text color.
            if (colorTarget == TextColorTarget.Teammate) { Translator.Setting.TeammateTextColorHex = hex; Translator.Setting.TeammateHistoryAccentColorHex = hex; }
            else if (colorTarget == TextColorTarget.Chat) Translator.Setting.ChatTextColorHex = hex;
            else { Translator.Setting.SelfTextColorHex = hex; Translator.Setting.SelfHistoryAccentColorHex = hex; }
            ColorValidationText.Visibility = Visibility.Collapsed;
            NotifyUserAdjustment();
        }

        private void CustomColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (openingColor || !IsLoaded) return;
            var text = CustomColorBox.Text.Trim();
            // Only a complete #RRGGBB is applied, uppercased: "#63b9de" becomes "#63B9DE", while
            // "#63B9" is ignored and shows no error until ValidateColor runs.
            if (Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$")) ApplyColor(text.ToUpperInvariant());
        }

        private void CustomColor_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter only shows or hides the validation message; valid values were already applied
            // while typing.
            if (e.Key == Key.Enter) { ValidateColor(); e.Handled = true; }
            if (e.Key == Key.Escape) ColorPopup.IsOpen = false;
        }

        private void CustomColor_LostFocus(object sender, RoutedEventArgs e) => ValidateColor();

        private void ValidateColor() => ColorValidationText.Visibility = Regex.IsMatch(CustomColorBox.Text.Trim(), "^#[0-9a-fA-F]{6}$") ? Visibility.Collapsed : Visibility.Visible;

        private void CloseColor_Click(object sender, RoutedEventArgs e) => ColorPopup.IsOpen = false;

        private void Step_Click(object sender, RoutedEventArgs e)
        {
            // Tag layout is name|minimum|maximum|delta, each number parsed with invariant culture.
            if (sender is not Button button || button.Tag is not string tag) return;
            var parts = tag.Split('|');
            var target = (object)Translator.Setting;
            var name = parts[0];
            // A "OverlayWindow." prefix redirects to the nested OverlayWindow settings, using the
            // name after the dot.
            if (name.StartsWith("OverlayWindow."))
            {
                target = Translator.Setting.OverlayWindow;
                name = name.Split('.')[1];
            }
            var property = target.GetType().GetProperty(name);
            // The tag bounds are passed to SubtitleTypography.StepLimits together with the current
            // overlay settings to get the effective range.
            var (minimum, maximum) = SubtitleTypography.StepLimits(name, double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture), Translator.Setting.OverlayWindow);
            // Example: value 18, delta +2, maximum 19 gives 19. ChangeType converts the result
            // back to the property's own type, such as int.
            var value = Math.Clamp(Convert.ToDouble(property!.GetValue(target)) + double.Parse(parts[3], CultureInfo.InvariantCulture), minimum, maximum);
            property.SetValue(target, Convert.ChangeType(value, property.PropertyType));
            // Self font sizes follow the main original and translated sizes; the int cast drops
            // any fraction.
            if (name == "OriginalFontSize") Translator.Setting.OverlayWindow.SelfOriginalFontSize = (int)value;
            if (name == "TranslatedFontSize") Translator.Setting.OverlayWindow.SelfTranslatedFontSize = (int)value;
            NotifyUserAdjustment();
            // Limits are computed from current settings, so all steppers are re-evaluated after
            // each change.
            RefreshStepLimits();
        }

        private void RefreshStepLimits()
        {
            foreach (var button in Descendants(this).OfType<Button>())
            {
                // Buttons whose Tag is not a pipe-separated string, such as color buttons, are
                // skipped.
                if (button.Tag is not string tag || !tag.Contains('|')) continue;
                var parts = tag.Split('|');
                var target = (object)Translator.Setting;
                var name = parts[0];
                if (name.StartsWith("OverlayWindow."))
                {
                    target = Translator.Setting.OverlayWindow;
                    name = name.Split('.')[1];
                }
                var value = Convert.ToDouble(target.GetType().GetProperty(name)!.GetValue(target));
                var limits = SubtitleTypography.StepLimits(name, double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture), Translator.Setting.OverlayWindow);
                var minimum = limits.Minimum;
                var maximum = limits.Maximum;
                // A negative delta marks a decrement button, enabled while value > minimum; other
                // buttons are enabled while value < maximum. Example: value 20, maximum 20
                // disables increment.
                button.IsEnabled = double.Parse(parts[3], CultureInfo.InvariantCulture) < 0 ? value > minimum : value < maximum;
            }
        }

        private void SubtitlePage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Guards against SizeChanged arriving before the named grid is available.
            if (SettingsGrid == null) return;
            // Below 1000 wide, the cards stack in column 0 at rows 0, 2, 4 and 6; otherwise Font
            // and Width share row 2 and Color moves to row 4. Column 1 is a 14-pixel gap that
            // collapses to 0.
            var compact = e.NewSize.Width < 1000;
            RightColumn.Width = new GridLength(compact ? 0 : 1, GridUnitType.Star);
            SettingsGrid.ColumnDefinitions[1].Width = new GridLength(compact ? 0 : 14);
            Grid.SetRow(DisplayCard, 0); Grid.SetColumn(DisplayCard, 0); Grid.SetColumnSpan(DisplayCard, 3);
            Grid.SetRow(FontCard, 2); Grid.SetColumn(FontCard, 0); Grid.SetColumnSpan(FontCard, compact ? 3 : 1);
            Grid.SetRow(WidthCard, compact ? 4 : 2); Grid.SetColumn(WidthCard, compact ? 0 : 2); Grid.SetColumnSpan(WidthCard, compact ? 3 : 1);
            Grid.SetRow(ColorCard, compact ? 6 : 4); Grid.SetColumn(ColorCard, 0); Grid.SetColumnSpan(ColorCard, 3);
            ColorColumns.Columns = compact ? 1 : 3;
            // Hold options use their own narrower breakpoint of 600.
            HoldColumns.Columns = e.NewSize.Width < 600 ? 1 : 3;
        }

        /// <summary>
        /// Lazy depth-first pre-order walk over visual children only.
        /// </summary>
        private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
                yield return child;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }
    }
}
