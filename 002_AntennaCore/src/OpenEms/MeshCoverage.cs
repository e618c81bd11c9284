using System.Globalization;
using System.Text.RegularExpressions;
using AntennaCore.Geometry;

namespace AntennaCore.OpenEms;

/// <summary>A copper shape openEMS reports as an unused primitive: the shape, its property
/// (<c>metal_&lt;layer&gt;</c>) and primitive type as the model file names them, and why.</summary>
/// <param name="Covered">Some mesh cell edge runs through the shape, so its copper is simulated all
/// the same (an earlier shape on the layer holds those edges).</param>
public sealed record UnusedShape(string Name, string Layer, string Property, string PrimitiveType, bool Covered, Bounds Bounds, string Reason)
{
    /// <summary>One line for the run log, after the shape's name.</summary>
    public string Summary => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.###} x {2:0.###} mm at ({3:0.###}, {4:0.###}): {5}",
        PrimitiveType == "Box" ? "rectangle" : "polygon", Bounds.Width, Bounds.Height, Bounds.MinX, Bounds.MinY, Reason);
}

/// <summary>
/// Finds the copper the mesh misses. openEMS puts a metal sheet on the cell edges whose
/// midpoint lies in it (on its border counts), the first shape of a layer taking an edge that
/// several share; a shape that gets no edge is an "unused primitive".
/// </summary>
public static partial class MeshCoverage
{
    /// <summary>What to do about copper left out.</summary>
    public static IEnumerable<string> Advice =>
    [
        "Make the shape at least one mesh cell wide, or lower the fine resolution so that a cell edge falls inside it.",
        "With Whole-board mesh off, copper away from the antenna only gets the coarse cells.",
    ];

    /// <summary>openEMS's warning <c>Unused primitive (type: Box) detected in property: metal_Top!</c>
    /// as the primitive type and the property; null for any other line.</summary>
    public static (string Name, string Filter)? ParseWarning(string logLine) =>
        UnusedRegex().Match(logLine) is { Success: true } m ? (m.Groups[1].Value, m.Groups[2].Value) : null;

    [GeneratedRegex(@"Unused primitive \(type: (\w+)\) detected in property: (.+?)!?\s*$")]
    private static partial Regex UnusedRegex();

    /// <summary>The copper shapes openEMS leaves unused with this mesh: those with no cell edge
    /// in them, and those whose edges all go to an earlier shape of the layer.</summary>
    public static List<UnusedShape> Find(EvaluatedModel model, Mesh mesh)
    {
        var found = new List<UnusedShape>();
        foreach (var layer in model.MetalLayers)
        {
            // The sheet sits on the z line of its layer, or is not in the grid at all.
            var onGrid = mesh.Z.Any(z => Math.Abs(z - layer.Z) < 1e-6);
            var shapes = model.On(layer.Name).ToList();
            for (var i = 0; i < shapes.Count; i++)
            {
                var s = shapes[i];
                var edges = onGrid ? EdgeMidpoints(mesh, s.Bounds).Where(p => Inside(s, p)).ToList() : [];
                if (edges.Count > 0 && !edges.All(p => shapes.Take(i).Any(o => Inside(o, p))))
                    continue;
                var reason = !onGrid ? $"no mesh line at the height of {layer.Name}"
                    : edges.Count > 0 ? $"inside {shapes.Take(i).First(o => edges.Any(p => Inside(o, p))).Name}, which openEMS simulates in its place"
                    : "no mesh cell edge runs through it, so openEMS leaves it out";
                found.Add(new UnusedShape(s.Name, layer.Name, "metal_" + layer.Name, s.IsAxisRect ? "Box" : "Polygon",
                    edges.Count > 0, s.Bounds, reason));
            }
        }
        return found;
    }

    /// <summary>The midpoints of the in-plane cell edges within the bounds: x edges on the y lines,
    /// y edges on the x lines.</summary>
    private static IEnumerable<Point2> EdgeMidpoints(Mesh mesh, Bounds b)
    {
        static IEnumerable<double> Lines(double[] l, double lo, double hi) => l.Where(v => v >= lo - 1e-9 && v <= hi + 1e-9);
        static IEnumerable<double> Mids(double[] l, double lo, double hi) => Lines(l.Zip(l.Skip(1), (p, q) => (p + q) / 2).ToArray(), lo, hi);
        foreach (var y in Lines(mesh.Y, b.MinY, b.MaxY))
            foreach (var x in Mids(mesh.X, b.MinX, b.MaxX))
                yield return new Point2(x, y);
        foreach (var x in Lines(mesh.X, b.MinX, b.MaxX))
            foreach (var y in Mids(mesh.Y, b.MinY, b.MaxY))
                yield return new Point2(x, y);
    }

    /// <summary>Whether a point is in the shape's outline or on its border.</summary>
    private static bool Inside(EvaluatedShape s, Point2 p)
    {
        var b = s.Bounds;
        if (p.X < b.MinX - 1e-9 || p.X > b.MaxX + 1e-9 || p.Y < b.MinY - 1e-9 || p.Y > b.MaxY + 1e-9)
            return false;
        if (s.IsAxisRect)
            return true;
        var poly = s.Polygon;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (a, c) = (poly[i], poly[j]);
            // On an edge counts as inside.
            var cross = (c.X - a.X) * (p.Y - a.Y) - (c.Y - a.Y) * (p.X - a.X);
            if (Math.Abs(cross) < 1e-9 && p.X >= Math.Min(a.X, c.X) - 1e-9 && p.X <= Math.Max(a.X, c.X) + 1e-9
                && p.Y >= Math.Min(a.Y, c.Y) - 1e-9 && p.Y <= Math.Max(a.Y, c.Y) + 1e-9)
                return true;
        }
        return TraceImpedance.Contains(poly, p);
    }
}
