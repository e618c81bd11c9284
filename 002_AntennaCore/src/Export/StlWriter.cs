/*
 * Turns an evaluated model into a binary STL mesh in millimetres. Triangles builds the triangle
 * list in two passes, first the board and then the host board. Each pass clips the outlines
 * against drills and milling slots with Clipper2 and extrudes each region over the merged
 * dielectric spans, then extrudes the outer copper layers. Custom volumes are appended last. Write
 * serialises the list into the 80-byte header, the triangle count and one 50-byte record per
 * triangle. Extrude builds the caps with Earcut plus the side walls, and relies on Regions
 * returning counterclockwise outer rings and clockwise holes.
 */
namespace AntennaCore.Export;

using System.Text;

using AntennaCore.Geometry;

/// <summary>Binary STL export of an evaluated model; coordinates are in mm.</summary>
public static class StlWriter
{
    /// <summary>
    /// Foil thickness in mm given to every extruded copper slab.
    /// </summary>
    public const double CopperThickness = 0.035;

    /// <summary>
    /// Number of sides of the polygon that stands in for each drilled circle in Cyl.
    /// </summary>
    private const int CircleSides = 32;

    public static void Write(EvaluatedModel model, string path, string name = "LW RF Studio")
    {
        using FileStream stream = File.Create(path);
        Write(model, stream, name);
    }

    public static void Write(EvaluatedModel model, Stream stream, string name = "LW RF Studio")
    {
        List<Triangle> tris = Triangles(model);
        // The writer leaves the stream open for the caller; the path overload disposes its own
        // file stream.
        using var w = new BinaryWriter(stream, Encoding.ASCII, true);
        byte[] header = new byte[80];
        // Binary STL readers may treat a header that begins with "solid" as ASCII STL, so that
        // word is replaced; text over 80 bytes is cut and shorter text leaves zero padding.
        byte[] text = Encoding.ASCII.GetBytes(("binary STL, mm: " + name).Replace("solid", "body"));
        Array.Copy(text, header, Math.Min(80, text.Length));
        w.Write(header);
        w.Write((uint)tris.Count);
        foreach (var (A, B, C) in tris)
        {
            // The normal follows the right-hand rule, so counterclockwise vertices seen from
            // outside give an outward normal; a degenerate triangle keeps its zero vector.
            Vec n = Vec.Cross(B - A, C - A);
            double len = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            if (len > 0) n = new Vec(n.X / len, n.Y / len, n.Z / len);
            // Each record holds the normal and three vertices as float32 triples, then a zero
            // attribute word: 12 floats plus 2 bytes, 50 bytes in all.
            foreach (Vec v in new[] { n, A, B, C })
            {
                w.Write((float)v.X);
                w.Write((float)v.Y);
                w.Write((float)v.Z);
            }
            w.Write((ushort)0);
        }
    }

    /// <summary>Board outlines minus drills and milling slots, extruded over
    /// their dielectric spans, plus the outer copper layers and custom solids,
    /// as watertight extruded prisms.</summary>
    public static List<Triangle> Triangles(EvaluatedModel model)
    {
        var tris = new List<Triangle>();
        var slots = model.On("Milling").Select(s => s.Polygon.ToList()).ToList();

        // Vias reaching below zero drill the host board; the other vias, the
        // board holes and the milling slots drill the board.
        List<List<Point2>> Drills(bool independentChannel) => [
            .. model.Vias.Where(ch =>
                ch.Diameter > 0 && ch.Z1 < -1e-9 == independentChannel)
                .Select(ci =>
                    Cyl(ci.Position, ci.Diameter / 2)),
            .. independentChannel ? [] : model.Holes.Select(cs => Cyl(cs.Position, cs.Diameter / 2)),
            .. independentChannel ? [] : slots
        ];

        // Runs the board first, then the host board. Drills(true) yields only vias whose Z1 is
        // below zero. Drills(false) yields the other vias, board holes and milling slots. Vias
        // with zero diameter are skipped in both passes.
        foreach (bool host in new[] { false, true })
        {
            // The board, drilled through and cut by the milling slots.
            var outline = model.On(host ? "Host board" : "Board").Select(s => s.Polygon).ToList();
            List<List<Point2>> holes = Drills(host);
            // Only layers with thickness and non-air properties become solid; a layer with
            // EpsilonR 1 and no loss is left empty.
            var dielectrics = model.DielectricLayers
                .Where(l => l.Host == host && l.Thickness > 0 &&
                            (l.EpsilonR > 1.0001 || l.LossTangent > 0))
                .ToList();
            // Every region is extruded once per merged span, so stacked layers that touch give one
            // prism, not inner faces.
            if (outline.Count > 0)
                foreach (var region in Regions(outline, holes))
                    foreach (var (lo, hi) in Spans(dielectrics.Select(l => (l.ZBottom, l.ZTop))))
                        Extrude(tris, region, lo, hi);

            // Copper of the top and bottom metal layers; with more than one
            // layer the bottom foil hangs below its layer's surface.
            var metal = model.MetalLayers.Where(l => l.Host == host).ToList();
            if (metal.Count == 0) continue;
            // Only the highest and lowest metal layers get copper; inner layers are skipped.
            double top = metal.Max(l => l.Z), bottom = metal.Min(l => l.Z);
            foreach (EvaluatedLayer ml in metal.Where(l => Math.Abs(l.Z - top) < 1e-9
                || Math.Abs(l.Z - bottom) < 1e-9))
            {
                var copper = model.On(ml.Name).Select(s => s.Polygon).ToList();
                if (copper.Count == 0) continue;
                // Example: metal at 0 and 1.6 gives bottom foil from -0.035 to 0 and top foil from
                // 1.6 to 1.635; a single layer at 0 gives 0 to 0.035.
                double z0 = Math.Abs(ml.Z - bottom) < 1e-9 && metal.Count > 1 ?
                    ml.Z - CopperThickness : ml.Z;
                double z1 = z0 + CopperThickness;
                // Copper is cut by the same drills as this pass's board.
                foreach (var (outer, cuts) in Regions(copper, holes))
                    Extrude(tris, (outer, cuts), z0, z1);
            }
        }

        // Custom solids: axis-aligned prisms or tessellated mathematical solids.
        foreach (EvaluatedVolume custom in model.Volumes)
        {
            // Vertices is a flat x,y,z array and Faces holds index triples.
            if (custom.Mesh is { } soup)
            {
                float[] v = soup.Vertices;
                for (int t = 0; t < soup.Faces.Length; t += 3)
                    tris.Add(new Triangle(At(soup.Faces[t], v), At(soup.Faces[t + 1], v), At(soup.Faces[t + 2], v)));
            }
            else if (custom.Cylinder is { } cy)
            {
                // Tessellated with 48 segments around the Z axis, centred halfway between MinZ and
                // MaxZ, with height MaxZ minus MinZ.
                var mesh = TriangleMesh.Cylinder(
                    cy.CX, cy.CY, (cy.MinZ + cy.MaxZ) / 2, cy.Radius, cy.MaxZ - cy.MinZ, 'Z', cy.Wall, 48);
                float[] v = mesh.Vertices;
                for (int t = 0; t < mesh.Faces.Length; t += 3)
                    tris.Add(new Triangle(At(mesh.Faces[t], v), At(mesh.Faces[t + 1], v), At(mesh.Faces[t + 2], v)));
            }
            else
            {
                // Each box becomes a counterclockwise rectangle with no holes, extruded from MinZ
                // to MaxZ.
                foreach (Box3 b in custom.Boxes)
                    Extrude(tris, ([
                        new Point2(b.MinX, b.MinY), new Point2(b.MaxX, b.MinY),
                        new Point2(b.MaxX, b.MaxY), new Point2(b.MinX, b.MaxY)
                    ], new List<List<Point2>>()), b.MinZ, b.MaxZ);
            }
        }
        return tris;
    }

    public readonly record struct Vec(double X, double Y, double Z)
    {
        public static Vec operator -(Vec a, Vec b) =>
            new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vec Cross(Vec a, Vec b) => new(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);
    }

    public readonly record struct Triangle(Vec A, Vec B, Vec C);

    /// <summary>
    /// Sorts spans by Lo and merges each one that overlaps or touches the last within 1e-9.
    /// Example: (0,0.5), (0.5,1.6), (2,3) gives (0,1.6), (2,3). Empty input gives an empty list, so
    /// nothing is extruded.
    /// </summary>
    private static List<(double Lo, double Hi)> Spans(IEnumerable<(double Lo, double Hi)> layers)
    {
        var merged = new List<(double, double)>();
        foreach (var (lo, hi) in layers.OrderBy(l => l.Lo))
        {
            if (merged.Count > 0 && lo <= merged[^1].Item2 + 1e-9)
                merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, hi));
            else merged.Add((lo, hi));
        }
        return merged;
    }

    /// <summary>
    /// Shoelace signed area, positive for a counterclockwise ring.
    /// </summary>
    private static double Area(IReadOnlyList<Point2> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++)
        {
            Point2 q = p[(i + 1) % p.Count];
            a += p[i].X * q.Y - q.X * p[i].Y;
        }
        return a / 2;
    }

    /// <summary>
    /// With cuts, the NonZero union of the polygons minus the cuts; without cuts, just the union,
    /// so overlaps still merge. Rings under three points are dropped. ClipperD(5) keeps five
    /// decimal places.
    /// </summary>
    private static List<(List<Point2> Outer, List<List<Point2>> Holes)> Regions(
        IEnumerable<IReadOnlyList<Point2>> polys, List<List<Point2>> cuts)
    {
        static Clipper2Lib.PathD Path(IEnumerable<Point2> pts) =>
            new(pts.Select(p => new Clipper2Lib.PointD(p.X, p.Y)));

        var clp = new Clipper2Lib.ClipperD(5);
        clp.AddSubject(new Clipper2Lib.PathsD(polys.Where(p => p.Count >= 3).Select(Path)));
        if (cuts.Count > 0)
            clp.AddClip(new Clipper2Lib.PathsD(cuts.Where(c => c.Count >= 3).Select(Path)));
        var tree = new Clipper2Lib.PolyTreeD();
        clp.Execute(cuts.Count > 0 ? Clipper2Lib.ClipType.Difference : Clipper2Lib.ClipType.Union,
            Clipper2Lib.FillRule.NonZero, tree);

        List<(List<Point2>, List<List<Point2>>)> result = [];
        // In the tree, a node's children are outer rings and their children are holes. Islands
        // inside holes are found by recursion and returned as separate outer regions.
        void Walk(Clipper2Lib.PolyPathD node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                Clipper2Lib.PolyPathD outer = node[i];
                if (outer.Polygon is not { Count: >= 3 }) continue;
                var holes = new List<List<Point2>>();
                for (int j = 0; j < outer.Count; j++)
                {
                    Clipper2Lib.PolyPathD hole = outer[j];
                    if (hole.Polygon is { Count: >= 3 }) holes.Add(ToPoints(hole.Polygon, false));
                    Walk(hole);  // islands inside holes
                }
                result.Add((ToPoints(outer.Polygon, true), holes));
            }
        }
        Walk(tree);
        return result;
    }

    private static void Extrude(List<Triangle> tris, (List<Point2> Outer, List<List<Point2>> Holes) region,
        double z0, double z1)
    {
        // Zero-thickness spans and degenerate outers add nothing.
        if (z1 - z0 < 1e-12 || region.Outer.Count < 3) return;
        // Earcut takes the outer ring followed by every hole in one flat list, plus the start
        // index of each hole.
        var flat = new List<Point2>(region.Outer);
        var holeStart = new List<int>();
        foreach (List<Point2> h in region.Holes.Where(h => h.Count >= 3))
        {
            holeStart.Add(flat.Count);
            flat.AddRange(h);
        }
        List<int> index = Earcut.Triangulate([.. flat.SelectMany(p => new[] { p.X, p.Y })], holeStart);
        for (int t = 0; t + 2 < index.Count; t += 3)
        {
            Point2 a = flat[index[t]], b = flat[index[t + 1]], c = flat[index[t + 2]];
            if (Area([a, b, c]) < 0) (b, c) = (c, b);   // CCW for +z
            tris.Add(new Triangle(new Vec(a.X, a.Y, z1), new Vec(b.X, b.Y, z1), new Vec(c.X, c.Y, z1)));
            // The bottom cap uses the reversed order a, c, b so its normal points to -z.
            tris.Add(new Triangle(new Vec(a.X, a.Y, z0), new Vec(c.X, c.Y, z0), new Vec(b.X, b.Y, z0)));
        }
        // Walls
        foreach (List<Point2> ring in region.Holes.Where(h => h.Count >= 3).Prepend(region.Outer))
        {
            // With a counterclockwise outer ring and z rising, each quad's normal points away from
            // the material. Clockwise holes make their walls face into the hole.
            for (int i = 0; i < ring.Count; i++)
            {
                Point2 a = ring[i], b = ring[(i + 1) % ring.Count];
                Vec p00 = new(a.X, a.Y, z0), p10 = new(b.X, b.Y, z0);
                Vec p11 = new(b.X, b.Y, z1), p01 = new(a.X, a.Y, z1);
                tris.Add(new Triangle(p00, p10, p11));
                tris.Add(new Triangle(p00, p11, p01));
            }
        }
    }

    /// <summary>
    /// Regular counterclockwise polygon with vertices on the circle; its area is a little less than
    /// the true circle's.
    /// </summary>
    internal static List<Point2> Cyl(Point2 c, double r) =>
        [.. Enumerable.Range(0, CircleSides).Select(k =>
            new Point2(c.X + r * Math.Cos(2 * Math.PI * k / CircleSides),
            c.Y + r * Math.Sin(2 * Math.PI * k / CircleSides)))];

    /// <summary>
    /// Vertex i of a flat x,y,z float array.
    /// </summary>
    private static Vec At(int i, float[] v) => new(v[3 * i], v[3 * i + 1], v[3 * i + 2]);

    /// <summary>
    /// Clipper paths may repeat the first point at the end, which is removed; the ring is then
    /// reversed if needed so its orientation matches ccw.
    /// </summary>
    internal static List<Point2> ToPoints(Clipper2Lib.PathD path, bool ccw)
    {
        var p = path.Select(pt => new Point2(pt.x, pt.y)).ToList();
        if (p.Count > 1 && p[0] == p[^1]) p.RemoveAt(p.Count - 1);
        if (Area(p) > 0 != ccw) p.Reverse();
        return p;
    }
}
