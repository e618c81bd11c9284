/*
 * KiCad boards (.kicad_pcb, KiCad 5 and later): s-expressions in mm with y pointing down, so every
 * y is turned over. Copper layers are F.Cu, In1.Cu ... and B.Cu; the board outline is drawn on
 * Edge.Cuts. Footprint drawings are local to the footprint; a pad's angle is already the board's.
 */
using System.Text;
using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// Turns the text of a .kicad_pcb file into a BoardData. Parse builds a tree of nested lists whose
/// atoms are all strings. Read orders the copper layers and reads the stackup, then hands each
/// top-level item to the via code, Zone, Footprint or Graphic. These all add copper through Copper,
/// so anything on a layer outside b.Layers is dropped. Footprint reuses Graphic with a placement
/// function, so board and footprint drawings share one path.
/// </summary>
internal static class KiCadReader
{
    private const string EdgeCuts = "Edge.Cuts";

    /// <summary>
    /// where only names the input in error messages. The layer list is filled before the items are
    /// walked because Copper checks every item against it.
    /// </summary>
    public static BoardData Read(string text, string where)
    {
        // The legacy header is checked on the raw text before any parsing, so an old board gets
        // its own message instead of the generic one.
        if (text.StartsWith("PCBNEW-BOARD", StringComparison.Ordinal))
            throw new InvalidDataException($"{where} is a legacy KiCad board (KiCad 3 or older): open it in a newer KiCad and save it again.");
        // Only text whose first non-blank character is '(' is parsed; anything else leaves root
        // null and falls into the error below.
        var root = text.TrimStart().StartsWith('(') ? Parse(text) : null;
        if (root == null || Head(root) != "kicad_pcb")
            throw new InvalidDataException($"{where} is not a KiCad board: it does not start with (kicad_pcb.");
        var b = new BoardData();

        // Each entry of (layers ...) looks like (0 "F.Cu" signal), so element 1 is the name. Order
        // puts F.Cu first, inner layers by the number in their name and B.Cu last: B.Cu, In2.Cu,
        // F.Cu, In1.Cu become F.Cu, In1.Cu, In2.Cu, B.Cu. Plated holes rely on this, since
        // Layers[0] and Layers[^1] are taken as their two ends.
        var copper = (Find(root, "layers") ?? []).OfType<List<object>>().Select(l => Str(l, 1)).Where(n => n.EndsWith(".Cu")).ToList();
        int Order(string n) => n == "F.Cu" ? 0 : n == "B.Cu" ? 1000 : int.TryParse(Regex.Match(n, @"\d+").Value, out int i) ? i : 999;
        b.Layers.AddRange(copper.OrderBy(Order));

        // Copper stackup entries become metal layers and entries named dielectric... become
        // dielectrics. The fallback lists ["", "4.5"] and ["", "0.02"] give 4.5 and 0.02 when the
        // file has no epsilon_r or loss_tangent. Mask, paste and silk entries map to null and are
        // dropped by OfType.
        if (Find(Find(root, "setup") ?? [], "stackup") is { } stackup)
            b.Stack = All(stackup, "layer").Select(l => Str(Find(l, "type") ?? [], 1) == "copper"
                    ? new StackLayer { Name = Str(l, 1), Kind = StackKind.Metal }
                    : Str(l, 1).StartsWith("dielectric", StringComparison.Ordinal)
                        ? new StackLayer
                        {
                            Name = Str(l, 1), Kind = StackKind.Dielectric, Thickness = Str(Find(l, "thickness") ?? [], 1),
                            EpsilonR = Str(Find(l, "epsilon_r") ?? ["", "4.5"], 1), LossTangent = Str(Find(l, "loss_tangent") ?? ["", "0.02"], 1),
                        }
                        : null).OfType<StackLayer>().ToList();

        // Only direct children of the root are visited; heads not listed go to Graphic, which
        // ignores any that are not drawings.
        foreach (var item in root.OfType<List<object>>())
            switch (Head(item))
            {
                case "segment":
                    // A missing layer gives an empty name, which Copper rejects, so a malformed
                    // track is dropped rather than failing.
                    Copper(b, Str(Find(item, "layer"), 1), PcbGeometry.Stroke([P(item, "start"), P(item, "end")], Width(item)));
                    break;
                case "arc":
                    // Arcs are given by three points on the curve; Arc3 turns them into a polyline
                    // that is then stroked at the track width.
                    Copper(b, Str(Find(item, "layer"), 1), PcbGeometry.Stroke(PcbGeometry.Arc3(P(item, "start"), P(item, "mid"), P(item, "end")), Width(item)));
                    break;
                case "via":
                    {
                        var at = P(item, "at");
                        // (layers "F.Cu" "B.Cu") names the two end layers of a via; its copper is
                        // a circle whose radius is half the size.
                        var ends = Find(item, "layers")!;
                        string from = Str(ends, 1), to = Str(ends, 2);
                        b.AddThroughHole("", at, Num(Find(item, "drill"), 1), from, to, [PcbGeometry.Circle(at.x, at.y, Num(Find(item, "size"), 1) / 2)]);
                        break;
                    }
                case "zone":
                    Zone(b, item);
                    break;
                case "footprint":
                // module is the older name of a footprint and is read the same way.
                case "module":
                    Footprint(b, item);
                    break;
                default:
                    Graphic(b, item, p => p);
                    break;
            }
        return b;
    }

    private static void Zone(BoardData b, List<object> zone)
    {
        // Keepout areas carry no copper.
        if (Find(zone, "keepout") != null)
            return;
        // The filled polygons are the copper KiCad computed; a zone can have one per layer.
        var filled = All(zone, "filled_polygon").ToList();
        foreach (var f in filled)
            Copper(b, Str(Find(f, "layer"), 1), [PcbGeometry.Positive(Points(f, p => p))]);
        // Stops when fill was found, or when there is no outline to fall back on.
        if (filled.Count > 0 || Find(zone, "polygon") is not { } outline)
            return;
        // A zone never filled in KiCad has only its outline: that is taken as its copper.
        var layers = Find(zone, "layer") ?? Find(zone, "layers") ?? [];
        foreach (string l in layers.Skip(1).OfType<string>())
            Copper(b, l, [PcbGeometry.Positive(Points(outline, p => p))]);
        b.Warnings.Add("A copper zone is not filled in the file: its outline is taken as its copper (fill the zones in KiCad for the exact copper)");
    }

    private static void Footprint(BoardData b, List<object> fp)
    {
        var at = Find(fp, "at")!;
        // The footprint's y is turned over here and its angle converted to radians. Place then
        // rotates a local point, already turned over, and shifts it. For (at 10 20 90), the local
        // point (1, 0) lands at (10, -19).
        double fx = Num(at, 1), fy = -Num(at, 2), rot = Num(at, 3) * Math.PI / 180, cs = Math.Cos(rot), sn = Math.Sin(rot);
        PointD Place(PointD p) => new(fx + (p.x * cs) - (p.y * sn), fy + (p.x * sn) + (p.y * cs));
        // The reference comes from a Reference property, or else from an fp_text of type
        // reference. Without either, pad names start with ".".
        string reference = All(fp, "property").FirstOrDefault(p => Str(p, 1) == "Reference") is { } prop ? Str(prop, 2)
            : All(fp, "fp_text").FirstOrDefault(t => Str(t, 1) == "reference") is { } t ? Str(t, 2) : "";

        foreach (var item in fp.OfType<List<object>>())
        {
            if (Head(item) != "pad")
            {
                // Non-pad children such as fp_line go through Graphic with Place, so they end up
                // in board coordinates.
                Graphic(b, item, Place);
                continue;
            }
            // A pad reads (pad "2" smd rect ...): number, type, shape. With reference R1 its name
            // is R1.2.
            string name = reference + "." + Str(item, 1), type = Str(item, 2), shapeName = Str(item, 3);
            var pat = Find(item, "at")!;
            // The pad offset is local to the footprint, so it is turned over and placed like any
            // footprint point.
            var c = Place(new(Num(pat, 1), -Num(pat, 2)));
            double angle = Num(pat, 3), w = Num(Find(item, "size"), 1), h = Num(Find(item, "size"), 2);
            var drill = Find(item, "drill");
            // (drill 0.8) gives 0.8 by 0.8, (drill oval 1.2 0.6) gives 1.2 by 0.6, and no drill
            // gives 0 by 0.
            double dw = drill == null ? 0 : Str(drill, 1) == "oval" ? Num(drill, 2) : Num(drill, 1);
            double dh = drill == null ? 0 : Str(drill, 1) == "oval" ? Num(drill, 3) : dw;
            if (type == "np_thru_hole")
            {
                // A non-plated hole adds only its drill outline, round when both sizes match, and
                // no copper.
                b.Drills.Add(Shape(c, dw, dh, angle, dw == dh ? "circle" : "oval", 0)[0]);
                continue;
            }
            // roundrect_rratio defaults to 0.25 when the pad has none.
            var shape = Shape(c, w, h, angle, shapeName, Num(Find(item, "roundrect_rratio") ?? ["", "0.25"], 1));
            var layers = (Find(item, "layers") ?? []).Skip(1).OfType<string>().ToList();
            // For (net 3 "/RF/ANT") the net is ANT, the part after the last slash.
            string net = Str(Find(item, "net") ?? [], 2).Split('/')[^1], pin = Str(Find(item, "pinfunction") ?? [], 1);
            if (type == "thru_hole")
            {
                // A plated pad spans the first to the last copper layer whatever layers it lists,
                // and its hole is the smaller drill dimension.
                b.AddThroughHole(name, c, Math.Min(dw, dh), b.Layers[0], b.Layers[^1], shape, net);
                continue;
            }
            // Surface pads put their copper on each listed copper layer; mask and paste layers are
            // skipped.
            foreach (string l in layers.Where(l => b.Layers.Contains(l)))
                b.Copper.Add(new CopperItem(l, shape, false, name));
            // The pad itself is registered once, on its first listed copper layer.
            if (layers.FirstOrDefault(l => b.Layers.Contains(l)) is { } padLayer)
                b.AddPad(name, net, padLayer, c, pin);
        }
    }

    /// <summary>A pad's copper, centred at c and turned by angle degrees.</summary>
    private static PathsD Shape(PointD c, double w, double h, double angle, string shape, double rratio)
    {
        double a = angle * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
        PointD R(double x, double y) => new(c.x + (x * cs) - (y * sn), c.y + (x * sn) + (y * cs));
        // Half the shorter side: the end-cap radius of an oval.
        double r = Math.Min(w, h) / 2;
        switch (shape)
        {
            case "circle":
                // A circle uses only the width and ignores the angle.
                return [PcbGeometry.Circle(c.x, c.y, w / 2)];
            case "oval":
                // An oval is a stroke as wide as the short side, between two points set r in from
                // each end of the long side and then turned. For w = 3, h = 1 the points are at
                // ±1.
                return w >= h ? PcbGeometry.Stroke([R(-(w / 2) + r, 0), R((w / 2) - r, 0)], h) : PcbGeometry.Stroke([R(0, -(h / 2) + r), R(0, (h / 2) - r)], w);
            case "roundrect":
                // A round rectangle is the rectangle shrunk by r on every side and then inflated
                // by r. For 2 by 1 with rratio 0.25, r is 0.25 and the core is 1.5 by 0.5.
                r = Math.Min(w, h) * rratio;
                return PcbGeometry.Inflate([PcbGeometry.Rect(c.x, c.y, w - (2 * r), h - (2 * r), angle)], r);
            default:
                // Any other shape name, rect included, is taken as a plain turned rectangle.
                return [PcbGeometry.Rect(c.x, c.y, w, h, angle)];
        }
    }

    /// <summary>A board or footprint drawing: the outline on Edge.Cuts, copper on a copper layer.</summary>
    private static void Graphic(BoardData b, List<object> g, Func<PointD, PointD> place)
    {
        // Footprint heads (fp_line, fp_arc ...) are renamed to board heads, so one switch serves
        // both.
        string head = Head(g).Replace("fp_", "gr_");
        if (head is not ("gr_line" or "gr_arc" or "gr_circle" or "gr_rect" or "gr_poly"))
            return;
        string layer = Str(Find(g, "layer") ?? [], 1);
        bool outline = layer == EdgeCuts;
        // Drawings on silk, fab and other non-copper layers are skipped.
        if (!outline && !b.Layers.Contains(layer))
            return;
        var fill = Find(g, "fill");
        // KiCad 5 wrote no fill: its polygons were filled.
        bool filled = fill == null ? head == "gr_poly" : Str(fill, 1) is "solid" or "yes";
        List<PointD> pts;
        // Lines and arcs are open; circles, rectangles and polygons are closed.
        bool closed = true;
        switch (head)
        {
            case "gr_line":
                pts = [P(g, "start"), P(g, "end")];
                closed = false;
                break;
            case "gr_arc":
                closed = false;
                if (Find(g, "mid") != null)
                    pts = PcbGeometry.Arc3(P(g, "start"), P(g, "mid"), P(g, "end"));
                else
                {
                    // KiCad 5: start is the centre, end the first point, angle clockwise on screen.
                    PointD cen = P(g, "start"), s = P(g, "end");
                    // The angle is negated because y is turned over, and the end point is the
                    // first point turned about the centre by it. Centre (0,0), first point (1,0)
                    // and angle 90 give sweep -90 and end (0,-1).
                    double sweep = -Num(Find(g, "angle"), 1), a = sweep * Math.PI / 180;
                    var e = new PointD(cen.x + ((s.x - cen.x) * Math.Cos(a)) - ((s.y - cen.y) * Math.Sin(a)),
                        cen.y + ((s.x - cen.x) * Math.Sin(a)) + ((s.y - cen.y) * Math.Cos(a)));
                    pts = PcbGeometry.Arc(s.x, s.y, e.x, e.y, sweep);
                }
                break;
            case "gr_circle":
                {
                    // Newer files write center, while KiCad 5 writes the centre as start. end is a
                    // point on the circle, so the radius is their distance: 5 for centre (0,0) and
                    // end (3,-4).
                    PointD cen = P(g, Find(g, "center") != null ? "center" : "start"), e = P(g, "end");
                    pts = [.. PcbGeometry.Circle(cen.x, cen.y, Math.Sqrt(((e.x - cen.x) * (e.x - cen.x)) + ((e.y - cen.y) * (e.y - cen.y))))];
                    break;
                }
            case "gr_rect":
                {
                    PointD s = P(g, "start"), e = P(g, "end");
                    // These are the corners of the axis-aligned rectangle spanned by start and
                    // end.
                    pts = [s, new(e.x, s.y), e, new(s.x, e.y)];
                    break;
                }
            default:
                // Polygon points are read unplaced, since placement is done once for every shape
                // below.
                pts = [.. Points(g, p => p)];
                break;
        }
        pts = pts.Select(place).ToList();
        // Closed outlines repeat their first point; open lines and arcs are added as separate
        // pieces.
        if (outline)
            b.Outline.Add(closed ? [.. pts, pts[0]] : pts);
        else
        {
            // The drawing's stroke is its copper; a filled closed shape adds its interior by a
            // union with the stroke.
            var copper = PcbGeometry.Stroke(closed ? [.. pts, pts[0]] : pts, Width(g));
            if (closed && filled)
                copper = PcbGeometry.Union([.. copper, new PathD(pts)]);
            Copper(b, layer, copper);
        }
    }

    private static void Copper(BoardData b, string layer, PathsD paths)
    {
        // Only known copper layers with at least one path are kept.
        if (b.Layers.Contains(layer) && paths.Count > 0)
            b.Copper.Add(new CopperItem(layer, paths));
    }

    /// <summary>The (pts (xy x y) (arc (start) (mid) (end)) ...) of an item, y turned over.</summary>
    private static PathD Points(List<object> item, Func<PointD, PointD> place)
    {
        var p = new PathD();
        foreach (var e in (Find(item, "pts") ?? []).OfType<List<object>>())
            if (Head(e) == "xy")
                p.Add(place(new(Num(e, 1), -Num(e, 2))));
            else if (Head(e) == "arc")
                p.AddRange(PcbGeometry.Arc3(P(e, "start"), P(e, "mid"), P(e, "end")).Select(place));
        return p;
    }

    /// <summary>
    /// KiCad 5 puts (width w) on the item itself, later versions write (stroke (width w)).
    /// </summary>
    private static double Width(List<object> item) => Num(Find(item, "width") ?? Find(Find(item, "stroke") ?? [], "width") ?? [], 1);

    /// <summary>
    /// Every point read from a child such as (start x y) has its y turned over.
    /// </summary>
    private static PointD P(List<object> item, string head)
    {
        var n = Find(item, head) ?? [];
        return new(Num(n, 1), -Num(n, 2));
    }

    /// <summary>
    /// Gives an empty head for an empty list or one that starts with a list.
    /// </summary>
    private static string Head(List<object> n) => n.Count > 0 && n[0] is string s ? s : "";

    /// <summary>
    /// Searches direct children only and returns null for a null list, so lookups can be chained.
    /// </summary>
    private static List<object>? Find(List<object>? n, string head) => n?.OfType<List<object>>().FirstOrDefault(c => Head(c) == head);

    private static IEnumerable<List<object>> All(List<object> n, string head) => n.OfType<List<object>>().Where(c => Head(c) == head);

    /// <summary>
    /// An empty string stands for a null list, an index past the end or a nested list.
    /// </summary>
    private static string Str(List<object>? n, int i) => n != null && i < n.Count && n[i] is string s ? s : "";

    private static double Num(List<object>? n, int i) => PcbGeometry.Parse(Str(n, i));

    /// <summary>The s-expression tree: a list holds atoms (strings) and lists.</summary>
    private static List<object> Parse(string text)
    {
        var stack = new Stack<List<object>>();
        List<object>? root = null;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '(')
            {
                var list = new List<object>();
                if (stack.Count > 0)
                    stack.Peek().Add(list);
                else
                    root ??= list;
                stack.Push(list);
            }
            else if (c == ')')
            {
                if (stack.Count == 0)
                    break;
                stack.Pop();
                // Closing the root ends the parse, so text after it is ignored; an unmatched ')'
                // also stops it.
                if (stack.Count == 0)
                    break;
            }
            else if (c == '"')
            {
                sb.Clear();
                // Inside quotes a backslash takes the next character as it stands, so \" keeps a
                // quote in the string.
                for (i++; i < text.Length && text[i] != '"'; i++)
                    sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
                stack.Peek().Add(sb.ToString());
            }
            else if (!char.IsWhiteSpace(c) && stack.Count > 0)
            {
                int start = i;
                // A bare atom runs up to whitespace or a bracket; atoms outside any list are
                // ignored.
                while (i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]) && text[i + 1] is not ('(' or ')'))
                    i++;
                stack.Peek().Add(text[start..(i + 1)]);
            }
        }
        return root ?? [];
    }
}
