using System;
using System.Collections.Concurrent;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Point = Avalonia.Point;
using SkiaSharp;

namespace AntennaDesigner;

/// <summary>
/// Maps received power to a heat-map colour spread between Low and High; levels
/// below the receiver sensitivity are drawn grey.
/// </summary>
internal sealed class PowerScale
{
    private readonly double _sensitivity;
    public static readonly IBrush WeakBrush = new SolidColorBrush(Color.FromRgb(154, 154, 154));

    private static readonly IBrush[] Cache = Enumerable.Range(0, 128).Select(
        i => (IBrush)new SolidColorBrush(Orbit3DView.Jet(i / 127.0))).ToArray();

    public PowerScale(double low, double high, double sensitivity)
    {
        _sensitivity = sensitivity;
        Low = low;
        High = high;
    }

    public double Low { get; }
    public double High { get; }

    public IBrush Brush(double dbm)
    {
        if (dbm < _sensitivity)
            return WeakBrush;
        // If High is not above Low, every level at or above sensitivity takes the top colour. With
        // Low -100, High -50 and -75 dBm, t = 0.5, which gives index 64.
        double t = High > Low ? Math.Clamp((dbm - Low) / (High - Low), 0, 1) : 1;
        return Cache[(int)Math.Round(t * 127)];
    }

    // Pixel (alpha 255) of the same colour.
    public int Pixel(double dbm)
    {
        // The cast holds because every brush Brush returns is a SolidColorBrush.
        var c = ((ISolidColorBrush)Brush(dbm)).Color;
        // The constant exceeds int range, so the cast needs unchecked; any opaque pixel comes out
        // negative.
        unchecked { return (int)0xFF000000 | (c.R << 16) | (c.G << 8) | c.B; }
    }
}

// ---------------------------------------------------------------- pan & zoom host

/// <summary>
/// Zoom-about-cursor, drag-pan (double-click resets), a click without a drag picks
/// through OnPick, and — opt-in — a direct grab that edits the control's own state.
/// Subclasses know how to draw at (scale, origin) and how to fit the drawing
/// while the view is at rest.
/// </summary>
internal abstract class ZoomPanControl : Control
{
    protected (double Scale, Point Origin) View()
    {
        double k = FitScale() * _zoom;
        return (k, CentredOrigin(k) + _pan);
    }

    protected abstract double FitScale();

    // Origin with the drawing centred in the viewport at the given scale.
    protected abstract Point CentredOrigin(double k);

    // A press released without a drag. Called at most once per press, never
    // for double-clicks (which reset the view).
    protected abstract void OnPick(Point at);

    // Opt-in direct manipulation: a press that begins a grab pans nothing — the
    // control's own state follows the pointer instead (BeginGrab returns false to
    // decline: no handles, or pointer not over one).
    protected virtual bool BeginGrab(Point at) => false;
    protected virtual void Grab(Point from, Point to) { }

    private double _zoom = 1;
    private Vector _pan;
    private Point? _down;
    private Vector _panAtDown;
    private bool _dragged;
    private bool _grab;

    protected ZoomPanControl() { ClipToBounds = true; }

    protected override Size MeasureOverride(Size availableSize) => new(
        double.IsFinite(availableSize.Width) ? availableSize.Width : 600,
        double.IsFinite(availableSize.Height) ? availableSize.Height : 440);

    public override void Render(DrawingContext dc) =>
        dc.FillRectangle(Brushes.Transparent, new Avalonia.Rect(Bounds.Size)); // hit area

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var (k0, ω) = View();
        // Zoom is held between 0.3 and 30; at a limit s is 1 and the view stays put.
        double z = Math.Clamp(_zoom * (e.Delta.Y > 0 ? 1.2 : 1 / 1.2), 0.3, 30);
        double s = z / _zoom;
        var p = e.GetPosition(this);
        _zoom = z;
        // Keeps the point under the cursor fixed: the old origin moves toward or away from the
        // cursor by the zoom ratio. With s = 1.2, p = (100, 0) and ω = (0, 0), the new origin is
        // (-20, 0).
        var ω1 = new Point(p.X + (ω.X - p.X) * s, p.Y + (ω.Y - p.Y) * s);
        // Pan is stored relative to the centred origin at the new scale, so View() reproduces ω1.
        _pan = ω1 - CentredOrigin(k0 * s);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.ClickCount == 2)
        {
            _zoom = 1;
            _pan = default;
            // Clearing the press stops the following release from picking.
            _down = null;
            InvalidateVisual();
            return;
        }
        _down = e.GetPosition(this);
        _panAtDown = _pan;
        _dragged = false;
        _grab = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && BeginGrab(_down.Value);
        // Capture keeps moves and the release arriving when the pointer leaves the control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_down is not { } d0)
            return;
        var d = e.GetPosition(this) - d0;
        // Manhattan distance under 4 px still counts as a tap; once a drag starts it stays a drag.
        if (!_dragged && Math.Abs(d.X) + Math.Abs(d.Y) < 4)
            return;                        // tap radius
        _dragged = true;
        // Grab always receives the press point, not the previous move.
        if (_grab)
            Grab(d0, e.GetPosition(this));
        else
        {
            _pan = _panAtDown + d;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_down is { } d0 && !_dragged)
            OnPick(d0);
        _down = null;
        e.Pointer.Capture(null);
    }
}
