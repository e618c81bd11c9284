/*
 * Reads a board file into an antenna project. Each format has its own reader that fills a
 * BoardData (mm, y up): copper per layer, outline line-work, vias, drills, pads and the stackup
 * where the file has one. Build then runs the shared PcbGeometry pipeline on it: the outline
 * becomes the board, copper is cut to it, the board's lower-left corner goes to (0, 0), and the
 * copper, vias, holes and feed choices are written into the project.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>What a board reader found in a file, in mm with y up.</summary>
internal sealed class BoardData
{
    /// <summary>The copper layers, top first.</summary>
    public List<string> Layers { get; } = [];
    /// <summary>The file's own stackup, metals named as in <see cref="Layers"/>; null when it has none.</summary>
    public List<StackLayer>? Stack { get; set; }
    public List<List<PointD>> Outline { get; } = [];
    public List<CopperItem> Copper { get; } = [];
    public List<(string Name, double X, double Y, double Drill, string From, string To)> Vias { get; } = [];
    /// <summary>Unplated drills, as outlines.</summary>
    public List<PathD> Drills { get; } = [];
    /// <summary>Pads; Feed marks those whose pad or net name reads as an antenna feed.</summary>
    public List<(string Name, string Layer, double X, double Y, bool Feed)> Pads { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// A plated hole from one layer to another, its ring on every copper layer between; with a net
    /// it is a pad too, on the top layer.
    /// </summary>
    public void AddThroughHole(string name, PointD at, double drill, string from, string to, PathsD ring, string? net = null)
    {
        int a = Layers.IndexOf(from), b = Layers.IndexOf(to);
        if (a > b) (a, b) = (b, a);
        for (int i = Math.Max(a, 0); i <= b; i++)
            Copper.Add(new CopperItem(Layers[i], ring, true, name));
        Vias.Add((name, at.x, at.y, drill, from, to));
        if (net != null)
            AddPad(name, net, Layers[0], at);
    }

    /// <summary>A pad, named as a feed when its pad name, net or pin function reads as one.</summary>
    public void AddPad(string name, string net, string layer, PointD at, string function = "") =>
        Pads.Add((name, layer, at.x, at.y, PcbGeometry.IsFeedPadName(name.Split('.')[^1]) || PcbGeometry.IsFeedPadName(net)
            || PcbGeometry.IsFeedPadName(function)));
}

/// <summary>Imports a PCB file (Eagle, Fusion, KiCad, Altium or a Gerber set) as an antenna project.</summary>
public static class PcbImporter
{
    /// <summary>Total board thickness taken when the file gives no stackup, and the substrate it is made of.</summary>
    private const double DefaultThickness = 1.6;
    private const string DefaultEpsilonR = "4.5", DefaultLossTangent = "0.02";

    /// <summary>Reads a board by its file extension; a file that is not a board of that kind throws InvalidDataException saying why.</summary>
    public static ImportResult ImportFile(string path)
    {
        string file = Path.GetFileName(path), name = Path.GetFileNameWithoutExtension(path);
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".brd":
            case ".fbrd":
                {
                    // KiCad 3 and older wrote .brd boards too.
                    byte[] bytes = File.ReadAllBytes(path);
                    if (System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(12, bytes.Length)) == "PCBNEW-BOARD")
                        return Build(KiCadReader.Read("PCBNEW-BOARD", file), name, file);
                    return Build(EagleReader.Read(LoadXml(bytes, file), file), name, file);
                }
            case ".f3z":
                {
                    using var zip = ZipFile.OpenRead(path);
                    var entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".fbrd", StringComparison.OrdinalIgnoreCase)
                                                                || e.Name.EndsWith(".brd", StringComparison.OrdinalIgnoreCase))
                                ?? throw new InvalidDataException($"{file} holds no board (.fbrd): export the board from Fusion again.");
                    using var s = entry.Open();
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return Build(EagleReader.Read(LoadXml(ms.ToArray(), file), file), name, file);
                }
            case ".kicad_pcb":
                return Build(KiCadReader.Read(File.ReadAllText(path), file), name, file);
            case ".pcbdoc":
                return Build(AltiumReader.Read(path, file), name, file);
            case ".zip":
            case ".gbrjob":
                return GerberBoardImporter.Import(GerberBoardImporter.Read([path]), GerberBoardImporter.SuggestedName([path]));
            default:
                throw new InvalidDataException($"{file} is not a board file this program reads: it takes Eagle (.brd), Fusion (.fbrd, .f3z), "
                    + "KiCad (.kicad_pcb), Altium (.PcbDoc) and Gerber sets (.zip, .gbrjob).");
        }
    }

    private static XDocument LoadXml(byte[] bytes, string file)
    {
        // Eagle 5 and older wrote a binary board; Eagle 6 on and Fusion write XML.
        if (bytes.Length > 0 && bytes[0] == 0x10)
            throw new InvalidDataException($"{file} is a binary Eagle board (Eagle 5 or older): open it in Eagle and save it again as an XML board.");
        try
        {
            using var ms = new MemoryStream(bytes);
            return XDocument.Load(ms);
        }
        catch (XmlException e)
        {
            throw new InvalidDataException($"{file} is not an Eagle or Fusion board: it is not XML ({e.Message})");
        }
    }

    /// <summary>Runs the shared geometry on what a reader found and writes the project.</summary>
    internal static ImportResult Build(BoardData b, string name, string where)
    {
        var result = new ImportResult { Project = new AntennaProject { Name = name } };
        var project = result.Project;
        var warn = result.Warnings;
        warn.AddRange(b.Warnings);

        var (loops, open) = PcbGeometry.ChainOutline(b.Outline);
        if (open > 0)
            warn.Add($"{open} piece(s) of the board outline do not close and were left out");
        var board = PcbGeometry.BoardRegion(loops);
        if (board.Count == 0)
        {
            board = PcbGeometry.FallbackBoard(b.Outline, b.Copper, b.Vias.Select(v => new PointD(v.X, v.Y)));
            if (board.Count == 0)
                throw new InvalidDataException($"{where} holds no board: it has neither a board outline nor copper.");
            warn.Add(PcbGeometry.FallbackBoardWarning(where, board));
        }

        var copper = b.Copper.GroupBy(c => c.Layer)
            .ToDictionary(g => g.Key, g => PcbGeometry.Union(new PathsD(g.SelectMany(c => c.Paths))));
        PcbGeometry.ClipToBoard(copper, board, warn);

        // The board's lower-left corner becomes the origin.
        var bounds = Clipper.GetBounds(board);
        double ox = bounds.left, oy = bounds.top;
        board = Clipper.TranslatePaths(board, -ox, -oy);
        foreach (string l in copper.Keys.ToList())
            copper[l] = Clipper.TranslatePaths(copper[l], -ox, -oy);

        // The metal layers are those with copper on them, in the file's order.
        var metals = b.Layers.Where(l => copper.ContainsKey(l)).ToList();
        if (metals.Count == 0)
            metals.Add(b.Layers.FirstOrDefault() ?? "Top");
        project.Stackup = new(Stackup(metals, b.Stack));

        PcbGeometry.AddShapes(project, ShapeDef.BoardLayer, board, ShapeDef.BoardLayer);
        foreach (string l in metals)
            if (copper.TryGetValue(l, out var c))
                PcbGeometry.AddShapes(project, l, c, l.Replace(' ', '_'));

        foreach (var v in b.Vias)
        {
            // A via to a layer without copper ends on the nearest layer that has some.
            int i0 = b.Layers.IndexOf(v.From), i1 = b.Layers.IndexOf(v.To);
            var span = metals.Where(m => b.Layers.IndexOf(m) >= Math.Min(i0, i1) && b.Layers.IndexOf(m) <= Math.Max(i0, i1)).ToList();
            if (span.Count < 2)
                continue;
            project.Vias.Add(new ViaDef
            {
                Name = string.IsNullOrEmpty(v.Name) ? $"Via{project.Vias.Count + 1}" : v.Name,
                X = PcbGeometry.Num(v.X - ox), Y = PcbGeometry.Num(v.Y - oy),
                FromLayer = span[0], ToLayer = span[^1], Diameter = PcbGeometry.Num(v.Drill),
            });
        }
        PcbGeometry.DropViasOutside(project, board, warn);
        PcbGeometry.AddHoles(project, b.Drills, ox, oy);

        var pads = b.Pads.Where(p => metals.Contains(p.Layer))
            .Select(p => (p.Name, p.Layer, X: PcbGeometry.Snap(p.X - ox), Y: PcbGeometry.Snap(p.Y - oy), p.Feed)).ToList();
        var candidates = pads.Where(p => p.Feed).Select(p => (p.Name, p.Layer, p.X, p.Y)).ToList();
        var others = pads.Where(p => !p.Feed).Select(p => (p.Name, p.Layer, p.X, p.Y)).ToList();
        PcbGeometry.RegisterFeeds(result, candidates, metals, copper, others);
        if (candidates.Count > 0)
            result.PlaceFeed!(0, warn);
        else
            warn.Add("No pad is named as an antenna feed (ANT, RF, FEED...): choose the feed pad or click where the antenna is fed.");
        return result;
    }

    /// <summary>
    /// The file's stackup cut down to the layers kept, the dielectrics between two kept metals
    /// joined into one; without a stackup, an FR-4 board of 1.6 mm shared evenly between the layers.
    /// </summary>
    private static List<StackLayer> Stackup(List<string> metals, List<StackLayer>? stack)
    {
        var layers = new List<StackLayer>();
        if (stack != null && metals.All(m => stack.Any(s => s.Name == m)))
        {
            // One metal keeps the dielectric right under it.
            int first = stack.FindIndex(s => s.Name == metals[0]);
            int last = metals.Count > 1 ? stack.FindIndex(s => s.Name == metals[^1])
                : stack.FindIndex(first + 1, s => s.Kind == StackKind.Dielectric);
            foreach (var s in stack.Take(last + 1).Skip(first))
                if (s.Kind == StackKind.Metal)
                {
                    if (metals.Contains(s.Name))
                        layers.Add(new StackLayer { Name = s.Name, Kind = StackKind.Metal });
                }
                else if (layers[^1].Kind == StackKind.Dielectric)
                    layers[^1].Thickness = PcbGeometry.Num(PcbGeometry.Parse(layers[^1].Thickness) + PcbGeometry.Parse(s.Thickness));
                else
                    layers.Add(new StackLayer { Name = s.Name, Kind = StackKind.Dielectric, Thickness = s.Thickness, EpsilonR = s.EpsilonR, LossTangent = s.LossTangent });
            if (layers.Any(l => l.Kind == StackKind.Dielectric))
                return layers;
            layers.Clear();
        }

        string each = PcbGeometry.Num(DefaultThickness / Math.Max(1, metals.Count - 1));
        for (int i = 0; i < metals.Count; i++)
        {
            layers.Add(new StackLayer { Name = metals[i], Kind = StackKind.Metal });
            if (i < metals.Count - 1 || metals.Count == 1)
                layers.Add(new StackLayer
                {
                    Name = metals.Count <= 2 ? "Substrate" : $"Dielectric{i + 1}", Kind = StackKind.Dielectric,
                    Thickness = each, EpsilonR = DefaultEpsilonR, LossTangent = DefaultLossTangent,
                });
        }
        return layers;
    }
}
