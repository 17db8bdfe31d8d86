/*
 * Shows windows without a nested message loop and reports each one's result through a task that
 * completes when the window closes. A static dictionary keeps at most one open window per key, so
 * repeat requests bring the existing window forward and share its task. ShowAsync creates the
 * window and wires Enter and cancel-button closing; ShowDialogAsync adds disabling of the owner.
 * Complete lets window code set a result: managed windows store it in an attached property read on
 * close, while others use DialogResult. The dictionary has no locking and is meant for the UI
 * thread.
 */
using System.Runtime;
using System.Windows;

namespace LiveCaptionsTranslator.presentation;

/// <summary>Shows managed dialogs without suspending the parent window.</summary>
internal static class NonBlockingWindow
{
    /// <summary>
    /// An entry lives from ShowAsync until its window's Closed event, or until Show throws.
    /// </summary>
    private static readonly Dictionary<string, Entry> Open = new(StringComparer.Ordinal);
    private static readonly DependencyProperty ManagedProperty =
        DependencyProperty.RegisterAttached("Managed", typeof(bool), typeof(NonBlockingWindow), new(false));
    /// <summary>
    /// Stays null unless Complete sets it, so closing by Enter, a cancel button or the title bar
    /// yields null.
    /// </summary>
    private static readonly DependencyProperty ResultProperty =
        DependencyProperty.RegisterAttached("Result", typeof(bool?), typeof(NonBlockingWindow));

    internal static bool IsManaged(Window window) => (bool)window.GetValue(ManagedProperty);

    /// <summary>
    /// Returns false and creates nothing when no window is open under the key.
    /// </summary>
    internal static bool ActivateExisting(string key)
    {
        if (!Open.TryGetValue(key, out Entry? existing)) return false;
        if (existing.Window.WindowState == WindowState.Minimized)
            existing.Window.WindowState = WindowState.Normal;
        existing.Window.Activate();
        return true;
    }

    internal static Task<bool?> ShowAsync(string key, Func<Window> factory)
    {
        Application.Current?.Dispatcher.VerifyAccess();
        if (Open.TryGetValue(key, out Entry? existing))
        {
            if (existing.Window.WindowState == WindowState.Minimized)
                existing.Window.WindowState = WindowState.Normal;
            existing.Window.Activate();
            // The factory is not called here; the caller receives the first request's task.
            return existing.Completion.Task;
        }

        Window window = factory();
        // RunContinuationsAsynchronously keeps awaiting code from running inside the Closed
        // handler.
        var completed = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var entry = new Entry(window, completed);
        Open.Add(key, entry);
        window.SetValue(ManagedProperty, true);
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Walks up from the event source through visual parents, using the logical parent for
            // non-visual elements, so Enter inside an open combo box dropdown is left to the
            // dropdown.
            for (DependencyObject? source = e.OriginalSource as DependencyObject;
                 source is not null;
                 source = (source is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(source) : null) ?? System.Windows.LogicalTreeHelper.GetParent(source))
            {
                if (source is System.Windows.Controls.ComboBox { IsDropDownOpen: true }) return;
            }
            e.Handled = true;
            window.Close();
        };
        window.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.Source is System.Windows.Controls.Button { IsCancel: true })
                window.Close();
        }));
        window.Closed += (_, _) =>
        {
            // Removes the entry only if it is still this window's, so a newer window under the
            // same key stays registered.
            if (Open.TryGetValue(key, out Entry? current) && ReferenceEquals(current, entry))
                Open.Remove(key);
            completed.TrySetResult(window.GetValue(ResultProperty) as bool?);
        };
        try
        {
            window.Show();
        }
        catch (Exception ex)
        {
            // On a failed Show the task faults with the exception; a Close that throws
            // InvalidOperationException is ignored.
            Open.Remove(key);
            completed.TrySetException(ex);
            try { window.Close(); }
            catch (InvalidOperationException) { }
        }
        return completed.Task;
    }

    /// <summary>
    /// ShowAsync for a dialog: its owner is disabled until the window closes, so it acts modally
    /// without the nested message loop of ShowDialog. A repeat request only shares the result.
    /// </summary>
    internal static async Task<bool?> ShowDialogAsync(string key, Func<Window> factory)
    {
        // Set only when this call runs the factory; if a window already exists under the key,
        // owner stays null and this caller re-enables nothing.
        Window? owner = null;
        try
        {
            return await ShowAsync(key, () =>
            {
                Window window = factory();
                owner = window.Owner;
                if (owner is not null) owner.IsEnabled = false;
                return window;
            });
        }
        finally
        {
            // Runs whether the shared task completes or faults.
            if (owner is not null) owner.IsEnabled = true;
        }
    }

    internal static void Complete(Window window, bool? result)
    {
        if ((bool)window.GetValue(ManagedProperty))
        {
            window.SetValue(ResultProperty, result);
            window.Close();
            return;
        }
        // For a window shown with ShowDialog, setting DialogResult closes it; if it throws while
        // the window is visible, the window is closed directly instead.
        try { window.DialogResult = result; }
        catch (InvalidOperationException) when (window.IsVisible) { window.Close(); }
    }

    private sealed record Entry(Window Window, TaskCompletionSource<bool?> Completion);
}
