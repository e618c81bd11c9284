using AntennaCore.Geometry;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Tuning;

/// <summary>Checking that a design fits its board drawing.</summary>
public static class BoardFit
{
    /// <summary>The recommended copper-to-board-edge clearance, mm.</summary>
    public const double DefaultClearance = 0.25;

    /// <summary>The first copper shape that is not completely on the board drawing, or null
    /// when it is fully contained.</summary>
    /// <remarks>The board is the union of the 'Board' shapes minus the 'Milling' shapes. A
    /// shape counts when its part outside the board is larger than a 1 ppm relative
    /// tolerance. Every shape with at least three points on a metal layer is checked. With
    /// a clearance the board is shrunk by it, so the copper has to stay that far in from
    /// the drawing's edge. When an evaluated model of the unchanged starting design is given,
    /// copper that is unchanged, or was already within the clearance of the starting board's
    /// edge, is only checked against the board itself. Identity uses the shape name; for a
    /// name given twice the first shape of the starting design is compared.</remarks>
    /// <returns>null when everything fits or there is no board drawing; otherwise the name
    /// of the first shape that does not fit.</returns>
    public static string? OffBoard(EvaluatedModel model, double clearance = 0, EvaluatedModel? start = null)
    {
        model = model.WithoutHost();
        start = start?.WithoutHost();
        var polygons = model.On("Board").Select(s => Path(s.Polygon)).ToList();
        if (polygons.Count == 0) return null;
        // Board shapes are merged first so overlapping pieces count once, then the milling is cut
        // out. Clipper works to 6 decimals throughout.
        PathsD board = Clipper.Difference(Clipper.Union(new PathsD(polygons), new PathsD(), FillRule.NonZero, 6),
            new PathsD(model.On("Milling").Select(s => Path(s.Polygon))), FillRule.NonZero, 6);
        // The tolerance is 1 ppm of the board area, floored at 1e-9 so a zero-area board still has
        // a positive tolerance. For example, a 100 mm² board allows 1e-4 mm² outside.
        double tol = 1e-6 * Math.Max(Math.Abs(Clipper.Area(board)), 1e-9);
        // A negative delta shrinks the board inwards by the clearance. Mitred corners keep the
        // edges straight, and the 2.0 miter limit caps how far a sharp corner may reach.
        PathsD inner = clearance > 0
            ? Clipper.InflatePaths(board, -clearance, JoinType.Miter, EndType.Polygon, 2.0, 6)
            : board;
        // Names may repeat, so only the first shape of each name is kept as the baseline.
        var before = start is null ? null : start.Shapes.GroupBy(x => x.Name).ToDictionary(x => x.Key, x => x.First().Polygon);
        HashSet<string>? atEdge = null;
        if (start is not null && clearance > 0)
        {
            var paths = start.On("Board").Select(s => Path(s.Polygon)).ToList();
            if (paths.Count > 0)
            {
                PathsD startBoard = Clipper.Difference(Clipper.Union(new PathsD(paths), new PathsD(), FillRule.NonZero, 6),
                    new PathsD(start.On("Milling").Select(s => Path(s.Polygon))), FillRule.NonZero, 6);
                PathsD startInner = Clipper.InflatePaths(startBoard, -clearance, JoinType.Miter, EndType.Polygon, 2.0, 6);
                double tol0 = 1e-6 * Math.Max(Math.Abs(Clipper.Area(startBoard)), 1e-9);
                atEdge = start.Shapes.Where(delegate(EvaluatedShape s)
                {
                    if (s.Polygon.Count < 3) return false;
                    var p = new PathsD { Path(s.Polygon) };
                    // A shape is at the edge when some of it lies outside the starting board
                    // shrunk by the clearance. The starting board here is cut by its milling too.
                    return Math.Abs(Clipper.Area(Clipper.Difference(p, startInner, FillRule.NonZero, 6))) > tol0;
                }).Select(x => x.Name).ToHashSet();
            }
        }
        // Without a starting model, every shape counts as moved. A shape keeps only the plain
        // board check when it matches its starting polygon or already touched the clearance zone.
        bool Moved(EvaluatedShape s) =>
            (before is null || !before.TryGetValue(s.Name, out var b) || !Same(b, s.Polygon))
            && atEdge?.Contains(s.Name) != true;
        // Everything copper, not just the board's layers: a shape off the board keeps it
        // from fitting whatever layer it carries.
        var metals = model.MetalLayers.Select(l => l.Name).ToHashSet();
        foreach (var s in model.Shapes.Where(s => metals.Contains(s.Layer) && s.Polygon.Count >= 3))
        {
            var p = new PathsD { Path(s.Polygon) };
            double v = Math.Abs(Clipper.Area(Clipper.Difference(p, clearance > 0 && Moved(s) ? inner : board, FillRule.NonZero, 6)));
            // Shapes are checked in model order, so the first offending one is reported.
            if (v > tol) return s.Name;
        }
        return null;
    }

    /// <summary>True when both polygons have the same points, each within 1e-9.</summary>
    private static bool Same(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b)
    {
        if (a.Count != b.Count) return false;
        return a.Zip(b).All(p => Math.Abs(p.First.X - p.Second.X) < 1e-9 && Math.Abs(p.First.Y - p.Second.Y) < 1e-9);
    }

    /// <summary>Whether the design still fits its board drawing with the given values set.</summary>
    /// <param name="values">A value for each constant to change.</param>
    /// <returns>null when it fits or the changed design does not build; otherwise the name
    /// of the first shape that does not fit.</returns>
    public static string? OffBoard(AntennaProject project, IReadOnlyDictionary<string, double> values, double clearance = 0)
    {
        var p = project.Clone();
        ProjectTuning.Apply(p, values);
        var result = GeometryBuilder.Build(p);
        // A design that does not build is reported as fitting here, not as off the board.
        if (!result.Success) return null;
        // The unchanged design as the baseline, so copper that already stood at the edge
        // is allowed to stay there.
        var start = clearance > 0 ? GeometryBuilder.Build(project).Model : null;
        return OffBoard(result.Model!, clearance, start);
    }

    /// <summary>The range of a value in which the design builds and its copper stays on the
    /// board, not wider.</summary>
    /// <remarks>The value's current setting, clamped to the range, must build and fit. From
    /// there each end is walked out in twelve steps towards its limit until a build failure
    /// or the copper leaving the drawing, then bisected. A value that is not a plain
    /// constant, an empty range, or a design that does not fit at its current setting gets
    /// the given range back unchanged.</remarks>
    public static (double Lo, double Hi) Range(AntennaProject project, string name, double lo, double hi, out string? note, double clearance = 0) =>
        Range(project, name, lo, hi, out note, out _, out _, clearance);

    /// <summary>As above, plus what stops the range at each end - the limit has a meaning the
    /// note cannot carry, because 'the copper touches the edge' is cured by giving the copper
    /// room, not by a smaller clearance.</summary>
    public static (double Lo, double Hi) Range(AntennaProject project, string name, double lo, double hi,
        out string? note, out RangeStop loStop, out RangeStop hiStop, double clearance = 0)
    {
        note = null;
        loStop = hiStop = RangeStop.None;
        // The negated comparison also sends NaN bounds back unchanged.
        if (!(hi > lo)) return (lo, hi);
        // Only a plain constant has a range to search.
        if (ProjectTuning.ConstantValue(project, name) is not double start0) return (lo, hi);
        // Only when there is a clearance to measure against, so the unchanged design's
        // copper at the edge stays allowed.
        var startModel = clearance > 0 ? GeometryBuilder.Build(project).Model : null;
        // A current value outside the range is moved to the nearest end before testing.
        double start = Math.Clamp(start0, lo, hi);
        // The design's own value has to fit before a range is meaningful.
        if (Fits(start) != RangeStop.None) return (lo, hi);
        var (l, loSt) = Dive(lo);
        var (u, hiSt) = Dive(hi);
        // Ends are rounded to 4 decimals, so an end that lands within rounding of its limit counts
        // as reaching it and gets no stop.
        double loR = Math.Round(l, 4), hiR = Math.Round(u, 4);
        // An end that reaches its limit has no stop.
        loStop = loR > lo ? loSt : RangeStop.None;
        hiStop = hiR < hi ? hiSt : RangeStop.None;
        if (loStop != RangeStop.None || hiStop != RangeStop.None)
        {
            bool b = loStop == RangeStop.Board || hiStop == RangeStop.Board;
            bool c = loStop == RangeStop.Build || hiStop == RangeStop.Build;
            string m = clearance > 0
                ? FormattableString.Invariant($"the copper stays {clearance:0.##} mm inside the board edge")
                : "the copper stays on the board";
            string means = b && c ? $"the design builds and {m}"
                : c ? "beyond, the design does not build"
                : m;
            note = FormattableString.Invariant($"{name}: {loR:0.###} to {hiR:0.###} ({means})");
        }
        return (loR, hiR);

        // Each test works on a clone, so the project passed in is never changed.
        RangeStop Fits(double v)
        {
            var p = project.Clone();
            ProjectTuning.Apply(p, new Dictionary<string, double> { [name] = v });
            var r = GeometryBuilder.Build(p);
            if (!r.Success || r.Model is null) return RangeStop.Build;
            return OffBoard(r.Model, clearance, startModel) is null ? RangeStop.None : RangeStop.Board;
        }

        (double, RangeStop) Dive(double far)
        {
            // If the far end itself fits, that whole side is free and nothing is searched.
            var end = Fits(far);
            if (end == RangeStop.None) return (far, end);
            // Walk from the fitting start towards the far end, then bisect between the last
            // value that fits and the first that does not.
            double good = start;
            double bad = far;
            var stop = end;
            const int steps = 12;
            for (int i = 1; i <= steps; i++)
            {
                // For example, start 2 and far 8 tests 2.5, 3, ... 8. The last step equals far,
                // which is known not to fit, so the walk always finds a bad value.
                double v = start + (far - start) * i / steps;
                var found = Fits(v);
                if (found == RangeStop.None) good = v;
                else
                {
                    bad = v;
                    stop = found;
                    break;
                }
            }
            // Bisection stops once the gap is under 0.2 % of the range width or after 8 halvings.
            // For a 0-10 range that is 0.02.
            for (int i = 0; i < 8 && Math.Abs(bad - good) > 0.002 * (hi - lo); i++)
            {
                double mid = (good + bad) / 2;
                var m = Fits(mid);
                if (m == RangeStop.None) good = mid;
                else
                {
                    bad = mid;
                    stop = m;
                }
            }
            // good starts at the fitting start value and only ever takes fitting values, so the
            // returned end always fits.
            return (good, stop);
        }
    }

    private static PathD Path(IReadOnlyList<Point2> poly) =>
        new(poly.Select(p => new PointD(p.X, p.Y)));
}
