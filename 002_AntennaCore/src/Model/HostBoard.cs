using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Serialization;
using AntennaCore.Geometry;
using AntennaCore.Import;

namespace AntennaCore.Model;

/// <summary>An imported host board as one editable unit: its layer stack plus
/// its parts — shapes, vias and holes — and, once drawn, its solid mesh
/// volumes.</summary>
public class HostBoard
{
    public string Source { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Rotation { get; set; } = "0";

    /// <summary>Export time only: rectangle-tessellate the copper instead of
    /// embedding the exact polygons. New hosts default to simplified.</summary>
    public bool Simplified { get; set; } = true;

    /// <summary>The dielectric/metal layer stack.</summary>
    public ObservableCollection<StackLayer> Stackup { get; set; } = [];
    public ImportedBoard Parts { get; set; } = new();

    /// <summary>The host as solid mesh volumes. Null until there are any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ObservableCollection<VolumeDef> Volumes { get; set; }

    /// <summary>The solver metal-region prefix for a board layer name —
    /// "Host Top" for "Top".</summary>
    public const string LayerPrefix = "Host ";

    public const double PlaneArea = 20;

    public const double ViaPitch = 3;

    public static string ModelLayer(string hostLayer) => LayerPrefix + hostLayer;

    /// <summary>A host board from an imported project: grouped board rows are
    /// flattened into their parts; stackup and holes are taken as they are.</summary>
    public static HostBoard FromImport(ImportResult r, string file)
    {
        var project = r.Project;
        // A grouped board row with Parts contributes its parts instead of itself. The parts keep
        // their stored coordinates: the row's own X, Y and Rotation are not applied. A board row
        // whose Parts is null is kept as a plain shape.
        var stacked = project.Shapes.SelectMany(s => s.Kind == ShapeKind.ImportedBoard && s.Parts != null
            ? s.Parts.Shapes : [s]).ToList();
        // Top-level vias come first, then each group's vias in shape order.
        var stackVias = project.Vias.Concat(project.Shapes.Where(
            s => s.Kind == ShapeKind.ImportedBoard && s.Parts != null).SelectMany(s => s.Parts.Vias)).ToList();
        // Each group's holes follow the top-level holes, in shape order.
        var groupHoles = project.BoardRows.SelectMany(s => s.Parts!.Holes).ToList();
        // Stackup holds the project's own collection, not a copy, so edits to one show in the
        // other. Holes does too when no group contributes holes.
        return new HostBoard
        {
            Source = file,
            Stackup = project.Stackup,
            Parts = new ImportedBoard { Source = file, Shapes = new(stacked), Vias = new(stackVias),
                Holes = groupHoles.Count == 0 ? project.Holes : new(project.Holes.Concat(groupHoles)) }
        };
    }

    /// <summary>A project file (.json) as the host board.</summary>
    public static HostBoard OpenFile(string path) => FromProject(AntennaProject.Load(path), path);

    /// <summary>Builds a host straight from an already-parsed drawn project: evaluate the
    /// geometry once (layer stack + resolved shapes + vias + holes + volumes) and pour it
    /// into the HostBoard's own lists. Throws when the project does not evaluate.</summary>
    public static HostBoard FromProject(AntennaProject project, string file)
    {
        var result = GeometryBuilder.Build(project);
        var evaluated = result.Model?.WithoutHost();
        // A failed build yields a null model. The message then carries at most the first three
        // build errors.
        if (evaluated == null)
            throw new InvalidDataException(Path.GetFileName(file) + " cannot be drawn: "
                                           + string.Join("; ", result.Errors.Take(3)));
        var layout = evaluated;
        var host = new HostBoard { Source = file };

        // Every evaluated layer: metals by name, dielectrics with their material.
        foreach (var layer in layout.Layers)
            host.Stackup.Add(layer.Kind == StackKind.Metal
                ? new StackLayer { Name = layer.Name, Kind = StackKind.Metal }
                : new StackLayer
                {
                    Name = layer.Name, Kind = StackKind.Dielectric,
                    Thickness = Format9(layer.Thickness), EpsilonR = Format9(layer.EpsilonR),
                    LossTangent = Format9(layer.LossTangent)
                });
        // Shapes on the board outline or a copper layer, as polygons.
        var metals = layout.MetalLayers.ToList();
        // Matches a metal layer at that height within 1e-9. It returns the first such layer, or
        // null when none sits there.
        string ZToLayer(double z) => metals.FirstOrDefault(l => Math.Abs(l.Z - z) < 1e-9)?.Name;
        // Counts only unnamed shapes. The first unnamed shape is "Shape1" however many named
        // shapes come before it.
        int shapeIndex = 0;
        foreach (var shape in layout.Shapes.Where(s => s.Layer == "Board"
                     || metals.Any(l => l.Name == s.Layer)))
        {
            // Fewer than three points enclose no area, so such shapes are dropped.
            if (shape.Polygon.Count < 3) continue;
            // The points are absolute model coordinates, so the shape's own offset stays zero.
            host.Parts.Shapes.Add(new ShapeDef
            {
                Name = string.IsNullOrEmpty(shape.Name) ? $"Shape{++shapeIndex}" : shape.Name,
                Kind = ShapeKind.Polygon,
                Layer = shape.Layer,
                X = "0", Y = "0",
                Points = string.Join("; ",
                    shape.Polygon.Select(p => Format9(p.X) + ", " + Format9(p.Y))),
            });
        }
        foreach (var via in layout.Vias)
        {
            // A via whose ends do not sit on copper layers is skipped.
            var from = ZToLayer(via.Z2);
            var to = ZToLayer(via.Z1);
            if (from == null || to == null) continue;
            host.Parts.Vias.Add(new ViaDef
            {
                Name = via.Name, X = Format9(via.Position.X), Y = Format9(via.Position.Y),
                FromLayer = from, ToLayer = to,
                Diameter = via.Diameter > 0 ? Format9(via.Diameter) : ""
            });
        }
        foreach (var hole in layout.Holes)
            host.Parts.Holes.Add(new HoleDef
            {
                Name = hole.Name, X = Format9(hole.Position.X), Y = Format9(hole.Position.Y),
                Diameter = Format9(hole.Diameter)
            });
        // Set here because the Parts created with the host start with an empty Source.
        host.Parts.Source = file;

        // Every solid volume becomes a mesh, shifted so the top copper layer sits at zero.
        double boardZ = metals.Count > 0 ? metals.Max(l => l.Z) : 0;
        foreach (var volume in layout.Volumes)
        {
            TriangleMesh mesh;
            if (volume.Mesh != null)
                mesh = volume.Mesh;
            else if (volume.Cylinder is { } cyl)
                mesh = TriangleMesh.Cylinder(cyl.CX, cyl.CY, (cyl.MinZ + cyl.MaxZ) / 2,
                    cyl.Radius, cyl.MaxZ - cyl.MinZ, 'Z', cyl.Wall, 48);
            else
            {
                // The boxes' overall extent; a six-box cup gets its cavity cut out,
                // the wall read from the first box.
                double minX = volume.Boxes.Min(b => b.MinX), minY = volume.Boxes.Min(b => b.MinY),
                    minZ = volume.Boxes.Min(b => b.MinZ), maxX = volume.Boxes.Max(b => b.MaxX),
                    maxY = volume.Boxes.Max(b => b.MaxY), maxZ = volume.Boxes.Max(b => b.MaxZ);
                mesh = TriangleMesh.Box(minX, minY, minZ, maxX, maxY, maxZ);
                if (volume.Boxes.Count == 6)
                {
                    // Outer extent 0..10 with a wall of 1 gives a cavity of 1..9 on every axis. It
                    // is joined inverted as the inner faces.
                    double wall = volume.Boxes[0].MaxZ - volume.Boxes[0].MinZ;
                    if (wall > 0)
                    {
                        var cavity = TriangleMesh.Box(
                            minX + wall, minY + wall, minZ + wall,
                            maxX - wall, maxY - wall, maxZ - wall);
                        mesh = mesh.Join(cavity.Inverted());
                    }
                }
            }

            mesh = mesh.Transformed(0, 0, 0, -boardZ);
            // Bounds are taken after the shift, so Length, Width and Height give the mesh's
            // extent, while X, Y and Z stay 0.
            var (bMinX, bMinY, bMinZ, bMaxX, bMaxY, bMaxZ) = mesh.Bounds();
            (host.Volumes ??= new ObservableCollection<VolumeDef>()).Add(new VolumeDef
            {
                Name = volume.Name, Shape = VolumeShape.Mesh,
                Material = volume.Material, EpsilonR = Format9(volume.EpsilonR),
                LossTangent = Format9(volume.LossTangent),
                X = "0", Y = "0", Z = "0",
                Rotation = "0",
                // The box fields hold the mesh's own extent.
                Length = Format9(bMaxX - bMinX), Width = Format9(bMaxY - bMinY),
                Height = Format9(bMaxZ - bMinZ), Wall = "",
                MeshData = mesh.Encode()
            });
        }
        return host;
    }

    /// <summary>The host part name — "Host[Top]" for "Top".</summary>
    public static string PartName(string part) => "Host[" + part + "]";

    /// <summary>
    /// Rounded to 9 decimals in invariant culture with no trailing zeros: 0.1 + 0.2 gives "0.3".
    /// </summary>
    internal static string Format9(double v) => Math.Round(v, 9).ToString("0.#########", CultureInfo.InvariantCulture);

}

/// <summary>A group of imported board parts — copper shapes, vias and holes —
/// kept under one shape row.</summary>
public class ImportedBoard
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Name { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string X { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Y { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Rotation { get; set; }

    public const int GroupThreshold = 30;

    public string Source { get; set; } = "";
    public ObservableCollection<ShapeDef> Shapes { get; set; } = new();
    public ObservableCollection<ViaDef> Vias { get; set; } = new();
    public ObservableCollection<HoleDef> Holes { get; set; } = new();

    /// <summary>The drawn name of a group's part — "&lt;row&gt;[&lt;part&gt;]".</summary>
    public static string PartName(ShapeDef row, string part) => row.Name + "[" + part + "]";

    /// <summary>
    /// Any '[' marks a drawn part name. Group strips brackets from row names, so a row never
    /// matches.
    /// </summary>
    public static bool IsPart(string name) => name.Contains('[');

    /// <summary>Board outline and milling shapes.</summary>
    public static bool IsOutline(ShapeDef s) => s.Layer == "Board" || s.Kind == ShapeKind.Milling;

    /// <summary>The group's shapes under their part names; a disabled group keeps
    /// only its outlines.</summary>
    public static IEnumerable<ShapeDef> BuiltShapes(ShapeDef row)
    {
        var parts = row.Parts;
        if (parts != null)
            return parts.Shapes.Where(s => row.Enabled || IsOutline(s))
                .Select(s => s.Renamed(PartName(row, s.Name)));
        return Array.Empty<ShapeDef>();
    }

    public static IEnumerable<ViaDef> BuiltVias(ShapeDef row)
    {
        var parts = row.Parts;
        // A disabled group draws no vias or holes at all, whereas its outline shapes still draw.
        if (parts != null && row.Enabled)
            return parts.Vias.Select(v => v.Renamed(PartName(row, v.Name)));
        return Array.Empty<ViaDef>();
    }

    public static IEnumerable<HoleDef> BuiltHoles(ShapeDef row)
    {
        var parts = row.Parts;
        if (parts != null && row.Enabled)
            return parts.Holes.Select(h => h.Renamed(PartName(row, h.Name)));
        return Array.Empty<HoleDef>();
    }

    /// <summary>True when the group row is offset or rotated.</summary>
    public static bool Moved(ShapeDef row) => !Zero(row.X) || !Zero(row.Y) || !Zero(row.Rotation);

    /// <summary>
    /// Blank text counts as zero. Non-blank text that does not parse as a number, such as an
    /// equation, counts as non-zero, so the row reads as moved.
    /// </summary>
    private static bool Zero(string text) =>
        string.IsNullOrWhiteSpace(text)
        || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value == 0;

    /// <summary>Copper counts only — outlines and milling are not counted as
    /// shapes.</summary>
    public string Summary
    {
        get
        {
            // Reads, for example, "2 copper shapes, 1 via, 4 holes". The holes part is omitted
            // when there are none.
            int copper = Shapes.Count(s => !IsOutline(s));
            return $"{copper} copper shape{(copper == 1 ? "" : "s")}, " +
                   $"{Vias.Count} via{(Vias.Count == 1 ? "" : "s")}" +
                   (Holes.Count > 0 ? $", {Holes.Count} hole{(Holes.Count == 1 ? "" : "s")}" : "") +
                   (string.IsNullOrEmpty(Source) ? "" : " (from " + Path.GetFileName(Source) + ")");
        }
    }

    /// <summary>How many parts a project would add: its shapes off the board
    /// outline, its vias and its holes.</summary>
    public static int CountParts(AntennaProject p) =>
        p.Shapes.Count(s => s.Layer != "Board") + p.Vias.Count + p.Holes.Count;

    /// <summary>Moves all of the project's shapes, vias and holes into one locked
    /// group row, inserted first under a unique name.</summary>
    public static ShapeDef Group(AntennaProject project, string name, string source)
    {
        // Brackets become underscores because part names use "row[part]": "A[1]" becomes "A_1_". A
        // blank name becomes "Board".
        string baseName = string.IsNullOrWhiteSpace(name) ? "Board" : name.Replace('[', '_').Replace(']', '_').Trim();
        string unique = baseName;
        // Tries "Board", "Board_2", "Board_3" and so on. Names are checked against the shapes
        // present before they move into the group.
        for (int n = 2; project.Shapes.Any(s => s.Name == unique); n++)
            unique = $"{baseName}_{n}";

        var parts = new ImportedBoard { Source = source };
        // Iterates over a snapshot, because removing from an ObservableCollection while
        // enumerating it throws.
        foreach (var shape in project.Shapes.ToList())
        {
            project.Shapes.Remove(shape);
            parts.Shapes.Add(shape);
        }
        foreach (var via in project.Vias.ToList())
        {
            project.Vias.Remove(via);
            parts.Vias.Add(via);
        }
        foreach (var hole in project.Holes.ToList())
        {
            project.Holes.Remove(hole);
            parts.Holes.Add(hole);
        }
        var row = new ShapeDef
        {
            Name = unique, Kind = ShapeKind.ImportedBoard, Layer = "Board",
            X = "0", Y = "0", Rotation = "0", Length = "", Width = "", Radius = "",
            Locked = true, Parts = parts
        };
        // Inserted at index 0 so the group row comes first.
        project.Shapes.Insert(0, row);
        return row;
    }

    /// <summary>The inverse of <see cref="Group"/>: replaces the row by its parts in
    /// place, each baked to where the model draws it (<see cref="Baked"/>).</summary>
    public static void Ungroup(AntennaProject project, ShapeDef row, EvaluatedModel model = null)
    {
        // A row without parts is left in place unchanged.
        if (row.Parts == null) return;
        // Baked runs before the row is removed, while its name and offsets are still readable.
        var (shapes, vias, holes) = Baked(row, model);
        // A row missing from the project gives an index of -1. That is clamped to 0, so the parts
        // go to the top.
        int index = Math.Max(0, project.Shapes.IndexOf(row));
        project.Shapes.Remove(row);
        foreach (var shape in shapes)
        {
            // Mirrors BuiltShapes: in a disabled group only the outlines stay enabled.
            shape.Enabled = shape.Enabled && (row.Enabled || IsOutline(shape));
            // Min keeps the insert inside the list. Incrementing the index preserves the parts'
            // order.
            project.Shapes.Insert(Math.Min(index++, project.Shapes.Count), shape);
        }
        foreach (var via in vias)
            project.Vias.Add(via);
        foreach (var hole in holes)
            project.Holes.Add(hole);
    }

    /// <summary>The group's parts renamed "&lt;row&gt;_&lt;part&gt;". A moved group with a
    /// model takes positions from the model: shapes as drawn, vias and holes by
    /// their drawn placement; parts the model lacks are kept as they are.</summary>
    public static (List<ShapeDef> shapes, List<ViaDef> vias, List<HoleDef> holes) Baked(
        ShapeDef row, EvaluatedModel model)
    {
        var parts = row.Parts ?? new ImportedBoard();
        // Unmoved, or with no model: parts keep their stored coordinates. They are renamed with
        // "_", which IsPart does not match.
        if (!Moved(row) || model == null)
            return (parts.Shapes.Select(s => s.Renamed(row.Name + "_" + s.Name)).ToList(),
                parts.Vias.Select(v => v.Renamed(row.Name + "_" + v.Name)).ToList(),
                parts.Holes.Select(h => h.Renamed(row.Name + "_" + h.Name)).ToList());

        string P(string part) => row.Name + "_" + part;
        var shapes = new List<ShapeDef>();
        foreach (var part in parts.Shapes)
        {
            // For row "B" and part "P", takes "B[P]" and any name starting "B[P][", one per drawn
            // component. Polygons under three points are skipped.
            var built = model.Shapes.Where(s => (s.Name == PartName(row, part.Name)
                    || s.Name.StartsWith(PartName(row, part.Name) + "[", StringComparison.Ordinal))
                && s.Polygon.Count >= 3).ToList();
            if (built.Count == 0)
            {
                shapes.Add(part.Renamed(P(part.Name))); // not drawn: keep the row verbatim
                continue;
            }
            if (part.Kind == ShapeKind.Milling)
            {
                // A milled segment is the model's quad: centre, length, width and angle
                // read back from its corners.
                var pts = built[0].Polygon;
                double mcx = pts.Average(p => p.X), mcy = pts.Average(p => p.Y);
                double length = Math.Sqrt(Math.Pow(pts[1].X - pts[0].X, 2) + Math.Pow(pts[1].Y - pts[0].Y, 2));
                double width = Math.Sqrt(Math.Pow(pts[2].X - pts[1].X, 2) + Math.Pow(pts[2].Y - pts[1].Y, 2));
                double angle = Math.Atan2(pts[1].Y - pts[0].Y, pts[1].X - pts[0].X) * 180 / Math.PI;
                shapes.Add(new ShapeDef
                {
                    Name = P(part.Name), Enabled = part.Enabled, Kind = ShapeKind.Milling,
                    Layer = part.Layer,
                    X = Format6(mcx), Y = Format6(mcy),
                    Length = Format6(length), Width = Format6(width),
                    Radius = part.Radius, Rotation = Format6(angle)
                });
            }
            else
            {
                // Every drawn component becomes a polygon: a single one keeps the
                // name, several take _1, _2, …
                int extra = 0;
                foreach (var comp in built)
                {
                    // Points are stored relative to the first vertex. An anchor at (10,5) turns
                    // vertex (12,5) into "2, 0". Rotation is already in the drawn points, hence 0.
                    var anchor = comp.Polygon[0];
                    shapes.Add(new ShapeDef
                    {
                        Name = built.Count == 1 ? P(part.Name) : $"{P(part.Name)}_{++extra}", Enabled = part.Enabled,
                        Kind = ShapeKind.Polygon,
                        Layer = part.Layer,
                        X = Format6(anchor.X), Y = Format6(anchor.Y), Rotation = "0",
                        Points = string.Join("; ",
                            comp.Polygon.Select(p => Format6(p.X - anchor.X) + ", " + Format6(p.Y - anchor.Y)))
                    });
                }
            }
        }

        // Vias from model placement:
        var vias = parts.Vias.Select(v =>
        {
            // The first via with the drawn name wins. A via the model lacks keeps its stored
            // position.
            var m = model.Vias.FirstOrDefault(m => m.Name == PartName(row, v.Name));
            return m == null ? v.Renamed(P(v.Name))
                : new ViaDef
                {
                    Name = P(v.Name), X = Format6(m.Position.X), Y = Format6(m.Position.Y),
                    FromLayer = v.FromLayer, ToLayer = v.ToLayer, Diameter = v.Diameter
                };
        }).ToList();

        // Holes from model placement; the diameter stays the row's:
        var holes = parts.Holes.Select(h =>
        {
            var m = model.Holes.FirstOrDefault(m => m.Name == PartName(row, h.Name));
            return m == null ? h.Renamed(P(h.Name))
                : new HoleDef
                {
                    Name = P(h.Name), X = Format6(m.Position.X), Y = Format6(m.Position.Y),
                    Diameter = h.Diameter
                };
        }).ToList();
        return (shapes, vias, holes);
    }

    /// <summary>
    /// Adding 0d turns a negative zero from rounding, such as Math.Round(-0.0000001, 6), into +0
    /// before formatting. Values keep 6 decimals, against Format9's 9.
    /// </summary>
    internal static string Format6(double v) => (Math.Round(v, 6) + 0d).ToString("0.######", CultureInfo.InvariantCulture);

}
