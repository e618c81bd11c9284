/*
 * Evaluates an antenna project into a flat model of layers, shapes, feeds, vias, holes, volumes
 * and host-board parts. Build first puts every object's fields and the user parameters into one
 * formula scope. That scope's Computed hook answers drawn-edge names such as 'A.Right' or 'A.EndX'
 * by building the shape on demand. Every field goes through Number, which takes plain numbers
 * directly and otherwise evaluates the formula; on failure it appends a message and returns NaN,
 * so later steps skip NaN values instead of throwing. Order matters: the stackup must exist before
 * shapes, feeds and vias look up their layers, and board rotation must run after the shapes, vias
 * and holes it moves.
 */
using Clipper2Lib;
using AntennaCore.Expressions;
using AntennaCore.Model;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AntennaCore.Geometry;

/// <summary>
/// Turns a project into concrete geometry. Pure: no UI, no GPU.
/// </summary>
public static partial class GeometryBuilder
{
    /// <summary>
    /// Field names that DrawnField answers from a shape's built outline rather than from a stored
    /// formula. EndX and EndY exist only for meanders; the other six are edges or sizes of the
    /// outline's bounding box.
    /// </summary>
    public static readonly string[] DrawnFields =
        ["Left", "Right", "Bottom", "Top", "SizeX", "SizeY", "EndX", "EndY"];

    /// <summary>Whether a shape answers this drawn field: EndX and EndY only a meander, none the host board.</summary>
    public static bool IsAvailable(ShapeDef s, string field) =>
        DrawnFields.Contains(field) && s.Kind != ShapeKind.HostBoard && (field is not ("EndX" or "EndY") || s.Kind == ShapeKind.Meander);

    /// <summary>Number of segments in the polygon of a circle.</summary>
    public const int CircleSegments = 32;

    /// <summary>Largest number of folds a meander may have.</summary>
    public const int MaxMeanderFolds = 200;

    /// <summary>Builds all named objects; whatever cannot be built is reported in the errors.</summary>
    public static GeometryResult Build(AntennaProject project)
    {
        // Rows with blank names are dropped. Names are trimmed but expressions are kept as typed,
        // so a row named ' a ' is known in formulas as 'a'.
        List<KeyValuePair<string, string>> userParams = project.Parameters
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => new KeyValuePair<string, string>(p.Name.Trim(), p.Expression))
            .ToList();

        // The objects' own fields are formulas too (Name.X, Name.Y, Name.Length,
        // Name.Width, ...), so any other object can be driven by them, e.g.
        // "Layout.X + 5"; the drawn edges (Name.Left, Name.Right, ...) are
        // computed on demand
        List<KeyValuePair<string, string>> objectFields = [.. ObjectFields(project)];

        // One scope holds both the object fields and the user parameters, so a parameter can use
        // 'Patch.Length' and an object field can use a parameter.
        ParameterScope scope = new(objectFields.Concat(userParams));
        // The hook is set after construction because it captures the scope itself. DrawnField
        // rebuilds the shape's outline on every call, through this same scope, so 'A.Right' can
        // depend on formulas that live in the scope.
        scope.Computed = name => DrawnField(project, scope, name);
        GeometryResult result = new();
        // Only the user parameters are evaluated eagerly here, and the returned map holds one
        // message per failing parameter. Object fields are evaluated lazily when builders use
        // them, and are forced once more near the end of Build.
        IDictionary<string, string> errorEntries = scope.EvaluateAll(userParams.Select(p => p.Key));

        // A row named "this" would clash with the self reference in formulas
        foreach (string n in project.Parameters.Select(p => p.Name)
            .Concat(project.Shapes.Select(s => s.Name)).Concat(project.Feeds.Select(f => f.Name))
            .Concat(project.Vias.Select(v => v.Name)).Concat(project.Holes.Select(h => h.Name))
            .Concat(project.Volumes.Select(v => v.Name)))
        {
            // IsThis trims and ignores case, so ' This ' and 'THIS' are rejected too. A reserved
            // name only adds a message; the object is still built.
            if (IsThis(n))
            {
                result.Errors.Add("'" + n.Trim() + "' is a reserved name (in a formula, this is the object of the row): give it another name");
            }
        }

        // Parameter messages follow the reserved-name messages, each prefixed with 'Parameter '.
        result.Errors.AddRange(errorEntries.Select(e => "Parameter " + e.Value));
        // The model keeps the scope's value table, so callers can read the evaluated parameters
        // next to the geometry.
        EvaluatedModel model = new() { ParameterValues = scope.Values };

        // Before the shapes: these define the metal layers
        BuildStackup(project, model, (what, expr) => Number(scope, what, expr, result.Errors), result.Errors);

        // The topmost and bottommost metal layers are the defaults of feeds and vias
        List<EvaluatedLayer> metalNow = [.. model.MetalLayers];
        // The metal layers are listed top row first, so First is the top layer and Last the bottom
        // one. With no metal layer both defaults are empty strings.
        string topLayer = metalNow.FirstOrDefault()?.Name ?? "";
        string bottomLayer = metalNow.LastOrDefault()?.Name ?? "";
        // Disabled shapes are skipped entirely and produce no messages.
        foreach (ShapeDef s in project.AllShapes.Where(s => s.Enabled))
        {
            // Unnamed shapes are labelled by layer and kind, e.g. layer 'Top' and kind Rectangle
            // give 'Top Rectangle'. Two unnamed shapes of the same kind on the same layer share a
            // label.
            string label = string.IsNullOrEmpty(s.Name) ? $"{s.Layer} {s.Kind}" : s.Name;

            // Milled slots go on their own layer
            if (s.Kind == ShapeKind.Milling)
            {
                // A milled slot is built like any other shape and then copied onto the 'Milling'
                // layer. Its own Layer is never checked against the stackup, so a slot needs no
                // metal layer.
                EvaluatedShape? milled = BuildShape(s, label,
                    (what, expr) => Number(scope, what, expr, result.Errors), result.Errors);
                if (milled != null)
                {
                    model.Shapes.Add(new EvaluatedShape
                    {
                        Name = milled.Name, Layer = "Milling", Kind = milled.Kind,
                        Polygon = milled.Polygon, Origin = milled.Origin,
                    });
                }

                // The skip keeps milled slots out of the layer check and out of the copper shapes
                // below.
                continue;
            }

            // 'Board' is the outline layer and is accepted without a stackup entry. Any other
            // layer must be a metal layer.
            if (s.Layer != "Board")
            {
                EvaluatedLayer? onLayer = model.Layer(s.Layer);
                // The property pattern fails both for a missing layer and for a dielectric one, so
                // both cases produce the same message.
                if (onLayer is not { Kind: StackKind.Metal })
                {
                    result.Errors.Add(label + ": layer '" + s.Layer + "' is not Board or a metal layer");
                    continue;
                }
            }

            if (s.Kind == ShapeKind.Meander)
            {
                // A meander becomes several rectangles named label[1], label[2] and so on.
                // AddRange enumerates the lazy sequence at once, so its messages land in
                // result.Errors here.
                model.Shapes.AddRange(
                    BuildMeander(s, label, (what, expr) => Number(scope, what, expr, result.Errors), result.Errors));
                // The end point is stored by label, so a later meander with the same label
                // replaces it.
                Point2? meanderEnd = MeanderEnd(s, label, (what, expr) => Number(scope, what, expr, result.Errors));
                if (meanderEnd != null)
                {
                    // MeanderEnd returns null on NaN fields or fewer than one fold, and then no
                    // end is recorded.
                    model.MeanderEnds[label] = meanderEnd.Value;
                }
            }
            else
            {
                EvaluatedShape? shape = BuildShape(s, label, (what, expr) => Number(scope, what, expr, result.Errors), result.Errors);
                if (shape != null)
                {
                    model.Shapes.Add(shape);
                }
            }
        }

        // Feeds are not filtered by Enabled; every feed row is evaluated.
        foreach (FeedDef f in project.Feeds)
        {
            // In-plane on the top or the bottom is in-plane; the signal layer is
            // the feed's own, else the bottom one for 'bottom', else the top one
            FeedMode mode = f.Mode is FeedMode.InPlaneTop or FeedMode.InPlaneBottom ? FeedMode.InPlane : f.Mode;
            string feedSignal = !string.IsNullOrWhiteSpace(f.Layer) ? f.Layer
                : f.Mode == FeedMode.InPlaneBottom ? bottomLayer : topLayer;
            // Start is evaluated in every mode. In Vertical mode it is also the stop point, so X2 and Y2
            // are never read for a vertical port.
            Point2 start = new(Number(scope, f.Name + ".X", f.X, result.Errors), Number(scope, f.Name + ".Y", f.Y, result.Errors));
            Point2 stop;
            double? z1, z2;
            if (mode == FeedMode.Vertical)
            {
                // A vertical port: from the signal layer to the ground layer
                stop = start;
                // The ground side defaults to the bottom metal layer when ToLayer is blank.
                string toLayer = string.IsNullOrWhiteSpace(f.ToLayer) ? bottomLayer : f.ToLayer;
                // Z2 is the signal height and Z1 the ground height; unlike vias, they are not
                // sorted.
                z2 = MetalZ(model, f.Name, feedSignal, result.Errors);
                z1 = MetalZ(model, f.Name, toLayer, result.Errors);
                // Both heights are compared only when both layers were found, so a missing layer
                // yields only its own message.
                if (z1 != null && z2 != null && z1 == z2)
                {
                    result.Errors.Add(f.Name + ": signal and ground layer are the same");
                }
            }
            else
            {
                // In-plane: an axis-aligned line, both ends on the signal layer
                stop = new Point2(Number(scope, f.Name + ".X2", f.X2, result.Errors), Number(scope, f.Name + ".Y2", f.Y2, result.Errors));
                // The 1e-9 tolerance treats tiny differences as zero. A NaN coordinate makes its
                // comparison false, so it counts as "no change" on that axis.
                bool dx = Math.Abs(stop.X - start.X) > 1e-9, dy = Math.Abs(stop.Y - start.Y) > 1e-9;
                // Equal flags cover both failures. Example: (0,0) to (2,0) gives dx true and dy
                // false, which is accepted; (0,0) to (2,1) sets both, and (1,1) to (1,1) sets
                // neither, and both are reported.
                if (dx == dy)
                {
                    result.Errors.Add(f.Name + ": in-plane port must be a non-zero axis-aligned line");
                }

                // An in-plane port lies in one sheet, so both ends take the signal layer's height.
                z1 = z2 = MetalZ(model, f.Name, feedSignal, result.Errors);
            }

            // Only a missing layer drops the feed. A feed with the line message above is still
            // added.
            if (z1 == null || z2 == null)
            {
                continue;
            }

            model.Feeds.Add(new EvaluatedFeed
            {
                Name = f.Name, Mode = mode, Start = start, Stop = stop,
                Z1 = z1.Value, Z2 = z2.Value,
                Impedance = Number(scope, f.Name + ".Impedance", f.Impedance, result.Errors),
            });
        }

        // This counts feed rows, not feeds that were built. A project whose only feed failed to
        // place gets that feed's messages but not this one.
        if (project.Feeds.Count == 0)
        {
            result.Errors.Add("No feed defined");
        }

        // Blank From and To default to the top and bottom metal layers of the design's own
        // stackup.
        foreach (ViaDef v in project.AllVias)
        {
            double? fromZ = MetalZ(model, v.Name, string.IsNullOrWhiteSpace(v.FromLayer) ? topLayer : v.FromLayer, result.Errors);
            double? toZ = MetalZ(model, v.Name, string.IsNullOrWhiteSpace(v.ToLayer) ? bottomLayer : v.ToLayer, result.Errors);
            if (fromZ != null && toZ != null)
            {
                // A blank diameter means 0. A NaN or negative one is reported and set to 0, so the
                // via is still added.
                double diameter = string.IsNullOrWhiteSpace(v.Diameter) ? 0
                    : Number(scope, v.Name + ".Diameter", v.Diameter, result.Errors);
                if (diameter < 0 || double.IsNaN(diameter))
                {
                    result.Errors.Add(v.Name + ": Diameter must be >= 0");
                    diameter = 0;
                }

                model.Vias.Add(new EvaluatedVia
                {
                    Name = v.Name,
                    Position = new Point2(Number(scope, v.Name + ".X", v.X, result.Errors), Number(scope, v.Name + ".Y", v.Y, result.Errors)),
                    Z1 = Math.Min(fromZ.Value, toZ.Value), Z2 = Math.Max(fromZ.Value, toZ.Value), Diameter = diameter,
                });
            }
        }

        foreach (HoleDef h in project.AllHoles)
        {
            double d = Number(scope, h.Name + ".Diameter", h.Diameter, result.Errors);
            // A hole without a positive diameter is left out. A zero diameter gives no message,
            // and a failing formula was already reported by Number.
            if (d > 0 && !double.IsNaN(d))
            {
                model.Holes.Add(new EvaluatedHole
                {
                    Name = h.Name,
                    Position = new Point2(Number(scope, h.Name + ".X", h.X, result.Errors), Number(scope, h.Name + ".Y", h.Y, result.Errors)),
                    Diameter = d,
                });
            }
        }

        // Each placed board records its origin; a moved one carries its parts
        // (named "<board>[...]") to its position and rotation
        foreach (ShapeDef row in project.BoardRows)
        {
            // Parts of a placed board are found by name: each one is named '<board>[...]'.
            string owner = row.Name;
            string dx = owner + ".X", dy = owner + ".Y";
            // The '[' in the prefix keeps board 'B' from claiming the parts of a board named 'B2'.
            // The comparison is ordinal, so case matters.
            string prefix = owner + "[";

            double x = Number(scope, dx, row.X, result.Errors);
            double y = Number(scope, dy, row.Y, result.Errors);
            string rotation = owner + ".Rotation";
            double turned = Number(scope, rotation, row.Rotation, result.Errors);
            // If position or rotation fails, the board records no origin and its parts stay where
            // they were built.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(turned))
            {
                continue;
            }

            // The origin is recorded for every evaluated board, moved or not.
            model.BoardOrigins.Add((owner, new Point2(x, y)));
            // ImportedBoard.Moved decides whether the parts need transforming. Parts of an unmoved
            // board keep their built coordinates.
            if (!ImportedBoard.Moved(row))
            {
                continue;
            }

            // Parts are taken in the board's own frame: they are rotated about (0, 0) and then
            // shifted by (x, y). Example: turned = 90 sends (1, 0) to (x, y + 1).
            double angle = turned * Math.PI / 180.0;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            // IEEERemainder brings any multiple of 90 to zero, including negative ones: -270 gives
            // 0 and is a right-angle turn. 135 gives -45 and is not.
            bool axisMoved = Math.Abs(Math.IEEERemainder(turned, 90)) < 1e-9;
            Point2 Turn(Point2 p) => new(
                p.X * cos - p.Y * sin + x,
                p.X * sin + p.Y * cos + y);

            for (int i = 0; i < model.Shapes.Count; i++)
            {
                EvaluatedShape shape = model.Shapes[i];
                if (shape.Name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Each matching shape is replaced by a new object with a moved polygon and
                    // origin. IsAxisRect survives only a right-angle turn, because any other angle
                    // tilts the rectangle's sides.
                    model.Shapes[i] = new EvaluatedShape
                    {
                        Name = shape.Name, Layer = shape.Layer, Kind = shape.Kind,
                        Polygon = shape.Polygon.Select(Turn).ToList(),
                        IsAxisRect = shape.IsAxisRect && axisMoved,
                        Origin = shape.Origin is { } o ? Turn(o) : null,
                    };
                }
            }

            // Vias keep their heights; only their position is turned and shifted.
            for (int i = 0; i < model.Vias.Count; i++)
            {
                EvaluatedVia via = model.Vias[i];
                if (via.Name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    model.Vias[i] = new EvaluatedVia
                    { Name = via.Name, Position = Turn(via.Position), Z1 = via.Z1, Z2 = via.Z2, Diameter = via.Diameter };
                }
            }

            // Holes get the same treatment, position only.
            for (int i = 0; i < model.Holes.Count; i++)
            {
                EvaluatedHole hole = model.Holes[i];
                if (hole.Name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    model.Holes[i] = new EvaluatedHole
                    { Name = hole.Name, Position = Turn(hole.Position), Diameter = hole.Diameter };
                }
            }
        }

        // The host board is added after the board moves, so its shapes, vias and holes are never
        // moved by the placed boards.
        BuildHost(project, model, (what, expr) => Number(scope, what, expr, result.Errors), result.Errors);

        // 3D objects
        foreach (VolumeDef v in project.Volumes.Where(v => v.Enabled))
        {
            // Unnamed volumes share the label 'Volume', so their messages read 'Volume.X',
            // 'Volume.Length' and so on.
            string label = string.IsNullOrEmpty(v.Name) ? "Volume" : v.Name;
            string name = label + ".X", nameY = label + ".Y", nameZ = label + ".Z";
            double x = Number(scope, name, v.X, result.Errors);
            double y = Number(scope, nameY, v.Y, result.Errors);
            double z = Number(scope, nameZ, v.Z, result.Errors);

            // A triangle mesh: its bounding box, and four thin side slabs of
            // the box as its footprints
            if (v.Shape == VolumeShape.Mesh)
            {
                // A mesh volume needs encoded mesh data; without it the volume is reported and
                // skipped.
                if (string.IsNullOrEmpty(v.MeshData))
                {
                    result.Errors.Add(label + ": no mesh (add it with the STL button of the geometry toolbar)");
                    continue;
                }

                // A blank rotation means 0 and is not evaluated.
                double rotation = string.IsNullOrWhiteSpace(v.Rotation) ? 0
                    : Number(scope, label + ".Rotation", v.Rotation, result.Errors);
                // Non-dielectric volumes keep εr = 1 and tanδ = 0.
                double epsilon = 1, loss = 0;
                if (v.Material == VolumeMaterial.Dielectric)
                {
                    epsilon = Number(scope, label + ".εr", v.EpsilonR, result.Errors);
                    loss = string.IsNullOrWhiteSpace(v.LossTangent) ? 0
                        : Number(scope, label + ".tanδ", v.LossTangent, result.Errors);
                    if (epsilon < 1)
                    {
                        result.Errors.Add(label + ": εr must be at least 1");
                    }
                }

                // A NaN here came from a failing formula that Number already reported, so the
                // volume is skipped without another message.
                if (new[] { x, y, z, rotation, epsilon, loss }.Any(double.IsNaN))
                {
                    continue;
                }

                TriangleMesh mesh;
                try
                {
                    // The mesh is decoded, then rotated and shifted to (x, y, z). Only format and
                    // stream errors are caught and reported; any other exception leaves Build.
                    mesh = TriangleMesh.Decode(v.MeshData).Transformed(rotation, x, y, z);
                }
                catch (Exception ex) when (ex is FormatException or InvalidDataException or EndOfStreamException)
                {
                    result.Errors.Add(label + ": the mesh cannot be read (" + ex.Message + ")");
                    continue;
                }

                (double meshMinX, double meshMinY, double meshMinZ, double meshMaxX, double meshMaxY, double meshMaxZ) = mesh.Bounds();
                // The bounds are rounded to 6 decimal places, so values like 9.9999999999 become
                // 10 in the box and the footprints.
                meshMinX = Math.Round(meshMinX, 6);
                meshMinY = Math.Round(meshMinY, 6);
                meshMinZ = Math.Round(meshMinZ, 6);
                meshMaxX = Math.Round(meshMaxX, 6);
                meshMaxY = Math.Round(meshMaxY, 6);
                meshMaxZ = Math.Round(meshMaxZ, 6);
                // The footprint slabs are at most 1 thick, and at most a quarter of the smaller
                // horizontal size. Example: a 10 x 2 mesh gives min(1, 0.5) = 0.5; a 20 x 20 mesh
                // gives 1.
                double rim = Math.Min(1, Math.Min(meshMaxX - meshMinX, meshMaxY - meshMinY) / 4);
                // The full bounding box is the volume's box. The four full-height slabs along its
                // front, back, left and right sides are its footprints.
                model.Volumes.Add(new EvaluatedVolume
                {
                    Name = label, Material = v.Material, EpsilonR = epsilon, LossTangent = loss,
                    Mesh = mesh,
                    Boxes = [new Box3(meshMinX, meshMinY, meshMinZ, meshMaxX, meshMaxY, meshMaxZ)],
                    Footprints =
                    [
                        new Box3(meshMinX, meshMinY, meshMinZ, meshMaxX, meshMinY + rim, meshMaxZ),
                        new Box3(meshMinX, meshMaxY - rim, meshMinZ, meshMaxX, meshMaxY, meshMaxZ),
                        new Box3(meshMinX, meshMinY, meshMinZ, meshMinX + rim, meshMaxY, meshMaxZ),
                        new Box3(meshMaxX - rim, meshMinY, meshMinZ, meshMaxX, meshMaxY, meshMaxZ),
                    ],
                });
                continue;
            }

            // For a cylinder, Length is the diameter and Width is forced to equal it, so Width is
            // never evaluated.
            bool cylinder = v.Shape == VolumeShape.Cylinder;
            double length = Number(scope, label + ".Length", v.Length, result.Errors);
            double width = cylinder ? length : Number(scope, label + ".Width", v.Width, result.Errors);
            double height = Number(scope, label + ".Height", v.Height, result.Errors);
            // A blank wall means a solid volume (wall 0).
            double wall = string.IsNullOrWhiteSpace(v.Wall) ? 0
                : Number(scope, label + ".Wall", v.Wall, result.Errors);
            double eps = 1.0, loss2 = 0.0;
            if (v.Material == VolumeMaterial.Dielectric)
            {
                eps = Number(scope, label + ".εr", v.EpsilonR, result.Errors);
                loss2 = string.IsNullOrWhiteSpace(v.LossTangent) ? 0
                    : Number(scope, label + ".tanδ", v.LossTangent, result.Errors);
                if (eps < 1)
                {
                    result.Errors.Add(label + ": εr must be at least 1");
                }
            }

            // A NaN here was already reported by Number, so the volume is skipped silently.
            if (new[] { x, y, z, length, width, height, wall, eps, loss2 }.Any(double.IsNaN))
            {
                continue;
            }

            // Sizes must be positive. NaN was excluded just above, so plain comparisons are
            // enough.
            if (length <= 0 || width <= 0 || height <= 0)
            {
                result.Errors.Add(cylinder ? label + ": Length (the diameter) and Height must be > 0" : label + ": Length, Width and Height must be > 0");
                continue;
            }

            if (wall < 0)
            {
                result.Errors.Add(label + ": Wall must be >= 0");
                continue;
            }

            // Two walls must leave a gap in the smallest size. Example: 10 x 8 x 4 with wall 2
            // gives 4 >= 4, which is rejected; wall 1.9 is accepted.
            if (wall > 0 && 2 * wall >= Math.Min(length, Math.Min(width, height)))
            {
                result.Errors.Add(label + ": Wall must be less than half of the smallest size");
                continue;
            }

            // Any axis other than 'Z' gives a lying cylinder, built as a 48-segment triangle mesh.
            if (cylinder && v.CylinderAxis != 'Z')
            {
                // A cylinder lying along X or Y: a triangle mesh around its
                // axis, resting on Z, and its bounding box
                char axis = v.CylinderAxis;
                double radius = length / 2;
                // The axis is raised by one radius, so the lying cylinder rests on z instead of
                // being centred on it.
                double cz = z + radius;
                TriangleMesh mesh = TriangleMesh.Cylinder(x, y, cz, radius, height, axis, wall, 48);
                // For a lying cylinder, Height is the length along the axis and Length (the
                // diameter) is the extent in z. Any axis that is neither 'X' nor 'Z' gets the
                // Y-axis box.
                Box3 box = axis != 'X'
                    ? new Box3(x - radius, y - height / 2, z, x + radius, y + height / 2, z + length)
                    : new Box3(x - height / 2, y - radius, z, x + height / 2, y + radius, z + length);
                // A lying cylinder carries a mesh instead of a Cylinder3, and has no footprints.
                model.Volumes.Add(new EvaluatedVolume { Name = label, Material = v.Material, EpsilonR = eps, LossTangent = loss2, Boxes = [box], Mesh = mesh, CylinderAxis = axis });
                continue;
            }

            // X and Y are the centre in plan, while z is the bottom of the volume.
            double minX = x - length / 2, maxX = x + length / 2;
            double minY = y - width / 2, maxY = y + width / 2;
            double topZ = z + height;
            if (cylinder)
            {
                // A standing cylinder: its bounding box and the cylinder itself
                model.Volumes.Add(new EvaluatedVolume
                {
                    Name = label, Material = v.Material, EpsilonR = eps, LossTangent = loss2,
                    Boxes = [new Box3(minX, minY, z, maxX, maxY, topZ)],
                    Cylinder = new Cylinder3(x, y, length / 2, z, topZ, wall),
                    CylinderAxis = 'Z',
                });
                continue;
            }

            List<Box3> boxes = [];
            // A hollow box is six slabs: floor and lid at full size, two walls along X at full
            // depth, and two walls along Y fitted between them, so no slab overlaps another.
            // Example: 10 x 8 x 4 with wall 1 gives a floor from z 0 to 1, a lid from 3 to 4, side
            // walls from -5 to -4 and 4 to 5 in x, and front and back walls from -4 to 4 in x.
            // Skip(2) below takes the four side walls as footprints.
            if (wall > 0)
            {
                boxes.Add(new Box3(minX, minY, z, maxX, maxY, z + wall));
                boxes.Add(new Box3(minX, minY, topZ - wall, maxX, maxY, topZ));
                boxes.Add(new Box3(minX, minY, z + wall, minX + wall, maxY, topZ - wall));
                boxes.Add(new Box3(maxX - wall, minY, z + wall, maxX, maxY, topZ - wall));
                boxes.Add(new Box3(minX + wall, minY, z + wall, maxX - wall, minY + wall, topZ - wall));
                boxes.Add(new Box3(minX + wall, maxY - wall, z + wall, maxX - wall, maxY, topZ - wall));
            }
            else
            {
                boxes.Add(new Box3(minX, minY, z, maxX, maxY, topZ));
            }

            // A hollow box's footprints are its four side walls
            model.Volumes.Add(new EvaluatedVolume { Name = label, Material = v.Material, EpsilonR = eps, LossTangent = loss2, Boxes = boxes, Footprints = wall > 0 ? boxes.Skip(2).ToList() : null });
        }

        // Forces every object field to be evaluated once, so fields that no shape or formula asked
        // for are evaluated too. Any failure is ignored here.
        foreach ((string name, _) in objectFields)
        {
            try
            {
                scope.Get(name);
            }
            catch (ExpressionException)
            {
                // Errors of object fields are reported where they are used
            }
        }

        result.Model = model;
        return result;
    }

    /// <summary>A field's value: a plain number directly, anything else as a formula; a failing formula is reported and gives NaN.</summary>
    private static double Number(ParameterScope scope, string what, string expr, List<string> errors)
    {
        // Plain numbers skip both the 'this' rewrite and the evaluator. Example: '2.5' and '-3e-1'
        // return at once, while 'a+1' goes to the scope.
        if (PlainNumber(expr) is double value)
        {
            return value;
        }

        try
        {
            // This rewrites 'this.' to the owner taken from 'what'. Example: for what
            // 'Patch.Width', 'this.Length/2' becomes 'Patch.Length/2'.
            return scope.Eval(This(expr, what));
        }
        catch (ExpressionException ex)
        {
            // The message reads '<what>: <reason>', e.g. 'Patch.Width: ...'. NaN tells callers to
            // skip the value without reporting it again.
            errors.Add(what + ": " + ex.Message);
            return double.NaN;
        }
    }

    /// <summary>The height of a metal layer of the stackup; anything else is reported.</summary>
    private static double? MetalZ(EvaluatedModel model, string owner, string layer, List<string> errors)
    {
        // Metal layers have ZBottom equal to ZTop, and Z is that single height.
        EvaluatedLayer? found = model.Layer(layer);
        if (found is { Kind: StackKind.Metal })
        {
            return found.Z;
        }

        // A missing layer and a dielectric layer get the same message. Callers treat the null
        // result as "skip this object".
        errors.Add(owner + ": '" + layer + "' is not a metal layer of the stackup");
        return null;
    }

    /// <summary>
    /// Reads the plain corners straight off their text: "x, y" pairs separated
    /// by semicolons. True when the text is only numbers and separators;
    /// everything else (names, parameters, formulas) goes through the evaluator.
    /// </summary>
    private static bool PlainCorners(string? points, double ox, double oy, List<Point2> poly)
    {
        // An empty text returns false. The caller then tries the evaluator path, finds no vertices
        // and reports too few.
        if (string.IsNullOrEmpty(points))
        {
            return false;
        }

        ReadOnlySpan<char> text = points.AsSpan();
        const NumberStyles style = NumberStyles.Float;
        IFormatProvider culture = CultureInfo.InvariantCulture;
        // Pairs are separated by ';' and blank pairs are skipped. Example: '0,0; 10,0; 10,5;'
        // gives three corners despite the trailing semicolon.
        while (!text.IsEmpty)
        {
            int semi = text.IndexOf(';');
            ReadOnlySpan<char> pair = semi < 0 ? text : text[..semi];
            text = semi < 0 ? default : text[(semi + 1)..];
            if (pair.IsWhiteSpace())
            {
                continue;
            }

            int comma = pair.IndexOf(',');
            // A pair must have exactly one comma and two finite invariant-culture numbers.
            // Example: '1,2,3' or '0, w' fails.
            if (comma < 0 || pair[(comma + 1)..].IndexOf(',') >= 0
                || !double.TryParse(pair[..comma], style, culture, out double vx)
                || !double.TryParse(pair[(comma + 1)..], style, culture, out double vy)
                || !double.IsFinite(vx) || !double.IsFinite(vy))
            {
                // On failure the corners read so far are cleared, so the caller's evaluator path
                // starts from an empty list. Example: '0,0; w,0' adds (0,0), then clears it and
                // returns false.
                poly.Clear();
                return false;
            }

            // Corners are relative to the shape's offset. Example: offset (5, 1) and '2,3' give
            // (7, 4).
            poly.Add(new Point2(ox + vx, oy + vy));
        }

        return true;
    }

    /// <summary>The text as a number, when it is one.</summary>
    private static double? PlainNumber(string? text)
    {
        // Blank text is not a number, and callers fall back to the evaluator or to a default.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // A quick first-character test sends names to the evaluator without a parse. 'Infinity'
        // and 'NaN' start with a letter and are never taken as plain numbers here.
        char first = text.TrimStart() is { Length: > 0 } t ? t[0] : ' ';
        if (!char.IsDigit(first) && first is not ('+' or '-' or '.'))
        {
            return null;
        }

        // TryParse allows surrounding whitespace and exponents, e.g. ' 1e3 ' gives 1000. Text like
        // '-x' passes the first test but fails here, and an infinite result such as '1e999' is
        // also left to the evaluator.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value) ? value : null;
    }

    /// <summary>The row called 'this', whatever the case and spaces around it.</summary>
    public static bool IsThis(string? name) => string.Equals(name?.Trim(), "this", StringComparison.OrdinalIgnoreCase);

    /// <summary>A formula with 'this' points at its own row.</summary>
    internal static string This(string expr, string what)
    {
        // The search is ordinal, so 'This.X' is left unchanged, and text without 'this' skips the
        // regex entirely.
        if (string.IsNullOrEmpty(expr) || !expr.Contains("this", StringComparison.Ordinal))
        {
            return expr;
        }

        // The owner is everything before the last dot of 'what', so 'A.B.X' gives owner 'A.B'. An
        // empty 'what', or a dot in first place, leaves the formula unchanged.
        int dot = what.LastIndexOf('.');
        // 'this.' is replaced only when no letter, digit, '_', '.' or ']' stands before it.
        // Example: for what 'Feed1.X2', 'this.X + 3' becomes 'Feed1.X + 3', while 'Athis.X' and
        // 'B.this.X' stay as written.
        return dot <= 0
            ? expr
            : Regex.Replace(expr, @"(?<![A-Za-z0-9_.\]])this\.", what[..dot] + ".");
    }

    /// <summary>What a shape's drawn outline has at this edge or dimension.</summary>
    private static double? DrawnField(AntennaProject project, ParameterScope scope, string name)
    {
        // Names without a dot, or with a dot in first place, are not handled here and give null.
        int dot = name.LastIndexOf('.');
        if (dot <= 0)
        {
            return null;
        }

        string owner = name[..dot];
        string which = name[(dot + 1)..];
        if (!DrawnFields.Contains(which))
        {
            return null;
        }

        // Only top-level project shapes are searched, by trimmed name, taking the first match.
        // Enabled is not checked, so a disabled shape still answers.
        ShapeDef? s = project.Shapes.FirstOrDefault(x => x.Name.Trim() == owner);
        if (s == null)
        {
            return null;
        }

        // "Layout.EndX": where the meander lands
        if (which is "EndX" or "EndY")
        {
            // EndX and EndY need a meander. Asking them of another kind is a formula error, not
            // null.
            if (s.Kind != ShapeKind.Meander)
            {
                throw new ExpressionException(owner + " is not a meander: only a meander has an end (EndX, EndY)");
            }

            // The eval used here throws, so a failing meander field fails the formula that asked.
            // A null end (NaN fields or fewer than one fold) becomes 'cannot be drawn'.
            return MeanderEnd(s, owner, (what, expr) => scope.Eval(This(expr, what))) is { } end
                ? which == "EndX" ? end.X : end.Y
                : throw new ExpressionException(owner + " cannot be drawn");
        }

        List<string> errors = [];
        List<Point2> pts = [];
        switch (s.Kind)
        {
            case ShapeKind.HostBoard:
                // The host board gives no edges; a formula asking for them fails with this
                // message.
                throw new ExpressionException(owner + " is the host board: it has no drawn edges");
            case ShapeKind.ImportedBoard:
                // An imported board's edges are the bounds of its enabled, non-outline parts.
                // Those parts are built in the board's own frame, and their messages go to a local
                // list.
                foreach (ShapeDef part in ImportedBoard.BuiltShapes(s).Where(p => p.Enabled && !ImportedBoard.IsOutline(p)))
                {
                    pts.AddRange(DrawnPoints(part, part.Name, (what, expr) => scope.Eval(This(expr, what)), errors));
                }

                // Placed at the board's position and rotation
                double tx = scope.Eval(This(s.X, "")), ty = scope.Eval(This(s.Y, ""));
                // The board's position and rotation are evaluated with an empty 'what', so 'this.'
                // in them is not rewritten. Rotation defaults to 0.
                double turn = scope.Eval(This(Or(s.Rotation, "0"), "")) * Math.PI / 180.0;
                // The same rotate-then-shift as the board move in Build, so edges match where the
                // parts end up.
                pts = [.. pts.Select(p => new Point2(p.X * Math.Cos(turn) - p.Y * Math.Sin(turn) + tx,
                    p.X * Math.Sin(turn) + p.Y * Math.Cos(turn) + ty))];
                break;
            default:
                // Every other kind is built directly, milled slots included. Meanders contribute
                // the points of all their pieces.
                pts.AddRange(DrawnPoints(s, owner, (what, expr) => scope.Eval(This(expr, what)), errors));
                break;
        }

        // With no points, the first collected message, if any, explains why.
        if (pts.Count == 0)
        {
            throw new ExpressionException(owner + " cannot be drawn" + (errors.Count > 0 ? ": " + errors[0] : ""));
        }

        // The edges of the outline as drawn: a rotated shape's edges are those
        // of its rotated outline
        Bounds box = Bounds.Of(pts);
        // The edges are those of the bounding box of the rotated outline. Example: a 10 x 4
        // rectangle at (0,0) turned 90 degrees has corners at (±2, ±5), so Left is -2, Right 2,
        // SizeX 4 and SizeY 10. The '_' arm is SizeY, because the name was checked against
        // DrawnFields and EndX and EndY returned earlier.
        return which switch
        {
            "Left" => box.MinX,
            "Right" => box.MaxX,
            "Bottom" => box.MinY,
            "Top" => box.MaxY,
            "SizeX" => box.MaxX - box.MinX,
            _ => box.MaxY - box.MinY,
        };
    }

    /// <summary>The points the shape draws itself at: a meander's are those of all its pieces.</summary>
    private static IEnumerable<Point2> DrawnPoints(ShapeDef s, string label, Func<string, string, double> eval, List<string> errors)
        => s.Kind != ShapeKind.Meander
            ? BuildShape(s, label, eval, errors)?.Polygon ?? []
            : BuildMeander(s, label, eval, errors).SelectMany(x => x.Polygon);

    /// <summary>Where the last leg of a meander stops: the next meander can start there.</summary>
    private static Point2? MeanderEnd(ShapeDef s, string label, Func<string, string, double> eval)
    {
        // The defaults match BuildMeander (Pitch 1, Rotation 0, Folds 1), so the end lines up with
        // the drawn pieces.
        double x = eval(label + ".X", s.X), y = eval(label + ".Y", s.Y);
        double pitch = eval(label + ".Pitch", Or(s.Pitch, "1"));
        double length = eval(label + ".Length", s.Length), width = eval(label + ".Width", s.Width);
        double rotation = eval(label + ".Rotation", Or(s.Rotation, "0"));
        // Folds are rounded the same way as in BuildMeander, half away from zero, e.g. 2.5 becomes
        // 3.
        int folds = (int)Math.Round(eval(label + ".Folds", Or(s.Folds, "1")), MidpointRounding.AwayFromZero);
        // Only NaN fields and fewer than one fold give null; the upper fold limit is not checked
        // here.
        if (new[] { x, y, pitch, length, width, rotation }.Any(double.IsNaN) || folds < 1)
        {
            return null;
        }

        // The last leg runs at x + Width/2 + Folds x Pitch; it ends at y + Length
        // after an odd fold count, back at y after an even one
        Point2 end = new(x + width / 2 + folds * pitch, y + (folds % 2 == 1 ? length : 0));
        return end.Rotate(new Point2(x, y), rotation);
    }

    /// <summary>
    /// Validates the stackup rows and then assigns heights. Every problem is reported, and the
    /// layers are built anyway, so later lookups still find them.
    /// </summary>
    private static void BuildStackup(AntennaProject project, EvaluatedModel model,
        Func<string, string, double> eval, List<string> errors)
    {
        ObservableCollection<StackLayer> stack = project.Stackup;
        // At least one dielectric and one metal row are required.
        if (!stack.Any(l => l.Kind == StackKind.Dielectric))
        {
            errors.Add("Stackup needs at least one dielectric layer");
        }

        if (!stack.Any(l => l.Kind == StackKind.Metal))
        {
            errors.Add("Stackup needs at least one metal layer");
        }

        // Names are grouped exactly as written, so 'Top' and 'top' are different names.
        foreach (IGrouping<string, StackLayer> dup in stack.GroupBy(l => l.Name).Where(g => g.Count() > 1))
        {
            errors.Add("Stackup: layer name '" + dup.Key + "' is used more than once");
        }

        // The names 'Board', 'Host board' and 'Milling' are taken by outline and slot layers that
        // shapes are placed on.
        if (stack.Any(l => l.Name == "Board"))
        {
            errors.Add("Stackup: 'Board' is reserved for the board outline");
        }

        if (stack.Any(l => l.Name == "Host board"))
        {
            errors.Add("Stackup: 'Host board' is reserved for the outline of the host board");
        }

        if (stack.Any(l => l.Name == "Milling"))
        {
            errors.Add("Stackup: 'Milling' is reserved for the milled slots");
        }

        // Two metal rows next to each other would sit at the same height, because metal adds no
        // thickness.
        for (int i = 1; i < stack.Count; i++)
        {
            if (stack[i].Kind == StackKind.Metal && stack[i - 1].Kind == StackKind.Metal)
            {
                errors.Add($"Stackup: metal layers '{stack[i - 1].Name}' and '{stack[i].Name}' need a dielectric between them");
            }
        }

        // Built from the last row of the stackup (at z = 0) upwards, then put
        // back into the stackup's order
        List<EvaluatedLayer> layers = [];
        // The bottom row sits at z = 0 and heights grow upwards.
        double z = 0;
        // MetalIndex counts down from the number of metal rows, so the bottom metal gets the
        // highest index and the top metal gets 0. Example: [Top metal, Core 1.6, Bottom metal]
        // gives Bottom at z 0 with index 1, Core from 0 to 1.6, and Top at 1.6 with index 0.
        int metalIndex = stack.Count(l => l.Kind == StackKind.Metal);
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            StackLayer sl = stack[i];
            if (sl.Kind == StackKind.Metal)
            {
                layers.Add(new EvaluatedLayer { Name = sl.Name, Kind = StackKind.Metal, ZBottom = z, ZTop = z, MetalIndex = --metalIndex });
                continue;
            }

            // A failing or non-positive thickness is reported and taken as 0, so the layers above
            // it collapse onto it instead of being lost.
            double thickness = eval(sl.Name + " thickness", sl.Thickness);
            if (!(thickness > 0))
            {
                errors.Add(sl.Name + ": thickness must be > 0");
                thickness = 0;
            }

            // Rounding to 9 decimals keeps sums such as 0.1 + 0.2 at exactly 0.3, so metal heights
            // compare equal where they should.
            double top = Math.Round(z + thickness, 9);
            layers.Add(new EvaluatedLayer
            {
                Name = sl.Name, Kind = StackKind.Dielectric, ZBottom = z, ZTop = top,
                EpsilonR = eval(sl.Name + " εr", sl.EpsilonR), LossTangent = eval(sl.Name + " tanδ", sl.LossTangent),
            });
            z = top;
        }

        // Reversing puts the layers back into stackup order, top row first.
        layers.Reverse();
        model.Layers.AddRange(layers);
    }

    /// <summary>The area of a polygon.</summary>
    internal static double PolyArea(IReadOnlyList<Point2> p)
    {
        // Shoelace formula; the absolute value makes the winding direction irrelevant. Example:
        // the square (0,0), (2,0), (2,2), (0,2) sums to 8, so its area is 4. An empty list gives
        // 0.
        double twice = 0;
        for (int i = 0; i < p.Count; i++)
        {
            Point2 b = p[(i + 1) % p.Count];
            twice += p[i].X * b.Y - b.X * p[i].Y;
        }

        return Math.Abs(twice / 2);
    }

    /// <summary>
    /// Converts the model's points into a Clipper2 path for union, intersection and area.
    /// </summary>
    internal static PathD ToPathD(IReadOnlyList<Point2> poly) => new(poly.Select(q => new PointD(q.X, q.Y)));

    /// <summary>A small piece of copper (under 20 mm²), not the host board's outline.</summary>
    internal static bool SlotSmall(EvaluatedShape s) => s.Layer != "Host board" && PolyArea(s.Polygon) < HostBoard.PlaneArea;

    /// <summary>
    /// Adds the host board below the design: its stackup, enabled copper and outline shapes, mesh
    /// volumes, drills and vias, all mapped by ToBoard. It returns without host parts when the host
    /// is disabled, when its placement fails to evaluate, or when its stackup has no copper. In the
    /// last case, the host layers already added stay in the model.
    /// </summary>
    private static void BuildHost(AntennaProject project, EvaluatedModel model, Func<string, string, double> eval, List<string> errors)
    {
        HostBoard? host = project.Host;
        if (host == null || !host.Enabled)
        {
            return;
        }

        // Blank placement fields default to 0.
        double px = eval("Host.X", Or(host.X, "0")), py = eval("Host.Y", Or(host.Y, "0"));
        double rot = eval("Host.Rotation", Or(host.Rotation, "0"));
        // Failing placement was already reported by the eval passed in, so the host is dropped
        // silently.
        if (double.IsNaN(px) || double.IsNaN(py) || double.IsNaN(rot))
        {
            return;
        }

        // Design space -> the host board's own space: move to its origin, then
        // undo its rotation
        double angle = -rot * Math.PI / 180.0, cos = Math.Cos(angle), sin = Math.Sin(angle);
        // True for multiples of 90 degrees, as in the board move in Build. Only then can host
        // rectangles stay marked axis-aligned.
        bool axisAligned = Math.Abs(Math.IEEERemainder(rot, 90)) < 1e-9;
        // Shifts by the host position, turns by -rot, and rounds to 9 decimals. Example: host at
        // (10, 0) with rot 90 maps (10, 5) to (5, 0).
        Point2 ToBoard(Point2 h)
        {
            double vx = h.X - px, vy = h.Y - py;
            return new Point2(Math.Round(vx * cos - vy * sin, 9), Math.Round(vx * sin + vy * cos, 9));
        }

        // The host board's stackup hangs below z = 0; its copper layers are
        // numbered after the design's own
        Dictionary<string, double> metalZ = new(StringComparer.Ordinal);
        // The host stackup starts at z = 0, where the design's bottom row sits, and grows
        // downwards.
        double z = 0;
        // Host copper is numbered after the design's metal layers. Example: with two design
        // metals, the host's get 2, 3 and so on.
        int metalIndex = model.MetalLayers.Count();
        string? firstMetal = null, lastMetal = null;
        foreach (StackLayer layer in host.Stackup)
        {
            // Host row names become model layer names through HostBoard.ModelLayer. A clash with
            // any layer already in the model is reported, and that row is skipped without changing
            // z.
            string name = HostBoard.ModelLayer(layer.Name);
            if (model.Layer(name) != null)
            {
                errors.Add("Host board: the layer name '" + name + "' is used twice");
            }
            else if (layer.Kind == StackKind.Metal)
            {
                model.Layers.Add(new EvaluatedLayer { Name = name, Kind = StackKind.Metal, ZBottom = z, ZTop = z, MetalIndex = metalIndex++, Host = true });
                // metalZ is keyed by the host's own row name, because host parts refer to their
                // layers by those names.
                metalZ[layer.Name] = z;
                // In host stackup order, the first copper is the top and the last is the bottom.
                // These are the defaults for host vias.
                firstMetal ??= layer.Name;
                lastMetal = layer.Name;
            }
            else
            {
                // A failing or non-positive thickness is reported and the row is skipped, so z
                // does not move.
                double thickness = eval("Host " + layer.Name + " thickness", layer.Thickness);
                if (!(thickness > 0))
                {
                    errors.Add("Host board, " + layer.Name + ": thickness must be > 0");
                }
                else
                {
                    // Example: host rows [Cu, FR4 1.6, Cu] give Cu at 0, FR4 from -1.6 to 0, and
                    // Cu at -1.6.
                    double bottom = Math.Round(z - thickness, 9);
                    model.Layers.Add(new EvaluatedLayer
                    {
                        Name = name, Kind = StackKind.Dielectric, ZBottom = bottom, ZTop = z, Host = true, Outline = "Host board",
                        EpsilonR = eval("Host " + layer.Name + " εr", layer.EpsilonR),
                        LossTangent = eval("Host " + layer.Name + " tanδ", Or(layer.LossTangent, "0")),
                    });
                    z = bottom;
                }
            }
        }

        // Without copper the host gets no parts; the layers added so far remain.
        if (firstMetal == null || lastMetal == null)
        {
            errors.Add("Host board: its stackup has no copper layer");
            return;
        }

        // Its own parts, in its own space
        List<EvaluatedShape> shapes = [];
        // Milled slots and imported boards inside the host are not built.
        foreach (ShapeDef s in host.Parts.Shapes.Where(x => x.Enabled && x.Kind is not (ShapeKind.Milling or ShapeKind.ImportedBoard)))
        {
            // The host's 'Board' shapes go on the 'Host board' outline layer, and shapes on known
            // copper rows go on their model layer. Shapes on any other layer are skipped without a
            // message.
            string? to = s.Layer == "Board" ? "Host board" : metalZ.ContainsKey(s.Layer) ? HostBoard.ModelLayer(s.Layer) : null;
            if (to == null)
            {
                continue;
            }

            // Part names come from HostBoard.PartName, and host fields are evaluated under that
            // stem.
            string stem = HostBoard.PartName(s.Name);
            List<EvaluatedShape> pieces;
            if (s.Kind != ShapeKind.Meander)
            {
                EvaluatedShape? built = BuildShape(s, stem, eval, errors);
                pieces = built == null ? [] : [built];
            }
            else
            {
                pieces = [.. BuildMeander(s, stem, eval, errors)];
            }

            foreach (EvaluatedShape pi in pieces)
            {
                // Every piece is mapped into the host frame, and pieces with fewer than 3 points
                // are dropped.
                var poly = pi.Polygon.Select(ToBoard).ToList();
                if (poly.Count >= 3)
                {
                    // IsAxisRect survives only when the host's rotation is a multiple of 90.
                    shapes.Add(new EvaluatedShape { Name = pi.Name, Layer = to, Kind = pi.Kind, Polygon = poly, IsAxisRect = pi.IsAxisRect && axisAligned });
                }
            }
        }

        // Large copper pieces only: not the outline and not small by SlotSmall. These are what
        // small pieces are tested against.
        List<EvaluatedShape> planes = [.. shapes.Where(s => s.Layer != "Host board" && !SlotSmall(s))];
        Dictionary<string, PathsD> planesOff = [];
        // The model name of the host's top copper, the only layer where pads matter.
        string hostTop = HostBoard.ModelLayer(firstMetal);

        // The mounting pads: the design's lowest copper, when it sits on the
        // host board's top (z = 0)
        EvaluatedLayer? boardTop = model.MetalLayers.Where(l => !l.Host).OrderBy(l => l.Z).FirstOrDefault();
        // Pads exist only when the design's lowest own copper sits at z = 0 on the host's top. At
        // this point model.Shapes holds only design shapes, because host shapes are added below.
        PathsD pads = boardTop == null || Math.Abs(boardTop.Z) > 1e-9
            ? new PathsD()
            : Clipper.Union(new PathsD(model.On(boardTop.Name).Select(x => ToPathD(x.Polygon))), FillRule.NonZero);

        // The large copper of all other layers, merged once per layer
        PathsD PlaneOff(string layer) => planesOff.TryGetValue(layer, out var off)
            ? off
            : planesOff[layer] = Clipper.Union(new PathsD(planes.Where(s => s.Layer != layer).Select(s => ToPathD(s.Polygon))), FillRule.NonZero);
        // True only for pieces on the host's top copper that overlap a pad by more than 1e-6 in
        // area.
        bool OverlapsHostPad(EvaluatedShape x)
        {
            if (x.Layer != hostTop || pads.Count == 0)
            {
                return false;
            }

            var one = new PathsD { ToPathD(x.Polygon) };
            return Math.Abs(Clipper.Area(Clipper.Intersect(one, pads, FillRule.NonZero))) > 1e-6;
        }

        // A simplified host drops a small piece that lies at least half over
        // large copper of another layer, unless it touches a mounting pad
        foreach (EvaluatedShape shape in shapes)
        {
            // Only in simplified mode, small pieces are tested. Example: a 4 mm² piece with 2.5
            // mm² over another layer's plane is dropped, unless it touches a pad.
            if (host.Simplified && SlotSmall(shape) && !OverlapsHostPad(shape))
            {
                double area = PolyArea(shape.Polygon);
                PathsD off = PlaneOff(shape.Layer);
                // No other-layer copper, or a non-positive area, gives covered = 0. A zero-area
                // piece then has 0 >= 0 and is dropped as well.
                double covered = off.Count != 0 && !(area <= 0)
                    ? Math.Abs(Clipper.Area(Clipper.Intersect(new PathsD { ToPathD(shape.Polygon) }, off, FillRule.NonZero)))
                    : 0;
                if (covered >= 0.5 * area)
                {
                    continue;
                }
            }

            model.Shapes.Add(shape);
        }

        // Its mesh volumes, turned into its own space
        foreach (VolumeDef v in host.Volumes ?? new ObservableCollection<VolumeDef>())
        {
            // Volumes without mesh data are skipped without a message.
            if (string.IsNullOrEmpty(v.MeshData))
            {
                continue;
            }

            TriangleMesh mesh;
            try
            {
                mesh = TriangleMesh.Decode(v.MeshData);
            }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or EndOfStreamException)
            {
                errors.Add(HostBoard.PartName(v.Name) + ": the mesh cannot be read (" + ex.Message + ")");
                continue;
            }

            // The design origin in host coordinates. The mesh is turned by -rot and moved there,
            // so it follows the same mapping as the host's shapes.
            Point2 origin = ToBoard(new Point2(0, 0));
            mesh = mesh.Transformed(-rot, origin.X, origin.Y, 0);
            (double minX, double minY, double minZ, double maxX, double maxY, double maxZ) = mesh.Bounds();
            double epsilon = 1, loss = 0;
            if (v.Material == VolumeMaterial.Dielectric)
            {
                // A blank εr means 1, and a blank tanδ means 0.
                epsilon = eval("Host " + v.Name + " εr", Or(v.EpsilonR, "1"));
                loss = string.IsNullOrWhiteSpace(v.LossTangent) ? 0 : eval("Host " + v.Name + " tanδ", v.LossTangent);
            }

            // Host volumes get one bounding box, no footprints, and Host = true.
            model.Volumes.Add(new EvaluatedVolume
            {
                Name = HostBoard.PartName(v.Name), Material = v.Material, EpsilonR = epsilon, LossTangent = loss,
                Mesh = mesh, Host = true,
                Boxes = [new Box3(minX, minY, minZ, maxX, maxY, maxZ)],
            });
        }

        // Its drills: the vias' and the holes'
        foreach (ViaDef v in host.Parts.Vias)
        {
            string stem = HostBoard.PartName(v.Name);
            // A via gives a drill only with a positive diameter; blank and NaN diameters give
            // none.
            double diameter = string.IsNullOrWhiteSpace(v.Diameter) ? 0 : eval(stem + ".Diameter", v.Diameter);
            if (diameter > 0)
            {
                // Drill positions are mapped with ToBoard like the shapes.
                model.HostDrills.Add((ToBoard(new Point2(eval(stem + ".X", v.X), eval(stem + ".Y", v.Y))), diameter));
            }
        }

        foreach (HoleDef h in host.Parts.Holes)
        {
            string stem = HostBoard.PartName(h.Name);
            // Holes need a positive diameter too, and their position is mapped the same way.
            double diameter = eval(stem + ".Diameter", h.Diameter);
            if (diameter > 0)
            {
                model.HostDrills.Add((ToBoard(new Point2(eval(stem + ".X", h.X), eval(stem + ".Y", h.Y))), diameter));
            }
        }

        // A via joins two copper layers at different heights; a simplified
        // host keeps one via per 3 mm cell and pair of layers
        HashSet<(long, long, string, string)> cells = [];
        // A second pass over the host vias, this time building the conductive vias themselves.
        foreach (ViaDef v in host.Parts.Vias)
        {
            // Blank ends default to the host's first and last copper rows.
            string fromL = string.IsNullOrWhiteSpace(v.FromLayer) ? firstMetal : v.FromLayer;
            string toL = string.IsNullOrWhiteSpace(v.ToLayer) ? lastMetal : v.ToLayer;
            // Both ends must be known host copper rows at different heights; otherwise the via is
            // skipped silently.
            if (!metalZ.TryGetValue(fromL, out double fromZ) || !metalZ.TryGetValue(toL, out double toZ) || Math.Abs(fromZ - toZ) < 1e-12)
            {
                continue;
            }

            string stem = HostBoard.PartName(v.Name);
            Point2 pos = ToBoard(new Point2(eval(stem + ".X", v.X), eval(stem + ".Y", v.Y)));
            // The cell is floor(x/3), floor(y/3), so (4.5, -0.2) falls in (1, -1). The key
            // includes the layer pair as written, so From/To A to B and B to A are different keys.
            // The short-circuit only touches cells in simplified mode.
            if (double.IsNaN(pos.X) || double.IsNaN(pos.Y) || (host.Simplified && !cells.Add(((long)Math.Floor(pos.X / HostBoard.ViaPitch), (long)Math.Floor(pos.Y / HostBoard.ViaPitch), fromL, toL))))
            {
                continue;
            }

            double diameter = string.IsNullOrWhiteSpace(v.Diameter) ? 0 : eval(stem + ".Diameter", v.Diameter);
            // A NaN or non-positive diameter becomes 0, and the heights are sorted as for design
            // vias.
            model.Vias.Add(new EvaluatedVia { Name = stem, Position = pos, Z1 = Math.Min(fromZ, toZ), Z2 = Math.Max(fromZ, toZ), Diameter = diameter > 0 ? diameter : 0 });
        }
    }

    /// <summary>
    /// Whitespace counts as blank, so '  ' also takes the fallback.
    /// </summary>
    private static string Or(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Builds one outline: a rectangle (optionally with rounded corners), a milling stadium, a
    /// circle or a polygon. Returns null on NaN points or on errors that leave no outline. Some
    /// errors, such as a non-positive rectangle size or circle radius, are only reported, and the
    /// outline is still returned if it has no NaN.
    /// </summary>
    private static EvaluatedShape? BuildShape(ShapeDef s, string label,
        Func<string, string, double> eval, List<string> errors)
    {
        double rot = eval(label + ".Rotation", string.IsNullOrWhiteSpace(s.Rotation) ? "0" : s.Rotation);
        List<Point2> poly;
        bool axisRect = false;
        Point2 origin; // the drawn anchor: a mark for the dimensions
        switch (s.Kind)
        {
            case ShapeKind.Rectangle:
            {
                // X and Y are the rectangle's centre, and also its anchor and its rotation pivot.
                Point2 c = new(eval(label + ".X", s.X), eval(label + ".Y", s.Y));
                origin = c;
                double length = eval(label + ".Length", s.Length), width = eval(label + ".Width", s.Width);
                // A blank radius means sharp corners. A NaN radius was already reported by eval,
                // so null is returned without a message.
                double radius = eval(label + ".Radius", Or(s.Radius, "0"));
                if (double.IsNaN(radius))
                {
                    return null;
                }

                if (radius < 0)
                {
                    errors.Add(label + ": Radius (of the corners) must be >= 0");
                    return null;
                }

                // The radius may be at most half the smaller absolute size, with 1e-9 slack.
                // Example: Length 10 and Width 4 allow at most 2.
                if (radius > Math.Min(Math.Abs(length), Math.Abs(width)) / 2 + 1e-9)
                {
                    errors.Add($"{label}: Radius must be at most half of the smaller of Length and Width ({Math.Min(Math.Abs(length), Math.Abs(width)) / 2:0.###} mm here)");
                    return null;
                }

                // Below 1e-9 the corners are sharp and the plain four-corner rectangle is used.
                if (radius > 1e-9)
                {
                    // Four corner arcs joined by four straight edges
                    poly = [];
                    // Each corner arc gets 9 points, both ends included, so the outline has 36
                    // vertices. The straight edges come from joining one arc's last point to the
                    // next arc's first.
                    const int segs = 8;
                    double hx = length / 2 - radius, hy = width / 2 - radius;
                    // Centre of each corner and the angle its arc runs from
                    (double sx, double sy, double from)[] corners =
                    [
                        (1, -1, -90), (1, 1, 0), (-1, 1, 90), (-1, -1, 180),
                    ];
                    // The corners run counter-clockwise from bottom-right, each arc centred at
                    // (c.X ± hx, c.Y ± hy). Example: Length 10, Width 4, radius 1 give hx 4 and hy
                    // 1, and the first point at angle -90 is c + (4, -2), on the bottom edge.
                    foreach (var (sx, sy, from) in corners)
                    {
                        for (int i = 0; i <= segs; i++)
                        {
                            double angle = (from + 90.0 * i / segs) * Math.PI / 180.0;
                            poly.Add(new Point2(c.X + sx * hx + radius * Math.Cos(angle), c.Y + sy * hy + radius * Math.Sin(angle)));
                        }
                    }
                }
                else
                {
                    poly =
                    [
                        new Point2(c.X - length / 2, c.Y - width / 2), new Point2(c.X + length / 2, c.Y - width / 2),
                        new Point2(c.X + length / 2, c.Y + width / 2), new Point2(c.X - length / 2, c.Y + width / 2),
                    ];
                }
                // Rotate 0, 90, 180, 270 are the axis-aligned ones
                double normalized = ((rot % 360) + 360) % 360;
                // Only sharp corners at a multiple of 90 degrees count. Example: -90 normalises to
                // 270, and 270 % 90 is 0. The second test accepts values just under a multiple,
                // such as 89.9999999999.
                axisRect = radius <= 1e-9 && (Math.Abs(normalized % 90) < 1e-9 || Math.Abs(normalized % 90 - 90) < 1e-9);
                // The corners are rotated about the centre, after the axis-aligned test above.
                poly = [.. poly.Select(p => p.Rotate(c, rot))];

                // A NaN size also fails this test. The message is added, but the outline is kept
                // and is dropped later only if it holds NaN.
                if (!(length > 0) || !(width > 0))
                {
                    errors.Add(label + ": Length and Width must be > 0");
                }

                break;
            }

            case ShapeKind.Milling:
                // The stadium the tool reaches: a straight part when the length
                // is larger than the width, two semicircles
                {
                    Point2 c = new(eval(label + ".X", s.X), eval(label + ".Y", s.Y));
                    origin = c;
                    // Width is the tool diameter, and Length is the total length of the slot.
                    double mlen = eval(label + ".Length", s.Length), mwid = eval(label + ".Width", s.Width);
                    if (!(mwid > 0))
                    {
                        errors.Add(label + ": Width (the tool diameter) must be > 0");
                        return null;
                    }

                    // Written as a negation, so a NaN length also fails.
                    if (!(mlen >= mwid))
                    {
                        errors.Add(label + ": Length must be at least the Width (the tool diameter)");
                        return null;
                    }

                    // Example: Length 10 and Width 2 give r 1 and straight 4, so the semicircles
                    // are centred 4 either side of the centre and the slot spans 10. With Length
                    // equal to Width, the two halves form a circle.
                    double r = mwid / 2, straight = (mlen - mwid) / 2;
                    poly = [];
                    for (int i = 0; i <= 16; i++)
                    {
                        // The right half runs from -90 to +90 degrees, 17 points in all.
                        double a = -Math.PI / 2 + Math.PI * i / 16;
                        poly.Add(new Point2(c.X + straight + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
                    }

                    for (int i = 0; i <= 16; i++)
                    {
                        // The left half runs from 90 to 270 degrees, closing the stadium
                        // counter-clockwise.
                        double a = Math.PI / 2 + Math.PI * i / 16;
                        poly.Add(new Point2(c.X - straight + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
                    }

                    poly = [.. poly.Select(p => p.Rotate(c, rot))];
                    break;
                }

            case ShapeKind.Circle:
            {
                double cx = eval(label + ".X", s.X), cy = eval(label + ".Y", s.Y);
                // A non-positive or NaN radius is reported, but the 32 points are still built; a
                // NaN radius drops them at the final check.
                double r = eval(label + ".Radius", s.Radius);
                origin = new Point2(cx, cy);
                if (!(r > 0))
                {
                    errors.Add(label + ": Radius must be > 0");
                }

                // Example: i = 8 gives angle π/2 and the point (cx, cy + r).
                poly = [.. Enumerable.Range(0, CircleSegments).Select(i => 2 * Math.PI * i / CircleSegments)
                    .Select(a => new Point2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)))];
                break;
            }

            case ShapeKind.Polygon:
            {
                // Each vertex relative to the shape's offset (X, Y)
                poly = [];
                // A blank offset means 0, so vertices are absolute.
                double ox = string.IsNullOrWhiteSpace(s.X) ? 0 : eval(label + ".X", s.X);
                double oy = string.IsNullOrWhiteSpace(s.Y) ? 0 : eval(label + ".Y", s.Y);

                // Plain coordinates are read straight off; anything else is
                // split into vertices and evaluated
                if (!PlainCorners(s.Points, ox, oy, poly)
                    && SplitTopLevel(s.Points, ';').Where(v => !string.IsNullOrWhiteSpace(v)) is var vertices && vertices.Any())
                {
                    foreach (string v in vertices)
                    {
                        // Example: 'max(1,2), 3' splits into 'max(1,2)' and ' 3', because the
                        // inner comma is inside brackets.
                        List<string> parts = SplitTopLevel(v, ',');
                        if (parts.Count != 2)
                        {
                            errors.Add(label + ": vertex \"" + v.Trim() + "\" must be \"x, y\"");
                            return null;
                        }

                        // A plain number needs no evaluator pass
                        double vx = PlainNumber(parts[0]) is double qx ? qx
                            : eval(label + " vertex", parts[0]);
                        double vy = PlainNumber(parts[1]) is double qy ? qy
                            : eval(label + " vertex", parts[1]);
                        poly.Add(new Point2(ox + vx, oy + vy));
                    }
                }

                // This also catches empty or blank Points text, and plain text with fewer than
                // three pairs.
                if (poly.Count < 3)
                {
                    errors.Add(label + ": polygon needs at least 3 vertices");
                    return null;
                }

                // Rotate about the first vertex
                if (rot != 0)
                {
                    // The first vertex is the pivot, so it does not move and remains the anchor
                    // below.
                    Point2 o = poly[0];
                    poly = [.. poly.Select(p => p.Rotate(o, rot))];
                }

                origin = poly[0];
                break;
            }

            default:
                // Kinds without a case here, meanders included, give null; Build, DrawnPoints and
                // BuildHost send meanders to BuildMeander.
                return null;
        }

        // Any NaN coordinate comes from a formula failure that eval already reported.
        if (poly.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y)))
        {
            return null;
        }

        // Anchor: the drawn centre, the tool's centre, or a polygon's first
        // corner
        return new EvaluatedShape { Name = label, Layer = s.Layer, Kind = s.Kind, Polygon = poly, IsAxisRect = axisRect, Origin = origin };
    }

    /// <summary>Splits the text at the separator, but not inside brackets.</summary>
    public static List<string> SplitTopLevel(string? text, char separator)
    {
        // Null is treated as empty, which gives one empty part, so there is always at least one
        // element.
        text ??= "";
        List<string> parts = [];
        // One counter serves all three bracket types, and matching pairs are not checked. A
        // surplus closing bracket makes the depth negative, and no separator after it splits.
        int depth = 0;
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '(' or '[' or '{')
            {
                depth++;
            }
            else if (c is ')' or ']' or '}')
            {
                depth--;
            }
            else if (c == separator && depth == 0)
            {
                // Example: 'a;(b;c);d' with ';' gives 'a', '(b;c)' and 'd'. A separator at the
                // very end leaves an empty last part.
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }

        parts.Add(text[start..]);
        return parts;
    }

    /// <summary>
    /// A meander: per fold a run of Pitch along x, then a leg of Length along y
    /// (alternately up and down), each piece a rectangle of the trace width,
    /// all rotated about (X, Y). With corner radius it is drawn rounded.
    /// </summary>
    private static IEnumerable<EvaluatedShape> BuildMeander(ShapeDef s, string label, Func<string, string, double> eval, List<string> errors)
    {
        // The defaults are Pitch 1, Folds 1 and Rotation 0, matching MeanderEnd. This is an
        // iterator, so nothing, not even an error, happens until the caller enumerates it.
        double x = eval(label + ".X", s.X), y = eval(label + ".Y", s.Y);
        double pitch = eval(label + ".Pitch", Or(s.Pitch, "1"));
        double length = eval(label + ".Length", s.Length), width = eval(label + ".Width", s.Width);
        double folds = eval(label + ".Folds", Or(s.Folds, "1"));
        double rot = eval(label + ".Rotation", Or(s.Rotation, "0"));
        // A NaN here was already reported by eval, so nothing is yielded and no message is added.
        if (new[] { x, y, pitch, length, width, folds, rot }.Any(double.IsNaN))
        {
            yield break;
        }

        // Rounded half away from zero, e.g. 2.5 becomes 3. The result must be within 1 to
        // MaxMeanderFolds.
        int count = (int)Math.Round(folds, MidpointRounding.AwayFromZero);
        if (count < 1 || count > MaxMeanderFolds)
        {
            errors.Add($"{label}: Folds must be between 1 and {MaxMeanderFolds} (is {folds})");
            yield break;
        }

        if (!(width > 0))
        {
            errors.Add(label + ": Width (trace width) must be > 0");
            yield break;
        }

        // Negative pitch is allowed and runs the meander towards -x. Example: width 0.5 with pitch
        // 0.4 is rejected, because adjacent legs would touch.
        if (!(Math.Abs(pitch) > width))
        {
            errors.Add(label + ": Pitch must be larger than the trace width, or the legs merge");
            yield break;
        }

        // Negative lengths are allowed and send the first leg downwards.
        if (length == 0)
        {
            errors.Add(label + ": Length (leg length) must not be 0");
            yield break;
        }

        // The radius is read only after the other checks pass. Any non-zero value, negative
        // included, hands over to BuildRoundedMeander.
        double radius = eval(label + ".Radius", Or(s.Radius, "0"));
        if (double.IsNaN(radius))
        {
            yield break;
        }

        if (radius != 0)
        {
            foreach (EvaluatedShape rounded in BuildRoundedMeander(s, label, eval, errors))
            {
                yield return rounded;
            }

            yield break;
        }

        Point2 origin = new(x, y);
        double normalized = ((rot % 360) + 360) % 360;
        // The same right-angle test as for rectangles, applied to every piece.
        bool axisRect = Math.Abs(normalized % 90) < 1e-9 || Math.Abs(normalized % 90 - 90) < 1e-9;
        double half = width / 2;
        // The first run starts at x + half, so once widened by half its left edge lies at X.
        double cx = x + half, cy = y;
        // Pieces are numbered from 1, two per fold. Example: 2 folds give [1] run, [2] up leg, [3]
        // run, [4] down leg. In Piece's initializer, Origin must stay before Name, because Name
        // increments part; swapped, no piece would carry the anchor.
        int part = 1;
        Point2 mark = origin;
        for (int i = 0; i < count; i++)
        {
            // Every piece is widened by half on all sides, so consecutive pieces overlap in a
            // width-by-width square at each corner and leave no gap.
            yield return Piece(cx, cy, cx + pitch, cy);
            cx += pitch;
            // Legs alternate direction: even-indexed folds go +Length and odd ones go -Length.
            double leg = i % 2 == 0 ? length : -length;
            yield return Piece(cx, cy, cx, cy + leg);
            cy += leg;
        }

        // One straight piece from (ax, ay) to (bx, by), widened by the trace;
        // the first piece carries the meander's anchor
        EvaluatedShape Piece(double ax, double ay, double bx, double by) => new()
        {
            Origin = part == 1 ? mark : null,
            Name = $"{label}[{part++}]",
            Layer = s.Layer,
            Kind = ShapeKind.Rectangle,
            IsAxisRect = axisRect,
            Polygon = new[]
            {
                new Point2(Math.Min(ax, bx) - half, Math.Min(ay, by) - half),
                new Point2(Math.Max(ax, bx) + half, Math.Min(ay, by) - half),
                new Point2(Math.Max(ax, bx) + half, Math.Max(ay, by) + half),
                new Point2(Math.Min(ax, bx) - half, Math.Max(ay, by) + half),
            }.Select(p => p.Rotate(origin, rot)).ToList(),
        };
    }

    /// <summary>
    /// The objects' fields as named formulas ("Name.Field"), each object once
    /// by name; blank fields are left out.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> ObjectFields(AntennaProject project)
    {
        // Shared by every object kind and compared ordinally. The first object with a name wins,
        // in the order shapes, feeds, vias, holes, volumes, so a later object with the same name
        // registers no fields.
        HashSet<string> seen = new(StringComparer.Ordinal);

        // Blank names are skipped. Each name is trimmed, and 'this.' is rewritten at registration,
        // e.g. Patch.Width 'this.Length/2' becomes 'Patch.Length/2'.
        IEnumerable<KeyValuePair<string, string>> Fields(string name, params (string Field, string Expr)[] values)
        {
            if (string.IsNullOrWhiteSpace(name) || !seen.Add(name.Trim()))
            {
                yield break;
            }

            foreach ((string field, string expr) in values)
            {
                // Blank fields are not registered, so a formula naming one fails, even though the
                // builders fall back to defaults such as Rotation 0.
                if (!string.IsNullOrWhiteSpace(expr))
                {
                    yield return new KeyValuePair<string, string>(name.Trim() + "." + field, This(expr, name.Trim() + "." + field));
                }
            }
        }

        // Only top-level project shapes register fields. A polygon's Points are not among them.
        foreach (ShapeDef s in project.Shapes)
        {
            foreach (KeyValuePair<string, string> field in Fields(s.Name, ("X", s.X), ("Y", s.Y), ("Length", s.Length),
                ("Width", s.Width), ("Radius", s.Radius), ("Rotation", s.Rotation), ("Folds", s.Folds), ("Pitch", s.Pitch)))
            {
                yield return field;
            }
        }

        // Feeds register X2 and Y2 even in Z mode, where Build never reads them.
        foreach (FeedDef f in project.Feeds)
        {
            foreach (KeyValuePair<string, string> field in Fields(f.Name, ("X", f.X), ("Y", f.Y), ("X2", f.X2), ("Y2", f.Y2),
                ("Impedance", f.Impedance)))
            {
                yield return field;
            }
        }

        // Vias register position and diameter only; their layers are plain names, not formulas.
        foreach (ViaDef v in project.Vias)
        {
            foreach (KeyValuePair<string, string> field in Fields(v.Name, ("X", v.X), ("Y", v.Y), ("Diameter", v.Diameter)))
            {
                yield return field;
            }
        }

        foreach (HoleDef h in project.Holes)
        {
            foreach (KeyValuePair<string, string> field in Fields(h.Name, ("X", h.X), ("Y", h.Y), ("Diameter", h.Diameter)))
            {
                yield return field;
            }
        }

        // Volume rotation, εr and tanδ are not registered, so formulas cannot refer to them. Build
        // evaluates them under labels like 'Cup.εr' only for messages and the 'this.' rewrite.
        foreach (VolumeDef v in project.Volumes)
        {
            foreach (KeyValuePair<string, string> field in Fields(v.Name, ("X", v.X), ("Y", v.Y), ("Z", v.Z), ("Length", v.Length),
                ("Width", v.Width), ("Height", v.Height), ("Wall", v.Wall)))
            {
                yield return field;
            }
        }
    }
}
