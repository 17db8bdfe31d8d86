/*
 * Two separate attached behaviours for dialogs. IsDragHandle lets a left press on any UIElement
 * drag its window, except when the press lands inside a button. TrackPassword keeps IsEmpty in
 * step with whether a PasswordBox has any text. Because PasswordBox.Password is not a dependency
 * property, IsEmpty is what styles and bindings can react to.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LiveCaptionsTranslator.presentation;

/// <summary>Provides attached window dragging and empty-password tracking for prototype dialogs.</summary>
public static class PrototypeDialog {
    public static readonly DependencyProperty IsDragHandleProperty =
        DependencyProperty.RegisterAttached(
            "IsDragHandle",
            typeof(bool),
            typeof(PrototypeDialog),
            new(false, DragHandleChanged));

    public static bool GetIsDragHandle(DependencyObject obj) => (bool)obj.GetValue(IsDragHandleProperty);

    public static void SetIsDragHandle(DependencyObject obj, bool value) => obj.SetValue(IsDragHandleProperty, value);

    private static void DragHandleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
        if (obj is not UIElement element) {
            return;
        }
        // Removing the handler before adding it keeps the subscription count at one at most.
        element.MouseLeftButtonDown -= Drag;
        if ((bool)e.NewValue) {
            element.MouseLeftButtonDown += Drag;
        }
    }

    private static void Drag(object sender, MouseButtonEventArgs e) {
        if (e.LeftButton != MouseButtonState.Pressed || sender is not DependencyObject initiator) {
            return;
        }
        // Walks visual parents only, and stops at the first non-Visual node. A press inside a
        // ButtonBase on that chain is left to the button.
        for (DependencyObject? current = e.OriginalSource as DependencyObject; current is Visual; current = VisualTreeHelper.GetParent(current)) {
            if (current is ButtonBase) {
                return;
            }
        }
        // DragMove throws InvalidOperationException when the left button is no longer down; that
        // case is ignored. An element that is not in a window does nothing.
        try { Window.GetWindow(initiator)?.DragMove(); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Defaults to true, so an untracked or not-yet-updated box reads as empty.
    /// </summary>
    public static readonly DependencyProperty IsEmptyProperty =
        DependencyProperty.RegisterAttached(
            "IsEmpty",
            typeof(bool),
            typeof(PrototypeDialog),
            new(true));

    public static bool GetIsEmpty(DependencyObject obj) => (bool)obj.GetValue(IsEmptyProperty);

    public static void SetIsEmpty(DependencyObject obj, bool value) => obj.SetValue(IsEmptyProperty, value);

    public static readonly DependencyProperty TrackPasswordProperty =
        DependencyProperty.RegisterAttached(
            "TrackPassword",
            typeof(bool),
            typeof(PrototypeDialog),
            new(false, TrackPasswordChanged));

    public static bool GetTrackPassword(DependencyObject obj) => (bool)obj.GetValue(TrackPasswordProperty);

    public static void SetTrackPassword(DependencyObject obj, bool value) => obj.SetValue(TrackPasswordProperty, value);

    private static void TrackPasswordChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
        if (obj is not PasswordBox passwordBox) {
            return;
        }
        passwordBox.PasswordChanged -= PasswordChanged;
        if ((bool)e.NewValue) {
            passwordBox.PasswordChanged += PasswordChanged;
        }
        // Sets the value immediately, so IsEmpty matches any text already in the box. When
        // tracking is turned off, the value stays as it is at that moment.
        SetIsEmpty(passwordBox, passwordBox.Password.Length == 0);
    }

    private static void PasswordChanged(object sender, RoutedEventArgs e) {
        if (sender is PasswordBox passwordBox) {
            SetIsEmpty(passwordBox, passwordBox.Password.Length == 0);
        }
    }
}
