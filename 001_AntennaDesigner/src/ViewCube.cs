/*
 * Draws a small orientation cube and an X/Y/Z triad, projected orthographically from the camera
 * azimuth and elevation read through `_get`, and writes new angles back through `_set`. Each
 * render recomputes the projection basis, paints the faces that face the viewer from least to most
 * facing, and records their screen polygons in `_drawn`. A pointer press starts either a click or
 * a drag. A drag turns the view directly, pixel by pixel. A click on a face hit-tests `_drawn`
 * from the last render and starts a timer-driven ease toward that face's azimuth and elevation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AntennaDesigner
{
    /// <summary>An orientation cube (top-right of the 3-D views): the six faces are buttons
    /// that ease the camera to look straight at them (TOP = from above, the component side),
    /// and dragging on it turns the view. The axes are drawn from the cube's corner,
    /// coloured X red / Y green / Z blue, Z up.</summary>
    internal sealed class ViewCube : Control
    {
        /// <summary>
        /// Current camera azimuth and elevation in degrees, read fresh at each render, each drag
        /// step and each click.
        /// </summary>
        private readonly Func<(double Az, double El)> _get;
        /// <summary>
        /// The flag is true for in-between updates (drag steps and easing frames) and false for the
        /// final update of a drag or an ease.
        /// </summary>
        private readonly Action<double, double, bool> _set;   // (az, el, uiOnly)
        /// <summary>
        /// The faces as painted by the last Render, in paint order, with their screen polygons;
        /// pointer release hit-tests these, so clicks follow what is actually on screen.
        /// </summary>
        private readonly List<(string Face, Point[] Poly, double? Az, double El)> _drawn = new();
        /// <summary>
        /// Each tick calls Step until the ease reaches its end.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(15) };
        /// <summary>
        /// Start and end angles of the current ease, set on a face click.
        /// </summary>
        private double _fromAz, _fromEl, _toAz, _toEl;
        private DateTime _started;
        /// <summary>
        /// Press position while a button is down, moved to the latest point during a drag; null
        /// when no press is in progress.
        /// </summary>
        private Point? _down;
        /// <summary>
        /// Becomes true once the pointer moves past the small threshold, which turns the press from
        /// a click into a drag.
        /// </summary>
        private bool _dragged;

        public ViewCube(Func<(double Az, double El)> get, Action<double, double, bool> set)
        {
            _get = get; _set = set;
            Width = 86; Height = 96;
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
            Margin = new Thickness(4, 26, 4, 4);
            Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(this, "The view. Drag: turn it. Click a face: look straight at it (TOP: from above, the component side).");
            _timer.Tick += (_, _) => Step();
        }

        private void Step()
        {
            // Fraction of the 0.35 s ease, clamped to 1; for example, 0.175 s in gives f = 0.5.
            double f = Math.Min((DateTime.UtcNow - _started).TotalSeconds / 0.35, 1);
            // Smoothstep eases in and out; for example, f = 0.25 gives u = 0.0625 × 2.5 = 0.15625,
            // and f = 0.5 gives u = 0.5.
            double u = f * f * (3 - 2 * f);   // smoothstep
            _set(_fromAz + (_toAz - _fromAz) * u, _fromEl + (_toEl - _fromEl) * u, f < 1);
            if (f >= 1) _timer.Stop();
        }

        /// <summary>
        /// `dir` is the unit vector from the centre toward the viewer, `right` is horizontal and
        /// depends only on azimuth (so it stays defined even at ±90° elevation), and `up` = `dir` ×
        /// `right`; for example, az = 0 and el = 0 give dir (1,0,0), right (0,1,0) and up (0,0,1),
        /// so Z points up.
        /// </summary>
        private (double[] Right, double[] Up, double[] ViewDir) Basis()
        {
            var (az, el) = _get();
            double a = az * Math.PI / 180, e = el * Math.PI / 180;
            var dir = new[] { Math.Cos(e) * Math.Cos(a), Math.Cos(e) * Math.Sin(a), Math.Sin(e) };
            var right = new[] { -Math.Sin(a), Math.Cos(a), 0.0 };
            var up = new[] { dir[1] * right[2] - dir[2] * right[1],
                             dir[2] * right[0] - dir[0] * right[2],
                             dir[0] * right[1] - dir[1] * right[0] };
            return (right, up, dir);
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        // The six faces: outward normal, picked camera az/el (null az = keep), label.
        // TOP looks down the model's +Z (from above — the component side), the others level.
        private static readonly (string Face, double[] N, double? Az, double El)[] FaceDefs =
        {
            ("TOP", new[] { 0.0, 0, 1 }, -90, 89.9), ("BOTTOM", new[] { 0.0, 0, -1 }, -90, -89.9),
            ("RIGHT", new[] { 1.0, 0, 0 }, 0, 0), ("LEFT", new[] { -1.0, 0, 0 }, 180, 0),
            ("BACK", new[] { 0.0, 1, 0 }, 90, 0), ("FRONT", new[] { 0.0, -1, 0 }, -90, 0),
        };

        public override void Render(DrawingContext dc)
        {
            // A transparent fill makes the whole control rectangle receive pointer presses, not
            // just the painted shapes.
            dc.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            var (right, up, viewDir) = Basis();
            // Pixels per model unit; the cube spans −1..1, so at width 86 each unit is 20.64 px
            // and the cube is about 41 px across.
            double r = Bounds.Width * 0.24;
            var c = new Point(Bounds.Width / 2, Bounds.Height / 2 + 4);
            // Orthographic projection onto the right/up plane; the up component is subtracted
            // because screen Y grows downward.
            Point S(double x, double y, double z) =>
                new(c.X + Dot(new[] { x, y, z }, right) * r, c.Y - Dot(new[] { x, y, z }, up) * r);

            // The axes from the cube's corner: X red, Y green, Z blue — and the
            // label follows its arm, so the colours read off the triad.
            var o0 = S(-1, -1, -1);
            // Each arm starts at the cube corner (−1,−1,−1) and runs 2.6 units along its axis, so
            // it sticks 0.6 units out past the cube.
            foreach (var (label, tip, brush) in new[] { ("X", S(1.6, -1, -1), Brushes.Red),
                                                         ("Y", S(-1, 1.6, -1), Brushes.Green),
                                                         ("Z", S(-1, -1, 1.6), Brushes.Blue) })
            {
                dc.DrawLine(new Pen(brush, 1.5), o0, tip);
                var t = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI, Inter, sans-serif"), 9, brush);
                // Screen direction of the arm; the 1e-9 floor avoids dividing by zero when an arm
                // points straight at the viewer and collapses to a point.
                var d = tip - o0; double dl = Math.Max(Math.Sqrt(d.X * d.X + d.Y * d.Y), 1e-9);
                // Centres the label 6 px beyond the arm tip, along the arm's direction.
                dc.DrawText(t, new Point(tip.X + d.X / dl * 6 - t.Width / 2, tip.Y + d.Y / dl * 6 - t.Height / 2));
            }

            // Each visible face from its four corners;
            // the label is scaled into the face's own basis so it's legible at any angle.
            _drawn.Clear();
            var visible = new List<(double depth, string face, Point[] corners, Point centre, double? az, double el)>();
            foreach (var (name, n, az, el) in FaceDefs)
            {
                // Cosine between the face normal and the view direction: positive means the face
                // turns toward the viewer, and 1 means head-on.
                double depth = Dot(n, viewDir);
                // Also drops edge-on faces; at az = 0 and el = 0 only RIGHT has a positive depth.
                if (depth <= 1e-6) continue;                    // facing away
                // For TOP, n = (0,0,1) gives a0 = 2, and the corners then vary over ua = 0 (X) and
                // va = 1 (Y).
                int a0 = Array.FindIndex(n, v => v != 0);       // the axis the face is on
                int ua = (a0 + 1) % 3, va = (a0 + 2) % 3;
                var corners = new Point[4]; int ci = 0;
                foreach (var (su, sv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    // The corner is built on a copy, because `n` is the shared array stored in
                    // `FaceDefs` and writing into it would corrupt the face definitions.
                    var p = (double[])n.Clone();
                    p[ua] = su; p[va] = sv;
                    corners[ci++] = S(p[0], p[1], p[2]);
                }
                // The projected tip of the normal is the face's centre, since the cube's faces lie
                // at ±1.
                visible.Add((depth, name, corners, S(n[0], n[1], n[2]), az, el));
            }

            // The face that points most at the viewer is painted last, and so ends up last in
            // `_drawn` too.
            foreach (var f in visible.OrderBy(f => f.depth))     // painter order: far first
            {
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    ctx.BeginFigure(f.corners[0], true);
                    foreach (var p in f.corners.Skip(1)) ctx.LineTo(p);
                    ctx.EndFigure(true);
                }
                // TOP gets a light blue tint so the component side stands out; the other faces are
                // a neutral grey-white.
                dc.DrawGeometry(new SolidColorBrush(f.face == "TOP" ? Color.FromRgb(230, 241, 251) : Color.FromRgb(244, 244, 242)),
                    new Pen(Brushes.Gray, 1), geo);
                FaceText(dc, f.face, f.corners, f.centre);
                _drawn.Add((f.face, f.corners, f.az, f.el));
            }
        }

        /// <summary>
        /// Builds an affine transform from the face's projected half-edges, so the label lies in
        /// the face's plane and foreshortens with it.
        /// </summary>
        private static void FaceText(DrawingContext dc, string name, Point[] corners, Point centre)
        {
            // The corners span the face: along one axis, across the other.
            var along = new Vector((corners[1].X - corners[0].X) / 2, (corners[1].Y - corners[0].Y) / 2);
            var across = new Vector((corners[3].X - corners[0].X) / 2, (corners[3].Y - corners[0].Y) / 2);
            // A negative 2-D cross product means the pair would mirror the text (screen Y is
            // down), so `across` is flipped to keep the text readable.
            if (along.X * across.Y - along.Y * across.X < 0) across = -across;   // keep it right-handed
            const double pad = 51;                                               // usable half-width
            var bestAlong = (along, across);
            // Tries the four quarter-turns of the basis, which all keep handedness, and keeps the
            // one whose `along` points most to the right, so labels are never upside down.
            foreach (var (a, b) in new[] { (along, across), (across, -along), (-along, -across), (-across, along) })
                if (a.X / Math.Max(a.Length, 1e-9) > bestAlong.along.X / Math.Max(bestAlong.along.Length, 1e-9))
                    bestAlong = (a, b);
            var ft = new FormattedText(name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI, Inter, sans-serif", weight: FontWeight.SemiBold), 14, Brushes.DimGray);
            // Labels wider than 51 text units at 14 pt are shrunk to fit; for example, a width of
            // 68 gives a scale of 0.75.
            double scale = Math.Min(1, pad / Math.Max(ft.Width, 1));
            // Text X maps onto `along` and text Y onto `across`, each divided by 30, then shifted
            // to the face centre; head-on at width 86, a half-edge is 20.6 px, so 51 text units
            // become about 35 px on a 41 px face.
            var m = new Matrix(bestAlong.Item1.X / 30 * scale, bestAlong.Item1.Y / 30 * scale,
                               bestAlong.Item2.X / 30 * scale, bestAlong.Item2.Y / 30 * scale, centre.X, centre.Y);
            using (dc.PushTransform(m))
                dc.DrawText(ft, new Point(-ft.Width / 2, -ft.Height / 2));
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // The pointer is captured so moves and the release still arrive here when the pointer
            // leaves the cube.
            _down = e.GetPosition(this); _dragged = false;
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_down is not { } d0) return;
            var pos = e.GetPosition(this);
            var delta = pos - d0;
            // Below a 4 px Manhattan distance nothing happens, so a slightly shaky click still
            // counts as a click.
            if (!_dragged && Math.Abs(delta.X) + Math.Abs(delta.Y) < 4) return;
            // Any running ease is stopped so it doesn't fight the drag.
            _dragged = true; _timer.Stop();
            var (az, el) = _get();
            // 0.8° per pixel: moving right lowers the azimuth and moving down raises the
            // elevation, which is clamped to the same ±89.9° as TOP and BOTTOM; the azimuth is
            // left unbounded.
            _set(az - delta.X * 0.8, Math.Clamp(el + delta.Y * 0.8, -89.9, 89.9), true);
            // Each move is measured from the previous one, so the deltas are incremental rather
            // than cumulative.
            _down = pos;
            e.Handled = true;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_down is { } loc && !_dragged)
            {
                // A plain click: the face under the pointer (the topmost, drawn last).
                foreach (var f in _drawn.AsEnumerable().Reverse())
                    if (Inside(f.Poly, loc))
                    {
                        var (az, el) = _get();
                        _fromAz = az; _fromEl = el;
                        // A face with no azimuth keeps the current one and only changes elevation.
                        double target = f.Az ?? _fromAz;
                        // Wraps the difference into [−180, 180) even though `%` can return
                        // negatives; for example, going from 170 to −90 gives −260 → 280 → 280 →
                        // 100, so `_toAz` is 270 and the turn is 100° instead of 260°.
                        _toAz = _fromAz + (((target - _fromAz) % 360 + 540) % 360 - 180);   // the short way round
                        _toEl = f.El;
                        _started = DateTime.UtcNow;
                        _timer.Start();
                        break;
                    }
            }
            else if (_dragged)
            {
                var (az, el) = _get();
                // The drag steps were sent as in-between updates, so this sends the final angles
                // once with the flag false.
                _set(az, el, false);   // a full render at the end of the drag
            }
            _down = null;
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        /// <summary>
        /// Even–odd ray casting: each edge that straddles the point's Y and crosses to its right
        /// toggles the result; horizontal edges fail the straddle test, so the division never sees
        /// a zero denominator.
        /// </summary>
        private static bool Inside(Point[] poly, Point p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }
    }
}
