using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace LiveCaptionsTranslator.presentation;

/// <summary>
/// The borderless card the account, licence and update dialogs share with EchoConfirmWindow: a
/// transparent window with the Beta13 dialog styles, a shadowed rounded surface and a draggable
/// header holding the title, the description and a close button.
/// </summary>
internal static class DialogChrome
{
    /// <summary>
    /// Returns the surface's content panel, whose first child is the header; the description text
    /// comes back so a window can change it later.
    /// </summary>
    internal static StackPanel Apply(Window window, string title, string description,
        out TextBlock descriptionText, double width = 740, bool closable = true)
    {
        window.Title = title;
        window.Width = width;
        window.SizeToContent = SizeToContent.Height;
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The styles are merged before the first FindResource below, which would throw otherwise.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/GameVoiceCN;component/src/presentation/Beta13DialogStyles.xaml", UriKind.Relative) });

        var root = new Grid();
        // The shadow is a non-hit-testable sibling under the surface, because the surface clips
        // to its radius and would clip its own shadow.
        var shadow = new Border
        {
            Background = (Brush)window.FindResource("BetaDialogBackground"),
            CornerRadius = new CornerRadius(36),
            Margin = new Thickness(90, 62, 90, 118),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Color = Color.FromRgb(16, 20, 24), Opacity = 0.28, BlurRadius = 120, ShadowDepth = 28, Direction = 270 }
        };
        root.Children.Add(shadow);
        var surface = new Border
        {
            Background = shadow.Background,
            CornerRadius = shadow.CornerRadius,
            Margin = shadow.Margin,
            Padding = new Thickness(32)
        };
        RoundedSurface.SetClipToRadius(surface, true);
        root.Children.Add(surface);

        var content = new StackPanel();
        surface.Child = content;
        var header = new Grid();
        PrototypeDialog.SetIsDragHandle(header, true);
        content.Children.Add(header);
        var copy = new StackPanel { Margin = new Thickness(0, 0, 46, 0) };
        header.Children.Add(copy);
        // The heading follows the window title, so a dialog that changes mode retitles both.
        var heading = new TextBlock
        {
            Style = (Style)window.FindResource("BetaDialogTitle"),
            FontSize = 24,
            LineHeight = 38,
            TextWrapping = TextWrapping.Wrap
        };
        heading.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Window.Title)) { Source = window });
        copy.Children.Add(heading);
        descriptionText = Text(window, description);
        descriptionText.Margin = new Thickness(0, 4, 0, 0);
        copy.Children.Add(descriptionText);
        var close = new Button
        {
            Content = "×",
            Style = (Style)window.FindResource("BetaDialogClose"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "关闭",
            Visibility = closable ? Visibility.Visible : Visibility.Collapsed
        };
        close.Click += (_, _) => window.Close();
        header.Children.Add(close);

        window.Content = root;
        EchoMotion.SetDialog(window, true);
        return content;
    }

    /// <summary>A wrapped line in the dialog's description style.</summary>
    internal static TextBlock Text(Window window, string text) => new()
    {
        Text = text,
        Style = (Style)window.FindResource("BetaDialogDescription"),
        FontSize = 12,
        LineHeight = 19,
        TextWrapping = TextWrapping.Wrap
    };

    internal static Button Button(Window window, string text, bool primary = false) => new()
    {
        Content = text,
        Style = (Style)window.FindResource(primary ? "BetaDialogPrimary" : "BetaDialogButton"),
        Height = 44
    };

    /// <summary>
    /// Lays the buttons out in equal columns 12 apart, below the content; collapsed buttons keep
    /// their column.
    /// </summary>
    internal static Grid Actions(StackPanel content, params Button[] buttons)
    {
        var actions = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        for (int index = 0; index < buttons.Length; index++)
        {
            if (index > 0)
                actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(buttons[index], index * 2);
            actions.Children.Add(buttons[index]);
        }
        content.Children.Add(actions);
        return actions;
    }
}
