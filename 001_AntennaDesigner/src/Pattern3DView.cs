using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AntennaCore.Geometry;
using AntennaCore.OpenEms;
using AntennaDesigner.Render3D;
using Point = Avalonia.Point;

namespace AntennaDesigner;

/// <summary>The radiation pattern in 3D: a gain surface over the sphere coloured by level, drawn with the
/// board and the axes.</summary>
public class Pattern3DView : Orbit3DView
{
    private readonly ComboBox _component;
    private readonly CheckBox _showBoard;
    private readonly CheckBox _atFeed;
    private readonly CheckBox _seeThrough;

    private FarFieldResult? _ff;
    private EvaluatedModel? _model;
    private MeshGeometry3D? _patternMesh;

    /// <summary>The surface reaches out to radius 1; the reference circles, the axes and the board are sized
    /// around that.</summary>
    private const double CircleRadius = 1.15;
    private const double AxisLength = 1.35;
    private const double BoardSize = 2.0;

    /// <summary>How far below the peak the colour scale reaches.</summary>
    public const double DynamicRangeDb = 40.0;
    /// <summary>The top and bottom of the colour scale in dBi, set by the build and used for the radius and
    /// the colour of the surface.</summary>
    private double _top, _floor;

    /// <summary>Makes the surface translucent so the antenna inside it shows; the scene is rebuilt on a
    /// change.</summary>
    public bool SeeThrough
    {
        // IsChecked is a nullable bool, and null counts as off.
        get => _seeThrough.IsChecked == true;
        set
        {
            // An unchanged value does not rebuild.
            if (SeeThrough == value) return;
            _seeThrough.IsChecked = value;
            Rebuild();
        }
    }

    protected override string ImageSuffix => "_pattern3d";

    public Pattern3DView()
        : base("Drag to rotate, wheel to zoom, double-click to reset, click for the gain")
    {
        _component = new ComboBox { Width = 130, Margin = new Thickness(4, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        _showBoard = new CheckBox { Content = "Antenna", IsChecked = true, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        _atFeed = new CheckBox { Content = "Centred on the feed", IsChecked = true, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        _seeThrough = new CheckBox { Name = "SeeThroughBox", Content = "See-through", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_atFeed, "The pattern is a gain per direction, with no position of its own: it is drawn at the feed of the antenna, else at the middle of the board");

        SceneRadius = AxisLength;
        ShowViewCube = true;
        ViewCubeMargin = new Thickness(4, 4, 8, 4);

        AddToolbar(new TextBlock { Text = "Gain:", VerticalAlignment = VerticalAlignment.Center });
        _component.ItemsSource = new[] { "Total", "Vertical (Eθ)", "Horizontal (Eφ)", "Realized (total, with mismatch)" };
        _component.SelectedIndex = 0;
        _component.SelectionChanged += (_, _) => Rebuild();
        _showBoard.Click += (_, _) => Rebuild();
        _seeThrough.Click += (_, _) => Rebuild();
        _atFeed.Click += (_, _) => Rebuild();
        AddToolbar(_component);
        AddToolbar(_showBoard);
        AddToolbar(_atFeed);
        AddToolbar(_seeThrough);
        // The first build shows the message for having no pattern yet.
        Rebuild();
    }

    public void SetPattern(FarFieldResult? farField, EvaluatedModel? model)
    {
        // A new pattern resets the centring: off for an end-fire beam, on otherwise.
        if (farField is not null && !ReferenceEquals(farField, _ff))
            _atFeed.IsChecked = !IsEndFire(farField);
        _ff = farField;
        _model = model;
        // An old reading would belong to the previous pattern.
        Readout.Text = "";
        Rebuild();
    }

    /// <summary>True for a directive pattern (at least 6 dBi) whose total gain peaks within 30° of the
    /// horizontal plane.</summary>
    internal static bool IsEndFire(FarFieldResult ff)
    {
        // Below 6 dBi the pattern is not end-fire, and the grid is not scanned.
        if (ff.DirectivityDbi < 6) return false;
        var bestDb = double.NegativeInfinity;
        double bestTheta = 0;
        for (var ti = 0; ti < ff.ThetaDeg.Length; ti++)
            for (var pi = 0; pi < ff.PhiDeg.Length; pi++)
            {
                var g = ff.GainTotalDbi(ti, pi);
                // Using <= keeps the first sample of a tied peak.
                if (g <= bestDb) continue;
                bestDb = g;
                bestTheta = ff.ThetaDeg[ti];
            }
        return bestTheta is >= 60 and <= 120;
    }

    /// <summary>The mismatch efficiency of the feed, when it is known; used for the realized gain and the
    /// total efficiency.</summary>
    public double? MismatchEfficiency { get; set; }

    /// <summary>The mismatch efficiency in dB, zero when it is unknown.</summary>
    private double RealizedOffsetDb =>
        MismatchEfficiency is { } eta ? 10 * Math.Log10(Math.Max(eta, 1e-6)) : 0;

    /// <summary>The selected gain component over the angle grid, in dBi.</summary>
    private Func<int, int, double> Gain(FarFieldResult ff)
    {
        return _component.SelectedIndex switch
        {
            1 => ff.GainThetaDbi,
            2 => ff.GainPhiDbi,
            3 => (t, p) => ff.GainTotalDbi(t, p) + RealizedOffsetDb,
            _ => ff.GainTotalDbi,
        };
    }

    private void Rebuild()
    {
        // The mesh is replaced on every build, so a click never picks a surface that is no longer on
        // screen. No pattern, no surface at all.
        _patternMesh = null;

        if (_ff is null)
        {
            Scene.Content = null;
            Info.Text = "Run a simulation with 'Radiation pattern' enabled (Board & simulation tab) to see the 3D pattern.";
            ClearColorBar();
            SetLabels();
            return;
        }

        var ff = _ff;
        var gain = Gain(ff);

        // The scale runs from the peak of the total gain down by DynamicRangeDb, or only down to the lowest
        // value of the shown component if that is higher.
        var peak = double.MinValue;
        var floor = double.MaxValue;
        var peakDb = double.MinValue;
        var pt = 0;
        var pp = 0;
        for (var ti = 0; ti < ff.ThetaDeg.Length; ti++)
            for (var pi = 0; pi < ff.PhiDeg.Length; pi++)
            {
                // The top always comes from the total gain, whatever the component. The vertical
                // and horizontal surfaces are therefore drawn relative to the total peak.
                peak = Math.Max(peak, ff.GainTotalDbi(ti, pi));
                var g = gain(ti, pi);
                floor = Math.Min(floor, g);
                // peakDb and its angles follow the shown component, for the info line. The strict
                // comparison keeps the first maximum.
                if (g > peakDb)
                {
                    peakDb = g;
                    pt = ti;
                    pp = pi;
                }
            }
        _top = peak;
        // With a peak of 8 dBi and a component minimum of -50 dBi, the floor is -32. With a
        // minimum of -20 dBi, it is -20.
        _floor = Math.Max(floor, peak - DynamicRangeDb);
        if (_top - _floor < 3) _floor = _top - 3; // a flat pattern still gets a surface, not a single point

        // With see-through on, the board goes in first and the translucent surface last.
        var seeThrough = _seeThrough.IsChecked == true;
        var slice = PatternModel(ff, gain, seeThrough);
        var axes = new Model3DGroup();
        axes.Children.Add(Tube(new[] { new Point3D(0, 0, 0), new Point3D(AxisLength, 0, 0) }, 0.007, Colors.Red));
        axes.Children.Add(Tube(new[] { new Point3D(0, 0, 0), new Point3D(0, AxisLength, 0) }, 0.007, Color.FromRgb(32, 160, 32)));
        axes.Children.Add(Tube(new[] { new Point3D(0, 0, 0), new Point3D(0, 0, AxisLength) }, 0.007, Colors.Blue));
        // Great circles in the three principal planes: XY, XZ and YZ.
        axes.Children.Add(Tube(Circle(i => new Point3D(Math.Cos(i), Math.Sin(i), 0)), 0.009, Colors.Blue));
        axes.Children.Add(Tube(Circle(i => new Point3D(Math.Cos(i), 0, Math.Sin(i))), 0.009, Color.FromRgb(224, 32, 32)));
        axes.Children.Add(Tube(Circle(i => new Point3D(0, Math.Cos(i), Math.Sin(i))), 0.009, Color.FromRgb(16, 128, 16)));

        // The board and any volumes, centred on the feed or on the middle of the board.
        var antennaCentred = _atFeed.IsChecked == true;
        // The board and the volumes both need the Antenna box ticked and a model.
        var board = _showBoard.IsChecked == true && _model is not null ? BoardModel(_model, antennaCentred) : null;
        var scene = _showBoard.IsChecked == true && _model is not null ? VolumeScene(_model, antennaCentred) : null;
        (Model3DGroup? ground, Model3DGroup? wires) groups = scene is not null
            ? VolumeModels.Create(_model!, scene)
            : (null, null);

        var root = new Model3DGroup();
        if (seeThrough)
        {
            if (board is not null) root.Children.Add(board);
            if (groups.ground is not null) root.Children.Add(groups.ground);
            root.Children.Add(axes);
            root.Children.Add(slice);
        }
        else
        {
            root.Children.Add(slice);
            root.Children.Add(axes);
            if (board is not null) root.Children.Add(board);
            if (groups.ground is not null) root.Children.Add(groups.ground);
        }
        // The wires go in last in both orders.
        if (groups.wires is not null) root.Children.Add(groups.wires);
        Scene.Content = root;

        // These labels must follow the order of ItemsSource in the constructor.
        var component = _component.SelectedIndex switch { 1 => "Vertical (Eθ)", 2 => "Horizontal (Eφ)", 3 => "Realized", _ => "Total" };
        Info.Text = $"{ff.FrequencyHz / 1e9:F4} GHz   {component} gain   peak {peakDb:F2} dBi at θ {ff.ThetaDeg[pt]:F0}°, φ {ff.PhiDeg[pp]:F0}°   " +
                    $"directivity {ff.DirectivityDbi:F2} dBi, radiation efficiency {ff.Efficiency:P1}" +
                    (MismatchEfficiency is { } eta ? $", total efficiency {ff.Efficiency * eta:P1}" : "");
        SetColorBar(_floor, _top, "dBi");
        // 2.0 × 0.725 = 1.45 puts each label just past the end of its 1.35-long axis.
        SetLabels(("x", new Point3D(BoardSize * 0.725, 0, 0)),
                  ("y", new Point3D(0, BoardSize * 0.725, 0)),
                  ("z", new Point3D(0, 0, BoardSize * 0.725)));
    }

    /// <summary>The gain surface: one vertex per angle sample plus a repeated phi column that closes the
    /// seam. The radius is the gain mapped to the visible range, the texture coordinate the same value on
    /// the jet colour scale.</summary>
    private GeometryModel3D PatternModel(FarFieldResult ff, Func<int, int, double> gain, bool seeThrough)
    {
        var nt = ff.ThetaDeg.Length;
        var np = ff.PhiDeg.Length;
        // With nt = 37 and np = 72 this gives 37 × 73 = 2701 vertices and 6 × 36 × 72 = 15552
        // indices.
        var points = new List<Point3D>(nt * (np + 1));
        var colours = new List<Point>(nt * (np + 1));
        var indices = new List<int>(6 * (nt - 1) * np);

        // The build keeps the range at least 3 dB, so this division never divides by zero.
        var range = _top - _floor;
        for (var ti = 0; ti < nt; ti++)
        {
            var theta = ff.ThetaDeg[ti] * Math.PI / 180;
            for (var p = 0; p <= np; p++)
            {
                // The extra column p == np reads the gain of column 0 but gets its own vertices at
                // phi + 360. The last row of quads can then close the seam.
                var pi = p % np;
                var phi = (p == np ? ff.PhiDeg[0] + 360 : ff.PhiDeg[pi]) * Math.PI / 180;
                // Values below the floor sit at 0 and values above the top sit at 1.
                var relative = Math.Clamp((gain(ti, pi) - _floor) / range, 0, 1);
                // Kept just above zero so no vertex collapses onto the origin.
                var radius = Math.Max(relative, 0.001);
                points.Add(new Point3D(radius * Math.Sin(theta) * Math.Cos(phi), radius * Math.Sin(theta) * Math.Sin(phi), radius * Math.Cos(theta)));
                // Maps 0..1 onto 0.002..0.998, so the texture coordinate stays just inside the
                // colour scale's edges.
                colours.Add(new Point(0.002 + 0.996 * relative, 0.5));
            }
        }
        for (var ti = 0; ti + 1 < nt; ti++)
            for (var p = 0; p < np; p++)
            {
                // Rows are np + 1 vertices long. a is the current vertex, b is the next phi, c is
                // the next theta and d is the diagonal. Each quad becomes two triangles.
                var a = ti * (np + 1) + p;
                var b = a + 1;
                var c = a + np + 1;
                var d = c + 1;
                indices.Add(a); indices.Add(c); indices.Add(b);
                indices.Add(b); indices.Add(c); indices.Add(d);
            }

        var mesh = new MeshGeometry3D { Positions = points, TextureCoordinates = colours, TriangleIndices = indices };
        _patternMesh = mesh;
        // Both faces are drawn; see-through makes the surface translucent.
        var material = new DiffuseMaterial(JetTexture) { Opacity = seeThrough ? 0.45 : 1.0 };
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    /// <summary>
    /// 181 samples step 2° from 0 to 360, so the last point repeats the first and the tube closes.
    /// </summary>
    private static List<Point3D> Circle(Func<double, Point3D> unit)
        => Enumerable.Range(0, 181)
            .Select(deg => unit(2 * Math.PI * deg / 180))
            .Select(p => new Point3D(p.X * CircleRadius, p.Y * CircleRadius, p.Z * CircleRadius))
            .ToList();

    /// <summary>The XY the scene is centred on: the middle of the first feed, or the middle of the board's
    /// bounds when there is no feed or centring on it is off.</summary>
    private static (double x, double y) Centre(EvaluatedModel model, Bounds b, bool atFeed)
    {
        // The middle of the bounds is used when centring is off or there is no feed. Only the
        // first feed counts.
        if (!atFeed || model.Feeds.Count <= 0) return ((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2);
        var f = model.Feeds[0];
        return ((f.Start.X + f.Stop.X) / 2, (f.Start.Y + f.Stop.Y) / 2);
    }

    /// <summary>Maps model coordinates into the scene, scaled so the larger side of the board spans
    /// BoardSize. Null when there are no volumes or no usable bounds.</summary>
    private static Func<double, double, double, Point3D>? VolumeScene(EvaluatedModel model, bool atFeed)
    {
        if (model.Volumes.Count == 0) return null;
        var b = model.AllBounds();
        if (b is null || Math.Max(b.Width, b.Height) <= 0) return null;

        // For a 40 × 20 board, s = 0.05, so the long side spans 2 scene units, the diameter of the
        // unit surface.
        var s = BoardSize / Math.Max(b.Width, b.Height);
        // Subtracting half the total thickness centres the layer stack vertically on the origin.
        var mid = model.TotalThickness / 2;
        var (cx, cy) = Centre(model, b, atFeed);
        return (x, y, z) => new Point3D((x - cx) * s, (y - cy) * s, (z - mid) * s);
    }

    /// <summary>The board and any host board as slabs, each with a picture of its layers on top.</summary>
    private static Model3DGroup? BoardModel(EvaluatedModel model, bool atFeed)
    {
        var b = model.AllBounds();
        if (b is null || Math.Max(b.Width, b.Height) <= 0) return null;
        var s = BoardSize / Math.Max(b.Width, b.Height);
        var thickness = model.TotalThickness;
        var mid = thickness / 2;
        var (cx, cy) = Centre(model, b, atFeed);

        var group = new Model3DGroup();
        // Z scales its argument, but P leaves z as given, so callers pass values already run
        // through Z.
        double Z(double z) => (z - mid) * s;
        Point3D P(double x, double y, double z) => new((x - cx) * s, (y - cy) * s, z);

        void Slab(List<IReadOnlyList<Point2>> outline, double z0, double z1, bool host)
        {
            if (outline.Count == 0) return;
            var mesh = new MeshGeometry3D();
            // Rings with fewer than three points are skipped.
            foreach (var ring in outline.Where(r => r.Count >= 3))
            {
                // Side walls use four unshared vertices per edge. The modulo joins the last point
                // back to the first.
                for (var i = 0; i < ring.Count; i++)
                {
                    var p0 = ring[i];
                    var p1 = ring[(i + 1) % ring.Count];
                    var q = mesh.Positions.Count;
                    mesh.Positions.Add(P(p0.X, p0.Y, z0));
                    mesh.Positions.Add(P(p1.X, p1.Y, z0));
                    mesh.Positions.Add(P(p1.X, p1.Y, z1));
                    mesh.Positions.Add(P(p0.X, p0.Y, z1));
                    mesh.TriangleIndices.AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
                }

                // The bottom cap at z0 is triangulated without holes. Earcut's indices are into
                // the ring, so they are offset by first.
                var first = mesh.Positions.Count;
                foreach (var p in ring) mesh.Positions.Add(P(p.X, p.Y, z0));
                foreach (var t in Earcut.Triangulate(ring.SelectMany(p => new[] { p.X, p.Y }).ToArray(), Array.Empty<int>()))
                    mesh.TriangleIndices.Add(first + t);
            }
            var material = new DiffuseMaterial(host ? Color.FromRgb(36, 110, 75) : Color.FromRgb(46, 134, 92));
            group.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });

            // The top is a textured quad over the whole bounds, not the outline, matching the
            // picture's proportions.
            group.Children.Add(TexturedQuad((b.MinX - cx) * s, (b.MinY - cy) * s, (b.MaxX - cx) * s, (b.MaxY - cy) * s, z1,
                LayerPicture(model, b, host), out _));
        }

        if (model.HasHost)
            Slab(model.On("Host board").Select(x => x.Polygon).ToList(),
                Z(model.Layers.Where(l => l.Host).Min(l => l.ZBottom)), Z(0), host: true);
        Slab(model.On("Board").Select(x => x.Polygon).ToList(), Z(0), Z(thickness), host: false);
        // The result is null when neither slab had any outline.
        return group.Children.Count > 0 ? group : null;
    }

    /// <summary>A picture of the host's or the board's layers at the proportions of the whole board, for the
    /// quad on top of its slab.</summary>
    private static Texture3D LayerPicture(EvaluatedModel model, Bounds b, bool host)
    {
        // The longer side gets 1024 pixels, so 40 × 20 gives 1024 × 512. Each side is at least 2
        // pixels.
        var scale = 1024.0 / Math.Max(b.Width, b.Height);
        var w = Math.Max(2, (int)Math.Ceiling(b.Width * scale));
        var h = Math.Max(2, (int)Math.Ceiling(b.Height * scale));
        return Draw(w, h, dc =>
        {
            if (host)
            {
                Fill(dc, model.On("Host board"), new SolidColorBrush(Color.FromRgb(46, 134, 92)), b, scale);
                var layers = model.MetalLayers.Where(l => l.Host).ToList();
                // Drawn in reverse, so layer 0 comes last and sits on top, opaque. The others use
                // alpha 150.
                for (var t = layers.Count - 1; t >= 0; t--)
                {
                    var (red, green, blue) = OpenEmsModelWriter.MetalColor(t, layers.Count);
                    Fill(dc, model.On(layers[t].Name),
                        new SolidColorBrush(Color.FromArgb(t == 0 ? (byte)255 : (byte)150, red, green, blue)), b, scale);
                }
            }
            else
            {
                Fill(dc, model.On("Board"), new SolidColorBrush(Color.FromRgb(60, 168, 120)), b, scale);
                var count = model.BoardMetalCount;
                // Reversed so the first listed layer is drawn last and lies on top.
                foreach (var layer in model.MetalLayers.Where(l => !l.Host).Reverse())
                {
                    var (red, green, blue) = OpenEmsModelWriter.MetalColor(layer.MetalIndex, count);
                    Fill(dc, model.On(layer.Name),
                        new SolidColorBrush(Color.FromArgb(layer.MetalIndex == 0 ? (byte)255 : (byte)150, red, green, blue)), b, scale);
                }
            }
        });
    }

    /// <summary>The host board, its first metal layer, and the board with its metal layers, all in one
    /// picture.</summary>
    internal static Texture3D BoardImage(EvaluatedModel model, Bounds b)
    {
        var scale = 1024.0 / Math.Max(b.Width, b.Height);
        var w = Math.Max(2, (int)Math.Ceiling(b.Width * scale));
        var h = Math.Max(2, (int)Math.Ceiling(b.Height * scale));
        return Draw(w, h, dc =>
        {
            Fill(dc, model.On("Host board"), new SolidColorBrush(Color.FromRgb(46, 134, 92)), b, scale);
            var metal = model.MetalLayers.FirstOrDefault(l => l.Host);
            if (metal is not null)
                Fill(dc, model.On(metal.Name), new SolidColorBrush(Color.FromArgb(150, 184, 115, 51)), b, scale);
            Fill(dc, model.On("Board"), new SolidColorBrush(Color.FromRgb(60, 168, 120)), b, scale);
            var count = model.BoardMetalCount;
            foreach (var layer in model.MetalLayers.Where(l => !l.Host).Reverse())
            {
                var (red, green, blue) = OpenEmsModelWriter.MetalColor(layer.MetalIndex, count);
                Fill(dc, model.On(layer.Name),
                    new SolidColorBrush(Color.FromArgb(layer.MetalIndex == 0 ? (byte)255 : (byte)150, red, green, blue)), b, scale);
            }
        });
    }

    /// <summary>Renders a drawing into a bitmap of the given size and makes a texture of it.</summary>
    internal static Texture3D Draw(int w, int h, Action<DrawingContext> draw)
    {
        // At 96 DPI one pixel is one drawing unit.
        using var bitmap = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
        using (var dc = bitmap.CreateDrawingContext()) draw(dc);
        return Texture3D.FromBitmap(bitmap);
    }

    /// <summary>Fills each shape's outline, non-zero, in pixels of the picture with y pointing down.</summary>
    internal static void Fill(DrawingContext dc, IEnumerable<EvaluatedShape> shapes, IBrush brush, Bounds b, double scale)
    {
        // Y is flipped because the picture's y points down. A point at MaxY maps to row 0.
        Point P(Point2 p) => new((p.X - b.MinX) * scale, (b.MaxY - p.Y) * scale);

        foreach (var shape in shapes)
        {
            if (shape.Polygon.Count < 3) continue;
            var geometry = new StreamGeometry();
            using (var gc = geometry.Open())
            {
                // With NonZero, an outline that crosses itself is filled throughout.
                gc.SetFillRule(FillRule.NonZero);
                gc.BeginFigure(P(shape.Polygon[0]), isFilled: true);
                foreach (var p in shape.Polygon.Skip(1)) gc.LineTo(P(p));
                gc.EndFigure(isClosed: true);
            }
            dc.DrawGeometry(brush, null, geometry);
        }
    }

    protected override void OnClick(Point at)
    {
        // _patternMesh is null whenever no pattern is shown.
        if (_ff is null || _patternMesh is null) return;
        // Only the pattern mesh is tested, so the board and the axes never block a reading.
        var hit = HitTest(at, m => ReferenceEquals(m, _patternMesh));
        // No hit, or a hit at the origin where no direction can be read, clears the readout.
        if (hit is null || ((Vector3D)hit.PointHit).Length < 1e-9) { Readout.Text = ""; return; }

        var p = (Vector3D)hit.PointHit;
        // The clamp keeps rounding in p.Z / p.Length from going past ±1, where Acos would give
        // NaN.
        var theta = Math.Acos(Math.Clamp(p.Z / p.Length, -1, 1)) * 180 / Math.PI;
        // Atan2 gives -180..180; adding 360 and taking the remainder maps it to 0..360, so -90
        // becomes 270.
        var phi = (Math.Atan2(p.Y, p.X) * 180 / Math.PI + 360) % 360;
        // Theta is not wrapped, since 0° and 180° are opposite poles. Phi is wrapped, so a click
        // at 359° can match a sample at 0°.
        var ti = Nearest(_ff.ThetaDeg, theta, false);
        var pi = Nearest(_ff.PhiDeg, phi, true);
        Readout.Text =
            $"θ {_ff.ThetaDeg[ti]:F0}°, φ {_ff.PhiDeg[pi]:F0}°:  total {_ff.GainTotalDbi(ti, pi):F2} dBi,  " +
            $"vertical (Eθ) {_ff.GainThetaDbi(ti, pi):F2} dBi,  horizontal (Eφ) {_ff.GainPhiDbi(ti, pi):F2} dBi";
    }

    private static int Nearest(double[] values, double target, bool wrap)
    {
        // Distance in degrees, taken around the circle when wrapped.
        double Dist(double a, double b, bool wrapped)
        {
            if (!wrapped) return Math.Abs(a - b);
            // Folds the difference into -180..180 before taking its size. For a = 350 and b = 10:
            // (340 + 540) % 360 - 180 = -20, so the distance is 20, not 340.
            return Math.Abs(((a - b) % 360 + 540) % 360 - 180);
        }

        // A later sample replaces the best only when it is strictly closer, so ties keep the
        // earlier index.
        var best = 0;
        for (var i = 1; i < values.Length; i++)
            if (Dist(values[i], target, wrap) < Dist(values[best], target, wrap))
                best = i;
        return best;
    }
}
