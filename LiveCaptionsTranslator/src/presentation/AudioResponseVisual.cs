/*
 * Draws an audio-level indicator in one of three modes: a centered SVG bar strip filled in
 * proportion to the level, two closed radar rings, or a single open sine waveform. Level changes
 * and lifecycle, visibility, window-state and system-parameter events all go through Wake, which
 * repaints and starts a per-frame CompositionTarget.Rendering handler only while the element is
 * loaded, visible, in a non-minimized window and has something to animate. Each frame, RenderFrame
 * eases the shared envelope (loudness) and presence (activity) fields toward their targets, then
 * repaints. Once those fields settle it unsubscribes itself. OnRender reads those fields to shape
 * whichever mode is selected.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using SharpVectors.Converters;

namespace LiveCaptionsTranslator.presentation;

/// <summary>Event-driven Echo waveform and concentric radar rings with a frozen idle baseline.</summary>
public sealed class AudioResponseVisual : FrameworkElement
{
    /// <summary>
    /// Active, Level and SecondaryLevel use the Changed callback, so setting them both repaints and
    /// may start the frame loop; Rings and Stroke only mark the element for re-render.
    /// </summary>
    public static readonly DependencyProperty ActiveProperty = DependencyProperty.Register(
        nameof(Active), typeof(bool), typeof(AudioResponseVisual),
        new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(double), typeof(AudioResponseVisual),
        new PropertyMetadata(0d, Changed));
    public static readonly DependencyProperty SecondaryLevelProperty = DependencyProperty.Register(
        nameof(SecondaryLevel), typeof(double), typeof(AudioResponseVisual),
        new PropertyMetadata(0d, Changed));
    public static readonly DependencyProperty RingsProperty = DependencyProperty.Register(
        nameof(Rings), typeof(bool), typeof(AudioResponseVisual),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(AudioResponseVisual),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(45, 60, 90)), FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Changing this rebuilds the cached vector drawing in BarsChanged; a non-null value switches
    /// OnRender to bar mode ahead of Rings.
    /// </summary>
    public static readonly DependencyProperty BarsSourceProperty = DependencyProperty.Register(
        nameof(BarsSource), typeof(Uri), typeof(AudioResponseVisual),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, BarsChanged));

    /// <summary>
    /// True while RenderFrame is subscribed to CompositionTarget.Rendering; guards against
    /// subscribing twice and against unsubscribing when not subscribed.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Smoothed loudness in the range 0 to 1, eased toward the louder of Level and SecondaryLevel
    /// divided by 100.
    /// </summary>
    private double envelope;
    /// <summary>
    /// Fades from 0 to 1 while Active is set and back to 0 when cleared; at 0 the rings are plain
    /// circles and the waveform is flat, which gives the still idle baseline.
    /// </summary>
    private double presence;
    /// <summary>
    /// Stopwatch tick count of the previous frame, used to turn frame spacing into elapsed seconds.
    /// </summary>
    private long previous;
    /// <summary>
    /// Window hosting the element, captured on Loaded so minimizing it can stop the frame loop.
    /// </summary>
    private Window? owner;
    private DrawingGroup? barsDrawing;

    public bool Active
    {
        get => (bool)GetValue(ActiveProperty);
        set => SetValue(ActiveProperty, value);
    }

    public double Level
    {
        get => (double)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public double SecondaryLevel
    {
        get => (double)GetValue(SecondaryLevelProperty);
        set => SetValue(SecondaryLevelProperty, value);
    }

    public bool Rings
    {
        get => (bool)GetValue(RingsProperty);
        set => SetValue(RingsProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Uri? BarsSource
    {
        get => (Uri?)GetValue(BarsSourceProperty);
        set => SetValue(BarsSourceProperty, value);
    }

    internal bool IsRendering => rendering;
    internal double SmoothedLevel => envelope;

    /// <summary>
    /// Half the height minus 2 is the hard limit, so the curve never touches the edges; presence
    /// adds up to 0.6 and the level is raised to the power 0.6 so quiet input still shows. For
    /// example, height 40 gives 0.6 at level 0 and min(18, 0.6 + 17.4) = 18 at level 1; a height of
    /// 4 or less gives 0.
    /// </summary>
    internal static double CurveAmplitude(double height, double level, double listeningPresence) =>
        Math.Max(0, Math.Min(height / 2 - 2,
            0.6 * Math.Clamp(listeningPresence, 0, 1) +
            Math.Pow(Math.Clamp(level, 0, 1), 0.6) * Math.Max(0, height / 2 - 2.6)));

    private static void BarsChanged(DependencyObject value, DependencyPropertyChangedEventArgs e)
    {
        var visual = (AudioResponseVisual)value;
        if (e.NewValue is Uri source)
        {
            // Renders the SVG at a fixed 280 by 20 size; OnRender centers and clips with the same
            // numbers, so they must stay in step.
            var viewbox = new SvgViewbox { Source = source, Width = 280, Height = 20 };
            visual.barsDrawing = viewbox.Drawings;
            // Freezing makes the drawing read-only, so OnRender can draw it on every frame without
            // tracking changes.
            if (visual.barsDrawing?.CanFreeze == true)
                visual.barsDrawing.Freeze();
        }
        else
        {
            visual.barsDrawing = null;
        }
        visual.Wake();
    }

    public AudioResponseVisual()
    {
        IsHitTestVisible = false;
        // The handlers added on Loaded are removed on Unloaded, so the static SystemParameters
        // event does not keep a detached element alive.
        Loaded += (_, _) =>
        {
            owner = Window.GetWindow(this);
            if (owner is not null)
                owner.StateChanged += OwnerChanged;
            // Any system-parameter change re-runs Wake, which repaints and restarts or stops the
            // loop to suit the current EchoMotion.Reduced state.
            SystemParameters.StaticPropertyChanged += PreferenceChanged;
            Wake();
        };
        Unloaded += (_, _) =>
        {
            Stop();
            if (owner is not null)
                owner.StateChanged -= OwnerChanged;
            SystemParameters.StaticPropertyChanged -= PreferenceChanged;
            owner = null;
        };
        IsVisibleChanged += (_, _) => Wake();
    }

    private void OwnerChanged(object? sender, EventArgs e) => Wake();
    private void PreferenceChanged(object? sender, PropertyChangedEventArgs e) => Wake();

    private static void Changed(DependencyObject value, DependencyPropertyChangedEventArgs e) =>
        ((AudioResponseVisual)value).Wake();

    /// <summary>
    /// Invalidates first, so property changes repaint even when no frame loop is started.
    /// </summary>
    private void Wake()
    {
        InvalidateVisual();
        // A hidden, unloaded or minimized element never keeps a frame handler; the loop starts
        // again on the next Wake after it becomes visible.
        if (!IsLoaded || !IsVisible || owner?.WindowState == WindowState.Minimized)
        {
            Stop();
            return;
        }
        // Returns when already running, or when inactive and both eased values are under 0.002, so
        // nothing remains to fade out.
        if (rendering || (!Active && envelope < .002 && presence < .002))
            return;
        // Resets the frame clock so the first frame does not see the whole idle gap as elapsed
        // time.
        previous = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += RenderFrame;
        rendering = true;
    }

    private void Stop()
    {
        if (rendering)
            CompositionTarget.Rendering -= RenderFrame;
        rendering = false;
    }

    private void RenderFrame(object? sender, EventArgs e)
    {
        var now = Stopwatch.GetTimestamp();
        // Clamped at zero so a non-advancing timestamp never moves the easing backwards.
        var elapsedSeconds = Math.Max(0, (now - previous) / (double)Stopwatch.Frequency);
        previous = now;
        var target = Active
            ? Math.Clamp(Math.Max(Level, SecondaryLevel) / 100, 0, 1)
            : 0d;
        // Frame-rate independent exponential easing: rises with a 0.075 s time constant and falls
        // with 0.28 s. At 60 fps (about 0.0167 s) a rising envelope covers about 20% of the gap
        // per frame and a falling one about 6%.
        envelope += (target - envelope) * (1 - Math.Exp(-elapsedSeconds / (target > envelope ? .075 : .28)));
        // Presence eases with a 0.18 s time constant, about 9% of the gap per 60 fps frame.
        presence += ((Active ? 1 : 0) - presence) * (1 - Math.Exp(-elapsedSeconds / .18));
        InvalidateVisual();
        // Once inactive and faded below 0.002, both values snap to exactly zero and the loop
        // stops, leaving the still baseline.
        if (!Active && envelope < .002 && presence < .002)
        {
            envelope = 0;
            presence = 0;
            Stop();
        }
        else if (EchoMotion.Reduced || BarsSource != null)
        {
            if (Math.Abs(target - envelope) < .002 && Math.Abs((Active ? 1 : 0) - presence) < .002)
            {
                envelope = target;
                presence = Active ? 1 : 0;
                Stop();
            }
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return;
        if (barsDrawing != null)
        {
            // Push order is clip, offset, opacity; the three Pops below undo them in reverse, with
            // the inner clip popped between them.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
            // Centers the 20-pixel-high drawing vertically.
            dc.PushTransform(new TranslateTransform(0, (ActualHeight - 20) / 2));
            // First pass: the whole bar strip at 45% opacity as the unfilled track.
            dc.PushOpacity(.45);
            dc.DrawDrawing(barsDrawing);
            dc.Pop();
            // Second pass at full opacity, clipped to envelope times 280 pixels; an envelope of
            // 0.5 shows the left 140 pixels filled.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, 280 * envelope, 20)));
            dc.DrawDrawing(barsDrawing);
            dc.Pop();
            dc.Pop();
            dc.Pop();
            return;
        }
        // Seconds since an arbitrary Stopwatch origin drive the phase of every sine term; reduced
        // motion pins the phase at 0 so the shapes stay still.
        var motion = EchoMotion.Reduced ? 0 : Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        if (Rings)
        {
            // Fits a nominal 220 by 200 layout into the actual size without distortion.
            var scale = Math.Min(ActualWidth / 220, ActualHeight / 200);
            // Draws the outer ring (base radius 72) before the inner one (60), so the inner ring
            // is painted on top.
            for (var ring = 1; ring >= 0; ring--)
            {
                var figure = new StreamGeometry();
                using (var context = figure.Open())
                {
                    for (var index = 0; index < 192; index++)
                    {
                        var angle = index * Math.PI * 2 / 192;
                        // The three sine weights sum to 0.94, so the modulation stays within about
                        // plus or minus 0.94 before scaling.
                        var modulation =
                            Math.Sin(angle * 3 + motion * .8 + ring * .3) * .48 +
                            Math.Sin(angle * 5 - motion * .63) * .30 +
                            Math.Sin(angle * 7 + motion * .40) * .16;
                        // With motion, energy runs from 1 to 14 as the envelope goes from 0 to 1.
                        // With reduced motion it is 2 times the envelope, so the rings stay round
                        // at silence.
                        var energy = EchoMotion.Reduced ? envelope * 2 : 1 + envelope * 13;
                        // All deviation from the base radius is multiplied by presence, so
                        // inactive rings are exact circles. The extra sine term adds up to 0.8
                        // units of whole-ring breathing.
                        var radius = (60 + ring * 12 + (modulation * energy + Math.Sin(motion * .9) * .8) * presence) * scale;
                        var point = new Point(
                            ActualWidth / 2 + Math.Cos(angle) * radius,
                            ActualHeight / 2 + Math.Sin(angle) * radius);
                        // The figure is closed, so the 192nd point joins back to the first.
                        if (index == 0) context.BeginFigure(point, false, true);
                        else context.LineTo(point, true, true);
                    }
                }
                figure.Freeze();
                dc.PushOpacity(1);
                dc.DrawGeometry(null, new Pen(Stroke, 4d / 7), figure);
                dc.Pop();
            }
            return;
        }
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var amplitude = CurveAmplitude(ActualHeight, envelope, presence);
            // 97 points, from 0 to 96 inclusive, so the curve reaches both edges.
            for (var index = 0; index <= 96; index++)
            {
                var normalized = index / 96d;
                var wave =
                    Math.Sin(normalized * Math.PI * 5 - motion * 1.8) * .62 +
                    Math.Sin(normalized * Math.PI * 8 + motion * .8) * .24 +
                    Math.Sin(normalized * Math.PI * 3 + motion * .5) * .14;
                var point = new Point(
                    normalized * ActualWidth,
                    ActualHeight / 2 + wave * amplitude * Math.Sin(normalized * Math.PI));
                // Open figure, unlike the rings, drawn with round caps and joins below.
                if (index == 0) context.BeginFigure(point, false, false);
                else context.LineTo(point, true, true);
            }
        }
        geometry.Freeze();
        dc.PushOpacity(.9);
        dc.DrawGeometry(null, new Pen(Stroke, 1.6)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        }, geometry);
        dc.Pop();
    }
}
