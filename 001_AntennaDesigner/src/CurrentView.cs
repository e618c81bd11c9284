/*
 * Turns an openEMS surface-current result and its evaluated board model into a 3D scene of |J|,
 * rebuilt from scratch whenever new data arrives or a toolbar option changes. SetCurrents stores
 * both inputs and calls Rebuild. Rebuild works out the board-to-scene mapping (scale, centre and
 * two height factors), rasterizes each layer's copper as a mask, and colours layers, faces,
 * volumes and vias through one shared value-to-colour function. It files every clickable mesh with
 * its source data in four lists. OnClick matches hit meshes against those lists by reference and
 * maps scene points back to millimetres with the fields that the last Rebuild left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AntennaCore.Geometry;
using AntennaCore.OpenEms;
using AntennaDesigner.Render3D;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>
/// True-3D view of the |J| that openEMS records on the copper. Every copper layer is
/// drawn at its own height with the surface current as its texture, solid volumes are
/// coloured per vertex, flat faces of solid copper get their own textured quads and vias
/// are tubes coloured by their |J|. The heights can be stretched for display.
/// </summary>
public class CurrentView : Orbit3DView
{
    /// <summary>
    /// Each toolbar control calls Rebuild when changed. The final Rebuild runs with no currents
    /// yet, so it shows the hint text and an empty scene.
    /// </summary>
    public CurrentView() : base("Drag to rotate, wheel to zoom, double-click to reset, click the copper for |J|")
    {
        _db = new CheckBox
        {
            Content = "dB scale", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
        };
        _outline = new CheckBox
        {
            Content = "Board outline", IsChecked = true, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_db, "Colour by 20·log10(|J| / max), down to −40 dB: shows the weak currents, e.g. on the ground plane");
        _db.Click += (_, _) => Rebuild();
        _outline.Click += (_, _) => Rebuild();
        AddToolbar(_db);
        AddToolbar(_outline);

        _heights = new ComboBox
        {
            ItemsSource = new[] { "auto", "true scale", "× 2", "× 3", "× 5", "× 10" },
            SelectedIndex = 0, MinWidth = 100, Margin = new Thickness(6, 0, 12, 0),
        };
        ToolTip.SetTip(_heights, "How much the heights are stretched. Auto: a thin board made thick enough to see the layers apart, the volumes to scale. Display only: the simulation is not changed.");
        _heights.SelectionChanged += (_, _) =>
        {
            // Maps the combo index to a fixed stretch factor, so index 4 ("× 5") gives 5. Index 0
            // ("auto") and any other index give 0, which Rebuild reads as auto mode.
            _heightScale = _heights.SelectedIndex switch { 1 => 1, 2 => 2, 3 => 3, 4 => 5, 5 => 10, _ => 0 };
            Rebuild();
        };
        AddToolbar(new TextBlock { Text = "Heights:", VerticalAlignment = VerticalAlignment.Center });
        AddToolbar(_heights);

        // Rebuild scales the board's larger side to Size (2 scene units) and centres it on the
        // origin, so that side reaches ±1.
        SceneRadius = 1.25;
        ShowViewCube = true;
        ViewCubeMargin = new Thickness(4, 4, 8, 4);
        Rebuild();
    }

    private const double Size = 2.0;             // scene size of the board's larger side
    private const double DbRange = 40.0;         // dB below the reference at the bottom of the colour scale
    private readonly CheckBox _db, _outline;
    private SurfaceCurrentResult? _cur;
    private EvaluatedModel? _model;
    private readonly List<(MeshGeometry3D mesh, CurrentLayer layer, byte[] alpha, int w, int h)> _quads = new();
    private readonly List<(MeshGeometry3D mesh, CurrentFace face)> _faceQuads = new();
    private readonly List<(MeshGeometry3D mesh, CurrentVia via)> _viaTubes = new();
    private readonly List<(MeshGeometry3D mesh, CurrentBody body)> _bodyMeshes = new();
    /// <summary>
    /// Mapping state written by Rebuild and read by OnClick and SceneToZ. _scale is scene units per
    /// mm, _cx/_cy are the model centre, _top is the reference |J| of the colour scale, _zs and _zv
    /// are the height factors inside and outside the stack, and _stackBottom is the lowest layer
    /// bottom, never above 0.
    /// </summary>
    private double _scale, _cx, _cy, _top, _thickness, _zs, _zv, _stackBottom, _heightScale;
    private readonly ComboBox _heights;
    private Bounds? _bounds;

    /// <summary>
    /// A changed index raises SelectionChanged, which sets _heightScale and rebuilds the scene.
    /// </summary>
    internal int HeightsIndex { set => _heights.SelectedIndex = value; }
    protected override string ImageSuffix => "_current";

    /// <summary>
    /// Scene height back to model z: the inverse of the height stretch, with the stack
    /// scaled by the stack factor and everything above or below it by the volume factor.
    /// </summary>
    private double SceneToZ(double zScene)
    {
        // Example: a stack from 0 to 1.6 mm with _zs 0.05 gives mid 0.8 and stack limits at ±0.04.
        // Scene z 0 maps back to 0.8 mm. With _zv 0.02, scene z 0.06 maps to 1.6 + 0.02/0.02 = 2.6
        // mm.
        double tmax = _thickness, bottom = _stackBottom;
        double mid = (bottom + tmax) / 2, inBot = (bottom - mid) * _zs, inTop = (tmax - mid) * _zs;
        if (zScene >= inTop) return tmax + (zScene - inTop) / _zv;
        if (zScene <= inBot) return bottom + (zScene - inBot) / _zv;
        return zScene / _zs + mid;
    }
    public void SetCurrents(SurfaceCurrentResult currents, EvaluatedModel model)
    {
        _cur = currents;
        _model = model;
        Readout.Text = "";
        Rebuild();
    }

    // A click is tested against everything under the pointer, front to back: volumes,
    // vias, copper faces and layers. A layer only counts where it has copper (alpha), so
    // a click next to a track passes on to the layer below.

    protected override void OnClick(Point at)
    {
        // Until a scene with data has been built, clicks are ignored and the readout is left
        // unchanged.
        if (_cur is null || _bounds is null) return;
        var b = _bounds;
        string? msg = null;
        // The first hit that matches a recorded mesh sets the message and ends the loop. Hits on
        // outline tubes, edges, the axis marker or grey vias match nothing and fall through to the
        // next hit.
        foreach (var h in HitTestAll(at))
        {
            var body = _bodyMeshes.FirstOrDefault(q => ReferenceEquals(q.mesh, h.MeshHit));
            if (body.mesh is not null)
            {
                // The closest of the mesh's own vertices, whose |J| is known.
                var geo = body.mesh;
                // Squared distance in scene space, with z already stretched. Vertex i of the scene
                // mesh is vertex i of the volume mesh, so best indexes body.J directly.
                int best = 0;
                double bd = double.MaxValue;
                for (int i = 0; i < geo.Positions.Count; i++)
                {
                    var p = geo.Positions[i];
                    double d = (p.X - h.PointHit.X) * (p.X - h.PointHit.X) + (p.Y - h.PointHit.Y) * (p.Y - h.PointHit.Y) + (p.Z - h.PointHit.Z) * (p.Z - h.PointHit.Z);
                    if (d < bd) { bd = d; best = i; }
                }
                double j2 = body.body.J[best];
                // Scene x/y go back to mm as scene/_scale + centre. For example, X 0.5 with _scale
                // 0.02 and _cx 10 gives 35 mm.
                msg = $"{body.body.Volume}   x {h.PointHit.X / _scale + _cx:F2} mm, y {h.PointHit.Y / _scale + _cy:F2} mm, z {SceneToZ(h.PointHit.Z):F2} mm:   |J| {j2:F1} A/m"
                      + (j2 > 0 ? $"  ({20 * Math.Log10(j2 / _top):F1} dB re {_top:F1} A/m)" : "");
                break;
            }
            var sv = _viaTubes.FirstOrDefault(q => ReferenceEquals(q.mesh, h.MeshHit));
            if (sv.mesh is not null)
            {
                var c = sv.via;
                // The via readout comes from the recorded via, not from the hit point. Amps × 1000
                // gives mA.
                msg = $"via {c.Name}   x {c.X:F2} mm, y {c.Y:F2} mm:   I {c.Amps * 1000:F1} mA for 1 V at the feed  (|J| {c.J:F1} A/m around it)";
                break;
            }
            // A face of solid copper: read |J| in the face's own plane.
            var f = _faceQuads.FirstOrDefault(q => ReferenceEquals(q.mesh, h.MeshHit));
            if (f.mesh is not null)
            {
                var fc = f.face;
                double wx = h.PointHit.X / _scale + _cx, wy = h.PointHit.Y / _scale + _cy, wz = SceneToZ(h.PointHit.Z);
                // A face lies in a plane normal to Axis (0 = x, 1 = y, 2 = z), so (u, v) are the
                // other two model coordinates in the same order that FacePoint uses. Side plays no
                // part here.
                var (u, v) = (fc.Axis, fc.Side) switch
                {
                    (0, _) => (wy, wz), (1, _) => (wx, wz), _ => (wx, wy),
                };
                double jf = fc.JAt(u, v);
                string col = fc.Axis == 0 ? $"y {wy:F2} mm, z {wz:F2} mm" : fc.Axis == 1 ? $"x {wx:F2} mm, z {wz:F2} mm" : $"x {wx:F2} mm, y {wy:F2} mm";
                // A negative Side names the face at the low end of its axis.
                string floor = fc.Axis switch { 0 => fc.Side < 0 ? "left" : "right", 1 => fc.Side < 0 ? "front" : "back", 2 => fc.Side < 0 ? "bottom" : "top", _ => "top" };
                msg = $"{fc.Volume}, {floor} face   {col}:   |J| {jf:F1} A/m"
                      + (jf > 0 ? $"  ({20 * Math.Log10(jf / _top):F1} dB re {_top:F1} A/m)" : "");
                break;
            }
            var hit = _quads.FirstOrDefault(q => ReferenceEquals(q.mesh, h.MeshHit));
            if (hit.mesh is null) continue;
            // The pixel lookup repeats CopperImage's raster. Columns run from MinX, and rows run
            // downward from MaxY because image row 0 is the top. Example: a 100 mm wide board and
            // a 900 pixel wide mask put wX = MinX + 50 at px 450.
            double wX = h.PointHit.X / _scale + _cx, wY = h.PointHit.Y / _scale + _cy;
            int px = (int)((wX - b.MinX) / b.Width * hit.w);
            int py = (int)((b.MaxY - wY) / b.Height * hit.h);
            // Outside the mask, or on a pixel with alpha below 128 (no copper), the hit passes on
            // to whatever lies behind it.
            if (px < 0 || py < 0 || px >= hit.w || py >= hit.h || hit.alpha[py * hit.w + px] < 128) continue;
            double j = hit.layer.At(wX, wY);
            msg = $"{hit.layer.Layer}   x {wX:F2} mm, y {wY:F2} mm:   |J| {j:F1} A/m"
                  + (j > 0 ? $"  ({20 * Math.Log10(j / _top):F1} dB re {_top:F1} A/m)" : "");
            break;
        }
        // If no hit matched, the readout is cleared.
        Readout.Text = msg ?? "";
    }

    // Builds the whole scene. Heights inside the layer stack are stretched so that the
    // layers of a thin board stand apart; above and below the stack the volumes keep
    // their own scale.
    private void Rebuild()
    {
        // The lists are cleared first, so OnClick can only ever match meshes of the scene being
        // built.
        _quads.Clear();
        _faceQuads.Clear();
        _viaTubes.Clear();
        _bodyMeshes.Clear();
        var b = _model?.AllBounds();
        // If there are no currents, no model, or the board has no extent, an empty scene with the
        // hint is shown instead.
        if (_cur is null || _model is null || b is null || Math.Max(b.Width, b.Height) <= 0)
        {
            Scene.Content = null;
            Info.Text = "Run a simulation with 'Current distribution' enabled (Board & simulation tab) to see the currents on the copper.";
            ClearColorBar();
            SetLabels();
            return;
        }
        _bounds = b;
        // Example: for a 50 × 20 mm board, _scale is 2/50 = 0.04 scene units per mm.
        _scale = Size / Math.Max(b.Width, b.Height);
        _cx = (b.MinX + b.MaxX) / 2;
        _cy = (b.MinY + b.MaxY) / 2;
        // The thickness is floored at 1e-6 so span can never be zero. The stack bottom is the
        // lowest layer bottom, capped at 0, so layers below z = 0 widen the stack downward.
        double t = Math.Max(_model.TotalThickness, 1e-6);
        double sb = Math.Min(0, _model.Layers.Select(l => l.ZBottom).DefaultIfEmpty(0).Min());
        double span = t - sb, mid = (sb + t) / 2;
        // In auto mode the stack spans at least 0.08 scene units. For example, 1.6 mm at _scale
        // 0.04 is 0.064, so zs becomes 0.08/1.6 = 0.05 per mm, while volumes keep true scale (zv =
        // _scale). A fixed factor applies one stretch to both.
        double zs = _heightScale > 0 ? _heightScale * _scale : Math.Max(span * _scale, 0.08) / span;
        double zv = _heightScale > 0 ? zs : _scale;
        _thickness = t;
        _zs = zs;
        _zv = zv;
        _stackBottom = sb;

        // ZScene puts the middle of the stack at scene z 0. StretchedZ is continuous at the stack
        // top and bottom, and SceneToZ inverts it.
        double ZScene(double z) => (z - mid) * zs;
        double StretchedZ(double z)
        {
            if (z >= t) return ZScene(t) + (z - t) * zv;
            if (z <= sb) return ZScene(sb) + (z - sb) * zv;
            return ZScene(z);
        }
        // P serves only the outline polygons, drawn at 0, the total thickness or the stack bottom.
        // These are stack heights, so ZScene alone places them.
        Point3D P(Point2 p, double z) => new Point3D((p.X - _cx) * _scale, (p.Y - _cy) * _scale, ZScene(z));
        Point3D FacePoint(CurrentFace face, double u, double v)
        {
            var (fx, fy, fz) = face.Axis switch
            {
                0 => (face.At, u, v), 1 => (u, face.At, v), _ => (u, v, face.At),
            };
            return new Point3D((fx - _cx) * _scale, (fy - _cy) * _scale, StretchedZ(fz));
        }

        // One copper mask per current layer. Percentile reads its alpha first; LayerTexture later
        // recolours the same image in place, keeping that alpha.
        var copper = _cur.Layers.ToDictionary(l => l, l => CopperImage(_model.On(l.Layer), b));
        _top = Percentile(_cur, copper, b, 0.99);      // ignores a few hot cells
        // If no positive values were found, the overall maximum becomes the reference instead,
        // floored at 1e-12 to keep divisions finite.
        if (_top <= 0) _top = Math.Max(_cur.Max, 1e-12);
        bool db = _db.IsChecked ?? false;
        // Maps |J| to a 0–1 ramp coordinate. Linear: j = _top/2 gives 0.5. dB: j = _top/10 is −20
        // dB, giving (−20 + 40)/40 = 0.5, and anything 40 dB or more below _top gives 0.
        Func<double, double> value = db
            ? j => j <= 0 ? 0 : Math.Clamp((20 * Math.Log10(j / _top) + DbRange) / DbRange, 0, 1)
            : j => Math.Clamp(j / _top, 0, 1);
        var group = new Model3DGroup();

        double x0 = (b.MinX - _cx) * _scale, x1 = (b.MaxX - _cx) * _scale;
        double y0 = (b.MinY - _cy) * _scale, y1 = (b.MaxY - _cy) * _scale;
        if (_outline.IsChecked ?? false)
        {
            // "Board" shapes are outlined at 0 and at the total thickness; "Host board" shapes are
            // outlined at the stack bottom and at 0.
            foreach (var s in _model.On("Board").SelectMany(s => new[] { (s, 0.0), (s, _thickness) })
                         .Concat(_model.On("Host board").SelectMany(s => new[] { (s, _stackBottom), (s, 0.0) })))
            {
                var pts = s.s.Polygon.Select(p => P(p, s.Item2)).ToList();
                // Appending the first point closes the polygon.
                if (pts.Count > 1) pts.Add(pts[0]);
                group.Children.Add(Tube(pts, 0.003, Color.FromRgb(112, 112, 112)));
            }
        }

        // Solid volumes with a mesh get their |J| per vertex, as a coordinate into the
        // colour ramp. The coloured ones are remembered so their edges are drawn.
        var coloured = new HashSet<string>();
        foreach (var body in _cur.Bodies)
        {
            var vol = _model.Volumes.FirstOrDefault(v => v.Name == body.Volume && v.Mesh != null);
            var mesh = vol?.Mesh;
            // A volume is skipped when its mesh has a different vertex count from the recorded J.
            // It then gets no colour, no edges and no click readout.
            if (mesh is null || mesh.VertexCount != body.J.Length) continue;
            var geo = new MeshGeometry3D();
            var raw = mesh.Vertices;
            // The vertices come as flat x, y, z triples, so triple i belongs to vertex i/3.
            for (int i = 0; i < raw.Length; i += 3)
            {
                geo.Positions.Add(new Point3D((raw[i] - _cx) * _scale, (raw[i + 1] - _cy) * _scale,
                    StretchedZ(raw[i + 2])));
                // The ramp coordinate is kept between 0.002 and 0.998, so each vertex samples
                // strictly inside the colour strip.
                geo.TextureCoordinates.Add(new Point(Math.Clamp(value(body.J[i / 3]), 0.002, 0.998), 0.5));
            }
            geo.TriangleIndices.AddRange(mesh.Faces);
            var m = new DiffuseMaterial(JetTexture);
            // The same material on the back face keeps the mesh visible from inside and from
            // behind.
            group.Children.Add(new GeometryModel3D(geo, m) { BackMaterial = m });
            _bodyMeshes.Add((geo, body));
            coloured.Add(vol!.Name);
        }

        if (_outline.IsChecked ?? false)
            foreach (var edge in VolumeModels.Edges(_model, (x, y, z) => new Point3D((x - _cx) * _scale, (y - _cy) * _scale, StretchedZ(z)),
                         vol => coloured.Contains(vol.Name)))
                group.Children.Add(Tube(edge, 0.004, Color.FromRgb(138, 122, 74)));

        // Vias as vertical tubes, coloured by their |J|, grey where none was recorded.
        foreach (var v in _model.Vias)
        {
            // A via is matched by name and by position within 1e-6 mm. An unmatched via is drawn
            // grey and is not added to the clickable list.
            var col = _cur.Vias.FirstOrDefault(c => c.Name == v.Name
                                                    && Math.Abs(c.X - v.Position.X) < 1e-6
                                                    && Math.Abs(c.Y - v.Position.Y) < 1e-6);
            var g = Tube(
                new[] { new Point3D((v.Position.X - _cx) * _scale, (v.Position.Y - _cy) * _scale, StretchedZ(v.Z1)),
                        new Point3D((v.Position.X - _cx) * _scale, (v.Position.Y - _cy) * _scale, StretchedZ(v.Z2)) },
                Math.Max(v.HalfSide * _scale, 0.006),
                col is not null ? Jet(value(col.J)) : Color.FromRgb(48, 48, 48));
            group.Children.Add(g);
            if (col is not null) _viaTubes.Add((g.Geometry, col));
        }

        // |J| on the flat faces of solid copper, each as a textured quad in its own plane.
        foreach (var f in _cur.Faces)
        {
            // Corners go (U0,V0), (U1,V0), (U1,V1), (U0,V1). FaceQuad gives the last two texture
            // row 0, which matches FaceTexture sampling V1 in its first row.
            group.Children.Add(FaceQuad(FacePoint(f, f.U0, f.V0), FacePoint(f, f.U1, f.V0),
                FacePoint(f, f.U1, f.V1), FacePoint(f, f.U0, f.V1), FaceTexture(f, value), out var m));
            _faceQuads.Add((m, f));
        }

        // Layers are added in ascending z. Each quad spans the whole board at its layer height,
        // and only its copper pixels are opaque.
        foreach (var layer in _cur.Layers.OrderBy(l => l.Z))
        {
            var (img, alpha, w, h) = LayerTexture(layer, copper[layer], b, value);
            group.Children.Add(TexturedQuad(x0, y0, x1, y1, ZScene(layer.Z), img, out var m, 1.0));
            _quads.Add((m, layer, alpha, w, h));
        }

        Scene.Content = group;
        // The peak covers layers, faces and volumes; via currents are not included.
        var (peak, where) = _cur.Layers.Select(l => (l.Max, l.Layer))
            .Concat(_cur.Faces.Select(f => (f.Max, f.Volume)))
            .Concat(_cur.Bodies.Select(bd => (bd.Max, bd.Volume))).MaxBy(x => x.Max);
        Info.Text = $"{_cur.FrequencyHz / 1e9:F4} GHz   surface current |J| for 1 V at the feed   max {peak:F1} A/m on {where}"
                    + (db ? $"   (dB re {_top:F1} A/m)" : "");
        if (db) SetColorBar(-DbRange, 0, "dB");
        else SetColorBar(0, _top, "A/m");

        // x / y / z marker off the board's lower-left corner
        double x = x0 - 0.12, y = y0 - 0.12, z = ZScene(0);
        const double axisLength = 0.3;
        group.Children.Add(Tube(new[] { new Point3D(x, y, z), new Point3D(x + axisLength, y, z) }, 0.006, Colors.Red));
        group.Children.Add(Tube(new[] { new Point3D(x, y, z), new Point3D(x, y + axisLength, z) }, 0.006, Color.FromRgb(32, 160, 32)));
        group.Children.Add(Tube(new[] { new Point3D(x, y, z), new Point3D(x, y, z + axisLength) }, 0.006, Colors.Blue));
        SetLabels(("x", new Point3D(x + axisLength + 0.06, y, z)),
                  ("y", new Point3D(x, y + axisLength + 0.06, z)),
                  ("z", new Point3D(x, y, z + axisLength + 0.06)));
    }

    /// <summary>
    /// Two triangles, 0-1-2 and 0-2-3, cover the quad. The texture puts its top row at p2 and p3.
    /// </summary>
    private static GeometryModel3D FaceQuad(Point3D p0, Point3D p1, Point3D p2, Point3D p3, Texture3D image, out MeshGeometry3D mesh)
    {
        mesh = new MeshGeometry3D
        {
            Positions = { p0, p1, p2, p3 },
            TextureCoordinates = { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
            TriangleIndices = { 0, 1, 2, 0, 2, 3 },
        };
        var material = new DiffuseMaterial(image);
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    // Texture of a copper face, at most 160 pixels along its longer side.
    private static Texture3D FaceTexture(CurrentFace f, Func<double, double> value)
    {
        // Extents are floored at 1e-9 to avoid dividing by zero. Example: a 20 × 5 mm face gives
        // perUnit 8, so the texture is 160 × 40, and no side is smaller than 2.
        double du = Math.Max(f.U1 - f.U0, 1e-9), dv = Math.Max(f.V1 - f.V0, 1e-9);
        double perUnit = 160.0 / Math.Max(du, dv);
        int w = Math.Clamp((int)Math.Ceiling(du * perUnit), 2, 160);
        int h = Math.Clamp((int)Math.Ceiling(dv * perUnit), 2, 160);
        var pixels = new uint[w * h];
        for (int row = 0; row < h; row++)
        {
            for (int col = 0; col < w; col++)
            {
                // Each pixel samples |J| at its centre. Row 0 samples V1, so v decreases down the
                // image.
                var c = Jet(value(f.JAt(f.U0 + (col + 0.5) / w * du, f.V1 - (row + 0.5) / h * dv)));
                // A fixed alpha of 0xD9 (217), with each colour channel scaled by the same
                // 217/255.
                pixels[row * w + col] = 0xD9000000u | (uint)(c.R * 217) / 255u << 16 | (uint)(c.G * 217) / 255u << 8 | (uint)(c.B * 217) / 255u;
            }
        }
        return new Texture3D(w, h, pixels);
    }

    /// <summary>
    /// About 900 pixels along the board's longer side. CopperImage, Percentile and LayerTexture all
    /// share this raster, so their pixel grids line up.
    /// </summary>
    private static double PictureScale(Bounds b) => 900.0 / Math.Max(b.Width, b.Height);

    // White where the layer has copper, transparent elsewhere.
    private static Texture3D CopperImage(IEnumerable<EvaluatedShape> shapes, Bounds b)
    {
        double scale = PictureScale(b);
        // Example: a 50 × 20 mm board gives 18 pixels per mm, an image of 900 × 360.
        int w = Math.Max(2, (int)Math.Ceiling(b.Width * scale));
        int h = Math.Max(2, (int)Math.Ceiling(b.Height * scale));
        return Pattern3DView.Draw(w, h, dc => Pattern3DView.Fill(dc, shapes, Brushes.White, b, scale));
    }

    // The p-quantile of all positive |J| values: on the copper of each layer, on the faces and on the volumes.
    private static double Percentile(SurfaceCurrentResult cur, Dictionary<CurrentLayer, Texture3D> copper, Bounds b, double p)
    {
        double scale = PictureScale(b);
        var values = new List<double>();
        foreach (var layer in cur.Layers)
        {
            var img = copper[layer];
            uint[] pixels = img.Pixels;
            int w = img.Width, h = img.Height;
            for (int i = 0; i < layer.X.Length; i++)
            {
                // A grid point of the layer counts only if it lands inside the mask, on copper
                // (alpha ≥ 128), with positive |J|.
                int col = (int)((layer.X[i] - b.MinX) * scale);
                if (col < 0 || col >= w) continue;
                for (int k = 0; k < layer.Y.Length; k++)
                {
                    int row = (int)((b.MaxY - layer.Y[k]) * scale);
                    if (row >= 0 && row < h && layer.J[i, k] > 0 && pixels[row * w + col] >> 24 >= 128)
                        values.Add(layer.J[i, k]);
                }
            }
        }
        foreach (var face in cur.Faces)
            foreach (double j in face.J)
                if (j > 0) values.Add(j);
        foreach (var body in cur.Bodies)
            foreach (float j in body.J)
                if (j > 0) values.Add(j);
        if (values.Count == 0) return 0;
        values.Sort();
        // The index is p × count, clamped to the last entry. For example, 1000 values at p 0.99
        // give index 990. With no values the result is 0, and the caller then falls back to the
        // maximum.
        return values[Math.Min(values.Count - 1, (int)(p * values.Count))];
    }

    // Colours the copper image in place by |J| and returns its alpha mask for hit testing.
    private static (Texture3D image, byte[] alpha, int w, int h) LayerTexture(CurrentLayer layer, Texture3D image, Bounds b, Func<double, double> value)
    {
        double scale = PictureScale(b);
        int w = image.Width, h = image.Height;
        uint[] pixels = image.Pixels;
        var alpha = new byte[w * h];
        for (int row = 0; row < h; row++)
        {
            for (int col = 0; col < w; col++)
            {
                int i = row * w + col;
                // The mask's alpha is copied out for hit testing before the pixel is overwritten.
                // Transparent pixels are left untouched.
                uint a = pixels[i] >> 24;
                alpha[i] = (byte)a;
                if (a == 0) continue;
                var c = Jet(value(layer.At(b.MinX + (col + 0.5) / scale, b.MaxY - (row + 0.5) / scale)));
                // Colour channels are scaled by the pixel's own alpha, so partly covered edge
                // pixels fade along with their alpha.
                pixels[i] = a << 24 | c.R * a / 255u << 16 | c.G * a / 255u << 8 | c.B * a / 255u;
            }
        }
        return (image, alpha, w, h);
    }
}
