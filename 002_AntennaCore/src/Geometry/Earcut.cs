namespace AntennaCore.Geometry;

/// <summary>
/// Triangulates a polygon with holes by ear clipping. The vertices come as one flat list of x, y
/// pairs: the outer ring first, then each hole, which starts at the vertex index given in
/// <c>holeStarts</c>. Each hole is bridged into the outer ring at a vertex it can see, and the
/// single ring left is clipped ear by ear. The answer is vertex indices, three per triangle.
/// </summary>
public static class Earcut
{
    public static List<int> Triangulate(double[] xy, IReadOnlyList<int> holeStarts)
    {
        int n = xy.Length / 2;
        var result = new List<int>();
        if (n < 3) return result;
        double X(int i) => xy[2 * i];
        double Y(int i) => xy[2 * i + 1];
        double SignedArea(List<int> r) => r.Select((v, k) => X(v) * Y(r[(k + 1) % r.Count]) - X(r[(k + 1) % r.Count]) * Y(v)).Sum() / 2;

        List<int> Ring(int from, int to) => Enumerable.Range(from, to - from).ToList();
        var starts = holeStarts.Where(s => s > 0 && s < n).Distinct().Order().ToList();
        var outer = Ring(0, starts.Count > 0 ? starts[0] : n);
        if (SignedArea(outer) < 0) outer.Reverse();
        var holes = starts.Select((s, k) => Ring(s, k + 1 < starts.Count ? starts[k + 1] : n))
            .Where(h => h.Count >= 3).ToList();
        foreach (var h in holes) if (SignedArea(h) > 0) h.Reverse();

        // Bridge the holes, the rightmost first, each from its rightmost vertex to the nearest
        // ring vertex whose segment crosses no edge.
        foreach (var hole in holes.OrderByDescending(h => h.Max(X)))
        {
            int hi = hole.IndexOf(hole.MaxBy(X));
            int h = hole[hi];
            int best = -1;
            double bestD = double.MaxValue;
            for (int k = 0; k < outer.Count; k++)
            {
                int o = outer[k];
                double d = (X(o) - X(h)) * (X(o) - X(h)) + (Y(o) - Y(h)) * (Y(o) - Y(h));
                if (d >= bestD || !Visible(h, o, outer, holes)) continue;
                (best, bestD) = (k, d);
            }
            if (best < 0) best = outer.IndexOf(outer.MinBy(o => (X(o) - X(h)) * (X(o) - X(h)) + (Y(o) - Y(h)) * (Y(o) - Y(h))));
            // outer[best] -> round the hole back to its start -> outer[best] again
            var splice = Enumerable.Range(0, hole.Count + 1).Select(k => hole[(hi + k) % hole.Count]).Append(outer[best]).ToList();
            outer.InsertRange(best + 1, splice);
        }

        bool Visible(int a, int b, List<int> ring, List<List<int>> others)
        {
            foreach (var r in others.Prepend(ring))
                for (int k = 0; k < r.Count; k++)
                {
                    int p = r[k], q = r[(k + 1) % r.Count];
                    if (p == a || q == a || p == b || q == b) continue;
                    if (Cross(a, b, p) * Cross(a, b, q) < 0 && Cross(p, q, a) * Cross(p, q, b) < 0) return false;
                }
            return true;
        }
        double Cross(int a, int b, int c) => (X(b) - X(a)) * (Y(c) - Y(a)) - (Y(b) - Y(a)) * (X(c) - X(a));
        bool Inside(int p, int a, int b, int c) =>
            Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

        var ringLeft = outer;
        int guard = 0;
        while (ringLeft.Count > 3 && guard++ < 10 * n * n)
        {
            bool clipped = false;
            for (int k = 0; k < ringLeft.Count; k++)
            {
                int a = ringLeft[(k + ringLeft.Count - 1) % ringLeft.Count], b = ringLeft[k], c = ringLeft[(k + 1) % ringLeft.Count];
                if (Cross(a, b, c) <= 0) continue;
                bool ear = true;
                foreach (int p in ringLeft)
                    if (p != a && p != b && p != c && !(X(p) == X(a) && Y(p) == Y(a)) && !(X(p) == X(b) && Y(p) == Y(b))
                        && !(X(p) == X(c) && Y(p) == Y(c)) && Inside(p, a, b, c)) { ear = false; break; }
                if (!ear) continue;
                result.AddRange([a, b, c]);
                ringLeft.RemoveAt(k);
                clipped = true;
                break;
            }
            // Nothing convex is left (degenerate or self-touching input): drop a flat vertex.
            if (!clipped)
            {
                int k = Enumerable.Range(0, ringLeft.Count).MinBy(k => Math.Abs(Cross(
                    ringLeft[(k + ringLeft.Count - 1) % ringLeft.Count], ringLeft[k], ringLeft[(k + 1) % ringLeft.Count])));
                ringLeft.RemoveAt(k);
            }
        }
        if (ringLeft.Count == 3 && Math.Abs(Cross(ringLeft[0], ringLeft[1], ringLeft[2])) > 0) result.AddRange(ringLeft);
        return result;
    }
}
