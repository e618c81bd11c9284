using Clipper2Lib;

namespace AntennaCore.Geometry;

/// <summary>
/// Given a point, the pad under or next to it: the biggest circle of copper
/// around the point, with the copper outline about it kept for drawing.
/// </summary>
public static class PadFinder
{
    public const double SearchRadius = 3.0;

    // the pad's circle no smaller than this radius
    public const double MinRadius = 0.25;

    /// <summary>
    /// The point nearest to `from`, no further than `reach`, that lies on copper with a
    /// disc of `postHalf` (at least <see cref="MinRadius"/>) around it crossing no copper
    /// edge; moved to the centre of the pad there when one is found. Null where nothing
    /// within `reach` will do.
    /// </summary>
    public static Point2? NearestContact(
        IEnumerable<IReadOnlyList<Point2>> copper, Point2 from, double reach, double postHalf)
    {
        // The square reaches 1 past `reach`, so copper edges within 1 of any candidate point fall
        // inside it. With reach 2 around (0, 0) it spans -3 to 3 on both axes.
        var near = reach + 1.0;
        var pastX = from.X - near;
        var farX = from.X + near;
        var downY = from.Y - near;
        var upY = from.Y + near;
        // Rings of fewer than three points hold no area. This filtered list is also what Find is
        // given.
        var rings = copper.Where(p => p.Count > 2).ToList();
        var parts = new PathsD();
        foreach (var p in rings)
        {
            var box = Bounds.Of(p);
            if (box.MaxX < pastX || box.MinX > farX || box.MaxY < downY || box.MinY > upY)
                continue; // a pad out of reach stays out of the cells below
            parts.Add(new PathD(p.Select(q => new PointD(q.X, q.Y))));
        }
        if (parts.Count == 0) return null;
        // the copper cut down to the square around the reach
        var board = new PathsD { new() { new(pastX, downY), new(farX, downY), new(farX, upY), new(pastX, upY) } };
        // The last argument keeps 4 decimal places of the coordinates while clipping.
        var cut = Clipper.Intersect(parts, board, FillRule.NonZero, 4);
        if (cut.Count == 0) return null;
        // The bounds let Inside skip a ring without the full point-in-polygon test.
        var boxes = cut.Select(p => Clipper.GetBounds(p)).ToList();
        // the copper's edges sorted into 1 mm cells
        var cells = new Dictionary<(int, int), List<(double, double, double, double)>>();
        // A hole lies within its outer ring, so a point in a hole is counted twice and gets an
        // even count. A point on an edge counts as in.
        bool Inside(double x, double y)
        {
            var pt = new PointD(x, y);
            int crossings = 0;
            for (var k = 0; k < cut.Count; k++)
            {
                if (x < boxes[k].left || x > boxes[k].right || y < boxes[k].top || y > boxes[k].bottom) continue;
                if (Clipper.PointInPolygon(pt, cut[k]) != PointInPolygonResult.IsOutside) crossings++;
            }
            return crossings % 2 == 1;
        }
        // no copper edge nearer than `radius` to the point
        bool Clear(double cx, double cy, double radius)
        {
            // An edge nearer than `radius` has its nearest point inside the disc's bounding
            // square. Every edge is listed in each cell its bounding box touches, so these cells
            // are enough.
            for (int i = (int)Math.Floor(cx - radius); i <= (int)Math.Floor(cx + radius); i++)
                for (int j = (int)Math.Floor(cy - radius); j <= (int)Math.Floor(cy + radius); j++)
                {
                    if (!cells.TryGetValue((i, j), out var cell)) continue;
                    foreach (var (ax, ay, bx, by) in cell)
                    {
                        var abx = bx - ax;
                        var aby = by - ay;
                        var len = abx * abx + aby * aby;
                        // t projects the point onto the edge, clamped to its ends. A zero-length
                        // edge is measured from its start point.
                        var t = len > 0 ? Math.Clamp(((cx - ax) * abx + (cy - ay) * aby) / len, 0, 1) : 0;
                        var dx = ax + t * abx - cx;
                        var dy = ay + t * aby - cy;
                        // The test is strict, so an edge exactly `radius` away still leaves the
                        // disc clear.
                        if (dx * dx + dy * dy < radius * radius) return false;
                    }
                }
            return true;
        }
        foreach (var part in cut)
            for (int i = 0; i < part.Count; i++)
            {
                var a = part[i];
                var b = part[(i + 1) % part.Count];
                // edges lying along the cutting square are not copper edges
                if ((Math.Abs(a.x - pastX) < 1e-6 && Math.Abs(b.x - pastX) < 1e-6) ||
                    (Math.Abs(a.x - farX) < 1e-6 && Math.Abs(b.x - farX) < 1e-6) ||
                    (Math.Abs(a.y - downY) < 1e-6 && Math.Abs(b.y - downY) < 1e-6) ||
                    (Math.Abs(a.y - upY) < 1e-6 && Math.Abs(b.y - upY) < 1e-6))
                    continue;
                // Each edge goes into every cell of its bounding box, so it may be listed in cells
                // it never crosses.
                for (int ix = (int)Math.Floor(Math.Min(a.x, b.x)); ix <= (int)Math.Floor(Math.Max(a.x, b.x)); ix++)
                    for (int iy = (int)Math.Floor(Math.Min(a.y, b.y)); iy <= (int)Math.Floor(Math.Max(a.y, b.y)); iy++)
                        (cells.TryGetValue((ix, iy), out var cell) ? cell : cells[(ix, iy)] = []).Add((a.x, a.y, b.x, b.y));
            }
        var postCentre = Math.Max(MinRadius, postHalf);
        var candidates = new List<(double x, double y, double f)>();
        // The grid step is MinRadius. With reach 2 that is 17 by 17 points, of which those within
        // the circle are kept. f holds the squared distance, which is enough for ordering.
        for (var y = from.Y - reach; y <= from.Y + reach + 1e-9; y += MinRadius)
            for (var x = from.X - reach; x <= from.X + reach + 1e-9; x += MinRadius)
            {
                var d = (x - from.X) * (x - from.X) + (y - from.Y) * (y - from.Y);
                if (d > reach * reach) continue;
                candidates.Add((x, y, d));
            }
        // OrderBy is stable, so points at equal distance keep their row order, lowest y first.
        foreach (var (x, y, _) in candidates.OrderBy(p => p.f))
        {
            // a point on copper whose disc of the post's half-width crosses no copper edge
            if (!Inside(x, y) || !Clear(x, y, postCentre)) continue;
            // Where Find gives no pad, the grid point itself, rounded to 2 decimals, is returned.
            return Find(rings, new(x, y))?.Centre
                ?? new(Math.Round(x, 2), Math.Round(y, 2));
        }
        return null;
    }

    /// <summary>
    /// The pad holding `q`: the biggest circle inside the copper outline around the point,
    /// with that outline cut to the circle's neighbourhood. Null where there is no copper
    /// around the point or the circle is smaller than <see cref="MinRadius"/> or too large.
    /// </summary>
    public static PadSpot? Find(IEnumerable<IReadOnlyList<Point2>> copper, Point2 q)
    {
        const double reach = 3.5;
        var pastX = q.X - reach;
        var farX = q.X + reach;
        var downY = q.Y - reach;
        var upY = q.Y + reach;
        var near = copper
            .Where(p => p.Count >= 3 && Bounds.Of(p) is var box
                && box.MaxX >= q.X - reach && box.MinX <= q.X + reach
                && box.MaxY >= q.Y - reach && box.MinY <= q.Y + reach)
            .Select(p => new PathD(p.Select(v => new PointD(v.X, v.Y)))).ToList();
        if (near.Count == 0) return null;
        var cut = Clipper.Intersect(new PathsD(near),
            new PathsD { new() { new(q.X - reach, q.Y - reach), new(q.X + reach, q.Y - reach),
                new(q.X + reach, q.Y + reach), new(q.X - reach, q.Y + reach) } },
            FillRule.NonZero, 4);
        var mark = new PointD(q.X, q.Y);
        // of the outlines round the mark, the smallest
        PathD? outer = null;
        // The intersection returns outer rings with positive orientation and holes with negative.
        // The smallest outer ring around the mark is the one nearest it, such as an island inside
        // another ring's hole.
        foreach (var part in cut.Where(Clipper.IsPositive))
            if (Clipper.PointInPolygon(mark, part) != PointInPolygonResult.IsOutside &&
                (outer is null || Math.Abs(Clipper.Area(part)) < Math.Abs(Clipper.Area(outer))))
                outer = part;
        if (outer is null) return null;
        // Only holes whose first point lies strictly inside the chosen outer ring belong to it.
        var holes = cut.Where(p => !Clipper.IsPositive(p) &&
            Clipper.PointInPolygon(p[0], outer) == PointInPolygonResult.IsInside).ToList();
        // the edges of the outer ring and its holes, leaving out those along the cutting square
        var edges = new List<(double, double, double, double)>();
        foreach (var ring in holes.Prepend(outer))
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                if ((Math.Abs(a.x - pastX) < 1e-6 && Math.Abs(b.x - pastX) < 1e-6) ||
                    (Math.Abs(a.x - farX) < 1e-6 && Math.Abs(b.x - farX) < 1e-6) ||
                    (Math.Abs(a.y - downY) < 1e-6 && Math.Abs(b.y - downY) < 1e-6) ||
                    (Math.Abs(a.y - upY) < 1e-6 && Math.Abs(b.y - upY) < 1e-6))
                    continue;
                edges.Add((a.x, a.y, b.x, b.y));
            }
        if (edges.Count == 0) return null;
        // The coarse pass takes 0.2 steps over 6 by 6, a grid of 31 by 31 points.
        var far = Pole(q.X, q.Y, SearchRadius, 0.2);
        if (far.reach < MinRadius) return null;
        // a finer search around the coarse pole
        var p2 = Pole(far.x, far.y, 0.2, 0.02);
        // A fine pass that found nothing, or a smaller reach, keeps the coarse result.
        if (p2.reach < far.reach) p2 = far;
        // A radius below MinRadius, or at least this bound, gives no pad.
        if (p2.reach < MinRadius || p2.reach >= 2.4000000000000004) return null;
        var centre = new Point2(Math.Round(p2.x, 3), Math.Round(p2.y, 3));
        // r is twice the pad radius. A pad radius of 0.5 cuts the outline to a 40-sided circle of
        // radius 1.
        var r = 2 * p2.reach;
        // the outline within twice the circle's radius, kept for drawing
        var C = new PathD(Enumerable.Range(0, 40).Select(i =>
            new PointD(centre.X + r * Math.Cos(i * Math.PI / 20), centre.Y + r * Math.Sin(i * Math.PI / 20))));
        var rings = Clipper.Intersect(new PathsD(holes.Prepend(outer)), new PathsD { C }, FillRule.EvenOdd, 4);
        return new PadSpot(centre, p2.reach,
            rings.Select(p => p.Select(v => new Point2(v.x, v.y)).ToList()).ToList());

        // on the outer ring's copper and out of every hole
        bool Land(double x, double y)
        {
            var pt = new PointD(x, y);
            return Clipper.PointInPolygon(pt, outer) != PointInPolygonResult.IsOutside &&
                holes.All(h => Clipper.PointInPolygon(pt, h) == PointInPolygonResult.IsOutside);
        }

        // the distance to the nearest edge
        double Gap(double x, double y)
        {
            double d = double.MaxValue;
            foreach (var (ax, ay, bx, by) in edges)
            {
                var abx = bx - ax;
                var aby = by - ay;
                var len = abx * abx + aby * aby;
                var t = len > 0 ? Math.Clamp(((x - ax) * abx + (y - ay) * aby) / len, 0, 1) : 0;
                var dx = ax + t * abx - x;
                var dy = ay + t * aby - y;
                if (dx * dx + dy * dy < d) d = dx * dx + dy * dy;
            }
            return Math.Sqrt(d);
        }

        // the point of the grid around (cx, cy) farthest from any edge
        (double x, double y, double reach) Pole(double cx, double cy, double extent, double step)
        {
            var cands = new List<(double x, double y, double r)>();
            for (var y = cy - extent; y <= cy + extent + 1e-9; y += step)
                for (var x = cx - extent; x <= cx + extent + 1e-9; x += step)
                {
                    // Points more than 3 from q are never candidates, in either pass.
                    if ((x - q.X) * (x - q.X) + (y - q.Y) * (y - q.Y) > 9) continue; // 3 mm
                    if (!Land(x, y)) continue;
                    cands.Add((x, y, Gap(x, y)));
                }
            // With no copper on the grid the reach is 0, which then fails the MinRadius check.
            if (cands.Count == 0) return (cx, cy, 0);
            // the mean of the points within 3% of the best, or the best itself when that mean is off the copper
            var best = cands.Max(s => s.r);
            // Averaging the near-best points centres the pole along a strip of even width, where
            // many points tie.
            var conn = cands.Where(s => s.r >= 0.97 * best).ToList();
            var px = conn.Average(s => s.x);
            var py = conn.Average(s => s.y);
            // The mean of scattered points can land in a hole or off the ring. In that case the
            // single best point is used.
            if (!Land(px, py)) return conn.MaxBy(s => s.r);
            return (px, py, Gap(px, py));
        }
    }
}
