using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.Tuning;
using Clipper2Lib;

namespace AntennaCore.Analysis;

/// <summary>What the signal trace is doing, reported rather than judged.</summary>
public sealed class AntennaGeometry
{
    /// <summary>
    /// A trace is at least 2.5 times as long as its strip width. Shapes within 0.01 mm of each
    /// other count as touching.
    /// </summary>
    const double TraceAspect = 2.5, Touch = .01;

    /// <summary>
    /// Keyed by list identity, not by content: an equal list built anew is measured again. A
    /// polygon list must not change after it is first measured, or its cached values stop matching
    /// it.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        IReadOnlyList<Point2>, Cached> Cache = new();

    /// <summary>A shape's polygon setup, computed once. Polygon comparisons
    /// are the expensive thing in this module. The cache does not hold the
    /// polygons, so cached values live exactly as long as the shapes do.</summary>
    sealed class Cached(PathD path, Bounds bounds, double area,
                        double length, double width)
    {
        public readonly PathD Path = path;
        public readonly Bounds Bounds = bounds;
        public readonly double Area = area, Length = length, Width = width;
    }

    public required string Feed { get; init; }
    public required string SignalLayer { get; init; }
    public required Point2 FeedPoint { get; init; }

    /// <summary>The connected shapes.</summary>
    public List<string> Antenna { get; } = [];
    /// <summary>What the feed meets when no arm touches it: "plane" or "nothing".</summary>
    public string? FeedProblem { get; set; }

    /// <summary>The layer a vertical feed's ground end lands on, when it is
    /// not the signal layer.</summary>
    public string? GroundEndLayer { get; set; }
    public bool GroundEndOpen { get; set; }
    /// <summary>A metal layer between the feed's layers that the feed point touches.</summary>
    public string? FeedCrosses { get; set; }

    public double? ArmLengthMm { get; set; }
    public double? EstimateHz { get; set; }
    public double EpsilonEff { get; set; } = 1;

    /// <summary>From the feed point to the nearest place the antenna meets ground.</summary>
    public double? FeedToShortMm { get; set; }
    public string? ShortTo { get; set; }

    /// <summary>How close the arm runs to metal on other layers or to the
    /// ground planes. Zero means they touch.</summary>
    public double? ClearanceMm { get; set; }
    /// <summary>Share of the arm's area within <see cref="NearDistanceMm"/> of
    /// other metal or ground, beyond what other metal overlaps directly.</summary>
    public double NearShare { get; set; }
    /// <summary>How close counts as near: a hundredth of a free-space
    /// wavelength at the target, at least a millimetre.</summary>
    public double NearDistanceMm { get; set; }
    /// <summary>Share of the arm overlapped by the worst single other layer.
    /// This is what stray capacitance is made of.</summary>
    public double OverShare { get; set; }
    public string? OverLayer { get; set; }

    /// <summary>The narrowest trace in the antenna.</summary>
    public double? MinWidthMm { get; set; }
    public double? MinGapMm { get; set; }
    public Dictionary<string, double> Widths { get; } = new(StringComparer.Ordinal);
    /// <summary>The larger side of the biggest contiguous piece of ground.
    /// Null when there is none.</summary>
    public double? GroundSizeMm { get; set; }

    /// <summary>Traces near the antenna, long enough to matter, that are not
    /// part of it and connect to nothing. At most six reported.</summary>
    public List<string> FloatingStrips { get; } = [];

    /// <summary>What the board fit reports about the design lying off the
    /// board, if anything.</summary>
    public string? OffBoard { get; set; }

    /// <param name="full">Also the board fit, the ground size, gaps, overlap
    /// shares and floating strips. Without it only the part that decides
    /// between candidates is computed.</param>
    /// <param name="estimateEffective">Measure the longest traces for the effective permittivity
    /// (TraceLength); without it the summed trace length gives the estimate.</param>
    public static AntennaGeometry? Of(EvaluatedModel m, string feedName,
                                      double targetHz, bool full = true, bool estimateEffective = true)
    {
        // An unknown name falls back to the first feed; null only when the model has no feeds.
        var feed = m.Feeds.FirstOrDefault(f => f.Name == feedName) ?? m.Feeds.FirstOrDefault();
        if (feed == null) return null;

        double sigZ = feed.Mode == FeedMode.Vertical ? feed.Z2 : feed.Z1;
        // Ties go to the layer listed first, since OrderBy keeps input order.
        var layer = m.MetalLayers.OrderBy(l => Math.Abs(l.Z - sigZ)).FirstOrDefault();
        if (layer == null) return null;

        var metal = m.On(layer.Name).Where(s => s.Polygon.Count >= 3).ToList();

        // Which end of the stub the arm hangs from; the other end is ground.
        Point2 fp = feed.Start, sp = feed.Start;
        // A vertical feed keeps both ends at its start point; its two ends differ only by layer.
        var groundLayer = layer;
        if (feed.Mode == FeedMode.Vertical)
        {
            // A vertical feed's ground is the metal layer nearest its first end.
            groundLayer = m.MetalLayers.First(
                l => Math.Abs(l.Z - feed.Z1) == m.MetalLayers.Min(
                    x => Math.Abs(x.Z - feed.Z1)));
        }
        else
        {
            // The end that lands on a plane is the ground end. Both or
            // neither: the start is taken as ground.
            bool sp1 = metal.Any(s => PlaneLike(s.Polygon) && Distance(feed.Start, s.Polygon) < .02);
            // The plane test allows 0.02 mm. Arm and ground pickup elsewhere allow 0.05 mm.
            bool sp2 = metal.Any(s => PlaneLike(s.Polygon) && Distance(feed.Stop, s.Polygon) < .02);
            if (sp1 && !sp2) { fp = feed.Stop; sp = feed.Start; }
            else if (sp2 && !sp1) { fp = feed.Start; sp = feed.Stop; }
            else { fp = feed.Stop; sp = feed.Start; }
        }

        var ground = GroundSet(m, groundLayer, sp);

        var planes = metal
            .Where(s => ground.Contains(s))
            .ToHashSet();
        // If nothing on the ground's layer connects to the feed, every
        // plane-like shape stands in for the ground.
        if (ground.Count == 0)
            planes = metal.Where(s => PlaneLike(s.Polygon)).ToHashSet();

        var geo = new AntennaGeometry { Feed = feed.Name, SignalLayer = layer.Name, FeedPoint = fp };
        if (full)
        {
            geo.OffBoard = BoardFit.OffBoard(m, 0);
            geo.GroundSizeMm = GroundSize(m, ground);
        }

        // A vertical feed whose ground is on another layer: whether that end
        // touches metal, and which layer between the two it meets.
        if (feed.Mode == FeedMode.Vertical && !ReferenceEquals(groundLayer, layer))
        {
            double lo = Math.Min(feed.Z1, feed.Z2), hi = Math.Max(feed.Z1, feed.Z2);
            geo.GroundEndLayer = groundLayer.Name;
            geo.GroundEndOpen = !m.On(groundLayer.Name).Any(
                s => s.Polygon.Count >= 3 && Distance(fp, s.Polygon) < .05);
            geo.FeedCrosses = m.MetalLayers
                .Where(l => l != layer && l != groundLayer && l.Z > lo + 1e-9 && l.Z < hi - 1e-9)
                .OrderBy(l => Math.Abs(l.Z - sigZ))
                .FirstOrDefault(l => m.On(l.Name).Any(s => s.Polygon.Count >= 3 && Distance(fp, s.Polygon) < .05))?.Name;
        }

        var arm = metal.Where(s => !planes.Contains(s)
                                    && Distance(fp, s.Polygon) < .05).ToList();
        if (arm.Count == 0)
        {
            // The stub lands on a plane itself, or on nothing.
            geo.FeedProblem = planes.Any(p => Distance(fp, p.Polygon) < .02)
                ? "plane" : "nothing";
            // With no arm there are no widths, estimate or clearance; only the board fit and
            // ground size, when full.
            return geo;
        }

        // Everything connected on the signal layer, through anything but
        // the ground.
        var antenna = new List<EvaluatedShape>(arm);
        var queue = new Queue<EvaluatedShape>(arm);
        // Where the antenna meets the ground, and what it meets there.
        var floating = new List<(Point2 At, string Name)>();
        while (queue.Count > 0)
        {
            var s = queue.Dequeue();
            foreach (var o in metal)
            {
                if (ReferenceEquals(o, s) || antenna.Contains(o)) continue;
                if (!Near(s.Bounds, o.Bounds, Touch) || PolyDistance(s.Polygon, o.Polygon) > Touch)
                    continue;
                // Ground shapes never join the antenna, so the search stops at them; each touch is
                // recorded as a contact. One plane can be recorded several times, once per antenna
                // shape touching it.
                if (planes.Contains(o))
                {
                    floating.Add((ContactPoint(s.Polygon, o.Polygon), o.Name));
                    continue;
                }
                antenna.Add(o);
                queue.Enqueue(o);
            }
        }

        // A via from the antenna down to ground on another layer meets the
        // ground too.
        foreach (var v in m.Vias.Where(v => v.Z1 - 1e-9 <= layer.Z
                                            && layer.Z <= v.Z2 + 1e-9
                                            && antenna.Any(a => Inside(v.Position, a.Polygon))))
            foreach (var l in m.MetalLayers.Where(o => o.Name != layer.Name
                                                    && v.Z1 - 1e-9 <= o.Z && o.Z <= v.Z2 + 1e-9))
                if (m.On(l.Name).Any(s => s.Polygon.Count >= 3
                                           && (ground.Contains(s) || PlaneLike(s.Polygon))
                                           && Inside(v.Position, s.Polygon)))
                {
                    floating.Add((v.Position, l.Name + " through " + v.Name));
                    // Leaves the layer loop, so each via adds at most one contact: the first layer
                    // found.
                    break;
                }

        geo.Antenna.AddRange(antenna.Select(a => a.Name));

        if (floating.Count > 0)
        {
            // A straight-line distance from the feed point, not a path along the copper.
            geo.FeedToShortMm = floating.Min(c => Dist(fp, c.At));
            geo.ShortTo = floating.MinBy(c => Dist(fp, c.At)).Name;
        }

        var traces = antenna.Where(a => IsTrace(a.Polygon)).ToList();

        if (traces.Count > 0)
        {
            geo.MinWidthMm = traces.Min(t => Strip(t.Polygon).Width);
        }
        foreach (var t in traces)
            geo.Widths[t.Name] = Strip(t.Polygon).Width;

        if (full)
        {
            geo.MinGapMm = MinGap(antenna);
        }

        // The longest few traces, measured by following current along them;
        // the first that gives a result supplies the estimate.
        foreach (var t in estimateEffective ? traces.OrderByDescending(t => Strip(t.Polygon).Length).Take(3) : [])
        {
            // Traces with no point found inside them are skipped.
            if (InteriorPoint(t.Polygon) is not { } c) continue;
            var (tr, _) = TraceLength.At(m, c);
            if (tr == null) continue;
            geo.ArmLengthMm = tr.LengthMm;
            geo.EpsilonEff = tr.EpsilonEff;
            geo.EstimateHz = tr.ResonanceHz;
            break;
        }
        // Otherwise the traces' summed length as a quarter wave, with a small
        // dielectric correction.
        if (geo.ArmLengthMm == null && traces.Count > 0)
        {
            geo.ArmLengthMm = traces.Sum(t => Strip(t.Polygon).Length);
            double er = m.DielectricLayers.Select(d => d.EpsilonR).DefaultIfEmpty(1).Max();
            geo.EpsilonEff = 1 + .05 * (er - 1);
            // Quarter wave: f = c / (4·L·√εeff), with L converted from mm to metres. With a
            // highest εr of 4.4, εeff = 1.17; a 30 mm arm gives about 2.31 GHz. With no dielectric
            // layers, εr is 1 and so is εeff.
            geo.EstimateHz = 2.99792458e8 / (4 * geo.ArmLengthMm.Value / 1000
                                  * Math.Sqrt(geo.EpsilonEff));
        }

        // Traces away from the feed and not touching the ground.
        var branches = traces.Where(
            t => Distance(fp, t.Polygon) > .05
              && !planes.Any(p => Near(t.Bounds, p.Bounds, Touch)
                                   && PolyDistance(t.Polygon, p.Polygon) <= Touch)).ToList();
        // Without branches ClearanceMm stays null, so null means not measured rather than far
        // away.
        if (branches.Count > 0)
        {
            Clearance(m, layer, planes, branches, targetHz, geo, full);
        }
        if (full)
        {
            Floating(m, antenna, ground, targetHz, geo);
        }

        return geo;
    }

    /// <summary>The shapes the feed's ground reaches, starting on its own layer.</summary>
    static HashSet<EvaluatedShape> GroundSet(
        EvaluatedModel m, EvaluatedLayer layer, Point2 at)
    {
        var found = new HashSet<EvaluatedShape>();
        var queue = new Queue<(EvaluatedShape, EvaluatedLayer)>();
        foreach (var s in m.On(layer.Name).Where(
            s => s.Polygon.Count >= 3 && Distance(at, s.Polygon) < .05))
            if (found.Add(s)) queue.Enqueue((s, layer));

        // Across layers wherever a via joins them.
        var metal = m.MetalLayers.ToList();
        while (queue.Count > 0)
        {
            var (s, l) = queue.Dequeue();
            foreach (var o in m.On(l.Name))
            {
                if (o.Polygon.Count < 3 || found.Contains(o)) continue;
                if (!GroundLike(o.Polygon)) continue;
                if (!Near(s.Bounds, o.Bounds, Touch)) continue;
                // Ground spreads only through ground-like shapes, so thin traces touching ground
                // are not followed.
                if (PolyDistance(s.Polygon, o.Polygon) > Touch) continue;
                found.Add(o);
                queue.Enqueue((o, l));
            }
            foreach (var v in m.Vias.Where(
                v => v.Z1 - 1e-9 <= l.Z && l.Z <= v.Z2 + 1e-9 && Inside(v.Position, s.Polygon)))
                foreach (var o in metal.Where(
                    o => o.Name != l.Name && v.Z1 - 1e-9 <= o.Z && o.Z <= v.Z2 + 1e-9))
                    foreach (var t in m.On(o.Name).Where(
                        t => t.Polygon.Count >= 3 && !found.Contains(t)
                              && GroundLike(t.Polygon) && Inside(v.Position, t.Polygon)))
                    {
                        found.Add(t);
                        queue.Enqueue((t, o));
                    }
        }
        return found;
    }

    /// <summary>How close the arm runs to the ground planes and to metal on
    /// any other layer, and how much of it lies over or near that metal.</summary>
    static void Clearance(EvaluatedModel m, EvaluatedLayer layer,
                          HashSet<EvaluatedShape> planes, List<EvaluatedShape> arm,
                          double targetHz, AntennaGeometry geo, bool full)
    {
        var obstacles = m.MetalLayers.Where(l => l.Name != layer.Name)
            .SelectMany(l => m.On(l.Name).Where(s => s.Polygon.Count >= 3)
                              .Select(s => (layer: l.Name, s)))
            .ToList();

        // Includes all metal on other layers, ground or not.
        var pool = planes.Select(p => p.Polygon).Concat(obstacles.Select(o => o.s.Polygon)).ToList();
        if (pool.Count == 0) return;
        // Distance to the nearest of everything. Bounds first,
        // and stop the moment two boundaries touch.
        double best = double.MaxValue;
        foreach (var a in arm)
        {
            var ab = a.Bounds;
            foreach (var p in pool)
            {
                // Boxes farther apart than the best distance so far cannot improve it. The first
                // comparison always passes because best starts at MaxValue.
                if (!Near(ab, BoundsOf(p), best)) continue;
                best = Math.Min(best, PolyDistance(a.Polygon, p));
                // Touching cannot be beaten, so the remaining metal is skipped. Only the inner
                // loop stops; later arm shapes are still checked but cannot lower the result.
                if (best <= 0) break;
            }
        }
        geo.ClearanceMm = best;

        if (!full) return;

        // Arm copper, unioned so overlapping shapes aren't double-counted.
        var armU = Clipper.Union(new PathsD(arm.Select(a => P(a.Polygon))),
                                 new PathsD(), FillRule.NonZero, 4);
        double armArea = Math.Abs(Clipper.Area(armU));
        // Arm outlines that enclose no area leave the shares at zero.
        if (armArea <= 0) return;

        var armBox = arm.Select(a => a.Bounds).Aggregate((x, y) => x.Union(y));
        // What counts as near: a hundredth of a free-space wavelength,
        // at least a millimetre.
        geo.NearDistanceMm = Math.Max(1, 2.99792458e8 / targetHz * 1000 / 100);
        var candidates = obstacles.Where(
            o => Near(armBox, o.s.Bounds, geo.NearDistanceMm)).ToList();

        // Worst single layer's flat overlap, unioned per layer first
        // so a layer drawn in several pieces isn't counted twice.
        double worst = 0;
        string? worstAt = null;
        foreach (var g in candidates.GroupBy(o => o.layer))
        {
            var gu = Clipper.Union(new PathsD(g.Select(o => P(o.s.Polygon))),
                                   new PathsD(), FillRule.NonZero, 4);
            // Per-layer overlap with the arm; the largest sets OverShare.
            double o1 = Math.Abs(Clipper.Area(Clipper.Intersect(armU, gu, FillRule.NonZero, 4)));
            if (o1 > worst) { worst = o1; worstAt = g.Key; }
        }

        // Everything near, unioned once: the flat overlap of all layers.
        double flat = 0;
        if (candidates.Count > 0)
        {
            var all = Clipper.Union(new PathsD(candidates.Select(o => P(o.s.Polygon))),
                                    new PathsD(), FillRule.NonZero, 4);
            flat = Math.Abs(Clipper.Area(Clipper.Intersect(armU, all, FillRule.NonZero, 4)));
        }

        // Shares are of the branch copper only, not of the whole antenna.
        geo.OverShare = worst / armArea;
        geo.OverLayer = worstAt;

        // The arm's area within the near distance of the ground planes and
        // of other metal, beyond the flat overlap.
        var nearObs = planes.Where(p => Near(armBox, p.Bounds, geo.NearDistanceMm)).ToList();
        var netPaths = new List<PathD>();
        netPaths.AddRange(nearObs.Select(p => P(p.Polygon)));
        netPaths.AddRange(candidates.Select(o => P(o.s.Polygon)));
        if (netPaths.Count == 0) return;

        // Grows the combined metal by the near distance, then keeps the arm copper inside it.
        var int2 = Clipper.Intersect(armU,
            Clipper.InflatePaths(Clipper.Union(new PathsD(netPaths), new PathsD(), FillRule.NonZero, 4),
                                 geo.NearDistanceMm, JoinType.Round, EndType.Polygon, 2, 4),
            FillRule.NonZero, 4);
        double netArea = Math.Abs(Clipper.Area(int2));
        // The flat overlap also lies inside the grown region, so it is subtracted to count only
        // the near band. With an arm area of 100, a near area of 40 and a flat overlap of 10, the
        // share is 0.3.
        geo.NearShare = Math.Clamp((netArea - flat) / armArea, 0, 1);
    }

    /// <summary>Traces near the antenna, not part of it and not ground, that
    /// touch no other shape, via or feed.</summary>
    static void Floating(EvaluatedModel m, List<EvaluatedShape> antenna,
                         HashSet<EvaluatedShape> ground, double targetHz, AntennaGeometry geo)
    {
        if (antenna.Count == 0) return;
        // A twentieth of a free-space wavelength at target, at least three
        // millimetres: anything shorter is left out.
        double minLen = Math.Max(3, 2.99792458e8 / targetHz * 1000 / 20);
        var box = antenna.Select(a => a.Bounds).Aggregate((a, b) => a.Union(b));
        foreach (var l in m.MetalLayers)
        {
            var shapes = m.On(l.Name).Where(s => s.Polygon.Count >= 3).ToList();
            foreach (var s in shapes)
            {
                if (antenna.Contains(s) || ground.Contains(s)) continue;
                if (ImportedBoard.IsPart(s.Name)) continue;
                // Nearness is measured to the antenna's bounding box, not its copper.
                if (!Near(box, s.Bounds, 10) || !IsTrace(s.Polygon)) continue;
                if (Strip(s.Polygon).Length < minLen) continue;
                // Only same-layer shapes count as connections here.
                bool net = shapes.Any(o => !ReferenceEquals(o, s)
                                         && Near(o.Bounds, s.Bounds, Touch)
                                         && PolyDistance(o.Polygon, s.Polygon) <= Touch);
                bool attaches = m.Vias.Any(v => v.Z1 - 1e-9 <= l.Z && l.Z <= v.Z2 + 1e-9
                                                      && Inside(v.Position, s.Polygon))
                                     || m.Feeds.Any(f => Distance(f.Start, s.Polygon) < .05
                                                          || Distance(f.Stop, s.Polygon) < .05);
                // The first six found, in layer and shape order, are kept.
                if (!net && !attaches && geo.FloatingStrips.Count < 6)
                    geo.FloatingStrips.Add(s.Name);
            }
        }
    }

    static double? GroundSize(EvaluatedModel m, HashSet<EvaluatedShape> ground)
    {
        double bestArea = 0;
        Bounds? best = null;
        foreach (var l in m.MetalLayers)
        {
            var metal = m.On(l.Name).Where(s => s.Polygon.Count >= 3
                                       && (ground.Count > 0 ? ground.Contains(s)
                                                            : PlaneLike(s.Polygon))).ToList();
            if (metal.Count == 0) continue;
            foreach (var r in Clipper.Union(new PathsD(metal.Select(s => P(s.Polygon))), new PathsD(),
                                            FillRule.NonZero, 4).Where(Clipper.IsPositive))
            {
                double a = Math.Abs(Clipper.Area(r));
                // Only outer outlines are compared; Clipper.IsPositive drops hole outlines.
                if (a <= bestArea) continue;
                bestArea = a;
                best = Bounds.Of(r.Select(v => new Point2(v.x, v.y)));
            }
        }
        return best == null ? null : Math.Max(best.Width, best.Height);
    }

    static double? MinGap(List<EvaluatedShape> antenna)
    {
        double gap = double.MaxValue;
        for (int i = 0; i < antenna.Count; i++)
            for (int j = i + 1; j < antenna.Count; j++)
            {
                if (!Near(antenna[i].Bounds, antenna[j].Bounds, gap)) continue;
                double d = PolyDistance(antenna[i].Polygon, antenna[j].Polygon);
                // Pairs within the touch distance are connected, not gapped. The result is null
                // with fewer than two shapes or when all pairs touch.
                if (d > Touch) gap = Math.Min(gap, d);
            }
        return gap < double.MaxValue ? gap : null;
    }

    // ------------------------------------------------------ measurement

    /// <summary>Path, bounds, area and strip size, computed once per polygon.
    /// The strip is the rectangle with the same area and perimeter.</summary>
    static Cached Info(IReadOnlyList<Point2> q) =>
        Cache.GetValue(q, poly =>
        {
            var path = new PathD(poly.Select(v => new PointD(v.X, v.Y)));
            double area = Math.Abs(Clipper.Area(path));
            double perim = 0;
            for (int i = 0; i < poly.Count; i++) perim += Dist(poly[i], poly[(i + 1) % poly.Count]);
            // The strip is the rectangle with this area and perimeter: L + W = P/2 and L·W = A
            // give L = (P + √(P² − 16A))/4. A 10×1 rectangle has P = 22 and A = 10, so L = (22 +
            // 18)/4 = 10 and W = 1. Shapes more compact than a square make the root negative; it
            // is clamped to zero, giving L = P/4.
            double length = (perim + Math.Sqrt(Math.Max(perim * perim - 16 * area, 0))) / 4;
            return new(path, Bounds.Of(poly), area, length, length > 0 ? area / length : 0);
        });

    internal static PathD P(IReadOnlyList<Point2> q) => Info(q).Path;

    internal static double Area(IReadOnlyList<Point2> q) => Info(q).Area;

    static Bounds BoundsOf(IReadOnlyList<Point2> q) => Info(q).Bounds;

    internal static (double Length, double Width) Strip(IReadOnlyList<Point2> q)
    {
        var inst = Info(q);
        return (inst.Length, inst.Width);
    }

    internal static bool IsTrace(IReadOnlyList<Point2> q)
    {
        var inst = Info(q);
        // A 10×1 rectangle is a trace (10 ≥ 2.5), but a 2×1 rectangle is not. A zero width means a
        // degenerate outline and never counts.
        return inst.Width > 0 && inst.Length >= TraceAspect * inst.Width && !PlaneLike(q);
    }

    /// <summary>Big enough and filling at least half its bounding box.</summary>
    internal static bool PlaneLike(IReadOnlyList<Point2> q)
    {
        var inst = Info(q);
        double width = inst.Bounds.Width, height = inst.Bounds.Height;
        // A 3×3 square qualifies. A 10×0.5 strip fails on its short side. An L shape with area 36
        // in a 10×10 box fills only 0.36 and fails.
        return inst.Area >= 4 && Math.Min(width, height) >= 2 && inst.Area >= .5 * width * height;
    }

    /// <summary>Plane-like, or large and wide enough to carry ground.</summary>
    static bool GroundLike(IReadOnlyList<Point2> q)
    {
        var bb = BoundsOf(q);
        // A 40×1 strip fails because its box is under 2 mm wide.
        return PlaneLike(q)
            || Area(q) >= 20 && Math.Min(bb.Width, bb.Height) >= 2 && Strip(q).Width >= 1;
    }

    static double Dist(Point2 a, Point2 b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Inside or touching.</summary>
    internal static bool Inside(Point2 p, IReadOnlyList<Point2> poly)
    {
        var bb = BoundsOf(poly);
        // The bounds test is cheap and rejects most points before the exact polygon test. Points
        // on the outline count as inside.
        if (p.X < bb.MinX - 1e-9 || p.X > bb.MaxX + 1e-9 || p.Y < bb.MinY - 1e-9 || p.Y > bb.MaxY + 1e-9)
            return false;
        return Clipper.PointInPolygon(new PointD(p.X, p.Y), P(poly)) != PointInPolygonResult.IsOutside;
    }

    /// <summary>Whether two boxes come within the given distance of each other.</summary>
    static bool Near(Bounds a, Bounds b, double d) =>
        a.MinX - d <= b.MaxX && b.MinX - d <= a.MaxX
        && a.MinY - d <= b.MaxY && b.MinY - d <= a.MaxY;

    /// <summary>Inside counts as zero distance; otherwise against every edge
    /// of the outline.</summary>
    internal static double Distance(Point2 p, IReadOnlyList<Point2> poly)
    {
        if (Inside(p, poly)) return 0;
        double best = double.MaxValue;
        for (int i = 0; i < poly.Count; i++)
            best = Math.Min(best, SegmentDistance(p, poly[i], poly[(i + 1) % poly.Count]));
        return best;
    }

    /// <summary>Crossing counts as zero. Otherwise the distance is always
    /// between a vertex and a segment somewhere, either way round.</summary>
    internal static double PolyDistance(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b)
    {
        var bb = BoundsOf(b);
        // This catches one polygon lying wholly within the other, where no edges cross.
        if (a.Any(v => Inside(v, b)) || b.Any(v => Inside(v, a))) return 0;
        double best = double.MaxValue;
        for (int i = 0; i < a.Count; i++)
        {
            var p = a[i]; var q = a[(i + 1) % a.Count];
            if (!Near(new Bounds(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y),
                                 Math.Max(p.X, q.X), Math.Max(p.Y, q.Y)), bb, best)) continue;
            for (int j = 0; j < b.Count; j++)
            {
                var r = b[j]; var s = b[(j + 1) % b.Count];
                // Only proper crossings count here. Touching endpoints and collinear overlaps give
                // distance zero through the segment distances anyway.
                if (Cross(p, q, r, s)) return 0;
                best = Math.Min(best, Math.Min(Math.Min(SegmentDistance(p, r, s),
                                                        SegmentDistance(q, r, s)),
                                               Math.Min(SegmentDistance(r, p, q),
                                                        SegmentDistance(s, p, q))));
            }
        }
        return best;
    }

    static double SegmentDistance(Point2 p, Point2 a, Point2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A zero-length segment measures to its single point.
        double t = len2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1) : 0;
        return Dist(p, new Point2(a.X + t * dx, a.Y + t * dy));
    }

    static bool Cross(Point2 a, Point2 b, Point2 c, Point2 d)
    {
        static double O(Point2 p, Point2 q, Point2 r) =>
            (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        double o1 = O(c, d, a), o2 = O(c, d, b), o3 = O(a, b, c), o4 = O(a, b, d);
        // Strict signs: an endpoint lying on the other segment is not a crossing.
        return ((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0))
            && ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0));
    }

    /// <summary>Centre of where the two actually overlap.</summary>
    static Point2 ContactPoint(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b)
    {
        // Grown by 0.02 mm so shapes that only touch, up to the 0.01 mm touch distance, still
        // intersect. The point is the average of the intersection's vertices, not its area
        // centroid.
        var grown = Clipper.InflatePaths(new PathsD { P(a) }, 0.02, JoinType.Miter, EndType.Polygon, 2, 4);
        var hits = Clipper.Intersect(grown,
                                     new PathsD { P(b) }, FillRule.NonZero, 4)
                           .SelectMany(q => q).ToList();
        return hits.Count > 0
            ? new Point2(hits.Average(v => v.x), hits.Average(v => v.y))
            : a[0];
    }

    /// <summary>Somewhere the shape genuinely is. The centre of its bounds
    /// first; if that misses, midpoints between non-adjacent vertices.</summary>
    static Point2? InteriorPoint(IReadOnlyList<Point2> poly)
    {
        var bb = BoundsOf(poly);
        var c = new Point2((bb.MinX + bb.MaxX) / 2, (bb.MinY + bb.MaxY) / 2);
        // The centre of the bounds can miss concave outlines such as an L, hence the vertex-pair
        // fallback.
        if (Inside(c, poly)) return c;
        for (int i = 0; i < poly.Count; i++)
            for (int j = i + 2; j < poly.Count; j++)
            {
                var mid = new Point2((poly[i].X + poly[j].X) / 2, (poly[i].Y + poly[j].Y) / 2);
                if (Inside(mid, poly)) return mid;
            }
        return null;
    }
}
