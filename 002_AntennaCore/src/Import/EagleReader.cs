/*
 * Eagle (6 and later) and Fusion Electronics boards: one XML format. Copper is on layers 1 (Top)
 * to 16 (Bottom), the board outline on 20 (Dimension) and milled cut-outs on 46 (Milling). Parts
 * are placed package drawings: each element's package is drawn through its position, rotation
 * and mirroring, and a mirrored part has its top copper on the bottom.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Clipper2Lib;

namespace AntennaCore.Import;

internal static class EagleReader
{
    /// <summary>
    /// Wires, polygons, rectangles and circles on either of these layers go to the board outline
    /// instead of the copper.
    /// </summary>
    private const int Dimension = 20, Milling = 46;

    public static BoardData Read(XDocument doc, string where)
    {
        // The root must be an eagle element, and its drawing must hold a board. The message tells
        // a non-Eagle file apart from a schematic or library.
        var drawing = doc.Root?.Name.LocalName == "eagle" ? doc.Root.Element("drawing") : null;
        var board = drawing?.Element("board")
            ?? throw new InvalidDataException(drawing == null
                ? $"{where} is not an Eagle or Fusion board: its XML is not an Eagle drawing."
                : $"{where} holds no board (it is a schematic or a library).");
        var b = new BoardData();

        // The copper layers the board is made of, from its layer setup, e.g. "(1*16)".
        var names = drawing.Element("layers")?.Elements("layer")
            .ToDictionary(l => (int)l.Attribute("number")!, l => (string?)l.Attribute("name") ?? "") ?? [];
        // The layerSetup parameter falls back to "(1*16)", a plain two-layer board.
        string setup = board.Descendants("param").FirstOrDefault(p => (string?)p.Attribute("name") == "layerSetup")
            ?.Attribute("value")?.Value ?? "(1*16)";
        // Every number in the setup between 1 and 16 counts as a copper layer, sorted and without
        // repeats: "(1+2*15+16)" gives 1, 2, 15, 16.
        var used = Regex.Matches(setup, @"\d+").Select(m => int.Parse(m.Value)).Where(n => n is >= 1 and <= 16).Distinct().OrderBy(n => n).ToList();
        // An unnamed layer falls back to Top, Bottom or RouteN.
        string Layer(int n) => names.TryGetValue(n, out var s) && s != "" ? s : n == 1 ? "Top" : n == 16 ? "Bottom" : $"Route{n}";
        b.Layers.AddRange(used.Select(Layer));

        // Each contactref maps an element and pad pair to its signal's name. A pair named twice
        // keeps the later signal.
        var signalOf = new Dictionary<(string, string), string>();
        foreach (var sig in board.Element("signals")?.Elements("signal") ?? [])
            foreach (var c in sig.Elements("contactref"))
                signalOf[(A(c, "element"), A(c, "pad"))] = A(sig, "name");

        // Free board drawing is used as it stands, with no part and no net.
        foreach (var e in board.Element("plain")?.Elements() ?? [])
            Item(b, e, p => p, false, Layer, used, "", "");

        // Packages are keyed by library and package name, which is how an element refers to its
        // package.
        var packages = new Dictionary<(string, string), XElement>();
        foreach (var lib in board.Element("libraries")?.Elements("library") ?? [])
            foreach (var pkg in lib.Element("packages")?.Elements("package") ?? [])
                packages[(A(lib, "name"), A(pkg, "name"))] = pkg;
        foreach (var el in board.Element("elements")?.Elements("element") ?? [])
        {
            if (!packages.TryGetValue((A(el, "library"), A(el, "package")), out var pkg))
            {
                b.Warnings.Add($"Part {A(el, "name")}: its package {A(el, "package")} is not in the board's libraries and was left out");
                continue;
            }
            // In a rotation such as "MR90", the M mirrors the part and the first signed number is
            // the angle in degrees.
            string rot = A(el, "rot");
            bool mirror = rot.Contains('M');
            double deg = D(Regex.Match(rot, @"-?[\d.]+").Value) * Math.PI / 180, cs = Math.Cos(deg), sn = Math.Sin(deg);
            double ex = D(A(el, "x")), ey = D(A(el, "y"));
            // Package coordinates are mirrored in x first, then rotated, then moved to the
            // element. For example, R90 at (10, 0) takes local (1, 0) to (10, 1).
            PointD Place(PointD p)
            {
                double x = mirror ? -p.x : p.x;
                return new(ex + (x * cs) - (p.y * sn), ey + (x * sn) + (p.y * cs));
            }
            // The part name and signalOf let each package pad take its net from the board's
            // contactrefs.
            foreach (var e in pkg.Elements())
                Item(b, e, Place, mirror, Layer, used, A(el, "name"), "", signalOf);
        }

        // Signal items, such as routed wires, polygons and vias, carry their signal's name as the
        // net.
        foreach (var sig in board.Element("signals")?.Elements("signal") ?? [])
            foreach (var e in sig.Elements())
                Item(b, e, p => p, false, Layer, used, "", A(sig, "name"));
        return b;
    }

    /// <summary>One drawing item, drawn through the placement of its part.</summary>
    private static void Item(BoardData b, XElement e, Func<PointD, PointD> place, bool mirror, Func<int, string> layerName,
        List<int> used, string part, string net, Dictionary<(string, string), string>? signalOf = null)
    {
        // A missing layer attribute gives 0, which is neither copper nor outline. Wires, polygons,
        // rectangles, circles and smd pads on it are dropped, while pads, vias and holes do not
        // read the layer.
        int layer = int.TryParse((string?)e.Attribute("layer"), out int n) ? n : 0;
        // A mirrored part is on the other side: its top copper goes to the bottom.
        if (mirror && layer is >= 1 and <= 16)
            layer = 17 - layer;
        // Copper must be on a layer of the board's setup; drawing on other layers is ignored.
        bool copper = used.Contains(layer), outline = layer is Dimension or Milling;
        PathD Placed(IEnumerable<PointD> pts) => new(pts.Select(place));
        void Copper(PathsD paths, string name = "") => b.Copper.Add(new CopperItem(layerName(layer), paths, false, name));
        string Name() => part == "" ? A(e, "name") : part + "." + A(e, "name");
        // A package pad takes its contactref signal, and anything else takes the net passed in.
        string Net() => signalOf != null && signalOf.TryGetValue((part, A(e, "name")), out var s) ? s : net;

        switch (e.Name.LocalName)
        {
            case "wire":
                {
                    // PcbGeometry.Arc turns the endpoints and curve into points. On an outline
                    // layer the path stays open; on copper it is stroked at the wire width.
                    var pts = PcbGeometry.Arc(D(A(e, "x1")), D(A(e, "y1")), D(A(e, "x2")), D(A(e, "y2")), D(A(e, "curve")));
                    if (outline)
                        b.Outline.Add(Placed(pts).ToList());
                    else if (copper)
                        Copper(PcbGeometry.Stroke(Placed(pts).ToList(), D(A(e, "width"))));
                    break;
                }
            case "polygon":
                {
                    // Each vertex's curve bends the edge to the next vertex, wrapping at the last.
                    // Each arc's last point is dropped because it is the next edge's first. Copper
                    // is unioned, then grown by half the outline width.
                    var v = e.Elements("vertex").ToList();
                    var ring = new List<PointD>();
                    for (int i = 0; i < v.Count; i++)
                    {
                        var arc = PcbGeometry.Arc(D(A(v[i], "x")), D(A(v[i], "y")),
                            D(A(v[(i + 1) % v.Count], "x")), D(A(v[(i + 1) % v.Count], "y")), D(A(v[i], "curve")));
                        ring.AddRange(arc.Take(arc.Count - 1));
                    }
                    if (outline)
                        b.Outline.Add(Placed(ring.Append(ring[0])).ToList());
                    else if (copper)
                        Copper(PcbGeometry.Inflate(PcbGeometry.Union([Placed(ring)]), D(A(e, "width")) / 2));
                    break;
                }
            case "rectangle":
                {
                    // The rectangle is built about the midpoint of its two corners, turned by its
                    // own rot, then placed with its part.
                    double x1 = D(A(e, "x1")), y1 = D(A(e, "y1")), x2 = D(A(e, "x2")), y2 = D(A(e, "y2"));
                    var r = Placed(PcbGeometry.Rect((x1 + x2) / 2, (y1 + y2) / 2, Math.Abs(x2 - x1), Math.Abs(y2 - y1), Rot(e)));
                    if (outline)
                        b.Outline.Add([.. r, r[0]]);
                    else if (copper)
                        Copper([r]);
                    break;
                }
            case "circle":
                {
                    // With a width above zero, the copper is the band between the ring grown and
                    // shrunk by half the width. With width 0 it is a filled disc.
                    double x = D(A(e, "x")), y = D(A(e, "y")), r = D(A(e, "radius")), w = D(A(e, "width"));
                    var ring = Placed(PcbGeometry.Circle(x, y, r));
                    if (outline)
                        b.Outline.Add([.. ring, ring[0]]);
                    else if (copper)
                        Copper(w > 0 ? PcbGeometry.Difference(PcbGeometry.Inflate([ring], w / 2), PcbGeometry.Inflate([ring], -w / 2)) : [ring]);
                    break;
                }
            case "smd":
                {
                    // An smd off the board's copper layers adds neither copper nor a pad.
                    double x = D(A(e, "x")), y = D(A(e, "y"));
                    if (!copper)
                        break;
                    Copper([Placed(PcbGeometry.Rect(x, y, D(A(e, "dx")), D(A(e, "dy")), Rot(e)))], Name());
                    b.AddPad(Name(), Net(), layerName(layer), place(new(x, y)));
                    break;
                }
            case "pad":
            case "via":
                {
                    // When the diameter is missing, a 0.6 mm drill gets a ring of max(0.15, 0.2) =
                    // 0.2, giving a 1.0 mm pad. A 2.4 mm drill gets min(0.6, 0.5) = 0.5, giving
                    // 3.4 mm.
                    double x = D(A(e, "x")), y = D(A(e, "y")), drill = D(A(e, "drill")), d = D(A(e, "diameter"));
                    // Without a diameter the design rules give the ring: a quarter of the drill, 0.2 to 0.5 mm.
                    if (d <= 0)
                        d = drill + (2 * Math.Clamp(drill / 4, 0.2, 0.5));
                    // A long pad runs from half d either side of its centre, and an offset pad
                    // from its centre to d beyond it. Both are stroked with width d, giving round
                    // ends.
                    var shape = Placed(A(e, "shape") switch
                    {
                        "square" => PcbGeometry.Rect(x, y, d, d, Rot(e)),
                        "octagon" => Octagon(x, y, d),
                        "long" => Oblong(x - (d / 2), x + (d / 2), y, d, Rot(e), x),
                        "offset" => Oblong(x, x + d, y, d, Rot(e), x),
                        _ => PcbGeometry.Circle(x, y, d / 2),
                    });
                    // An extent such as "1-16" sets the span; otherwise it runs from the first to
                    // the last used layer.
                    var ends = Regex.Matches(A(e, "extent"), @"\d+").Select(m => int.Parse(m.Value)).ToList();
                    int from = ends.Count == 2 ? ends[0] : used[0], to = ends.Count == 2 ? ends[1] : used[^1];
                    var at = place(new(x, y));
                    // Only pads are named and given a net; a via goes in unnamed with a null net.
                    string name = e.Name.LocalName == "pad" ? Name() : "";
                    b.AddThroughHole(name, at, drill, layerName(from), layerName(to), [shape], name != "" ? Net() : null);
                    break;
                }
            // A hole adds a drill only, with no copper.
            case "hole":
                b.Drills.Add(Placed(PcbGeometry.Circle(D(A(e, "x")), D(A(e, "y")), D(A(e, "drill")) / 2)));
                break;
        }
    }

    /// <summary>
    /// The vertices sit at 22.5° plus 45° steps, at d / 2 / cos 22.5°, so opposite flats are d
    /// apart.
    /// </summary>
    private static PathD Octagon(double x, double y, double d)
    {
        var p = new PathD();
        for (int i = 0; i < 8; i++)
        {
            double a = (i + 0.5) * Math.PI / 4, r = d / 2 / Math.Cos(Math.PI / 8);
            p.Add(new(x + (r * Math.Cos(a)), y + (r * Math.Sin(a))));
        }
        return p;
    }

    /// <summary>A pad of round ends from x0 to x1, turned by deg about (cx, y).</summary>
    private static PathD Oblong(double x0, double x1, double y, double d, double deg, double cx)
    {
        // R turns a point on the line y about (cx, y). Stroking the two turned ends with width d
        // gives the round ends.
        double a = deg * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
        PointD R(double x) => new(cx + ((x - cx) * cs), y + ((x - cx) * sn));
        return PcbGeometry.Stroke([R(x0), R(x1)], d)[0];
    }

    /// <summary>
    /// Only the first signed number counts, so "MR45" gives 45 and the mirror flag is read
    /// elsewhere.
    /// </summary>
    private static double Rot(XElement e) => D(Regex.Match(A(e, "rot"), @"-?[\d.]+").Value);

    /// <summary>
    /// A missing attribute reads as the empty string.
    /// </summary>
    private static string A(XElement e, string name) => (string?)e.Attribute(name) ?? "";

    private static double D(string s) => PcbGeometry.Parse(s);
}
