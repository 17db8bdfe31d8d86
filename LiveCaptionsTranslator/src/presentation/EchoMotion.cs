/*
 * Adds WPF attached behaviours for motion: app-wide duration resources, a brief shrink on pressed
 * buttons, an entrance fade and slide, and animated opening and closing for dialog windows with a
 * shaded backdrop over the owner. Setting Enable, Enter or Dialog runs a change callback. The
 * callback creates one State per element or one DialogState per window and stores it in a private
 * attached property. State hooks Loaded and Unloaded and routed input. DialogState hooks window
 * events, animates on Loaded, and intercepts Closing to fade out before the real close. When
 * client-area animation is off, durations become zero or animations are skipped.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LiveCaptionsTranslator.presentation
{
    /// <summary>
    ///   Applies Echo's shared motion language to an owned content surface.
    ///   The original transform and opacity are restored after every
    ///   interactive or modal animation. Routed mouse and keyboard input
    ///   drives button presses, and reduced motion turns the animations
    ///   into instant changes.
    /// </summary>
    public static class EchoMotion
    {
        /// <summary>
        /// Durations in milliseconds. To and RefreshPreferences turn them into zero when Reduced is
        /// true, so the change lands at once. PlayEnter and the dialog animations use them directly
        /// but return before animating in that case.
        /// </summary>
        public const int PressMilliseconds = 100;
        public const int FeedbackMilliseconds = 140;
        public const int SwitchMilliseconds = 180;
        public const int PageMilliseconds = 200;
        public const int DialogMilliseconds = 240;
        public const int ExitMilliseconds = 160;

        /// <summary>
        ///   True when ClientAreaAnimation is disabled.
        /// </summary>
        public static bool Reduced
        {
            // This is read again on every access, so callers always see the current system
            // setting. There is no cached value.
            get { return !SystemParameters.ClientAreaAnimation; }
        }

        /// <summary>
        /// Inherited attached flag. State writes the current Reduced value onto its root on load
        /// and on each preference change, so every descendant without a local value inherits it.
        /// </summary>
        public static readonly DependencyProperty ReducedMotionProperty =
            DependencyProperty.RegisterAttached("ReducedMotion",
                typeof(bool), typeof(EchoMotion),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Besides turning press feedback on or off through EnableChanged, this flag marks the
        /// boundary that OwnsInteraction looks for. DialogChanged also sets it on dialog windows.
        /// </summary>
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.RegisterAttached("Enable", typeof(bool),
                typeof(EchoMotion),
                new PropertyMetadata(false, EnableChanged));

        /// <summary>
        /// Setting this to true on a loaded element plays the entrance at once. While it stays
        /// true, the entrance plays again on every Loaded. Setting it to false does not stop an
        /// entrance that is already running.
        /// </summary>
        public static readonly DependencyProperty EnterProperty =
            DependencyProperty.RegisterAttached("Enter", typeof(bool),
                typeof(EchoMotion),
                new PropertyMetadata(false, EnterChanged));

        /// <summary>
        /// Only Window targets react. DialogChanged ignores any other element.
        /// </summary>
        public static readonly DependencyProperty DialogProperty =
            DependencyProperty.RegisterAttached("Dialog", typeof(bool),
                typeof(EchoMotion),
                new PropertyMetadata(false, DialogChanged));

        /// <summary>
        /// Defaults to true. When false, the dialog only fades, and its content is neither scaled
        /// nor moved.
        /// </summary>
        public static readonly DependencyProperty DialogTransformProperty =
            DependencyProperty.RegisterAttached("DialogTransform",
                typeof(bool), typeof(EchoMotion),
                new PropertyMetadata(true));

        /// <summary>
        /// Private slot holding the window's DialogState, so a later change to Dialog can find the
        /// old state and detach it.
        /// </summary>
        private static readonly DependencyProperty DialogStateProperty =
            DependencyProperty.RegisterAttached("DialogState",
                typeof(DialogState), typeof(EchoMotion));

        /// <summary>
        /// Private slot holding at most one State per element. Ensure reads it before creating a
        /// new one.
        /// </summary>
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State),
                typeof(EchoMotion));

        public static IEasingFunction EaseOut
        {
            // A new CubicEase is built on every read, so each animation gets its own easing
            // instance.
            get { return new CubicEase { EasingMode = EasingMode.EaseOut }; }
        }

        /// <summary>
        /// Publishes switch and feedback durations as application resources. For example, with
        /// animation on, EchoSwitchDuration is 180 ms; with it off, both are zero. Nothing happens
        /// when there is no current Application.
        /// </summary>
        public static void RefreshPreferences()
        {
            Application application = Application.Current;
            if (application == null)
            {
                return;
            }

            application.Resources["EchoSwitchDuration"] = new Duration(
                TimeSpan.FromMilliseconds(
                    Reduced ? 0 : SwitchMilliseconds));
            application.Resources["EchoFeedbackDuration"] = new Duration(
                TimeSpan.FromMilliseconds(
                    Reduced ? 0 : FeedbackMilliseconds));
        }

        public static bool GetReducedMotion(DependencyObject value)
        {
            return (bool)value.GetValue(ReducedMotionProperty);
        }

        public static void SetReducedMotion(DependencyObject value,
            bool reduced)
        {
            value.SetValue(ReducedMotionProperty, reduced);
        }

        public static bool GetEnable(DependencyObject value)
        {
            return (bool)value.GetValue(EnableProperty);
        }

        public static void SetEnable(DependencyObject value, bool enabled)
        {
            value.SetValue(EnableProperty, enabled);
        }

        public static bool GetEnter(DependencyObject value)
        {
            return (bool)value.GetValue(EnterProperty);
        }

        public static void SetEnter(DependencyObject value, bool enabled)
        {
            value.SetValue(EnterProperty, enabled);
        }

        public static bool GetDialog(DependencyObject value)
        {
            return (bool)value.GetValue(DialogProperty);
        }

        public static void SetDialog(DependencyObject value, bool enabled)
        {
            value.SetValue(DialogProperty, enabled);
        }

        public static bool GetDialogTransform(DependencyObject value)
        {
            return (bool)value.GetValue(DialogTransformProperty);
        }

        public static void SetDialogTransform(DependencyObject value,
            bool enabled)
        {
            value.SetValue(DialogTransformProperty, enabled);
        }

        private static void DialogChanged(DependencyObject value,
            DependencyPropertyChangedEventArgs args)
        {
            // Non-window targets are ignored entirely.
            if (!(value is Window window))
            {
                return;
            }

            // The previous state is always detached first, so its window handlers, backdrop and
            // input suppression never run alongside a replacement.
            if (window.GetValue(DialogStateProperty) is DialogState old)
            {
                old.Detach();
            }

            if (!(bool)args.NewValue)
            {
                window.ClearValue(DialogStateProperty);
                return;
            }

            var state = new DialogState(window);
            window.SetValue(DialogStateProperty, state);
            // Turning Enable on here runs EnableChanged, so buttons inside the dialog also get
            // press feedback. This happens before Attach subscribes the dialog's own events.
            SetEnable(window, true);
            state.Attach();
        }

        /// <summary>
        /// Creates a target-only animation, which starts from whatever value the property currently
        /// shows. For example, To(0.98, 100) moves a scale from 1 to 0.98 in 100 ms. With reduced
        /// motion, the duration is zero and the value jumps.
        /// </summary>
        public static DoubleAnimation To(double value, int milliseconds)
        {
            return new DoubleAnimation(
                value,
                TimeSpan.FromMilliseconds(Reduced ? 0 : milliseconds))
            { EasingFunction = EaseOut };
        }

        /// <summary>
        /// Returns the element's single State, creating it on first use. Loaded and Unloaded are
        /// subscribed only at creation, so repeated calls never add duplicate handlers.
        /// </summary>
        private static State Ensure(FrameworkElement root)
        {
            if (root.GetValue(StateProperty) is State existing)
            {
                return existing;
            }

            var state = new State(root);
            root.SetValue(StateProperty, state);
            root.Loaded += state.Loaded;
            root.Unloaded += state.Unloaded;
            return state;
        }

        private static void EnableChanged(DependencyObject value,
            DependencyPropertyChangedEventArgs args)
        {
            if (!(value is FrameworkElement root))
            {
                return;
            }

            // Unloaded runs first to remove any existing handlers and restore transforms. Loaded
            // then re-wires according to the new Enable value, but only if the element is already
            // loaded; otherwise wiring waits for the real Loaded event. Because Loaded also checks
            // Enter, toggling Enable on a loaded element with Enter set replays the entrance.
            State state = Ensure(root);
            state.Unloaded(root, new RoutedEventArgs());
            if (root.IsLoaded)
            {
                state.Loaded(root, new RoutedEventArgs());
            }
        }

        private static void EnterChanged(DependencyObject value,
            DependencyPropertyChangedEventArgs args)
        {
            if (!(value is FrameworkElement root))
            {
                return;
            }

            // Setting Enter to false does nothing here. Only a change to true on an element
            // already in the tree triggers the entrance.
            State state = Ensure(root);
            if (state != null && root.IsLoaded && (bool)args.NewValue)
            {
                state.PlayEnter();
            }
        }

        /// <summary>
        /// Per-element record of the entrance transform and of the one button currently shown
        /// pressed. Its Loaded and Unloaded methods double as the element's event handlers.
        /// </summary>
        private sealed class State
        {
            private readonly FrameworkElement root;
            /// <summary>
            /// OriginalTransform and Translation hold the element's transform from before the
            /// entrance and the slide added for it. A non-null Translation means an entrance
            /// transform is applied.
            /// </summary>
            internal Transform OriginalTransform;
            internal TranslateTransform Translation;
            /// <summary>
            /// Pressed, ButtonOriginalTransform and ButtonScale describe at most one shrunk button
            /// at a time. Press and Release overwrite and clear them together.
            /// </summary>
            internal Button Pressed;
            internal Transform ButtonOriginalTransform;
            internal ScaleTransform ButtonScale;
            /// <summary>
            /// Cleanup of a release animation that is still running. The next Release runs it
            /// early, so one button's transform is restored before another button is handled.
            /// </summary>
            internal Action PendingButtonRestore;
            /// <summary>
            /// Listening and PreferenceListening guard against subscribing the same handlers twice
            /// when Loaded fires more than once.
            /// </summary>
            internal bool Listening;
            internal bool PreferenceListening;

            public State(FrameworkElement root)
            {
                this.root = root;
            }

            internal void Loaded(object sender, RoutedEventArgs e)
            {
                // Resources and the inherited flag are refreshed on each load, because the system
                // setting may have changed while the element was out of the tree.
                RefreshPreferences();
                SetReducedMotion(root, Reduced);
                if (!PreferenceListening)
                {
                    SystemParameters.StaticPropertyChanged +=
                        PreferenceChanged;
                    PreferenceListening = true;
                }
                if (GetEnable(root) && !Listening)
                {
                    // The final true is handledEventsToo. Presses still reach these handlers after
                    // a Button or another control marks the event handled.
                    root.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                        new MouseButtonEventHandler(Down), true);
                    root.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                        new MouseButtonEventHandler(Up), true);
                    root.AddHandler(UIElement.PreviewKeyDownEvent,
                        new System.Windows.Input.KeyEventHandler(KeyDown),
                        true);
                    root.AddHandler(UIElement.PreviewKeyUpEvent,
                        new System.Windows.Input.KeyEventHandler(KeyUp),
                        true);
                    root.AddHandler(UIElement.LostMouseCaptureEvent,
                        new MouseEventHandler(LostCapture), true);
                    root.AddHandler(System.Windows.Input.Keyboard
                        .LostKeyboardFocusEvent,
                        new System.Windows.Input.KeyboardFocusChangedEventHandler(
                            LostFocus), true);
                    Listening = true;
                }
                if (GetEnter(root))
                {
                    PlayEnter();
                }
            }

            internal void Unloaded(object sender, RoutedEventArgs e)
            {
                if (Listening)
                {
                    // RemoveHandler gets new delegate instances, which match the added ones
                    // because delegate equality compares the target and the method.
                    root.RemoveHandler(
                        UIElement.PreviewMouseLeftButtonDownEvent,
                        new MouseButtonEventHandler(Down));
                    root.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                        new MouseButtonEventHandler(Up));
                    root.RemoveHandler(UIElement.PreviewKeyDownEvent,
                        new System.Windows.Input.KeyEventHandler(KeyDown));
                    root.RemoveHandler(UIElement.PreviewKeyUpEvent,
                        new System.Windows.Input.KeyEventHandler(KeyUp));
                    root.RemoveHandler(UIElement.LostMouseCaptureEvent,
                        new MouseEventHandler(LostCapture));
                    root.RemoveHandler(System.Windows.Input.Keyboard
                        .LostKeyboardFocusEvent,
                        new System.Windows.Input.KeyboardFocusChangedEventHandler(
                            LostFocus));
                    Listening = false;
                }
                if (PreferenceListening)
                {
                    // The static SystemParameters event holds a reference to this State and,
                    // through it, the element. Unsubscribing on unload drops that reference.
                    SystemParameters.StaticPropertyChanged -=
                        PreferenceChanged;
                    PreferenceListening = false;
                }
                // Any pressed button snaps back and any entrance is cancelled without animation,
                // so nothing is left half-transformed while unloaded.
                Release(false);
                ResetEnter();
            }

            /// <summary>
            /// Runs for every SystemParameters property change, not just the animation setting, so
            /// it re-reads everything each time. When motion becomes reduced, running press and
            /// entrance effects are stopped at once.
            /// </summary>
            private void PreferenceChanged(object sender,
                PropertyChangedEventArgs e)
            {
                RefreshPreferences();
                SetReducedMotion(root, Reduced);
                if (Reduced)
                {
                    Release(false);
                    ResetEnter();
                }
            }

            internal void PlayEnter()
            {
                // Any earlier entrance is undone first, so repeated calls never stack
                // translations. An element that is not visible gets no entrance.
                ResetEnter();
                if (Reduced || !root.IsVisible)
                {
                    return;
                }
                // The existing transform is wrapped in a group with a new translation instead of
                // being replaced, so it keeps applying during the slide.
                OriginalTransform = root.RenderTransform;
                Translation = new TranslateTransform();
                var group = new TransformGroup();
                if (OriginalTransform != null)
                {
                    group.Children.Add(OriginalTransform);
                }
                group.Children.Add(Translation);
                // SetCurrentValue changes the effective value without replacing its source, so a
                // binding or style on RenderTransform is kept.
                root.SetCurrentValue(UIElement.RenderTransformProperty, group);
                // Over 200 ms, opacity rises from 0.65 to 1 while the content slides up 4 pixels
                // to rest. FillBehavior.Stop makes both properties fall back to their base values
                // once done.
                root.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0.65, 1,
                        TimeSpan.FromMilliseconds(PageMilliseconds))
                    { EasingFunction = EaseOut, FillBehavior = FillBehavior.Stop });
                DoubleAnimation animation = new DoubleAnimation(
                    4, 0, TimeSpan.FromMilliseconds(PageMilliseconds))
                {
                    EasingFunction = EaseOut,
                    FillBehavior = FillBehavior.Stop
                };
                // The Completed handler resets only if this run's translation is still current. A
                // completion left over from an earlier entrance cannot undo a newer one.
                TranslateTransform identity = Translation;
                animation.Completed += (_, _) =>
                {
                    if (Translation == identity)
                    {
                        ResetEnter();
                    }
                };
                Translation.BeginAnimation(TranslateTransform.YProperty,
                    animation);
            }

            private void ResetEnter()
            {
                // Passing null removes the animation clocks so base values show again. The
                // transform is restored only when an entrance actually installed one, using
                // Transform.Identity if there was none before.
                root.BeginAnimation(UIElement.OpacityProperty, null);
                Translation?.BeginAnimation(TranslateTransform.YProperty,
                    null);
                if (Translation != null)
                {
                    root.SetCurrentValue(UIElement.RenderTransformProperty,
                        OriginalTransform ?? Transform.Identity);
                }
                Translation = null;
                OriginalTransform = null;
            }

            /// <summary>
            /// Walks up from the event source through visual parents, or logical parents for
            /// non-visual content such as text elements, and returns the first Button only if it is
            /// enabled. Toggle buttons, text boxes and password boxes end the search with null, so
            /// presses inside them, or on toggle buttons, never scale an enclosing Button.
            /// </summary>
            private static Button FindButton(object source)
            {
                var current = source as DependencyObject;
                while (current != null)
                {
                    if (current is System.Windows.Controls.Primitives
                            .ToggleButton
                        || current is System.Windows.Controls.Primitives
                            .TextBoxBase
                        || current is System.Windows.Controls.PasswordBox)
                    {
                        return null;
                    }
                    if (current is Button button)
                    {
                        return button.IsEnabled ? button : null;
                    }
                    current = current is Visual
                        ? VisualTreeHelper.GetParent(current)
                        : System.Windows.LogicalTreeHelper.GetParent(current);
                }
                return null;
            }

            private void Press(Button button)
            {
                // Releasing first keeps at most one button shrunk. A null button or reduced motion
                // still clears any previous press.
                Release(false);
                if (button == null || Reduced)
                {
                    return;
                }
                Pressed = button;
                ButtonOriginalTransform = button.RenderTransform;
                ButtonScale = new ScaleTransform(1, 1);
                var group = new TransformGroup();
                if (ButtonOriginalTransform != null)
                {
                    group.Children.Add(ButtonOriginalTransform);
                }
                group.Children.Add(ButtonScale);
                button.SetCurrentValue(UIElement.RenderTransformProperty, group);
                // Centre on the button's middle so it shrinks evenly. A 120×40 button scales about
                // (60, 20), and at 0.98 it loses 1.2 px on each side horizontally.
                ButtonScale.CenterX = button.ActualWidth / 2;
                ButtonScale.CenterY = button.ActualHeight / 2;
                ButtonScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    To(0.98, PressMilliseconds));
                ButtonScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    To(0.98, PressMilliseconds));
            }

            private void Release(bool animate)
            {
                // A cleanup from an earlier animated release is run before anything else, so that
                // button's transform is restored at once.
                Action restore = PendingButtonRestore;
                PendingButtonRestore = null;
                restore?.Invoke();

                // Fields are copied to locals and cleared immediately. A new Press can then start
                // while this release animation keeps working on its own copies.
                Button button = Pressed;
                ScaleTransform scale = ButtonScale;
                Transform original = ButtonOriginalTransform;
                Pressed = null;
                ButtonScale = null;
                ButtonOriginalTransform = null;
                if (button == null || scale == null)
                {
                    return;
                }
                if (!animate || Reduced)
                {
                    Cleanup();
                    return;
                }
                // Scale returns to 1 over 100 ms. SnapshotAndReplace starts from the currently
                // animated value, so a half-finished press grows back smoothly.
                PendingButtonRestore = Cleanup;
                DoubleAnimation animation = To(1, PressMilliseconds);
                animation.Completed += (_, _) =>
                {
                    // Cleanup is a local function whose closure belongs to this Release call. The
                    // new delegate equals the stored one only when this same call's cleanup is
                    // still pending, and a later Release makes them differ.
                    if (PendingButtonRestore != (Action)Cleanup)
                    {
                        return;
                    }
                    PendingButtonRestore = null;
                    Cleanup();
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    animation, HandoffBehavior.SnapshotAndReplace);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    To(1, PressMilliseconds), HandoffBehavior.SnapshotAndReplace);

                void Cleanup()
                {
                    // The button's transform is restored only while it is still the group holding
                    // this scale, so a transform set elsewhere afterwards is not overwritten.
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    if (button.RenderTransform is TransformGroup group
                        && group.Children.Contains(scale))
                    {
                        button.SetCurrentValue(UIElement.RenderTransformProperty,
                            original ?? Transform.Identity);
                    }
                }
            }

            /// <summary>
            /// Finds the nearest ancestor with Enable set and reports whether it is this root.
            /// Preview events tunnel through every enabled ancestor, so without this check nested
            /// roots would both handle the same press.
            /// </summary>
            private bool OwnsInteraction(object source)
            {
                var current = source as DependencyObject;
                while (current != null)
                {
                    if (GetEnable(current))
                    {
                        return ReferenceEquals(current, root);
                    }
                    current = current is Visual
                        ? VisualTreeHelper.GetParent(current)
                        : System.Windows.LogicalTreeHelper.GetParent(current);
                }
                return false;
            }

            private void Down(object sender, MouseButtonEventArgs e)
            {
                if (OwnsInteraction(e.OriginalSource))
                {
                    Press(FindButton(e.OriginalSource));
                }
            }

            /// <summary>
            /// Any left-button release ends the press with animation, wherever it happens.
            /// </summary>
            private void Up(object sender, MouseButtonEventArgs e)
            {
                Release(true);
            }

            private void LostCapture(object sender, MouseEventArgs e)
            {
                Release(true);
            }

            /// <summary>
            /// Focus leaving ends the press immediately, without the grow-back animation.
            /// </summary>
            private void LostFocus(object sender,
                System.Windows.Input.KeyboardFocusChangedEventArgs e)
            {
                Release(false);
            }

            private void KeyDown(object sender,
                System.Windows.Input.KeyEventArgs e)
            {
                // Key repeats are ignored, so holding Space or Enter does not restart the press on
                // every repeat.
                if (!e.IsRepeat
                    && (e.Key == System.Windows.Input.Key.Space
                        || e.Key == System.Windows.Input.Key.Enter)
                    && OwnsInteraction(e.OriginalSource))
                {
                    Press(FindButton(e.OriginalSource));
                }
            }

            private void KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Space
                    || e.Key == System.Windows.Input.Key.Enter)
                {
                    Release(true);
                }
            }
        }

        /// <summary>
        /// Per-window dialog motion: opening fade and scale, owner backdrop, and a delayed close
        /// that fades out first. leaving marks an exit in progress, allowClose lets the real close
        /// through, detached stops all further work, and exitVersion lets stale completions
        /// recognise themselves.
        /// </summary>
        private sealed class DialogState
        {
            private readonly Window window;
            private bool loaded;
            private bool leaving;
            private bool allowClose;
            private bool detached;
            private bool? result;
            private UIElement surface;
            private Transform original;
            private ScaleTransform scale;
            private TranslateTransform translation;
            private IInputElement previousFocus;
            private double originalOpacity;
            private AdornerLayer backdropLayer;
            private DialogBackdrop backdrop;
            private IDisposable inputSuppression;
            private bool exitInputListening;
            private bool previousHitTestVisible;
            private int exitVersion;

            public DialogState(Window window)
            {
                this.window = window;
            }

            internal bool IsLeaving => leaving;

            internal void Attach()
            {
                // Closing is deliberately not subscribed here. Loaded adds it, so only dialogs
                // that have loaded get an exit animation.
                window.Loaded += Loaded;
                window.Closed += Closed;
                window.IsVisibleChanged += VisibilityChanged;
                window.Activated += ActivationChanged;
                window.Deactivated += ActivationChanged;
                UpdateInputProtection();
            }

            private void ActivationChanged(object sender, EventArgs e)
            {
                UpdateInputProtection();
            }

            /// <summary>
            /// Hiding the window cancels any exit in progress and removes the backdrop. Showing it
            /// again after it has loaded restores the backdrop.
            /// </summary>
            private void VisibilityChanged(object sender,
                DependencyPropertyChangedEventArgs e)
            {
                UpdateInputProtection();
                if (!window.IsVisible)
                {
                    CancelExit();
                    RemoveBackdrop();
                }
                else if (loaded)
                {
                    AddBackdrop();
                }
            }

            /// <summary>
            /// Suppression is held while the window is visible and not detached, and, for windows
            /// NonBlockingWindow.IsManaged reports, only while they are active. ??= keeps a single
            /// token. If there is no GlobalInputHook, nothing is held and it is tried again on the
            /// next change.
            /// </summary>
            private void UpdateInputProtection()
            {
                bool active = window.IsVisible && !detached
                    && (!NonBlockingWindow.IsManaged(window)
                        || window.IsActive);
                if (!active)
                {
                    inputSuppression?.Dispose();
                    inputSuppression = null;
                }
                else
                {
                    inputSuppression ??=
                        Translator.GlobalInputHook?.SuppressActions(
                            "Dialog input");
                }
            }

            private void Loaded(object sender, RoutedEventArgs e)
            {
                // Runs once per DialogState, even if Loaded fires again.
                if (loaded)
                {
                    return;
                }
                loaded = true;
                // The owner's focused element is remembered so Closed can hand focus back to it.
                previousFocus = window.Owner == null
                    ? null
                    : FocusManager.GetFocusedElement(window.Owner);
                // The window's opacity at load becomes the target of the fade-in, so a dialog set
                // to 0.9 fades to 0.9 rather than to 1.
                originalOpacity = window.Opacity;
                AddBackdrop();
                window.Closing += Closing;
                // With reduced motion, the backdrop is added without animation and the dialog
                // appears at once without fade or transform.
                if (Reduced)
                {
                    return;
                }

                if (GetDialogTransform(window)
                    && window.Content is UIElement element)
                {
                    surface = element;
                    original = surface.RenderTransform;
                    // Content starts at 98.5% size and 6 px lower, then settles to full size and
                    // position over 240 ms. A 400×300 surface scales about (200, 150).
                    scale = new ScaleTransform(.985, .985);
                    translation = new TranslateTransform(0, 6);
                    var group = new TransformGroup();
                    if (original != null)
                    {
                        group.Children.Add(original);
                    }
                    group.Children.Add(scale);
                    group.Children.Add(translation);
                    surface.SetCurrentValue(UIElement.RenderTransformProperty,
                        group);
                    scale.CenterX = element.RenderSize.Width / 2;
                    scale.CenterY = element.RenderSize.Height / 2;
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                        To(1, DialogMilliseconds));
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                        To(1, DialogMilliseconds));
                    translation.BeginAnimation(TranslateTransform.YProperty,
                        To(0, DialogMilliseconds));
                }

                // FillBehavior.Stop returns opacity to its base value once the fade ends.
                // Completed then removes the transforms, unless an exit has started, because Reset
                // would otherwise cancel the exit fade.
                var opacityAnimation = new DoubleAnimation(
                    0, originalOpacity,
                    TimeSpan.FromMilliseconds(DialogMilliseconds))
                {
                    EasingFunction = EaseOut,
                    FillBehavior = FillBehavior.Stop
                };
                opacityAnimation.Completed += (_, _) =>
                {
                    if (!leaving)
                    {
                        Reset();
                    }
                };
                window.BeginAnimation(UIElement.OpacityProperty,
                    opacityAnimation, HandoffBehavior.SnapshotAndReplace);
            }

            /// <summary>
            /// There is no backdrop for windows NonBlockingWindow.IsManaged reports, after
            /// detaching, while hidden, or when one already exists. One is added only when the
            /// owner's content has an adorner layer.
            /// </summary>
            private void AddBackdrop()
            {
                if (NonBlockingWindow.IsManaged(window))
                {
                    return;
                }
                if (detached || !window.IsVisible || backdrop != null)
                {
                    return;
                }
                if (window.Owner?.Content is UIElement element)
                {
                    backdropLayer = AdornerLayer.GetAdornerLayer(element);
                    if (backdropLayer != null)
                    {
                        // Hit testing is off, so the backdrop never takes mouse input meant for
                        // the owner's content.
                        backdrop = new DialogBackdrop(element)
                        {
                            IsHitTestVisible = false
                        };
                        backdropLayer.Add(backdrop);
                        if (!Reduced)
                        {
                            backdrop.BeginAnimation(UIElement.OpacityProperty,
                                new DoubleAnimation(0, 1,
                                    TimeSpan.FromMilliseconds(
                                        DialogMilliseconds))
                                { EasingFunction = EaseOut });
                        }
                    }
                }
            }

            /// <summary>
            /// Its fade animation is stopped before removal, and both references are cleared so
            /// AddBackdrop can create a new one later.
            /// </summary>
            private void RemoveBackdrop()
            {
                if (backdrop != null)
                {
                    backdrop.BeginAnimation(UIElement.OpacityProperty, null);
                    backdropLayer?.Remove(backdrop);
                }
                backdrop = null;
                backdropLayer = null;
            }

            /// <summary>
            /// During the exit fade, the window stops taking mouse hits and key input is filtered.
            /// The previous hit-test setting is saved for RestoreExitInput.
            /// </summary>
            private void ProtectExitInput()
            {
                if (exitInputListening)
                {
                    return;
                }
                previousHitTestVisible = window.IsHitTestVisible;
                window.SetCurrentValue(UIElement.IsHitTestVisibleProperty,
                    false);
                System.Windows.Input.InputManager.Current
                    .PreProcessInput += BlockExitInput;
                exitInputListening = true;
            }

            /// <summary>
            /// Only while an exit is running, and only keyboard and text input, is considered.
            /// Input is let through when the window is inactive, holds no keyboard focus, and the
            /// source is outside it. Anything else is cancelled, so keystrokes cannot act on a
            /// dialog that is already closing.
            /// </summary>
            private void BlockExitInput(object sender,
                System.Windows.Input.PreProcessInputEventArgs e)
            {
                if (!leaving || detached)
                {
                    return;
                }
                if (e.StagingItem.Input is not
                    (System.Windows.Input.KeyEventArgs
                        or System.Windows.Input.TextCompositionEventArgs))
                {
                    return;
                }
                if (!window.IsActive && !window.IsKeyboardFocusWithin
                    && (e.StagingItem.Input.Source as DependencyObject
                        is not { } source
                        || Window.GetWindow(source) != window))
                {
                    return;
                }
                e.Cancel();
            }

            /// <summary>
            /// Undoes ProtectExitInput exactly once, restoring the saved hit-test value.
            /// </summary>
            private void RestoreExitInput()
            {
                if (!exitInputListening)
                {
                    return;
                }
                System.Windows.Input.InputManager.Current
                    .PreProcessInput -= BlockExitInput;
                exitInputListening = false;
                window.SetCurrentValue(UIElement.IsHitTestVisibleProperty,
                    previousHitTestVisible);
            }

            /// <summary>
            /// Bumping exitVersion makes any pending exit completion ignore itself. Flags, input
            /// and opening transforms are then put back.
            /// </summary>
            private void CancelExit()
            {
                exitVersion++;
                leaving = allowClose = false;
                RestoreExitInput();
                Reset();
            }

            private void Closing(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // The close passes straight through when it is the real close after the fade, when
                // detached, when another handler already cancelled it, under reduced motion, or
                // when the window is hidden.
                if (allowClose || detached || e.Cancel
                    || Reduced || !window.IsVisible)
                {
                    return;
                }
                // Further close requests during the fade stay cancelled but do not start a second
                // exit.
                e.Cancel = true;
                if (leaving)
                {
                    return;
                }
                leaving = true;
                // This run's version number and the current DialogResult are captured. The result
                // is applied again after the fade.
                int version = ++exitVersion;
                result = window.DialogResult;
                // Current values are read before Reset removes the opening animations. A dialog
                // closed halfway through its fade-in at 0.4 therefore fades from 0.4 to 0 instead
                // of jumping.
                double opacity = window.Opacity;
                double backdropOpacity = backdrop?.Opacity ?? 1;
                Reset();
                ProtectExitInput();
                // Over 160 ms, opacity falls to 0, and HoldEnd keeps it there until the real close
                // happens.
                DoubleAnimation animation = new DoubleAnimation(opacity, 0,
                    TimeSpan.FromMilliseconds(ExitMilliseconds))
                {
                    EasingFunction = EaseOut,
                    FillBehavior = FillBehavior.HoldEnd
                };
                animation.Completed += (_, _) =>
                {
                    if (detached || !leaving || version != exitVersion
                        || !window.IsVisible)
                    {
                        return;
                    }
                    // allowClose lets the next Closing pass through. Setting DialogResult closes a
                    // modal window. The setter throws InvalidOperationException when the window
                    // was not shown as a dialog, and in that case Close is used instead.
                    allowClose = true;
                    try
                    {
                        if (result.HasValue)
                        {
                            window.DialogResult = result;
                        }
                        else
                        {
                            window.Close();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        window.Close();
                    }
                    // When the close went ahead, Closed has already detached this state. Otherwise
                    // the window is still open, for example because another Closing handler
                    // cancelled, so the exit state is rolled back.
                    if (!detached)
                    {
                        CancelExit();
                    }
                };
                window.BeginAnimation(UIElement.OpacityProperty, animation,
                    HandoffBehavior.SnapshotAndReplace);
                backdrop?.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(backdropOpacity, 0,
                        TimeSpan.FromMilliseconds(ExitMilliseconds))
                    { EasingFunction = EaseOut });
            }

            /// <summary>
            /// Stops every opening or exit animation and restores the surface's transform only
            /// while the group holding this scale is still installed. The references are then
            /// cleared, so a second call leaves transforms alone.
            /// </summary>
            private void Reset()
            {
                window.BeginAnimation(UIElement.OpacityProperty, null);
                backdrop?.BeginAnimation(UIElement.OpacityProperty, null);
                scale?.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                translation?.BeginAnimation(TranslateTransform.YProperty, null);
                if (surface != null && scale != null
                    && surface.RenderTransform is TransformGroup group
                    && group.Children.Contains(scale))
                {
                    surface.SetCurrentValue(UIElement.RenderTransformProperty,
                        original ?? Transform.Identity);
                }
                scale = null;
                translation = null;
                surface = null;
                original = null;
            }

            private void Closed(object sender, EventArgs e)
            {
                // Detach runs first, so no exit or input protection outlives the window.
                Detach();
                // Focus goes back to the remembered element only when the owner is active and the
                // element is still visible and enabled.
                if (window.Owner is { IsActive: true }
                    && previousFocus is UIElement element
                    && element.IsVisible && element.IsEnabled)
                {
                    System.Windows.Input.Keyboard.Focus(element);
                }
                previousFocus = null;
            }

            internal void Detach()
            {
                // detached is set first, so UpdateInputProtection releases the suppression token
                // and the guards in the other handlers return early.
                detached = true;
                UpdateInputProtection();
                window.Loaded -= Loaded;
                window.Closing -= Closing;
                window.Closed -= Closed;
                window.IsVisibleChanged -= VisibilityChanged;
                window.Activated -= ActivationChanged;
                window.Deactivated -= ActivationChanged;
                CancelExit();
                RemoveBackdrop();
            }
        }

        /// <summary>
        /// Adorner that shades the owner's content with a black rounded rectangle. Alpha 30 out of
        /// 255 is about 12% coverage, with a corner radius of 36.
        /// </summary>
        private sealed class DialogBackdrop : Adorner
        {
            public DialogBackdrop(UIElement adornedElement)
                : base(adornedElement)
            {
            }

            protected override void OnRender(DrawingContext dc)
            {
                dc.DrawRoundedRectangle(
                    new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)),
                    null, new Rect(AdornedElement.RenderSize), 36, 36);
            }
        }
    }
}
