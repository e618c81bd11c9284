/*
 * Imports one tiny two-layer board from several file formats and checks that each gives the same
 * project: a 20 × 10 mm outline, one shape per metal layer, a via at x = 12 joining them and a
 * single feed at (2, 5). Most inputs are read from the data folder beside this file. Fusion
 * instead wraps the board file in a zip archive at run time, and Altium writes a compound file of
 * binary records with OpenMcdf. Further tests cover the stack-up, a clockwise zone, a zipped
 * job-file set, an openEMS script, a file that is not a board, and a host board.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using AntennaCore.Import;
using AntennaCore.Model;
using OpenMcdf;

namespace AntennaCore.Tests;

/// <summary>The board importers, each on a tiny board: a 20 × 10 mm outline, a trace on each side joined by a via, a feed pad.</summary>
public class ImportTests
{
    /// <summary>
    /// CallerFilePath gives this source file's path at compile time, so the data folder is found
    /// whatever the working directory.
    /// </summary>
    private static string Data(string file, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "data", file);

    [Theory]
    [InlineData("board.brd")]
    [InlineData("board.f3z")]
    [InlineData("board.kicad_pcb")]
    [InlineData("board.PcbDoc")]
    [InlineData("gerber/board.gbrjob")]
    public void EachFormatGivesItsBoard(string file)
    {
        string path = file switch
        {
            "board.f3z" => Fusion(),
            "board.PcbDoc" => Altium(),
            _ => Data(file),
        };
        var r = PcbImporter.ImportFile(path);
        var p = r.Project;
        var board = Assert.Single(p.Shapes, s => s.Layer == ShapeDef.BoardLayer);
        Assert.Equal(20, double.Parse(board.Length), 3);
        Assert.Equal(10, double.Parse(board.Width), 3);
        var metals = p.MetalLayerNames.ToList();
        Assert.Equal(2, metals.Count);
        Assert.All(metals, l => Assert.Single(p.Shapes, s => s.Layer == l));
        var via = Assert.Single(p.Vias);
        // The via must run from the first metal layer to the second, in MetalLayerNames order.
        Assert.Equal((metals[0], metals[1]), (via.FromLayer, via.ToLayer));
        Assert.Equal(12, double.Parse(via.X), 3);
        Assert.Single(r.FeedChoices);
        var feed = Assert.Single(p.Feeds);
        Assert.Equal(2, double.Parse(feed.X), 3);
        Assert.Equal(5, double.Parse(feed.Y), 3);
    }

    [Fact]
    public void KiCadStackupIsKept()
    {
        var sub = Assert.Single(PcbImporter.ImportFile(Data("board.kicad_pcb")).Project.Stackup, l => l.Kind == StackKind.Dielectric);
        Assert.Equal(("1.2", "4.3"), (sub.Thickness, sub.EpsilonR));
    }

    [Fact]
    public void AKiCadZoneRunningClockwiseStaysSolidAroundAVia()
    {
        // A B.Cu pour over the via, its points clockwise once y is turned over.
        string board = File.ReadAllText(Data("board.kicad_pcb")).TrimEnd()[..^1], path = Samples.Temp("zone.kicad_pcb");
        // The slice above dropped the board's closing parenthesis; the zone text ends with one
        // extra ')' that closes the board again.
        File.WriteAllText(path, board + """(zone (net 0) (layer "B.Cu") (polygon (pts (xy 1 1) (xy 19 1) (xy 19 9) (xy 1 9)))"""
            + """ (filled_polygon (layer "B.Cu") (pts (xy 1 1) (xy 19 1) (xy 19 9) (xy 1 9)))))""");
        var pour = Assert.Single(PcbImporter.ImportFile(path).Project.Shapes, s => s.Layer == "B.Cu");
        // The 18 × 8 pour comes back as one rectangle, not as a shape cut around the via.
        Assert.Equal((ShapeKind.Rectangle, "18", "8"), (pour.Kind, pour.Length, pour.Width));
    }

    [Fact]
    public void GerberZipAndJobFileGiveTheSameBoard()
    {
        string zip = Samples.Temp("board.zip");
        ZipFile.CreateFromDirectory(Path.GetDirectoryName(Data("gerber/board.gbrjob"))!, zip);
        Assert.Equal(PcbImporter.ImportFile(Data("gerber/board.gbrjob")).Project.ToJson(), PcbImporter.ImportFile(zip).Project.ToJson());
    }

    [Fact]
    public void MatlabScriptGivesItsShapesAndPort()
    {
        var r = MatlabPcbImporter.ImportFile(Data("patch.m"));
        var p = r.Project;
        Assert.Equal(["Top", "Substrate", "Bottom"], p.Stackup.Select(l => l.Name));
        Assert.Equal(("1.6", "4.3", "0.001"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR, p.Stackup[1].LossTangent));
        Assert.Equal([("Board", "Board", ShapeKind.Rectangle), ("patch", "Top", ShapeKind.Rectangle), ("gnd", "Bottom", ShapeKind.Polygon)],
            p.Shapes.Select(s => (s.Name, s.Layer, s.Kind)));
        Assert.Equal(("30", "20"), (p.Shapes[1].Length, p.Shapes[1].Width));
        Assert.Equal(("Top", "Bottom", "0.6"), (p.Vias[0].FromLayer, p.Vias[0].ToLayer, p.Vias[0].Diameter));
        var feed = Assert.Single(p.Feeds);
        Assert.Equal((FeedMode.Vertical, "-6", "0", "Top", "Bottom", "50"), (feed.Mode, feed.X, feed.Y, feed.Layer, feed.ToLayer, feed.Impedance));
        Assert.Equal((1.4, 3.4), (p.Simulation.FStartGHz, p.Simulation.FStopGHz));
        // A for block in the script is reported as a warning rather than failing the import.
        Assert.Contains(r.Warnings, w => w.Contains("for block"));
    }

    [Fact]
    public void AFileThatIsNotABoardIsRefused()
    {
        string notes = Samples.Temp("notes.brd");
        File.WriteAllText(notes, "shopping list");
        // A .brd file is expected to be XML, and the script importer finds no openEMS script, so
        // each importer refuses with its own reason.
        Assert.Contains("not XML", Assert.Throws<InvalidDataException>(() => PcbImporter.ImportFile(notes)).Message);
        Assert.Contains("not an openEMS script", Assert.Throws<InvalidDataException>(() => MatlabPcbImporter.ImportFile(notes)).Message);
    }

    [Fact]
    public void ABoardIsReadAsAHostBoard()
    {
        var host = HostBoard.FromImport(PcbImporter.ImportFile(Data("board.brd")), "board.brd");
        Assert.Equal(3, host.Parts.Shapes.Count);
        Assert.Single(host.Parts.Vias);
        Assert.Equal(["Top", "Bottom"], host.Stackup.Where(l => l.Kind == StackKind.Metal).Select(l => l.Name));
    }

    /// <summary>The Eagle board inside a Fusion archive.</summary>
    private static string Fusion()
    {
        string path = Samples.Temp("board.f3z");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        zip.CreateEntryFromFile(Data("board.brd"), "board.fbrd");
        return path;
    }

    /// <summary>The same board as an Altium document: board, net, track, via and pad records.</summary>
    private static string Altium()
    {
        string path = Samples.Temp("board.PcbDoc");
        // One internal unit is 2.54e-6 mm (a ten-thousandth of a mil), so U(5) = 1968504.
        static int U(double mm) => (int)Math.Round(mm / 2.54e-6);
        // Writes a string as BitConverter's 4-byte length, counting the trailing NUL, followed by
        // its Latin-1 bytes.
        static byte[] Text(string s) { var b = Encoding.Latin1.GetBytes(s + "\0"); return [.. BitConverter.GetBytes(b.Length), .. b]; }
        static byte[] Rec(byte type, params byte[][] subs) => [type, .. subs.SelectMany(s => BitConverter.GetBytes(s.Length).Concat(s))];
        // Builds a zeroed body of the given size with each field copied in at its byte offset: a
        // byte as one byte, an int as four, anything else as a two-byte ushort.
        static byte[] Body(int size, params (int At, object V)[] fields)
        {
            var b = new byte[size];
            foreach (var (at, v) in fields)
                (v switch { byte x => new[] { x }, int x => BitConverter.GetBytes(x), _ => BitConverter.GetBytes((ushort)v) }).CopyTo(b, at);
            return b;
        }
        byte[] Track(byte layer, double x1, double x2) => Rec(4, Body(45, (0, layer), (13, U(x1)), (17, U(5)), (21, U(x2)), (25, U(5)), (29, U(1))));
        using var root = RootStorage.Create(path);
        void Write(string storage, byte[] data)
        {
            using var s = root.CreateStorage(storage).CreateStream("Data");
            s.Write(data);
        }
        // 787.40157 mil is 20 mm and 393.70079 mil is 10 mm, so the four vertices give the 20 × 10
        // outline.
        Write("Board6", Text("|LAYER1NAME=Top Layer|LAYER1NEXT=32|LAYER32NAME=Bottom Layer|VX0=0mil|VY0=0mil|VX1=787.40157mil|VY1=0mil"
            + "|VX2=787.40157mil|VY2=393.70079mil|VX3=0mil|VY3=393.70079mil"));
        Write("Nets6", Text("|NAME=ANT"));
        // The top track runs from x = 2 to 12 and the bottom one from 12 to 18, meeting at the
        // via.
        Write("Tracks6", [.. Track(1, 2, 12), .. Track(32, 12, 18)]);
        Write("Vias6", Rec(3, Body(41, (13, U(12)), (17, U(5)), (21, U(0.8)), (25, U(0.4)), (29, (byte)1), (30, (byte)32))));
        Write("Pads6", Rec(2, [1, (byte)'1'], [], [], [], Body(120, (0, (byte)1), (7, (ushort)0xFFFF), (13, U(2)), (17, U(5)), (21, U(1.5)), (25, U(1.5)), (49, (byte)2)), []));
        return path;
    }
}
