using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

/// <summary>
/// Borderless, transparent dialog that asks for confirmation or, with noticeOnly, shows a single
/// acknowledgement button. Accept completes through NonBlockingWindow with true; every other way
/// out only closes the window.
/// </summary>
public sealed class EchoConfirmWindow : Window
{
    internal Border Surface { get; }
    internal Button AcceptButton { get; }
    internal Button CancelButton { get; }

    public EchoConfirmWindow(string title, string description, string acceptText, string? detail = null, bool noticeOnly = false)
    {
        Title = title;
        Width = 740;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The styles must be merged before any FindResource call below, or those lookups throw
        // because the keys are not yet reachable.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/GameVoiceCN;component/src/presentation/Beta13DialogStyles.xaml", UriKind.Relative) });

        var root = new Grid();
        // The shadow is a separate non-hit-testable sibling drawn under Surface, because Surface
        // clips to its rounded radius and would clip its own DropShadowEffect. It shares Surface's
        // margin so both line up exactly.
        var shadow = new Border
        {
            Background = (Brush)FindResource("BetaDialogBackground"),
            CornerRadius = new CornerRadius(36),
            Margin = new Thickness(90, 62, 90, 118),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Color = Color.FromRgb(16, 20, 24), Opacity = 0.28, BlurRadius = 120, ShadowDepth = 28, Direction = 270 }
        };
        root.Children.Add(shadow);
        Surface = new Border
        {
            Background = (Brush)FindResource("BetaDialogBackground"),
            CornerRadius = new CornerRadius(36),
            Margin = shadow.Margin,
            Padding = new Thickness(32)
        };
        RoundedSurface.SetClipToRadius(Surface, true);
        root.Children.Add(Surface);

        var content = new StackPanel();
        Surface.Child = content;
        var header = new Grid();
        PrototypeDialog.SetIsDragHandle(header, true);
        content.Children.Add(header);
        var copy = new StackPanel { Margin = new Thickness(0, 0, 46, 0) };
        header.Children.Add(copy);
        copy.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)FindResource("BetaDialogTitle"),
            FontSize = 24,
            LineHeight = 38,
            TextWrapping = TextWrapping.Wrap
        });
        copy.Children.Add(new TextBlock
        {
            Text = description,
            Style = (Style)FindResource("BetaDialogDescription"),
            FontSize = 12,
            LineHeight = 19,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        var close = new Button
        {
            Content = "×",
            Style = (Style)FindResource("BetaDialogClose"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "关闭"
        };
        close.Click += (_, _) => Close();
        header.Children.Add(close);
        if (!string.IsNullOrWhiteSpace(detail))
            content.Children.Add(new TextBlock
            {
                Text = detail,
                Style = (Style)FindResource("BetaDialogDescription"),
                FontSize = 12,
                LineHeight = 19,
                Margin = new Thickness(0, 24, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

        var actions = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        content.Children.Add(actions);
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // In notice mode the 12-unit gap collapses to zero so the accept button, spanning all
        // three columns, fills the row with no gap.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(noticeOnly ? 0 : 12) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        CancelButton = new Button
        {
            Content = "取消",
            Style = (Style)FindResource("BetaDialogButton"),
            Height = 44,
            IsCancel = true,
            Visibility = noticeOnly ? Visibility.Collapsed : Visibility.Visible
        };
        // Cancel only closes, so ShowDialog returns false and the awaited result has no value,
        // which ConfirmAsync turns into false.
        CancelButton.Click += (_, _) => Close();
        actions.Children.Add(CancelButton);
        AcceptButton = new Button
        {
            Content = acceptText,
            Style = (Style)FindResource("BetaDialogPrimary"),
            Height = 44,
            IsDefault = noticeOnly
        };
        Grid.SetColumn(AcceptButton, noticeOnly ? 0 : 2);
        if (noticeOnly)
            Grid.SetColumnSpan(AcceptButton, 3);
        actions.Children.Add(AcceptButton);
        // Accept goes through NonBlockingWindow.Complete in both the modal and the async paths, so
        // the accept result reaches either caller by the same route.
        AcceptButton.Click += (_, _) => NonBlockingWindow.Complete(this, true);

        Content = root;
        EchoMotion.SetDialog(this, true);
        // Confirm dialogs focus Cancel so a stray Enter or Space does not accept by accident.
        // Notice dialogs focus the only visible button.
        Loaded += (_, _) => Keyboard.Focus(noticeOnly ? AcceptButton : CancelButton);
        if (noticeOnly)
        {
            // In notice mode Enter is swallowed and simply closes, rather than pressing the
            // default AcceptButton and completing with true.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                Close();
            };
        }
    }

    /// <summary>
    /// Modal form. It is true only when the dialog result is explicitly true; closing or cancelling
    /// gives false.
    /// </summary>
    public static bool Confirm(Window owner, string title, string description, string acceptText, string? detail = null)
        => new EchoConfirmWindow(title, description, acceptText, detail) { Owner = owner }.ShowDialog() == true;

    /// <summary>
    /// The key "confirm:" + title groups dialogs by title within NonBlockingWindow. A null result
    /// is treated as not confirmed.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string description, string acceptText, string? detail = null)
        => (await NonBlockingWindow.ShowAsync(
            "confirm:" + title,
            () => new EchoConfirmWindow(title, description, acceptText, detail)
            {
                Owner = owner
            })).GetValueOrDefault();

    /// <summary>
    /// Fire-and-forget notice. The task is discarded, so the caller neither waits for nor sees the
    /// outcome.
    /// </summary>
    public static void Notice(Window owner, string title, string description)
        => _ = NonBlockingWindow.ShowAsync(
            "notice:" + title,
            () => new EchoConfirmWindow(title, description, "知道了", noticeOnly: true)
            {
                Owner = owner
            });
}
