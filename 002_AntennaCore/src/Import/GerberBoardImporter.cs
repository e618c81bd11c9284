/*
 * A Gerber set: the Gerber and drill files of one board, from a folder, a zip or a job file, each
 * with the role it plays. Roles come from the job file, else the file's own X2 attributes, else its
 * name (KiCad and Protel names). The layers window may change them before the set is imported.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>What a file of a Gerber set is used for.</summary>
public enum GerberRole { Ignore, Copper, Outline, PlatedDrill, Drill }

/// <summary>One file of a Gerber set.</summary>
public sealed class GerberFile
{
    public string Name { get; init; } = "";
    public string Text { get; init; } = "";
    public GerberRole Role { get; set; }
    /// <summary>Copper only: the place in the stack, 1 on top; the bottom layer has the largest.</summary>
    public int Order { get; set; }
}

/// <summary>The files of one board's Gerber set, with their roles.</summary>
public sealed class GerberSet
{
    public List<GerberFile> Files { get; } = [];
    /// <summary>The stackup of the job file, metal layers named Top, Inner1 ... Bottom; null without one.</summary>
    public List<StackLayer>? Stack { get; set; }

    /// <summary>Copper layer names in stack order: Top, Inner1 ..., Bottom.</summary>
    public static List<string> LayerNames(int count) =>
        Enumerable.Range(0, count).Select(i => i == 0 ? "Top" : i == count - 1 ? "Bottom" : $"Inner{i}").ToList();
}

/// <summary>Reads a Gerber set (Gerber RS-274X and Excellon drill files) into an antenna project.</summary>
public static class GerberBoardImporter
{
    public const int BottomOrder = 1000;

    /// <summary>Reads the files: given one by one, a folder, a zip, or the job file of a folder.</summary>
    public static GerberSet Read(List<string> paths)
    {
        var files = new List<(string Name, string Text)>();
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
                files.AddRange(Directory.GetFiles(path).Order().Select(f => (Path.GetFileName(f), File.ReadAllText(f))));
            else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(path);
                foreach (var e in zip.Entries.Where(e => e.Name != "").OrderBy(e => e.FullName))
                {
                    using var r = new StreamReader(e.Open());
                    files.Add((e.Name, r.ReadToEnd()));
                }
            }
            else if (path.EndsWith(".gbrjob", StringComparison.OrdinalIgnoreCase))
                files.AddRange(Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path))!).Order()
                    .Select(f => (Path.GetFileName(f), File.ReadAllText(f))));
            else
                files.Add((Path.GetFileName(path), File.ReadAllText(path)));
        }

        var set = new GerberSet();
        var jobRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, text) in files.Where(f => f.Name.EndsWith(".gbrjob", StringComparison.OrdinalIgnoreCase)))
            set.Stack = Job(text, jobRoles) ?? set.Stack;
        foreach (var (name, text) in files.Where(f => !f.Name.EndsWith(".gbrjob", StringComparison.OrdinalIgnoreCase)))
        {
            var (role, order) = Guess(name, text, jobRoles.GetValueOrDefault(name));
            set.Files.Add(new GerberFile { Name = name, Text = text, Role = role, Order = order });
        }
        if (!set.Files.Any(f => f.Role is GerberRole.Copper or GerberRole.Outline))
            throw new InvalidDataException($"{string.Join(", ", paths.Select(Path.GetFileName))} holds no Gerber copper or outline file.");
        return set;
    }

    /// <summary>The board's name: the job's, the zip's or the folder's, else what the file names share.</summary>
    public static string SuggestedName(List<string> paths)
    {
        if (paths.Count == 1)
        {
            string p = paths[0].TrimEnd('/', '\\');
            if (Directory.Exists(p))
                return Path.GetFileName(p);
            if (!File.Exists(p) || p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".gbrjob", StringComparison.OrdinalIgnoreCase))
                return Path.GetFileNameWithoutExtension(p);
        }
        var names = paths.Select(Path.GetFileNameWithoutExtension).ToList();
        string common = names.Aggregate((a, b) => new string(a.Zip(b).TakeWhile(c => c.First == c.Second).Select(c => c.First).ToArray()));
        common = common.TrimEnd('-', '_', '.', ' ');
        return common != "" ? common : "Gerber board";
    }

    /// <summary>The set imported with the design's frequency range.</summary>
    public static ImportResult Apply(GerberSet set, string name, double fStartGHz, double fStopGHz)
    {
        var result = Import(set, name);
        result.Project.Simulation.FStartGHz = fStartGHz;
        result.Project.Simulation.FStopGHz = fStopGHz;
        return result;
    }

    /// <summary>Draws every file by its role and builds the board.</summary>
    public static ImportResult Import(GerberSet set, string name)
    {
        var b = new BoardData { Stack = set.Stack };
        var copper = set.Files.Where(f => f.Role == GerberRole.Copper).OrderBy(f => f.Order).ToList();
        b.Layers.AddRange(GerberSet.LayerNames(copper.Count));
        for (int i = 0; i < copper.Count; i++)
        {
            var img = GerberReader.Read(copper[i].Text);
            b.Copper.Add(new CopperItem(b.Layers[i], img.Dark, false, copper[i].Name));
            foreach (var pad in img.Pads)
                b.AddPad(pad.Name, pad.Net, b.Layers[i], pad.At, pad.Function);
        }
        foreach (var f in set.Files.Where(f => f.Role == GerberRole.Outline))
            b.Outline.AddRange(GerberReader.Read(f.Text).Lines);
        foreach (var f in set.Files.Where(f => f.Role is GerberRole.PlatedDrill or GerberRole.Drill))
            foreach (var (at, d) in GerberReader.ReadDrill(f.Text))
                if (f.Role == GerberRole.Drill || b.Layers.Count < 2)
                    b.Drills.Add(PcbGeometry.Circle(at.x, at.y, d / 2));
                else
                    b.Vias.Add(("", at.x, at.y, d, b.Layers[0], b.Layers[^1]));
        return PcbImporter.Build(b, name, name);
    }

    /// <summary>Reads a job file: the role of each file it lists, and its stackup.</summary>
    private static List<StackLayer>? Job(string json, Dictionary<string, string> roles)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.TryGetProperty("FilesAttributes", out var files))
            foreach (var f in files.EnumerateArray())
                if (f.TryGetProperty("Path", out var p) && f.TryGetProperty("FileFunction", out var fn))
                    roles[Path.GetFileName(p.GetString() ?? "")] = fn.GetString() ?? "";
        if (!root.TryGetProperty("MaterialStackup", out var stack))
            return null;
        var layers = new List<StackLayer>();
        foreach (var l in stack.EnumerateArray())
        {
            string type = l.TryGetProperty("Type", out var t) ? t.GetString() ?? "" : "";
            string Num(string key) => l.TryGetProperty(key, out var v) ? PcbGeometry.Num(v.GetDouble()) : "";
            if (type == "Copper")
                layers.Add(new StackLayer { Kind = StackKind.Metal });
            else if (type == "Dielectric")
                layers.Add(new StackLayer
                {
                    Name = $"Dielectric{layers.Count(x => x.Kind == StackKind.Dielectric) + 1}", Kind = StackKind.Dielectric,
                    Thickness = Num("Thickness"), EpsilonR = Num("DielectricConstant") is { Length: > 0 } er ? er : "4.5",
                    LossTangent = Num("LossTangent") is { Length: > 0 } tan ? tan : "0.02",
                });
        }
        var names = GerberSet.LayerNames(layers.Count(l => l.Kind == StackKind.Metal));
        int k = 0;
        foreach (var l in layers.Where(l => l.Kind == StackKind.Metal))
            l.Name = names[k++];
        return layers;
    }

    /// <summary>A file's role, from the job's file function, its own X2 attribute, else its name.</summary>
    private static (GerberRole, int) Guess(string name, string text, string? function)
    {
        function ??= Regex.Match(text, @"TF\.FileFunction,([^*\r\n]+)").Groups[1].Value;
        var parts = function.Split(',');
        switch (parts[0])
        {
            case "Copper":
                int order = parts.Length > 1 && int.TryParse(parts[1].TrimStart('L'), out int n) ? n : 1;
                return (GerberRole.Copper, parts.Length > 2 && parts[2] == "Bot" ? BottomOrder : order);
            case "Profile":
                return (GerberRole.Outline, 0);
            case "Plated":
                return (GerberRole.PlatedDrill, 0);
            case "NonPlated":
                return (GerberRole.Drill, 0);
            case "":
                break;
            default:
                return (GerberRole.Ignore, 0);
        }
        string low = name.ToLowerInvariant(), ext = Path.GetExtension(low);
        bool drill = text.TrimStart().StartsWith("M48") || ext is ".drl" or ".xln" or ".exc";
        if (drill)
            return (low.Contains("npth") || low.Contains("non-plated") ? GerberRole.Drill : GerberRole.PlatedDrill, 0);
        if (low.Contains("f_cu") || low.Contains("f.cu") || ext is ".gtl" or ".cmp" or ".top")
            return (GerberRole.Copper, 1);
        if (low.Contains("b_cu") || low.Contains("b.cu") || ext is ".gbl" or ".sol" or ".bot")
            return (GerberRole.Copper, BottomOrder);
        var inner = Regex.Match(low, @"in(\d+)[_.]cu|\.g(?:p)?(\d+)$");
        if (inner.Success)
            return (GerberRole.Copper, 1 + int.Parse(inner.Groups[1].Success ? inner.Groups[1].Value : inner.Groups[2].Value));
        if (low.Contains("edge_cuts") || low.Contains("edge.cuts") || low.Contains("outline") || ext is ".gko" or ".gm1" or ".gml" or ".gm")
            return (GerberRole.Outline, 0);
        return (GerberRole.Ignore, 0);
    }
}
