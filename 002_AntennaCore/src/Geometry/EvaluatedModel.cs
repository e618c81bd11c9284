namespace AntennaCore.Geometry;

/// <summary>The output of GeometryBuilder.Build: all numeric geometry, ready for a solver.</summary>
public class EvaluatedModel
{
    /// <summary>Conducting layers, bottom to top. Includes layers located on the host board (see <see cref="HasHost"/>).</summary>
    public List<EvaluatedLayer> Layers { get; } = new();

    /// <summary>Metal layers.</summary>
    public IEnumerable<EvaluatedLayer> MetalLayers =>
        Layers.Where(l => l.Kind == AntennaCore.Model.StackKind.Metal);

    /// <summary>Dielectric layers.</summary>
    public IEnumerable<EvaluatedLayer> DielectricLayers =>
        Layers.Where(l => l.Kind == AntennaCore.Model.StackKind.Dielectric);

    /// <summary>Number of metal layers not located on the host.</summary>
    public int BoardMetalCount =>
        Layers.Count(l => l.Kind == AntennaCore.Model.StackKind.Metal && !l.Host);

    /// <summary>All geometry in 2-D layout space (millimetres). Host geometry is placed by the
    /// entry in <see cref="BoardOrigins"/> for its layer.</summary>
    public List<EvaluatedShape> Shapes { get; } = new();

    /// <summary>Serpentine endpoint of each Meander feed.</summary>
    public Dictionary<string, Point2> MeanderEnds { get; } = new(System.StringComparer.Ordinal);

    /// <summary>Terminal segments.</summary>
    public List<EvaluatedFeed> Feeds { get; } = new();

    /// <summary>Plated via geometry.</summary>
    public List<EvaluatedVia> Vias { get; } = new();

    /// <summary>Hole features, structured rather than flattened.</summary>
    public List<EvaluatedHole> Holes { get; } = new();

    /// <summary>Board-local origin for each Host layer.</summary>
    public List<(string Name, Point2 Origin)> BoardOrigins { get; } = new();

    /// <summary>Modelled 3-D solids, including the host-board material.</summary>
    public List<EvaluatedVolume> Volumes { get; } = new();

    /// <summary>Drill holes that touch Host material, as board-local (x, y) and diameter.</summary>
    public List<(Point2 Position, double Diameter)> HostDrills { get; } = new();

    /// <summary>Parameter values the model was evaluated with.</summary>
    public IReadOnlyDictionary<string, double> ParameterValues { get; init; } =
        new Dictionary<string, double>();

    /// <summary>True if any layer is a Host layer.</summary>
    public bool HasHost =>
        Layers.Any(l => l.Host);

    /// <summary>True if the named layer is the host board or a Host layer.</summary>
    public bool IsHostLayer(string layer)
        => layer == "Host board" || Layer(layer) is EvaluatedLayer l && l.Host;

    /// <summary>A model with all Host-board geometry dropped.</summary>
    public EvaluatedModel WithoutHost()
    {
        // Returns this same instance, not a copy, when there are no Host layers, no shapes on
        // "Host board" and no host volumes, so changes to the result also change this model.
        if (!HasHost && !Shapes.Any(s => s.Layer == "Host board") && !Volumes.Any(v => v.Host)) return this;
        var m = new EvaluatedModel { ParameterValues = ParameterValues };
        // Host layer names are collected once so shapes can be filtered by layer name.
        var host = Layers.Where(l => l.Host).Select(l => l.Name).ToHashSet();
        m.Layers.AddRange(Layers.Where(l => !l.Host));
        // Shapes on any Host layer and on the "Host board" pseudo-layer are both removed.
        m.Shapes.AddRange(Shapes.Where(s => !host.Contains(s.Layer) && s.Layer != "Host board"));
        // The dictionary is get-only, so entries are copied into the new model's ordinal-keyed
        // dictionary.
        foreach (var (name, end) in MeanderEnds) m.MeanderEnds[name] = end;
        m.Feeds.AddRange(Feeds);
        // Vias reaching below z = 0 go into host material and are dropped; the small tolerance
        // absorbs rounding of coordinates at zero.
        m.Vias.AddRange(Vias.Where(v => v.Z1 >= -1e-9));
        m.Holes.AddRange(Holes);
        m.BoardOrigins.AddRange(BoardOrigins);
        m.Volumes.AddRange(Volumes.Where(v => !v.Host));
        return m;
    }

    /// <summary>Total stack thickness (mm).</summary>
    public double TotalThickness => Layers.Count > 0 ? Layers.Max(l => l.ZTop) : 0;

    /// <summary>Highest relative permittivity among dielectrics (1.0 if none).</summary>
    public double MaxEpsilonR =>
        DielectricLayers.Select(l => l.EpsilonR).DefaultIfEmpty(1).Max();

    /// <summary>Finds an evaluated layer by name.</summary>
    public EvaluatedLayer? Layer(string name) => Layers.FirstOrDefault(l => l.Name == name);

    /// <summary>Shapes on a named layer.</summary>
    public IEnumerable<EvaluatedShape> On(string layer) => Shapes.Where(s => s.Layer == layer);

    /// <summary>Bounding box of the metal, or null.</summary>
    public Bounds? MetalBounds()
    {
        // Board outline, milling and host shapes are excluded so only metal counts; vias below z =
        // 0 are skipped with the same tolerance as in WithoutHost.
        var pts = Shapes.Where(s => s.Layer != "Board" && s.Layer != "Milling" && !IsHostLayer(s.Layer))
                        .SelectMany(s => s.Polygon)
                        .Concat(Feeds.SelectMany(f => new[] { f.Start, f.Stop }))
                        .Concat(Vias.Where(v => v.Z1 >= -1e-9).Select(v => v.Position))
                        .ToList();
        // Null when there are no points, so Bounds.Of never sees an empty list.
        return pts.Count > 0 ? Bounds.Of(pts) : null;
    }

    /// <summary>The solved model domain: all geometry plus the XY footprint of every modelled 3-D solid.</summary>
    public Bounds? SimulationBounds()
    {
        // Starts from AllBounds, which may be null; volume boxes add only their XY extent, and Z
        // is handled by ZRange.
        var b = AllBounds();
        foreach (var v in Volumes)
            foreach (var box in v.Boxes)
            {
                var s = new Bounds(box.MinX, box.MinY, box.MaxX, box.MaxY);
                b = b is null ? s : b.Union(s);
            }
        return b;
    }

    /// <summary>Z-extent of the layer stack unioned with every volume box.</summary>
    public (double Lo, double Hi) ZRange()
    {
        // The stack spans 0 to TotalThickness; volumes can widen it either way. With a 1.6 mm
        // stack and one box from z = -1.0 to 0.5, the result is (-1.0, 1.6).
        double lo = 0, hi = TotalThickness;
        foreach (var v in Volumes)
            foreach (var box in v.Boxes)
            {
                lo = Math.Min(lo, box.MinZ);
                hi = Math.Max(hi, box.MaxZ);
            }
        return (lo, hi);
    }

    /// <summary>Bounding box of ALL geometry, including the board outline.</summary>
    public Bounds? AllBounds()
    {
        // Unlike MetalBounds, this keeps every shape layer and every via, including those below z
        // = 0.
        var pts = Shapes.SelectMany(s => s.Polygon)
                        .Concat(Feeds.SelectMany(f => new[] { f.Start, f.Stop }))
                        .Concat(Vias.Select(v => v.Position))
                        .ToList();
        return pts.Count > 0 ? Bounds.Of(pts) : null;
    }
}
