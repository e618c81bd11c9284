/*
 * Altium boards (.PcbDoc): a compound file with one storage per kind of primitive, each holding a
 * Data stream. Board6, Nets6 and Components6 are text records (|KEY=VALUE|...); tracks, arcs, pads,
 * vias, fills and regions are binary records of a type byte and length-prefixed subrecords, with
 * coordinates in 1/10000 mil and y up. Copper layers are 1 (Top) to 32 (Bottom); 74 is every layer.
 */
using System.Text;
using AntennaCore.Model;
using Clipper2Lib;
using OpenMcdf;

namespace AntennaCore.Import;

internal static class AltiumReader
{
    /// <summary>
    /// A raw value of 10000 is one mil, so it maps to 0.0254 mm; every coordinate, width and radius
    /// read from the binary records is multiplied by this.
    /// </summary>
    private const double Unit = 0.0254 / 10000;       // mm per internal unit
    /// <summary>
    /// Top and Bottom bound the copper ids that Layer accepts; MultiLayer is the layer byte of a
    /// pad that goes through the whole stack.
    /// </summary>
    private const int Top = 1, Bottom = 32, MultiLayer = 74;

    /// <summary>
    /// Opens the compound file, reads the Board6, Nets6 and Components6 text records, and hands
    /// them to Build with a stream getter, all while the root is still open.
    /// </summary>
    public static BoardData Read(string path, string where)
    {
        RootStorage root;
        // Only the open is inside the try, so only a failure to read the container becomes the
        // "not a compound document" error; later parse errors pass through unchanged.
        try
        {
            root = RootStorage.OpenRead(path);
        }
        catch (Exception e) when (e is FormatException or IOException or InvalidDataException)
        {
            throw new InvalidDataException($"{where} is not an Altium board: it is not a compound document ({e.Message})");
        }
        using (root)
        {
            // A missing storage or Data stream gives an empty array, so a board with no vias, for
            // example, just yields no records rather than failing.
            byte[] Data(string storage) =>
                root.TryOpenStorage(storage, out var s) && s!.TryOpenStream("Data", out var d) ? ReadAll(d!) : [];
            var boardProps = Text(Data("Board6"));
            // The first Board6 record carries the layer and outline keys; without it the file is
            // taken to be some other Altium document.
            if (boardProps.Count == 0)
                throw new InvalidDataException($"{where} is not an Altium PCB document: it has no board record (a schematic or a library?).");
            return Build(boardProps[0], Text(Data("Nets6")), Text(Data("Components6")), Data);
        }
    }

    private static BoardData Build(Dictionary<string, string> board, List<Dictionary<string, string>> nets,
        List<Dictionary<string, string>> parts, Func<string, byte[]> data)
    {
        var b = new BoardData();
        // The copper stack follows LAYERnNEXT from the top layer.
        var ids = new List<int> { Top };
        // Walks the LAYERnNEXT chain from Top while the next id is a mid or bottom layer not yet
        // seen; the Contains check and the 33 cap stop a looping chain. For example, LAYER1NEXT=2
        // and LAYER2NEXT=32 give 1, 2, 32.
        while (ids.Count < 33 && int.TryParse(board.GetValueOrDefault($"LAYER{ids[^1]}NEXT"), out int next) && next is > Top and <= Bottom && !ids.Contains(next))
            ids.Add(next);
        // A chain that breaks early still ends at Bottom, so a board with no LAYER1NEXT gets the
        // two-layer stack 1, 32.
        if (ids[^1] != Bottom)
            ids.Add(Bottom);
        // Without a LAYERnNAME, a mid layer is numbered one below its id: id 2 becomes "Mid-Layer
        // 1".
        string Name(int id) => board.GetValueOrDefault($"LAYER{id}NAME") is { Length: > 0 } n ? n
            : id == Top ? "Top Layer" : id == Bottom ? "Bottom Layer" : $"Mid-Layer {id - 1}";
        b.Layers.AddRange(ids.Select(Name));
        // Metal and dielectric alternate, with no dielectric after Bottom. The number is
        // Stack.Count / 2 + 1: after the first metal Count is 1, giving Dielectric1. A missing
        // height defaults to 62.99 mil, which Length turns into about 1.6 mm; a bare number is
        // also read as mil.
        b.Stack = [];
        foreach (int id in ids)
        {
            b.Stack.Add(new StackLayer { Name = Name(id), Kind = StackKind.Metal });
            if (id != Bottom)
                b.Stack.Add(new StackLayer
                {
                    Name = $"Dielectric{b.Stack.Count / 2 + 1}", Kind = StackKind.Dielectric,
                    Thickness = PcbGeometry.Num(Length(board.GetValueOrDefault($"LAYER{id}DIELHEIGHT") ?? "62.99mil")),
                    EpsilonR = board.GetValueOrDefault($"LAYER{id}DIELCONST") ?? "4.5", LossTangent = "0.02",
                });
        }
        // Only ids in the walked stack get a name. Other layers, including MultiLayer 74, give
        // null, and the track, arc, fill and region loops skip those records.
        string? Layer(int id) => id is >= Top and <= Bottom && ids.Contains(id) ? Name(id) : null;
        // A net index past the Nets6 list, or a record without NAME, gives the empty net name.
        string Net(int n) => n < nets.Count ? nets[n].GetValueOrDefault("NAME") ?? "" : "";

        // The board outline: vertices joined by lines, or by arcs where KINDn is 1.
        var outline = new List<PointD>();
        // Vertices are read until the first missing VXi. An arc vertex is replaced by its points
        // from SA to EA about (CX, CY), so VX/VY are not added for it.
        for (int i = 0; board.ContainsKey($"VX{i}"); i++)
        {
            var v = new PointD(Length(board[$"VX{i}"]), Length(board[$"VY{i}"]));
            if (board.GetValueOrDefault($"KIND{i}") == "1")
            {
                double cx = Length(board[$"CX{i}"]), cy = Length(board[$"CY{i}"]), r = Length(board[$"R{i}"]);
                double sa = Num(board[$"SA{i}"]), ea = Num(board[$"EA{i}"]);
                outline.AddRange(ArcPoints(cx, cy, r, sa, ea));
            }
            else
                outline.Add(v);
        }
        // The ring is closed by repeating its first point; fewer than three points give no
        // outline.
        if (outline.Count >= 3)
            b.Outline.Add([.. outline, outline[0]]);

        // A track is stroked from its start at byte 13 to its end at byte 21, with the width at
        // byte 29.
        foreach (var r in Records(data("Tracks6")))
            if (Layer(r[0]) is { } l)
                b.Copper.Add(new CopperItem(l, PcbGeometry.Stroke([Pt(r, 13), Pt(r, 21)], I(r, 29) * Unit)));
        // An arc has its centre at bytes 13 and 17, its radius at 21, its start and end angles as
        // doubles at 25 and 33, and its width at 41.
        foreach (var r in Records(data("Arcs6")))
            if (Layer(r[0]) is { } l)
                b.Copper.Add(new CopperItem(l, PcbGeometry.Stroke(
                    ArcPoints(I(r, 13) * Unit, I(r, 17) * Unit, I(r, 21) * Unit, BitConverter.ToDouble(r, 25), BitConverter.ToDouble(r, 33)),
                    I(r, 41) * Unit)));
        // A fill is the rectangle centred between its corners at bytes 13 and 21, sized by their
        // absolute differences and turned by the double at byte 29.
        foreach (var r in Records(data("Fills6")))
            if (Layer(r[0]) is { } l)
            {
                PointD a = Pt(r, 13), c = Pt(r, 21);
                b.Copper.Add(new CopperItem(l, [PcbGeometry.Rect((a.x + c.x) / 2, (a.y + c.y) / 2, Math.Abs(c.x - a.x), Math.Abs(c.y - a.y), BitConverter.ToDouble(r, 29))]));
            }
        // A via whose layer bytes 29 and 30 are not stack layers spans the first and last layer
        // instead. The diameter at byte 21 is halved into the circle radius, and the hole is read
        // from byte 25.
        foreach (var r in Records(data("Vias6")))
        {
            var at = Pt(r, 13);
            string from = Layer(r[29]) ?? b.Layers[0], to = Layer(r[30]) ?? b.Layers[^1];
            b.AddThroughHole("", at, I(r, 25) * Unit, from, to, [PcbGeometry.Circle(at.x, at.y, I(r, 21) * Unit / 2)]);
        }
        // Regions6 is read before ShapeBasedRegions6. Region returns null for cut-outs and
        // keep-outs, so those add no copper.
        foreach (bool shaped in new[] { false, true })
            foreach (var r in Records(data(shaped ? "ShapeBasedRegions6" : "Regions6")))
                if (Layer(r[0]) is { } l && Region(r, shaped) is { } region)
                    b.Copper.Add(new CopperItem(l, region));
        // Pads are read with pad: true, which keeps all six subrecords, because the pad body
        // follows the name and three other subrecords.
        foreach (var r in Records(data("Pads6"), pad: true))
            Pad(b, r, Layer, Net, parts);
        return b;
    }

    private static void Pad(BoardData b, byte[] r, Func<int, string?> layerOf, Func<int, string> net,
        List<Dictionary<string, string>> parts)
    {
        // A pad record is its name, then three subrecords not read here, then the pad itself.
        string name = Encoding.Latin1.GetString(r, 1, r[0]);
        // Each of the three skipped subrecords is an int32 length plus its body; the extra 4 then
        // steps over the pad subrecord's own length, leaving o at its body.
        int o = r[0] + 1;
        for (int k = 0; k < 3; k++)
            o += 4 + BitConverter.ToInt32(r, o);
        o += 4;
        int component = BitConverter.ToUInt16(r, o + 7);
        var at = Pt(r, o + 13);
        // Width, height and hole are int32 raw units; dir is the rotation in degrees, as a double.
        double w = I(r, o + 21) * Unit, h = I(r, o + 25) * Unit, hole = I(r, o + 45) * Unit, dir = BitConverter.ToDouble(r, o + 52);
        // Shape byte 1 is round: a circle when width and height agree within 1e-9, otherwise an
        // obround turned by dir. Every other value is drawn as a turned rectangle.
        var shape = r[o + 49] switch
        {
            1 when Math.Abs(w - h) < 1e-9 => [PcbGeometry.Circle(at.x, at.y, w / 2)],
            1 => new PathsD(PcbGeometry.Obround(at.x, at.y, w, h).Select(p => PcbGeometry.Turn(p, at, dir))),
            _ => new PathsD { PcbGeometry.Rect(at.x, at.y, w, h, dir) },
        };
        // A pad on a component with a designator is named like "R1.2"; free pads keep their bare
        // name.
        if (component < parts.Count && parts[component].GetValueOrDefault("SOURCEDESIGNATOR") is { Length: > 0 } refdes)
            name = refdes + "." + name;
        string netName = net(BitConverter.ToUInt16(r, o + 3));
        // A MultiLayer pad whose byte at o + 60 is zero adds only a drill, with no copper, pad
        // name or net. Otherwise it becomes a through hole from the first to the last stack layer.
        if (r[o] == MultiLayer)
        {
            if (r[o + 60] == 0)
            {
                b.Drills.Add(PcbGeometry.Circle(at.x, at.y, hole / 2));
                return;
            }
            b.AddThroughHole(name, at, hole, b.Layers[0], b.Layers[^1], shape, netName);
        }
        else if (layerOf(r[o]) is { } l)
        {
            b.Copper.Add(new CopperItem(l, shape, false, name));
            b.AddPad(name, netName, l, at);
        }
    }

    /// <summary>A region's copper: its outline less its holes; null for a cut-out or keep-out region.</summary>
    private static PathsD? Region(byte[] r, bool shaped)
    {
        // The hole count is a uint16 at byte 14, and the properties text, prefixed by its int32
        // length, starts at byte 18.
        int holes = BitConverter.ToUInt16(r, 14), o = 18, len = BitConverter.ToInt32(r, o);
        var props = Props(Encoding.Latin1.GetString(r, o + 4, len));
        // The region is skipped when KIND is anything but 0, when it is a board cut-out, or when
        // byte 2 is 2.
        if (props.GetValueOrDefault("KIND", "0") != "0" || props.GetValueOrDefault("ISBOARDCUTOUT") == "TRUE" || r[2] == 2)
            return null;
        o += 4 + len;
        var outline = new PathD();
        // n is the outline vertex count, which is followed by the vertices themselves.
        int n = BitConverter.ToInt32(r, o);
        o += 4;
        // Shape-based regions repeat their first vertex and give each as a line or arc end in whole units.
        for (int k = 0; k < (shaped ? n + 1 : n); k++)
            if (shaped)
            {
                // A shape-based vertex takes 37 bytes, with its int32 point one byte in. Because
                // the first vertex is repeated, n + 1 are read. A plain vertex is two doubles, 16
                // bytes.
                outline.Add(Pt(r, o + 1));
                o += 37;
            }
            else
            {
                outline.Add(new(BitConverter.ToDouble(r, o) * Unit, BitConverter.ToDouble(r, o + 8) * Unit));
                o += 16;
            }
        var cut = new PathsD();
        // Each hole is an int32 count followed by that many pairs of doubles.
        for (int h = 0; h < holes; h++)
        {
            int m = BitConverter.ToInt32(r, o);
            o += 4;
            cut.Add(new PathD(Enumerable.Range(0, m).Select(k => new PointD(BitConverter.ToDouble(r, o + (16 * k)) * Unit, BitConverter.ToDouble(r, o + (16 * k) + 8) * Unit))));
            o += 16 * m;
        }
        // Unioning the outline first normalises it as a fill before the holes are subtracted from
        // it.
        return PcbGeometry.Difference(PcbGeometry.Union([outline]), cut);
    }

    /// <summary>Counter-clockwise arc points from angle sa to ea (degrees) about (cx, cy).</summary>
    private static List<PointD> ArcPoints(double cx, double cy, double r, double sa, double ea)
    {
        // The sweep is brought into the range 0 to 360: sa 350 and ea 10 give (-340 + 360) % 360 =
        // 20. Equal angles give 0, which becomes a full circle.
        double sweep = ((ea - sa) % 360 + 360) % 360;
        if (sweep < 1e-9)
            sweep = 360;
        // At least two segments are used, and n + 1 points include both ends of the arc.
        int n = Math.Max(2, (int)Math.Ceiling(sweep / PcbGeometry.ArcStepDeg));
        return Enumerable.Range(0, n + 1).Select(k => (sa + (sweep * k / n)) * Math.PI / 180)
            .Select(a => new PointD(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a)))).ToList();
    }

    /// <summary>The binary records of a Data stream: the body of each one's (last, for pads) subrecord, or the whole pad.</summary>
    private static IEnumerable<byte[]> Records(byte[] data, bool pad = false)
    {
        int o = 0;
        // A record needs its type byte and at least one int32 length; anything shorter at the end
        // of the stream is ignored.
        while (o + 5 <= data.Length)
        {
            o++;                                                  // the record type
            int start = o, subs = pad ? 6 : 1;
            // Each subrecord is skipped by its int32 length. Running out of bytes stops the walk,
            // and the check below then drops the truncated record.
            for (int k = 0; k < subs && o + 4 <= data.Length; k++)
                o += 4 + BitConverter.ToInt32(data, o);
            if (o > data.Length)
                yield break;
            // A pad starts at its name's length byte; the others at the body of their one subrecord.
            yield return data[(start + 4)..o];
        }
    }

    /// <summary>
    /// Text records are int32-length-prefixed Latin-1 strings with trailing NULs trimmed. A
    /// negative or overrunning length ends the list quietly.
    /// </summary>
    private static List<Dictionary<string, string>> Text(byte[] data)
    {
        var list = new List<Dictionary<string, string>>();
        for (int o = 0; o + 4 <= data.Length;)
        {
            int len = BitConverter.ToInt32(data, o);
            if (len < 0 || o + 4 + len > data.Length)
                break;
            list.Add(Props(Encoding.Latin1.GetString(data, o + 4, len).TrimEnd('\0')));
            o += 4 + len;
        }
        return list;
    }

    /// <summary>
    /// Splits on '|' and then on the first '=', dropping pieces without one. Keys are upper-cased
    /// and the first duplicate wins, so "|NAME=A|name=B|" gives NAME=A. Values are trimmed.
    /// </summary>
    private static Dictionary<string, string> Props(string text) =>
        text.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0].ToUpperInvariant()).ToDictionary(g => g.Key, g => g.First()[1].Trim());

    private static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static int I(byte[] r, int o) => BitConverter.ToInt32(r, o);

    /// <summary>
    /// x is an int32 at o and y an int32 at o + 4, both scaled to mm.
    /// </summary>
    private static PointD Pt(byte[] r, int o) => new(I(r, o) * Unit, I(r, o + 4) * Unit);

    /// <summary>A length as Altium writes it ("1000mil", "2.5mm"), in mm.</summary>
    private static double Length(string s) =>
        s.EndsWith("mil", StringComparison.OrdinalIgnoreCase) ? Num(s[..^3]) * 0.0254
        : s.EndsWith("mm", StringComparison.OrdinalIgnoreCase) ? Num(s[..^2]) : Num(s) * 0.0254;

    /// <summary>
    /// Surrounding whitespace is trimmed before PcbGeometry.Parse reads the number.
    /// </summary>
    private static double Num(string s) => PcbGeometry.Parse(s.Trim());
}
