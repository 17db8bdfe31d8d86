/*
 * Builds a small confirm or notice dialog on the shared dialog chrome and adds an optional detail
 * line and a row of action buttons. In confirm mode there are Cancel and Accept buttons. In notice
 * mode there is one full-width Accept button. Accept reports true through NonBlockingWindow, while
 * Cancel just closes. The static helpers show the dialog either modally or through
 * NonBlockingWindow.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator;

public sealed class EchoConfirmWindow : Window
{
    internal Border Surface { get; }
    internal Button AcceptButton { get; }
    internal Button CancelButton { get; }

    public EchoConfirmWindow(string title, string description, string acceptText, string? detail = null, bool noticeOnly = false)
    {
        StackPanel content = DialogChrome.Apply(this, title, description, out _);
        // The cast needs DialogChrome.Apply to put the content panel directly inside a Border, or
        // it throws.
        Surface = (Border)content.Parent;
        if (!string.IsNullOrWhiteSpace(detail))
        {
            TextBlock detailText = DialogChrome.Text(this, detail);
            detailText.Margin = new Thickness(0, 24, 0, 0);
            content.Children.Add(detailText);
        }

        var actions = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        content.Children.Add(actions);
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // In notice mode the spacer column has zero width, so the spanning Accept button fills the
        // row.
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
        // IsCancel makes Escape trigger this too, and it only closes the window without completing
        // a result.
        CancelButton.Click += (_, _) => Close();
        actions.Children.Add(CancelButton);
        AcceptButton = new Button
        {
            Content = acceptText,
            Style = (Style)FindResource("BetaDialogPrimary"),
            Height = 44,
            IsDefault = noticeOnly
        };
        // In notice mode Accept starts at column 0 and spans all three columns, since Cancel is
        // collapsed.
        Grid.SetColumn(AcceptButton, noticeOnly ? 0 : 2);
        if (noticeOnly)
            Grid.SetColumnSpan(AcceptButton, 3);
        actions.Children.Add(AcceptButton);
        AcceptButton.Click += (_, _) => NonBlockingWindow.Complete(this, true);

        // Confirm mode starts with focus on Cancel, while notice mode starts on the only button.
        Loaded += (_, _) => Keyboard.Focus(noticeOnly ? AcceptButton : CancelButton);
        if (noticeOnly)
        {
            // In notice mode Enter is marked handled and just closes the window, because a notice
            // has no result to report.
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
    /// Only a true dialog result counts as accepted, so a null or false result gives false.
    /// </summary>
    public static bool Confirm(Window owner, string title, string description, string acceptText, string? detail = null)
        => new EchoConfirmWindow(title, description, acceptText, detail) { Owner = owner }.ShowDialog() == true;

    /// <summary>
    /// A null completion, such as closing without accepting, becomes false through
    /// GetValueOrDefault.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string description, string acceptText, string? detail = null)
        => (await NonBlockingWindow.ShowAsync(
            "confirm:" + title,
            () => new EchoConfirmWindow(title, description, acceptText, detail)
            {
                Owner = owner
            })).GetValueOrDefault();

    /// <summary>
    /// The task is discarded. The prefixes keep the key apart from a confirm dialog with the same
    /// title.
    /// </summary>
    public static void Notice(Window owner, string title, string description)
        => _ = NonBlockingWindow.ShowAsync(
            "notice:" + title,
            () => new EchoConfirmWindow(title, description, "知道了", noticeOnly: true)
            {
                Owner = owner
            });
}
