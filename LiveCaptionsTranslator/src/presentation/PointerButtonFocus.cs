/*
 * Lets a window stop guarded buttons from taking keyboard focus or firing on keys, and records
 * whether a click came from the left mouse button. Enabling the property on a Window subscribes
 * preview mouse, focus, key and deactivation handlers. A left press on a guarded button stores
 * that button on the window as the mouse target and stamps "mouse_left" on the button. Keyboard
 * focus then moves to the window content. While the target is stored, focus moves into that button
 * are cancelled. Mouse up or deactivation clears the target. Space or Enter on a guarded button is
 * swallowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace LiveCaptionsTranslator.presentation;

/// <summary>Attaches low-risk WPF pointer, focus, and key-release polish to windows.</summary>
public static class PointerButtonFocus {
    /// <summary>Indicates whether pointer polish is available for a window.</summary>
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached("Enable", typeof(bool), typeof(PointerButtonFocus), new(false, Changed));

    /// <summary>Indicates whether a button participates in pointer guarding.</summary>
    public static readonly DependencyProperty GuardProperty =
        DependencyProperty.RegisterAttached("Guard", typeof(bool), typeof(PointerButtonFocus), new(false));

    /// <summary>Stores the button that owns the current left-button sequence.</summary>
    private static readonly DependencyProperty MouseTargetProperty =
        DependencyProperty.RegisterAttached("MouseTarget", typeof(ButtonBase), typeof(PointerButtonFocus));

    /// <summary>Provides a conservative default for non-pointer button commands.</summary>
    private static readonly DependencyProperty InputProperty =
        DependencyProperty.RegisterAttached(
            "Input",
            typeof(string),
            typeof(PointerButtonFocus),
            new("automation_or_programmatic"));

    /// <summary>Enables pointer guarding for one window.</summary>
    public static void SetEnable(DependencyObject target, bool value) =>
        target.SetValue(EnableProperty, value);

    /// <summary>Returns whether pointer guarding is enabled for one window.</summary>
    public static bool GetEnable(DependencyObject target) => (bool)target.GetValue(EnableProperty);

    /// <summary>Marks one command button as guarded.</summary>
    public static void SetGuard(DependencyObject target, bool value) =>
        target.SetValue(GuardProperty, value);

    /// <summary>Returns whether one command button is guarded.</summary>
    public static bool GetGuard(DependencyObject target) => (bool)target.GetValue(GuardProperty);

    /// <summary>Consumes the source token before an outbound command event is raised.</summary>
    public static string TakeInput(DependencyObject target) {
        // Returns "automation_or_programmatic" when no left press stamped the button, or when the
        // stamp was already taken.
        string input = (string)target.GetValue(InputProperty);
        // Clearing makes the token single-use, so a later command without a new left press reports
        // the default.
        target.ClearValue(InputProperty);
        return input;
    }

    /// <summary>
    /// Runs only when the value actually changes, so each switch to true subscribes once and each
    /// switch to false unsubscribes. Targets that are not windows are ignored.
    /// </summary>
    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        if (target is not Window window) {
            return;
        }

        if ((bool)args.NewValue) {
            window.PreviewMouseDown += MouseDown;
            // Passing true as the last argument makes this handler run even when another element
            // has already marked mouse-up handled. Without it, the mouse target could stay stored
            // after the press ends.
            window.AddHandler(
                Mouse.PreviewMouseUpEvent,
                new MouseButtonEventHandler(MouseUp),
                true);
            window.PreviewGotKeyboardFocus += Focus;
            window.PreviewKeyDown += KeyDown;
            // Key release goes to the same handler, so both the press and the release of Space or
            // Enter are swallowed.
            window.PreviewKeyUp += KeyDown;
            window.Deactivated += Deactivated;
        } else {
            window.PreviewMouseDown -= MouseDown;
            window.RemoveHandler(
                Mouse.PreviewMouseUpEvent,
                new MouseButtonEventHandler(MouseUp));
            window.PreviewGotKeyboardFocus -= Focus;
            window.PreviewKeyDown -= KeyDown;
            window.PreviewKeyUp -= KeyDown;
            window.Deactivated -= Deactivated;
        }
    }

    /// <summary>
    /// Walks up from the source and returns the nearest ButtonBase, or null. Visual and Visual3D
    /// nodes follow visual parents; other nodes, such as text content elements, follow logical
    /// parents.
    /// </summary>
    private static ButtonBase? Button(object? source) {
        for (DependencyObject? current = source as DependencyObject;
             current != null;
             current = current is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current)) {
            if (current is ButtonBase button) {
                return button;
            }
        }

        return null;
    }

    private static void MouseDown(object sender, MouseButtonEventArgs args) {
        if (args.ChangedButton != MouseButton.Left) {
            return;
        }

        var window = (Window)sender;
        ButtonBase? button = Button(args.OriginalSource);
        // A press outside any guarded button stores null, which drops a target left over from an
        // earlier press.
        window.SetValue(MouseTargetProperty, button is { } && GetGuard(button) ? button : null);
        if (button is not null && GetGuard(button)) {
            button.SetValue(InputProperty, "mouse_left");
        }

        // Move keyboard focus to the window content when a guarded button is clicked
        // or currently holds focus.
        ButtonBase? focused = Button(Keyboard.FocusedElement);
        if ((button is not null && GetGuard(button)) || (focused is not null && GetGuard(focused))) {
            // Uses the window itself when its Content is not a UIElement. The anchor is made
            // focusable but is kept out of Tab order.
            var anchor = window.Content as UIElement ?? window;
            anchor.Focusable = true;
            KeyboardNavigation.SetIsTabStop(anchor, false);
            // Sets both logical focus in the anchor's focus scope and keyboard focus, so neither
            // leaves a guarded button focused.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(anchor), anchor);
            Keyboard.Focus(anchor);
        }
    }

    private static void MouseUp(object sender, MouseButtonEventArgs args) =>
        ((Window)sender).ClearValue(MouseTargetProperty);

    private static void Deactivated(object sender, System.EventArgs args) =>
        ((Window)sender).ClearValue(MouseTargetProperty);
    
    private static void Focus(object sender, KeyboardFocusChangedEventArgs args) {
        var button = ((Window)sender).GetValue(MouseTargetProperty) as ButtonBase;
        // Compares the nearest button of the new focus, so focus moving to any element inside the
        // target button is also cancelled.
        if (button is not null && Button(args.NewFocus) == button) {
            args.Handled = true;
        }
    }
    
    private static void KeyDown(object sender, KeyEventArgs args) {
        if (args.Key is not (Key.Space or Key.Enter)) {
            return;
        }
        // Falls back to the focused element when the key event's source is not inside a button.
        ButtonBase? button = Button(args.OriginalSource) ?? Button(Keyboard.FocusedElement);
        if (button is null || !GetGuard(button)) {
            return;
        }
        // Marking the key handled keeps Space or Enter from activating the guarded button.
        // Clearing Input drops any leftover "mouse_left" token.
        args.Handled = true;
        button.ClearValue(InputProperty);
    }
}
