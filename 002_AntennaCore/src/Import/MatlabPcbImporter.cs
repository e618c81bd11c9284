/*
 * openEMS MATLAB/Octave scripts (*.m). The script's statements are run by a small interpreter
 * (numbers, vectors and matrices, struct fields, indexing, the usual arithmetic and functions), and
 * the CSX calls it makes are recorded: materials, boxes, polygons, cylinders, ports and the
 * excitation. Flat metal becomes copper on a layer per height, dielectric boxes the substrate and
 * the board outline, standing metal cylinders vias, other solids volumes, ports feeds, and the
 * Gaussian excitation the frequency range. Blocks (for, if, while, function) are not run.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AntennaCore.Model;

namespace AntennaCore.Import;

/// <summary>Imports an openEMS MATLAB script as an antenna project.</summary>
public static class MatlabPcbImporter
{
    /// <summary>
    /// The regex check rejects scripts that call none of the CSX geometry functions before anything
    /// is run. The project is named after the file without its extension.
    /// </summary>
    public static ImportResult ImportFile(string path)
    {
        string file = Path.GetFileName(path), text = File.ReadAllText(path);
        if (!Regex.IsMatch(text, @"\b(InitCSX|AddBox|AddPolygon|AddLinPoly|AddCylinder)\s*\("))
            throw new InvalidDataException($"{file} is not an openEMS script: it builds no CSX geometry (InitCSX, AddBox, AddPolygon...).");
        var script = new CsxScript();
        script.Run(text);
        return script.Build(Path.GetFileNameWithoutExtension(path));
    }
}

/// <summary>A value of the script: a matrix of numbers (row-major), or a string.</summary>
internal sealed class MValue
{
    /// <summary>
    /// V holds Rows × Cols numbers row by row; a string value has Text set and V left empty.
    /// </summary>
    public int Rows, Cols;
    public double[] V = [];
    public string? Text;

    public static MValue Of(double v) => new() { Rows = 1, Cols = 1, V = [v] };
    /// <summary>
    /// An empty sequence gives a 0 by 0 value.
    /// </summary>
    public static MValue Row(IEnumerable<double> v) { var a = v.ToArray(); return new() { Rows = a.Length > 0 ? 1 : 0, Cols = a.Length, V = a }; }
    /// <summary>
    /// Throws InvalidDataException, which Run turns into a warning for the statement.
    /// </summary>
    public double S => V.Length > 0 ? V[0] : throw new InvalidDataException("an empty value where a number is needed");
    /// <summary>
    /// Reads past the end as 0, so a two-element point has z = 0.
    /// </summary>
    public double this[int i] => i < V.Length ? V[i] : 0;
}

/// <summary>
/// Runs a script statement by statement and records what it builds. Run splits the text with
/// Statements and hands each statement to Execute, whose Parser evaluates expressions and calls
/// back into Call and Variable. Call stores materials, primitives, the excitation and the grid unit
/// in the fields below. Build then reads only those records and the variables, so Run must come
/// first.
/// </summary>
internal sealed class CsxScript
{
    private readonly Dictionary<string, MValue> _vars = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by material name: whether it was added as metal, plus its epsilon and kappa, which
    /// stay 1 and 0 until set.
    /// </summary>
    private readonly Dictionary<string, (bool Metal, double Eps, double Kappa)> _materials = [];
    /// <summary>
    /// Every recorded CSX primitive and port in call order, with the material name (empty for
    /// ports) and all arguments as evaluated.
    /// </summary>
    private readonly List<(string Kind, string Name, MValue[] Args)> _prims = [];
    private readonly List<string> _warnings = [];
    /// <summary>
    /// NaN until SetGaussExcite is called; Build uses this to tell whether a frequency range was
    /// given.
    /// </summary>
    private double _f0 = double.NaN, _fc;
    private double _unit = double.NaN;

    public void Run(string text)
    {
        // The nesting depth of skipped blocks. Only the outermost block warns, and each end closes
        // one level.
        int depth = 0;
        foreach (var (line, stmt) in Statements(text))
        {
            string first = Regex.Match(stmt, @"^\w+").Value;
            if (first is "for" or "while" or "if" or "switch" or "function" or "try" or "parfor")
            {
                if (depth++ == 0)
                    _warnings.Add($"Line {line}: the {first} block is not run; what it draws is left out");
                continue;
            }
            if (first == "end" && depth > 0)
            {
                depth--;
                continue;
            }
            // Statements inside a skipped block, and commands that build no geometry, are passed
            // over.
            if (depth > 0 || first is "clear" or "close" or "clc" or "disp" or "figure" or "hold" or "plot" or "addpath" or "format")
                continue;
            // Only the exception types listed below become a warning naming the line and the first
            // 60 characters of the statement. The run then goes on with the next statement.
            try
            {
                Execute(stmt);
            }
            catch (Exception e) when (e is InvalidDataException or FormatException or IndexOutOfRangeException or KeyNotFoundException)
            {
                _warnings.Add($"Line {line}: {e.Message} (in \"{(stmt.Length > 60 ? stmt[..60] + "..." : stmt)}\")");
            }
        }
    }

    private void Execute(string stmt)
    {
        // The left side is either [a, b] or a name with optional .fields and an optional (index),
        // followed by one '=' that is not part of '=='. Anything else is evaluated only for its
        // calls, as in AddBox(CSX, ...).
        var m = Regex.Match(stmt, @"^\s*(\[[^\]=]*\]|[A-Za-z]\w*(?:\.\w+)*(?:\s*\([^=]*\))?)\s*=(?!=)(.*)$", RegexOptions.Singleline);
        if (!m.Success)
        {
            new Parser(this, stmt).Whole();
            return;
        }
        string target = m.Groups[1].Value.Trim();
        var value = new Parser(this, m.Groups[2].Value).Whole();
        if (target.StartsWith('['))
            target = target.Trim('[', ']').Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "~";
        var idx = Regex.Match(target, @"^([\w.]+)\s*\((.*)\)$");
        if (!idx.Success)
        {
            // Dotted names such as port.start are stored as one flat key, matching how Parser
            // reads a dotted identifier.
            _vars[target] = value;
            return;
        }
        // Indexed assignment: a(i) = v, a(i,j) = v, a(i,:) = row; the matrix grows as needed.
        string name = idx.Groups[1].Value;
        var old = _vars.GetValueOrDefault(name) ?? new MValue();
        var args = Parser.SplitArgs(idx.Groups[2].Value);
        // A single index is taken as a column of the first row.
        var rows = args.Count == 1 ? [1] : Index(args[0], old.Rows, value.Rows);
        var cols = args.Count == 1 ? Index(args[0], old.Cols, value.V.Length) : Index(args[1], old.Cols, value.Cols);
        // The matrix grows to hold the largest index. With old 1×2 [5 6], a(2,3) = 7 gives 2×3 [5
        // 6 0; 0 0 7].
        int nr = Math.Max(old.Rows, rows.Max()), nc = Math.Max(old.Cols, cols.Max());
        var grown = new MValue { Rows = nr, Cols = nc, V = new double[nr * nc] };
        // The old values are copied into the wider row stride, since nc may exceed old.Cols.
        for (int r = 0; r < old.Rows; r++)
            for (int c = 0; c < old.Cols; c++)
                grown.V[(r * nc) + c] = old.V[(r * old.Cols) + c];
        int k = 0;
        foreach (int r in rows)
            foreach (int c in cols)
                grown.V[((r - 1) * nc) + c - 1] = value.V.Length == 1 ? value.V[0] : value.V[k++];
        _vars[name] = grown;
    }

    /// <summary>
    /// ':' covers 1 up to the larger of the current size and the value's count, so a(:) = [1 2 3]
    /// on a new name gives three columns. Other indices are evaluated and rounded.
    /// </summary>
    private List<int> Index(string arg, int size, int count) =>
        arg.Trim() == ":" ? Enumerable.Range(1, Math.Max(size, count)).ToList()
            : new Parser(this, arg).Whole().V.Select(v => (int)Math.Round(v)).ToList();

    /// <summary>A call the script makes: CSX and FDTD set-up are recorded, the rest is arithmetic.</summary>
    internal MValue Call(string name, List<MValue> a)
    {
        // A missing number reads as 0 and a missing string as empty, so short argument lists do
        // not throw here.
        double N(int i) => i < a.Count ? a[i].S : 0;
        string T(int i) => i < a.Count ? a[i].Text ?? "" : "";
        switch (name)
        {
            case "physical_constants":
                // EPS0 is 1/(MUE0·c²) and Z0 is √(MUE0/EPS0), about 376.73 ohm.
                _vars["C0"] = _vars["c0"] = MValue.Of(299792458);
                _vars["MUE0"] = MValue.Of(4e-7 * Math.PI);
                _vars["EPS0"] = MValue.Of(1 / (_vars["MUE0"].S * 299792458 * 299792458));
                _vars["Z0"] = MValue.Of(Math.Sqrt(_vars["MUE0"].S / _vars["EPS0"].S));
                return MValue.Of(0);
            case "AddMetal":
                _materials[T(1)] = (true, 1, 0);
                // CSX calls return their first argument, so CSX = AddMetal(CSX, 'patch') leaves
                // CSX as it was.
                return a[0];
            case "AddConductingSheet":
                _materials[T(1)] = (true, 1, 0);
                return a[0];
            case "AddMaterial":
                _materials[T(1)] = (false, 1, 0);
                return a[0];
            case "SetMaterialProperty":
                {
                    // The tuple is a copy, so it is stored back below, and a material never added
                    // is made non-metal. Name/value pairs from argument 2 on are read; keys other
                    // than Epsilon and Kappa are ignored.
                    var mat = _materials.GetValueOrDefault(T(1), (false, 1, 0));
                    for (int i = 2; i + 1 < a.Count; i += 2)
                        if (T(i) == "Epsilon")
                            mat.Eps = N(i + 1);
                        else if (T(i) == "Kappa")
                            mat.Kappa = N(i + 1);
                    _materials[T(1)] = mat;
                    return a[0];
                }
            case "AddBox" or "AddPolygon" or "AddLinPoly" or "AddCylinder" or "AddSphere" or "AddCurve" or "AddWire" or "AddCylindricalShell":
                // Arguments are kept as given. For AddBox and AddCylinder, Build reads a[3] and
                // a[4] as start and stop, and a[5] as a cylinder's radius. For AddPolygon and
                // AddLinPoly, a[3] is the normal axis, a[4] the elevation, a[5] the 2×N points and
                // a[6] the extrusion length.
                _prims.Add((name, T(1), a.ToArray()));
                return a[0];
            case "AddLumpedPort" or "AddMSLPort":
                // Ports have no material, so the name slot is empty; Port reads their start and
                // stop from a[4] and a[5].
                _prims.Add((name, "", a.ToArray()));
                return a[0];
            case "SetGaussExcite":
                (_f0, _fc) = (N(1), N(2));
                return a[0];
            case "DefineRectGrid":
                // The second argument of DefineRectGrid is the unit in metres per script unit.
                _unit = N(1);
                return a[0];
            case "sqrt": return Map(a[0], Math.Sqrt);
            case "sin": return Map(a[0], Math.Sin);
            case "cos": return Map(a[0], Math.Cos);
            case "tan": return Map(a[0], Math.Tan);
            case "atan": return Map(a[0], Math.Atan);
            case "abs": return Map(a[0], Math.Abs);
            case "exp": return Map(a[0], Math.Exp);
            case "log": return Map(a[0], Math.Log);
            case "log10": return Map(a[0], Math.Log10);
            // Halves round away from zero, so round(-2.5) is -3.
            case "round": return Map(a[0], v => Math.Round(v, MidpointRounding.AwayFromZero));
            case "floor": return Map(a[0], Math.Floor);
            case "ceil": return Map(a[0], Math.Ceiling);
            case "atan2": return MValue.Of(Math.Atan2(N(0), N(1)));
            // A floored modulo: mod(-1, 3) is -1 - floor(-1/3)·3 = 2.
            case "mod": return MValue.Of(N(0) - (Math.Floor(N(0) / N(1)) * N(1)));
            // With two arguments both must be scalars; with one, the largest element of the whole
            // matrix is taken.
            case "max": return MValue.Of(a.Count > 1 ? Math.Max(N(0), N(1)) : a[0].V.Max());
            case "min": return MValue.Of(a.Count > 1 ? Math.Min(N(0), N(1)) : a[0].V.Min());
            case "sum": return MValue.Of(a[0].V.Sum());
            case "numel" or "length": return MValue.Of(a[0].V.Length);
            // linspace(0, 1, 5) gives 0, 0.25, 0.5, 0.75, 1. Max(1, n - 1) keeps n = 1 from
            // dividing by zero, giving just the start.
            case "linspace": return MValue.Row(Enumerable.Range(0, (int)N(2)).Select(i => N(0) + ((N(1) - N(0)) * i / Math.Max(1, N(2) - 1))));
            // zeros(n) is n by n and zeros(r, c) is r by c.
            case "zeros": return new MValue { Rows = (int)N(0), Cols = (int)(a.Count > 1 ? N(1) : N(0)), V = new double[(int)N(0) * (int)(a.Count > 1 ? N(1) : N(0))] };
            case "pi": return MValue.Of(Math.PI);
            default:
                return MValue.Of(0);                              // set-up, meshing, running and plotting: nothing to read
        }
    }

    /// <summary>
    /// Script variables win over the built-in names, so a script may redefine pi. null means
    /// unknown, which Parser takes as a call to a function of that name.
    /// </summary>
    internal MValue Variable(string name) => _vars.TryGetValue(name, out var v) ? v
        : name switch { "pi" => MValue.Of(Math.PI), "eps" => MValue.Of(2.220446049250313E-16), "inf" or "Inf" => MValue.Of(double.PositiveInfinity), "true" => MValue.Of(1), "false" => MValue.Of(0), _ => null! };

    /// <summary>
    /// Applies f to each element and keeps the shape.
    /// </summary>
    internal static MValue Map(MValue a, Func<double, double> f) => new() { Rows = a.Rows, Cols = a.Cols, V = a.V.Select(f).ToArray() };

    /// <summary>The recorded geometry as a project, in mm.</summary>
    public ImportResult Build(string name)
    {
        var result = new ImportResult { Project = new AntennaProject { Name = name } };
        var p = result.Project;
        var warn = result.Warnings;
        warn.AddRange(_warnings);
        // The unit comes from DefineRectGrid, else a variable named unit, else 1e-3. This makes k
        // 1 for millimetres and 0.001 for micrometres.
        double unit = !double.IsNaN(_unit) ? _unit : _vars.TryGetValue("unit", out var u) ? u.S : 1e-3;
        double k = unit * 1000;                                   // script units → mm
        // Materials never added count as non-metal.
        bool Metal(string n) => _materials.TryGetValue(n, out var m) && m.Metal;
        // FlatZ counts a box as flat by its z extent in mm. An AddPolygon or AddLinPoly counts as
        // flat at its elevation when its normal is 2, whatever its extrusion length.
        const double Flat = 1e-6;                                 // mm: thinner than this is a sheet
        // The height of flat metal: a box thinner than Flat, or a polygon in a z plane; null for the rest.
        double? FlatZ(string kind, MValue[] a) => kind == "AddBox" && Math.Abs(a[3][2] - a[4][2]) * k < Flat ? a[3][2] * k
            : kind is "AddPolygon" or "AddLinPoly" && (int)a[3].S == 2 ? a[4].S * k : null;

        // Metal layers: the heights of flat metal, top first.
        var heights = new List<double>();
        // Heights closer than 1e-6 mm are merged into one layer.
        void Height(double z) { if (!heights.Any(h => Math.Abs(h - z) < 1e-6)) heights.Add(z); }
        foreach (var (kind, prop, a) in _prims.Where(q => Metal(q.Name)))
            if (FlatZ(kind, a) is double z)
                Height(z);
        // Sorted top first, so the first name from LayerNames goes to the highest metal.
        heights = heights.OrderByDescending(h => h).ToList();
        var layers = GerberSet.LayerNames(heights.Count);
        // Any z maps to the layer of the nearest metal height: with heights 1.6 and 0, z = 1.5 is
        // on the first layer. The result is null when there is no metal.
        string? LayerAt(double z) => heights.Count == 0 ? null : layers[heights.IndexOf(heights.MinBy(h => Math.Abs(h - z)))];
        // Starts at the lowest metal and is lowered in the loop below to the lowest dielectric
        // used; volume heights are measured from it.
        double bottom = heights.Count > 0 ? heights.Min() : 0;

        // Dielectrics: boxes (and z-extruded polygons) of a non-metal material.
        var dielectrics = new List<(double Z0, double Z1, double Eps, double Kappa, ShapeDef Outline)>();
        // Only boxes and AddLinPoly shapes of non-metal material count as dielectric. A LinPoly
        // counts only with normal 2, spanning its elevation to elevation plus length, which may be
        // negative.
        foreach (var (kind, prop, a) in _prims.Where(q => !Metal(q.Name) && q.Kind is "AddBox" or "AddLinPoly"))
        {
            var mat = _materials.GetValueOrDefault(prop, (false, 1, 0));
            if (kind == "AddBox")
            {
                double z0 = Math.Min(a[3][2], a[4][2]) * k, z1 = Math.Max(a[3][2], a[4][2]) * k;
                // The dielectric's footprint is its rectangle in the xy plane, on the board layer.
                dielectrics.Add((z0, z1, mat.Eps, mat.Kappa, Rectangle(ShapeDef.BoardLayer, a[3], a[4], k)));
            }
            else if ((int)a[3].S == 2)
                dielectrics.Add((Math.Min(a[4].S, a[4].S + a[6].S) * k, Math.Max(a[4].S, a[4].S + a[6].S) * k, mat.Eps, mat.Kappa,
                    Polygon(ShapeDef.BoardLayer, a[5], k)));
        }
        // Losses are converted at f0, or at 2.45 GHz when there is no excitation.
        double f = double.IsNaN(_f0) ? 2.45e9 : _f0;
        // tanδ = κ / (2π f ε0 εr), rounded to six places. κ = 0.05 S/m and εr = 4.3 at 2.45 GHz
        // give about 0.0853.
        string Tan(double eps, double kappa) => PcbGeometry.Num(kappa <= 0 ? 0 : Math.Round(kappa / (2 * Math.PI * f * 8.854187817e-12 * eps), 6));

        // Metal layers top down, each with the dielectric under it: up to the next layer, or down to
        // the lowest dielectric under the last one. Where no dielectric fills a gap, it is air.
        if (heights.Count > 0)
            p.Stackup.Clear();
        else
            warn.Add("The script has no flat metal: there is no copper layer");
        // Heights 1.6 and 0 with a dielectric box from 0 to 1.6 give metal, Substrate 1.6 thick,
        // metal. Nothing starts below z = 0, so no dielectric follows the last layer. The name
        // Substrate is used only with at most two metal layers.
        for (int i = 0; i < heights.Count; i++)
        {
            p.Stackup.Add(new StackLayer { Name = layers[i], Kind = StackKind.Metal });
            double top = heights[i];
            // The last layer reaches down to the lowest dielectric that starts below it. This is
            // NaN when there is none, and then no dielectric is added under it.
            double low = i + 1 < heights.Count ? heights[i + 1]
                : dielectrics.Where(d => d.Z0 < top - 1e-9).Select(d => d.Z0).DefaultIfEmpty(double.NaN).Min();
            if (double.IsNaN(low))
                continue;
            // The dielectric at the gap's mid-height is used, the highest εr winning where several
            // overlap. Finding none leaves the default tuple, whose null Outline marks air with εr
            // 1 and tangent 0.
            var d = dielectrics.Where(d => d.Z0 <= (top + low) / 2 && d.Z1 >= (top + low) / 2).OrderByDescending(d => d.Eps).FirstOrDefault();
            p.Stackup.Add(new StackLayer
            {
                Name = heights.Count <= 2 ? "Substrate" : $"Dielectric{i + 1}", Kind = StackKind.Dielectric,
                Thickness = PcbGeometry.Num(top - low), EpsilonR = PcbGeometry.Num(d.Outline == null ? 1 : d.Eps),
                LossTangent = d.Outline == null ? "0" : Tan(d.Eps, d.Kappa),
            });
            bottom = Math.Min(bottom, low);
        }

        // The board outline is the substrate: the largest dielectric.
        var board = dielectrics.OrderByDescending(d => Area(d.Outline)).Select(d => d.Outline).FirstOrDefault();
        if (board != null)
            p.Shapes.Add(board);
        else
            warn.Add("The script has no substrate: the board has no outline");

        var names = new Dictionary<string, int>();
        // Repeated names get a counter (patch, patch_2, patch_3), and blank ones become Shape.
        string Unique(string n)
        {
            n = string.IsNullOrWhiteSpace(n) ? "Shape" : n;
            int c = names[n] = names.GetValueOrDefault(n) + 1;
            return c == 1 ? n : $"{n}_{c}";
        }
        int port = 0;
        // A second pass in recorded order. Ports are numbered from 1, and non-metal solids,
        // handled above, are skipped. Metal becomes a shape, a via, a volume or a warning, tried
        // in that order.
        foreach (var (kind, prop, a) in _prims)
        {
            if (kind is "AddLumpedPort" or "AddMSLPort")
            {
                Port(p, kind, a, k, LayerAt, ++port);
                continue;
            }
            if (!Metal(prop))
                continue;
            // Flat metal becomes a shape on the nearest layer. A cylinder with the same x and y at
            // both ends, whose ends fall on two different layers, becomes a via of diameter 2r.
            if (FlatZ(kind, a) is double z)
                p.Shapes.Add(Named(kind == "AddBox" ? Rectangle(LayerAt(z)!, a[3], a[4], k) : Polygon(LayerAt(z)!, a[5], k), Unique(prop)));
            else if (kind == "AddCylinder" && Math.Abs(a[3][0] - a[4][0]) < 1e-12 && Math.Abs(a[3][1] - a[4][1]) < 1e-12
                     && heights.Count > 1 && LayerAt(Math.Max(a[3][2], a[4][2]) * k) != LayerAt(Math.Min(a[3][2], a[4][2]) * k))
                p.Vias.Add(new ViaDef
                {
                    Name = Unique(prop), X = PcbGeometry.Num(a[3][0] * k), Y = PcbGeometry.Num(a[3][1] * k),
                    FromLayer = LayerAt(Math.Max(a[3][2], a[4][2]) * k)!, ToLayer = LayerAt(Math.Min(a[3][2], a[4][2]) * k)!,
                    Diameter = PcbGeometry.Num(2 * a[5].S * k),
                });
            else if (kind is "AddBox" or "AddCylinder")
            {
                // Other metal boxes and cylinders become metal volumes built from their two
                // corners, in mm.
                double x0 = Math.Min(a[3][0], a[4][0]) * k, x1 = Math.Max(a[3][0], a[4][0]) * k, y0 = Math.Min(a[3][1], a[4][1]) * k,
                    y1 = Math.Max(a[3][1], a[4][1]) * k, z0 = Math.Min(a[3][2], a[4][2]) * k, z1 = Math.Max(a[3][2], a[4][2]) * k;
                bool cyl = kind == "AddCylinder";
                // A cylinder's axis is z when its ends differ in z, else x, else y; boxes always
                // use z.
                int axis = cyl ? (z1 - z0 > 1e-9 ? 2 : x1 - x0 > 1e-9 ? 0 : 1) : 2;
                double d = cyl ? 2 * a[5].S * k : 0;
                // For a z cylinder or a box, Z is the lower end; for an x or y cylinder it is the
                // centre line less the radius, both measured from bottom. A box from z 1.6 to 5
                // with bottom 0 gets Z 1.6 and Height 3.4.
                p.Volumes.Add(new VolumeDef
                {
                    Name = Unique(prop), Shape = cyl ? VolumeShape.Cylinder : VolumeShape.Box, Material = VolumeMaterial.Metal,
                    Axis = cyl ? "XYZ"[axis].ToString() : null,
                    X = PcbGeometry.Num((x0 + x1) / 2), Y = PcbGeometry.Num((y0 + y1) / 2),
                    Z = PcbGeometry.Num((axis == 2 ? z0 : z0 - (d / 2)) - bottom),
                    Length = PcbGeometry.Num(cyl ? d : x1 - x0), Width = PcbGeometry.Num(cyl ? d : y1 - y0),
                    Height = PcbGeometry.Num(!cyl || axis == 2 ? z1 - z0 : axis == 0 ? x1 - x0 : y1 - y0),
                });
            }
            else
                warn.Add($"{kind} of {prop} is left out: only boxes, polygons and cylinders are imported");
        }
        if (port == 0)
            warn.Add("The script has no lumped or microstrip port: place the feed by hand");

        if (!double.IsNaN(_f0))
        {
            // The range is f0 ± fc in GHz, with the start kept at 0 or above: f0 = 2.45 GHz and fc
            // = 1 GHz give 1.45 to 3.45.
            p.Simulation.FStartGHz = Math.Round(Math.Max(0, _f0 - _fc) / 1e9, 6);
            p.Simulation.FStopGHz = Math.Round((_f0 + _fc) / 1e9, 6);
        }
        else
            warn.Add("The script sets no Gaussian excitation: the frequency range is the default one");
        return result;
    }

    /// <summary>A port: along z a vertical feed between the layers at its ends; along x or y an in-plane feed across it.</summary>
    private static void Port(AntennaProject p, string kind, MValue[] a, double k, Func<double, string?> layerAt, int n)
    {
        MValue s = a[4], e = a[5];
        double x0 = s[0] * k, y0 = s[1] * k, z0 = s[2] * k, x1 = e[0] * k, y1 = e[1] * k, z1 = e[2] * k;
        // Lumped ports carry R in a[3] and microstrip ports start at 50 ohm. A Feed_R name/value
        // pair after the direction overrides either.
        double r = kind == "AddLumpedPort" ? a[3].S : 50;
        for (int i = 6; i + 1 < a.Length; i++)
            if (a[i].Text == "Feed_R")
                r = a[i + 1].S;
        // A lumped port's direction is a vector or an axis number; a microstrip port's excitation runs along z.
        var dir = kind == "AddMSLPort" ? [0, 0, 1.0] : a.Length > 6 && a[6].V.Length == 3 ? a[6].V : [0, 0, 1.0];
        // A lumped port's scalar direction is the axis number itself (0 x, 1 y, 2 z). Otherwise
        // the axis is the first non-zero component of dir, such as 0 for [1 0 0].
        int axis = kind == "AddLumpedPort" && a.Length > 6 && a[6].V.Length == 1 ? (int)a[6].S : Array.FindIndex(dir, v => v != 0);
        // The first feed is Feed, the next Feed2, Feed3 and so on.
        var feed = new FeedDef { Name = n == 1 ? "Feed" : $"Feed{n}", Impedance = PcbGeometry.Num(r) };
        if (axis == 2)
        {
            // A microstrip port feeds at its start, across the strip.
            bool alongX = Math.Abs(x1 - x0) >= Math.Abs(y1 - y0);
            feed.Mode = FeedMode.Vertical;
            // A microstrip port sits at the start coordinate along its longer horizontal side and
            // at the centre across it; a lumped port sits at the centre.
            feed.X = PcbGeometry.Num(kind == "AddMSLPort" && alongX ? x0 : (x0 + x1) / 2);
            feed.Y = PcbGeometry.Num(kind == "AddMSLPort" && !alongX ? y0 : (y0 + y1) / 2);
            // The feed runs from the layer nearest the upper end down to the one nearest the lower
            // end.
            feed.Layer = layerAt(Math.Max(z0, z1)) ?? "";
            feed.ToLayer = layerAt(Math.Min(z0, z1)) ?? "";
        }
        else
        {
            feed.Mode = FeedMode.InPlane;
            // The in-plane feed goes from start to stop along its axis and stays on the centre
            // line across it. Its layer is the one nearest mid-height.
            feed.X = PcbGeometry.Num(axis == 0 ? x0 : (x0 + x1) / 2);
            feed.Y = PcbGeometry.Num(axis == 1 ? y0 : (y0 + y1) / 2);
            feed.X2 = PcbGeometry.Num(axis == 0 ? x1 : (x0 + x1) / 2);
            feed.Y2 = PcbGeometry.Num(axis == 1 ? y1 : (y0 + y1) / 2);
            feed.Layer = layerAt((z0 + z1) / 2) ?? "";
        }
        p.Feeds.Add(feed);
    }

    /// <summary>
    /// Gives the rectangle's centre and absolute side lengths in the xy plane, scaled to mm. Its
    /// name starts as the layer, and Named replaces it.
    /// </summary>
    private static ShapeDef Rectangle(string layer, MValue a, MValue b, double k) => new()
    {
        Name = layer, Layer = layer, Kind = ShapeKind.Rectangle,
        X = PcbGeometry.Num((a[0] + b[0]) / 2 * k), Y = PcbGeometry.Num((a[1] + b[1]) / 2 * k),
        Length = PcbGeometry.Num(Math.Abs(b[0] - a[0]) * k), Width = PcbGeometry.Num(Math.Abs(b[1] - a[1]) * k),
    };

    /// <summary>A polygon from a 2×N matrix of points (x in the first row).</summary>
    private static ShapeDef Polygon(string layer, MValue pts, double k) => new()
    {
        Name = layer, Layer = layer, Kind = ShapeKind.Polygon,
        Points = string.Join("; ", Enumerable.Range(0, pts.Cols).Select(c =>
            PcbGeometry.Num(pts.V[c] * k) + ", " + PcbGeometry.Num(pts.V[pts.Cols + c] * k))),
    };

    private static ShapeDef Named(ShapeDef s, string name)
    {
        s.Name = name;
        return s;
    }

    /// <summary>
    /// Reads back the strings written by Rectangle and Polygon. Polygon area comes from Clipper and
    /// is made positive whatever the winding.
    /// </summary>
    private static double Area(ShapeDef s) => s.Kind == ShapeKind.Rectangle
        ? PcbGeometry.Snap(double.Parse(s.Length, CultureInfo.InvariantCulture) * double.Parse(s.Width, CultureInfo.InvariantCulture))
        : Math.Abs(Clipper2Lib.Clipper.Area(new Clipper2Lib.PathD(s.Points.Split(';').Select(q => q.Split(','))
            .Select(q => new Clipper2Lib.PointD(double.Parse(q[0], CultureInfo.InvariantCulture), double.Parse(q[1], CultureInfo.InvariantCulture))))));

    /// <summary>The statements of a script with their line numbers: comments and continuations taken out.</summary>
    private static IEnumerable<(int Line, string Text)> Statements(string text)
    {
        // depth counts open brackets, so separators inside them do not end a statement; start is
        // the line on which the current statement began.
        var sb = new StringBuilder();
        int depth = 0, line = 1, start = 1;
        bool str = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Inside a quoted string every character is copied, so % and ; there are kept.
            if (str)
            {
                sb.Append(c);
                if (c == '\'')
                    str = false;
                continue;
            }
            // '%' starts a comment anywhere outside a string, '#' only outside brackets. The
            // newline is left to end the statement.
            if (c == '%' || (c == '#' && depth == 0))
            {
                while (i + 1 < text.Length && text[i + 1] != '\n')
                    i++;
                continue;
            }
            // "..." drops the rest of the line and its newline, counts the line, and joins the
            // next line with a space.
            if (c == '.' && i + 2 < text.Length && text[i + 1] == '.' && text[i + 2] == '.')
            {
                while (i < text.Length && text[i] != '\n')
                    i++;
                line++;
                sb.Append(' ');
                continue;
            }
            // A quote opens a string only at the start or after a space, comma, ;, = or opening
            // bracket. After a name or ')' it is a transpose, so x' and disp('a') are both read
            // right.
            if (c == '\'' && (sb.Length == 0 || " ,;=([{\t".Contains(sb[^1])))
                str = true;
            if (c is '(' or '[' or '{')
                depth++;
            else if (c is ')' or ']' or '}')
                depth = Math.Max(0, depth - 1);
            if (c == '\n')
                line++;
            // Outside brackets, ';', newline and ',' end a statement. Commas in a statement that
            // starts with for, if or while do not, so the header stays in one piece.
            if (depth == 0 && (c is ';' or '\n' || (c == ',' && !Regex.IsMatch(sb.ToString(), @"^\s*(for|if|while)\b"))))
            {
                if (sb.ToString().Trim() is { Length: > 0 } s)
                    yield return (start, s);
                sb.Clear();
                start = line;
                continue;
            }
            // A line break inside brackets starts a new matrix row.
            sb.Append(c == '\n' ? ';' : c == '\r' ? ' ' : c);
        }
        if (sb.ToString().Trim() is { Length: > 0 } last)
            yield return (start, last);
    }

    /// <summary>Expressions: numbers, strings, matrices, variables, calls and indexing, with MATLAB's operators.</summary>
    private sealed class Parser(CsxScript s, string text)
    {
        private int _pos;
        private int _matrix;

        /// <summary>
        /// Parses one expression and requires the whole text to be used, so trailing text raises an
        /// error rather than being ignored.
        /// </summary>
        public MValue Whole()
        {
            var v = Expr();
            Skip();
            if (_pos < text.Length)
                throw new InvalidDataException($"cannot read '{text[_pos..].Trim()}'");
            return v;
        }

        /// <summary>
        /// Splits at top-level commas only, skipping strings and nested brackets: "i, f(1,2)" gives
        /// "i" and " f(1,2)".
        /// </summary>
        public static List<string> SplitArgs(string t)
        {
            var list = new List<string>();
            int depth = 0, from = 0;
            bool str = false;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == '\'')
                    str = !str;
                else if (!str && t[i] is '(' or '[' or '{')
                    depth++;
                else if (!str && t[i] is ')' or ']' or '}')
                    depth--;
                else if (!str && depth == 0 && t[i] == ',')
                {
                    list.Add(t[from..i]);
                    from = i + 1;
                }
            }
            list.Add(t[from..]);
            return list;
        }

            private void Skip()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos]))
                _pos++;
        }

        /// <summary>
        /// Skips whitespace first, so _pos then points at the operator.
        /// </summary>
        private bool Peek(string op)
        {
            Skip();
            return string.CompareOrdinal(text, _pos, op, 0, op.Length) == 0;
        }

        /// <summary>In a matrix, "a -b" is two elements and "a - b" one.</summary>
        private bool Binary(string op)
        {
            if (!Peek(op))
                return false;
            bool spaced = _pos > 0 && char.IsWhiteSpace(text[_pos - 1]);
            // Returning false leaves _pos on the operator, so the caller ends the element there
            // and Matrix reads the sign again as the start of the next element.
            if (_matrix > 0 && spaced && _pos + op.Length < text.Length && !char.IsWhiteSpace(text[_pos + op.Length]))
                return false;
            _pos += op.Length;
            return true;
        }

        private MValue Expr()
        {
            var v = Add();
            // Ranges are read only outside matrix brackets, and ':=' is not a range.
            if (_matrix == 0 && Peek(":") && !Peek(":="))
            {
                _pos++;
                var b = Add();
                MValue step = MValue.Of(1);
                if (Peek(":"))
                {
                    _pos++;
                    (step, b) = (b, Add());
                }
                var list = new List<double>();
                // The range is inclusive with a 1e-12 margin, so 0:0.1:0.3 gives four values
                // despite rounding; a negative step counts down.
                for (double x = v.S; step.S > 0 ? x <= b.S + 1e-12 : x >= b.S - 1e-12; x += step.S)
                    list.Add(x);
                return MValue.Row(list);
            }
            return v;
        }

        private MValue Add()
        {
            var v = Mul();
            // Left-associative: 1 - 2 - 3 is -4.
            while (true)
                if (Binary("+"))
                    v = Op(v, Mul(), (a, b) => a + b);
                else if (Binary("-"))
                    v = Op(v, Mul(), (a, b) => a - b);
                else
                    return v;
        }

        private MValue Mul()
        {
            var v = Unary();
            while (true)
                if (Binary(".*") || Binary("*"))
                    v = Op(v, Unary(), (a, b) => a * b);
                else if (Binary("./") || Binary("/"))
                    v = Op(v, Unary(), (a, b) => a / b);
                else
                    return v;
        }

        private MValue Unary()
        {
            Skip();
            // Unary minus binds looser than '^', so -2^2 is -4.
            if (Peek("-"))
            {
                _pos++;
                return Map(Unary(), x => -x);
            }
            if (Peek("+"))
                _pos++;
            return Power();
        }

        private MValue Power()
        {
            var v = Postfix();
            if (Binary(".^") || Binary("^"))
            {
                // The exponent is read through Unary, so 2^-1 is 0.5.
                var e = Unary();
                return Op(v, e, Math.Pow);
            }
            return v;
        }

        private MValue Postfix()
        {
            var v = Primary();
            // A transpose: a quote right after a value.
            while (_pos < text.Length && text[_pos] == '\'')
            {
                _pos++;
                var t = new MValue { Rows = v.Cols, Cols = v.Rows, V = new double[v.V.Length] };
                for (int r = 0; r < v.Rows; r++)
                    for (int c = 0; c < v.Cols; c++)
                        t.V[(c * v.Rows) + r] = v.V[(r * v.Cols) + c];
                v = t;
            }
            return v;
        }

        private MValue Primary()
        {
            Skip();
            if (_pos >= text.Length)
                throw new InvalidDataException("an expression ends too early");
            char c = text[_pos];
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < text.Length && char.IsDigit(text[_pos + 1])))
            {
                // Reads forms such as 3, 3., .5 and 1e-3.
                var m = Regex.Match(text[_pos..], @"^(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
                _pos += m.Length;
                return MValue.Of(double.Parse(m.Value, CultureInfo.InvariantCulture));
            }
            if (c == '\'' || c == '"')
            {
                // Strings run to the next quote of the same kind, with no escapes.
                int end = text.IndexOf(c, _pos + 1);
                var v = new MValue { Text = text[(_pos + 1)..end] };
                _pos = end + 1;
                return v;
            }
            if (c == '(')
            {
                _pos++;
                // Parentheses reset the matrix count, so in [(a -b) c] the -b is a subtraction.
                int saved = _matrix;
                _matrix = 0;
                var v = Expr();
                _matrix = saved;
                Expect(')');
                return v;
            }
            if (c is '[' or '{')
                return Matrix(c == '[' ? ']' : '}');
            // Identifiers may contain dots, so s.a is looked up as the flat key Execute stored.
            var id = Regex.Match(text[_pos..], @"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)*");
            if (!id.Success)
                throw new InvalidDataException($"cannot read '{text[_pos..].Trim()}'");
            _pos += id.Length;
            string name = id.Value;
            var value = s.Variable(name);
            // In a matrix, "a (1)" is two elements and only "a(1)" is a call or an index; outside
            // one, spaces before '(' are allowed.
            if (!(_pos < text.Length && text[_pos] == '(' || (_matrix == 0 && Peek("("))))
                return value ?? (name is "physical_constants" or "InitCSX" or "InitFDTD" ? s.Call(name, [])
                    : throw new InvalidDataException($"'{name}' is not defined"));
            Skip();
            _pos++;
            var args = new List<MValue>();
            int outer = _matrix;
            _matrix = 0;
            while (!Peek(")"))
            {
                Skip();
                // A lone ':' argument means a whole dimension, and only when a variable is being
                // indexed.
                if (value != null && Peek(":") && (text[(_pos + 1)..].TrimStart().StartsWith(',') || text[(_pos + 1)..].TrimStart().StartsWith(')')))
                {
                    _pos++;
                    args.Add(new MValue { Text = ":" });
                }
                else
                    args.Add(Expr());
                if (Peek(","))
                    _pos++;
            }
            _matrix = outer;
            _pos++;
            // An unknown name with arguments is a function call.
            if (value == null)
                return s.Call(name, args);
            // Indexing, 1-based: v(i), v(i,j), v(:,j).
            List<int> Ix(MValue a, int size) => a.Text == ":" ? Enumerable.Range(1, size).ToList() : a.V.Select(x => (int)Math.Round(x)).ToList();
            // A single index runs over V in row order, so for [1 2; 3 4], v(2) is 2, and the
            // result is always a row.
            if (args.Count == 1)
                return MValue.Row(Ix(args[0], value.V.Length).Select(i => value.V[i - 1]));
            // Two indices pick rows × columns: for [1 2; 3 4], v(:, 2) is the 2×1 column [2; 4].
            // Any further indices are ignored.
            var rows = Ix(args[0], value.Rows);
            var cols = Ix(args[1], value.Cols);
            return new MValue { Rows = rows.Count, Cols = cols.Count, V = rows.SelectMany(r => cols.Select(q => value.V[((r - 1) * value.Cols) + q - 1])).ToArray() };
        }

        /// <summary>[a b; c d]: elements joined into rows, rows stacked.</summary>
        private MValue Matrix(char close)
        {
            // _matrix is raised so Binary and Expr apply the matrix spacing rules until the
            // closing bracket.
            _pos++;
            _matrix++;
            var rows = new List<List<MValue>> { new() };
            while (true)
            {
                Skip();
                if (_pos >= text.Length)
                    throw new InvalidDataException("a matrix is not closed");
                if (text[_pos] == close)
                {
                    _pos++;
                    break;
                }
                if (text[_pos] == ',')
                    _pos++;
                else if (text[_pos] == ';')
                {
                    _pos++;
                    rows.Add([]);
                }
                else
                    rows[^1].Add(Expr());
            }
            _matrix--;
            var full = rows.Where(r => r.Count > 0).ToList();
            // A [...] made only of strings concatenates them, so ['ab' 'cd'] is 'abcd'.
            if (full.Count > 0 && full.All(r => r.All(e => e.Text != null)) && close == ']')
                return new MValue { Text = string.Concat(full.SelectMany(r => r).Select(e => e.Text)) };
            var strings = full.SelectMany(r => r).Where(e => e.Text != null).ToList();
            if (strings.Count > 0)
                return strings[0];                               // a cell of names, as for boundary conditions
            // Each row is joined side by side, one sub-row per row of its tallest element, and the
            // sub-rows of all rows are stacked. [[1;2] [3;4]] gives the rows [1 3] and [2 4]. Cols
            // is the width of the first.
            var lines = full.Select(r => (Rows: r.Max(e => e.Rows), V: Enumerable.Range(0, r.Max(e => e.Rows))
                .Select(i => r.SelectMany(e => e.V.Skip(i * e.Cols).Take(e.Cols)).ToArray()).ToList())).ToList();
            var all = lines.SelectMany(l => l.V).ToList();
            int cols = all.Count > 0 ? all[0].Length : 0;
            // [] gives a 0 by 0 value.
            return new MValue { Rows = all.Count, Cols = cols, V = all.SelectMany(x => x).ToArray() };
        }

        private void Expect(char c)
        {
            Skip();
            if (_pos >= text.Length || text[_pos] != c)
                throw new InvalidDataException($"'{c}' expected");
            _pos++;
        }

        /// <summary>
        /// A scalar is applied to every element of the other side and keeps its shape, so [1 2 3] +
        /// 1 is [2 3 4]. Otherwise the element counts must match, and the result takes a's shape.
        /// </summary>
        private static MValue Op(MValue a, MValue b, Func<double, double, double> f)
        {
            if (a.V.Length == 1)
                return new MValue { Rows = b.Rows, Cols = b.Cols, V = b.V.Select(x => f(a.V[0], x)).ToArray() };
            if (b.V.Length == 1)
                return new MValue { Rows = a.Rows, Cols = a.Cols, V = a.V.Select(x => f(x, b.V[0])).ToArray() };
            if (a.V.Length != b.V.Length)
                throw new InvalidDataException("the sizes do not match");
            return new MValue { Rows = a.Rows, Cols = a.Cols, V = a.V.Zip(b.V, f).ToArray() };
        }
    }
}
