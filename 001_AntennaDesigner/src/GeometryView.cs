using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaDesigner;

/// <summary>
/// The 2-D plan of the board (millimetres, Y up): draws the evaluated model and turns the mouse
/// into editing gestures. The owner makes every change to the model. Wheel zooms about the
/// pointer, the middle button pans, a double-click fits the whole model.
/// </summary>
public sealed class GeometryView : Control
{
    public static readonly IBrush BoardBrush = new ImmutableSolidColorBrush(Color.FromRgb(207, 226, 195));
    public static readonly IPen BoardPen = new ImmutablePen(Color.FromRgb(94, 140, 74).ToUInt32(), 1);
    public static readonly IBrush MillingBrush = new ImmutableSolidColorBrush(Colors.White);
    public static readonly IPen MillingPen = new ImmutablePen(Colors.Gray.ToUInt32(), 1, new ImmutableDashStyle([4, 2], 0));
    public static readonly IBrush MetalVolumeBrush = new ImmutableSolidColorBrush(Color.FromArgb(80, 110, 120, 140));
    public static readonly IPen MetalVolumePen = new ImmutablePen(Color.FromRgb(80, 90, 110).ToUInt32(), 1);
    public static readonly IBrush HostBoardBrush = new ImmutableSolidColorBrush(Color.FromRgb(232, 223, 200));
    public static readonly IPen HostBoardPen = new ImmutablePen(Color.FromRgb(160, 140, 96).ToUInt32(), 1);
    public static readonly IBrush HostCopperBrush = new ImmutableSolidColorBrush(Color.FromArgb(150, 200, 150, 90));
    public static readonly IPen HighlightPen = new ImmutablePen(Color.FromRgb(0, 160, 255).ToUInt32(), 2);

    private static readonly IBrush DielectricBrush = new ImmutableSolidColorBrush(Color.FromArgb(50, 90, 160, 220));
    private static readonly IPen DielectricPen = new ImmutablePen(Color.FromRgb(90, 154, 210).ToUInt32(), 1);
    private static readonly IBrush ViaBrush = new ImmutableSolidColorBrush(Color.FromRgb(190, 160, 60));
    private static readonly IPen FeedPen = new ImmutablePen(Colors.Red.ToUInt32(), 2);
    private static readonly IPen LockPen = new ImmutablePen(Colors.DimGray.ToUInt32(), 1.5, new ImmutableDashStyle([1, 2], 0));
    private static readonly IPen GridPen = new ImmutablePen(Color.FromArgb(40, 0, 0, 0).ToUInt32(), 1);
    private static readonly IPen MeshPen = new ImmutablePen(Color.FromArgb(90, 60, 90, 200).ToUInt32(), 0.5);
    private static readonly IPen MarkPen = new ImmutablePen(Colors.Magenta.ToUInt32(), 2);
    private static readonly IPen ToolPen = new ImmutablePen(Colors.DarkOrange.ToUInt32(), 1.5, new ImmutableDashStyle([4, 2], 0));
    private static readonly IBrush BoxBrush = new ImmutableSolidColorBrush(Color.FromArgb(40, 0, 120, 215));
    private static readonly IBrush LabelBack = new ImmutableSolidColorBrush(Color.FromArgb(220, 255, 255, 255));

    /// <summary>The colour of a copper layer (index 0 is the top).</summary>
    public static (IBrush Fill, IPen Pen) LayerStyle(int metalIndex, int metalCount)
    {
        var (r, g, b) = OpenEmsModelWriter.MetalColor(metalIndex, metalCount);
        return (new ImmutableSolidColorBrush(Color.FromArgb(190, r, g, b)), new ImmutablePen(Color.FromRgb(r, g, b).ToUInt32(), 1));
    }

    public bool ShowGrid { get; set; }
    public bool ShowMesh { get; set; }
    public bool ShowBoard { get; set; } = true;
    public bool ShowVolumes { get; set; } = true;
    public bool ShowVias { get; set; } = true;
    public bool ShowHoles { get; set; } = true;
    public LengthUnit Unit { get; set; }
    public double GridMm { get; set; } = 1;
    /// <summary>Layers not drawn nor hit, with the pseudo-layers "Board", "Milling" and "Host board".</summary>
    public HashSet<string> HiddenLayers { get; } = new();
    public IReadOnlyCollection<string> HighlightShapes { get; set; } = [];
    public IReadOnlyCollection<string> HighlightVolumes { get; set; } = [];
    public IReadOnlyCollection<string> HighlightFeeds { get; set; } = [];
    public IReadOnlyCollection<string> HighlightVias { get; set; } = [];
    public IReadOnlyCollection<string> HighlightHoles { get; set; } = [];
    public HashSet<string> LockedShapes { get; set; } = new();
    /// <summary>The tools besides Select; the owner turns on one at a time.</summary>
    public bool BoxSelect { get; set; }
    public bool Ruler { get; set; }
    public bool ImpedanceProbe { get; set; }
    public bool LengthTool { get; set; }
    public IReadOnlyList<ResizeHandle> Handles { get; set; } = [];
    /// <summary>The handle ids are polygon corner indices: double-clicks add and remove corners.</summary>
    public bool HandlesAreCorners { get; set; }
    /// <summary>Why the handles can't be dragged, or null.</summary>
    public string? HandlesBlocked { get; set; }
    /// <summary>The modifier keys of the current drag.</summary>
    public KeyModifiers DragModifiers { get; private set; }

    public (Point2 EdgeA, Point2 EdgeB, string Text)? ProbeMark
    {
        get => _probeMark;
        set { _probeMark = value; InvalidateVisual(); }
    }

    public (IReadOnlyList<IReadOnlyList<Point2>> Outline, string Text, Point2 At)? LengthMark
    {
        get => _lengthMark;
        set { _lengthMark = value; InvalidateVisual(); }
    }

    public event Action<string>? ShapeClicked;
    public event Action<string?>? VolumeClicked;
    public event Action<string>? FeedClicked;
    public event Action<string>? ViaClicked;
    public event Action<string>? HoleClicked;
    public event Action? EmptyClicked;
    public event Action<string>? ShapeRightClicked;
    public event Action? MoveStarted;
    /// <summary>The total world offset since the press.</summary>
    public event Action<Point2>? MoveDelta;
    public event Action? MoveEnded;
    public event Action<int>? ResizeStarted;
    public event Action<int, Point2>? ResizeTo;
    public event Action? ResizeEnded;
    /// <summary>A corner added after the corner index, at the point.</summary>
    public event Action<int, Point2>? CornerAdded;
    public event Action<int>? CornerRemoved;
    /// <summary>The box-select rectangle, min and max corner.</summary>
    public event Action<Point2, Point2>? BoxSelected;
    public event Action<Point2>? ProbeClicked;
    public event Action<Point2, Point2>? ProbeDragged;
    public event Action<Point2>? LengthClicked;
    public event Action<Point2>? CursorMoved;
    /// <summary>Arrow keys: direction x, y (up is +1) and Shift for a big step.</summary>
    public event Action<int, int, bool>? Nudge;
    /// <summary>Escape with no ruler or length mark to clear.</summary>
    public event Action? SelectToolRequested;
    /// <summary>Asked before a move starts: the reason it can't, or null.</summary>
    public Func<string?>? MoveBlocked { get; set; }
    /// <summary>Snaps the ruler's points (to the grid).</summary>
    public Func<Point2, Point2>? Snap { get; set; }

    private enum Gesture { None, Pan, Empty, Move, Resize, Ruler, Tool }

    private EvaluatedModel? _model;
    private Mesh? _mesh;
    private double _scale;              // pixels per millimetre; 0 until framed
    private Point2 _centre;             // the world point at the middle of the control
    private bool _fitPending = true;
    private (Point2, Point2, string)? _probeMark;
    private (IReadOnlyList<IReadOnlyList<Point2>>, string, Point2)? _lengthMark;
    private Gesture _gesture;
    private Point _down, _pointer;
    private Point2 _downWorld, _panCentre;
    private bool _dragged;
    private int _resizeId;
    private (char Kind, string Name)? _pick;    // a selected item pressed on: picked on release without a drag
    private Point2? _rulerA, _rulerB;
    private bool _rulerOpen;                    // the ruler waits for its second point
    private string? _lock;
    private Point _lockAt;

    public GeometryView()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    public void SetModel(EvaluatedModel? model, Mesh? mesh)
    {
        _model = model;
        _mesh = mesh;
        if (_scale <= 0) _fitPending = true;
        InvalidateVisual();
    }

    /// <summary>Frames the whole model; deferred until the control has a size.</summary>
    public void Fit()
    {
        _fitPending = true;
        if (Bounds.Width >= 1 && Bounds.Height >= 1) FitNow();
        InvalidateVisual();
    }

    private void FitNow()
    {
        if (_model?.AllBounds() is not { } b) return;
        _fitPending = false;
        _centre = new Point2((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2);
        // A tenth of margin; a model thinner than 1 mm is framed as 1 mm.
        _scale = Math.Min(Bounds.Width / Math.Max(b.Width, 1), Bounds.Height / Math.Max(b.Height, 1)) / 1.1;
    }

    /// <summary>Centres the view on (cx, cy) with spanMm across the smaller side.</summary>
    public void FocusOn(double cx, double cy, double spanMm)
    {
        _centre = new Point2(cx, cy);
        _scale = Math.Max(Math.Min(Bounds.Width, Bounds.Height), 1) / Math.Max(spanMm, 1e-6);
        _fitPending = false;
        InvalidateVisual();
    }

    public (double X, double Y)? ViewCenter() => _scale > 0 ? (_centre.X, _centre.Y) : null;

    /// <summary>The millimetres across the smaller side of the view.</summary>
    public double? VisibleSpanMm() =>
        _scale > 0 && Bounds.Width >= 1 && Bounds.Height >= 1 ? Math.Min(Bounds.Width, Bounds.Height) / _scale : null;

    /// <summary>A short "locked" note near the pointer for a few seconds.</summary>
    public void ShowLock(string message)
    {
        _lock = message;
        _lockAt = _pointer;
        InvalidateVisual();
        DispatcherTimer.RunOnce(() =>
        {
            if (_lock != message) return;
            _lock = null;
            InvalidateVisual();
        }, TimeSpan.FromSeconds(3));
    }

    /// <summary>The corner of another item (shape, feed end, volume box) within 8 pixels of a point, the nearest one.</summary>
    public Point2? CornerNear(Point2 at, string? excludeItem)
    {
        if (_model is not { } m || _scale <= 0) return null;
        var corners = Layered().Where(t => t.S.Name != excludeItem).SelectMany(t => t.S.Polygon)
            .Concat(m.Feeds.Where(f => f.Name != excludeItem).SelectMany(f => new[] { f.Start, f.Stop }))
            .Concat(VisibleVolumes().Where(v => v.Name != excludeItem).SelectMany(v => v.OutlineBoxes)
                .SelectMany(o => new Point2[] { new(o.MinX, o.MinY), new(o.MaxX, o.MinY), new(o.MaxX, o.MaxY), new(o.MinX, o.MaxY) }));
        Point2? best = null;
        double nearest = 8 / _scale;
        foreach (var p in corners)
        {
            double d = Math.Sqrt((p.X - at.X) * (p.X - at.X) + (p.Y - at.Y) * (p.Y - at.Y));
            if (d > nearest) continue;
            nearest = d;
            best = p;
        }
        return best;
    }

    /// <summary>The names of the shown items wholly inside the rectangle of two opposite corners.</summary>
    public (List<string> shapes, List<string> volumes, List<string> feeds, List<string> vias, List<string> holes) Inside(Point2 a, Point2 b)
    {
        if (_model is not { } m) return ([], [], [], [], []);
        double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
        bool In(double x, double y) => x >= x0 && x <= x1 && y >= y0 && y <= y1;
        bool Round(Point2 c, double r) => In(c.X - r, c.Y - r) && In(c.X + r, c.Y + r);
        return (Layered().Where(t => t.S.Polygon.Count > 0 && t.S.Polygon.All(p => In(p.X, p.Y))).Select(t => t.S.Name).Distinct().ToList(),
                VisibleVolumes().Where(v => v.OutlineBoxes.All(o => In(o.MinX, o.MinY) && In(o.MaxX, o.MaxY))).Select(v => v.Name).ToList(),
                m.Feeds.Where(f => In(f.Start.X, f.Start.Y) && In(f.Stop.X, f.Stop.Y)).Select(f => f.Name).ToList(),
                ShowVias ? m.Vias.Where(v => Round(v.Position, v.Diameter / 2)).Select(v => v.Name).ToList() : [],
                ShowHoles ? m.Holes.Where(h => Round(h.Position, h.Diameter / 2)).Select(h => h.Name).ToList() : []);
    }

    // ------------------------------------------------------------------ frame

    private Point Screen(Point2 p) => new(Bounds.Width / 2 + (p.X - _centre.X) * _scale, Bounds.Height / 2 - (p.Y - _centre.Y) * _scale);

    private Point2 World(Point q) => new(_centre.X + (q.X - Bounds.Width / 2) / _scale, _centre.Y - (q.Y - Bounds.Height / 2) / _scale);

    private StreamGeometry Poly(IReadOnlyList<Point2> pts)
    {
        var g = new StreamGeometry();
        using var c = g.Open();
        c.SetFillRule(FillRule.EvenOdd);
        c.BeginFigure(Screen(pts[0]), true);
        foreach (var p in pts.Skip(1)) c.LineTo(Screen(p));
        c.EndFigure(true);
        return g;
    }

    private Rect Box(Box3 o) => new(Screen(new Point2(o.MinX, o.MaxY)), Screen(new Point2(o.MaxX, o.MinY)));

    /// <summary>The shown shapes, bottom first, each with its fill and pen: the host board and its
    /// copper, the board, the copper layers from the bottom up, the milling.</summary>
    private IEnumerable<(EvaluatedShape S, IBrush? Fill, IPen? Pen)> Layered()
    {
        var m = _model!;
        bool Shown(string layer) => !HiddenLayers.Contains(layer);
        var metal = m.MetalLayers.Where(l => Shown(l.Name)).OrderByDescending(l => l.MetalIndex).ToList();
        var order = new List<(string Layer, IBrush? Fill, IPen? Pen)> { ("Host board", HostBoardBrush, HostBoardPen) };
        order.AddRange(metal.Where(l => l.Host).Select(l => (l.Name, (IBrush?)HostCopperBrush, (IPen?)null)));
        if (ShowBoard) order.Add(("Board", BoardBrush, BoardPen));
        foreach (var l in metal.Where(l => !l.Host))
        {
            var (fill, pen) = LayerStyle(l.MetalIndex, m.BoardMetalCount);
            order.Add((l.Name, fill, pen));
        }
        if (ShowBoard) order.Add(("Milling", MillingBrush, MillingPen));
        foreach (var (layer, fill, pen) in order.Where(o => Shown(o.Layer)))
            foreach (var s in m.On(layer).Where(s => s.Polygon.Count > 1))
                yield return (s, fill, pen);
    }

    private IEnumerable<EvaluatedVolume> VisibleVolumes() =>
        ShowVolumes && _model is { } m ? m.Volumes.Where(v => !v.Host) : [];

    // ------------------------------------------------------------------ drawing

    public override void Render(DrawingContext dc)
    {
        var all = new Rect(Bounds.Size);
        dc.FillRectangle(Brushes.White, all);   // also the hit area
        if (_fitPending && all.Width >= 1 && all.Height >= 1) FitNow();
        if (_model is not { } m || _scale <= 0) return;
        using var clip = dc.PushClip(all);
        foreach (var (s, fill, pen) in Layered()) dc.DrawGeometry(fill, pen, Poly(s.Polygon));
        if (ShowHoles)
            foreach (var h in m.Holes) dc.DrawEllipse(MillingBrush, MillingPen, Screen(h.Position), h.Diameter / 2 * _scale, h.Diameter / 2 * _scale);
        if (ShowVias)
            foreach (var v in m.Vias) dc.DrawEllipse(ViaBrush, null, Screen(v.Position), Math.Max(v.Diameter / 2 * _scale, 2), Math.Max(v.Diameter / 2 * _scale, 2));
        foreach (var v in VisibleVolumes())
            foreach (var o in v.OutlineBoxes)
                dc.DrawRectangle(v.Material == VolumeMaterial.Metal ? MetalVolumeBrush : v.Material == VolumeMaterial.Dielectric ? DielectricBrush : null,
                                 v.Material == VolumeMaterial.Metal ? MetalVolumePen : v.Material == VolumeMaterial.Dielectric ? DielectricPen : MillingPen, Box(o));
        foreach (var f in m.Feeds) DrawFeed(dc, f, FeedPen);
        if (ShowGrid && GridMm > 0) DrawGrid(dc);
        if (ShowMesh && _mesh is { } mesh && mesh.X.Length > 0 && mesh.Y.Length > 0)
        {
            foreach (var x in mesh.X) dc.DrawLine(MeshPen, Screen(new Point2(x, mesh.Y[0])), Screen(new Point2(x, mesh.Y[^1])));
            foreach (var y in mesh.Y) dc.DrawLine(MeshPen, Screen(new Point2(mesh.X[0], y)), Screen(new Point2(mesh.X[^1], y)));
        }

        // The rings of the selected and the locked items.
        foreach (var (s, _, _) in Layered())
        {
            if (HighlightShapes.Contains(s.Name)) dc.DrawGeometry(null, HighlightPen, Poly(s.Polygon));
            else if (LockedShapes.Contains(s.Name)) dc.DrawGeometry(null, LockPen, Poly(s.Polygon));
        }
        foreach (var v in VisibleVolumes().Where(v => HighlightVolumes.Contains(v.Name)))
            foreach (var o in v.OutlineBoxes) dc.DrawRectangle(null, HighlightPen, Box(o).Inflate(2));
        foreach (var f in m.Feeds.Where(f => HighlightFeeds.Contains(f.Name))) DrawFeed(dc, f, HighlightPen);
        if (ShowVias)
            foreach (var v in m.Vias.Where(v => HighlightVias.Contains(v.Name))) Ring(dc, v.Position, v.Diameter);
        if (ShowHoles)
            foreach (var h in m.Holes.Where(h => HighlightHoles.Contains(h.Name))) Ring(dc, h.Position, h.Diameter);

        var blocked = HandlesBlocked != null;
        foreach (var h in Handles)
        {
            var c = Screen(h.At);
            dc.DrawRectangle(blocked ? Brushes.LightGray : Brushes.White, new ImmutablePen((blocked ? Colors.Gray : Colors.DodgerBlue).ToUInt32(), 1.5),
                             new Rect(c.X - 4, c.Y - 4, 8, 8));
        }

        if (Ruler && _rulerA is { } a && _rulerB is { } b)
        {
            dc.DrawLine(ToolPen, Screen(a), Screen(b));
            double dx = b.X - a.X, dy = b.Y - a.Y;
            Label(dc, $"{Unit.Format(Math.Sqrt(dx * dx + dy * dy))}  (Δx {Unit.Format(dx, false)}, Δy {Unit.Format(dy, false)})",
                  Screen(new Point2((a.X + b.X) / 2, (a.Y + b.Y) / 2)) + new Point(8, 4));
        }
        if (_gesture == Gesture.Tool && _dragged)
        {
            if (BoxSelect) dc.DrawRectangle(BoxBrush, ToolPen, new Rect(_down, _pointer));
            else if (ImpedanceProbe) dc.DrawLine(ToolPen, _down, _pointer);
        }
        if (_probeMark is var (ea, eb, probeText))
        {
            dc.DrawLine(MarkPen, Screen(ea), Screen(eb));
            Label(dc, probeText, Screen(new Point2((ea.X + eb.X) / 2, (ea.Y + eb.Y) / 2)) + new Point(8, 4));
        }
        if (_lengthMark is var (outline, lengthText, at))
        {
            foreach (var poly in outline.Where(p => p.Count > 1)) dc.DrawGeometry(null, MarkPen, Poly(poly));
            Label(dc, lengthText, Screen(at) + new Point(8, 4));
        }
        if (_lock != null) Label(dc, _lock, _lockAt + new Point(12, 12));
    }

    private void DrawFeed(DrawingContext dc, EvaluatedFeed f, IPen pen)
    {
        Point p = Screen(f.Start), q = Screen(f.Stop);
        var d = q - p;
        double len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        if (len < 3)
        {
            // A vertical feed: a circled cross where it stands.
            dc.DrawEllipse(null, pen, p, 5, 5);
            dc.DrawLine(pen, p + new Point(-3, -3), p + new Point(3, 3));
            dc.DrawLine(pen, p + new Point(-3, 3), p + new Point(3, -3));
            return;
        }
        dc.DrawLine(pen, p, q);
        var u = new Point(d.X / len * 8, d.Y / len * 8);
        dc.DrawLine(pen, q, q - u + new Point(-u.Y / 2, u.X / 2));
        dc.DrawLine(pen, q, q - u + new Point(u.Y / 2, -u.X / 2));
    }

    private void Ring(DrawingContext dc, Point2 at, double diameter)
    {
        double r = Math.Max(diameter / 2 * _scale, 2) + 3;
        dc.DrawEllipse(null, HighlightPen, Screen(at), r, r);
    }

    private static void Label(DrawingContext dc, string text, Point at)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.Black);
        dc.DrawRectangle(LabelBack, null, new Rect(at.X - 3, at.Y - 1, ft.Width + 6, ft.Height + 2));
        dc.DrawText(ft, at);
    }

    /// <summary>The grid lines at GridMm (coarser by tens while closer than 8 pixels), labelled in Unit.</summary>
    private void DrawGrid(DrawingContext dc)
    {
        double step = GridMm;
        while (step * _scale < 8) step *= 10;
        int every = (int)Math.Ceiling(60 / (step * _scale));
        Point2 lo = World(new Point(0, Bounds.Height)), hi = World(new Point(Bounds.Width, 0));
        for (long i = (long)Math.Ceiling(lo.X / step); i * step <= hi.X; i++)
        {
            double x = Screen(new Point2(i * step, 0)).X;
            dc.DrawLine(GridPen, new Point(x, 0), new Point(x, Bounds.Height));
            if (i % every == 0) Label(dc, Unit.Format(i * step, false), new Point(x + 2, Bounds.Height - 16));
        }
        for (long j = (long)Math.Ceiling(lo.Y / step); j * step <= hi.Y; j++)
        {
            double y = Screen(new Point2(0, j * step)).Y;
            dc.DrawLine(GridPen, new Point(0, y), new Point(Bounds.Width, y));
            if (j % every == 0) Label(dc, Unit.Format(j * step, false), new Point(2, y - 16));
        }
    }

    // ------------------------------------------------------------------ input

    /// <summary>The topmost shown item under a screen point: feed, via, hole, shape (not the board outlines) or volume.</summary>
    private (char Kind, string Name)? HitAt(Point q)
    {
        var m = _model!;
        var w = World(q);
        double tol = 6 / _scale;
        double Dist(Point2 p) => Math.Sqrt((p.X - w.X) * (p.X - w.X) + (p.Y - w.Y) * (p.Y - w.Y));
        foreach (var f in m.Feeds.AsEnumerable().Reverse())
            if (SegmentDistance(q, Screen(f.Start), Screen(f.Stop)) <= 6) return ('f', f.Name);
        if (ShowVias)
            foreach (var v in m.Vias.AsEnumerable().Reverse())
                if (Dist(v.Position) <= Math.Max(v.Diameter / 2, tol)) return ('v', v.Name);
        if (ShowHoles)
            foreach (var h in m.Holes.AsEnumerable().Reverse())
                if (Dist(h.Position) <= Math.Max(h.Diameter / 2, tol)) return ('h', h.Name);
        foreach (var (s, _, _) in Layered().Reverse())
            if (s.Layer is not ("Board" or "Host board") && Contains(s.Polygon, w)) return ('s', s.Name);
        foreach (var v in VisibleVolumes().Reverse())
            if (v.OutlineBoxes.Any(o => w.X >= o.MinX && w.X <= o.MaxX && w.Y >= o.MinY && w.Y <= o.MaxY)) return ('o', v.Name);
        return null;
    }

    private static bool Contains(IReadOnlyList<Point2> poly, Point2 p) => TraceImpedance.Contains(poly, p);

    private static double SegmentDistance(Point p, Point a, Point b)
    {
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        double t = len2 > 0 ? Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2, 0, 1) : 0;
        var d = p - (a + ab * t);
        return Math.Sqrt(d.X * d.X + d.Y * d.Y);
    }

    private ResizeHandle? HandleAt(Point q) =>
        Handles.LastOrDefault(h => Math.Abs(Screen(h.At).X - q.X) <= 6 && Math.Abs(Screen(h.At).Y - q.Y) <= 6);

    private bool Selected((char Kind, string Name) hit) => (hit.Kind switch
    {
        's' => HighlightShapes,
        'o' => HighlightVolumes,
        'f' => HighlightFeeds,
        'v' => HighlightVias,
        _ => HighlightHoles,
    }).Contains(hit.Name);

    private void Raise((char Kind, string Name) hit)
    {
        switch (hit.Kind)
        {
            case 's': ShapeClicked?.Invoke(hit.Name); break;
            case 'o': VolumeClicked?.Invoke(hit.Name); break;
            case 'f': FeedClicked?.Invoke(hit.Name); break;
            case 'v': ViaClicked?.Invoke(hit.Name); break;
            default: HoleClicked?.Invoke(hit.Name); break;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        if (_model is null || _scale <= 0) return;
        var q = e.GetPosition(this);
        var props = e.GetCurrentPoint(this).Properties;
        DragModifiers = e.KeyModifiers;
        _down = _pointer = q;
        _downWorld = World(q);
        _dragged = false;
        _pick = null;
        if (props.IsMiddleButtonPressed)
        {
            _gesture = Gesture.Pan;
            _panCentre = _centre;
        }
        else if (props.IsRightButtonPressed)
        {
            if (HitAt(q) is ('s', var name)) ShapeRightClicked?.Invoke(name);
            return;
        }
        else if (!props.IsLeftButtonPressed) return;
        else if (e.ClickCount == 2)
        {
            DoubleClick(q);
            return;
        }
        else if (Ruler)
        {
            var at = Snap?.Invoke(_downWorld) ?? _downWorld;
            if (_rulerOpen) _rulerOpen = false;
            else (_rulerA, _rulerOpen) = (at, true);
            _rulerB = at;
            _gesture = Gesture.Ruler;
        }
        else if (BoxSelect || ImpedanceProbe || LengthTool) _gesture = Gesture.Tool;
        else if (HandleAt(q) is { } handle)
        {
            if (HandlesBlocked is { } why)
            {
                ShowLock(why);
                return;
            }
            _gesture = Gesture.Resize;
            _resizeId = handle.Id;
        }
        else if (HitAt(q) is { } hit)
        {
            // A selected item is picked on release, so a drag moves the whole selection.
            if (Selected(hit)) _pick = hit;
            else Raise(hit);
            _gesture = Gesture.Move;
        }
        else _gesture = Gesture.Empty;
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    private void DoubleClick(Point q)
    {
        if (HandlesAreCorners && HandleAt(q) is { } corner)
        {
            CornerRemoved?.Invoke(corner.Id);
            return;
        }
        if (HandlesAreCorners)
            for (int k = 0; k < Handles.Count; k++)
                if (SegmentDistance(q, Screen(Handles[k].At), Screen(Handles[(k + 1) % Handles.Count].At)) <= 6)
                {
                    CornerAdded?.Invoke(Handles[k].Id, World(q));
                    return;
                }
        Fit();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_model is null || _scale <= 0) return;
        var q = e.GetPosition(this);
        var w = World(q);
        _pointer = q;
        DragModifiers = e.KeyModifiers;
        CursorMoved?.Invoke(w);
        if (_gesture == Gesture.Pan)
        {
            _centre = new Point2(_panCentre.X - (q.X - _down.X) / _scale, _panCentre.Y + (q.Y - _down.Y) / _scale);
            InvalidateVisual();
            return;
        }
        if (_gesture == Gesture.None)
        {
            Cursor = HandleAt(q)?.Cursor;
            if (Ruler && _rulerOpen)
            {
                _rulerB = Snap?.Invoke(w) ?? w;
                InvalidateVisual();
            }
            return;
        }
        // Under 4 pixels from the press it is still a click.
        if (!_dragged && Math.Abs(q.X - _down.X) + Math.Abs(q.Y - _down.Y) < 4) return;
        if (!_dragged)
        {
            _dragged = true;
            if (_gesture == Gesture.Move && MoveBlocked?.Invoke() is { } why)
            {
                ShowLock(why);
                _gesture = Gesture.None;
                return;
            }
            if (_gesture == Gesture.Move) MoveStarted?.Invoke();
            if (_gesture == Gesture.Resize) ResizeStarted?.Invoke(_resizeId);
        }
        switch (_gesture)
        {
            case Gesture.Move: MoveDelta?.Invoke(new Point2(w.X - _downWorld.X, w.Y - _downWorld.Y)); break;
            case Gesture.Resize: ResizeTo?.Invoke(_resizeId, w); break;
            case Gesture.Ruler: _rulerB = Snap?.Invoke(w) ?? w; break;
        }
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
        if (_gesture == Gesture.None) return;
        var up = World(e.GetPosition(this));
        var gesture = _gesture;
        _gesture = Gesture.None;
        switch (gesture)
        {
            case Gesture.Empty when !_dragged: EmptyClicked?.Invoke(); break;
            case Gesture.Move when _dragged: MoveEnded?.Invoke(); break;
            case Gesture.Move when _pick is { } pick: Raise(pick); break;
            case Gesture.Resize when _dragged: ResizeEnded?.Invoke(); break;
            case Gesture.Ruler when _dragged: _rulerOpen = false; break;
            case Gesture.Tool when BoxSelect && _dragged:
                BoxSelected?.Invoke(new Point2(Math.Min(_downWorld.X, up.X), Math.Min(_downWorld.Y, up.Y)),
                                    new Point2(Math.Max(_downWorld.X, up.X), Math.Max(_downWorld.Y, up.Y)));
                break;
            case Gesture.Tool when ImpedanceProbe:
                if (_dragged) ProbeDragged?.Invoke(_downWorld, up);
                else ProbeClicked?.Invoke(_downWorld);
                break;
            case Gesture.Tool when LengthTool && !_dragged: LengthClicked?.Invoke(_downWorld); break;
        }
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_scale <= 0) return;
        // The world point under the pointer stays put.
        var q = e.GetPosition(this);
        var before = World(q);
        _scale = Math.Clamp(_scale * (e.Delta.Y > 0 ? 1.2 : 1 / 1.2), 1e-3, 1e6);
        var after = World(q);
        _centre = new Point2(_centre.X + before.X - after.X, _centre.Y + before.Y - after.Y);
        _fitPending = false;
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        bool big = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (e.Key)
        {
            case Key.Escape when _rulerA != null || _lengthMark != null:
                _rulerA = _rulerB = null;
                _rulerOpen = false;
                LengthMark = null;
                break;
            case Key.Escape: SelectToolRequested?.Invoke(); break;
            case Key.Left: Nudge?.Invoke(-1, 0, big); break;
            case Key.Right: Nudge?.Invoke(1, 0, big); break;
            case Key.Up: Nudge?.Invoke(0, 1, big); break;
            case Key.Down: Nudge?.Invoke(0, -1, big); break;
            default: return;
        }
        e.Handled = true;
    }
}
