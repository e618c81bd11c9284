/*
 * Measures the length of a copper trace under a clicked point. It takes the first visible metal
 * layer, in MetalIndex order, that has a shape under the point, and rejects that shape unless it
 * is long and narrow. From there it grows a list of parts through the vias; each part is the
 * joined narrow copper on one layer around an entry point. LongestPath turns those parts into
 * grids of cells and runs weighted searches that keep to the middle of the copper, to find a route
 * from a grounded or fed end through the click to the far tip. The copper along that route becomes
 * a length through Strip, plus the via heights crossed, together with a permittivity factor.
 */
using Clipper2Lib;

namespace AntennaCore.Geometry;

/// <summary>
/// One click: the strip of copper under that click (and the copper joined to it through the vias), traced as
/// its centre-line, with the GROUND it runs over — where the ground is, not where the rectangle says it ends.
/// </summary>
public static class TraceLength
{
    /// <summary>
    /// A shape counts as a trace only if its strip length is at least this many times its strip
    /// width: a 5 × 2.5 mm rectangle gives 5 &lt; 6.25 and is refused.
    /// </summary>
    private const double TraceAspect = 2.5;
    /// <summary>
    /// Weight of the substrate's EpsilonR above 1 in the returned factor, and also the extra reach
    /// used when testing whether a cell touches same-layer ground.
    /// </summary>
    private const double SubstrateShare = 0.05;

    /// <summary>
    /// Returns either a result or a reason, never both; the reason text is written for the user who
    /// clicked.
    /// </summary>
    public static (TraceLengthResult? Result, string? Reason) At(EvaluatedModel model, Point2 p,
        IReadOnlyCollection<string>? hiddenLayers = null)
    {
        // Layers named in hiddenLayers are skipped, so a click on a hidden layer falls through to
        // the next visible one.
        IEnumerable<EvaluatedLayer> layers = model.MetalLayers.Where(l => hiddenLayers is null || !hiddenLayers.Contains(l.Name));

        foreach (EvaluatedLayer layer in layers.OrderBy(l => l.MetalIndex))
        {
            // Of all shapes under the point, the one with the smallest area wins, so a strip lying
            // on top of a larger plate is chosen over the plate.
            EvaluatedShape? shape = model.On(layer.Name).Where(s => TraceImpedance.Contains(s.Polygon, p))
                .OrderBy(s => Math.Abs(Clipper.Area(Path(s.Polygon)))).FirstOrDefault();
            if (shape is null)
            {
                continue;
            }

            (double length, double width) = Shape(shape.Polygon);
            // Length and width come from Strip, that is from the area and perimeter alone, so a
            // bent strip still measures about its centre-line length.
            if (length < TraceAspect * width)
            {
                return ((TraceLengthResult?)null, $"{shape.Name} on {layer.Name} is not a trace (about {length:0.#} × {width:0.#} mm): click on a narrow strip.");
            }

            // Shapes on any layer whose strip width is above twice the clicked strip's width are
            // treated as ground: with a 1.2 mm strip, anything wider than 2.4 mm is ground.
            double maxWidth = 2 * width;
            var parts = new List<Part>();  // the strip and a connected strip on another layer, and their links
            var links = new List<(int A, int B, Point2 At, double Height)>();
            var queue = new Queue<(EvaluatedLayer Layer, Point2 At, EvaluatedShape? Must, int Via, double Height)>();
            // The first item has no parent part (-1) and forces the clicked shape in, so part 0 is
            // always the clicked strip on the clicked layer.
            queue.Enqueue((layer, p, shape, -1, 0));
            // The shapes are the model's, shared between cuts: never changed, and every part copies what it keeps.
            while (queue.Count > 0)
            {
                var (l, at, must, via, height) = queue.Dequeue();
                // A via landing inside a part already built on that layer only adds a link, which
                // stops loops of vias from building the same part again.
                int found = parts.FindIndex(x => x.Layer.Name == l.Name && Inside(x, at));
                if (found >= 0)
                {
                    // A link from a part to itself is dropped.
                    if (via >= 0 && via != found)
                    {
                        links.Add((via, found, at, height));
                    }
                    continue;
                }

                // The forced shape is kept even when it is wider than maxWidth; every other shape
                // must pass IsTrace.
                List<PathD> paths = model.On(l.Name).Where(s => ReferenceEquals(s, must) || IsTrace(s.Polygon, maxWidth)).Select(s => Path(s.Polygon)).ToList();
                if (paths.Count == 0)
                {
                    continue;
                }

                // Overlapping and touching traces are merged into contours, rounded to 6 decimal
                // places.
                PathsD joined = Clipper.Union(new PathsD(paths), new PathsD(), FillRule.NonZero, 6);
                // The smallest positive contour around the entry point is taken, so an island
                // sitting inside another contour's hole is picked over the contour around it.
                PathD? outer = joined.Where(q => Clipper.IsPositive(q) && Clipper.PointInPolygon(new PointD(at.X, at.Y), q) != PointInPolygonResult.IsOutside).OrderBy(q => Math.Abs(Clipper.Area(q))).FirstOrDefault();
                if (outer is null)
                {
                    // The search moves on to the next queued entry without adding a part.
                    continue;   // a hole we descended into, or a contour the joining did not meet here
                }

                // Holes are the negative contours whose vertices all lie on or in the chosen outer
                // contour.
                List<PathD> holes = joined.Where(q => !Clipper.IsPositive(q) && q.All(v => Clipper.PointInPolygon(v, outer) != PointInPolygonResult.IsOutside)).ToList();
                // Only the original trace shapes that overlap the chosen contour by more than 1e-9
                // in area are kept as this part's pieces.
                List<PathD> strips = paths.Where(q => Math.Abs(Clipper.Area(Clipper.Intersect(new PathsD { q }, new PathsD { outer }, FillRule.NonZero, 6))) > 1e-9).ToList();

                // Ground on this layer is every shape that fails IsTrace, except the forced shape.
                List<PathD> groundHere = model.On(l.Name).Where(s => !ReferenceEquals(s, must) && !IsTrace(s.Polygon, maxWidth)).Select(s => Path(s.Polygon)).ToList();
                // Ground on other layers is collected from every other metal layer, whether or not
                // a via reaches it.
                var groundOther = model.MetalLayers.Where(o => o.Name != l.Name).Select(o => (o, paths: model.On(o.Name).Where(s => !IsTrace(s.Polygon, maxWidth)).Select(s => Path(s.Polygon)).ToList())).ToList();
                // A via counts as grounding when it spans this layer's Z, within 1e-9, and also
                // lands inside ground on another layer that it spans.
                List<Point2> groundVias = model.Vias.Where(v => v.Z1 - 1e-9 <= l.Z && l.Z <= v.Z2 + 1e-9 && groundOther.Any(g => v.Z1 - 1e-9 <= g.o.Z && g.o.Z <= v.Z2 + 1e-9 && g.paths.Any(q => Clipper.PointInPolygon(new PointD(v.Position.X, v.Position.Y), q) != PointInPolygonResult.IsOutside))).Select(v => v.Position).ToList();

                var part = new Part(l, outer, holes, strips, groundHere, groundOther.SelectMany(g => g.paths).ToList(), groundVias);
                parts.Add(part);
                // The new part's index is used as the parent index of the vias found inside it.
                int these = parts.Count - 1;
                if (via >= 0)
                {
                    links.Add((via, these, at, height));
                }

                // Every via that spans this layer and lies inside the part queues a visit to each
                // other layer it spans; the Z gap becomes the cost of crossing it.
                foreach (EvaluatedVia v in model.Vias.Where(v => v.Z1 - 1e-9 <= l.Z && l.Z <= v.Z2 + 1e-9 && Inside(part, v.Position)))
                {
                    foreach (EvaluatedLayer o in model.MetalLayers.Where(o => o.Name != l.Name && v.Z1 - 1e-9 <= o.Z && o.Z <= v.Z2 + 1e-9))
                    {
                        queue.Enqueue((o, v.Position, null, these, Math.Abs(o.Z - l.Z)));
                    }
                }
            }

            (List<PathD>[] runs, double distance, bool whole) = LongestPath(parts, links, width, p, model.Feeds);

            // The length is summed per joined region; area_s keeps the total area so the mean
            // width can be taken later.
            double length_ = 0, area_s = 0;
            List<IReadOnlyList<Point2>> lines = new();
            var pieces = new PathsD();
            for (int i = 0; i < parts.Count; i++)
            {
                if (runs[i].Count == 0)
                {
                    continue;
                }
                PathsD joined = Clipper.Union(new PathsD(runs[i]), new PathsD(), FillRule.NonZero, 6);
                foreach (PathD outer in joined.Where(Clipper.IsPositive))
                {
                    List<PathD> holes = joined.Where(q => !Clipper.IsPositive(q) && q.All(v => Clipper.PointInPolygon(v, outer) != PointInPolygonResult.IsOutside)).ToList();
                    double area = Math.Abs(Clipper.Area(outer)) - holes.Sum(h => Math.Abs(Clipper.Area(h)));
                    // Each region's length is the long side of the rectangle with the same area
                    // and perimeter, holes' perimeters included.
                    length_ += Strip(area, Perimeter(outer) + holes.Sum(Perimeter)).length;
                    area_s += area;
                    pieces.Add(outer);
                    pieces.AddRange(holes);
                    lines.Add(Points(outer));
                    lines.AddRange(holes.Select(Points));
                }
            }
            // No length is left when every copper cell lies over another layer's ground, or when
            // the route leaves no copper.
            if (length_ <= 0)
            {
                return ((TraceLengthResult?)null, $"{shape.Name} on {layer.Name} runs over the ground of another layer: a feed line (a transmission line), not an antenna.");
            }

            // The substrate is the dielectric layer whose top or bottom face is closest in Z to
            // the clicked layer; with none, EpsilonR is taken as 1 and ex is 1.
            EvaluatedLayer? substrate = model.DielectricLayers.OrderBy(d => Math.Min(Math.Abs(d.ZTop - layer.Z), Math.Abs(d.ZBottom - layer.Z))).FirstOrDefault();
            // Board shapes with the milled shapes cut out give the area that has substrate under
            // it.
            PathsD board = Clipper.Difference(new PathsD(model.On("Board").Select(s => Path(s.Polygon))), new PathsD(model.On("Milling").Select(s => Path(s.Polygon))), FillRule.NonZero, 6);
            PathsD exposed = Clipper.Intersect(Clipper.Union(pieces, new PathsD(), FillRule.EvenOdd, 6), board, FillRule.NonZero, 6);
            // Share of the measured copper lying over the board, clamped to [0, 1].
            double share = area_s > 0 ? Math.Clamp(Clipper.Area(exposed) / area_s, 0, 1) : 0;
            // Worked value: all copper over board with EpsilonR 4.4 gives 1 + 1 × 0.05 × 3.4 =
            // 1.17.
            double ex = 1 + share * SubstrateShare * ((substrate?.EpsilonR ?? 1) - 1);

            // Reported length adds the via heights crossed (distance); width is mean area over
            // length.
            return (new TraceLengthResult(layer.Name, lines, length_ + distance, length_ > 0 ? area_s / length_ : 0, ex, whole), null);
        }
        return ((TraceLengthResult?)null, "No copper under this point: click on a trace.");
    }

    /// <summary>
    /// One layer's connected trace copper, with the ground it must route around or may end on.
    /// </summary>
    private sealed record Part(EvaluatedLayer Layer, PathD Outer, List<PathD> Holes, List<PathD> Pieces, List<PathD> GroundHere, List<PathD> GroundOther, List<Point2> GroundVias);

    private static bool InPath(PathD q, Point2 c) => Clipper.PointInPolygon(new(c.X, c.Y), q) != PointInPolygonResult.IsOutside;
    /// <summary>
    /// True when the point, or one of the four points d away along the axes, is in or on the
    /// polygon.
    /// </summary>
    private static bool Near(PathD q, Point2 c, double d) => InPath(q, c) || InPath(q, new(c.X + d, c.Y)) || InPath(q, new(c.X - d, c.Y)) || InPath(q, new(c.X, c.Y + d)) || InPath(q, new(c.X, c.Y - d));

    private static bool Inside(Part part, Point2 at)
    {
        PointD pt = new(at.X, at.Y);
        // A point on the outer edge or on a hole's edge counts as inside; only points strictly
        // within a hole are excluded.
        return Clipper.PointInPolygon(pt, part.Outer) != PointInPolygonResult.IsOutside && part.Holes.All(h => Clipper.PointInPolygon(pt, h) != PointInPolygonResult.IsInside);
    }

    /// <summary>
    /// Returns, for each part, the copper kept along the route; the length in via heights crossed
    /// by the route; and whether no ground or feed end was found.
    /// </summary>
    private static (List<PathD>[] paths, double distance, bool whole) LongestPath(List<Part> parts, List<(int A, int B, Point2 At, double Height)> links, double width, Point2 clicked, IReadOnlyList<EvaluatedFeed> feeds)
    {
        var bounds = parts.Select(x => Clipper.GetBounds(x.Outer)).ToList();
        double area = bounds.Sum(b => b.Width * b.Height);
        // The cell is a third of the strip width, but grows so the combined bounding boxes stay
        // near 400,000 cells: 1.5 mm width over 100 × 50 mm of boxes gives max(0.5, 0.11) = 0.5
        // mm.
        double cell = Math.Max(width / 3, Math.Sqrt(area / 400_000));
        var offset = new List<int>();
        var size = new List<(int I, int J)>();
        int count = 0;
        foreach (RectD b in bounds)
        {
            // Each part gets its own grid over its bounding box, at least 1 × 1; offset holds
            // where that grid starts in the shared flat array.
            int i = Math.Max(1, (int)Math.Ceiling(b.Width / cell));
            int j = Math.Max(1, (int)Math.Ceiling(b.Height / cell));
            offset.Add(count);
            size.Add((i, j));
            count += i * j;
        }
        var copper = new bool[count];
        Point2 Centre(int k, int i, int j) => new(bounds[k].left + (i + 0.5) * cell, bounds[k].top + (j + 0.5) * cell);
        for (int k = 0; k < parts.Count; k++)
        {
            for (int j = 0; j < size[k].J; j++)
            {
                for (int i = 0; i < size[k].I; i++)
                {
                    Point2 c = Centre(k, i, j);
                    // A cell is copper when its centre is inside the part and not over ground on
                    // another layer, since such copper behaves as a feed line rather than as
                    // radiator.
                    copper[offset[k] + j * size[k].I + i] = Inside(parts[k], c) && !parts[k].GroundOther.Any(q => InPath(q, c));
                }
            }
        }

        // edge holds each copper cell's distance in cells from the copper's border, counted over
        // all eight neighbours; non-copper cells stay at int.MaxValue.
        var edge = new int[count];
        Array.Fill(edge, int.MaxValue);
        var queue = new Queue<int>();
        for (int k = 0; k < parts.Count; k++)
        {
            for (int j = 0; j < size[k].J; j++)
            {
                for (int i = 0; i < size[k].I; i++)
                {
                    int n = offset[k] + j * size[k].I + i;
                    if (!copper[n])
                    {
                        continue;
                    }
                    bool border = false;
                    for (int dj = -1; dj <= 1 && !border; dj++)
                    {
                        for (int di = -1; di <= 1 && !border; di++)
                        {
                            int i2 = i + di, j2 = j + dj;
                            // A copper cell is on the border when any neighbour is outside its
                            // grid or is not copper.
                            border = i2 < 0 || j2 < 0 || i2 >= size[k].I || j2 >= size[k].J || !copper[offset[k] + j2 * size[k].I + i2];
                        }
                    }
                    if (border)
                    {
                        edge[n] = 1;
                        queue.Enqueue(n);
                    }
                }
            }
        }
        while (queue.Count > 0)
        {
            int n = queue.Dequeue();
            int k = 0;
            // The owning part is found by stepping through the sorted offsets.
            while (k + 1 < offset.Count && offset[k + 1] <= n)
            {
                k++;
            }
            int m = n - offset[k];
            int i = m % size[k].I, j = m / size[k].I;
            for (int dj = -1; dj <= 1; dj++)
            {
                for (int di = -1; di <= 1; di++)
                {
                    int i2 = i + di, j2 = j + dj;
                    if (i2 >= 0 && j2 >= 0 && i2 < size[k].I && j2 < size[k].J)
                    {
                        int n2 = offset[k] + j2 * size[k].I + i2;
                        if (copper[n2] && edge[n2] > edge[n] + 1)
                        {
                            edge[n2] = edge[n] + 1;
                            queue.Enqueue(n2);
                        }
                    }
                }
            }
        }

        // wide is the widest strip width among all pieces, and at least the clicked width.
        double wide = Math.Max(width, parts.SelectMany(x => x.Pieces).Max(q => Strip(Math.Abs(Clipper.Area(q)), Perimeter(q)).width));
        // keep is the edge depth in cells that reaches the middle of the widest strip, and is at
        // least 1.
        double keep = Math.Max(1.0, wide / 2 / cell);
        var jumps = new Dictionary<int, List<(int, double)>>();
        foreach ((int a, int b, Point2 at, double h) in links)
        {
            // Each via link joins the nearest copper cell of each part to the via point, in both
            // directions, at the cost of the Z gap.
            int A = NearestCopperCell(a, at), B = NearestCopperCell(b, at);
            if (A >= 0 && B >= 0)
            {
                Add(A, B, h);
                Add(B, A, h);
            }
        }

        var paths = parts.Select(_ => new List<PathD>()).ToArray();
        // With no copper cell at all, empty paths and a zero distance are returned, marked whole.
        int first = Array.IndexOf(copper, true);
        if (first < 0)
        {
            return (paths, 0, true);
        }

        var grounded = new List<int>();
        for (int n = 0; n < count; n++)
        {
            if (!copper[n])
            {
                continue;
            }
            int k = PartOf(n);
            Point2 c = CentreOf(n);
            // A cell is grounded when it lies within half a cell plus 0.05 of same-layer ground,
            // or within a cell plus 0.5 on each axis of a grounding via.
            if (parts[k].GroundHere.Any(q => Near(q, c, cell / 2 + SubstrateShare)) || parts[k].GroundVias.Any(v => Math.Abs(v.X - c.X) <= cell + 0.5 && Math.Abs(v.Y - c.Y) <= cell + 0.5))
            {
                grounded.Add(n);
            }
        }
        // The search starts at the copper cell of part 0 nearest the click, or at the first copper
        // cell when part 0 has none.
        int start = NearestCopperCell(0, clicked);
        if (start < 0)
        {
            start = first;
        }
        double[] reach = Reach(start).dist;
        // Grounded cells that cannot be reached from the start are dropped.
        grounded.RemoveAll(n => double.IsInfinity(reach[n]));

        // Without ground, a feed whose start or end lies within 1.0 of any part's outline adds the
        // reachable copper cell nearest to either end.
        if (grounded.Count == 0)
        {
            foreach (EvaluatedFeed feed in feeds)
            {
                Point2[] ends = new[] { feed.Start, feed.Stop };
                if (!parts.Any(x => ends.Any(e => Near(x.Outer, e, 1.0))))
                {
                    continue;
                }
                int best = -1;
                double bd = double.MaxValue;
                for (int n = 0; n < count; n++)
                {
                    if (!copper[n] || double.IsInfinity(reach[n]))
                    {
                        continue;
                    }
                    Point2 c = CentreOf(n);
                    double d = ends.Min(e => (c.X - e.X) * (c.X - e.X) + (c.Y - e.Y) * (c.Y - e.Y));
                    if (d < bd)
                    {
                        bd = d;
                        best = n;
                    }
                }
                if (best >= 0)
                {
                    grounded.Add(best);
                }
            }
        }

        (double[] distA, int[] backA) = grounded.Count > 0 ? Reach(grounded.ToArray()) : Reach(Farthest(reach));
        int end = Farthest(distA);
        if (grounded.Count > 0 && start >= 0 && !double.IsInfinity(distA[start]))
        {
            // Cells are visited from the farthest to the nearest, so each cell is handled before
            // its parent in the search tree.
            var near = Enumerable.Range(0, count).Where(n => !double.IsInfinity(distA[n])).OrderByDescending(n => distA[n]).ToList();
            int[] root = new int[count];
            for (int n = 0; n < count; n++)
            {
                root[n] = n;
            }
            foreach (int n in near)
            {
                // root carries upward the deepest cell of each branch, so root[n] becomes the
                // farthest tip reached through n.
                if (backA[n] >= 0 && distA[root[n]] > distA[root[backA[n]]])
                {
                    root[backA[n]] = root[n];
                }
            }
            Point2 here = CentreOf(start);
            int top = root[start];
            foreach (int n in near)
            {
                if (PartOf(n) != PartOf(start))
                {
                    continue;
                }
                Point2 c = CentreOf(n);
                // Among same-part cells within one strip width of the start, the branch with the
                // deepest tip is chosen, so a click just beside a fork still follows the longer
                // arm.
                if ((c.X - here.X) * (c.X - here.X) + (c.Y - here.Y) * (c.Y - here.Y) <= width * width && distA[root[n]] > distA[top])
                {
                    top = root[n];
                }
            }
            end = top;
        }

        var longest = parts.Select(_ => new PathsD()).ToArray();
        double distance = 0;
        PathD? run = null;
        // The route is walked back from its tip to its source; a new run begins each time the
        // route changes part.
        for (int n = end; n >= 0; n = backA[n])
        {
            int k = PartOf(n);
            Point2 c = CentreOf(n);
            if (run is null)
            {
                longest[k].Add(run = new PathD());
            }
            run.Add(new PointD(c.X, c.Y));
            if (backA[n] >= 0 && PartOf(backA[n]) != k)
            {
                // The cost of a step between parts is the via jump's height, added to distance.
                distance += distA[n] - distA[backA[n]];
                run = null;
            }
        }
        for (int k = 0; k < parts.Count; k++)
        {
            if (longest[k].Count == 0)
            {
                continue;
            }
            // Each run is widened by half the widest strip plus one cell, with square ends.
            PathsD ext = Clipper.InflatePaths(longest[k], wide / 2 + cell, JoinType.Miter, EndType.Square, 4, 6);
            PathsD ground = Clipper.Difference(Clipper.Union(new PathsD(parts[k].Pieces), new PathsD(), FillRule.NonZero, 6), new PathsD(parts[k].GroundOther), FillRule.NonZero, 6);
            // Copper not over other-layer ground is kept where it falls inside the widened route.
            paths[k].AddRange(Clipper.Intersect(ground, ext, FillRule.NonZero, 6));
            // Small copper pieces outside the widened band, below half of wide squared in area,
            // are kept too, so short stubs at the edge of the route still count.
            paths[k].AddRange(Clipper.Difference(ground, ext, FillRule.NonZero, 6).Where(q => Clipper.IsPositive(q) && Math.Abs(Clipper.Area(q)) < wide * wide / 2));
        }
        // whole is true only when neither ground nor a feed end was found.
        return (paths, distance, grounded.Count == 0);

        int PartOf(int n)
        {
            // Scans from the last grid back until the grid's offset is not past n.
            int k = offset.Count - 1;
            while (offset[k] > n)
            {
                k--;
            }
            return k;
        }

        Point2 CentreOf(int n)
        {
            int k = PartOf(n);
            int m = n - offset[k];
            return Centre(k, m % size[k].I, m / size[k].I);
        }

        // Step cost factor: border cells cost more, central cells cost 1; with keep 1.5, edge 1
        // gives 1 + 3 × (1 − 1/1.5) = 2 and edge 2 gives 1.
        double Cost(int n) => 1 + 3 * Math.Max(0, 1 - edge[n] / keep);

        // Searches only part k's cells and returns -1 when that part has no copper.
        int NearestCopperCell(int k, Point2 at)
        {
            int best = -1;
            double bd = double.MaxValue;
            for (int n = offset[k]; n < offset[k] + size[k].I * size[k].J; n++)
            {
                if (!copper[n])
                {
                    continue;
                }
                Point2 c = CentreOf(n);
                double d = (c.X - at.X) * (c.X - at.X) + (c.Y - at.Y) * (c.Y - at.Y);
                if (d < bd)
                {
                    bd = d;
                    best = n;
                }
            }
            return best;
        }

        void Add(int from, int to, double height)
        {
            if (!jumps.TryGetValue(from, out List<(int, double)>? list))
            {
                jumps[from] = list = new List<(int, double)>();
            }
            list.Add((to, height));
        }

        (double[] dist, int[] back) Reach(params int[] starts)
        {
            // Multi-source Dijkstra over the cells and the via jumps; back[n] is the cell it was
            // reached from, -1 for a source or an unreached cell.
            double[] dist = new double[count];
            Array.Fill(dist, double.PositiveInfinity);
            int[] back = new int[count];
            Array.Fill(back, -1);
            var open = new PriorityQueue<int, double>();
            foreach (int n in starts)
            {
                dist[n] = 0;
                open.Enqueue(n, 0);
            }
            while (open.TryDequeue(out int n, out double d))
            {
                // Stale queue entries, left behind when a shorter distance was found later, are
                // skipped.
                if (d > dist[n])
                {
                    continue;
                }
                int k = PartOf(n);
                int m = n - offset[k], i = m % size[k].I, j = m / size[k].I;
                for (int dj = -1; dj <= 1; dj++)
                {
                    for (int di = -1; di <= 1; di++)
                    {
                        if (di == 0 && dj == 0)
                        {
                            continue;
                        }
                        int i2 = i + di, j2 = j + dj;
                        if (i2 < 0 || j2 < 0 || i2 >= size[k].I || j2 >= size[k].J)
                        {
                            continue;
                        }
                        int n2 = offset[k] + j2 * size[k].I + i2;
                        if (!copper[n2])
                        {
                            continue;
                        }
                        // A straight step costs one cell, a diagonal step √2 cells, each scaled by
                        // the cost of the cell entered.
                        double r = d + cell * (di != 0 && dj != 0 ? Math.Sqrt(2) : 1) * Cost(n2);
                        if (r < dist[n2])
                        {
                            dist[n2] = r;
                            back[n2] = n;
                            open.Enqueue(n2, r);
                        }
                    }
                }
                // Via jumps cost only their height, without the cell cost factor.
                if (jumps.TryGetValue(n, out List<(int, double)>? hops))
                {
                    foreach ((int n2, double r) in hops)
                    {
                        if (d + r < dist[n2])
                        {
                            dist[n2] = d + r;
                            back[n2] = n;
                            open.Enqueue(n2, d + r);
                        }
                    }
                }
            }
            return (dist, back);
        }

        // Returns the first reachable cell with the largest distance, or -1 when none is
        // reachable.
        int Farthest(double[] dist)
        {
            int best = -1;
            for (int n = 0; n < count; n++)
            {
                if (!double.IsInfinity(dist[n]) && (best < 0 || dist[n] > dist[best]))
                {
                    best = n;
                }
            }
            return best;
        }
    }

    /// <summary>The length and the width of the rectangle that has this area and this perimeter.</summary>
    public static (double length, double width) Strip(double area, double perimeter)
    {
        // Side lengths L and W with L + W = P/2 and L·W = A give L = (P + √(P² − 16A))/4; for a 10
        // × 1 rectangle, (22 + √(484 − 160))/4 = 10 and the width is 10/10 = 1. A negative root is
        // clamped to 0.
        double half = (perimeter + Math.Sqrt(Math.Max(0, perimeter * perimeter - 16 * area))) / 4;
        return (half, half > 0 ? area / half : 0);
    }

    private static (double length, double width) Shape(IReadOnlyList<Point2> poly)
    {
        // Only the area's size is used, so the winding direction of the polygon does not matter.
        PathD q = Path(poly);
        return Strip(Math.Abs(Clipper.Area(q)), Perimeter(q));
    }

    /// <summary>A thin copper band: its strip width is above zero and no more than <paramref name="maxWidth"/>.</summary>
    private static bool IsTrace(IReadOnlyList<Point2> poly, double maxWidth) => Shape(poly).width is double w and > 0 && w <= maxWidth;

    /// <summary>
    /// Converts to Clipper's point type, keeping the vertex order.
    /// </summary>
    private static PathD Path(IReadOnlyList<Point2> poly) => new(poly.Select(v => new PointD(v.X, v.Y)));
    private static List<Point2> Points(PathD path) => path.Select(v => new Point2(v.x, v.y)).ToList();

    /// <summary>
    /// Sums every edge, including the one that closes the last vertex back to the first.
    /// </summary>
    private static double Perimeter(PathD q)
    {
        double perimeter = 0;
        for (int i = 0; i < q.Count; i++)
        {
            PointD a = q[i], b = q[(i + 1) % q.Count];
            perimeter += Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
        }
        return perimeter;
    }
}
