using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AntennaCore.Geometry;
using AntennaCore.OpenEms;

namespace AntennaDesigner;

/// <summary>The room as an isometric blueprint: the floor and the far walls
/// painted with the power that reaches them, the obstacles standing up at their
/// real heights, and the product on its board. Drag the product or an obstacle,
/// turn the view, and click any surface to pick a point on it.</summary>
internal sealed class RoomCutaway : ZoomPanControl
{
    /// <summary>
    /// cos 30° ≈ 0.866 is the horizontal shrink of an isometric view. Rows drop by half a unit,
    /// which is sin 30°.
    /// </summary>
    private static readonly double Cs = Math.Cos(Math.PI / 6);
    private RoomCoverage _coverage;
    private RoomSetup? _setup;
    private PowerScale? _scale;
    private double _k, _ox, _oy;
    private (double X, double Y, double Z)? _mark;
    private string _markText = "";
    private (double X, double Y) _grabStart;
    private int _grabbed = -1;
    private double _grabZ;
    private double _azimuth;
    private double _sliceZ;

    /// <summary>
    /// The material panels are on by default.
    /// </summary>
    public RoomCutaway(RoomCoverage room) { _coverage = room; Materials = true; 
        _callouts = [];
        Hint = "";
    }

    /// <summary>The evaluated design, inset into the floor when there is one.</summary>
    public EvaluatedModel? Model { get; init; }

    public event Action<string, double, double, double>? PointClicked;
    public event Action<double, double>? ProductMoved;
    public event Action<int, double, double>? ObstacleMoved;

    // A press on the product or on an obstacle grabs it; a press on empty space
    // grabs the product, since that is what this view is for.
    protected override bool BeginGrab(Point at)
    {
        // Until the first render _k is 0, so nothing can be grabbed or picked before the view has
        // a scale. Grab and OnPick have the same guard.
        if (_setup is null || _k <= 0) return false;
        _grabbed = -1;
        // People are drawn in front of the objects behind them, so the nearer
        // one wins a contested pick.
        foreach (var i in Enumerable.Range(0, _setup.Obstacles.Count)
                     .OrderByDescending(n => _setup.Obstacles[n].Kind == ObstacleKind.Person)
                     .ThenByDescending(n => _setup.Obstacles[n].X + _setup.Obstacles[n].Y))
        {
            // Candidates are tried people first, then by X + Y, largest first, and the first hit
            // is kept.
            if (_grabbed >= 0) break;
            var o = _setup.Obstacles[i];
            if (o.Kind == ObstacleKind.Person)
            {
                var foot = Screen(o.X, o.Y, 0);
                // A person's pick box is the figure's width plus 3 px on each side. It runs from 4
                // px below the feet to 3 px above the head, all in pixels at the current scale.
                double half = Math.Max(o.SizeX, o.SizeY) * _k * 0.6 + 3,
                       head = Math.Min(o.Height, _setup.Height) * _k + 3;
                if (at.X >= foot.X - half && at.X <= foot.X + half
                    && at.Y <= foot.Y + 4 && at.Y >= foot.Y - head)
                    (_grabbed, _grabZ, _grabStart) = (i, 0, (o.X, o.Y));
                continue;
            }
            // The box is clipped to the room the same way it is drawn, so the pick area matches
            // the picture.
            double x0 = Math.Max(o.X - o.SizeX / 2, 0), x1 = Math.Min(o.X + o.SizeX / 2, _setup.Width),
                   y0 = Math.Max(o.Y - o.SizeY / 2, 0), y1 = Math.Min(o.Y + o.SizeY / 2, _setup.Depth),
                   top = Math.Min(o.Height, _setup.Height);
            // These are the top and the x1 and y1 sides, the three faces Surfaces paints, so only
            // what is painted can be picked.
            Point[][] sides =
            [
                [Screen(x0, y0, top), Screen(x1, y0, top), Screen(x1, y1, top), Screen(x0, y1, top)],
                [Screen(x1, y0, 0), Screen(x1, y1, 0), Screen(x1, y1, top), Screen(x1, y0, top)],
                [Screen(x0, y1, 0), Screen(x1, y1, 0), Screen(x1, y1, top), Screen(x0, y1, top)],
            ];
            if (sides.Any(f => Inside(f, at)))
                (_grabbed, _grabZ, _grabStart) = (i, 0, (o.X, o.Y));
        }
        // With no hit, the product is grabbed. It moves in the plane at its own height, so it
        // stays under the pointer.
        if (_grabbed < 0) (_grabZ, _grabStart) = (_setup.Z, (_setup.X, _setup.Y));
        // This is true whenever there is a room, since empty space grabs the product.
        return true;
    }

    // Whether a point is within, or a pixel or two off, a polygon of any
    // winding, so a side too thin to cover a pixel is still there to pick.
    private static bool Inside(Point[] q, Point p)
    {
        int sign = 0;
        for (int i = 0; i < q.Length; i++)
        {
            var a = q[i]; var b = q[(i + 1) % q.Length];
            // The 1e-9 floor on the length keeps a repeated corner, a zero-length edge, from
            // dividing by zero.
            double cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X),
                   length = Math.Max(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), 1e-9);
            // An edge whose line passes within 2 px of the point gets no vote. A point on or just
            // outside that edge still counts, and a side seen edge-on, with every edge near the
            // point, always passes.
            if (Math.Abs(cross) / length <= 2) continue;
            int s = Math.Sign(cross);
            // The first edge that votes sets the winding, and any later edge on the other side
            // means outside. This works whichever way round the corners go.
            if (sign == 0) sign = s;
            else if (s != sign) return false;
        }
        return true;
    }

    // Where the press is now, expressed as the drag had begun wherever it
    // began: the product tracks the pointer by the distance travelled.
    protected override void Grab(Point from, Point to)
    {
        if (_setup is null || _k <= 0) return;
        // Both pointer positions are read at the grabbed height, and only their difference is
        // added to the start position. The item keeps its offset from the pointer rather than
        // jumping its centre under it.
        var a = Room(from, _grabZ);
        var b = Room(to, _grabZ);
        // The centre is clamped to 0..Width and 0..Depth. An obstacle can reach a wall this way,
        // and its box is then clipped when drawn.
        double x = Math.Clamp(_grabStart.X + b.X - a.X, 0, _setup.Width),
               y = Math.Clamp(_grabStart.Y + b.Y - a.Y, 0, _setup.Depth);
        if (_grabbed >= 0) ObstacleMoved?.Invoke(_grabbed, x, y);
        else ProductMoved?.Invoke(x, y);
    }

    // The room coordinates under a point at the height the product is carried
    // at. The drawing is the room seen isometrically, so this is its inverse.
    private (double X, double Y) Room(Point pt, double z)
    {
        var s = _setup!;
        // With the turn set aside, A = (rx − ry)·Cs and B = (rx + ry)/2 − z. So rx − ry = A/Cs and
        // rx + ry = 2(B + z), and a and b are rx and ry measured from the room's middle. The
        // return turns them back by the azimuth. The height must be given, because one pixel
        // covers a whole line of room points.
        double sx = (pt.X - _ox) / _k, sy = (pt.Y - _oy) / _k,
               slope = sx / Cs, nn = 2 * (sy + z),
               a = (nn + slope) / 2 - s.Width / 2.0,
               b = (nn - slope) / 2 - s.Depth / 2.0;
        double theta = _azimuth * Math.PI / 180.0;
        return (s.Width / 2 + a * Math.Cos(theta) + b * Math.Sin(theta),
                s.Depth / 2 - a * Math.Sin(theta) + b * Math.Cos(theta));
    }

    /// <summary>Marks a point in the room with a label; a point above the floor
    /// is joined to the spot on the floor below it.</summary>
    public void Mark(double x, double y, double z, string text)
    {
        // Only one mark is kept, and a new one replaces the last.
        _mark = (x, y, z); _markText = text; InvalidateVisual();
    }

    /// <summary>The horizontal angle the cutaway is seen from, in degrees.</summary>
    public double AzimuthDeg
    {
        get => _azimuth;
        set { _azimuth = value; InvalidateVisual(); }
    }

    /// <summary>Samples every surface three times as finely, for a smoother picture.</summary>
    public bool Fine { get; set; }

    /// <summary>Whether to name what each surface is made of, and state what
    /// that means for the power.</summary>
    public bool Materials { get; set; }

    // A point in the room in the drawing's own page units: turned by the
    // azimuth about the middle of the room, then seen isometrically.
    private (double A, double B) Unit(double x, double y, double z)
    {
        var s = _setup!;
        double theta = _azimuth * Math.PI / 180.0, mx = s.Width / 2, my = s.Depth / 2,
               rx = mx + (x - mx) * Math.Cos(theta) - (y - my) * Math.Sin(theta),
               ry = my + (x - mx) * Math.Sin(theta) + (y - my) * Math.Cos(theta);
        // At azimuth 0 the point (1, 0, 0) lands at A ≈ 0.866, B = 0.5, and raising any point by 1
        // lifts B by exactly 1. Room inverts this exact form, so the two must change together.
        return ((rx - ry) * Cs, (rx + ry) * 0.5 - z);
    }

    // The extent of the drawing in its own page units, for fitting the pane. It
    // depends on the angle the room is seen from, so turning the view refits it.
    private (double MinA, double MaxA, double MinB, double MaxB) Extent()
    {
        var s = _setup!;
        double l = double.MaxValue, r = double.MinValue, t = double.MaxValue, b = double.MinValue;
        // The drawing is a linear map of the room box, so its eight corners bound everything in
        // it.
        foreach (double x in new[] { 0.0, s.Width })
        foreach (double y in new[] { 0.0, s.Depth })
        foreach (double z in new[] { 0.0, s.Height })
        {
            var (A, B) = Unit(x, y, z);
            l = Math.Min(l, A); r = Math.Max(r, A); t = Math.Min(t, B); b = Math.Max(b, B);
        }
        return (l, r, t, b);
    }

    protected override double FitScale()
    {
        if (_setup is null) return 1;
        var (l, r, t, b) = Extent();
        // This leaves 220 px across for the material panels in the side margins and 60 px down.
        // The 0.001 floor keeps the scale positive when the pane is smaller than its margins.
        return Math.Max(Math.Min((Bounds.Width - 220) / (r - l), (Bounds.Height - 60) / (b - t)), 0.001);
    }

    protected override Point CentredOrigin(double k)
    {
        if (_setup is null) return default;
        var (l, r, t, b) = Extent();
        // Puts the middle of the extent at the middle of the pane.
        return new Point(Bounds.Width / 2 - k * (l + r) / 2, Bounds.Height / 2 - k * (t + b) / 2);
    }

    // The surfaces that are painted: the floor, and the walls on the far side
    // of the room, so the near walls do not hide what is inside.
    private List<(string Name, double[] Org, double[] U, double[] V, int N1, int N2)> Faces()
    {
        var s = _setup!;
        double W = s.Width, D = s.Depth, H = s.Height;
        // Fine triples each side's sample count. The floor goes from 50 × 40 = 2,000 to 150 × 120
        // = 18,000 power evaluations on every repaint.
        int n = Fine ? 3 : 1;
        // The names are matched as text: Render finds the wall by excluding "Floor", and
        // PointClicked reports them.
        var faces = new List<(string, double[], double[], double[], int, int)>
        {
            ("Floor", [0, 0, 0], [W, 0, 0], [0, D, 0], 50 * n, 40 * n),
        };
        // A wall is left out when the viewer would be looking through it : when the outward
        // direction of that wall points anywhere toward the viewer
        double theta = _azimuth * Math.PI / 180.0;
        // The turned outward normal is tested against the direction (1, 1), since a larger rx + ry
        // is drawn lower and nearer. At azimuth 0 the walls x = 0 and y = 0 are kept. At 45° the
        // two y walls give exactly zero and are not below it, so only the wall x = 0 is painted.
        bool Behind(double nx, double ny) => nx * Math.Cos(theta) - ny * Math.Sin(theta)
            + (nx * Math.Sin(theta) + ny * Math.Cos(theta)) < 0;
        if (Behind(-1, 0)) faces.Add(("Wall x = 0", [0, 0, 0], [0, D, 0], [0, 0, H], 40 * n, 28 * n));
        if (Behind(1, 0)) faces.Add(("Wall x = W", [W, 0, 0], [0, D, 0], [0, 0, H], 40 * n, 28 * n));
        if (Behind(0, -1)) faces.Add(("Wall y = 0", [0, 0, 0], [W, 0, 0], [0, 0, H], 50 * n, 28 * n));
        if (Behind(0, 1)) faces.Add(("Wall y = D", [0, D, 0], [W, 0, 0], [0, 0, H], 50 * n, 28 * n));
        return faces;
    }

    // Clicking a surface reports which one it is and the point on it: the
    // pixel is mapped back through each face's projection, with a small
    // tolerance so a point exactly on an edge is not lost to rounding.
    protected override void OnPick(Point pt)
    {
        if (_setup is null || _k <= 0) return;
        // Faces lists the floor first, and the first face holding the pixel wins. Where the floor
        // and a wall overlap on screen, the click goes to the floor.
        foreach (var (name, o, u, v, _, _) in Faces())
        {
            var p0 = Screen(o[0], o[1], o[2]);
            var p1 = Screen(o[0] + u[0], o[1] + u[1], o[2] + u[2]);
            var p2 = Screen(o[0] + v[0], o[1] + v[1], o[2] + v[2]);
            double a = p1.X - p0.X, b = p1.Y - p0.Y, c = p2.X - p0.X, d = p2.Y - p0.Y;
            double det = a * d - b * c;
            // A face seen edge-on has no area on screen and cannot be inverted, so it is passed
            // over.
            if (Math.Abs(det) < 1e-9) continue;
            double px = pt.X - p0.X, py = pt.Y - p0.Y;
            // This is Cramer's rule on pt − p0 = fu·(p1 − p0) + fv·(p2 − p0), so fu and fv are the
            // fractions along the face's U and V edges. A click on the midpoint of the p0–p1 edge
            // gives fu = 0.5 and fv = 0.
            double fu = (px * d - py * c) / det, fv = (a * py - b * px) / det;
            if (fu < -1e-9 || fu > 1 + 1e-9 || fv < -1e-9 || fv > 1 + 1e-9) continue;
            PointClicked?.Invoke(name,
                o[0] + fu * u[0] + fv * v[0], o[1] + fu * u[1] + fv * v[1], o[2] + fu * u[2] + fv * v[2]);
            return;
        }
    }

    // A figure standing at an obstacle's spot, as tall as the obstacle: a man
    // unless it is a woman, a child, a cat or a dog.
    private void DrawPerson(DrawingContext dc, RoomObstacle o, double h)
    {
        Avalonia.Media.IBrush Fill(byte r, byte p, byte q) => new SolidColorBrush(Color.FromArgb(230, r, p, q));
        double len = Math.Max(o.SizeX, o.SizeY) * _k;
        var foot = Screen(o.X, o.Y, 0);
        double hx = foot.X;
        var outline = new Pen(new SolidColorBrush(Color.FromArgb(192, 48, 48, 48)), 0.8);
        double kS = _k, hS = h;
        // Y turns a fraction of the figure's height into a screen y, 0 at the feet and 1 at the
        // top, so every Part is given in fractions of height.
        double Y(double z) => foot.Y - z * hS * kS;
        void Part(IBrush fill, double x, double width, double z0, double z1)
        {
            var r = new Rect(x - width / 2, Y(z1), width, Y(z0) - Y(z1));
            // A corner radius of about half the width rounds the ends of each part.
            dc.DrawRectangle(fill, outline, r, width / 2.2, width / 2.2);
        }
        var dark = Fill(60, 85, 128);      // trousers
        var light = Fill(46, 154, 140);    // jumper
        var skin = Fill(240, 192, 160);    // skin
        var hairColour = Fill(74, 54, 40); // hair
        dc.DrawEllipse(new SolidColorBrush(Colors.Black, 0.18), null, foot, len * 0.6, len * 0.22);
        // Pets, children and women draw themselves and return. The man below is drawn for every
        // other type.
        switch (o.Person)
        {
        case PersonType.Cat: case PersonType.Dog: DrawPet(dc, foot, Math.Max(o.SizeX, o.SizeY) * _k,
            h * _k, o.Person == PersonType.Cat, outline, Fill); return;
        case PersonType.Child: DrawChild(dc, foot, len, Y, Part, Fill, outline, skin, hairColour, h * _k); return;
        case PersonType.Woman: DrawWoman(dc, foot, len, Y, Part, Fill, outline, skin, hairColour, h * _k); return;
        }
        // The parts are drawn back to front: legs and shoes, hands, arms, body, neck, then the
        // face and hair.
        Part(dark, hx - len * 0.15, len * 0.27, 0.02, 0.5);              // legs
        Part(dark, hx + len * 0.15, len * 0.27, 0.02, 0.5);
        Part(Fill(64, 52, 44), hx - len * 0.15, len * 0.3, 0, 0.035);    // the shoes
        Part(Fill(64, 52, 44), hx + len * 0.15, len * 0.3, 0, 0.035);
        Part(skin, hx - len * 0.47, len * 0.13, 0.44, 0.5);          // hands
        Part(skin, hx + len * 0.47, len * 0.13, 0.44, 0.5);
        Part(light, hx - len * 0.45, len * 0.17, 0.48, 0.81);           // arms
        Part(light, hx + len * 0.45, len * 0.17, 0.48, 0.81);
        Part(light, hx, len * 0.78, 0.46, 0.83);                        // body
        Part(skin, hx, len * 0.2, 0.8, 0.87);                           // neck
        // The head radius is 6.5% of the height, so a figure 180 px tall gets a head about 12 px
        // in radius.
        double r = 0.065 * h * _k;
        var c = new Point(hx, Y(0.925));
        dc.DrawEllipse(skin, outline, c, r * 0.82, r);                  // the face
        var hair = new StreamGeometry();
        using (var s = hair.Open())
        {
            // The hair is the top half of an ellipse a little wider than the face, closed across,
            // so it covers the face's top.
            s.BeginFigure(new Point(c.X - r * 0.84, c.Y - r * 0.05), true);
            s.ArcTo(new Point(c.X + r * 0.84, c.Y - r * 0.05), new Size(r * 0.84, r * 1.02),
                0, false, SweepDirection.Clockwise);
            s.EndFigure(true);
        }
        dc.DrawGeometry(hairColour, outline, hair);                    // the hair
    }

    // A cat or a dog, drawn side on and simple, with dots for a nose and an eye.
    private static void DrawPet(DrawingContext dc, Point foot, double len, double hk, bool cat,
        Pen outline, Func<byte, byte, byte, IBrush> Fill)
    {
        var body = cat ? Fill(138, 138, 144) : Fill(176, 122, 64);
        var legBrush = cat ? Fill(85, 85, 92) : Fill(110, 72, 34);
        double x = foot.X, z = foot.Y;
        // Sizes are fractions of the footprint width len and the height hk, both in pixels.
        double W = len * (cat ? 0.62 : 0.60), H = hk * (cat ? 0.36 : 0.38), legZ = hk * (cat ? 0.38 : 0.42),
               legW = len * (cat ? 0.07 : 0.08);
        double by = z - legZ - H / 2, bl = x - W / 2, br = x + W / 2;
        dc.DrawEllipse(new SolidColorBrush(Colors.Black, 0.18), null, foot, len * 0.5, len * 0.12);
        {
            // The tail is drawn first so the body covers its root.
            var tail = new StreamGeometry();
            using (var s = tail.Open())
            {
                var start = new Point(bl + W * 0.05, by - H * 0.25);
                s.BeginFigure(start, false);
                if (cat) s.CubicBezierTo(new Point(bl - len * 0.18, by), new Point(bl - len * 0.2, by - hk * 0.5),
                    new Point(bl - len * 0.08, by - hk * 0.55));
                else s.QuadraticBezierTo(new Point(bl - len * 0.12, by - hk * 0.1), new Point(bl - len * 0.14, by - hk * 0.4));
                s.EndFigure(false);
            }
            dc.DrawGeometry(null, new Pen(body, Math.Max(2, len * (cat ? 0.045 : 0.06)),
                lineCap: PenLineCap.Round), tail);
        }
        // The legs reach 20% of the body's height up into it and are drawn before it, so the body
        // covers their tops. The front pair is in the darker leg colour.
        foreach (var (lx, front) in new[] { (bl + W * 0.14, true), (br - W * 0.16, true),
                                            (bl + W * 0.22, false), (br - W * 0.08, false) })
            dc.DrawRectangle(front ? legBrush : body, outline,
                new Rect(lx - legW / 2, z - legZ - H * 0.2, legW, legZ + H * 0.2), legW / 2.2, legW / 2.2);
        dc.DrawEllipse(body, outline, new Point(x, by), W / 2, H / 2);
        double hdr = hk * (cat ? 0.20 : 0.19);
        // The head ellipse is centred at the point named ear. The neck, the dog's muzzle, the
        // ears, the eye and the nose are all placed from it.
        var ear = new Point(br + hdr * (cat ? 0.35 : 0.45), by - H * 0.55 - hdr * 0.4);
        dc.DrawEllipse(body, outline, new Point((br + ear.X) / 2 - hdr * 0.2, (by + ear.Y) / 2), hdr * 0.6, H * 0.45);
        if (!cat) dc.DrawEllipse(body, outline, new Point(ear.X + hdr * 0.85, ear.Y + hdr * 0.30), hdr * 0.6, hdr * 0.42);
        dc.DrawEllipse(body, outline, ear, hdr, hdr * (cat ? 0.9 : 0.95));
        var ears = new StreamGeometry();
        using (var s = ears.Open())
        {
            if (cat) foreach (var d in new[] { -0.55, 0.35 })
            {
                s.BeginFigure(new Point(ear.X + hdr * (d - 0.25), ear.Y - hdr * 0.55), true);
                s.LineTo(new Point(ear.X + hdr * (d + 0.05), ear.Y - hdr * 1.45));
                s.LineTo(new Point(ear.X + hdr * (d + 0.4), ear.Y - hdr * 0.6));
                s.EndFigure(true);
            }
            else
            {
                s.BeginFigure(new Point(ear.X - hdr * 0.55, ear.Y - hdr * 0.75), true);
                s.QuadraticBezierTo(new Point(ear.X - hdr * 1.15, ear.Y - hdr * 0.2),
                    new Point(ear.X - hdr * 0.85, ear.Y + hdr * 0.75));
                s.QuadraticBezierTo(new Point(ear.X - hdr * 0.45, ear.Y + hdr * 0.3),
                    new Point(ear.X - hdr * 0.10, ear.Y - hdr * 0.8));
                s.EndFigure(true);
            }
        }
        dc.DrawGeometry(legBrush, outline, ears);
        // Max(1, …) keeps the eye and nose at least a pixel across on a small figure.
        dc.DrawEllipse(Brushes.Black, null, new Point(ear.X + hdr * 0.30, ear.Y - hdr * 0.15),
            Math.Max(1, hdr * 0.13), Math.Max(1, hdr * 0.13));
        var nose = cat ? new Point(ear.X + hdr * 0.92, ear.Y + hdr * 0.15) : new Point(ear.X + hdr * 1.42, ear.Y + hdr * 0.20);
        dc.DrawEllipse(cat ? Fill(224, 144, 152) : Brushes.Black, null, nose,
            Math.Max(1, hdr * 0.16), Math.Max(1, hdr * 0.12));
    }

    // A shorter, rounder person with the head bigger against the body.
    private static void DrawChild(DrawingContext dc, Point foot, double sh,
        Func<double, double> Y, Action<IBrush, double, double, double, double> Part, Func<byte, byte, byte, IBrush> Fill,
        Pen outline, IBrush skin, IBrush hairColour, double hk)
    {
        double x = foot.X;
        var shirt = Fill(242, 161, 44); var dark = Fill(60, 85, 128); var jumper = Fill(192, 48, 48);
        Part(skin, x - sh * 0.15, sh * 0.26, 0.03, 0.4);          // legs
        Part(skin, x + sh * 0.15, sh * 0.26, 0.03, 0.4);
        Part(jumper, x - sh * 0.15, sh * 0.32, 0, 0.045);           // socks
        Part(jumper, x + sh * 0.15, sh * 0.32, 0, 0.045);
        Part(dark, x, sh * 0.72, 0.33, 0.47);                       // shorts
        Part(skin, x - sh * 0.47, sh * 0.15, 0.4, 0.7);             // hands
        Part(skin, x + sh * 0.47, sh * 0.15, 0.4, 0.7);
        Part(shirt, x - sh * 0.45, sh * 0.20, 0.62, 0.77);      // arms
        Part(shirt, x + sh * 0.45, sh * 0.20, 0.62, 0.77);
        Part(shirt, x, sh * 0.8, 0.44, 0.78);                   // t-shirt
        Part(skin, x, sh * 0.22, 0.75, 0.81);                 // neck
        double r = 0.09 * hk;   // the head is a larger part of a child's height
        var c = new Point(x, Y(0.895));
        dc.DrawEllipse(skin, outline, c, r * 0.86, r);       // the face
        var hair = new StreamGeometry();
        using (var s = hair.Open())
        {
            s.BeginFigure(new Point(c.X - r * 0.88, c.Y - r * 0.1), true);
            s.ArcTo(new Point(c.X + r * 0.88, c.Y - r * 0.1), new Size(r * 0.88, r * 1.02),
                0, false, SweepDirection.Clockwise);
            s.EndFigure(true);
        }
        dc.DrawGeometry(hairColour, outline, hair);      // a mop of hair over the top
    }

    // A woman stood up : long hair down both sides, a dress below the waist.
    private static void DrawWoman(DrawingContext dc, Point foot, double sh, Func<double, double> Y,
        Action<IBrush, double, double, double, double> Part, Func<byte, byte, byte, IBrush> Fill, Pen outline,
        IBrush skin, IBrush hairColour, double hk)
    {
        double x = foot.X;
        var dress = Fill(176, 58, 94); var shoe = Fill(48, 36, 34);
        Part(skin, x - sh * 0.12, sh * 0.17, 0.03, 0.32);     // legs
        Part(skin, x + sh * 0.12, sh * 0.17, 0.03, 0.32);
        Part(shoe, x - sh * 0.12, sh * 0.22, 0, 0.035);
        Part(shoe, x + sh * 0.12, sh * 0.22, 0, 0.035);
        Part(skin, x - sh * 0.44, sh * 0.11, 0.45, 0.5);      // hands
        Part(skin, x + sh * 0.44, sh * 0.11, 0.45, 0.5);
        Part(dress, x - sh * 0.42, sh * 0.14, 0.49, 0.8);     // narrow sleeves
        Part(dress, x + sh * 0.42, sh * 0.14, 0.49, 0.8);
        var skirt = new StreamGeometry();
        using (var s = skirt.Open())
        {
            // The dress runs from 0.82 of the height down to 0.3, over the tops of the legs.
            s.BeginFigure(new Point(x - sh * 0.36, Y(0.82)), true);
            s.LineTo(new Point(x + sh * 0.36, Y(0.82)));
            s.LineTo(new Point(x + sh * 0.27, Y(0.60)));   // a waist, then the skirt opens out
            s.LineTo(new Point(x + sh * 0.46, Y(0.30)));
            s.QuadraticBezierTo(new Point(x, Y(0.27)), new Point(x - sh * 0.46, Y(0.30)));
            s.LineTo(new Point(x - sh * 0.27, Y(0.60)));
            s.EndFigure(true);
        }
        dc.DrawGeometry(dress, outline, skirt);     // dress
        // the hair hangs down either side behind the face, so it is drawn first
        double r = 0.065 * hk;
        var c = new Point(x, Y(0.925));
        var hair = new StreamGeometry();
        using (var s = hair.Open())
        {
            s.BeginFigure(new Point(c.X - r * 0.95, Y(0.83)), true);
            s.LineTo(new Point(c.X - r * 0.95, c.Y));
            s.ArcTo(new Point(c.X + r * 0.95, c.Y), new Size(r * 0.95, r * 1.1),
                0, false, SweepDirection.Clockwise);
            s.LineTo(new Point(c.X + r * 0.95, Y(0.83)));
            s.EndFigure(true);
        }
        dc.DrawGeometry(hairColour, outline, hair);       // hair down either side of the head
        Part(skin, x, sh * 0.17, 0.8, 0.87);             // neck
        // The face goes over the hanging hair, and the cap on top follows.
        dc.DrawEllipse(skin, outline, c, r * 0.72, r * 0.92);  // the face
        var top = new StreamGeometry();
        using (var s = top.Open())
        {
            s.BeginFigure(new Point(c.X - r * 0.76, c.Y - r * 0.1), true);
            s.ArcTo(new Point(c.X + r * 0.76, c.Y - r * 0.1), new Size(r * 0.76, r * 1.0),
                0, false, SweepDirection.Clockwise);
            s.EndFigure(true);
        }
        dc.DrawGeometry(hairColour, outline, top);
    }

    // A panel at a point on a surface, pulled to the side it is on so it is in
    // the margin rather than over the drawing, and joined back to the point it
    // stands for. The panel's area is returned, for its tooltip.
    private Rect Callout(DrawingContext dc, Point at, Point mid, string text)
    {
        // The 1e-9 floor keeps a point at the very middle from dividing by zero.
        double dx = at.X - mid.X, dy = at.Y - mid.Y,
               reach = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-9);
        // The leader goes 30 px out to the side the point is on. It moves up to 22 px up or down,
        // in proportion to the point's vertical offset from the middle.
        var end = new Point(at.X + (dx >= 0 ? 30 : -30), at.Y + dy / reach * 22);
        var draw = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI, Inter, sans-serif"), 12, Brushes.Black);
        bool right = dx >= 0;
        double lx = right ? end.X : end.X - draw.Width - 4;
        // The panel is kept 2 px from the left and clear of the right edge. The Max keeps the
        // range valid when the text is wider than the pane, since Math.Clamp throws on a reversed
        // range.
        lx = Math.Clamp(lx, 2, Math.Max(2, Bounds.Width - draw.Width - 6));
        // After clamping, the leader's end moves to the panel's near edge so the line still meets
        // it.
        end = new Point(right ? Math.Max(end.X, lx) : Math.Min(end.X, lx + draw.Width + 4), end.Y);
        var lead = new Pen(new SolidColorBrush(Color.FromRgb(70, 110, 150)), 1);
        dc.DrawLine(lead, at, end);
        dc.DrawText(draw, new Point(lx + 2, end.Y - draw.Height / 2));
        // The 2 px padding on each side is the area the tooltip answers to.
        return new Rect(lx, end.Y - draw.Height / 2 - 2, draw.Width + 4, draw.Height + 4);
    }

    // The tooltip shown when the pointer is over none of the panels.
    public string Hint { get; set; } = "";

    // The panels drawn, each with the text its tooltip shows.
    private readonly List<(Rect Panel, string Text)> _callouts = [];

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pt = e.GetPosition(this);
        string now = Hint;
        // The first panel within 3 px of the pointer wins, otherwise Hint is shown.
        foreach (var (panel, text) in _callouts)
            if (panel.Inflate(3).Contains(pt)) { now = text; break; }
        // The tip is set only on a change, so moving within one panel does not reset it.
        if (!Equals(ToolTip.GetTip(this), now)) ToolTip.SetTip(this, now);

    }

    private string Meaning(string surface, RoomMaterial m)
    {
        double hz = _coverage.FrequencyHz;
        // Open is told from other absorbers by reference. That arm must stay above the general
        // Absorber arm, since the first matching arm wins.
        string what = m.Kind switch
        {
            MaterialKind.Metal => "Metal: reflects all the power, at any angle (a perfect conductor).",
            MaterialKind.Absorber when ReferenceEquals(m, RoomMaterial.Open) => "None (open): there is no surface here, nothing reflects (outdoors: open sky or open space).",
            MaterialKind.Absorber => "Absorber: takes all the power, nothing reflects (the walls of an anechoic chamber).",
            _ => Describe(m, hz),
        };
        return surface + ": " + what;
    }

    // "Wood", to someone designing an antenna, means nothing; "wood: relative
    // permittivity 3, conductivity 0.05 S/m at 5.8 GHz, head-on it reflects 5%
    // of the power" is the whole of what it means.
    private static string Describe(RoomMaterial m, double hz)
    {
        var eps = m.Permittivity(hz);
        // Conductivity comes from the loss part: σ = −Im(εr)·2πf·ε0. At 5.8 GHz, 2πf·ε0 ≈ 0.323
        // S/m, so Im(εr) = −0.155 gives about 0.05 S/m.
        double sigma = -eps.Imaginary * 2 * Math.PI * hz * 8.8541878128e-12;
        var r = m.Reflection(hz, 1).TE;
        // The power fraction is the squared magnitude, so |Γ| = 0.224 gives 5%, or −13.0 dB.
        double head = r.Magnitude * r.Magnitude;
        // Invariant formatting keeps the decimal point from following the user's locale. The 1e-12
        // floor makes a zero reflection read −120 dB rather than negative infinity.
        return FormattableString.Invariant($"{m.Name}: relative permittivity {eps.Real:0.##}, ") +
            FormattableString.Invariant($"conductivity {sigma:0.###} S/m at {hz / 1e9:0.###} GHz ({m.Source}). ") +
            FormattableString.Invariant($"Head-on it reflects {head:P0} of the power ({10 * Math.Log10(Math.Max(head, 1e-12)):0.0} dB); ") +
            FormattableString.Invariant($"more at grazing angles, ") + "the rest goes into it.";
    }

    private Point Screen(double x, double y, double z)
    {
        var (a, b) = Unit(x, y, z);
        return new(_ox + a * _k, _oy + b * _k);
    }

    private bool _sliceVisible;

    /// <summary>Whether the plane of the slice is drawn on the cutaway at all,
    /// as a translucent rectangle standing at the height it holds. Off by
    /// default: it belongs with the slice tab, and on every other tab it would
    /// be answering a question that is not being asked.</summary>
    public bool SliceVisible
    {
        get => _sliceVisible;
        // Skips the repaint when the value is unchanged.
        set { if (_sliceVisible == value) return; _sliceVisible = value; InvalidateVisual(); }
    }

    /// <summary>The scale the cutaway was last drawn with, so that the slice
    /// beside it can be drawn with the same one and two views of the same
    /// power mean the same colours.</summary>
    public PowerScale? Scale => _scale;

    /// <summary>Hands it the room, how to paint it and the height of the slice
    /// drawn across it, and repaints.</summary>
    public void Show(RoomSetup setup, PowerScale scale, double sliceZ)
    {
        _setup = setup; _scale = scale; _sliceZ = sliceZ; InvalidateVisual();
    }

    /// <summary>
    /// The layers are drawn back to front: painted faces, material panels, slice, obstacles behind
    /// the product, board, transmitter, obstacles in front, and the mark last.
    /// </summary>
    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        if (_setup is null || _scale is null) return;
        var s = _setup;
        // Scale and origin are kept from the last render. Picking and dragging invert the drawing
        // with these values, so they match what is on screen.
        var (k, origin) = View();
        _k = k; _ox = origin.X; _oy = origin.Y;
        Point At(double x, double y, double z) => Screen(x, y, z);

        foreach (var (_, o, u, v, n1, n2) in Faces())
        {
            (double X, double Y, double Z) Along(double fu, double fv) =>
                (o[0] + fu * u[0] + fv * v[0], o[1] + fu * u[1] + fv * v[1], o[2] + fu * u[2] + fv * v[2]);
            var power = new double[n1, n2];
            // Each i writes only its own row of power, so the threads share no writes. PowerDbm is
            // called from several threads at once.
            Parallel.For(0, n1, i =>
            {
                for (int j = 0; j < n2; j++)
                {
                    // Each sample is taken at the centre of its cell, (i + 0.5)/n1 along U.
                    var (x, y, z) = Along((i + 0.5) / n1, (j + 0.5) / n2);
                    power[i, j] = _coverage.PowerDbm(s, x, y, z);
                }
            });
            var pixels = new int[n1 * n2];
            // Column i runs along U and row j along V, the layout the matrix below expects.
            for (int i = 0; i < n1; i++)
                for (int j = 0; j < n2; j++)
                    pixels[j * n1 + i] = _scale.Pixel(power[i, j]);
            var bitmap = new WriteableBitmap(new PixelSize(n1, n2), new Avalonia.Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            // The copy goes one row at a time because the locked buffer's rows may be padded
            // beyond n1 pixels.
            using (var fb = bitmap.Lock())
                for (int j = 0; j < n2; j++)
                    Marshal.Copy(pixels, j * n1, fb.Address + j * fb.RowBytes, n1);

            // The bitmap is mapped onto the parallelogram its corner points
            // make, so it sits on the surface in perspective with the outline.
            var p0 = Screen(o[0], o[1], o[2]);
            var p1 = Screen(o[0] + u[0], o[1] + u[1], o[2] + u[2]);
            var p2 = Screen(o[0] + v[0], o[1] + v[1], o[2] + v[2]);
            // Bitmap pixel (n1, 0) lands on p1 and (0, n2) on p2, so the n1 × n2 image fills the
            // face. On a wall V points up and row 0 lies along the floor, so no flip is needed.
            var matrix = new Matrix((p1.X - p0.X) / n1, (p1.Y - p0.Y) / n1,
                                    (p2.X - p0.X) / n2, (p2.Y - p0.Y) / n2, p0.X, p0.Y);
            // Nearest sampling keeps each sample a flat cell rather than blurring a few dozen
            // samples across the face.
            using (dc.PushTransform(matrix))
            using (dc.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
                dc.DrawImage(bitmap, new Rect(0, 0, n1, n2));
            var edge = new Pen(Brushes.Gray);
            var q0 = Screen(o[0], o[1], o[2]);
            var q1 = Screen(o[0] + u[0], o[1] + u[1], o[2] + u[2]);
            var q2 = Screen(o[0] + u[0] + v[0], o[1] + u[1] + v[1], o[2] + u[2] + v[2]);
            var q3 = Screen(o[0] + v[0], o[1] + v[1], o[2] + v[2]);
            dc.DrawLine(edge, q0, q1);
            dc.DrawLine(edge, q1, q2);
            dc.DrawLine(edge, q2, q3);
            dc.DrawLine(edge, q3, q0);
        }

        // Panels naming what the floor, the walls and the ceiling are made of.
        if (Materials)
        {
            var labelMid = At(s.Width / 2, s.Depth / 2, s.Height / 2);
            // The list is rebuilt on every render, so tooltips follow the panels wherever the view
            // moves them.
            _callouts.Clear();
            // The floor label is pinned at three quarters of the way along the floor's y = D edge.
            _callouts.Add((Callout(dc, At(s.Width * 0.75, s.Depth, 0), labelMid, s.Floor.Name),
                Meaning("Floor", s.Floor)));
            // This takes the first far wall Faces returns. The default tuple has a null Name,
            // which the check below catches.
            var wall = Faces().FirstOrDefault(f => f.Name != "Floor");
            if (wall.Name is not null)
            {
                // The two candidates are 8% and 92% along the wall, 55% up. The one farther across
                // the pane from the room's middle is used, so its panel falls in the side margin.
                var near = (At(wall.Org[0] + wall.U[0] * 0.08 + wall.V[0] * 0.55,
                               wall.Org[1] + wall.U[1] * 0.08 + wall.V[1] * 0.55,
                               wall.Org[2] + wall.U[2] * 0.08 + wall.V[2] * 0.55),
                           At(wall.Org[0] + wall.U[0] * 0.92 + wall.V[0] * 0.55,
                               wall.Org[1] + wall.U[1] * 0.92 + wall.V[1] * 0.55,
                               wall.Org[2] + wall.U[2] * 0.92 + wall.V[2] * 0.55));
                _callouts.Add((Callout(dc, Math.Abs(near.Item1.X - labelMid.X) > Math.Abs(near.Item2.X - labelMid.X) ? near.Item1 : near.Item2,
                    labelMid, s.Walls.Name), Meaning("Walls", s.Walls)));
            }
            // The ceiling's label sits over the corner nearest the top of the pane.
            var left = Screen(0, 0, s.Height);
            var up = Screen(s.Width, 0, s.Height);
            var down = Screen(0, s.Depth, s.Height);
            var far = Screen(s.Width, s.Depth, s.Height);
            // The smallest Y is the highest point on screen.
            var hot = (new[] { left, up, down, far }).MinBy(q => q.Y);
            _callouts.Add((Callout(dc, hot, labelMid, s.Ceiling.Name), Meaning("Ceiling", s.Ceiling)));
        }

        // The slice: the plane at the selected height, the thing the slice tab
        // measures, drawn where the user can see what it cuts.
        var slice = new StreamGeometry();
        using (var t = slice.Open())
        {
            t.BeginFigure(At(0, 0, _sliceZ), true);
            t.LineTo(At(s.Width, 0, _sliceZ));
            t.LineTo(At(s.Width, s.Depth, _sliceZ));
            t.LineTo(At(0, s.Depth, _sliceZ));
            t.EndFigure(true);
        }
        if (_sliceVisible) dc.DrawGeometry(
            new SolidColorBrush(Colors.White, 0.35),
            new Pen(Brushes.Black, 1.5, new DashStyle(new[] { 6d, 4d }, 0)), slice);

        // The obstacles, back to front: those behind the product are drawn
        // before it, those in front of it after.
        void Surfaces(bool front)
        {
            // Obstacles are split by X + Y against the product's X + Y and drawn in rising X + Y.
            // An obstacle level with the product goes behind it.
            foreach (var o in s.Obstacles.Where(o => (o.X + o.Y > s.X + s.Y) == front).OrderBy(o => o.X + o.Y))
            {
                // A person is drawn as a figure and skips the box.
                if (o.Kind == ObstacleKind.Person) { DrawPerson(dc, o, Math.Min(o.Height, s.Height)); continue; }
                var colour = o.Kind == ObstacleKind.Person ? Color.FromRgb(232, 160, 128)
                    : o.Material.Kind == MaterialKind.Metal ? Color.FromRgb(144, 152, 164)
                    : (o.Material == RoomMaterial.Wood || o.Material == RoomMaterial.Floorboard)
                        ? Color.FromRgb(200, 154, 96) : Color.FromRgb(228, 224, 216);
                // The box, clipped to the room: the two sides that face the
                // viewer, then the top.
                {
                    double x0 = Math.Max(o.X - o.SizeX / 2, 0), x1 = Math.Min(o.X + o.SizeX / 2, s.Width),
                           y0 = Math.Max(o.Y - o.SizeY / 2, 0), y1 = Math.Min(o.Y + o.SizeY / 2, s.Depth),
                           h = Math.Min(o.Height, s.Height);
                    var edge = new Pen(new SolidColorBrush(Color.FromRgb(64, 64, 64)), 1);
                    void SideFace(double shade, params (double X, double Y, double Z)[] c)
                    {
                        var g = new StreamGeometry();
                        using (var t = g.Open())
                        {
                            t.BeginFigure(At(c[0].X, c[0].Y, c[0].Z), true);
                            for (int i = 1; i < c.Length; i++) t.LineTo(At(c[i].X, c[i].Y, c[i].Z));
                            t.EndFigure(true);
                        }
                        // Alpha 144 leaves the box see-through so what lies behind still shows.
                        // Shade is at most 1, so the byte casts never overflow.
                        var tint = Color.FromArgb(144, (byte)(colour.R * shade), (byte)(colour.G * shade), (byte)(colour.B * shade));
                        dc.DrawGeometry(new SolidColorBrush(tint), edge, g);
                    }
                    // The x1 side goes first, then the y1 side, then the top over both.
                    SideFace(0.85, (x1, y0, 0), (x1, y1, 0), (x1, y1, h), (x1, y0, h));
                    SideFace(0.7, (x0, y1, 0), (x1, y1, 0), (x1, y1, h), (x0, y1, h));
                    SideFace(1.0, (x0, y0, h), (x1, y0, h), (x1, y1, h), (x0, y1, h));
                }
            }
        }
        Surfaces(false);

        // A dashed line from the floor up to the product, to show its height.
        dc.DrawLine(new Pen(Brushes.DimGray, 1, new DashStyle(new[] { 3d, 3d }, 0)),
            At(s.X, s.Y, 0), At(s.X, s.Y, s.Z));

        // The board, with the metal in its copper and the board itself in its
        // own colour, so the layers are told apart.
        double board = 0.18 * Math.Max(s.Width, s.Depth);
        var model = Model;
        var b = model?.AllBounds();
        if (model is not null && b is not null && Math.Max(b.Width, b.Height) > 0)
        {
            // The design's larger side is scaled to 18% of the room's larger side, so a 5 m room
            // shows a 0.9 m design, big enough to read. The guard above stops a division by zero
            // for a design with no extent.
            double scale = board / Math.Max(b.Width, b.Height);
            double cx, cy;
            // The design is centred on its first feed's midpoint, so the transmitter dot drawn
            // later sits on the feed. Without feeds, the middle of the bounds is used.
            if (model.Feeds.Count > 0)
            {
                var f = model.Feeds[0];
                (cx, cy) = ((f.Start.X + f.Stop.X) / 2, (f.Start.Y + f.Stop.Y) / 2);
            }
            else (cx, cy) = ((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2);
            Point OnBoard(Point2 q)
            {
                var (la, lb, lz) = FromAntenna(s, (q.X - cx) * scale, (q.Y - cy) * scale, 0);
                return Screen(s.X + la, s.Y + lb, s.Z + lz);
            }
            void Shapes(IEnumerable<EvaluatedShape> shapes, IBrush brush, IPen? pen)
            {
                foreach (var shape in shapes)
                {
                    if (shape.Polygon.Count < 3) continue;
                    var g = new StreamGeometry();
                    using (var t = g.Open())
                    {
                        t.BeginFigure(OnBoard(shape.Polygon[0]), true);
                        foreach (var q in shape.Polygon.Skip(1)) t.LineTo(OnBoard(q));
                        t.EndFigure(true);
                    }
                    dc.DrawGeometry(brush, pen, g);
                }
            }
            // The host board the design is set into, under it.
            Shapes(model.On("Host board")!, new SolidColorBrush(Color.FromRgb(46, 134, 92)),
                new Pen(Brushes.White, 1));
            // The host board's own metal, drawn over it and under the board.
            if (model.MetalLayers.FirstOrDefault(l => l.Host) is { } insetCopper)
                Shapes(model.On(insetCopper.Name)!, new SolidColorBrush(Color.FromArgb(150, 184, 115, 51)), null);
            Shapes(model.On("Board")!, new SolidColorBrush(Color.FromRgb(60, 168, 120)),
                new Pen(Brushes.White, 1));
            int boardMetals = model.BoardMetalCount;
            // The layers are reversed so metal index 0 is drawn last, on top, and it alone is
            // opaque; the others use alpha 150.
            foreach (var layer in model.MetalLayers.Where(l => !l.Host).Reverse())
            {
                var (lr, lg, lb) = OpenEmsModelWriter.MetalColor(layer.MetalIndex, boardMetals);
                Shapes(model.On(layer.Name)!, new SolidColorBrush(Color.FromArgb(
                    layer.MetalIndex == 0 ? (byte)255 : (byte)150, lr, lg, lb)), null);
            }
        }
        else
        {
            // With no design to show, a plain patch stands in for it.
            var (wx, wy, wz) = FromAntenna(s, board / 2, 0, 0);
            // The patch is board wide and a third of that deep, 0.9 m by 0.3 m in a 5 m room,
            // turned by FromAntenna.
            var (lx, ly, lz) = FromAntenna(s, 0, board / 2 / 3, 0);
            var patch = new StreamGeometry();
            using (var t = patch.Open())
            {
                t.BeginFigure(At(s.X - wx - lx, s.Y - wy - ly, s.Z - wz - lz), true);
                t.LineTo(At(s.X + wx - lx, s.Y + wy - ly, s.Z + wz - lz));
                t.LineTo(At(s.X + wx + lx, s.Y + wy + ly, s.Z + wz + lz));
                t.LineTo(At(s.X - wx + lx, s.Y - wy + ly, s.Z - wz + lz));
                t.EndFigure(true);
            }
            dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(59, 109, 17)),
                new Pen(Brushes.White, 1), patch);
        }

        // The transmitter itself, wherever it is in the room.
        dc.DrawEllipse(
            new SolidColorBrush(Color.FromRgb(216, 90, 48)),
            new Pen(Brushes.White, 1.5),
            At(s.X, s.Y, s.Z), 5, 5);

        // Drawn after the product, so obstacles in front cover it.
        Surfaces(true);
        if (_mark is { } reading)
        {
            var dot = At(reading.X, reading.Y, reading.Z);
            // The threshold is 1e-6 rather than zero, so a floor point carrying rounding noise
            // gets no zero-length line.
            if (reading.Z > 1e-6)          // drop a mark to the floor under a raised point
            {
                var foot = At(reading.X, reading.Y, 0);
                dc.DrawLine(new Pen(Brushes.Black, 1.2, new DashStyle(new[] { 4d, 3d }, 0)), dot, foot);
                dc.DrawEllipse(Brushes.Black, null, foot, 2, 2);
            }
            RoomMarks.Draw(dc, dot, _markText);
        }
    }

    private static (double X, double Y, double Z) FromAntenna(RoomSetup s, double x, double y, double z) =>
        RoomCoverage.FromAntenna(s, x, y, z);
}
