using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AntennaDesigner.Render3D;

namespace AntennaDesigner;

/// The terrain shown in three dimensions: an elevation surface textured with the
/// map of the area, and the line between the two antennas standing on it.
public sealed class Terrain3DView : Orbit3DView
{
    const int Step = 4;                //< one vertex every this many surface pixels

    static readonly double[] Factors = { 1, 2, 3, 5, 10 };

    readonly ComboBox _exaggeration;
    TerrainScene? _scene;

    public Terrain3DView()
        : base("Drag to rotate, wheel to zoom, double-click to reset. The heights are exaggerated as chosen; the line between A and B goes into the ground where the terrain blocks it.")
    {
        _exaggeration = new ComboBox { Margin = new Thickness(4, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };

        FileStem = "terrain";
        SceneRadius = 1.2;
        SetDefaultView(-90, 35);

        foreach (var f in Factors) _exaggeration.Items.Add(f == 1 ? "true scale" : $"× {f:0}");
        // Index 2 is × 3.
        _exaggeration.SelectedIndex = 2;
        ToolTip.SetTip(_exaggeration, "How much the heights are stretched compared with the distances, so that the relief is easier to see. True scale shows it as it is.");
        _exaggeration.SelectionChanged += (_, _) => Rebuild();

        var heights = new TextBlock { Text = "Heights:", VerticalAlignment = VerticalAlignment.Center };
        AddToolbar(heights);
        AddToolbar(_exaggeration);

        Info.Text = "Place A and B on the map, with the elevation tiles chosen.";
    }

    protected override string ImageSuffix => "_terrain3d";

    /// <summary>
    /// Clicks do nothing in this view.
    /// </summary>
    protected override void OnClick(Point at) { }

    public void SetTerrain(TerrainScene scene) { _scene = scene; Rebuild(); }

    void Rebuild()
    {
        var t = _scene;
        if (t is null)
        {
            Scene.Content = null;
            SetLabels(Array.Empty<(string, Point3D)>());
            Info.Text = "Choose the elevation tiles: the 3D view shows the area of the map.";
            return;
        }

        // When nothing is selected, SelectedIndex is −1, which falls back to true scale.
        double factor = Factors[Math.Max(0, _exaggeration.SelectedIndex)];
        double mPerPx = t.MPerPx;

        //Everything is measured from the middle of the area: 2 units across its width.
        double s = 2.0 / (t.Width * mPerPx);
        double halfW = t.Width / 2.0, halfH = t.Height / 2.0;
        // A NaN height is taken as 0 m and then measured from Lo like the rest, so the lowest
        // sample sits at z = 0. For example, with 1000 px at 10 m/px, s is 0.0002 per metre, so a
        // 500 m rise at × 3 is 0.3 units.
        double E(double m) => ((double.IsNaN(m) ? 0 : m) - t.Lo) * s * factor;
        // Image rows grow downward, but scene y grows northward, so y is flipped about the middle.
        Point3D P(double x, double y, double m) => new((x - halfW) * mPerPx * s, (halfH - y) * mPerPx * s, E(m));

        // For example, with Width 1000 and Step 4 this gives 251 columns. The last one, at 1000,
        // is clamped to 999 below.
        int nx = t.Width / Step + 1, ny = t.Height / Step + 1;

        var mesh = new MeshGeometry3D();

        for (int j = 0; j < ny; j++)
        {
            for (int i = 0; i < nx; i++)
            {
                //The points along an edge, the last one included, belong to the neighbouring
                //pixel (or nowhere), so they are clamped back into the area.
                double px = Math.Min(i * Step, t.Width - 1), py = Math.Min(j * Step, t.Height - 1);
                double m = t.Heights[(int)py * t.Width + (int)px];
                mesh.Positions.Add(P(px, py, m));
                // The texture is sampled at pixel centres, hence the + 0.5.
                mesh.TextureCoordinates.Add(new Point((px + 0.5) / t.Width, (py + 0.5) / t.Height));
            }
        }
        for (int j = 0; j + 1 < ny; j++)
        {
            for (int i = 0; i + 1 < nx; i++)
            {
                int a = j * nx + i, b = a + 1, c = a + nx, d = c + 1;
                // With scene y growing north and row j going south, a–c–b and b–c–d give normals
                // that point up by the right-hand rule. The map is then the front material, and
                // the underside shows BackMaterial.
                mesh.TriangleIndices.AddRange(new[] { a, c, b, b, c, d });
            }
        }

        var bmp = new Texture3D(t.Width, t.Height, t.Picture);
        var surface = new GeometryModel3D(mesh, new DiffuseMaterial(bmp))
        {
            BackMaterial = new DiffuseMaterial(Color.FromRgb(0x9A, 0x8A, 0x70)),
        };

        var group = new Model3DGroup { Children = { surface, Sides(mesh, nx, ny) } };

        if (t.Buildings is { Count: > 0 } buildings)
            foreach (var m in BuildingModels(buildings, t, P))
                group.Children.Add(m);

        //The antennas at their ends and the line between them.
        var labels = new List<(string, Point3D)>();
        const double lift = 0.12;                  //< how far above its foot a pole is drawn
        const double radius = 0.008;
        var ends = new List<Point3D>();
        foreach (var end in t.Ends)
        {
            var foot = P(end.X, end.Y, end.GroundM);
            var tip = P(end.X, end.Y, end.GroundM + end.AntennaM);
            // The pole is at least lift (in scene units, out of 2 across) above its foot, so a
            // short or zero-height antenna still shows.
            var top = new Point3D(foot.X, foot.Y, Math.Max(tip.Z, foot.Z + lift));

            group.Children.Add(Tube(new[] { foot, top }, radius * 0.6, end.Color));
            group.Children.Add(Ball(tip, radius * 2.2, end.Color));
            // A second ball marks the top only when the pole was lengthened past the antenna tip.
            if (top.Z > tip.Z + 1e-9) group.Children.Add(Ball(top, radius * 1.4, end.Color));

            labels.Add((end.Label, new Point3D(top.X, top.Y, top.Z + 0.04)));
            ends.Add(tip);
        }
        // The link joins the antenna tips only when there are exactly two ends.
        if (ends.Count == 2)
            group.Children.Add(Tube(ends, radius * 0.9, Color.FromRgb(0x1F, 0x6F, 0xD1)));  //< the link

        //North is up the map.
        labels.Add(("N", new Point3D(0, t.Height * mPerPx * s / 2 + 0.08, 0)));

        Scene.Content = group;
        SetLabels(labels.ToArray());

        double km = t.Width * mPerPx / 1000;
        string scale = factor == 1 ? ", heights to scale" : $", heights × {factor:0}";
        string link = t.Ends.Count == 2 ? ". Blue: the straight line between the antennas." : ".";
        Info.Text = $"{km:0.#} km × {t.Height * mPerPx / 1000:0.#} km, {t.Lo:0}–{t.Hi:0} m" + scale + link
                  + (t.Buildings is { Count: > 0 } bs ? $" {bs.Count} buildings." : "");
    }

    /// <summary>
    /// The footprints drawn as solid blocks, three colours by height - low rise, mid rise
    /// and high rise - standing on the surface, with a flat roof each.
    /// </summary>
    static IEnumerable<GeometryModel3D> BuildingModels(IReadOnlyList<Footprint> buildings,
        TerrainScene t, Func<double, double, double, Point3D> P)
    {
        var meshes = new[] { new MeshGeometry3D(), new MeshGeometry3D(), new MeshGeometry3D() };
        var colours = new[]
        {
            Color.FromRgb(0xE6, 0xB0, 0x6E),   //< low
            Color.FromRgb(0xD0, 0x6A, 0x4A),   //< mid
            Color.FromRgb(0x8E, 0x2C, 0x7E),   //< high
        };

        foreach (var b in buildings)
        {
            int n = b.X.Length;
            // A repeated closing point would otherwise be a duplicate corner and give a
            // zero-length wall.
            if (n > 1 && b.X[0] == b.X[n - 1] && b.Y[0] == b.Y[n - 1]) n--;            //< closed ring
            // Fewer than three distinct corners cannot enclose a block.
            if (n < 3) continue;

            // Under 15 m is low, 15 up to under 50 m is mid, and 50 m or more is high. So 15 m is
            // already mid.
            int kind = b.HeightM < 15 ? 0 : b.HeightM < 50 ? 1 : 2;     //< low, mid and high rise
            var mesh = meshes[kind];
            //Sitting on the ground where the middle of the footprint is, though the corners may lie off
            //the surface's edge.
            double gx = b.X.Take(n).Average(), gy = b.Y.Take(n).Average();
            double ground = t.Heights[Math.Clamp((int)gy, 0, t.Height - 1) * t.Width
                                      + Math.Clamp((int)gx, 0, t.Width - 1)];
            if (double.IsNaN(ground)) ground = 0;
            //The block is pushed 3 m into the surface, so no slope of it is seen under the
            //building or at its side.
            const double sink = 3;

            // All buildings of a colour share one mesh, so indices are offset. The bottom ring is
            // at baseVert…baseVert+n−1 and the roof ring follows it.
            int baseVert = mesh.Positions.Count;
            for (int k = 0; k < n; k++) mesh.Positions.Add(P(b.X[k], b.Y[k], ground - sink));
            for (int k = 0; k < n; k++) mesh.Positions.Add(P(b.X[k], b.Y[k], ground + b.HeightM));

            //The walls, two triangles to each side.
            for (int k = 0; k < n; k++)
            {
                int a = k, c = (k + 1) % n;
                mesh.TriangleIndices.AddRange(new[]
                {
                    baseVert + a, baseVert + c, baseVert + n + c,
                    baseVert + a, baseVert + n + c, baseVert + n + a,
                });
            }
            foreach (var (a, bb, c) in Triangulate(b.X, b.Y, n))
                mesh.TriangleIndices.AddRange(new[] { baseVert + n + a, baseVert + n + bb, baseVert + n + c });
        }

        for (int i = 0; i < 3; i++)
        {
            // A colour with no buildings yields no model at all.
            if (meshes[i].Positions.Count == 0) continue;
            var mat = new DiffuseMaterial(colours[i]);
            yield return new GeometryModel3D(meshes[i], mat) { BackMaterial = mat };
        }
    }

    static List<(int a, int b, int c)> Triangulate(double[] x, double[] y, int n)
    {
        double Cross(int a, int b, int c) => (x[b] - x[a]) * (y[c] - y[a]) - (y[b] - y[a]) * (x[c] - x[a]);

        var triangles = new List<(int, int, int)>();
        double area = 0;
        // Shoelace sum: twice the signed area. Its sign gives the winding of the ring, which every
        // ear test below must match.
        for (int i = 0; i < n; i++) { int j = (i + 1) % n; area += x[i] * y[j] - x[j] * y[i]; }
        bool ccw = area > 0;

        //Remove one convex corner at a time: ear clipping.
        var left = Enumerable.Range(0, n).ToList();
        int guard = 0;
        // The guard caps the work at n² passes even if progress is made every time.
        while (left.Count > 3 && guard++ < n * n)
        {
            bool progressed = false;
            for (int i = 0; i < left.Count; i++)
            {
                int a = left[(i + left.Count - 1) % left.Count], b = left[i], c = left[(i + 1) % left.Count];
                double turn = Cross(a, b, c);
                // Corners with a turn near zero (collinear ones) are skipped as well as reflex
                // ones.
                if (ccw ? turn <= 1e-12 : turn >= -1e-12) continue;        //< reflex at this corner

                bool empty = true;
                foreach (var k in left)
                {
                    if (k == a || k == b || k == c) continue;
                    double d0 = Cross(a, b, k), d1 = Cross(b, c, k), d2 = Cross(c, a, k);
                    // A corner lying on the candidate's edge counts as inside, so it blocks that
                    // ear.
                    bool inside = ccw ? d0 >= 0 && d1 >= 0 && d2 >= 0 : d0 <= 0 && d1 <= 0 && d2 <= 0;
                    if (inside) { empty = false; break; }
                }
                if (!empty) continue;

                triangles.Add((a, b, c)); left.RemoveAt(i); progressed = true; break;
            }
            if (!progressed) break;        //< no progress, for instance a footprint that crosses itself
        }
        // With three corners left, this adds the last triangle. With more left, it is a fan that
        // may be wrong for a concave remainder.
        if (left.Count >= 3)
            for (int i = 1; i + 1 < left.Count; i++) triangles.Add((left[0], left[i], left[i + 1]));   //< fallback fan

        return triangles;
    }

    /// <summary>A wall all round the surface, so there is something to see when it is spun.</summary>
    static GeometryModel3D Sides(MeshGeometry3D top, int nx, int ny)
    {
        var mesh = new MeshGeometry3D();
        // The walls reach below z = 0, which is the height Lo, so they show under the lowest point
        // of the surface too.
        const double depth = 0.03;

        //Each edge is repeated at the bottom, and each repeat gets its own run of corners, so
        //the two walls that meet there do not share vertices. A shared corner averages its two
        //normals, so without this there would be a crease running all round the block.
        void Band(IEnumerable<int> indices)
        {
            Point3D? last = null;
            foreach (int i in indices)
            {
                var a = top.Positions[i];
                if (last is { } b)
                {
                    int baseIndex = mesh.Positions.Count;
                    mesh.Positions.AddRange(new[] { b, a, new Point3D(a.X, a.Y, -depth), new Point3D(b.X, b.Y, -depth) });
                    // Each segment gets four vertices of its own, so neighbouring segments never
                    // share a corner.
                    mesh.TriangleIndices.AddRange(new[] { baseIndex, baseIndex + 2, baseIndex + 1, baseIndex, baseIndex + 3, baseIndex + 2 });
                }
                last = a;
            }
        }

        // Row 0 is the top of the image, which is north because y is flipped in P.
        Band(Enumerable.Range(0, nx));                      //< north
        Band(Enumerable.Range(0, nx).Select(i => (ny - 1) * nx + i));   //< south
        Band(Enumerable.Range(0, ny).Select(j => j * nx));              //< west
        Band(Enumerable.Range(0, ny).Select(j => j * nx + nx - 1));     //< east

        var side = new DiffuseMaterial(Color.FromRgb(0x9A, 0x84, 0x64));
        return new GeometryModel3D(mesh, side) { BackMaterial = side };
    }

    static GeometryModel3D Ball(Point3D c, double r, Color color)
    {
        const int stacks = 6, slices = 8;
        var mesh = new MeshGeometry3D();

        // There are stacks + 1 rows and slices + 1 columns, with the seam column repeated so the
        // last slice closes the ring. Each pole row collapses to one point.
        for (int i = 0; i <= stacks; i++)
        {
            double theta = Math.PI * i / stacks;
            for (int j = 0; j <= slices; j++)
            {
                double phi = 2 * Math.PI * j / slices;
                mesh.Positions.Add(new Point3D(c.X + r * Math.Sin(theta) * Math.Cos(phi),
                    c.Y + r * Math.Sin(theta) * Math.Sin(phi), c.Z + r * Math.Cos(theta)));
            }
        }
        for (int i = 0; i < stacks; i++)
        {
            for (int j = 0; j < slices; j++)
            {
                int a = i * (slices + 1) + j, b = a + 1, q = a + slices + 1, d = q + 1;
                mesh.TriangleIndices.AddRange(new[] { a, q, b, b, q, d });
            }
        }

        var material = new DiffuseMaterial(color);
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }
}
