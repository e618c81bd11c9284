/*
 * Builds a 3D scene from an EvaluatedModel and lets the user move, turn and slice parts of it.
 * Rebuild extrudes dielectric slabs and copper layers from Clipper2 regions with via holes, drills
 * and milling cut out, adds volumes, via barrels and feed tubes, and in the realistic view adds
 * shadow textures painted in software. Rebuild also fills the maps from meshes and names to
 * volumes, the per-volume scales and the mm-to-scene mapping; the gizmo, the click handler and the
 * slice plane all read these, so they stay empty until a model with bounds has been built. A gizmo
 * drag swaps cloned, transformed models into the scene groups, puts the originals back on release
 * and raises VolumeMoved, so the scene only shows the move once the owner passes in a new model.
 * The slice plane is placed from outside with SetSlice or by dragging, and only user changes raise
 * SliceChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaDesigner.Render3D;
using Clipper2Lib;

namespace AntennaDesigner;

/// <summary>
/// 3D view of the board stack-up with its volumes, vias and feeds, with the thickness exaggerated or
/// to scale. The selected volume is moved or turned with a gizmo, and a slice plane can be dragged.
/// </summary>
public sealed class Board3DView : Orbit3DView
{
    /// <summary>
    /// The last model passed to SetModel; Rebuild draws it and SelectedModel looks volumes up in it
    /// by name.
    /// </summary>
    private EvaluatedModel? _model;
    /// <summary>
    /// Segment count for hole circles cut into the board and for via barrels.
    /// </summary>
    private const int CircleSides = 24;
    private GizmoLayer? _gizmo;
    private Canvas? _boxCanvas;
    private Border? _valueBorder;
    private TextBlock? _valueLabel;
    private TextBox? _valueBox;
    /// <summary>
    /// Name of the selected volume; the gizmo appears only when this name has parts in
    /// _volumeParts.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Scene centre of the selected volume's bounding box; null hides the gizmo and the value box.
    /// </summary>
    private Point3D? _centre;
    /// <summary>
    /// Gizmo centre when the drag began; every drag step measures from it, so the gizmo's own
    /// movement does not feed back into the drag.
    /// </summary>
    private Point3D _centre0;
    /// <summary>
    /// Parameter along the dragged axis at the press, from AxisParam.
    /// </summary>
    private double _t0;
    /// <summary>
    /// Ring angle in degrees at the press, from RingAngle.
    /// </summary>
    private double _angle0;
    /// <summary>
    /// Point where the press ray met the dragged plane, from PlaneHit.
    /// </summary>
    private Point3D _hit0;
    /// <summary>
    /// The current snapped move in scene units, used for the preview and to draw the gizmo at its
    /// moved place.
    /// </summary>
    private Vector3D _moveScene;
    /// <summary>
    /// Current snapped turn in degrees, wrapped into -180..180.
    /// </summary>
    private double _degrees;
    /// <summary>
    /// Current snapped move in millimetres; only the components the handle allows are non-zero.
    /// </summary>
    private (double Dx, double Dy, double Dz) _moveMm;
    /// <summary>
    /// For each part of the dragged volume: its group, the original model, and whatever model
    /// currently stands in its slot in that group.
    /// </summary>
    private List<(Model3DGroup Group, GeometryModel3D Source, GeometryModel3D Shown)>? _preview;
    /// <summary>
    /// Handle and amount shown in the editable box after a drag; ApplyTyped sends only the
    /// difference from this amount.
    /// </summary>
    private (Handle Handle, double Amount)? _typed;
    private bool _sliceOn;
    private bool _sliceHover;
    private bool _sliceDragging;
    private double _sliceT0;
    private double _sliceAt0;
    private Point3D _sliceC0;
    /// <summary>
    /// Axis the slice plane crosses; only 'X' or 'Y' are ever stored.
    /// </summary>
    private char _sliceAcross = 'X';
    /// <summary>
    /// NaN until the slice is given a position, which keeps SliceShown false.
    /// </summary>
    private double _sliceAt = double.NaN;

    /// <summary>
    /// When set, thickness is drawn to scale with board-like materials, lights and shadows; read
    /// only by Rebuild.
    /// </summary>
    public bool Realistic { get; set; }
    /// <summary>
    /// Used as the Z exaggeration only when greater than zero and Realistic is off; otherwise an
    /// automatic factor is picked.
    /// </summary>
    public double HeightScale { get; set; }
    public bool ShowBoard { get; set; } = true;
    public bool ShowVolumes { get; set; } = true;
    public bool ShowVias { get; set; } = true;
    public bool ShowHoles { get; set; } = true;
    /// <summary>
    /// Layer names not drawn; "Host board" also hides the host dielectric, host metal, host volumes
    /// and vias reaching below zero.
    /// </summary>
    public HashSet<string> HiddenLayers { get; } = new();

    /// <summary>
    /// Maps both meshes of every volume to its name, so a click can be traced back to the volume it
    /// hit.
    /// </summary>
    private readonly Dictionary<MeshGeometry3D, string> _volumeOfMesh = new();
    /// <summary>Each volume's models and the group they sit in, for the gizmo and its drag preview.</summary>
    private readonly Dictionary<string, List<(Model3DGroup Group, GeometryModel3D Model)>> _volumeParts
        = new(StringComparer.Ordinal);
    /// <summary>Scene units per millimetre of each volume, across and along Z.</summary>
    private readonly Dictionary<string, (double Radial, double Vertical)> _volumeScale = new(StringComparer.Ordinal);
    /// <summary>Turns the board's millimetres into the scene the model is drawn in.</summary>
    private Func<double, double, double, Point3D>? _mmToScene;
    /// <summary>The simulation box in millimetres, for placing and drawing the slice.</summary>
    private (double X0, double Y0, double Z0, double X1, double Y1, double Z1)? _sliceBox;

    /// <summary>
    /// Raised on every click, with the hit volume's name or null when no volume mesh was hit.
    /// </summary>
    public event Action<string?>? VolumeClicked;
    /// <summary>
    /// Raised when a drag ends with a non-zero move or turn, and when a typed value differs from
    /// the last one.
    /// </summary>
    public event Action<VolumeMove>? VolumeMoved;

    public string? SelectedVolume
    {
        get => _selected;
        // Changing the selection drops any typed value and moves the gizmo to the new volume, or
        // hides it.
        set
        {
            if (_selected == value) return;
            _selected = value;
            HideValueBox();
            GizmoSceneChanged();
        }
    }

    /// <summary>
    /// Default lights are off because Rebuild adds its own lights to each scene.
    /// </summary>
    public Board3DView()
        : base("Drag to rotate, wheel to zoom, double-click to reset. 3D: thickness exaggerated; Realistic: to scale.")
    {
        FileStem = "board";
        SceneRadius = 0.8;
        DefaultLights = false;
        ShowViewCube = true;
        InitGizmo();
    }

    protected override string ImageSuffix => "_3d";

    /// <summary>
    /// Rebuilds at once, since the exaggeration is baked into every mesh position.
    /// </summary>
    public void SetHeightScale(double scale)
    {
        HeightScale = scale;
        Rebuild();
    }

    /// <summary>
    /// The hit test is limited to volume meshes, so clicks on board, copper, vias or empty space
    /// all report null.
    /// </summary>
    protected override void OnClick(Point at)
    {
        var hit = HitTest(at, m => _volumeOfMesh.ContainsKey(m));
        VolumeClicked?.Invoke(hit == null ? null : _volumeOfMesh[hit.MeshHit]);
    }

    /// <summary>
    /// With rebuild false the old scene stays until Refresh or another rebuild.
    /// </summary>
    public void SetModel(EvaluatedModel model, bool rebuild = true)
    {
        _model = model;
        if (rebuild)
        {
            Rebuild();
        }
    }

    public void Refresh() => Rebuild();

    /// <summary>
    /// Everything is scaled by s = 1 / extent. For bounds of 40 × 20 mm, s = 0.025 and the board
    /// spans 1 × 0.5 scene units; a 1.6 mm stack with no HeightScale and not realistic gets
    /// zExaggeration = max(1, 0.05·40/1.6) = 1.25 and zShift = 1.6·0.025·1.25/2 = 0.025, so z = 0
    /// lands at -0.025 and z = 1.6 at +0.025.
    /// </summary>
    private void Rebuild()
    {
        var bounds = _model?.SimulationBounds();
        if (bounds == null)
        {
            Scene.Content = null;
            return;
        }
        var model = _model!;
        double cx = (bounds.MinX + bounds.MaxX) / 2;
        double cy = (bounds.MinY + bounds.MaxY) / 2;
        // Floored at 1e-6 so that empty or degenerate bounds do not divide by zero.
        double extent = Math.Max(Math.Max(bounds.Width, bounds.Height), 1e-6);
        double s = 1.0 / extent;
        double thickness = model.TotalThickness;
        // An explicit HeightScale wins outside the realistic view; realistic or a zero-thickness
        // stack use 1; otherwise the stack is raised to at least 5% of the board's longer side,
        // but never flattened below true scale.
        double zExaggeration = HeightScale > 0 && !Realistic ? HeightScale
            : Realistic || thickness <= 0 ? 1 : Math.Max(1, 0.05 * extent / thickness);
        // Drawn copper thickness in scene units: 0.035 mm in the realistic view, otherwise the
        // exaggerated 0.035 mm but at least 0.4% of the extent, so copper stays visible on large
        // boards (40 mm → 0.16 mm).
        double height = (Realistic ? 0.035 : Math.Max(0.035 * zExaggeration, extent * 0.004)) * s;
        // Centres the stack 0..thickness on scene Z = 0.
        double zShift = thickness * s * zExaggeration / 2;
        double SceneZ(double z) => z * s * zExaggeration - zShift;
        Point3D ScenePointOf(double x, double y, double zScene) =>
            new((x - cx) * s, (y - cy) * s, zScene);
        Point3D PointOf(double x, double y, double z) => ScenePointOf(x, y, SceneZ(z));
        // Same mapping as PointOf, kept for FocusOnBox and the slice plane, which work in
        // millimetres.
        _mmToScene = (x, y, z) => new((x - cx) * s, (y - cy) * s, SceneZ(z));
        // Lets a slice drag turn scene distance back into millimetres.
        _sceneScale = s;
        var (zMin, zMax) = model.ZRange();
        // The slice box takes XY from the simulation bounds and Z from the model's full Z range.
        _sliceBox = (bounds.MinX, bounds.MinY, zMin, bounds.MaxX, bounds.MaxY, zMax);

        // Cleared so meshes from an earlier build can no longer be clicked or dragged.
        _volumeOfMesh.Clear();
        _volumeParts.Clear();
        _volumeScale.Clear();
        // Opaque parts and translucent parts go into separate groups; the translucent group is
        // added to the scene after the opaque one.
        var opaqueGroup = new Model3DGroup();
        var clearGroup = new Model3DGroup();
        // One ambient and three directional lights; the realistic view has a dimmer ambient and a
        // brighter, warmer main light along LightTravel.
        opaqueGroup.Children.Add(new AmbientLight(Realistic
            ? Avalonia.Media.Color.FromRgb(120, 120, 120)
            : Avalonia.Media.Color.FromRgb(160, 160, 160)));
        opaqueGroup.Children.Add(new DirectionalLight(Realistic
            ? Avalonia.Media.Color.FromRgb(200, 200, 192) : Avalonia.Media.Color.FromRgb(128, 128, 128), LightTravel));
        opaqueGroup.Children.Add(new DirectionalLight(Avalonia.Media.Color.FromRgb(48, 48, 56), new Vector3D(-0.4, 0.8, -0.3)));
        opaqueGroup.Children.Add(new DirectionalLight(Avalonia.Media.Color.FromRgb(72, 72, 72), new Vector3D(0.2, 0.3, 1)));

        // With the board hidden there are no design regions, so design dielectric layers and the
        // shadows are also skipped.
        var boards = ShowBoard
            ? model.On("Board").Select(sh => sh.Polygon).ToList()
            : new List<IReadOnlyList<Point2>>();
        // Host parts show only when the board is shown and "Host board" is not hidden.
        bool hostShown = ShowBoard && !HiddenLayers.Contains("Host board");
        var hostBoards = hostShown
            ? model.On("Host board").Select(sh => sh.Polygon).ToList() : new List<IReadOnlyList<Point2>>();

        // Scene Z of the stack top and of z = 0, the same values SceneZ gives for thickness and 0.
        double hostTop = thickness * s * zExaggeration - zShift;
        double boardBottom = -zShift;

        // Design cut-outs: drilled vias that do not reach below z = 0, holes when ShowHoles is on,
        // and milling outlines. Vias cut the board even when ShowVias is off.
        var designHoles = model.Vias.Where(v => v.Diameter > 0 && v.Z1 >= -1e-9).Select(v => Circle(v.Position, v.Diameter / 2))
            .Concat((ShowHoles ? model.Holes : new List<EvaluatedHole>()).Select(h => Circle(h.Position, h.Diameter / 2)))
            .Concat(model.On("Milling").Select(m => m.Polygon.ToList()))
            .ToList();
        var design = boards.Count == 0
            ? new List<(List<Point2>, List<List<Point2>>)>() : Regions(boards, designHoles);
        // Host drills are stored as position and diameter; only they cut the host board.
        var hostHoles = model.HostDrills.Select(h => Circle(h.Item1, h.Item2 / 2)).ToList();
        var host = hostBoards.Count == 0
            ? new List<(List<Point2>, List<List<Point2>>)>()
            : Regions(hostBoards, hostHoles);

        // Each layer uses host or design regions; layers with no regions, air-like layers (εr ≤
        // 1.0001 and no loss) and layers thinner than 1e-9 scene units are skipped.
        foreach (var layer in model.DielectricLayers)
        {
            var regions = layer.Host ? host : design;
            if (regions.Count == 0 || (layer.EpsilonR <= 1.0001 && layer.LossTangent <= 0)) continue;
            double z0 = SceneZ(layer.ZBottom);
            double z1 = SceneZ(layer.ZTop);
            if (z1 - z0 < 1e-9) continue;
            var faces = new MeshGeometry3D();
            var sides = new MeshGeometry3D();
            foreach (var region in regions)
            {
                Extrude(region, ScenePointOf, z0, z1, faces, sides);
            }
            if (Realistic)
            {
                opaqueGroup.Children.Add(Model(faces, Material(Avalonia.Media.Color.FromRgb(0x1B, 0x7F, 0x3B),
                    Avalonia.Media.Color.FromRgb(0x50, 0x70, 0x50), 25)));
                opaqueGroup.Children.Add(Model(sides, Material(Avalonia.Media.Color.FromRgb(0xB5, 0xA2, 0x5E),
                    Avalonia.Media.Colors.Black, 1)));
            }
            else
            {
                clearGroup.Children.Add(Model(faces, Material(Avalonia.Media.Color.FromArgb(0x90, 0xC8, 0xD4, 0xC8),
                    Avalonia.Media.Colors.Black, 1)));
                clearGroup.Children.Add(Model(sides, Material(Avalonia.Media.Color.FromArgb(0xA0, 0x9A, 0xA8, 0x9A),
                    Avalonia.Media.Colors.Black, 1)));
            }
        }

        // Lowest host metal Z, or 0 with no host metal; copper there is drawn hanging below its Z.
        var allMetal = model.MetalLayers.Where(l => l.Host).Select(l => l.Z).DefaultIfEmpty(0).Min();
        // Copper on the bottom-most layer (design z ≤ 0, or the lowest host layer) extends
        // downward by height, all other copper upward, so copper sits on the outside of the slab.
        // A layer at 1.6 mm spans SceneZ(1.6) to SceneZ(1.6) + height.
        foreach (var layer in model.MetalLayers)
        {
            if (HiddenLayers.Contains(layer.Name) || layer.Host && !hostShown) continue;
            double zCopper = layer.Z * s * zExaggeration - zShift;
            double z0;
            if (layer.Host)
            {
                z0 = layer.Z <= allMetal + 1e-12 ? zCopper - height : zCopper;
            }
            else
            {
                z0 = layer.Z <= 1e-12 ? zCopper - height : zCopper;
            }
            double z1 = z0 + height;
            var faces = new MeshGeometry3D();
            var sides = new MeshGeometry3D();
            // The layer's shapes are united and cut by the same holes as the board they sit on.
            foreach (var region in Regions(model.On(layer.Name).Select(sh => sh.Polygon), layer.Host ? hostHoles : designHoles))
            {
                Extrude(region, ScenePointOf, z0, z1, faces, sides);
            }

            Material material;
            if (Realistic)
            {
                material = Material(Avalonia.Media.Color.FromRgb(0xB8, 0x73, 0x33),
                    Avalonia.Media.Color.FromRgb(0xFF, 0xD2, 0xA0), 70);
            }
            else
            {
                // Outside the realistic view each layer takes the colour the openEMS writer gives
                // it.
                var (red, green, blue) = AntennaCore.OpenEms.OpenEmsModelWriter.LayerColor(layer, model);
                material = Material(Avalonia.Media.Color.FromRgb(red, green, blue), Avalonia.Media.Colors.Black, 1);
            }
            opaqueGroup.Children.Add(Model(faces, material));
            opaqueGroup.Children.Add(Model(sides, material));
        }

        // Solid bodies (user model volumes). A triangle mesh joins the board at its drawn top or
        // bottom and keeps true scale beyond it.
        double stackBottom = Math.Min(0, model.Layers.Select(l => l.ZBottom).DefaultIfEmpty(0).Min());
        // Volumes are skipped entirely when hidden, which also leaves them out of _volumeParts, so
        // none can be selected for the gizmo.
        if (ShowVolumes)
        {
            foreach (var v in model.Volumes.Where(v => hostShown || !v.Host))
            {
                var sides = new MeshGeometry3D();
                var faces = new MeshGeometry3D();
                // Mesh vertices above the stack's mid-height hang off the drawn top and those
                // below off the drawn bottom, both at true scale s. For a 0..1.6 mm stack, mid =
                // 0.8 and a vertex at z = 3.6 lands at upper + 2·s.
                if (v.Mesh is { } mesh)
                {
                    double upper = hostTop + (Realistic ? 0 : height);
                    double mid = (thickness + stackBottom) / 2;
                    double Height(double z) => z >= mid
                        ? upper + (z - thickness) * s
                        : SceneZ(stackBottom) + (z - stackBottom) * s;
                    // Vertices are a flat x, y, z array, so each third entry starts a new point.
                    var vertices = mesh.Vertices;
                    for (int i = 0; i < vertices.Length; i += 3)
                    {
                        sides.Positions.Add(ScenePointOf(vertices[i], vertices[i + 1],
                            Height(vertices[i + 2])));
                    }
                    // Face indices refer to vertices in array order, which matches the order
                    // positions were added; all triangles go into one mesh.
                    sides.TriangleIndices.AddRange(mesh.Faces);
                }
                else if (v.Cylinder is { } c)
                {
                    // A 48-sided ring is extruded along Z between the cylinder's MinZ and MaxZ.
                    var ring = (c.Circle(c.Radius, 48), new List<List<Point2>>());
                    // A solid cylinder is one extrusion; with a wall it is two end caps of wall
                    // thickness plus a ring-shaped middle section with the inner circle cut out.
                    if (c.Wall <= 0)
                    {
                        Extrude(ring, ScenePointOf, SceneZ(c.MinZ), SceneZ(c.MaxZ), sides, faces);
                    }
                    else
                    {
                        Extrude(ring, ScenePointOf, SceneZ(c.MinZ), SceneZ(c.MinZ + c.Wall), sides, faces);
                        Extrude(ring, ScenePointOf, SceneZ(c.MaxZ - c.Wall), SceneZ(c.MaxZ), sides, faces);
                        var hole = c.Circle(c.Radius - c.Wall, 48);
                        hole.Reverse();
                        Extrude((c.Circle(c.Radius, 48), new List<List<Point2>> { hole }), ScenePointOf,
                            SceneZ(c.MinZ + c.Wall), SceneZ(c.MaxZ - c.Wall), sides, faces);
                    }
                }
                else
                {
                    // Each box is extruded on its own between exaggerated Z values, unlike meshes,
                    // which keep true scale.
                    foreach (var b in v.Boxes)
                    {
                        var ring = new List<Point2>
                        {
                            new(b.MinX, b.MinY), new(b.MaxX, b.MinY), new(b.MaxX, b.MaxY), new(b.MinX, b.MaxY)
                        };
                        Extrude((ring, new List<List<Point2>>()), ScenePointOf, SceneZ(b.MinZ), SceneZ(b.MaxZ), sides, faces);
                    }
                }
                // Metal volumes are opaque; every other material is translucent and goes into the
                // clear group.
                var group = v.Material == VolumeMaterial.Metal ? opaqueGroup : clearGroup;
                GeometryModel3D body, top;
                if (v.Material == VolumeMaterial.Metal)
                {
                    var material = Realistic
                        ? Material(Avalonia.Media.Color.FromRgb(0xB4, 0xBA, 0xC4),
                            Avalonia.Media.Color.FromRgb(0xFF, 0xFF, 0xFF), 90)
                        : Material(Avalonia.Media.Color.FromRgb(0x8A, 0x90, 0x9A), Avalonia.Media.Colors.Black, 1);
                    body = Model(sides, material);
                    top = Model(faces, material);
                }
                else
                {
                    body = Model(sides,
                        Material(Avalonia.Media.Color.FromArgb(0x50, 0xE6, 0xD8, 0xA8), Avalonia.Media.Colors.Black, 1));
                    top = Model(faces,
                        Material(Avalonia.Media.Color.FromArgb(0x70, 0xC9, 0xB8, 0x80), Avalonia.Media.Colors.Black, 1));
                }
                group.Children.Add(body);
                group.Children.Add(top);
                _volumeOfMesh[sides] = v.Name;
                _volumeOfMesh[faces] = v.Name;
                if (!_volumeParts.TryGetValue(v.Name, out var parts))
                {
                    // Volumes sharing a name collect their parts in one list, so they select and
                    // move together.
                    _volumeParts[v.Name] = parts = [];
                }
                parts.Add((group, body));
                parts.Add((group, top));
                // Scene units per millimetre: across is always s; along Z it is s for meshes and
                // s·zExaggeration otherwise, matching how each was placed. Drags divide by these
                // to get millimetres.
                _volumeScale[v.Name] = (s, v.Mesh != null ? s : s * zExaggeration);
            }
        }

        Avalonia.Media.Color viaWall = Realistic ? Avalonia.Media.Color.FromRgb(0x5E, 0x3C, 0x1E) : Avalonia.Media.Color.FromRgb(0x40, 0x40, 0x40);

        // Vias whose lower end is below z = 0 are shown only while host parts are.
        foreach (var via in ShowVias ? model.Vias.Where(v => hostShown || v.Z1 >= -1e-9) : Array.Empty<EvaluatedVia>())
        {
            // Drilled vias become an open barrel with the drill radius; vias without a diameter
            // become a thin tube.
            if (via.Diameter > 0)
            {
                var barrel = Barrel(PointOf(via.Position.X, via.Position.Y, via.Z1),
                                        PointOf(via.Position.X, via.Position.Y, via.Z2),
                                        via.Diameter / 2 * s, viaWall);
                opaqueGroup.Children.Add(barrel);
            }
            else
            {
                // The tube thickness passed is 0.15 mm scaled to the scene.
                opaqueGroup.Children.Add(Tube(new[]
                {
                    PointOf(via.Position.X, via.Position.Y, via.Z1),
                    PointOf(via.Position.X, via.Position.Y, via.Z2)
                }, 0.15 * s, viaWall));
            }
        }

        // Each feed is a red tube from its start at Z1 to its stop at Z2, drawn whatever the
        // visibility settings.
        foreach (var feed in model.Feeds)
        {
            opaqueGroup.Children.Add(Tube(new[]
            {
                PointOf(feed.Start.X, feed.Start.Y, feed.Z1),
                PointOf(feed.Stop.X, feed.Stop.Y, feed.Z2)
            }, 0.2 * s, Avalonia.Media.Colors.Red));
        }

        // The floor the shadows fall on sits below the lowest host layer or volume.
        if (Realistic && boards.Count > 0)
        {
            // The floor starts at the board's bottom and is lowered to clear host layers below
            // zero and volumes below the stack.
            double floor = boardBottom;
            if (hostBoards.Count > 0)
            {
                // Lowest host dielectric bottom, or 0 when there is none.
                double lowest = model.Layers.Where(l => l.Host).Select(l => l.ZBottom).DefaultIfEmpty(0).Min();
                if (lowest < 0)
                {
                    floor = lowest * s * zExaggeration - zShift - height;
                }
            }
            if (ShowVolumes)
            {
                foreach (var v in model.Volumes.Where(v => hostShown || !v.Host))
                {
                    // A volume's lowest point is read only from its boxes; a volume without boxes
                    // counts as 0 and never lowers the floor, since stackBottom is at most 0.
                    double lowest = v.Boxes.Count > 0 ? v.Boxes.Min(b => b.MinZ) : 0;
                    if (lowest >= stackBottom) continue;
                    // Mirrors how each kind of volume was placed: meshes at true scale below the
                    // stack bottom, everything else through the exaggerated mapping.
                    double lowered = v.Mesh != null
                        ? stackBottom * s * zExaggeration - zShift + (lowest - stackBottom) * s
                        : lowest * s * zExaggeration - zShift;
                    floor = Math.Min(floor, lowered - height);
                }
            }
            // The design boards are passed for the copper shadow and design plus host boards for
            // the floor shadow; the stack top, the design bottom and the floor fill AddShadows'
            // boardTop, designBottom and boardBottom parameters.
            AddShadows(model, boards, boards.Concat(hostBoards).ToList(), ScenePointOf, s, height,
                       hostTop, boardBottom, floor, opaqueGroup, clearGroup);
        }

        // Rebuilding replaces every mesh, so the gizmo is re-centred on the new ones and any drag
        // preview is dropped.
        var lay = new Model3DGroup();
        lay.Children.Add(opaqueGroup);
        lay.Children.Add(clearGroup);
        Scene.Content = lay;
        GizmoSceneChanged();
    }

    /// <summary>The light travels away along this direction.</summary>
    private static readonly Vector3D LightTravel = new(0.6, -0.5, -0.8);

    /// <summary>Shadows for the realistic view: the board's soft shadow on a floor below it, and the
    /// first copper layer's shadow on the board's top.</summary>
    private void AddShadows(EvaluatedModel model, List<IReadOnlyList<Point2>> design, List<IReadOnlyList<Point2>> boards,
                            Func<double, double, double, Point3D> at, double s, double copper,
                            double boardTop, double designBottom, double boardBottom,
                            Model3DGroup opaque, Model3DGroup clear)
    {
        // Sideways shift of a shadow per unit of drop under LightTravel: 0.6/0.8 = 0.75 in X and
        // -0.5/0.8 = -0.625 in Y.
        double shiftX = LightTravel.X / -LightTravel.Z;
        double shiftY = LightTravel.Y / -LightTravel.Z;
        // How far the floor reaches past the board on every side.
        var boardBounds = AntennaCore.Geometry.Bounds.Of(boards.SelectMany(p => p));
        // The floor extends 30% of the board's longer side past it on every side.
        double boardSide = Math.Max(boardBounds.Width, boardBounds.Height);
        double drift = boardSide * 0.3;
        // Height of the stack top above the floor, in millimetres.
        double raise = (boardTop - boardBottom) / s;
        // The floor plate sits one and a half copper thicknesses below the floor level, in scene
        // units.
        double t = boardBottom - copper * 1.5;

        // Three blurs of decreasing radius and decreasing share of the light.
        double x0 = boardBounds.MinX - drift, y0 = boardBounds.MinY - drift, x1 = boardBounds.MaxX + drift, y1 = boardBounds.MaxY + drift;
        // An unshifted wide blur, a mid blur shifted by 3.5% of the board side, and a nearly sharp
        // shadow shifted by where light past the stack top would land.
        var bitmap = Paint(x0, y0, x1, y1, 1400, Avalonia.Media.Color.FromRgb(0xE6, 0xE8, 0xEA),
        [
            (boards, 0, 0, boardSide * 0.06, 0xA0),
            (boards, boardSide * 0.035 * shiftX, boardSide * 0.035 * shiftY, boardSide * 0.035, 0x90),
            (boards, raise * shiftX, raise * shiftY, boardSide * 0.003, 0x80)
        ]);
        var a = at(x0, y0, t);
        var b = at(x1, y1, t);
        var plate = TexturedQuad(a.X, a.Y, b.X, b.Y, t, bitmap, out _);
        // The plate gets no back material, only its front.
        plate.BackMaterial = null;
        opaque.Children.Add(plate);

        // The copper shadow is drawn only when the first metal layer has index 0, is visible, and
        // lies exactly on the drawn stack top.
        var inner = model.MetalLayers.FirstOrDefault();
        if (inner == null || inner.MetalIndex != 0 || HiddenLayers.Contains(inner.Name)
            || Math.Abs(designBottom + inner.Z * s - boardTop) >= 1e-9) return;
        var outline = AntennaCore.Geometry.Bounds.Of(design.SelectMany(p => p));
        var lines = model.On(inner.Name).Select(sh => sh.Polygon).ToList();
        // Copper thickness in millimetres, used to offset the second shadow along the light.
        double line = copper / s;
        // No background, so the texture is black with varying opacity over the board and copper.
        var lineImage = Paint(outline.MinX, outline.MinY, outline.MaxX, outline.MaxY, 1800, null,
        [
            (lines, 0, 0, Math.Max(0.08, boardSide * 0.0015), 0x70),
            (lines, line * shiftX * 4, line * shiftY * 4, Math.Max(0.03, boardSide * 0.0005), 0x60)
        ]);
        var ab = at(outline.MinX, outline.MinY, 0);
        var bb = at(outline.MaxX, outline.MaxY, 0);
        // The quad sits half a copper thickness above the stack top, inside the height of the top
        // copper.
        clear.Children.Add(TexturedQuad(ab.X, ab.Y, bb.X, bb.Y, boardTop + copper * 0.5, lineImage, out _));
    }

    /// <summary>
    /// Paints the blurred, shifted shadows of each set of polygons into a texture covering the
    /// rectangle, at most <paramref name="maxPx"/> pixels on its longer side. With a background the
    /// shadows darken it; without one they are black of varying opacity.
    /// </summary>
    private static Texture3D Paint(double x0, double y0, double x1, double y1, int maxPx, Avalonia.Media.Color? background,
                                   IEnumerable<(List<IReadOnlyList<Point2>> Polygons, double Dx, double Dy, double Blur, byte Alpha)> layers)
    {
        // k is pixels per millimetre. A 50 × 25 mm rectangle with maxPx 1400 gives k = 28, w =
        // 1400 and h = 700.
        double k = maxPx / Math.Max(x1 - x0, y1 - y0);
        int w = Math.Max(1, (int)Math.Ceiling((x1 - x0) * k));
        int h = Math.Max(1, (int)Math.Ceiling((y1 - y0) * k));
        // alpha collects the combined opacity of all layers; layer is reused as the scratch
        // coverage of the current one.
        var alpha = new double[w * h];
        var layer = new float[w * h];
        foreach (var (polygons, dx, dy, spread, level) in layers)
        {
            // NonZero fill draws overlapping polygons as a single shadow instead of cancelling
            // them.
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.SetFillRule(Avalonia.Media.FillRule.NonZero);
                foreach (var poly in polygons)
                {
                    // Each ring is cleaned first; rings with fewer than three points are dropped.
                    var ring = Clean(poly);
                    if (ring.Count < 3) continue;
                    ctx.BeginFigure(Px(ring[0]), true);
                    for (int i = 1; i < ring.Count; i++) ctx.LineTo(Px(ring[i]));
                    ctx.EndFigure(true);
                }
            }
            // Only the alpha byte (bits 24 to 31) of each drawn pixel is kept, as 0..1 coverage.
            var shadow = Pattern3DView.Draw(w, h, dc => dc.DrawGeometry(Avalonia.Media.Brushes.Black, null, geometry)).Pixels;
            for (int i = 0; i < layer.Length; i++) layer[i] = (shadow[i] >> 24) / 255f;

            // Millimetres to pixels, shifted by the layer's offset and flipped in Y because image
            // rows run downward.
            Point Px(Point2 p) => new((p.X + dx - x0) * k, (y1 - p.Y - dy) * k);
            // Half the spread in pixels; a radius of 0 skips blurring. Three box blur passes in
            // each direction smooth the edge towards a Gaussian fall-off.
            int radius = (int)Math.Round(spread * k / 2);
            for (int pass = 0; pass < 3 && radius > 0; pass++)
            {
                BoxBlur(layer, w, h, radius, true);
                BoxBlur(layer, w, h, radius, false);
            }

            double scale = level / 255.0;
            // Layers combine like independent coverings: 0.5 already there with full coverage at
            // level 0x80 gives 1 − 0.5·(1 − 0.502) ≈ 0.75.
            for (int i = 0; i < alpha.Length; i++) alpha[i] = 1 - (1 - alpha[i]) * (1 - scale * layer[i]);
        }
        var pixels = new uint[w * h];
        for (int i = 0; i < alpha.Length; i++)
        {
            if (background is { } c)
            {
                // The background, darkened where the shadow falls.
                double gap = 1 - alpha[i];
                // An opaque ARGB pixel: each channel is scaled by how much light gets through.
                pixels[i] = 0xFF000000u | (uint)(c.R * gap) << 16 | (uint)(c.G * gap) << 8 | (uint)(c.B * gap);
            }
            else
            {
                // Black in the shadow, nothing in the light.
                pixels[i] = (uint)(0xFF * alpha[i]) << 24;
            }
        }
        return new Texture3D(w, h, pixels);
    }

    /// <summary>
    /// Running-sum box blur of radius r along every row or every column, in place. Samples past the
    /// ends repeat the edge value, so the edges do not fade.
    /// </summary>
    private static void BoxBlur(float[] v, int w, int h, int r, bool horizontal)
    {
        int n = horizontal ? w : h;
        // Each line runs in parallel with its own scratch copy, taken before it is overwritten.
        Parallel.For(0, horizontal ? h : w, () => new float[n], (l, _, tmp) =>
        {
            int Index(int i) => horizontal ? l * w + i : i * w + l;
            for (int i = 0; i < n; i++) tmp[i] = v[Index(i)];
            double sum = 0;
            // Fills the starting window of 2r + 1 samples centred on index 0.
            for (int i = -r; i <= r; i++) sum += tmp[Math.Clamp(i, 0, n - 1)];
            float scale = 1f / (2 * r + 1);
            for (int i = 0; i < n; i++)
            {
                v[Index(i)] = (float)(sum * scale);
                // Slides the window one step: adds the sample entering on the right and drops the
                // one leaving on the left, both clamped to the line.
                sum += tmp[Math.Min(i + r + 1, n - 1)] - tmp[Math.Max(i - r, 0)];
            }
            return tmp;
        }, _ => { });
    }

    /// <summary>
    /// A specular layer is added only for non-black specular colours, so calls with black ignore
    /// the power.
    /// </summary>
    private static Material Material(Avalonia.Media.Color diffuse, Avalonia.Media.Color specular, double power)
    {
        var mg = new MaterialGroup();
        mg.Children.Add(new DiffuseMaterial(diffuse));
        if (specular != Colors.Black) mg.Children.Add(new SpecularMaterial(specular, power));
        return mg;
    }

    /// <summary>
    /// The mesh is frozen here, which is why ShowPreview builds new meshes rather than editing
    /// existing ones. Both sides get the same material.
    /// </summary>
    private static GeometryModel3D Model(MeshGeometry3D mesh, Material material)
    {
        mesh.Freeze();
        var model = new GeometryModel3D(mesh, material);
        model.BackMaterial = material;
        return model;
    }

    /// <summary>
    /// CircleSides points counter-clockwise starting at angle 0, without repeating the first point.
    /// </summary>
    private static List<Point2> Circle(Point2 c, double r) =>
        Enumerable.Range(0, CircleSides).Select(k => new Point2(c.X + r * Math.Cos(2 * Math.PI * k / CircleSides),
            c.Y + r * Math.Sin(2 * Math.PI * k / CircleSides))).ToList();

    /// <summary>
    /// Unites the polygons and, when there are cuts, subtracts them, at five decimal places. Each
    /// outer ring of the result comes back with its holes; islands inside holes become separate
    /// regions.
    /// </summary>
    private static List<(List<Point2> Outer, List<List<Point2>> Holes)> Regions(
        IEnumerable<IReadOnlyList<Point2>> polys, List<List<Point2>> cuts)
    {
        static PathD Path(IEnumerable<Point2> pts) => new(pts.Select(p => new PointD(p.X, p.Y)));
        var clipper = new ClipperD(5);
        clipper.AddSubject(new PathsD(polys.Where(p => p.Count >= 3).Select(Path)));
        if (cuts.Count > 0)
        {
            clipper.AddClip(new PathsD(cuts.Select(Path)));
        }
        var tree = new PolyTreeD();
        // Difference also unites the subjects, so both branches give a union of the input
        // polygons.
        clipper.Execute(cuts.Count > 0 ? ClipType.Difference : ClipType.Union, Clipper2Lib.FillRule.NonZero, tree);
        var result = new List<(List<Point2>, List<List<Point2>>)>();
        // In the tree an outer's children are its holes and a hole's children are islands, hence
        // the recursion through holes only.
        void Walk(PolyPathD node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var child = node[i];
                if (child.Polygon == null || child.Polygon.Count < 3) continue;
                var holes = new List<List<Point2>>();
                for (int h = 0; h < child.Count; h++)
                {
                    var hole = child[h];
                    if (hole.Polygon != null && hole.Polygon.Count >= 3) holes.Add(Closed(hole.Polygon));
                    Walk(hole);  // separate island lying inside a hole
                }
                result.Add((Closed(child.Polygon), holes));
            }
        }
        Walk(tree);
        return result;
    }
    private static List<Point2> Closed(PathD path) => path.Select(p => new Point2(p.x, p.y)).ToList();

    /// <summary>
    /// Triangulates an outline with holes using earcut. Every ring is cleaned to counter-clockwise;
    /// rings under three points are dropped, and an outer under three points adds nothing.
    /// </summary>
    private static void AddFace(MeshGeometry3D mesh, IReadOnlyList<Point2> outer,
        IReadOnlyList<List<Point2>> holes, Func<Point2, Point3D> map, bool up)
    {
        // A copy, since hole rings are appended to it.
        var contour = new List<Point2>(Clean(outer));
        if (contour.Count < 3) return;
        var holeStart = new List<int>();
        foreach (var hole in holes)
        {
            var h = Clean(hole);
            if (h.Count < 3) continue;
            // Earcut takes one flat point list with the start index of each hole.
            holeStart.Add(contour.Count);
            contour.AddRange(h);
        }
        var flat = new double[contour.Count * 2];
        for (int i = 0; i < contour.Count; i++)
        {
            flat[2 * i] = contour[i].X;
            flat[2 * i + 1] = contour[i].Y;
        }
        // Triangles come back as triples of indices into contour.
        var triangles = Earcut.Triangulate(flat, holeStart);
        // Positions are added after any already in the mesh, so indices are offset by the count at
        // entry.
        int offset = mesh.Positions.Count;
        foreach (var p in contour) mesh.Positions.Add(map(p));
        for (int t = 0; t + 2 < triangles.Count; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            // Twice the triangle's signed area in XY; positive means counter-clockwise.
            double cross = (contour[b].X - contour[a].X) * (contour[c].Y - contour[a].Y) -
                           (contour[b].Y - contour[a].Y) * (contour[c].X - contour[a].X);
            // Earcut's winding is not relied on. Each triangle is flipped so that, seen from +Z,
            // it is counter-clockwise for top faces and clockwise for bottom ones. This holds only
            // while map keeps the XY orientation, as ScenePointOf does with positive s.
            if ((cross > 0) != up) (b, c) = (c, b);
            mesh.TriangleIndices.Add(offset + a);
            mesh.TriangleIndices.Add(offset + b);
            mesh.TriangleIndices.Add(offset + c);
        }
    }

    private static void AddFace(MeshGeometry3D mesh, IReadOnlyList<Point2> poly, Func<Point2, Point3D> map, bool up) =>
        AddFace(mesh, poly, Array.Empty<List<Point2>>(), map, up);

    /// <summary>A region extruded between two scene heights: its top and bottom faces, then a wall
    /// along the outline and along each hole.</summary>
    private static void Extrude((List<Point2> Outer, List<List<Point2>> Holes) region,
                                Func<double, double, double, Point3D> at, double z0, double z1,
                                MeshGeometry3D faces, MeshGeometry3D sides)
    {
        // The top face faces up at z1 and the bottom face down at z0.
        AddFace(faces, region.Outer, region.Holes, p => at(p.X, p.Y, z1), true);
        AddFace(faces, region.Outer, region.Holes, p => at(p.X, p.Y, z0), false);
        // Every ring, outer and holes alike, becomes a wall of one quad per edge; each quad gets
        // four fresh positions, so walls share no vertices.
        foreach (var ring in region.Holes.Prepend(region.Outer))
        {
            var c = Clean(ring);
            for (int i = 0; i < c.Count; i++)
            {
                // The modulo closes the ring from its last point back to the first.
                var a = c[i]; var b = c[(i + 1) % c.Count];
                int n = sides.Positions.Count;
                sides.Positions.Add(at(a.X, a.Y, z0)); sides.Positions.Add(at(b.X, b.Y, z0));
                sides.Positions.Add(at(b.X, b.Y, z1)); sides.Positions.Add(at(a.X, a.Y, z1));
                sides.TriangleIndices.Add(n); sides.TriangleIndices.Add(n + 1); sides.TriangleIndices.Add(n + 2);
                sides.TriangleIndices.Add(n); sides.TriangleIndices.Add(n + 2); sides.TriangleIndices.Add(n + 3);
            }
        }
    }

    /// <summary>
    /// An open tube with no end caps, made of CircleSides quads along the line from a to b.
    /// </summary>
    private static GeometryModel3D Barrel(Point3D a, Point3D b, double radius, Avalonia.Media.Color color)
    {
        var m = new MeshGeometry3D();
        // CircleSides + 1 pairs are added so the last pair repeats the first and closes the seam.
        for (int i = 0; i <= CircleSides; i++)
        {
            double ang = 2 * Math.PI * i / CircleSides;
            var off = new Vector3D(radius * Math.Cos(ang), radius * Math.Sin(ang), 0);
            m.Positions.Add(a + off);
            m.Positions.Add(b + off);
            // Even positions lie around a and odd ones around b; each step adds the quad between
            // the previous pair and this one.
            if (i == 0) continue;
            int n = 2 * i;
            m.TriangleIndices.Add(n - 2); m.TriangleIndices.Add(n); m.TriangleIndices.Add(n - 1);
            m.TriangleIndices.Add(n - 1); m.TriangleIndices.Add(n); m.TriangleIndices.Add(n + 1);
        }
        return Model(m, Material(color, Colors.Black, 1));
    }

    /// <summary>
    /// Returns a copy without a repeated closing point, in counter-clockwise order by the sign of
    /// its shoelace sum.
    /// </summary>
    private static List<Point2> Clean(IReadOnlyList<Point2> poly)
    {
        var pts = poly.ToList();
        // A ring that repeats its first point at the end loses that copy.
        if (pts.Count > 1 && pts[0] == pts[^1]) pts.RemoveAt(pts.Count - 1);
        double signed = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            signed += a.X * b.Y - b.X * a.Y;
        }
        // A zero sum, from a degenerate ring, leaves the order as it is.
        if (signed < 0) pts.Reverse();
        return pts;
    }

    // ----- drawn gizmo ---------------------------------------------------------------------------

    private void InitGizmo()
    {
        // The overlay ignores the pointer, so presses reach the view; handles are picked by
        // HandleAt from the drawn geometry.
        _gizmo = new GizmoLayer(this) { IsHitTestVisible = false };
        AddOverlay(_gizmo);
        _valueLabel = new TextBlock
        {
            Foreground = Brushes.DimGray,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        _valueBox = new TextBox
        {
            MinWidth = 80,
            Padding = new Thickness(4, 1),
            FontSize = 12,
            MinHeight = 22,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_valueBox, "Type the move (mm) or the turn (degrees) and press Enter; Esc closes the box.");
        // Escape hides the box without applying; Enter applies the typed value.
        _valueBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                HideValueBox();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
            {
                ApplyTyped();
                e.Handled = true;
            }
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_valueLabel);
        row.Children.Add(_valueBox);
        // Hidden until a gizmo press or drag end shows it.
        _valueBorder = new Border
        {
            Child = row,
            Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF4, 0xF2)),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(2),
            IsVisible = false
        };
        _boxCanvas = new Canvas();
        _boxCanvas.Children.Add(_valueBorder);
        AddOverlay(_boxCanvas);
    }

    /// <summary>Drops the drag preview and puts the gizmo at the centre of the selected volume's
    /// bounding box, or hides it when nothing is selected.</summary>
    private void GizmoSceneChanged()
    {
        _preview = null;
        _centre = null;
        // The box is measured from the original models in _volumeParts, which hold the positions
        // from the last rebuild.
        if (_selected != null && ShowVolumes && _volumeParts.TryGetValue(_selected, out var parts))
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var part in parts)
            {
                foreach (var p in part.Model.Geometry.Positions)
                {
                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                    minZ = Math.Min(minZ, p.Z);
                    maxZ = Math.Max(maxZ, p.Z);
                }
            }
            // False when the parts have no positions, which leaves the gizmo hidden.
            if (minX <= maxX)
            {
                _centre = new Point3D((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
            }
        }
        if (_centre == null)
        {
            HideValueBox();
        }
        _gizmo?.InvalidateVisual();
    }

    /// <summary>
    /// Handles are drawn in screen space, so every camera move must redraw them.
    /// </summary>
    protected override void CameraChanged() => _gizmo?.InvalidateVisual();

    public event Action<char, double>? SliceChanged;

    /// <summary>
    /// Turns a coordinate along the slice's axis into what it should read as the slice is
    /// dragged, or <see langword="null"/> for plain 0.01 mm.
    /// </summary>
    public Func<char, double, double>? SnapSlice { get; set; }

    /// <summary>Frames a box given in board millimetres.</summary>
    public bool FocusOnBox(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Returns false until a build has set the mapping; the framed radius is half the box's
        // scene diagonal.
        if (_mmToScene is not { } P) return false;
        var a = P(x0, y0, z0);
        var b = P(x1, y1, z1);
        FocusOn(new Vector3D((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2),
            Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2) + Math.Pow(b.Z - a.Z, 2)) / 2);
        return true;
    }

    /// <summary>True when the slice tool is on and the plane has a position.</summary>
    public bool SliceShown => _sliceOn && !double.IsNaN(_sliceAt);

    /// <summary>The axis the slice plane crosses, 'X' or 'Y'.</summary>
    public char SliceAcross => _sliceAcross;

    /// <summary>The plane's position along that axis, in millimetres.</summary>
    public double SlicePosition => _sliceAt;

    /// <summary>
    /// Turning the tool on for the first time places the plane at the middle of the box along its
    /// axis, snapped. Each change raises SliceChanged, with NaN when the plane is not shown.
    /// </summary>
    public bool SliceTool
    {
        get => _sliceOn;
        set
        {
            if (_sliceOn == value) return;
            _sliceOn = value;
            // Needs a built box; before a build the plane stays without a position.
            if (_sliceOn && double.IsNaN(_sliceAt) && _sliceBox is { } b)
            {
                _sliceAt = Snapped(_sliceAcross == 'X' ? (b.X0 + b.X1) / 2 : (b.Y0 + b.Y1) / 2);
            }
            SliceMovedBy(true);
        }
    }

    /// <summary>Raised with the slice's axis when the slice is set from outside.</summary>
    public event Action<char>? SliceAxisShown;

    /// <summary>
    /// Any letter other than 'Y' means 'X'. A change of axis re-centres the plane on the box when
    /// one is known.
    /// </summary>
    public void SetSliceAxis(char across)
    {
        char next = char.ToUpperInvariant(across) == 'Y' ? 'Y' : 'X';
        if (next == _sliceAcross) return;
        _sliceAcross = next;
        if (_sliceBox is { } b)
        {
            _sliceAt = Snapped(next == 'X' ? (b.X0 + b.X1) / 2 : (b.Y0 + b.Y1) / 2);
        }
        SliceMovedBy(true);
    }

    /// <summary>
    /// Positions and shows the slice without raising <see cref="SliceChanged"/>, so setting it from
    /// elsewhere does not call back.
    /// </summary>
    public void SetSlice(char across, double at)
    {
        // Turns the tool on without checking the box, so the given position is used as is.
        _sliceAcross = char.ToUpperInvariant(across) == 'Y' ? 'Y' : 'X';
        _sliceAt = at;
        _sliceOn = true;
        SliceAxisShown?.Invoke(_sliceAcross);
        SliceMovedBy(false);
    }

    /// <summary>
    /// Without a SnapSlice function positions round to 0.01 mm: 12.3456 → 12.35.
    /// </summary>
    private double Snapped(double mm) => SnapSlice?.Invoke(_sliceAcross, mm) ?? Math.Round(mm, 2);

    private void SliceMovedBy(bool user)
    {
        _gizmo?.InvalidateVisual();
        // Only user changes reach SliceChanged; SetSlice passes false.
        if (user) SliceChanged?.Invoke(_sliceAcross, SliceShown ? _sliceAt : double.NaN);
    }

    /// <summary>
    /// The slice plane's four corners in the scene, a little wider than the simulation box and a
    /// little taller than it.
    /// </summary>
    private Point3D[]? SliceCorners(double at)
    {
        // Null before a build. The plane spans the box along its other horizontal axis and over
        // the Z range.
        if (_mmToScene is not { } P || _sliceBox is not { } b) return null;
        bool x = _sliceAcross == 'X';
        Point3D C(double u, double z) => x ? P(at, u, z) : P(u, at, z);
        double u0 = x ? b.Y0 : b.X0, u1 = x ? b.Y1 : b.X1;
        // 6% of the span per side: a 0..20 mm span gets 1.2 mm, and spans under 1 mm still get
        // 0.06 mm.
        double margin = 0.06 * Math.Max(u1 - u0, 1);
        // Scene units, not millimetres, so the plane reaches the same distance past the top and
        // bottom at every zoom and exaggeration.
        const double raised = 0.06;
        var p00 = C(u0 - margin, b.Z0); var p10 = C(u1 + margin, b.Z0);
        var p11 = C(u1 + margin, b.Z1); var p01 = C(u0 - margin, b.Z1);
        return
        [
            new(p00.X, p00.Y, p00.Z - raised), new(p10.X, p10.Y, p10.Z - raised),
            new(p11.X, p11.Y, p11.Z + raised), new(p01.X, p01.Y, p01.Z + raised)
        ];
    }

    /// <summary>
    /// Tests the point against the plane's projected quadrilateral.
    /// </summary>
    private bool SliceAtScreen(Point at) => SliceShown &&
        SliceCorners(_sliceAt) is { } s && Inside(at, s.Select(S).ToArray());

    private bool SlicePress(Point at)
    {
        if (!SliceAtScreen(at) || SliceCorners(_sliceAt) is not { } c) return false;
        // The drag is measured along the crossed axis through the plane's centre.
        _sliceC0 = new((c[0].X + c[2].X) / 2, (c[0].Y + c[2].Y) / 2, (c[0].Z + c[2].Z) / 2);
        if (AxisParam(at, _sliceC0, _sliceAcross == 'X' ? 0 : 1) is not { } t) return false;
        _sliceT0 = t;
        _sliceAt0 = _sliceAt;
        _sliceDragging = true;
        return true;
    }

    private bool SliceDragTo(Point at, KeyModifiers keys)
    {
        if (!_sliceDragging) return false;
        if (AxisParam(at, _sliceC0, _sliceAcross == 'X' ? 0 : 1) is not { } t) return true;
        // Scene distance over the scene scale gives millimetres: with s = 0.025 a move of 0.05
        // along the axis adds 2 mm.
        double mm = _sliceAt0 + (t - _sliceT0) / _sceneScale;
        // Shift snaps to half millimetres.
        _sliceAt = keys.HasFlag(KeyModifiers.Shift) ? Math.Round(mm * 2) / 2 : Snapped(mm);
        SliceMovedBy(true);
        return true;
    }

    private bool SliceDragEnd()
    {
        if (!_sliceDragging) return false;
        _sliceDragging = false;
        return true;
    }

    /// <summary>
    /// The label is centred above the top corner that appears higher on screen.
    /// </summary>
    private void DrawSlice(DrawingContext dc)
    {
        if (!SliceShown || SliceCorners(_sliceAt) is not { } c) return;
        var p = c.Select(S).ToArray();
        var geometry = new StreamGeometry();
        using (var x = geometry.Open())
        {
            x.BeginFigure(p[0], true);
            for (int k = 1; k < p.Length; k++) x.LineTo(p[k]);
            x.EndFigure(true);
        }
        dc.DrawGeometry(_sliceHover || _sliceDragging ? SliceFillHot : SliceFill, SliceEdge, geometry);
        var label = new FormattedText($"{char.ToLowerInvariant(_sliceAcross)} = {_sliceAt.ToString("0.###", CultureInfo.InvariantCulture)} mm",
            CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI, Inter, sans-serif"), 12, SliceEdge.Brush);
        // Corners 2 and 3 are the two upper ones; the smaller screen Y is higher on the screen.
        var low = p[2].Y < p[3].Y ? p[2] : p[3];
        dc.DrawText(label, new Point(low.X - label.Width / 2, low.Y - label.Height - 4));
    }

    /// <summary>
    /// A move has millimetre offsets with Axis '\0' and no degrees; a turn has zero offsets, Axis
    /// 'X', 'Y' or 'Z' and the turn in degrees.
    /// </summary>
    public readonly record struct VolumeMove(string Name, double Dx, double Dy, double Dz, char Axis, double Degrees);

    /// <summary>
    /// Index 0, 1, 2 is X, Y, Z throughout: handle axes, "XYZ" lookups and AxisBrushes follow it.
    /// </summary>
    private static readonly Vector3D[] Axes = [new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)];
    private static readonly Handle NoHandle = new(HandleKind.None, 0);
    private static readonly IBrush[] AxisBrushes = [Brushes.Red, Brushes.Green, Brushes.Blue];
    private static readonly IBrush FaceTop = new SolidColorBrush(Color.FromArgb(0xE0, 0xE6, 0xF1, 0xFB));
    private static readonly IBrush FaceSide = new SolidColorBrush(Color.FromArgb(0xE0, 0xF4, 0xF4, 0xF2));
    private static readonly IBrush FaceHot = new SolidColorBrush(Color.FromArgb(0xF0, 0xCC, 0xE4, 0xF7));
    private static readonly IPen Edge = new Pen(Brushes.Gray, 1);
    private static readonly IPen EdgeHot = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4)), 1.5);

    private static readonly IBrush SliceFill = new SolidColorBrush(Color.FromArgb(0x38, 0x00, 0x78, 0xD4));
    private static readonly IBrush SliceFillHot = new SolidColorBrush(Color.FromArgb(0x58, 0x00, 0x78, 0xD4));
    private static readonly IPen SliceEdge = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4)), 1.5);

    private enum HandleKind { None, Axis, Plane, Ring }
    /// <summary>
    /// Axis is the axis index for arrows and rings, and the plane's normal for plane handles.
    /// </summary>
    private readonly record struct Handle(HandleKind Kind, int Axis);

    private enum VolumeKind { Box, Cylinder, Body }

    /// <summary>The overlay the gizmo and the slice plane are drawn on.</summary>
    private sealed class GizmoLayer(Board3DView owner) : Control
    {
        public override void Render(DrawingContext context) => owner.DrawGizmo(context);
    }

    private Handle _hover = NoHandle;
    private Handle _active = NoHandle;
    private double _sceneScale = 1;

    /// <summary>The parameter along the axis through <paramref name="c"/> of its point closest to the
    /// screen ray, or null when the ray runs along the axis.</summary>
    private double? AxisParam(Point at, Point3D c, int axis)
    {
        // Closest point between the axis line c + t·v and the ray o + u·d; solving the two
        // perpendicularity conditions with |v| = 1 gives t = (a·y − b·x) / (b − a²).
        var (o, d) = Ray(at);
        var v = Axes[axis];
        var w = c - o;
        double a = Vector3D.DotProduct(v, d);
        double b = Vector3D.DotProduct(d, d);
        double x = Vector3D.DotProduct(v, w);
        double y = Vector3D.DotProduct(d, w);
        // b − a² is never negative for a unit axis and reaches zero when the ray is parallel to
        // the axis.
        double den = b - a * a;
        return den < 1e-6 * b ? null : (a * y - b * x) / den;
    }

    /// <summary>Where the screen ray meets the plane through <paramref name="c"/> with that axis as
    /// its normal, or null when the ray runs along the plane or the plane is behind.</summary>
    private Point3D? PlaneHit(Point at, Point3D c, int normal)
    {
        var (o, d) = Ray(at);
        var n = Axes[normal];
        double den = Vector3D.DotProduct(n, d);
        // A ray almost in the plane would hit it far away or not at all.
        if (Math.Abs(den) < 1e-4 * d.Length) return null;
        double t = Vector3D.DotProduct(n, c - o) / den;
        // Only hits in front of the ray origin count.
        return t > 0 ? o + d * t : null;
    }

    /// <summary>The clicked point's angle around the ring's axis, in degrees, measured in the same
    /// basis that <see cref="RingOnScreen"/> lays the ring out in.</summary>
    private double? RingAngle(Point at, Point3D c, int axis)
    {
        // Measured in the ring's own plane, so the angle is comparable between press and drag.
        if (PlaneHit(at, c, axis) is not { } hit) return null;
        var (u, v) = RingBasis(axis);
        var d = hit - c;
        // Counter-clockwise from u towards v, in -180..180 degrees.
        return Math.Atan2(Vector3D.DotProduct(d, v), Vector3D.DotProduct(d, u)) * 180 / Math.PI;
    }

    /// <summary>Which handle the screen point is on, tested against the handles as drawn.</summary>
    private Handle HandleAt(Point at)
    {
        // Axes are tested first, then planes, then rings, so where they overlap on screen an axis
        // wins.
        if (_centre is not { } c) return NoHandle;
        double len = HandleLength(c);
        for (int a = 0; a < 3; a++)
        {
            var (alongFrom, alongTo, tip) = AxisOnScreen(c, len, a);
            if (SegmentDistance(at, alongFrom, tip) < 8) return new(HandleKind.Axis, a);
        }
        for (int a = 0; a < 3; a++)
        {
            if (Inside(at, PlaneOnScreen(c, len, a)))
            {
                return new(HandleKind.Plane, a);
            }
        }
        for (int a = 0; a < 3; a++)
        {
            if (HasRing(a))
            {
                var ring = RingOnScreen(c, len, a);
                // The ring is tested segment by segment, within 6 pixels.
                for (int i = 0; i + 1 < ring.Length; i++)
                {
                    if (SegmentDistance(at, ring[i], ring[i + 1]) < 6) return new(HandleKind.Ring, a);
                }
            }
        }
        return NoHandle;
    }

    /// <summary>
    /// Distance from p to the segment, found by clamping the projection parameter to 0..1; a
    /// zero-length segment counts as the point a.
    /// </summary>
    private static double SegmentDistance(Point p, Point a, Point b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y;
        double wx = p.X - a.X, wy = p.Y - a.Y;
        double seg = vx * vx + vy * vy;
        // With a 0..10 segment on X and p at (15, 3), t clamps to 1 and the distance is √(25 + 9)
        // ≈ 5.83.
        double t = seg < 1e-12 ? 0 : Math.Clamp((wx * vx + wy * vy) / seg, 0, 1);
        double dx = a.X + t * vx - p.X, dy = a.Y + t * vy - p.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Even-odd ray cast: every polygon edge crossed to the right of p flips the result.
    /// </summary>
    private static bool Inside(Point p, Point[] poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    protected override bool OnPress(Point at, KeyModifiers keys)
    {
        var handle = HandleAt(at);
        // The slice plane can be grabbed only where no gizmo handle is.
        if (handle.Kind == HandleKind.None && SlicePress(at)) return true;
        if (handle.Kind == HandleKind.None || _centre is not { } c) return false;
        switch (handle.Kind)
        {
            // If the press parameter cannot be found, for example with the ray parallel to the
            // axis, the press is declined.
            case HandleKind.Axis when AxisParam(at, c, handle.Axis) is { } t: _t0 = t; break;
            case HandleKind.Plane when PlaneHit(at, c, handle.Axis) is { } h: _hit0 = h; break;
            case HandleKind.Ring when RingAngle(at, c, handle.Axis) is { } a: _angle0 = a; break;
            default: return false;
        }
        _active = handle;
        _centre0 = c;
        _moveScene = new();
        _moveMm = (0, 0, 0);
        _degrees = 0;
        _typed = null;
        // Drag state is reset so a new drag starts from zero and forgets any earlier typed value.
        Animating = true;
        // The read-only box shows the live value during the drag.
        ShowValueBox(at, readOnly: true);
        return true;
    }

    protected override void OnDragTo(Point at, KeyModifiers keys)
    {
        if (SliceDragTo(at, keys)) return;
        // Needs the selected volume to have a scale from the last build; otherwise drags do
        // nothing.
        if (_active.Kind == HandleKind.None || _selected == null || !_volumeScale.TryGetValue(_selected, out var scale)) return;
        // Moves snap to 0.01 mm, or 0.5 mm with Shift: 1.2345 becomes 1.23, or 1.0 with Shift.
        double step = keys.HasFlag(KeyModifiers.Shift) ? 0.5 : 0.01;
        double Snap(double mm) => Math.Round(mm / step) * step;
        switch (_active.Kind)
        {
            case HandleKind.Axis when AxisParam(at, _centre0, _active.Axis) is { } t:
            {
                // The Z arrow uses the vertical scale: with s = 0.025 and exaggeration 1.25 a box
                // moves 1 mm per 0.03125 scene units.
                double horizontalScale = _active.Axis == 2 ? scale.Vertical : scale.Radial;
                double along = Snap((t - _t0) / horizontalScale);
                _moveMm = (_active.Axis == 0 ? along : 0, _active.Axis == 1 ? along : 0, _active.Axis == 2 ? along : 0);
                break;
            }
            case HandleKind.Plane when PlaneHit(at, _centre0, _active.Axis) is { } h:
            {
                var drag = h - _hit0;
                // A plane handle moves across its two axes; the component along its normal stays
                // 0.
                _moveMm = (_active.Axis == 0 ? 0 : Snap(drag.X / scale.Radial),
                           _active.Axis == 1 ? 0 : Snap(drag.Y / scale.Radial),
                           _active.Axis == 2 ? 0 : Snap(drag.Z / scale.Vertical));
                break;
            }
            case HandleKind.Ring when RingAngle(at, _centre0, _active.Axis) is { } a:
            {
                double step1 = TurnStep(_active.Axis, keys);
                // Measured from where the drag began, wrapped into -180..180.
                double to = a - _angle0;
                // Wraps into -180..180: 270 becomes ((450 % 360) + 360) % 360 − 180 = −90.
                to = ((to + 180) % 360 + 360) % 360 - 180;
                // Adding 0 turns a rounded −0 into 0, so the box does not show "-0".
                _degrees = Math.Round(to / step1) * step1 + 0;
                break;
            }
            default: return;
        }
        // The preview moves by the snapped millimetres, so it jumps in the same steps as the
        // value; a turn leaves the move at zero.
        _moveScene = new(_moveMm.Dx * scale.Radial, _moveMm.Dy * scale.Radial, _moveMm.Dz * scale.Vertical);
        ShowPreview();
        UpdateValueText(at);
        _gizmo?.InvalidateVisual();
    }

    protected override void OnDragEnd(Point at)
    {
        // A slice drag only ends the slice drag.
        if (SliceDragEnd()) return;
        Animating = false;
        var kind = _active;
        _active = NoHandle;
        // The originals are restored before VolumeMoved is raised, so the scene shows the true
        // positions until the owner passes in a new model.
        RestorePreview();
        if (_selected == null) return;
        bool moved = kind.Kind == HandleKind.Ring
            ? _degrees != 0
            : _moveMm.Dx != 0 || _moveMm.Dy != 0 || _moveMm.Dz != 0;
        // Plane moves have two values and cannot be typed, so their box closes; arrow and ring
        // drags leave an editable box holding the result.
        if (kind.Kind == HandleKind.Plane)
        {
            HideValueBox();
        }
        else
        {
            // For an arrow only one component is non-zero, so the sum is that component.
            _typed = (kind, kind.Kind == HandleKind.Ring ? _degrees : _moveMm.Dx + _moveMm.Dy + _moveMm.Dz);
            ShowValueBox(at, readOnly: false);
            UpdateValueText(null);
        }
        if (moved)
        {
            // Ring axes 0, 1, 2 become 'X', 'Y', 'Z'.
            VolumeMoved?.Invoke(kind.Kind == HandleKind.Ring
                ? new VolumeMove(_selected!, 0, 0, 0, "XYZ"[kind.Axis], _degrees)
                : new VolumeMove(_selected!, _moveMm.Dx, _moveMm.Dy, _moveMm.Dz, '\0', 0));
        }
        else
        {
            // Without a move no rebuild will follow, so the restored originals are redrawn here.
            Redraw();
        }
    }

    protected override void OnHover(Point at)
    {
        // Handles win over the slice plane; redraws happen only when the hover target changes.
        var hit = HandleAt(at);
        bool face = hit.Kind == HandleKind.None && SliceAtScreen(at);
        if (hit == _hover && face == _sliceHover) return;
        _hover = hit;
        _sliceHover = face;
        // A hand cursor shows over any handle or the slice plane.
        Cursor = hit.Kind == HandleKind.None && !face ? Cursor.Default : new Cursor(StandardCursorType.Hand);
        _gizmo?.InvalidateVisual();
    }

    private void ShowPreview()
    {
        if (_selected == null || !_volumeParts.TryGetValue(_selected, out var parts)) return;
        _preview ??= [.. parts.Select(p => (p.Group, p.Model, p.Model))];
        var axis = Axes[_active.Axis];
        // Only ring drags turn; arrow and plane drags use a zero angle and only move.
        double radians = _active.Kind == HandleKind.Ring ? _degrees * Math.PI / 180 : 0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        for (int i = 0; i < _preview.Count; i++)
        {
            var (group, source, real) = _preview[i];
            // Built from the original mesh each time, so the steps of a drag do not add up.
            var clone = new GeometryModel3D(
                new MeshGeometry3D
                {
                    Positions = source.Geometry.Positions.Select(p =>
                    {
                        var v = p - _centre0;
                        // Rodrigues rotation of v about the unit axis through the drag-start
                        // centre; the move is added after turning.
                        if (radians != 0) v = v * cos + Vector3D.CrossProduct(axis, v) * sin
                            + axis * (Vector3D.DotProduct(axis, v) * (1 - cos));
                        return _centre0 + v + _moveScene;
                    }).ToList(),
                    TriangleIndices = source.Geometry.TriangleIndices,
                    TextureCoordinates = source.Geometry.TextureCoordinates
                },
                source.Material);
            clone.BackMaterial = source.BackMaterial;
            int slot = group.Children.IndexOf(real);
            if (slot >= 0) group.Children[slot] = clone;
            _preview[i] = (group, source, clone);
        }
        Redraw();
    }

    private void RestorePreview()
    {
        // Nothing to restore when no preview was built.
        if (_preview == null) return;
        foreach (var (group, source, clone) in _preview)
        {
            int slot = group.Children.IndexOf(clone);
            if (slot >= 0) group.Children[slot] = source;
        }
        _preview = null;
    }

    private void ShowValueBox(Point at, bool readOnly)
    {
        if (_valueBorder == null || _valueBox == null) return;
        _valueBox.IsReadOnly = readOnly;
        _valueBorder.IsVisible = true;
        // 18 px right of and 10 px below the pointer, kept about 150 × 30 px inside the view.
        Canvas.SetLeft(_valueBorder, Math.Min(at.X + 18, Math.Max(0, ViewSize.Width - 150)));
        Canvas.SetTop(_valueBorder, Math.Min(at.Y + 10, Math.Max(0, ViewSize.Height - 30)));
        UpdateValueText(null);
        if (!readOnly)
        {
            // Posted so the box is shown before it takes focus and selects its text.
            Dispatcher.UIThread.Post(() =>
            {
                _valueBox.Focus();
                _valueBox.SelectAll();
            });
        }
    }

    private void HideValueBox()
    {
        _typed = null;
        if (_valueBorder != null) _valueBorder.IsVisible = false;
    }

    private void UpdateValueText(Point? at)
    {
        // Three decimals, with 0 added so −0 reads as 0, in the user's culture.
        string N(double v) => (Math.Round(v, 3) + 0).ToString("0.###", CultureInfo.CurrentCulture);
        if (_valueBox == null || _valueLabel == null) return;
        // During a drag the active handle decides the text; afterwards the typed handle does.
        var handle = _active.Kind != HandleKind.None ? _active : (_typed?.Handle ?? NoHandle);
        switch (handle.Kind)
        {
            case HandleKind.Axis:
                _valueLabel.Text = "XYZ"[handle.Axis] + "";
                // Only the dragged axis is non-zero, so the sum is the move along it.
                _valueBox.Text = N(_active.Kind != HandleKind.None ? _moveMm.Dx + _moveMm.Dy + _moveMm.Dz : _typed!.Value.Amount) + " mm";
                break;
            case HandleKind.Ring:
                _valueLabel.Text = "Rot " + "XYZ"[handle.Axis];
                _valueBox.Text = N(_active.Kind != HandleKind.None ? _degrees : _typed!.Value.Amount) + "°";
                break;
            case HandleKind.Plane:
                _valueLabel.Text = handle.Axis == 0 ? "Y, Z" : handle.Axis == 1 ? "X, Z" : "X, Y";
                _valueBox.Text = handle.Axis == 0 ? N(_moveMm.Dy) + "; " + N(_moveMm.Dz) + " mm"
                               : handle.Axis == 1 ? N(_moveMm.Dx) + "; " + N(_moveMm.Dz) + " mm"
                               : N(_moveMm.Dx) + "; " + N(_moveMm.Dy) + " mm";
                break;
        }
    }

    private void ApplyTyped()
    {
        if (_typed is not { } typed || _selected == null || _valueBox == null) return;
        // Units are stripped first. "2,5" fails in a dot-decimal culture and then parses as 2.5
        // through the invariant culture.
        var text = (_valueBox.Text ?? "").Replace("mm", "").Replace("°", "").Trim();
        // On a failed parse the box returns to the last good value.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { UpdateValueText(null); return; }
        var handle = typed.Handle;
        // A typed turn of a shape that only turns in right angles is rounded to one.
        if (handle.Kind == HandleKind.Ring)
        {
            // With Shift only a body turning about Z has a step under 90, so every other typed
            // turn rounds to right angles: 100 becomes 90.
            double detent = TurnStep(handle.Axis, KeyModifiers.Shift);
            if (detent >= 90) value = Math.Round(value / 90) * 90;
        }
        // The last amount has already been applied, so only the difference is sent: after a 2 mm
        // drag, typing 5 sends 3 mm.
        double delta = value - typed.Amount;
        _typed = (handle, value);
        UpdateValueText(null);
        // The new amount is stored even when nothing is sent, so typing the same value again does
        // nothing.
        if (Math.Abs(delta) < 1e-9) return;
        VolumeMoved?.Invoke(handle.Kind == HandleKind.Ring
            ? new VolumeMove(_selected!, 0, 0, 0, "XYZ"[handle.Axis], delta)
            : new VolumeMove(_selected!, handle.Axis == 0 ? delta : 0, handle.Axis == 1 ? delta : 0,
                             handle.Axis == 2 ? delta : 0, '\0', 0));
    }

    private void DrawGizmo(DrawingContext dc)
    {
        // The slice plane is drawn even when there is no gizmo.
        DrawSlice(dc);
        if (_centre is not { } marker) return;
        var moved = _active.Kind is HandleKind.Axis or HandleKind.Plane;
        // During a move the gizmo follows the moved preview; during a turn it stays at its centre.
        var c = moved ? _centre0 + _moveScene : marker;
        double len = HandleLength(c);
        bool dragging = _active.Kind != HandleKind.None;
        bool Hot(Handle h) => h == _active || (!dragging && h == _hover);
        for (int a = 0; a < 3; a++)
        {
            var ring = new Handle(HandleKind.Ring, a);
            // Cylinders have no ring about their own axis; while dragging only the active handle
            // is drawn.
            if (!HasRing(a) || (dragging && _active != ring)) continue;
            var polyline = RingOnScreen(c, len, a);
            var rc = new StreamGeometry();
            using (var sc = rc.Open())
            {
                sc.BeginFigure(polyline[0], false);
                for (int i = 1; i < polyline.Length; i++) sc.LineTo(polyline[i]);
                sc.EndFigure(false);
            }
            dc.DrawGeometry(null, new Pen(AxisBrushes[a], Hot(ring) ? 3 : 1.5), rc);
        }
        // Planes are drawn after rings and arrows after planes, so arrows end up on top.
        for (int a = 0; a < 3; a++)
        {
            var plane = new Handle(HandleKind.Plane, a);
            if (dragging && _active != plane) continue;
            var p = PlaneOnScreen(c, len, a);
            var pc = new StreamGeometry();
            using (var sc = pc.Open())
            {
                sc.BeginFigure(p[0], true);
                for (int i = 1; i < p.Length; i++) sc.LineTo(p[i]);
                sc.EndFigure(true);
            }
            // The plane with the Z normal, the horizontal one, uses the top fill.
            dc.DrawGeometry(Hot(plane) ? FaceHot : a == 2 ? FaceTop : FaceSide, Hot(plane) ? EdgeHot : Edge, pc);
        }
        for (int a = 0; a < 3; a++)
        {
            var axisHandle = new Handle(HandleKind.Axis, a);
            if (dragging && _active != axisHandle) continue;
            var (along, alongTo, tip) = AxisOnScreen(c, len, a);
            double hot = Hot(axisHandle) ? 3 : 1.5;
            var brush = AxisBrushes[a];
            dc.DrawLine(new Pen(brush, hot), along, alongTo);
            // Arrowhead from the end of the line to the tip.
            double ux = tip.X - alongTo.X;
            double uy = tip.Y - alongTo.Y;
            double us = Math.Sqrt(ux * ux + uy * uy);
            if (us < 1e-6) continue;
            double s = Hot(axisHandle) ? 6 : 4.5;
            // Half-width of the arrowhead base, perpendicular to the axis on screen: 4.5 px, or 6
            // px when hot.
            double nx = -uy / us * s, ny = ux / us * s;
            var arrow = new StreamGeometry();
            using (var sc = arrow.Open())
            {
                sc.BeginFigure(tip, true);
                sc.LineTo(new Point(alongTo.X + nx, alongTo.Y + ny));
                sc.LineTo(new Point(alongTo.X - nx, alongTo.Y - ny));
                sc.EndFigure(true);
            }
            dc.DrawGeometry(brush, null, arrow);
            var name = new FormattedText("XYZ"[a] + "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI, Inter, sans-serif"), 11, brush);
            // The axis letter is centred 8 px beyond the tip along the axis direction.
            dc.DrawText(name, new Point(tip.X + ux / us * 8 - name.Width / 2, tip.Y + uy / us * 8 - name.Height / 2));
        }
        // A small dot marks the centre.
        dc.DrawEllipse(Brushes.White, Edge, S(c), 4, 4);
    }

    /// <summary>
    /// Points without a screen position go far off screen, so hit tests miss them and drawings from
    /// them fall outside the view.
    /// </summary>
    private Point S(Point3D p) => ToScreen(p) ?? new(-1e6, -1e6);
    /// <summary>
    /// Right-handed pairs with u × v along the axis: X uses (Y, Z), Y uses (Z, X), Z uses (X, Y).
    /// </summary>
    private static (Vector3D U, Vector3D V) RingBasis(int axis) => axis switch { 0 => (Axes[1], Axes[2]), 1 => (Axes[2], Axes[0]), _ => (Axes[0], Axes[1]) };

    /// <summary>The scene length that shows as <see cref="HandlePixels"/> on screen at the given
    /// point, so the gizmo keeps its size however far the camera is.</summary>
    private double HandleLength(Point3D c)
    {
        var (_, _, cam) = Camera.Basis();
        // Depth of the point along the camera's third basis vector, kept above zero.
        double depth = Math.Max(Vector3D.DotProduct(c - Camera.Position, cam), 1e-6);
        // Depth 2 with a focal length of 800 px gives 2 · 110 / 800 = 0.275 scene units.
        return depth * HandlePixels / Camera.Focal(Math.Max(ViewSize.Width, 1));
    }

    private const double HandlePixels = 110;

    /// <summary>An axis handle on screen: where its line starts, where the arrowhead begins, and its tip.</summary>
    private (Point Along, Point AlongTo, Point Tip) AxisOnScreen(Point3D c, double len, int axis) =>
        (S(c + Axes[axis] * (0.22 * len)), S(c + Axes[axis] * (0.78 * len)), S(c + Axes[axis] * len));

    /// <summary>
    /// A square between 30% and 50% of the handle length in the plane's two directions.
    /// </summary>
    private Point[] PlaneOnScreen(Point3D c, double len, int normal)
    {
        var (u, v) = RingBasis(normal);
        double lo = 0.30 * len, hi = 0.50 * len;
        return [S(c + u * lo + v * lo), S(c + u * hi + v * lo), S(c + u * hi + v * hi), S(c + u * lo + v * hi)];
    }

    private Point[] RingOnScreen(Point3D c, double len, int axis)
    {
        var (u, v) = RingBasis(axis);
        // The ring radius lies between the plane squares and the arrow tips.
        double r = 0.64 * len;
        // 73 points at 5° steps; the last repeats the first to close the ring.
        var p = new Point[73];
        for (int i = 0; i <= 72; i++)
        {
            double a = 2 * Math.PI * i / 72;
            p[i] = S(c + u * (r * Math.Cos(a)) + v * (r * Math.Sin(a)));
        }
        return p;
    }

    /// <summary>A body turns about Z in fifteen-degree steps, or one degree with Shift; anything
    /// else turns in right angles.</summary>
    private double TurnStep(int axis, KeyModifiers keys)
        => axis == 2 && SelectedKind() == VolumeKind.Body
            ? (keys.HasFlag(KeyModifiers.Shift) ? 1 : 15) : 90;

    /// <summary>
    /// Boxes and bodies get all three rings; cylinders get the two not on their own axis; nothing
    /// selected gets none.
    /// </summary>
    private bool HasRing(int axis)
    {
        var kind = SelectedKind();
        return kind != null && (kind == VolumeKind.Box || kind == VolumeKind.Body
            || (kind == VolumeKind.Cylinder
                && SelectedModel()?.CylinderAxis != "XYZ"[axis]));
    }

    /// <summary>
    /// A cylinder axis makes a cylinder, otherwise a mesh makes a body, otherwise a box; null when
    /// no volume matches the selection.
    /// </summary>
    private VolumeKind? SelectedKind()
    {
        var model = SelectedModel();
        return model == null ? null
            : model.CylinderAxis != null ? VolumeKind.Cylinder
            : model.Mesh != null ? VolumeKind.Body : VolumeKind.Box;
    }

    /// <summary>
    /// The first volume with the selected name; null before any model is set.
    /// </summary>
    private EvaluatedVolume? SelectedModel() =>
        _model?.Volumes.FirstOrDefault(x => x.Name == _selected);
}
