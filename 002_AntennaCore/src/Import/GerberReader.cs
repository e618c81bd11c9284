/*
 * Gerber (RS-274X, with X2 attributes) and Excellon drill files, drawn into copper and line-work in
 * mm. Gerber: apertures (C, R, O, P and macros with primitives 1, 4, 5, 20, 21), draws, arcs
 * (G02/G03, single and multi quadrant), flashes, regions (G36/G37) and dark/clear polarity.
 * Excellon: tools, hits, metric or inch, leading or trailing zeros.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AntennaCore.Expressions;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>What one Gerber file draws.</summary>
internal sealed class GerberImage
{
    /// <summary>
    /// The copper so far: each Flush either unions a batch into it or cuts the batch away from it,
    /// so it only changes at a polarity change and at the end of the file.
    /// </summary>
    public PathsD Dark { get; set; } = [];
    /// <summary>Drawn centre lines and region contours: the board outline on a profile layer.</summary>
    public List<List<PointD>> Lines { get; } = [];
    /// <summary>Pad flashes with a pin attribute (%TO.P%): "U1.3", the pin function, the net.</summary>
    public List<(PointD At, string Name, string Function, string Net)> Pads { get; } = [];
}

/// <summary>
/// Read walks a Gerber file's commands in order and keeps modal state between them (format, units,
/// interpolation, quadrant mode, aperture, polarity, attributes, current point), because each word
/// is read against what came before. ReadDrill does the same line by line for Excellon. Both turn
/// digit strings into mm through Coordinate.
/// </summary>
internal static class GerberReader
{
    /// <summary>
    /// A letter code and its number; the decimal point lets coordinates written with one match too.
    /// M codes and other letters are not matched here.
    /// </summary>
    private static readonly Regex Word = new(@"([XYIJDG])([+-]?[\d.]+)", RegexOptions.Compiled);

    public static GerberImage Read(string text)
    {
        var img = new GerberImage();
        // Keyed by D code; each entry gives the shape flashed at a point. Aperture looks a macro
        // up when the AD is read, so an AM must come before the AD that uses it.
        var apertures = new Dictionary<int, Func<PointD, PathsD>>();
        var macros = new Dictionary<string, string[]>();
        var attrs = new Dictionary<string, string[]>();
        // Apertures take the scale in force at their AD, so an MO after an AD does not resize
        // them.
        double scale = 1;
        // The coordinate format used until an FS command sets its own.
        int xInt = 4, yInt = 4, xDec = 6, yDec = 6;
        bool trailing = false, region = false, multi = true, clear = false;
        int interp = 1, ap = 0;
        var pt = new PointD(0, 0);
        var batch = new PathsD();
        var contour = new List<PointD>();

        // Polarity applies to a whole batch, so LP calls this before switching; otherwise shapes
        // drawn under the old polarity would be merged with the new one.
        void Flush()
        {
            if (batch.Count == 0)
                return;
            img.Dark = clear ? PcbGeometry.Difference(img.Dark, PcbGeometry.Union(batch)) : PcbGeometry.Union([.. img.Dark, .. batch]);
            batch.Clear();
        }
        // A contour of fewer than three points is dropped. A kept one is filled into the batch and
        // also added to Lines closed by its first point, so a region on a profile layer gives a
        // closed outline.
        void Close()
        {
            if (contour.Count >= 3)
            {
                batch.Add(new PathD(contour));
                img.Lines.Add([.. contour, contour[0]]);
            }
            contour.Clear();
        }
        // Reads trailing and scale when called, so FS and MO affect only later coordinates.
        double Coord(string s, int whole, int dec) => Coordinate(s, whole, dec, trailing, scale);

        foreach (var (cmd, extended) in Commands(text))
        {
            if (extended)
            {
                string head = cmd.Length >= 2 ? cmd[..2] : cmd;
                switch (head)
                {
                    case "FS":
                        // An L (leading zeros left out) wins over a T. For FSLAX46Y46 the match
                        // gives 4 whole and 6 decimal digits on both axes.
                        trailing = cmd.Contains('T') && !cmd.Contains('L');
                        var fs = Regex.Match(cmd, @"X(\d)(\d)Y(\d)(\d)");
                        if (fs.Success)
                            (xInt, xDec, yInt, yDec) = (fs.Groups[1].Value[0] - '0', fs.Groups[2].Value[0] - '0',
                                fs.Groups[3].Value[0] - '0', fs.Groups[4].Value[0] - '0');
                        break;
                    case "MO":
                        scale = cmd.StartsWith("MOIN") ? 25.4 : 1;
                        break;
                    case "LP":
                        Flush();
                        clear = cmd == "LPC";
                        break;
                    case "AM":
                        // Commands keeps an AM block whole: for "AMBOX*21,1,$1,$2,0,0,0", the
                        // first piece is "AMBOX", so the name is "BOX" and the one primitive
                        // follows.
                        var lines = cmd.Split('*', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        macros[lines[0][2..]] = lines[1..];
                        break;
                    case "AD":
                        // "ADD10C,0.5" gives D code 10, type C and one argument; "ADD11R,1.2X0.8"
                        // gives type R with arguments 1.2 and 0.8.
                        var m = Regex.Match(cmd, @"^ADD(\d+)([^,]+),?(.*)$");
                        if (m.Success)
                        {
                            var args = m.Groups[3].Value.Split('X', StringSplitOptions.RemoveEmptyEntries)
                                .Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                            apertures[int.Parse(m.Groups[1].Value)] = Aperture(m.Groups[2].Value, args, scale, macros);
                        }
                        break;
                    case "TO":
                        // "TO.P,U1,3" stores [U1, 3] under ".P"; a later flash reads it.
                        var parts = cmd[2..].Split(',');
                        attrs[parts[0]] = parts[1..];
                        break;
                    case "TD":
                        // A bare TD clears every attribute; TD with a name removes only that one.
                        if (cmd.Length > 2)
                            attrs.Remove(cmd[2..]);
                        else
                            attrs.Clear();
                        break;
                }
                continue;
            }

            // A G code may share its command with coordinates (G01X..Y..D01), so after the switch
            // the command is still read for words; only G04 skips the rest, keeping comment text
            // from being read as coordinates.
            var g = Regex.Match(cmd, @"^G0?(\d+)");
            if (g.Success)
                switch (int.Parse(g.Groups[1].Value))
                {
                    case 1 or 2 or 3: interp = int.Parse(g.Groups[1].Value); break;
                    case 4: continue;                                   // comment
                    case 36: region = true; break;
                    case 37: Close(); region = false; break;
                    case 74: multi = false; break;
                    case 75: multi = true; break;
                }
            // Reading stops here, but the Close and Flush after the loop still run.
            if (cmd.StartsWith("M02") || cmd.StartsWith("M00"))
                break;

            double x = pt.x, y = pt.y, i = 0, j = 0;
            // -1 means no D word: D01 draws, D02 moves, D03 flashes, and 10 or more selects an
            // aperture.
            int d = -1;
            foreach (Match w in Word.Matches(cmd))
                switch (w.Groups[1].Value)
                {
                    case "X": x = Coord(w.Groups[2].Value, xInt, xDec); break;
                    case "Y": y = Coord(w.Groups[2].Value, yInt, yDec); break;
                    case "I": i = Coord(w.Groups[2].Value, xInt, xDec); break;
                    case "J": j = Coord(w.Groups[2].Value, yInt, yDec); break;
                    case "D": d = int.Parse(w.Groups[2].Value); break;
                }
            var to = new PointD(x, y);
            if (d >= 10)
                ap = d;
            else if (d == 1)
            {
                var path = interp == 1 ? [pt, to] : ArcPoints(pt, to, i, j, interp == 2, multi);
                if (region)
                {
                    // The contour starts at the point the first draw leaves from.
                    if (contour.Count == 0)
                        contour.Add(pt);
                    contour.AddRange(path.Skip(1));
                }
                else
                {
                    // Every draw's centre line is kept, whatever the aperture, so outline layers
                    // drawn with thin lines still give the board edge.
                    img.Lines.Add(path);
                    if (apertures.TryGetValue(ap, out var shape))
                    {
                        // A draw is the aperture swept along the path: its size across is the stroke.
                        var b = Clipper.GetBounds(shape(new PointD(0, 0)));
                        // For example, a 1.0 by 0.4 rectangle gives a 0.4 stroke and a 0.5 circle
                        // a 0.5 stroke.
                        batch.AddRange(PcbGeometry.Stroke(path, Math.Min(b.Width, b.Height)));
                    }
                }
            }
            else if (d == 2 && region)
                Close();
            else if (d == 3 && apertures.TryGetValue(ap, out var flash))
            {
                batch.AddRange(flash(to));
                // A pin needs a reference and a number; "U1" and "3" give "U1.3". The function is
                // the third value if any, and the net is the first value of .N, else empty.
                if (attrs.TryGetValue(".P", out var pin) && pin.Length >= 2)
                    img.Pads.Add((to, pin[0] + "." + pin[1], pin.Length > 2 ? pin[2] : "",
                        attrs.TryGetValue(".N", out var net) ? net[0] : ""));
            }
            // Runs after every command, so a D02 move or an aperture select with X or Y also moves
            // the current point.
            pt = to;
        }
        // Close comes first so a region left open is in the batch before the last merge.
        Close();
        Flush();
        return img;
    }

    /// <summary>The commands of a Gerber file: extended (%...%) ones whole, the others one word each.</summary>
    private static IEnumerable<(string Cmd, bool Extended)> Commands(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                i++;
                continue;
            }
            if (text[i] == '%')
            {
                // A % with no closing % ends the commands.
                int end = text.IndexOf('%', i + 1);
                if (end < 0)
                    yield break;
                // All whitespace inside the block is removed, so a macro split over lines reads as
                // one.
                string body = Regex.Replace(text[(i + 1)..end], @"\s", "");
                // An aperture macro keeps its primitives together; other blocks may hold several commands.
                if (body.StartsWith("AM"))
                    yield return (body, true);
                else
                    foreach (string c in body.Split('*', StringSplitOptions.RemoveEmptyEntries))
                        yield return (c, true);
                i = end + 1;
            }
            else
            {
                // Text after the last * is dropped.
                int end = text.IndexOf('*', i);
                if (end < 0)
                    yield break;
                yield return (text[i..end].Trim(), false);
                i = end + 1;
            }
        }
    }

    /// <summary>Points along a Gerber arc from a to b, its centre offset by (i, j) from a.</summary>
    private static List<PointD> ArcPoints(PointD a, PointD b, double i, double j, bool clockwise, bool multi)
    {
        var c = new PointD(a.x + i, a.y + j);
        if (!multi)
        {
            // Single quadrant: the offsets carry no sign; the centre is the one as far from both ends.
            c = new[] { (i, j), (-i, j), (i, -j), (-i, -j) }.Select(o => new PointD(a.x + o.Item1, a.y + o.Item2))
                .MinBy(q => Math.Abs(Math.Sqrt(((a.x - q.x) * (a.x - q.x)) + ((a.y - q.y) * (a.y - q.y)))
                                   - Math.Sqrt(((b.x - q.x) * (b.x - q.x)) + ((b.y - q.y) * (b.y - q.y)))));
        }
        // The radius comes from the start point; the end point is appended as given, so a draw
        // ends exactly at b.
        double r = Math.Sqrt(((a.x - c.x) * (a.x - c.x)) + ((a.y - c.y) * (a.y - c.y)));
        double a0 = Math.Atan2(a.y - c.y, a.x - c.x), a1 = Math.Atan2(b.y - c.y, b.x - c.x);
        double sweep = clockwise ? a0 - a1 : a1 - a0;
        // Brings the sweep into 0 to 2π whatever atan2 returned.
        sweep = ((sweep % (2 * Math.PI)) + (2 * Math.PI)) % (2 * Math.PI);
        // Start and end at the same angle mean a full circle in multi-quadrant mode and no arc in
        // single-quadrant mode.
        if (sweep < 1e-9)
            sweep = multi ? 2 * Math.PI : 0;
        if (clockwise)
            sweep = -sweep;
        // At least two segments; for example, a 90 degree arc with a 10 degree step would give 9.
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) * 180 / Math.PI / PcbGeometry.ArcStepDeg));
        var pts = new List<PointD> { a };
        for (int k = 1; k < n; k++)
            pts.Add(new(c.x + (r * Math.Cos(a0 + (sweep * k / n))), c.y + (r * Math.Sin(a0 + (sweep * k / n)))));
        pts.Add(b);
        return pts;
    }

    /// <summary>An aperture: its copper flashed at a point.</summary>
    private static Func<PointD, PathsD> Aperture(string type, double[] a, double scale, Dictionary<string, string[]> macros)
    {
        // A missing parameter reads as 0; values are converted to mm.
        double A(int k) => k < a.Length ? a[k] * scale : 0;
        switch (type)
        {
            case "C":
                return p => [PcbGeometry.Circle(p.x, p.y, A(0) / 2)];
            case "R":
                return p => [PcbGeometry.Rect(p.x, p.y, A(0), A(1))];
            case "O":
                return p => PcbGeometry.Obround(p.x, p.y, A(0), A(1));
            case "P":
                // Outer diameter, vertex count and rotation; the count and the rotation are not
                // scaled.
                return p => [PcbGeometry.Turn(PcbGeometry.Circle(p.x, p.y, A(0) / 2, (int)a[1]), p, a.Length > 2 ? a[2] : 0)];
        }
        // An unknown aperture ends the read of the whole file with this exception.
        if (!macros.TryGetValue(type, out var prims))
            throw new InvalidDataException($"Gerber aperture {type} is not defined");
        // The macro is drawn once at the origin with this AD's arguments, then moved to each flash
        // point.
        var shape = Macro(prims, a, scale);
        return p => Clipper.TranslatePaths(shape, p.x, p.y);
    }

    /// <summary>An aperture macro drawn at the origin with its parameters.</summary>
    private static PathsD Macro(string[] prims, double[] args, double scale)
    {
        // $1, $2 ... take the AD arguments in mm or inches as written; scaling happens later, in
        // V.
        var vars = new Dictionary<int, double>();
        for (int k = 0; k < args.Length; k++)
            vars[k + 1] = args[k];
        // x or X is the macro multiply sign. Each $n is put in as decimal text, an unset one as 0;
        // any other name throws.
        double Eval(string e) => ExpressionEvaluator.Evaluate(
            Regex.Replace(e.Replace('x', '*').Replace('X', '*'), @"\$(\d+)", v => vars.GetValueOrDefault(int.Parse(v.Groups[1].Value)).ToString("0.############", CultureInfo.InvariantCulture)),
            n => throw new ExpressionException("Unknown " + n));
        var result = new PathsD();
        foreach (string prim in prims)
        {
            // Primitive 0 is a comment.
            if (prim.StartsWith('0'))
                continue;
            // An assignment such as "$3=$1x2" sets a variable for the primitives after it.
            var set = Regex.Match(prim, @"^\$(\d+)=(.+)$");
            if (set.Success)
            {
                vars[int.Parse(set.Groups[1].Value)] = Eval(set.Groups[2].Value);
                continue;
            }
            var v = prim.Split(',').Select(Eval).ToArray();
            // Lengths are scaled; rotations in degrees are not.
            double V(int k) => k < v.Length ? v[k] * scale : 0;
            double Deg(int k) => k < v.Length ? v[k] : 0;
            var o = new PointD(0, 0);
            // Codes 1 circle, 20 vector line, 21 centre rectangle, 4 outline and 5 polygon; any
            // other code gives an empty piece, which leaves the shape unchanged. For 4, v[2]
            // points are read from index 3 and the rotation from 5 + 2·v[2], so the pair just
            // before the rotation is not read as a point.
            PathsD piece = (int)v[0] switch
            {
                1 => [PcbGeometry.Turn(PcbGeometry.Circle(V(3), V(4), V(2) / 2), o, Deg(5))],
                20 => new(PcbGeometry.Stroke([new(V(3), V(4)), new(V(5), V(6))], V(2), false).Select(q => PcbGeometry.Turn(q, o, Deg(7)))),
                21 => [PcbGeometry.Turn(PcbGeometry.Rect(V(4), V(5), V(2), V(3)), o, Deg(6))],
                4 => [PcbGeometry.Turn(new PathD(Enumerable.Range(0, (int)v[2]).Select(k => new PointD(V(3 + (2 * k)), V(4 + (2 * k))))), o, Deg(5 + (2 * (int)v[2])))],
                5 => [PcbGeometry.Turn(PcbGeometry.Circle(V(3), V(4), V(5) / 2, (int)v[2]), o, Deg(6))],
                _ => [],
            };
            // Exposure 0 cuts the piece from what earlier primitives drew, so primitive order
            // matters.
            result = v[1] == 0 ? PcbGeometry.Difference(result, piece) : PcbGeometry.Union([.. result, .. piece]);
        }
        return result;
    }

    /// <summary>The hits of an Excellon drill file: centre and diameter in mm.</summary>
    public static List<(PointD At, double Diameter)> ReadDrill(string text)
    {
        var hits = new List<(PointD, double)>();
        var tools = new Dictionary<int, double>();
        double scale = 1, tool = 0, x = 0, y = 0;
        // Metric 3:3 with trailing zeros kept until a header says otherwise.
        int whole = 3, dec = 3;
        bool leading = false, route = false;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            // Read before comments are skipped; a METRIC or INCH line after it sets the digits
            // again.
            if (Regex.Match(line, @"^;FILE_FORMAT=(\d):(\d)") is { Success: true } ff)
                (whole, dec) = (ff.Groups[1].Value[0] - '0', ff.Groups[2].Value[0] - '0');
            if (line.StartsWith(';') || line.Length == 0)
                continue;
            if (line.StartsWith("METRIC") || line.StartsWith("INCH"))
            {
                scale = line.StartsWith("INCH") ? 25.4 : 1;
                (whole, dec) = Regex.Match(line, @"(0+)\.(0+)") is { Success: true } f ? (f.Groups[1].Length, f.Groups[2].Length)
                    : scale == 1 ? (3, 3) : (2, 4);
                // LZ keeps leading zeros and leaves out trailing ones, so Coordinate pads on the
                // right.
                leading = line.Contains("LZ");
                continue;
            }
            // "T01C0.800" defines tool 1 as 0.8 in the current units; a bare "T01" selects it. An
            // undefined tool selects 0.
            var t = Regex.Match(line, @"^T(\d+)(?:.*C([\d.]+))?");
            if (t.Success)
            {
                int n = int.Parse(t.Groups[1].Value);
                if (t.Groups[2].Success)
                    tools[n] = double.Parse(t.Groups[2].Value, CultureInfo.InvariantCulture) * scale;
                else
                    tool = tools.GetValueOrDefault(n);
                continue;
            }
            // Routed slots (G00 ... M15/M16) are left to the hits that start them.
            if (line.StartsWith("G00"))
                route = true;
            else if (line.StartsWith("G05") || line.StartsWith("M17"))
                route = false;
            double Coord(string s) => Coordinate(s, whole, dec, leading, scale);
            // X or Y alone changes one axis; the other keeps its last value.
            var xy = Regex.Match(line, @"^(?:G0[01])?(?:X([+-]?[\d.]+))?(?:Y([+-]?[\d.]+))?");
            if (xy.Success && (xy.Groups[1].Success || xy.Groups[2].Success))
            {
                if (xy.Groups[1].Success)
                    x = Coord(xy.Groups[1].Value);
                if (xy.Groups[2].Success)
                    y = Coord(xy.Groups[2].Value);
                // No hit is recorded while routing or with no known tool selected.
                if (!route && tool > 0)
                    hits.Add((new PointD(x, y), tool));
            }
        }
        return hits;
    }

    /// <summary>A coordinate in mm: a decimal as written, or whole.dec digits, padded on the right where trailing zeros are left out.</summary>
    static double Coordinate(string s, int whole, int dec, bool padRight, double scale)
    {
        if (s.Contains('.'))
            return double.Parse(s, CultureInfo.InvariantCulture) * scale;
        // With padding, 3:3 and "12" becomes "120000", that is 120.000. Without it, 2:4 and "-5"
        // is -0.0005, before scaling.
        string digits = s.TrimStart('+', '-');
        if (padRight)
            digits = digits.PadRight(whole + dec, '0');
        return (s.StartsWith('-') ? -1 : 1) * double.Parse(digits, CultureInfo.InvariantCulture) / Math.Pow(10, dec) * scale;
    }
}
