/*
 * Draws a small oblique-projected cube that mirrors a rotation matrix and lets the user change
 * that rotation with the pointer. Show takes the current RoomSetup and view azimuth. Render
 * projects the visible faces through Screen, paints them back to front and records each face's
 * outline in _drawn. A drag turns a copy of the rotation taken at the press and reports new angles
 * through Changed without changing the drawn rotation. A click without a drag hit-tests _drawn and
 * starts a timed turn, which Step advances on each tick and reports once at the end; while that
 * turn runs, Show leaves the rotation alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AntennaCore.OpenEms;

namespace AntennaDesigner
{
    // A cube in the corner of the layout. You grab it and turn it, and its faces are
    // the buttons. TOP is the board's component side.
    internal sealed class OrientationCube : Control
    {
        /// <summary>
        /// Half-extents of the cube along x, y and z; each face sits at plus or minus Half on its
        /// normal axis.
        /// </summary>
        private static readonly double[] Half = { 1, 1, 1 };

        /// <summary>
        /// Length of the turn started by clicking a face.
        /// </summary>
        private const double TurnSeconds = 0.35;

        // Oblique projection at thirty degrees.
        private static readonly double Cs = Math.Cos(Math.PI / 6.0);

        // Name, normal axis, normal sign, and the roll and pitch that put the face on top.
        private static readonly (string Name, int Axis, int Sign, double RollDeg, double PitchDeg)[] FaceDefs =
        {
            ("TOP",    2,  1,    0, 0),
            ("BOTTOM", 2, -1,  180, 0),
            ("RIGHT",  0,  1,    0, -90),
            ("LEFT",   0, -1,    0, 90),
            ("BACK",   1,  1,   90, 0),
            ("FRONT", 1, -1,  -90, 0),
        };

        private RoomSetup _setup = new RoomSetup();
        private double _azimuth;
        private Point? _down;
        private bool _dragged;
        /// <summary>
        /// Orientation the cube is drawn with; Show and Step overwrite it.
        /// </summary>
        private double[,] _rotation = RoomOrientation.Matrix(90, 0, 0);
        /// <summary>
        /// Snapshot taken at the press; each drag move turns this copy by the whole offset since
        /// the press, so successive moves don't build on each other.
        /// </summary>
        private double[,] _atDown = RoomOrientation.Matrix(90, 0, 0);
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        /// <summary>
        /// Start and end of a click turn; a non-null _to marks a turn in progress.
        /// </summary>
        private double[,] _from, _to;
        private DateTime _started;
        /// <summary>
        /// Face outlines from the last Render in paint order, so a later entry lies on top of an
        /// earlier one.
        /// </summary>
        private readonly List<(string Name, Point[] Corners, double RollDeg, double PitchDeg)> _drawn = new List<(string, Point[], double, double)>();

        /// <summary>
        /// Carries tilt, roll and pitch from RoomOrientation.Angles, rounded to one decimal during
        /// drags and to three when a click turn ends.
        /// </summary>
        public event Action<double, double, double> Changed;

        public OrientationCube()
        {
            Width = 86;
            Height = 104;
            ToolTip.SetTip(this, "The antenna's orientation. Drag: turn it, the side facing you follows the mouse. Click a face: the cube turns until that face is up. TOP is the board's component side.");
            Cursor = new Cursor(StandardCursorType.Hand);
            // The timer is started only by a click on a face, and stopped by Step or by a drag.
            _timer.Tick += (_, _) => Step();
        }

        public void Show(RoomSetup setup, double viewAzimuthDeg)
        {
            _setup = setup;
            _azimuth = viewAzimuthDeg;
            // During a click turn the animated rotation is kept, so an incoming setup doesn't snap
            // the cube mid-turn.
            if (_to == null)
                _rotation = RoomOrientation.Matrix(setup.TiltDeg, setup.RollDeg, setup.YawDeg);
            InvalidateVisual();
        }

        private void Step()
        {
            if (_from == null || _to == null)
            {
                _timer.Stop();
                return;
            }
            // t runs from 0 to 1 over TurnSeconds and is then smoothstep-eased: t = 0.25 gives
            // about 0.156, t = 0.5 gives 0.5, and t = 1 gives 1.
            double t = Math.Min((DateTime.UtcNow - _started).TotalSeconds / TurnSeconds, 1.0);
            double eased = t * t * (3 - 2 * t);
            _rotation = RoomOrientation.Blend(_from, _to, eased);
            InvalidateVisual();
            if (t < 1) return;
            _timer.Stop();
            double[,] target = _to;
            // Clearing _from and _to before raising Changed means a Show call made by a handler is
            // no longer ignored.
            _from = _to = null;
            (double tilt, double roll, double pitch) = RoomOrientation.Angles(target, _setup.YawDeg);
            Changed?.Invoke(Math.Round(tilt, 3), Math.Round(roll, 3), Math.Round(pitch, 3));
        }

        // World to screen: spin about the cube's own vertical axis to put the front toward
        // the user, then project oblique.
        private Point Screen(double x, double y, double z, double k, Point c)
        {
            double[] p = RoomOrientation.Apply(_rotation, new[] { x, y, z });
            double th = _azimuth * Math.PI / 180.0;
            double u = p[0] * Math.Cos(th) - p[1] * Math.Sin(th);
            double v = p[0] * Math.Sin(th) + p[1] * Math.Cos(th);
            // After the spin, (u, v, z) is projected so that z goes straight up by k; the
            // direction (1, 1, 1) lands exactly on c, so it is the line of sight.
            return new Point(c.X + (u - v) * Cs * k, c.Y + ((u + v) * 0.5 - p[2]) * k);
        }

        private double Towards(double x, double y, double z)
        {
            double[] p = RoomOrientation.Apply(_rotation, new[] { x, y, z });
            double th = _azimuth * Math.PI / 180.0;
            double u = p[0] * Math.Cos(th) - p[1] * Math.Sin(th);
            double v = p[0] * Math.Sin(th) + p[1] * Math.Cos(th);
            // Dot product with (1, 1, 1) in the spun frame, the direction Screen collapses to a
            // point, so a larger value means nearer the viewer; Render uses it to drop back faces
            // and as the depth key.
            return u + v + p[2];
        }

        public override void Render(DrawingContext dc)
        {
            dc.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            // Scale and centre: at a width of 86, k is about 16.3 and the centre sits 2.3k + 8,
            // about 45.6 px, above the bottom edge.
            double k = Bounds.Width * 0.19;
            Point c = new Point(Bounds.Width / 2, Bounds.Height - 2.3 * k - 8);
            _drawn.Clear();
            var faces = new List<(double Depth, string Name, Point[] Corners, Point Centre, double RollDeg, double PitchDeg)>();
            foreach (var f in FaceDefs)
            {
                double[] direction = new double[3];
                direction[f.Axis] = f.Sign;
                // Faces turned away or seen edge-on are skipped; opposite faces have opposite
                // signs, so at most three faces pass.
                if (Towards(direction[0], direction[1], direction[2]) <= 1e-6)
                    continue;
                // The other two axes in cyclic order; for TOP (axis 2) u is x and v is y, and the
                // corners run (−1,−1), (1,−1), (1,1), (−1,1) around the face.
                int u = (f.Axis + 1) % 3, v = (f.Axis + 2) % 3;
                Point[] corners = new Point[4];
                int n = 0;
                foreach ((int a, int b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    double[] p = new double[3];
                    p[f.Axis] = f.Sign * Half[f.Axis];
                    p[u] = a * Half[u];
                    p[v] = b * Half[v];
                    corners[n++] = Screen(p[0], p[1], p[2], k, c);
                }
                double[] centre = new double[3];
                centre[f.Axis] = f.Sign * Half[f.Axis];
                faces.Add((Towards(centre[0], centre[1], centre[2]), f.Name, corners, Screen(centre[0], centre[1], centre[2], k, c), f.RollDeg, f.PitchDeg));
            }

            // Axis lines start at the corner (−1,−1,−1) and end at 1.7, which is 0.7 beyond the
            // cube; they are drawn before the faces, so visible faces cover the parts behind them.
            Point o = Screen(-1, -1, -1, k, c);
            foreach ((string Axis, Point End, IBrush Color) in new[]
            {
                ("X", Screen(1.7, -1, -1, k, c), Brushes.Red),
                ("Y", Screen(-1, 1.7, -1, k, c), Brushes.Green),
                ("Z", Screen(-1, -1, 1.7, k, c), Brushes.Blue),
            })
            {
                dc.DrawLine(new Pen(Color, 1.5), o, End);
                FormattedText label = new FormattedText(Axis, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI, Inter, sans-serif"), 9, Color);
                Vector outward = new Vector(End.X - o.X, End.Y - o.Y);
                // Guards an axis seen end-on, whose projection has zero length; its label then
                // gets no outward offset.
                double length = Math.Max(outward.Length, 1e-9);
                dc.DrawText(label, new Point(End.X + outward.X / length * 6 - label.Width / 2,
                    End.Y + outward.Y / length * 6 - label.Height / 2));
            }

            // Ascending depth paints farther faces first, so nearer faces cover them.
            foreach (var f in faces.OrderBy(f => f.Depth))
            {
                StreamGeometry edge = new StreamGeometry();
                using (StreamGeometryContext g = edge.Open())
                {
                    g.BeginFigure(f.Corners[0], true);
                    foreach (Point p in f.Corners.Skip(1))
                        g.LineTo(p);
                    g.EndFigure(true);
                }
                bool top = f.Name == "TOP";
                dc.DrawGeometry(new SolidColorBrush(top ? Color.FromRgb(230, 241, 251) : Color.FromRgb(244, 244, 242), 1.0), new Pen(Brushes.Gray, 1), edge);
                FaceText(dc, f.Name, f.Corners, f.Centre);
                _drawn.Add((f.Name, f.Corners, f.RollDeg, f.PitchDeg));
            }
        }

        // The label turns and leans with its face, so it sits in the plane it names; the
        // scale keeps it clear of the edges.
        private static void FaceText(DrawingContext dc, string name, Point[] corners, Point centre)
        {
            // across and final are half of the edges from corner 0 to corners 1 and 3.
            Vector across = new Vector((corners[1].X - corners[0].X) / 2, (corners[1].Y - corners[0].Y) / 2);
            Vector firstAcross = across;
            Vector final = new Vector((corners[3].X - corners[0].X) / 2, (corners[3].Y - corners[0].Y) / 2);
            // Keep the lettering from coming out as a mirror image.
            if (across.X * final.Y - across.Y * final.X < 0) final = -final;
            // The start is the unturned basis, and the strict comparison below keeps it on a tie.
            Vector firstUp = final;

            // Of the four quarter turns of the face, take the one whose reading direction
            // points most to the right.
            foreach ((Vector u, Vector v) in new[] { (across, final), (final, -across), (-across, -final), (-final, across) })
                if (u.X / Math.Max(u.Length, 1e-9) > firstAcross.X / Math.Max(firstAcross.Length, 1e-9))
                    { firstAcross = u; firstUp = v; }

            FormattedText ft = new FormattedText(name, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI, Inter, sans-serif", weight: FontWeight.SemiBold), 14, Brushes.DimGray);
            // Names wider than 51 px are shrunk; with the divide by 30 below, the text spans at
            // most 51/30 = 1.7 half-edges, which is 85% of the edge.
            double fit = Math.Min(1.0, 51.0 / Math.Max(ft.Width, 1.0));
            // Maps text x onto firstAcross and text y onto firstUp, at 30 text pixels per
            // half-edge, with the origin at the face centre; drawing at minus half the text size
            // centres the label.
            var stencil = new Matrix(firstAcross.X / 30 * fit, firstAcross.Y / 30 * fit,
                                     firstUp.X / 30 * fit, firstUp.Y / 30 * fit,
                                     centre.X, centre.Y);
            using (dc.PushTransform(stencil))
                dc.DrawText(ft, new Point(-ft.Width / 2, -ft.Height / 2));
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            _down = e.GetPosition(this);
            _dragged = false;
            _atDown = (double[,])_rotation.Clone();
            // Capturing the pointer keeps move and release events coming after the pointer leaves
            // the control.
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_down is not Point start) return;
            Vector d = e.GetPosition(this) - start;
            // Moves under 4 px (|dx| + |dy|) are ignored until a drag starts, so a slightly shaky
            // click still counts as a click; once dragging, every move counts.
            if (!_dragged && Math.Abs(d.X) + Math.Abs(d.Y) < 4) return;
            _dragged = true;
            // A drag cancels any click turn in progress.
            _from = _to = null;
            _timer.Stop();
            (double tilt, double roll, double pitch) = RoomOrientation.Angles(
                RoomOrientation.Drag(_atDown, _azimuth, d.X, d.Y, 1.0), _setup.YawDeg);
            // _rotation is not changed here; the new angles leave only through Changed.
            Changed?.Invoke(Math.Round(tilt, 1), Math.Round(roll, 1), Math.Round(pitch, 1));
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // Only a release without a drag counts as a click; faces are tested from the last one
            // painted, so where outlines overlap, the top face wins.
            if (_down is Point p && !_dragged)
                foreach (var f in _drawn.AsEnumerable().Reverse())
                    if (Inside(f.Corners, p))
                    {
                        // The yaw is rounded to a quarter turn, so the drawing keeps its
                        // compass heading.
                        _from = (double[,])_rotation.Clone();
                        // For example, yaw 100 becomes 90; Math.Round rounds halves to even, so
                        // 135 becomes 180 and 45 becomes 0.
                        _to = RoomOrientation.Matrix(f.RollDeg, f.PitchDeg, Math.Round(_setup.YawDeg / 90) * 90);
                        _started = DateTime.UtcNow;
                        _timer.Start();
                        break;
                    }
            // Clearing _down ends the press even when no face was hit.
            _down = null;
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        private static bool Inside(Point[] poly, Point p)
        {
            bool inside = false;
            // Even-odd ray cast: each edge that crosses a horizontal ray running right from p
            // toggles inside, and the straddle test keeps the division's denominator non-zero.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            }
            return inside;
        }
    }
}
