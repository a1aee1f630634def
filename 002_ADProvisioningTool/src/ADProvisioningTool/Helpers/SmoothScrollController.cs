using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ADProvisioningTool.Helpers;

/// <summary>
/// Provides smooth mouse-wheel scrolling with frame-rate independent deceleration
/// for a <see cref="ScrollViewer"/> and marks it via <see cref="HandlesOwnMouseWheelProperty"/>.
/// </summary>
internal sealed class SmoothScrollController : IDisposable
{
    /// <summary>
    /// Attached flag that marks a ScrollViewer whose wheel input this controller animates, so other
    /// wheel handlers can check it and stay out of the way.
    /// </summary>
    public static readonly DependencyProperty HandlesOwnMouseWheelProperty =
        DependencyProperty.RegisterAttached(
            "HandlesOwnMouseWheel",
            typeof(bool),
            typeof(SmoothScrollController),
            new FrameworkPropertyMetadata(false));

    private ScrollViewer? _scrollViewer;
    private double _scrollTarget;
    private double _scrollVelocity;
    private bool _isScrolling;
    private DateTime _lastFrameTime;

    public SmoothScrollController(ScrollViewer scrollViewer)
    {
        _scrollViewer = scrollViewer;
        _scrollTarget = scrollViewer.VerticalOffset;
        SetHandlesOwnMouseWheel(scrollViewer, true);

        // handledEventsToo is true so the wheel still drives the animation when an inner element
        // has already marked the event handled.
        scrollViewer.AddHandler(UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel), handledEventsToo: true);
    }

    public static bool GetHandlesOwnMouseWheel(DependencyObject obj) =>
        (bool)obj.GetValue(HandlesOwnMouseWheelProperty);

    public static void SetHandlesOwnMouseWheel(DependencyObject obj, bool value) =>
        obj.SetValue(HandlesOwnMouseWheelProperty, value);

    public void Dispose()
    {
        if (_scrollViewer is not null)
        {
            // A new delegate over the same instance method compares equal, so this removes the
            // handler added in the constructor.
            _scrollViewer.RemoveHandler(UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(OnPreviewMouseWheel));
            SetHandlesOwnMouseWheel(_scrollViewer, false);
        }

        StopScrolling();
        _scrollViewer = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Scrolls to <paramref name="offset"/> immediately (no animation).
    /// Use when resetting to top on view switch.
    /// </summary>
    public void ResetToOffset(double offset = 0)
    {
        if (_scrollViewer is null) return;
        StopScrolling();
        // Clamps to 0..ScrollableHeight so later animation frames start from an offset the viewer
        // can actually show.
        _scrollTarget = Math.Max(0, Math.Min(offset, _scrollViewer.ScrollableHeight));
        _scrollViewer.ScrollToVerticalOffset(_scrollTarget);
    }

    // ── Mouse wheel → smooth scroll ────────────────────────────────

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With no scrollable range the event is left unhandled, so an outer scroller can still
        // take the wheel.
        if (_scrollViewer is null || _scrollViewer.ScrollableHeight <= 0)
            return;

        // One standard notch (Delta 120) adds 30 px of velocity. Notches that arrive mid-animation
        // add to the velocity that is still running.
        var delta = -e.Delta * 0.25;  // convert wheel units to pixels
        _scrollVelocity += delta;

        // The Rendering handler is attached only once per animation, so it never runs twice per
        // frame.
        if (!_isScrolling)
        {
            _isScrolling = true;
            _lastFrameTime = DateTime.UtcNow;
            CompositionTarget.Rendering += OnScrollRender;
        }

        e.Handled = true;
    }

    private void OnScrollRender(object? sender, EventArgs e)
    {
        if (_scrollViewer is null)
        {
            StopScrolling();
            return;
        }

        var now = DateTime.UtcNow;
        var dt = (now - _lastFrameTime).TotalSeconds;
        // A zero or negative gap between frames, for example two frames with the same timestamp,
        // falls back to about one 60 Hz frame.
        if (dt <= 0) dt = 0.016; // fallback
        _lastFrameTime = now;

        // Clamp dt to avoid huge jumps on lag spikes
        dt = Math.Min(dt, 0.05); // max 50 ms (min 20 fps)

        // Velocity is multiplied by friction^dt. At 60 Hz this is 0.001^0.016, about 0.895 per
        // frame, so roughly 90% of the momentum is gone after a third of a second.
        const double friction = 0.001; // exponential decay per second (lower = more momentum)

        // Frame-rate independent exponential decay
        var factor = Math.Pow(friction, dt);
        _scrollVelocity *= factor;

        // Update logical scroll target; velocity is in pixels per 60 Hz frame, scaled by dt
        _scrollTarget += _scrollVelocity * dt * 60;

        // Clamp bounds
        _scrollTarget = Math.Max(0, Math.Min(_scrollTarget, _scrollViewer.ScrollableHeight));

        // Smoothly lerp visible offset toward target for a fluid feel
        var current = _scrollViewer.VerticalOffset;
        // Snappier lerp — catches up to the target quickly while keeping a soft feel
        const double lerpSpeed = 20.0; // higher = snappier, lower = more lag/smoothness
        // With dt = 0.016 this gives t ≈ 0.27, so each frame covers about a quarter of the
        // remaining distance, whatever the frame rate.
        var t = 1.0 - Math.Exp(-lerpSpeed * dt);
        var lerped = current + (_scrollTarget - current) * t;
        _scrollViewer.ScrollToVerticalOffset(lerped);

        // Stop when velocity negligible and caught up to target
        if (Math.Abs(_scrollVelocity) < 1.5 && Math.Abs(_scrollTarget - current) < 0.5)
        {
            // Snaps onto the exact target before detaching, so the offset never stops a fraction
            // of a pixel short.
            _scrollViewer.ScrollToVerticalOffset(_scrollTarget);
            StopScrolling();
        }
    }

    private void StopScrolling()
    {
        // Detaching is harmless when the handler was never attached, so Dispose can call this
        // without checking.
        CompositionTarget.Rendering -= OnScrollRender;
        _isScrolling = false;
        _scrollVelocity = 0;
    }
}
