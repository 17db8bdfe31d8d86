/*
 * Builds the main shell window. It sizes itself to fit the work area, then wires up the account
 * balance, auto-save reports, mouse wheel routing and overlay activation. Once loaded, it restores
 * cached account data, opens the caption page, creates the overlay and finally checks for updates.
 * Handlers attached to the shared client and settings are detached when the window closes.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;
using Wpf.Ui.Controls;

namespace LiveCaptionsTranslator
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Key under which the main window's bounds are saved and loaded.
        /// </summary>
        const string HomeWindowStateKey = "MainWindow.NewUI1520x913";
        static MainWindow()
        {
            // Any Maximized value is coerced back to Normal for every MainWindow, so the window
            // never maximizes.
            WindowStateProperty.OverrideMetadata(typeof(MainWindow),
                new FrameworkPropertyMetadata(WindowState.Normal, null, (_, value) =>
                    (WindowState)value == WindowState.Maximized ? WindowState.Normal : value));
        }

        public UnifiedOverlayWindow? UnifiedOverlayWindow { get; set; } = null;

        public event Action<bool>? UnifiedOverlayVisibilityChanged;

        /// <summary>
        /// Falls back to the stored preference while no overlay window exists.
        /// </summary>
        public bool IsUnifiedOverlayVisible => UnifiedOverlayWindow?.IsVisible ?? Translator.Setting.ShowUnifiedOverlay;

        public bool IsAutoHeight { get; set; } = true;

        readonly UiResponsivenessMonitor uiMonitor;

        internal string RechargePaymentMethod { get; set; } = "wx";
        Page? rechargeReturnPage;
        Page? accountReturnPage;
        /// <summary>
        /// Hides the auto-save indicator 2.5 s after the latest save report.
        /// </summary>
        readonly DispatcherTimer autoSaveIndicatorTimer = new() { Interval = TimeSpan.FromMilliseconds(2500) };

        public MainWindow()
        {
            InitializeComponent();
            RoundedSurface.AttachWindow(this);
            ShellConnectionText.Text = CommercialClient.EditionLabel;
            uiMonitor = new UiResponsivenessMonitor(Dispatcher, () => MainFrame?.Content?.GetType().Name ?? "未知页面");
            // 订阅余额变化以在主窗口显示剩余时间
            CommercialClient.Instance.RemainingChanged += OnRemainingChanged;
            Setting.AutoSaveCompleted += OnAutoSaveCompleted;
            autoSaveIndicatorTimer.Tick += (_, _) => { autoSaveIndicatorTimer.Stop(); HideAutoSaveIndicator(); };
            // Detaches from the shared client and settings events so they stop calling into a
            // closed window.
            Closed += (_, _) =>
            {
                CommercialClient.Instance.RemainingChanged -= OnRemainingChanged;
                Setting.AutoSaveCompleted -= OnAutoSaveCompleted;
                autoSaveIndicatorTimer.Stop();
                uiMonitor.Dispose();
            };
            // Closes the overlay first. Any exception from that is swallowed, so the main window
            // still closes.
            Closing += (_, _) =>
            {
                try { UnifiedOverlayWindow?.Close(); }
                catch { }
                UnifiedOverlayWindow = null;
            };
            // The true argument means wheel events already handled by inner controls still reach
            // the router.
            AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheelAnywhere), true);
            // Every activation refreshes the masked email. Both activation and deactivation pass
            // through SetOverlayTopmost.
            Activated += (_, _) =>
            {
                SetOverlayTopmost(false);
                RefreshAccountEmail();
            };
            Deactivated += (_, _) => SetOverlayTopmost(true);
            // Cached bootstrap data loads before the email and first page. The update check runs
            // last with continueOnFailure set, and its result is not used here.
            Loaded += async (_, _) =>
            {
                ApplyCompactShell(ActualWidth);
                await CommercialClient.Instance.LoadCachedBootstrapAsync();
                RefreshAccountEmail();
                NavigateTo(typeof(CaptionPage));
                IsAutoHeight = true;
                CommercialClient.Instance.StartClientSynchronization();
                EnsureUnifiedOverlayWindow();
                await CheckForUpdates(true);
            };

            var screenArea = SystemParameters.WorkArea;
            double screenWidth = screenArea.Width;
            double screenHeight = screenArea.Height;
            var savedState = WindowHandler.LoadState(this, Translator.Setting, HomeWindowStateKey);
            const double workspaceWidth = 1520;
            const double workspaceHeight = 913;
            // With a 1920×1040 work area this gives 1888×1008 available, so the size stays at
            // 1520×913. Without usable saved bounds the window is centred at left 200 and top
            // 63.5.
            double availableWidth = Math.Max(MinWidth, screenWidth - 32);
            double availableHeight = Math.Max(MinHeight, screenHeight - 32);
            double width = Math.Min(workspaceWidth, availableWidth);
            double height = Math.Min(workspaceHeight, availableHeight);
            // Saved bounds are used only when they overlap the work area. Left and top are then
            // clamped so the window stays inside it.
            bool hasUsableSavedState = !savedState.IsEmpty && savedState.IntersectsWith(screenArea);
            double left = hasUsableSavedState ? savedState.Left : screenArea.Left + (screenWidth - width) / 2;
            double top = hasUsableSavedState ? savedState.Top : screenArea.Top + (screenHeight - height) / 2;
            left = Math.Clamp(left, screenArea.Left, Math.Max(screenArea.Left, screenArea.Right - width));
            top = Math.Clamp(top, screenArea.Top, Math.Max(screenArea.Top, screenArea.Bottom - height));
            WindowHandler.RestoreState(this, new Rect(left, top, width, height));
            // Setting min equal to max fixes the window at the computed size.
            MinWidth = MaxWidth = width;
            MinHeight = MaxHeight = height;
            ToggleTopmost(false);
        }

        void OnPreviewMouseWheelAnywhere(object sender, MouseWheelEventArgs e)
        {
            if (WheelScrollRouter.TryRoute(e)) e.Handled = true;
        }

        void OnRemainingChanged(long seconds)
        {
            // Runs on the UI thread. Negative input counts as zero. From one hour up the text
            // shows hours with one decimal, otherwise minutes rounded up: 5400 s shows 1.5 hours
            // and 90 s shows 2 minutes.
            Dispatcher.InvokeAsync(() =>
            {
                if (!CommercialClient.Instance.Enabled)
                {
                    RemainingTimeText.Text = "";
                    return;
                }
                var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
                RemainingTimeText.Text = ts.TotalHours >= 1
                    ? $"剩余 {ts.TotalHours:0.0} 小时"
                    : $"剩余 {Math.Ceiling(ts.TotalMinutes):0} 分钟";
                // 让解说页立刻刷新 UI
                if (MainFrame.Content is CaptionPage cp)
                    cp.SetRemainingTime(seconds);
            });
        }

        void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Info("window-control", $"main_minimize; input={PointerButtonFocus.TakeInput(sender as DependencyObject)}");
            WindowState = WindowState.Minimized;
        }

        void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Info("window-control", $"main_close; input={PointerButtonFocus.TakeInput(sender as DependencyObject)}");
            Close();
        }
    }
}
