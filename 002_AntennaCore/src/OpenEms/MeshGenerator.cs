using AntennaCore.Geometry;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.OpenEms;

/// <summary>
/// Graded meshing. The fine band covers the copper around the feeds, expanded by two fine
/// cells; beyond it cells grow at <see cref="SimulationSettings.GradingRatio"/> steps up to the
/// coarse maximum. Lines are placed on geometry edges, feeds, holes, vias, solid volumes and
/// every dielectric-stack interface.
/// </summary>
public static class MeshGenerator
{
    public const double MaxNeighbourRatio = 2.5;

    public static Mesh Generate(EvaluatedModel model, SimulationSettings sim)
    {
        double fHigh = sim.FStopGHz * 1e9;
        double fCenter = 0.5 * (sim.FStartGHz + sim.FStopGHz) * 1e9;
        // Wavelengths in the mm coordinates the mesh lines use.
        double lambda = 299792458.0 / fHigh * 1000;
        // At a stop frequency of 10 GHz, lambda is 29.98 mm and the coarse cell is about 1.5 mm.
        double coarse = lambda / 20;   // lambda/20 in free space, the usual rule of thumb
        // Lambda/20 in the densest dielectric.
        double dielFine = lambda / (20 * Math.Sqrt(Math.Max(1, model.MaxEpsilonR)));

        double fine = Math.Min(sim.FineResolution, dielFine);
        // Lines closer than this merge: at most half the fine cell.
        double minRes = Math.Min(sim.MinResolution, fine / 2);
        // Keep both faces of the thinnest metal sheet apart.
        foreach (var sh in model.Volumes.Where(v => v.Material == VolumeMaterial.Metal && v.Mesh != null))
        {
            // The minimum resolution stays below half the thinnest sheet, so its two faces never
            // merge into one line. A 0.035 mm sheet gives 0.0166.
            double t = sh.Mesh!.ThinnestSheet();
            if (t > 0)
                minRes = Math.Min(minRes, t / 2 * 0.95);
        }
        // The ratio is kept between 1.05 and 2.0 whatever the settings say.
        double ratio = Math.Clamp(sim.GradingRatio, 1.05, 2.0);
        var bounds = model.SimulationBounds() ?? new Bounds(-1, -1, 1, 1);
        var whole = sim.WholeBoardMesh;
        var metal = whole
            ? WholeBoardRegion(model, fine, 2 * dielFine) ?? model.MetalBounds() ?? bounds
            : FineRegion(model, fine, 2 * dielFine) ?? model.MetalBounds() ?? bounds;
        bool InFine(Point2 to) => whole
            || (to.X >= metal.MinX - 1e-9 && to.X <= metal.MaxX + 1e-9
                && to.Y >= metal.MinY - 1e-9 && to.Y <= metal.MaxY + 1e-9);
        double wl = 299792458.0 / fCenter * 1000;
        double auto = sim.AutoAirWavelengths > 0 ? sim.AutoAirWavelengths : SimulationSettings.DefaultAutoAirWavelengths;
        if (sim.FarField)
            auto = Math.Max(auto, 0.5); // far-field needs at least half a wavelength of air
        // An explicit AirMargin wins. Otherwise the margin is at least 20 mm; at a 5.5 GHz centre,
        // wl ≈ 54.5 mm and half of that is ≈ 27.3 mm.
        double standoff = sim.AirMargin > 0 ? sim.AirMargin : Math.Max(20, wl * auto);

        var xlines = new List<(double v, bool hard)>();
        var ylines = new List<(double v, bool hard)>();
        // Every shape puts lines on its bounds; on large shapes the edges outside the fine
        // band are hard. Simple polygons add all vertices, complex ones only their
        // axis-aligned edges.
        foreach (var s in model.Shapes)
        {
            var b = s.Bounds;
            // Edges of large shapes outside the band are hard so that Merge keeps their position
            // when averaging a run and DropSlivers does not remove them.
            bool large = !whole && Math.Min(b.Width, b.Height) >= 2 * dielFine;
            bool FarX(double v) => large && (v < metal.MinX - fine || v > metal.MaxX + fine);
            bool FarY(double v) => large && (v < metal.MinY - fine || v > metal.MaxY + fine);
            xlines.Add((b.MinX, FarX(b.MinX))); xlines.Add((b.MaxX, FarX(b.MaxX)));
            ylines.Add((b.MinY, FarY(b.MinY))); ylines.Add((b.MaxY, FarY(b.MaxY)));
            // Circles contribute only their bounds.
            if (s.Kind == ShapeKind.Circle) continue;

            if (s.IsAxisRect || s.Polygon.Count <= 8)
            {
                foreach (var q in s.Polygon) { xlines.Add((q.X, false)); ylines.Add((q.Y, false)); }
            }
            else
            {
                // Only axis-aligned edges are used, so a finely sampled curve does not flood the
                // axis with lines.
                for (int i = 0; i < s.Polygon.Count; i++)
                {
                    var p = s.Polygon[i]; var q = s.Polygon[(i + 1) % s.Polygon.Count];
                    // Zero-length edges from repeated vertices are skipped; they would otherwise
                    // pass the vertical test.
                    if (Math.Abs(p.X - q.X) + Math.Abs(p.Y - q.Y) < 1e-9) continue;
                    if (Math.Abs(p.X - q.X) < 1e-9) xlines.Add((p.X, false));
                    else if (Math.Abs(p.Y - q.Y) < 1e-9) ylines.Add((p.Y, false));
                }
            }

        }
        foreach (var f in model.Feeds)
        {
            xlines.Add((f.Start.X, true)); ylines.Add((f.Start.Y, true));
            xlines.Add((f.Stop.X, true)); ylines.Add((f.Stop.Y, true));
        }
        // Milled outlines get hard lines on their bounds.
        foreach (var s in model.On("Milling"))
        {
            var b = s.Bounds;
            xlines.Add((b.MinX, true)); xlines.Add((b.MaxX, true));
            ylines.Add((b.MinY, true)); ylines.Add((b.MaxY, true));
        }

        // Holes get hard lines on the square of the same area.
        foreach (var h in model.Holes)
        {
            // The hole becomes the square of equal area: half side = r·√π/2. A 1 mm hole gives r =
            // 0.5 and half side ≈ 0.443, so the square is 0.886 mm wide, with area 0.785 = π·0.25.
            double d = h.Diameter / 2 * Math.Sqrt(Math.PI) / 2;
            xlines.Add((h.Position.X - d, true)); xlines.Add((h.Position.X + d, true));
            ylines.Add((h.Position.Y - d, true)); ylines.Add((h.Position.Y + d, true));
        }
        foreach (var v in model.Vias)
        {
            if (!InFine(v.Position))
            {
                // outside the fine band a soft line through the centre is enough
                xlines.Add((v.Position.X, false)); ylines.Add((v.Position.Y, false));
                continue;
            }
            // Inside it: hard lines on the via's square, or through its centre without a diameter.
            if (v.Diameter > 0)
            {
                double h2 = v.HalfSide;
                xlines.Add((v.Position.X - h2, true)); xlines.Add((v.Position.X + h2, true));
                ylines.Add((v.Position.Y - h2, true)); ylines.Add((v.Position.Y + h2, true));
            }
            else
            {
                xlines.Add((v.Position.X, true)); ylines.Add((v.Position.Y, true));
            }
        }

        var tx = new List<double>();
        var ty = new List<double>();
        var xVol = new List<(double lo, double hi, double c)>();
        var yVol = new List<(double lo, double hi, double c)>();
        var zVol = new List<(double lo, double hi, double c)>();
        foreach (var sh in model.Volumes)
        {
            bool planar = sh.Material == VolumeMaterial.Metal && sh.Mesh != null;
            // Dielectric volumes are capped at λ/20 in their own material, metal with a surface
            // mesh at the fine cell, and anything else at the coarse cell.
            double cap = sh.Material == VolumeMaterial.Dielectric
                ? lambda / (20 * Math.Sqrt(Math.Max(1, sh.EpsilonR)))
                : (planar ? fine : coarse);

            if (planar)
            {
                // flat faces of the metal mesh become candidate lines
                var (xp, yp, _) = sh.Mesh!.FlatFacePlanes();
                tx.AddRange(xp); ty.AddRange(yp);
            }

            foreach (var b in sh.Boxes)
            {
                xlines.Add((b.MinX, true)); xlines.Add((b.MaxX, true));
                ylines.Add((b.MinY, true)); ylines.Add((b.MaxY, true));
                xVol.Add((b.MinX, b.MaxX, cap));
                yVol.Add((b.MinY, b.MaxY, cap));
                zVol.Add((b.MinZ, b.MaxZ, cap));
            }

            if (sh.Cylinder is { Wall: > 0 } cyl)
            {
                // Lines go on the inner wall radius.
                double rm = cyl.Radius - cyl.Wall;
                xlines.Add((cyl.CX - rm, true)); xlines.Add((cyl.CX + rm, true));
                ylines.Add((cyl.CY - rm, true)); ylines.Add((cyl.CY + rm, true));
            }
        }
        // candidate lines this close to an existing line are dropped
        double snap = minRes * 1.01;

        // air margin around the model
        xlines.Add((bounds.MinX - standoff, true)); xlines.Add((bounds.MaxX + standoff, true));
        ylines.Add((bounds.MinY - standoff, true)); ylines.Add((bounds.MaxY + standoff, true));
        // The board extent is capped at the dielectric resolution.
        var board = model.On("Board").Concat(model.On("Host board"))
            .Select(s => s.Bounds).Aggregate<Bounds?, Bounds?>(null,
                (acc, b) => acc == null ? b : acc.Union(b!));
        board ??= bounds;
        // outside the fine band lines closer than this merge (none when meshing the whole board)
        double probeFine = whole ? 0 : Math.Max(minRes, dielFine / 2);
        // Snap runs before BuildAxis so the mesh-face planes join the fixed lines as hard lines.
        Snap(xlines, tx, snap);
        Snap(ylines, ty, snap);
        double[] xs = BuildAxis(xlines, metal.MinX, metal.MaxX, fine, minRes, coarse, ratio,
            [(board.MinX, board.MaxX, dielFine), .. xVol], probeFine);
        double[] ys = BuildAxis(ylines, metal.MinY, metal.MaxY, fine, minRes, coarse, ratio,
            [(board.MinY, board.MaxY, dielFine), .. yVol], probeFine);

        // Z: each dielectric gets cells in proportion to its thickness, at least two.
        // Layer interfaces get a line each.
        double totalThickness = model.TotalThickness;
        var dielectrics = model.DielectricLayers.Where(l => l.Thickness > 0).ToList();
        // This is the thickest dielectric layer. With no dielectric layers it falls back to the
        // total thickness.
        double maxCell = dielectrics.Select(l => l.Thickness).DefaultIfEmpty(totalThickness).Max();
        var zLines = new List<(double v, bool hard)>();
        double zVolMax = 0, zVolMin = double.MaxValue;
        foreach (var layer in dielectrics)
        {
            // Cells scale with thickness relative to the thickest layer, and there are never fewer
            // than two. With SubstrateCells 4 and layers of 1.6 and 0.2 mm, the 1.6 layer gets 4
            // cells of 0.4. For the 0.2 layer, Math.Round(0.5) rounds to even and gives 0, so the
            // floor of 2 applies and it gets cells of 0.1.
            int n = Math.Max(2, (int)Math.Round(Math.Max(2, sim.SubstrateCells)
                * layer.Thickness / maxCell));
            for (int i = 0; i <= n; i++)
                zLines.Add((layer.ZBottom + layer.Thickness * i / n, true));
            zVolMax = Math.Max(zVolMax, layer.Thickness / n);
            zVolMin = Math.Min(zVolMin, layer.Thickness / n);
        }
        foreach (var layer in model.MetalLayers)
            zLines.Add((layer.Z, true));
        // Without dielectric layers zVolMax stays 0, so the fine cell in z becomes the total
        // thickness, but never less than fine.
        if (zVolMax == 0) { zVolMax = Math.Max(totalThickness, fine); zVolMin = zVolMax; } // all-air model

        foreach (var b in model.Volumes.SelectMany(v => v.Boxes))
        { zLines.Add((b.MinZ, true)); zLines.Add((b.MaxZ, true)); }
        foreach (var c in model.Volumes.Select(v => v.Cylinder)
                     .OfType<Cylinder3>().Where(c => c.Wall > 0))
        { zLines.Add((c.MinZ + c.Wall, true)); zLines.Add((c.MaxZ - c.Wall, true)); }
        // flat faces of the metal meshes in z
        Snap(zLines, model.Volumes
            .Where(v => v.Material == VolumeMaterial.Metal && v.Mesh != null)
            .SelectMany(v => v.Mesh!.FlatFacePlanes().Item3), snap);
        var (zMin, zMax) = model.ZRange();
        zLines.Add((zMin - standoff, true));
        zLines.Add((zMax + standoff, true));
        // In z the fine band is the stack from 0 to totalThickness, with fine = zVolMax. No merge
        // distance is passed, so DropSlivers does not run in z.
        double[] zs = BuildAxis(zLines, 0, totalThickness, zVolMax, Math.Min(minRes, zVolMin / 2),
                                coarse, ratio, zVol);

        return new Mesh { X = xs, Y = ys, Z = zs };
    }

    /// <summary>
    /// Where the fine band sits and how many antenna shapes and vias it was built from.
    /// </summary>
    public static (Bounds Region, int CopperCandidates, int ViaCandidates) DescribeFineRegion(
        EvaluatedModel model, SimulationSettings sim)
    {
        // This is the same value as dielFine in Generate, so the band reported here matches the
        // one Generate meshes.
        double coarse = 299792458.0 / (sim.FStopGHz * 1e9) * 1000
            / (20 * Math.Sqrt(Math.Max(1, model.MaxEpsilonR)));
        double fine = Math.Min(sim.FineResolution, coarse);
        if (sim.WholeBoardMesh)
            return (WholeBoardRegion(model, fine, 2 * coarse)!, 0, 0);
        var (region, copper, vias) = Antenna(model, fine, 2 * coarse);
        return (region!, copper.Count, vias.Count);
    }

    /// <summary>
    /// Builds one axis: the fixed lines are merged, gaps inside the fine band are split evenly
    /// into fine cells, gaps outside it are filled with graded cells up to the coarse cap (lowered
    /// inside the given dielectric spans), and neighbouring cells are kept within
    /// <see cref="MaxNeighbourRatio"/>.
    /// </summary>
    internal static double[] BuildAxis(List<(double v, bool hard)> fixedLines,
        double fineMin, double fineMax, double fine, double minRes, double coarse, double ratio,
        IReadOnlyList<(double lo, double hi, double c)>? dielectrics = null,
        double mergeOutside = 0)
    {
        // the coarse cap of a gap: the smallest cap of every span that contains it
        double Coarse(double lo, double hi)
        {
            double c = coarse;
            if (dielectrics is not null)
                foreach (var (zlo, zhi, zc) in dielectrics)
                    if (lo >= zlo - 1e-9 && hi <= zhi + 1e-9)
                        c = Math.Min(c, zc);
            return c;
        }
        // Outside the fine band lines closer than mergeOutside merge, when that exceeds minRes.
        double RawR(double v) => mergeOutside > minRes
            && (v < fineMin - fine || v > fineMax + fine) ? mergeOutside : minRes;
        var fixedRem = Merge(fixedLines, RawR);
        var lines = new List<double> { fixedRem[0] };
        for (int i = 0; i + 1 < fixedRem.Count; i++)
        {
            double a = fixedRem[i], b = fixedRem[i + 1], width = b - a;
            if (a >= fineMin - 1e-9 && b <= fineMax + 1e-9)
            {
                // The 1e-9 keeps a width that is an exact multiple of fine, such as 1.0/0.25
                // coming out as 4.0000000001, from rounding up to an extra cell.
                int n = (int)Math.Ceiling(width / fine - 1e-9);
                for (int k = 1; k < n; k++)
                    lines.Add(a + width * k / n);
            }
            else
            {
                double cell = Coarse(a, b);
                // The neighbouring gaps set the starting steps, so grading continues smoothly from
                // the adjacent cells.
                double cl = NeighbourSize(fixedRem, i - 1, fineMin, fineMax, fine, Coarse);
                double cr = NeighbourSize(fixedRem, i + 1, fineMin, fineMax, fine, Coarse);
                lines.AddRange(GradedFill(a, b, cl, cr, cell, ratio));
            }
            lines.Add(b);
        }
        SmoothRatios(lines, MaxNeighbourRatio);
        // Only the hard lines of the original input are protected here.
        if (mergeOutside > 0)
            DropSlivers(lines, fixedLines.Where(l => l.hard).Select(l => l.v).ToList(), minRes);
        // Lines that round to the same value collapse. The input is sorted, so the order is kept.
        return lines.Select(Round).Distinct().ToArray();
    }

    /// <summary>
    /// Rounds a mesh coordinate to 1e-9 so that lines from different sources compare equal.
    /// </summary>
    public static double Round(double v) => Math.Round(v, 9);

    /// <summary>
    /// Removes lines that leave a cell smaller than <paramref name="minRes"/>. Of the two lines
    /// around such a cell, the one that is not hard (and not an end of the axis) goes; when both
    /// are locked the cell stays.
    /// </summary>
    internal static void DropSlivers(List<double> lines, List<double> hard, double minRes)
    {
        bool Hard(double v) => hard.Any(h => Math.Abs(h - v) < 1e-9);
        int j = 0;
        while (j + 1 < lines.Count)
        {
            if (lines[j + 1] - lines[j] >= minRes - 1e-9) { j++; continue; }
            // The axis ends count as locked, so the outermost lines never move.
            bool lockedSpan = Hard(lines[j]) || j == 0;
            bool lockedRun = Hard(lines[j + 1]) || j + 2 == lines.Count;
            if (lockedSpan && lockedRun) { j++; continue; }
            lines.RemoveAt(lockedSpan ? j + 1 : j);
            // Step back so the new pair formed with the previous line is checked too.
            if (j > 0) j--;
        }
    }

    /// <summary>
    /// Splits any cell more than <paramref name="maxRatio"/> times its neighbour in half until
    /// no such pair is left (at most 200 passes).
    /// </summary>
    internal static void SmoothRatios(List<double> lines, double maxRatio)
    {
        // The pass limit bounds the run time even if the ratios never settle.
        for (int iter = 0; iter < 200; iter++)
        {
            bool changed = false;
            for (int i = 0; i + 2 < lines.Count; i++)
            {
                double a = lines[i + 1] - lines[i], b = lines[i + 2] - lines[i + 1];
                // The larger cell is halved. Cells of 10 and 2 with a ratio of 2.5 become 5,5,2,
                // and 5 is not more than 2.5·2, so that pair settles. The i++ skips past the
                // inserted line.
                if (a > maxRatio * b) { lines.Insert(i + 1, 0.5 * (lines[i] + lines[i + 1])); changed = true; i++; }
                else if (b > maxRatio * a) { lines.Insert(i + 2, 0.5 * (lines[i + 1] + lines[i + 2])); changed = true; i++; }
            }
            if (!changed) return;
        }
    }

    /// <summary>
    /// Size of the cell next to a gap: the fine cell inside the fine band, else the coarse cap,
    /// never more than the gap itself. Past the ends of the axis the cap of the whole axis.
    /// </summary>
    private static double NeighbourSize(List<double> lines, int i, double fineMin, double fineMax,
        double fine, Func<double, double, double> cap)
    {
        // Before the first gap or after the last, the cap of the whole axis span is used.
        if (i < 0 || i + 1 >= lines.Count)
            return cap(lines[0], lines[^1]);
        double a = lines[i], b = lines[i + 1];
        bool inFine = a >= fineMin - 1e-9 && b <= fineMax + 1e-9;
        // A neighbour is never reported larger than its own gap.
        return Math.Min(b - a, inFine ? fine : cap(a, b));
    }

    /// <summary>
    /// Lines between <paramref name="a"/> and <paramref name="b"/> whose cells grow by
    /// <paramref name="ratio"/> from the neighbouring cells on both sides up to
    /// <paramref name="maxCell"/>. A last cell far too small is dropped.
    /// </summary>
    internal static List<double> GradedFill(double a, double b, double dl, double dr, double maxCell, double ratio)
    {
        var left = new List<double>();
        var right = new List<double>();
        double lo = a, hi = b;
        // The first cell is one ratio step larger than its neighbour, and never larger than
        // maxCell.
        double stepL = Math.Min(dl * ratio, maxCell);
        double stepR = Math.Min(dr * ratio, maxCell);
        // Cells grow from whichever side has the smaller step. With a=0, b=10, neighbours 0.5,
        // ratio 2 and cap 2, the lines are 1,3,5,7,9 and the cells are 1,2,2,2,2,1.
        while (hi - lo > Math.Max(stepL, stepR) * 1.0001)
        {
            if (stepL <= stepR)
            {
                lo += stepL;
                left.Add(lo);
                stepL = Math.Min(stepL * ratio, maxCell);
            }
            else
            {
                hi -= stepR;
                right.Add(hi);
                stepR = Math.Min(stepR * ratio, maxCell);
            }
        }
        // A remainder below half the smaller step divided by the ratio would leave a sliver cell.
        // The last line of the side that would step next is removed, so the remainder joins its
        // neighbouring cell.
        if (hi - lo < 0.5 * Math.Min(stepL, stepR) / ratio)
        {
            if (left.Count > 0 && (right.Count == 0 || stepL <= stepR))
                left.RemoveAt(left.Count - 1);
            else if (right.Count > 0)
                right.RemoveAt(right.Count - 1);
        }
        right.Reverse();
        left.AddRange(right);
        return left;
    }

    internal static List<double> Merge(List<(double v, bool hard)> raw, double minRes)
        => Merge(raw, _ => minRes);

    /// <summary>
    /// Sorts the lines and merges runs closer than the local resolution: a run becomes the mean
    /// of its hard lines, or of all its lines when none is hard. Merged lines still too close
    /// drop the one that is not hard.
    /// </summary>
    internal static List<double> Merge(List<(double v, bool hard)> raw, Func<double, double> minResAt)
    {
        // NaN lines are dropped before sorting.
        var sorted = raw.Where(l => !double.IsNaN(l.v)).OrderBy(l => l.v).ToList();
        var groups = new List<List<(double v, bool hard)>>();
        foreach (var l in sorted)
        {
            if (groups.Count > 0
                && l.v - groups[^1][0].v < Math.Min(minResAt(l.v), minResAt(groups[^1][0].v)))
                groups[^1].Add(l);
            else
                groups.Add(new List<(double v, bool hard)> { l });
        }
        var merged = groups.Select(g =>
        {
            var hard = g.Where(l => l.hard).ToList();
            return (v: hard.Count > 0 ? hard.Average(l => l.v) : g.Average(l => l.v), hard: hard.Count > 0);
        }).ToList();
        // The list is walked backwards so removals don't shift unvisited indices. When merged
        // neighbours are still too close, a soft line yields to a hard one; otherwise the later
        // one goes.
        for (int i = merged.Count - 1; i > 0; i--)
        {
            if (merged[i].v - merged[i - 1].v >= Math.Min(minResAt(merged[i].v), minResAt(merged[i - 1].v)))
                continue;
            if (merged[i].hard && !merged[i - 1].hard)
                merged.RemoveAt(i - 1);
            else
                merged.RemoveAt(i);
        }
        return merged.Select(m => m.v).ToList();
    }

    /// <summary>
    /// Adds each extra value, in ascending order, as a hard line unless it lies within
    /// <paramref name="gap"/> of an existing line or of one added before it.
    /// </summary>
    internal static void Snap(List<(double v, bool hard)> fixedLines,
        IEnumerable<double> extra, double gap)
    {
        var fixedVals = fixedLines.Select(f => f.v).ToList();
        var added = new List<double>();
        // Sorting first makes the result independent of the input order. Each accepted value then
        // blocks later ones within the gap.
        foreach (double v in extra.Order())
            if (fixedVals.All(f => Math.Abs(f - v) >= gap)
                && added.All(a => Math.Abs(a - v) >= gap))
            {
                fixedLines.Add((v, true));
                added.Add(v);
            }
    }

    internal static (double Lo, double Hi) ZSpan(EvaluatedVia v)
        => (Math.Min(v.Z1, v.Z2), Math.Max(v.Z1, v.Z2));

    /// <summary>
    /// Fine band around the antenna copper, or <c>null</c> when the model carries no metal.
    /// </summary>
    internal static Bounds? FineRegion(EvaluatedModel model, double fine, double planeSize)
        => Antenna(model, fine, planeSize).Region;

    /// <summary>
    /// Fine band for <c>WholeBoardMesh</c>: all copper off the board outline and host layers,
    /// except large solid planes no vertical probe starts inside, plus feeds and vias on or
    /// above the board, expanded by two fine cells. <c>null</c> when the model carries no metal.
    /// </summary>
    internal static Bounds? WholeBoardRegion(EvaluatedModel model, double fine, double planeSize)
    {
        var metal = model.MetalBounds();
        if (metal == null) return null;
        var probes = model.Feeds.Where(f => f.Mode == FeedMode.Vertical).ToList();
        var pts = new List<Point2>();
        foreach (var s in model.Shapes)
        {
            if (s.Layer == "Board" || model.IsHostLayer(s.Layer)) continue;
            // A large filled shape counts as a slab unless a vertical probe ends on its layer with
            // its start inside it.
            bool slab = Math.Min(s.Bounds.Width, s.Bounds.Height) >= planeSize && Area(s.Polygon)
                >= 0.5 * s.Bounds.Width * s.Bounds.Height
                && !probes.Any(f => {
                    var layer = model.Layer(s.Layer);
                    return layer != null
                        && Math.Abs(layer.Z - f.Z2) < 1e-9
                        && Clipper.PointInPolygon(new PointD(f.Start.X, f.Start.Y),
                            new PathD(s.Polygon.Select(q => new PointD(q.X, q.Y)))) == PointInPolygonResult.IsInside;
                });
            if (!slab)
                pts.AddRange(s.Polygon);
        }
        // Only vias whose lower end Z1 is not below zero are included.
        pts.AddRange(model.Vias.Where(v => v.Z1 >= -1E-09).Select(v => v.Position));
        pts.AddRange(model.Feeds.SelectMany(f => new[] { f.Start, f.Stop }));
        if (pts.Count == 0) return metal;
        var b = Bounds.Of(pts);
        double margin = 2 * fine;
        return new Bounds(b.MinX - margin, b.MinY - margin, b.MaxX + margin, b.MaxY + margin);
    }

    /// <summary>
    /// Fine band around the antenna. Ground is grown from the large planes under feed starts;
    /// the antenna is grown from the other copper at the feeds, through touching copper and
    /// vias, and joined by small copper that mostly does not lie over ground on another layer.
    /// Without antenna copper the band falls back to the ground opening nearest a port, or to the
    /// remaining small copper. Returns the band expanded by two fine cells with the antenna
    /// shapes and vias found.
    /// </summary>
    internal static (Bounds? Region, List<EvaluatedShape> Copper, List<EvaluatedVia> Vias) Antenna(
        EvaluatedModel model, double fine, double planeSize)
    {
        var metal = model.MetalBounds();
        if (metal == null) return (null, new(), new());
        // Shapes count as touching or near within a tenth of a fine cell.
        double tol = fine / 10;
        var copper = model.Shapes
            .Where(s => model.Layer(s.Layer) is { } l && l.Kind == StackKind.Metal).ToList();
        var z = copper.ToDictionary(s => s, s => model.Layer(s.Layer)!.Z);
        var paths = new Dictionary<EvaluatedShape, PathsD>();

        bool Plane(EvaluatedShape s)
        {
            double w = s.Bounds.Width, h = s.Bounds.Height, area = Area(s.Polygon);
            // A plane has both sides at least planeSize and either fills half its bounding box or
            // covers 4·planeSize².
            return Math.Min(w, h) >= planeSize && (area >= 0.5 * w * h || area >= 4 * planeSize * planeSize);
        }
        PathsD Inflated(EvaluatedShape s)
        {
            // Inflated outlines are computed once per shape and reused by every later test.
            if (!paths.TryGetValue(s, out var inflated))
                paths[s] = inflated = Clipper.InflatePaths(
                    new PathsD { new PathD(s.Polygon.Select(q => new PointD(q.X, q.Y))) },
                    tol, JoinType.Miter, EndType.Polygon);
            return inflated;
        }
        bool Near(EvaluatedShape s, Point2 p)
            => p.X >= s.Bounds.MinX - tol && p.X <= s.Bounds.MaxX + tol
               && p.Y >= s.Bounds.MinY - tol && p.Y <= s.Bounds.MaxY + tol
               && Inflated(s).Any(path => Clipper.PointInPolygon(new PointD(p.X, p.Y), path)
                                          != PointInPolygonResult.IsOutside);
        bool Touches(EvaluatedShape a, EvaluatedShape b)
            => Math.Abs(z[a] - z[b]) < 1e-9
               && a.Bounds.MinX <= b.Bounds.MaxX + 2 * tol && b.Bounds.MinX <= a.Bounds.MaxX + 2 * tol
               && a.Bounds.MinY <= b.Bounds.MaxY + 2 * tol && b.Bounds.MinY <= a.Bounds.MaxY + 2 * tol
               && Clipper.Intersect(Inflated(a), Inflated(b), FillRule.NonZero).Count > 0;
        bool ViaTouches(EvaluatedVia v, EvaluatedShape s)
        {
            var (lo, hi) = ZSpan(v);
            return z[s] >= lo - 1e-9 && z[s] <= hi + 1e-9 && Near(s, v.Position);
        }
        (HashSet<EvaluatedShape> Found, HashSet<EvaluatedVia> Vias) Grow(IEnumerable<EvaluatedShape> seeds,
            Func<EvaluatedShape, bool> allowed)
        {
            var found = new HashSet<EvaluatedShape>();
            var seenVias = new HashSet<EvaluatedVia>();
            var queue = new Queue<EvaluatedShape>();
            void Add(EvaluatedShape s) { if (allowed(s) && found.Add(s)) queue.Enqueue(s); }
            foreach (var s in seeds) Add(s);
            while (queue.Count > 0)
            {
                var s = queue.Dequeue();
                foreach (var n in copper)
                    if (!found.Contains(n) && allowed(n) && Touches(s, n)) Add(n);
                foreach (var v in model.Vias)
                {
                    // Each via is expanded once per growth.
                    if (seenVias.Contains(v) || !ViaTouches(v, s)) continue;
                    seenVias.Add(v);
                    foreach (var n in copper)
                        if (!found.Contains(n) && allowed(n) && ViaTouches(v, n)) Add(n);
                }
            }
            return (found, seenVias);
        }

        // ground: planes connected to a plane under a feed start
        var groundSeeds = copper.Where(s => Plane(s)
            && model.Feeds.Any(f => Math.Abs(z[s] - f.Z1) < 1e-9 && Near(s, f.Start))).ToList();
        var ground = Grow(groundSeeds, Plane).Found;
        // antenna: other copper at either end of a feed, grown through copper and vias
        var fed = copper.Where(s => !ground.Contains(s)
            && model.Feeds.Any(f => (Math.Abs(z[s] - f.Z1) < 1e-9 || Math.Abs(z[s] - f.Z2) < 1e-9)
                                    && (Near(s, f.Start) || Near(s, f.Stop)))).ToList();
        // Host-layer copper neither seeds nor joins the antenna.
        var (antenna, grownVias) = Grow(fed.Where(s => !model.IsHostLayer(s.Layer)),
            s => !ground.Contains(s) && !model.IsHostLayer(s.Layer));
        if (antenna.Count > 0)
        {
            var groundPaths = new Dictionary<double, PathsD>();
            PathsD GroundElsewhere(double zs)
            {
                if (!groundPaths.TryGetValue(zs, out var union))
                    union = groundPaths[zs] = Clipper.Union(new PathsD(ground
                        .Where(s => Math.Abs(z[s] - zs) > 1e-9)
                        .Select(s => new PathD(s.Polygon.Select(q => new PointD(q.X, q.Y))))), FillRule.NonZero);
                return union;
            }
            // small copper that mostly does not lie over ground on another layer joins the antenna
            foreach (var s in copper.Where(s => !ground.Contains(s) && !antenna.Contains(s) && !Plane(s)
                                                && !model.IsHostLayer(s.Layer)))
            {
                var floor = GroundElsewhere(z[s]);
                double sizeOfPolygon = Area(s.Polygon);
                double area = 0;
                if (floor.Count != 0 && sizeOfPolygon > 0)
                {
                    var shapePaths = new PathsD { new(s.Polygon.Select(p => new PointD(p.X, p.Y))) };
                    area = Clipper.Area(Clipper.Intersect(shapePaths, floor, FillRule.NonZero));
                }
                // A shape of 10 mm² with 4 mm² over ground elsewhere joins, since 4 < 5.
                if (Math.Abs(area) < 0.5 * sizeOfPolygon)
                    antenna.Add(s);
            }
        }
        if (antenna.Count == 0)
        {
            // No antenna copper: bound the region by the ground opening nearest a port and the feeds.
            var keepOut = KeepOut(model, ground, z, planeSize);
            if (keepOut != null)
            {
                var column = keepOut.Union(Bounds.Of(model.Feeds.SelectMany(f => new[] { f.Start, f.Stop }).ToList()));
                double oMargin = 2 * fine;
                return (new Bounds(column.MinX - oMargin, column.MinY - oMargin, column.MaxX + oMargin,
                    column.MaxY + oMargin), new(), new());
            }
        }
        var pts = (antenna.Count > 0
                ? antenna.SelectMany(s => s.Polygon).Concat(grownVias.Select(v => v.Position))
                : copper.Where(s => !ground.Contains(s) && !Plane(s) && !model.IsHostLayer(s.Layer))
                    .SelectMany(s => s.Polygon)
                    .Concat(model.Vias.Where(v => v.Z1 >= -1e-9).Select(v => v.Position)))
            .Concat(model.Feeds.SelectMany(f => new[] { f.Start, f.Stop }))
            .ToList();
        if (pts.Count == 0) return (metal, new(), new());
        var lowest = Bounds.Of(pts);
        double m = 2 * fine;

        return (new Bounds(lowest.MinX - m, lowest.MinY - m, lowest.MaxX + m, lowest.MaxY + m),
            antenna.ToList(), grownVias.ToList());
    }

    /// <summary>
    /// Bounds of the opening in the ground on a feed's upper layer (ground there minus ground on
    /// the other layers) nearest that feed's port, if one lies closer than
    /// <paramref name="planeSize"/>; <c>null</c> otherwise.
    /// </summary>
    private static Bounds? KeepOut(EvaluatedModel model, HashSet<EvaluatedShape> ground,
        Dictionary<EvaluatedShape, double> z, double planeSize)
    {
        static PathsD Paths(IEnumerable<EvaluatedShape> shapes)
            => new(shapes.Select(s => new PathD(s.Polygon.Select(p => new PointD(p.X, p.Y)))));

        Bounds? keepOut = null;
        // Starting at planeSize means only openings closer than that count.
        double best = planeSize;
        foreach (var f in model.Feeds)
        {
            // Vertical feeds use their start as the port; all others use their stop.
            var port = f.Mode == FeedMode.Vertical ? f.Start : f.Stop;
            var above = ground.Where(s => Math.Abs(z[s] - f.Z2) < 1e-9).ToList();
            var nearby = ground.Where(s => Math.Abs(z[s] - f.Z2) > 1e-9).ToList();
            if (above.Count == 0 || nearby.Count == 0) continue;
            var window = Clipper.Difference(Paths(above), Clipper.Union(Paths(nearby), FillRule.NonZero),
                                            FillRule.NonZero);
            // Only paths with positive signed area are considered.
            foreach (var hole in window.Where(p => Clipper.Area(p) > 0))
            {
                var pts = hole.Select(q => new Point2(q.x, q.y)).ToList();
                // distance from the port to the boundary: 0 when not outside, else nearest edge
                double dist = Clipper.PointInPolygon(new PointD(port.X, port.Y), hole)
                              != PointInPolygonResult.IsOutside
                    ? 0 : Enumerable.Range(0, pts.Count).Min(i =>
                          SegmentDistance(port, pts[i], pts[(i + 1) % pts.Count]));
                if (dist >= best) continue;
                best = dist;
                keepOut = Bounds.Of(pts);
            }
        }
        return keepOut;
    }

    private static double SegmentDistance(Point2 p, Point2 a, Point2 b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // The projection is clamped to the segment; a zero-length segment measures to a.
        double t = len2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1) : 0;
        return Math.Sqrt(Math.Pow(a.X + t * dx - p.X, 2) + Math.Pow(a.Y + t * dy - p.Y, 2));
    }

    private static double Area(IReadOnlyList<Point2> p)
    {
        double sum = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var next = p[(i + 1) % p.Count];
            sum += p[i].X * next.Y - next.X * p[i].Y;
        }
        // Shoelace formula. The absolute value makes the result independent of winding direction.
        return Math.Abs(sum / 2);
    }
}
