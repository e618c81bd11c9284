/*
 * Builds an antenna project from board copper and outline line-work, using Clipper2 for every
 * polygon operation at a fixed four-decimal precision. Outline segments are chained into loops.
 * The largest loop minus the inner loops becomes the board, or a bounding rectangle does when no
 * loop is usable, and copper and vias are then cut down to that board. Each copper set is
 * flattened into single rings by bridging its holes, then written out as rectangle or polygon
 * shapes, and drill outlines become holes. Feed placement is stored as callbacks on the
 * ImportResult that capture the layer order and copper map, and each call rewrites the project's
 * feed list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// Turns parsed PCB layers (copper as polygon sets, outline segments) into an
/// AntennaProject: connected copper becomes polygon shapes, drill outlines
/// become holes, and vertical feeds are proposed between the signal copper and
/// the copper of another layer.
/// </summary>
internal static class PcbGeometry
{
    /// <summary>
    /// Every union, intersection, difference and offset below passes this value, so coordinates
    /// closer together than 0.0001 mm merge.
    /// </summary>
    public const int Precision = 4;              // clipper decimals → 0.1 µm
    /// <summary>
    /// Arc uses at least ceil(|angle| / step) segments, with a minimum of two, so a 90° arc gets 9
    /// segments.
    /// </summary>
    public const double ArcStepDeg = 10.0;       // arc/circle tessellation step
    public const int CircleSegments = 32;
    public const double MaxFeedShift = 3.0;

    /// <summary>A circle as a polygon (for pads and vias).</summary>
    public static PathD Circle(double cx, double cy, double r, int n = CircleSegments)
    {
        // Vertices start at angle 0, the point (cx + r, cy), and run counter-clockwise. The
        // polygon is inscribed, so with 32 segments its area is about 0.9936 of πr².
        var p = new PathD(n);
        for (int i = 0; i < n; i++)
        {
            double a = 2 * Math.PI * i / n;
            p.Add(new PointD(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a))));
        }
        return p;
    }

    /// <summary>Rectangle given by its centre and extents, rotated by deg degrees.</summary>
    public static PathD Rect(double cx, double cy, double w, double h, double deg = 0)
    {
        // Corners run counter-clockwise in the local frame, are rotated by the standard rotation
        // matrix, then snapped. At 90°, a 2 × 1 rectangle maps its corner (-1, -0.5) to (0.5, -1),
        // and the cos 90° noise snaps to exactly zero.
        var ins = new[] { (-w / 2.0, -h / 2.0), (w / 2.0, -h / 2.0), (w / 2.0, h / 2.0), (-w / 2.0, h / 2.0) };
        double rad = deg * Math.PI / 180.0, cs = Math.Cos(rad), sn = Math.Sin(rad);
        var p = new PathD(4);
        foreach (var (dx, dy) in ins)
            p.Add(new PointD(Snap(cx + (dx * cs) - (dy * sn)), Snap(cy + (dx * sn) + (dy * cs))));
        return p;
    }

    /// <summary>A number as a board file writes it (invariant culture); 0 where it is not one.</summary>
    public static double Parse(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

    /// <summary>An obround w × h centred at (cx, cy): round at both ends of its longer side.</summary>
    public static PathsD Obround(double cx, double cy, double w, double h) => w >= h
        ? Stroke([new(cx - (w / 2) + (h / 2), cy), new(cx + (w / 2) - (h / 2), cy)], h)
        : Stroke([new(cx, cy - (h / 2) + (w / 2)), new(cx, cy + (h / 2) - (w / 2))], w);

    /// <summary>A path turned by deg degrees (counter-clockwise) about a point; at 0 the path itself.</summary>
    public static PathD Turn(PathD p, PointD about, double deg)
    {
        if (deg == 0)
            return p;
        double a = deg * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
        return new(p.Select(q => new PointD(about.x + ((q.x - about.x) * cs) - ((q.y - about.y) * sn),
            about.y + ((q.x - about.x) * sn) + ((q.y - about.y) * cs))));
    }

    /// <summary>
    /// Points along an arc from (x1,y1) to (x2,y2) with the given bulge angle
    /// (degrees; positive turns counter-clockwise, negative clockwise). 180°
    /// gives a semicircle; magnitudes beyond 180° follow the longer way round.
    /// </summary>
    public static List<PointD> Arc(double x1, double y1, double x2, double y2, double angleDeg)
    {
        double a = angleDeg * Math.PI / 180.0;
        double dx = x2 - x1, dy = y2 - y1, d = Math.Sqrt((dx * dx) + (dy * dy));
        // Coincident endpoints or a zero angle give a plain two-point segment, which also avoids
        // dividing by d or by sin(0).
        if (d < 1e-12 || Math.Abs(a) < 1e-9)
            return [new PointD(x1, y1), new PointD(x2, y2)];
        // The radius comes from the chord and the sweep, r = d / (2 sin(|a|/2)). For (0,0)→(2,0)
        // at +90°, this gives r ≈ 1.414, h = 1 and centre (1,1), so the arc dips through (1,
        // -0.414) in 9 steps.
        double r = d / (2 * Math.Sin(Math.Abs(a) / 2.0)), mx = (x1 + x2) / 2.0, my = (y1 + y2) / 2.0;
        // Max(0, …) absorbs a tiny negative value when r is almost d/2 (near 180°). The side flips
        // for sweeps beyond 180° so the centre moves across the chord and the points take the long
        // way.
        double h = Math.Sqrt(Math.Max(0.0, (r * r) - (d * d / 4.0))), side = Math.Sign(a) * (Math.Abs(a) > Math.PI ? -1 : 1);
        double cx = mx - (side * h * dy / d), cy = my + (side * h * dx / d);
        double st = Math.Atan2(y1 - cy, x1 - cx);
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(angleDeg) / ArcStepDeg));
        var pts = new List<PointD>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double t = st + (a * i / n);
            // The first and last points are the exact inputs rather than computed ones, so arcs
            // meet neighbouring segments without float drift when ChainOutline matches endpoints.
            pts.Add(i == 0 ? new(x1, y1) : i == n ? new(x2, y2)
                : new(cx + (r * Math.Cos(t)), cy + (r * Math.Sin(t))));
        }
        return pts;
    }

    /// <summary>
    /// Points along the arc through three points, from a via m to b, with
    /// exact endpoints.
    /// </summary>
    public static List<PointD> Arc3(PointD a, PointD m, PointD b)
    {
        static double Norm(double t) => ((t % (2 * Math.PI)) + (2 * Math.PI)) % (2 * Math.PI);
        // d is zero when the three points are collinear, so no circle exists and a straight
        // segment is returned.
        double d = 2.0 * ((a.x * (m.y - b.y)) + (m.x * (b.y - a.y)) + (b.x * (a.y - m.y)));
        if (Math.Abs(d) < 1e-12)
            return [a, b];
        double ua = ((a.x * a.x) + (a.y * a.y)), um = ((m.x * m.x) + (m.y * m.y)), ub = ((b.x * b.x)
            + (b.y * b.y));
        // Circumcentre from the standard determinant formula, shared by both coordinates through
        // ua, um and ub.
        double ux = ((ua * (m.y - b.y)) + (um * (b.y - a.y)) + (ub * (a.y - m.y))) / d;
        double uy = ((ua * (b.x - m.x)) + (um * (a.x - b.x)) + (ub * (m.x - a.x))) / d;
        double ta = Math.Atan2(a.y - uy, a.x - ux), tmid = Math.Atan2(m.y - uy, m.x - ux);
        double twoPi = 2 * Math.PI;
        double sweep = Norm(Math.Atan2(b.y - uy, b.x - ux) - ta);          // ccw from a to b
        // With a = (1,0), m = (0,1), b = (-1,0), the midpoint lies at π inside the ccw sweep π,
        // giving +180°. With m = (0,-1), it lies at 3π/2, beyond the sweep, so the arc becomes π −
        // 2π = −180° (clockwise).
        double arc = Norm(tmid - ta) <= sweep ? sweep : sweep - twoPi;     // clockwise if the midpoint is not on the ccw way
        return Arc(a.x, a.y, b.x, b.y, arc * 180.0 / Math.PI);
    }

    /// <summary>
    /// A polyline drawn with a given width (round joins, round or butt ends).
    /// Returns its copper area.
    /// </summary>
    public static PathsD Stroke(List<PointD> polyline, double width, bool roundEnds = true)
    {
        // A non-positive width or a single point yields an empty set rather than an offset of
        // nothing.
        if (width <= 0 || polyline.Count < 2)
            return new PathsD();
        var paths = new PathsD { new PathD(polyline) };
        // The open path is offset by half the width on each side, so a 0.2 mm trace grows 0.1 mm
        // each way. The end type decides whether the caps are half-circles or flat at the
        // endpoints.
        return Clipper.InflatePaths(paths,
            width / 2.0, JoinType.Round,
            roundEnds ? EndType.Round : EndType.Butt, 2.0, Precision);
    }

    /// <summary>
    /// Returns the same instance when its signed area is already positive, otherwise a reversed
    /// copy; the input list is never changed.
    /// </summary>
    public static PathD Positive(PathD p)
    {
        if (Clipper.IsPositive(p))
            return p;
        var reversed = new PathD(p);
        reversed.Reverse();
        return reversed;
    }

    /// <summary>
    /// NonZero merges overlapping pieces so copper painted twice counts once, and it also
    /// normalises orientation.
    /// </summary>
    public static PathsD Union(PathsD paths) => Clipper.Union(paths, [], FillRule.NonZero, Precision);

    /// <summary>
    /// Overlap of two copper sets — e.g. a pad and the copper painted over it,
    /// keeping only the part of the pad that exists.
    /// </summary>
    public static PathsD Intersect(PathsD a, PathsD b) => Clipper.Intersect(a, b, FillRule.NonZero, Precision);

    /// <summary>
    /// First copper set minus the second.
    /// </summary>
    public static PathsD Difference(PathsD a, PathsD b) => Clipper.Difference(a, b, FillRule.NonZero, Precision);

    /// <summary>Inflate (positive delta) or deflate a set outward by a fixed distance.</summary>
    public static PathsD Inflate(PathsD a, double delta) => delta == 0 ? a : Clipper.InflatePaths(
            a, delta, JoinType.Round, EndType.Polygon, 2.0, Precision);

    /// <summary>
    /// A point on any edge counts as inside. Otherwise each containing contour adds +1 if positive
    /// and −1 if negative, so a point inside an outer ring and also inside its hole sums to 0 and
    /// is outside.
    /// </summary>
    public static bool Contains(PathsD region, double x, double y)
    {
        int winding = 0;
        foreach (PathD c in region)
        {
            var p = Clipper.PointInPolygon(new(x, y), c);
            if (p == PointInPolygonResult.IsOn)
                return true;
            if (p == PointInPolygonResult.IsInside)
                winding += Clipper.IsPositive(c) ? 1 : -1;
        }
        return winding > 0;
    }

    /// <summary>
    /// Copper with holes has to export as its own polygon, and these formats carry
    /// one outer ring per shape. Each outer contour that has a hole is bridged to
    /// it with a zero-width slit at its closest point and returned as one simple
    /// ring — a zero-width cut drops out of the model, so the surface is exactly
    /// what it was.
    /// </summary>
    public static List<PathD> SimplePolygons(PathsD region)
    {
        // Unioning into a PolyTree nests each hole under its outer contour and any island inside a
        // hole under that hole.
        var tree = new PolyTreeD();
        var clipper = new ClipperD(Precision);
        clipper.AddSubject(region);
        clipper.Execute(ClipType.Union, FillRule.NonZero, tree);

        var result = new List<PathD>();

        // For each outer contour, every hole is bridged in turn and then recursed into, so islands
        // inside holes come out as separate rings of their own.
        static void BridgeHoles(PolyPathD node, ref List<PathD> result)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var outer = node[i];
                // Copies the tree polygon so the bridging builds a new list.
                var outline = new PathD(outer.Polygon);
                for (int h = 0; h < outer.Count; h++)
                {
                    var hole = outer[h];
                    // Each later hole bridges to the ring as grown so far, so its nearest vertex
                    // may be one of an earlier hole. Because a tree hole runs opposite to its
                    // outer ring, the bridged ring's signed area is the outer area minus the
                    // holes.
                    outline = Bridge(outline, hole.Polygon);
                    BridgeHoles(hole, ref result);
                }

                // Rings whose area is effectively zero are dropped instead of becoming empty
                // shapes.
                if (Math.Abs(Clipper.Area(outline)) > 1e-9)
                    result.Add(outline);
            }
        }
        BridgeHoles(tree, ref result);
        return result;
    }

    /// <summary>
    /// Connect hole h's ring to the outer ring with a double-back bridge:
    /// outer ... → hole[nearest] round the hole → back to outer[nearest] → rest.
    /// </summary>
    private static PathD Bridge(PathD outer, PathD hole)
    {
        // A brute-force search over all vertex pairs, which costs outer × hole comparisons, finds
        // the shortest slit.
        int oi = 0, hi = 0;
        double best = double.MaxValue;
        for (int i = 0; i < outer.Count; i++)
        {
            for (int j = 0; j < hole.Count; j++)
            {
                double dx = outer[i].x - hole[j].x, dy = outer[i].y - hole[j].y;
                double d = (dx * dx) + (dy * dy);
                if (d < best)
                {
                    best = d;
                    oi = i;
                    hi = j;
                }
            }
        }

        // With a 4-point outer ring, a 4-point hole, oi = 1 and hi = 2, the ring is o0, o1, h2,
        // h3, h0, h1, h2, o1, o2, o3. That makes 10 points, since o1 and h2 each appear twice to
        // form the slit.
        var ring = new PathD(outer.Count + hole.Count + 2);
        for (int i = 0; i <= oi; i++)
            ring.Add(outer[i]);
        for (int k = 0; k <= hole.Count; k++)
            ring.Add(hole[(hi + k) % hole.Count]);               // closes back on hole[hi]
        for (int i = oi; i < outer.Count; i++)
            ring.Add(outer[i]);
        return ring;
    }

    /// <summary>
    /// Joins line-work segments that share their endpoints (within float noise)
    /// into closed polylines. Returns the loops and how many chains never closed.
    /// </summary>
    public static (PathsD Loops, int Open) ChainOutline(List<List<PointD>> segments, double tol = 0.01)
    {
        var loops = new PathsD();
        // Copies every segment with at least two points, so the AddRange and InsertRange calls
        // below never change the caller's lists; shorter segments are ignored.
        var remaining = segments.Where(s => s.Count >= 2).Select(s => new List<PointD>(s)).ToList();
        // The tolerance is a per-axis box, not a Euclidean distance.
        bool Near(PointD a, PointD b) => Math.Abs(a.x - b.x) <= tol && Math.Abs(a.y - b.y) <= tol;

        int open = 0;
        while (remaining.Count > 0)
        {
            var chain = remaining[0];
            remaining.RemoveAt(0);
            bool grew = true;
            // Grows the chain until it closes or a full scan attaches nothing.
            while (grew && !Near(chain[0], chain[^1]))
            {
                grew = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    var s = remaining[i];
                    // Four cases attach a segment forward or reversed at either end, each dropping
                    // the shared endpoint once. For example, (0,0)-(1,0), then (1,0)-(1,1), then
                    // (0,0)-(1,1) reversed closes a triangle.
                    if (Near(chain[^1], s[0]))
                        chain.AddRange(s.Skip(1));
                    else if (Near(chain[^1], s[^1]))
                        chain.AddRange(Enumerable.Reverse(s).Skip(1));
                    else if (Near(chain[0], s[^1]))
                        chain.InsertRange(0, s.Take(s.Count - 1));
                    else if (Near(chain[0], s[0]))
                        chain.InsertRange(0, Enumerable.Reverse(s).Take(s.Count - 1));
                    else continue;
                    // Restarts the scan after every join because the chain's ends have changed.
                    remaining.RemoveAt(i);
                    grew = true;
                    break;
                }
            }

            // A closed chain repeats its first point at the end; that duplicate is removed, since
            // PathD rings close implicitly.
            if (chain.Count >= 3 && Near(chain[0], chain[^1]))
            {
                chain.RemoveAt(chain.Count - 1);
                loops.Add(new PathD(chain));
            }
            else if (chain.Count >= 3 && segments.Count == 1)
                loops.Add(new PathD(chain));      // one open polyline: take it as closed
            else
                open++;
        }

        return (loops, open);
    }

    /// <summary>
    /// The board: the largest outline loop minus the other loops that lie inside
    /// it (cutouts). Returns an empty set when no loop could be used — the caller
    /// then falls back to the copper/hole bounding box with a warning.
    /// </summary>
    public static PathsD BoardRegion(PathsD loops)
    {
        if (loops.Count == 0)
            return [];
        // Sorts by absolute area because chained loops come in either direction.
        var byArea = loops.OrderByDescending(l => Math.Abs(Clipper.Area(l))).ToList();
        var board = new PathsD { Positive(byArea[0]) };
        double area = Math.Abs(Clipper.Area(byArea[0]));
        // A further loop of (almost) the board's own area is not a cutout:
        // subtracting it would leave nothing of the board.
        var cutouts = new PathsD(byArea.Skip(1)
            .Where(l => Math.Abs(Clipper.Area(l)) < 0.999 * area).Select(Positive));
        // Loops lying outside the board overlap nothing, so Difference removes only cutouts that
        // actually fall inside it.
        if (cutouts.Count > 0)
            return Difference(board, cutouts);
        // Union returns the single loop as a normalised set at clipper precision, matching the
        // form Difference would give.
        return Union(board);
    }

    public static PathsD FallbackBoard(IEnumerable<List<PointD>> outlineSegments, IEnumerable<CopperItem> copper,
        IEnumerable<PointD> platedCentres)
    {
        // Collects outline points, every vertex of unplated copper, and only the centres of plated
        // holes, so a plated hole over the board edge widens the box only to its centre.
        var pts = outlineSegments
            .SelectMany(s => s)
            .Concat(from c in copper where !c.Plated
                    from p in c.Paths
                    from q in p
                    select q)
            .Concat(platedCentres)
            .ToList();
        // Returns empty for fewer than two points or a box thinner than 1e-6 mm in either
        // direction.
        if (pts.Count < 2)
            return [];
        double minX = pts.Min(p => p.x), maxX = pts.Max(p => p.x);
        double minY = pts.Min(p => p.y), maxY = pts.Max(p => p.y);
        if (maxX - minX < 1e-6 || maxY - minY < 1e-6)
            return [];
        return [new PathD() { new(minX, minY), new(maxX, minY), new(maxX, maxY), new(minX, maxY) }];
    }

    public static string FallbackBoardWarning(string where, PathsD board)
    {
        // The size shown comes from the bounds of whatever board is passed in.
        var b = Clipper.GetBounds(board);
        return $"No closed board outline on {where}: the board is taken as the rectangle around the copper, "
            + $"{Num(b.Width)} × {Num(b.Height)} mm (plated holes on the edge count by their centre, like castellated holes). "
            + "Draw the outline for the exact board shape.";
    }

    /// <summary>Cut the copper down to the board outline, complaining about what is lost.</summary>
    public static void ClipToBoard(Dictionary<string, PathsD> copper, PathsD board, List<string> warn)
    {
        // An empty board means there is no outline to clip to, so the copper is left as it is.
        if (board.Count == 0)
            return;
        double clipped = 0;
        // Iterates over a copy of the keys because entries are replaced or removed inside the
        // loop.
        foreach (string l in copper.Keys.ToList())
        {
            var c = Intersect(copper[l], board);
            // The lost area is summed over all layers as the area before the cut minus the area
            // after it.
            clipped += Math.Abs(Clipper.Area(copper[l])) - Math.Abs(Clipper.Area(c));
            if (c.Count > 0)
                copper[l] = c;
            else
                copper.Remove(l);
        }

        // The 0.01 mm² threshold keeps the warning from firing on area that only changed through
        // rounding.
        if (clipped > 0.01)
            warn.Add($"{clipped:0.##} mm² of copper outside the board outline was left out");
    }

    /// <summary>Drop vias/holes whose centre is outside the board outline.</summary>
    public static void DropViasOutside(AntennaProject project, PathsD board, List<string> warn)
    {
        if (board.Count == 0)
            return;
        // Vias whose X or Y doesn't parse fail the predicate and stay in the project. Vias exactly
        // on the outline count as inside and stay too.
        var outside = project.Vias.Where(v =>
            double.TryParse(v.X, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            && double.TryParse(v.Y, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
            && !Contains(board, x, y)).ToList();
        // Removal happens after collecting the list, because a list can't be changed while it is
        // being enumerated.
        foreach (var v in outside)
            project.Vias.Remove(v);
        int n = outside.Count;
        if (n > 0)
            warn.Add($"{n} via(s) / plated hole(s) with their centre outside the board outline were left out");
    }

    /// <summary>
    /// Snaps float noise around zero to zero and rounds everything else to six
    /// decimals: CAD files often sit exactly on an axis, and a leftover of 1E-15
    /// should not show up in the project.
    /// </summary>
    public static double Snap(double v) => Math.Abs(v) < 1e-9 ? 0 : Math.Round(v, 6);

    /// <summary>Drill outlines become holes at their centre, with the smaller extent as diameter.</summary>
    public static void AddHoles(AntennaProject project, IEnumerable<PathD> drills, double ox = 0, double oy = 0)
    {
        // Drill paths with fewer than three points can't outline a hole and are skipped.
        foreach (var d in drills)
        {
            if (d.Count < 3)
                continue;
            double minX = d.Min(p => p.x), maxX = d.Max(p => p.x), minY = d.Min(p => p.y), maxY = d.Max(p => p.y);
            // Names continue from the current count, so with two holes already present the next is
            // Hole3. A 3 × 1 slot becomes a 1 mm hole at its bounding-box centre, shifted by (ox,
            // oy).
            project.Holes.Add(new HoleDef
            {
                Name = $"Hole{project.Holes.Count + 1}",
                X = Num((minX + maxX) / 2 - ox),
                Y = Num((minY + maxY) / 2 - oy),
                Diameter = Num(Math.Min(maxX - minX, maxY - minY)),
            });
        }
    }

    /// <summary>
    /// Invariant culture with up to six decimals and no trailing zeros, so 2.50 becomes "2.5" and
    /// −1E-10 becomes "0".
    /// </summary>
    public static string Num(double v) => Snap(v).ToString("0.######", CultureInfo.InvariantCulture);

    /// Turns a copper set into indexed polygons, rectangles where they are rectangles,
    /// and returns how many were added.
    public static int AddShapes(AntennaProject project, string layer, PathsD region, string prefix)
    {
        int n = 0;
        // Each simple ring becomes one shape, numbered prefix_1, prefix_2 and so on in ring order.
        foreach (PathD p in SimplePolygons(region))
        {
            n++;
            string name = $"{prefix}_{n}";
            // An axis-aligned rectangle is written as its centre plus its extents. For (0,0)-(4,1)
            // that is X = 2, Y = 0.5, Length = 4 (x extent) and Width = 1 (y extent).
            if (IsAxisRect(p, out double x0, out double y0, out double x1, out double y1))
                project.Shapes.Add(new ShapeDef
                {
                    Name = name,
                    Layer = layer,
                    Kind = ShapeKind.Rectangle,
                    X = Num((x0 + x1) / 2),
                    Y = Num((y0 + y1) / 2),
                    Length = Num(x1 - x0),
                    Width = Num(y1 - y0),
                });
            else
            {
                // Other rings, including rotated rectangles, are written as "x, y; x, y; …" in
                // ring order.
                var sb = new StringBuilder();
                foreach (PointD pt in p)
                {
                    if (sb.Length > 0)
                        sb.Append("; ");
                    sb.Append(Num(pt.x)).Append(", ").Append(Num(pt.y));
                }

                project.Shapes.Add(new ShapeDef
                {
                    Name = name,
                    Layer = layer,
                    Kind = ShapeKind.Polygon,
                    Points = sb.ToString(),
                });
            }
        }

        return n;
    }

    private static bool IsAxisRect(PathD p, out double x0, out double y0, out double x1, out double y1)
    {
        // Bounds are computed before the count check because every out parameter must be assigned
        // on each return path.
        x0 = p.Min(q => q.x);
        x1 = p.Max(q => q.x);
        y0 = p.Min(q => q.y);
        y1 = p.Max(q => q.y);
        if (p.Count != 4)
            return false;
        double minX = x0, maxX = x1, minY = y0, maxY = y1;
        // Each of the four vertices must sit on a min or max x and on a min or max y within 1e-6,
        // which means it lies at a corner of the box.
        return p.All(q => (Math.Abs(q.x - minX) < 1e-6 || Math.Abs(q.x - maxX) < 1e-6)
            && (Math.Abs(q.y - minY) < 1e-6 || Math.Abs(q.y - maxY) < 1e-6));
    }

    /// <summary>
    /// Whether a pad name reads as an antenna feed point.
    /// </summary>
    public static bool IsFeedPadName(string name) => Regex.IsMatch(name.Trim(),
            @"^(ANT|ANT\d|ANTENNA|RF|RF_?IN|RF_?OUT|RFIO|FEED)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Registers the feed choices and the callbacks that place a feed at a
    /// chosen pad or at a clicked point.
    /// </summary>
    /// <param name="otherPads">
    /// Pads that did not qualify as a feed but are selectable anyway. They sit
    /// after the candidates, in order, so a candidate keeps its place in the list.
    /// </param>
    public static void RegisterFeeds(ImportResult result, IReadOnlyList<(string Name, string Layer, double X, double Y)> candidates,
        IReadOnlyList<string> metalOrder, IReadOnlyDictionary<string, PathsD> copper,
        IReadOnlyList<(string Name, string Layer, double X, double Y)>? otherPads = null)
    {
        // PlaceFeed's index runs over candidates first and then other pads, which is the same
        // order as FeedChoices followed by OtherPads.
        var all = candidates.Concat(otherPads ?? []).ToList();
        result.FeedChoices.AddRange(candidates.Select(c => c.Name));
        result.OtherPads.AddRange((otherPads ?? []).Select(c => c.Name));
        // The callback clears the existing feeds before placing the new one at the chosen pad.
        result.PlaceFeed = (i, warn) =>
        {
            result.Project.Feeds.Clear();
            var (name, layer, x, y) = all[i];
            return AddFeedAtPad(result.Project, name, layer, x, y, metalOrder, copper, warn);
        };
        RegisterFeedAtPoint(result, metalOrder, copper);
    }

    /// <summary>
    /// Registers placing a feed at a clicked point: the feed starts on the
    /// layer of the smallest copper piece under the point, and the previous
    /// feeds are put back when the placement does not take.
    /// </summary>
    public static void RegisterFeedAtPoint(ImportResult result, IReadOnlyList<string> metalOrder,
        IReadOnlyDictionary<string, PathsD> copper)
    {
        result.PlaceFeedAt = (x, y, warn) =>
        {
            string? layer = null;
            double bestArea = double.MaxValue;     // the smallest copper piece under the point
            // Only positive contours that contain the point are considered, and the full layer set
            // must also contain it, so a point inside a hole is rejected. On a tie in area, the
            // first layer in metalOrder wins because the comparison is strict.
            foreach (string l in metalOrder)
                if (copper.TryGetValue(l, out var paths))
                    foreach (var p in paths)
                        if (Clipper.IsPositive(p)
                            && Clipper.PointInPolygon(new PointD(x, y), p) != PointInPolygonResult.IsOutside
                            && Contains(paths, x, y) && Math.Abs(Clipper.Area(p)) < bestArea)
                        { layer = l; bestArea = Math.Abs(Clipper.Area(p)); }
            if (layer == null)
            {
                warn.Add($"No copper at ({Num(x)}, {Num(y)}): click on the copper where the antenna is fed.");
                return false;
            }

            // Takes a snapshot of the feeds so they can be restored if placement fails.
            var before = result.Project.Feeds.ToList();
            result.Project.Feeds.Clear();
            // exact: true keeps the feed at the clicked point instead of sliding it along the
            // copper.
            if (AddFeedAtPad(result.Project, "", layer, Snap(x), Snap(y), metalOrder, copper, warn,
                place: "the point you clicked", exact: true))
                return true;
            foreach (var f in before)
                result.Project.Feeds.Add(f);
            return false;
        };
    }

    /// <summary>
    /// Adds a vertical feed at a pad, from the pad's layer to the nearest other
    /// layer with copper under it. Returns false when there is no other layer.
    /// </summary>
    public static bool AddFeedAtPad(AntennaProject project, string padName, string padLayer,
        double x, double y, IReadOnlyList<string> metalOrder, IReadOnlyDictionary<string, PathsD> copper,
        List<string> warn, string? place = null, bool exact = false)
    {
        place ??= "pad '" + padName + "'";
        // A pad on a layer not in metalOrder adds nothing and gives no warning.
        int li = metalOrder.ToList().IndexOf(padLayer);
        if (li < 0)
            return false;
        // Layers after the pad come first, then the earlier layers nearest first. For the order
        // [F, In1, In2, B] with the pad on In1, that gives In2, B, F.
        var others = metalOrder.Skip(li + 1).Concat(metalOrder.Take(li).Reverse()).ToList();
        // The nearest other layer with copper right under the pad.
        string? toLayer = others.FirstOrDefault(l => copper.TryGetValue(l, out var g) && Contains(g, x, y));

        // With no copper under the pad, the feed slides along the pad's own
        // copper to the nearest point that lies over copper of another layer
        // (not for an exactly given point).
        PathsD? signal;
        if (toLayer == null && !exact && copper.TryGetValue(padLayer, out signal))
        {
            // The first layer in that order with an overlap in range wins, even if a later layer's
            // overlap is closer.
            foreach (string l in others)
                if (copper.TryGetValue(l, out var g)
                    && NearestOverlap(signal, g, x, y) is PointD at)
                {
                    warn.Add($"No copper under {place} on the other layers: the feed is moved "
                        + $"{Num(Math.Round(Math.Sqrt(((at.x - x) * (at.x - x)) + ((at.y - y) * (at.y - y))), 2))} mm "
                        + $"along the pad's copper, to where the copper of {l} starts below it.");
                    (toLayer, x, y) = (l, Snap(at.x), Snap(at.y));
                    break;
                }
        }

        if (toLayer == null)
        {
            // As a fallback the feed runs to the next layer in the order, or the previous one; a
            // single-layer stack yields false.
            toLayer = li + 1 < metalOrder.Count ? metalOrder[li + 1] : li > 0 ? metalOrder[li - 1] : null;
            if (toLayer == null)
                return false;
            warn.Add($"No copper under {place} on the other layers: the feed ends in the dielectric on {toLayer}. "
                + "Move it (or make it in-plane) so it ends on the ground.");
        }

        // Every placement is named "Feed" and is vertical at the possibly shifted point.
        project.Feeds.Add(new FeedDef
        {
            Name = "Feed",
            Mode = FeedMode.Vertical,
            X = Num(x),
            Y = Num(y),
            Layer = padLayer,
            ToLayer = toLayer,
        });
        warn.Add($"Feed placed at {place} ({Num(x)}, {Num(y)}) from {padLayer} to {toLayer}. Check it matches how the antenna is fed.");
        return true;
    }

    /// <summary>
    /// The closest point, at most MaxFeedShift away, on the edge of where the
    /// signal copper under (x, y) overlaps the other copper. The point is moved
    /// a little inside the overlap where possible, so it does not ride the edge.
    /// </summary>
    public static PointD? NearestOverlap(PathsD signal, PathsD other, double x, double y)
    {
        var at = new PointD(x, y);
        // Only the positive contours of the pad's own copper that contain the point are used.
        var parts = signal.Where(p => Clipper.IsPositive(p)
            && Clipper.PointInPolygon(at, p) != PointInPolygonResult.IsOutside).ToList();
        if (parts.Count == 0)
            return null;
        // Overlap of that copper piece with the other layer; the feed must land on its edge or
        // inside it.
        var over = Intersect(new PathsD(parts), other);
        PointD? best = null;
        double bestD = MaxFeedShift;                // mm: never move a feed further than this
        foreach (var region in over)
            for (int i = 0; i < region.Count; i++)
            {
                var a = region[i];
                var b = region[(i + 1) % region.Count];
                double dx = b.x - a.x, dy = b.y - a.y, l2 = (dx * dx) + (dy * dy);
                // Projects the point onto the edge, clamped to the segment. For (0,0) and the edge
                // (1,-1)-(1,1), t = 0.5, q = (1,0) and d = 1.
                double t = l2 > 0 ? Math.Clamp(((x - a.x) * dx + (y - a.y) * dy) / l2, 0.0, 1.0) : 0.0;
                var q = new PointD(a.x + t * dx, a.y + t * dy);
                double d = Math.Sqrt(((q.x - x) * (q.x - x)) + ((q.y - y) * (q.y - y)));
                // Because the comparison is <=, a later edge at the same distance replaces an
                // earlier one.
                if (d <= bestD)
                    (best, bestD) = (q, d);
            }
        // Returns null when no edge is within range. A point already on an edge is returned as is,
        // since there is no direction to step in.
        if (best is not PointD s || bestD < 1e-9)
            return best;
        // A unit vector from the original point toward the edge point; stepping further along it
        // carries the feed across the edge into the overlap.
        double ux = (s.x - x) / bestD, uy = (s.y - y) / bestD;
        // Tries 0.1, 0.05 and then 0.02 mm, taking the first step that lands inside both the
        // overlap and the other layer. From (0,0) with the edge point at (1,0), the first try is
        // (1.1, 0).
        foreach (double inset in new[] { 0.1, 0.05, 0.02 })
            if (Contains(over, s.x + (ux * inset), s.y + (uy * inset))
                && Contains(other, s.x + (ux * inset), s.y + (uy * inset)))
                return new PointD(s.x + (ux * inset), s.y + (uy * inset));
        // If no inset fits, for example in a very narrow overlap, the edge point itself is used.
        return s;
    }
}
