/*
 * Builds one small evaluated design and writes it with each footprint exporter. It then reads the
 * output back as an S-expression, as XML or as a binary library to check the name, pads, copper
 * polygon and outline lines. Sexp is a small recursive reader that turns the footprint text into
 * nested lists of strings, which are queried by each list's first item.
 */
using System.Xml.Linq;
using AntennaCore.Export;
using AntennaCore.Geometry;
using AntennaCore.Model;
using OriginalCircuit.Altium.Serialization.Readers;

public class ExportTests
{
    // A board outline, a patch on Top, a vertical feed at (2, 3) and a 0.4 mm via 4 mm to its right.
    private static EvaluatedModel Design()
    {
        // The space in the name becomes an underscore in the KiCadFootprintWriter and
        // AltiumFootprintWriter outputs, and EagleLibraryWriter uppercases the name.
        AntennaProject p = new() { Name = "Patch ant" };
        p.Shapes.Add(new ShapeDef { Name = "Outline", Kind = ShapeKind.Rectangle, Layer = "Board", Length = "20", Width = "10" });
        p.Shapes.Add(new ShapeDef { Name = "Patch", Kind = ShapeKind.Rectangle, X = "2", Y = "3", Length = "8", Width = "4" });
        p.Feeds.Add(new FeedDef { Mode = FeedMode.Vertical, X = "2", Y = "3" });
        p.Vias.Add(new ViaDef { X = "6", Y = "3", Diameter = "0.4" });
        GeometryResult r = GeometryBuilder.Build(p);
        Assert.Empty(r.Errors);
        return r.Model!;
    }

    [Fact]
    public void KiCadFootprintHasPadsAndCopper()
    {
        List<object> fp = (List<object>)Sexp(KiCadFootprintWriter.Write(Design(), "Patch ant", "An \"IFA\""), out _);
        List<List<object>> Items(string head) => fp.OfType<List<object>>().Where(l => (string)l[0] == head).ToList();
        Assert.Equal(["footprint", "Patch_ant"], fp.Take(2));
        Assert.Equal("An \"IFA\"", Items("descr")[0][1]);
        // Pads sit relative to the feed: the feed at (2, 3) is pad 1 at (0, 0) and the via at (6,
        // 3) is pad 2 at (4, 0). Only a pad with more than seven items has a drill, which is read
        // from item 6.
        Assert.Equal("(1 smd (at 0 0) (2 thru_hole (at 4 0) (drill 0.4)",
            string.Join(" ", Items("pad").Select(p => $"({p[1]} {p[2]} (at {((List<object>)p[4])[1]} {((List<object>)p[4])[2]})"
                + (p.Count > 7 ? $" (drill {((List<object>)p[6])[1]})" : ""))));
        Assert.Equal("F.Cu", Assert.Single(Items("fp_poly")).OfType<List<object>>().Last()[1]);
        Assert.Equal(4, Items("fp_line").Count);
    }

    [Fact]
    public void EagleLibraryHasPadsAndCopper()
    {
        string path = Path.GetTempFileName();
        EagleLibraryWriter.Write(Design(), "Patch ant", "IFA").Save(path);
        XElement package = XDocument.Load(path).Descendants("package").Single();
        Assert.Equal("PATCH_ANT", (string)package.Attribute("name"));
        XElement smd = package.Element("smd"), pad = package.Element("pad");
        Assert.Equal(("1", "0", "0", "1"), ((string)smd.Attribute("name"), (string)smd.Attribute("x"), (string)smd.Attribute("y"), (string)smd.Attribute("layer")));
        Assert.Equal(("4", "0.4", "0.7"), ((string)pad.Attribute("x"), (string)pad.Attribute("drill"), (string)pad.Attribute("diameter")));
        Assert.Equal(4, Assert.Single(package.Elements("polygon"), e => (string)e.Attribute("layer") == "1").Elements("vertex").Count());
        Assert.Equal(4, package.Elements("wire").Count());
    }

    [Fact]
    public void AltiumLibraryReadsBackPadsAndCopper()
    {
        string path = Path.GetTempFileName();
        AltiumFootprintWriter.Write(Design(), "Patch ant", path, "IFA");
        using FileStream stream = File.OpenRead(path);
        var c = Assert.Single(new PcbLibReader().Read(stream).Components);
        Assert.Equal(("Patch_ant", "IFA"), (c.Name, c.Description));
        // Raw units are 10000 per mil, so the via's 4 mm offset (157.48 mil) reads as 1574803.
        Assert.Equal([("1", 0, 0, 1), ("2", 1574803, 0, 74)], c.Pads.Select(p => (p.Designator, p.Location.X.Raw, p.Location.Y.Raw, p.Layer)));
        Assert.Equal(4, Assert.Single(c.Regions, r => r.Layer == 1 && !r.IsBoardCutout).Outline.Count);
        Assert.Equal(4, c.Tracks.Count);
    }

    // A minimal S-expression reader: lists, quoted strings with \ escapes, and atoms.
    private static object Sexp(string s, out int end, int i = 0)
    {
        while (char.IsWhiteSpace(s[i])) i++;
        // A list collects items until its ')' and sets end just past it.
        if (s[i] == '(')
        {
            List<object> list = [];
            // Each item's end is where the search for the next item starts.
            for (i++; ; i = end)
            {
                while (char.IsWhiteSpace(s[i])) i++;
                if (s[i] == ')') { end = i + 1; return list; }
                list.Add(Sexp(s, out end, i));
            }
        }
        int j = i;
        if (s[i] == '"')
        {
            // A backslash skips the next character, so an escaped quote does not end the string;
            // Regex.Unescape then turns the escaped quotes back into plain ones.
            for (j++; s[j] != '"'; j++) if (s[j] == '\\') j++;
            end = j + 1;
            return System.Text.RegularExpressions.Regex.Unescape(s[(i + 1)..j]);
        }
        while (!char.IsWhiteSpace(s[j]) && s[j] is not '(' and not ')') j++;
        // An atom stops at whitespace or a parenthesis, and that character is left for the caller.
        end = j;
        return s[i..j];
    }
}
