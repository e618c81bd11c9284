using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Geometry;

/// <summary>A cross-section of the model on the simulation grid, taken across X or Y at a given
/// position. It holds the dielectric and metal runs, the vias, the ports and the cuts of the volumes.</summary>
public sealed class MeshSlice
{
    public required char Across { get; init; }
    public required double At { get; init; }
    /// <summary>The grid lines along the slice: those of the horizontal axis the slice is not taken across.</summary>
    public required double[] U { get; init; }
    /// <summary>The plotted height: always Z.</summary>
    public required double[] Z { get; init; }
    /// <summary>The grid line nearest to the slice position, or the position itself when the grid is empty.</summary>
    public double NearestLine { get; init; }

    /// <summary>Cuts the model with the plane across the given axis at the given position.</summary>
    public static MeshSlice Cut(EvaluatedModel model, Mesh mesh, char across, double at)
    {
        // Any axis but X, in either case, is cut as Y.
        var x = char.ToUpperInvariant(across) == 'X';
        var grid = x ? mesh.X : mesh.Y;
        // On a tie, the first grid line found wins.
        var nearest = grid.Length == 0 ? at : grid.MinBy(l => Math.Abs(l - at));
        var result = new MeshSlice { Across = x ? 'X' : 'Y', At = at, U = x ? mesh.Y : mesh.X, Z = mesh.Z, NearestLine = nearest };
        var u = result.U;

        // Dielectric sheets: where the slice is inside the outline a layer is bound to.
        var boards = model.Shapes.Where(b => b.Layer == "Board" || b.Layer == "Host board").ToList();
        foreach (var d in model.DielectricLayers)
            foreach (var (u0, u1) in Runs(u, c =>
                boards.Any(b => (b.Layer == d.Outline || (d.Outline == "Board" && b.Layer == "Board")) && TraceImpedance.Contains(b.Polygon, Plot(c)))))
                result.Rects.Add(new SliceRect(u0, u1, d.ZBottom, d.ZTop, SliceFill.Dielectric, d.Name));

        // Metal: where the slice meets any shape on the layer.
        foreach (var metal in model.MetalLayers)
        {
            var shapes = model.On(metal.Name).ToList();
            foreach (var (u0, u1) in Runs(u, c => shapes.Any(sh => TraceImpedance.Contains(sh.Polygon, Plot(c)))))
                result.Sheets.Add(new SliceSheet(u0, u1, metal.ZBottom, metal.Name));
        }

        // Vias that reach the slice.
        foreach (var v in model.Vias)
        {
            // A via with no size still gets a 0.05 half width, so it can be met and drawn.
            var half = Math.Max(v.HalfSide, 0.05);
            var offset = x ? v.Position.X : v.Position.Y;
            var along = x ? v.Position.Y : v.Position.X;
            if (Math.Abs(offset - at) > half) continue;
            result.Rects.Add(new SliceRect(along - half, along + half, Math.Min(v.Z1, v.Z2), Math.Max(v.Z1, v.Z2), SliceFill.Metal, v.Name));
        }

        // Ports: a line from conductor to conductor at their true height, so each port shows the
        // distance it bridges.
        foreach (var f in model.Feeds)
        {
            var a = x ? f.Start.X : f.Start.Y;
            var bb = x ? f.Stop.X : f.Stop.Y;
            // A feed is kept when the plane falls within 0.5 of its span across the cut.
            if (Math.Min(a, bb) - 0.5 > at || Math.Max(a, bb) + 0.5 < at) continue;
            var ofSlice = x ? f.Start.Y : f.Start.X;
            var alongStop = x ? f.Stop.Y : f.Stop.X;
            result.Ports.Add((ofSlice, f.Z1, alongStop, f.Z2, f.Name));
        }

        // The point on the cut plane at a position along it.
        Point2 Plot(double c) => x ? new Point2(at, c) : new Point2(c, at);

        // Volumes: a meshed solid is cut through its faces, one built of boxes box by box.
        foreach (var v in model.Volumes)
        {
            var fill = v.Material == VolumeMaterial.Negative ? SliceFill.Cavity : SliceFill.Body;
            // A meshed volume ignores its boxes.
            if (v.Mesh is { } body) { CutBody(result, body, x, at, v.Name, fill); continue; }
            foreach (var b in v.Boxes)
            {
                var near = x ? b.MinX : b.MinY;
                var far = x ? b.MaxX : b.MaxY;
                // A plane on either face of a box still cuts it.
                if (at < near || at > far) continue;
                result.Rects.Add(new SliceRect(x ? b.MinY : b.MinX, x ? b.MaxY : b.MaxX, b.MinZ, b.MaxZ, fill, v.Name));
            }
        }

        return result;
    }

    public List<SliceRect> Rects { get; } = [];
    public List<SliceSheet> Sheets { get; } = [];
    public List<SliceRect> BodyCells { get; } = [];
    public List<SliceSegment> BodyOutline { get; } = [];
    public List<(double Start, double StartZ, double Stop, double StopZ, string Name)> Ports { get; } = [];

    private static IEnumerable<(double First, double Last)> Runs(double[] u, Func<double, bool> inside)
    {
        // Test the middle of each cell of the grid, and join adjacent hits.
        int from = -1;
        for (var i = 0; i + 1 < u.Length; i++)
        {
            var hit = inside((u[i] + u[i + 1]) / 2);
            if (hit && from < 0) from = i;
            if (!hit && from >= 0) { yield return (u[from], u[i]); from = -1; }
        }
        // A run still open at the last cell closes on the last line.
        if (from >= 0) yield return (u[from], u[^1]);
    }

    // A solid's own faces, cut where the slice meets them, and the grid cells that end up inside.
    private static void CutBody(MeshSlice s, TriangleMesh body, bool x, double at, string name, SliceFill fill)
    {
        var across = x ? 0 : 1;
        var along = x ? 1 : 0;
        var v = body.Vertices;
        var f = body.Faces;
        // A plane through a vertex would cut edges at their ends. Nudge it.
        for (var i = across; i < v.Length; i += 3)
            if (Math.Abs(v[i] - at) < 1e-6) { at += 0.001; break; }

        var outline = new List<SliceSegment>();
        for (var t = 0; t + 2 < f.Length; t += 3)
        {
            var crosses = new List<(double U, double Z)>(2);
            for (var i = 0; i < 3; i++)
            {
                // Faces index vertices, which are stored as flat X, Y, Z triples.
                var a = f[t + i] * 3;
                var b = f[t + (i + 1) % 3] * 3;
                var da = v[a + across] - at;
                var db = v[b + across] - at;
                if (da == 0 && db == 0) continue; // a face lying in the plane draws nothing
                // Both ends strictly on one side means the edge is not crossed; an end lying
                // exactly on the plane still counts as a crossing.
                if ((da < 0) == (db < 0) && da != 0 && db != 0) continue;
                // Equal distances would divide by zero below.
                if (da == db) continue;
                // k is how far along the edge the plane crosses: da = -1 and db = 3 give k = 0.25,
                // a quarter of the way from a to b.
                var k = da / (da - db);
                if (k is < 0 or > 1) continue;
                crosses.Add((v[a + along] + k * (v[b + along] - v[a + along]), v[a + 2] + k * (v[b + 2] - v[a + 2])));
            }
            // Only the first two crossings make a segment, and two that coincide give none.
            if (crosses.Count >= 2 && (crosses[0].U != crosses[1].U || crosses[0].Z != crosses[1].Z))
                outline.Add(new SliceSegment(crosses[0].U, crosses[0].Z, crosses[1].U, crosses[1].Z));
        }
        if (outline.Count == 0) return;
        s.BodyOutline.AddRange(outline);

        // The cells: a grid cell is inside when its centre is inside the outline, found by counting
        // the outline's crossings along the cell's row.
        var uMin = outline.Min(g => Math.Min(g.U0, g.U1));
        var uMax = outline.Max(g => Math.Max(g.U0, g.U1));
        var zMin = outline.Min(g => Math.Min(g.Z0, g.Z1));
        var zMax = outline.Max(g => Math.Max(g.Z0, g.Z1));
        for (var k2 = 0; k2 + 1 < s.Z.Length; k2++)
        {
            var z = (s.Z[k2] + s.Z[k2 + 1]) / 2;
            if (z < zMin || z > zMax) continue;
            var row = new List<double>();
            foreach (var g in outline)
                if (g.Z0 > z != g.Z1 > z)
                    row.Add(g.U0 + (z - g.Z0) / (g.Z1 - g.Z0) * (g.U1 - g.U0));
            // Fewer than two crossings cannot enclose a cell.
            if (row.Count < 2) continue;
            row.Sort();
            for (var j = 0; j + 1 < s.U.Length; j++)
            {
                var u = (s.U[j] + s.U[j + 1]) / 2;
                if (u < uMin || u > uMax) continue;
                var c = 0;
                foreach (var e in row) if (e < u) c++;
                // An odd count of crossings left of the centre means inside: with the row at 1 and
                // 4, a centre at 2 has c = 1.
                if (c % 2 == 1) s.BodyCells.Add(new SliceRect(s.U[j], s.U[j + 1], s.Z[k2], s.Z[k2 + 1], fill, name));
            }
        }
    }
}
