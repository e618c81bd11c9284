// Makes the data the core embeds beside its templates (002_AntennaCore/Templates): the trained
// models of the AI design, models/<key>.model.json (and .high.model.json for a dual band), and the
// guided tour's run, tour_wave.bin and the results stored in tour_printed_ifa.json. It is the
// library's own pipeline: TemplateDesigner.Samples over a spec's inputs, each sample simulated
// with openEMS, TemplateModel.Measure on its S11 and TemplateModel.Fit on the rows.
//
//   dotnet run --project tools/TemplateModels -- [--openems PATH] [--samples N] [--tour] [key ...]
//
// With no key and no --tour it makes everything. The runs are coarse (the Fast preset on a 1 mm
// grid) and use one thread each, as many at a time as the machine has cores.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AntennaCore.Design;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

var root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "AntennaStudio.slnx")))
    root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("AntennaStudio.slnx not found above the program");
var templates = Path.Combine(root, "002_AntennaCore", "Templates");
var exe = OpenEmsRunner.FindOpenEms() ?? Path.Combine(root, "stubs", "openems", "openEMS");
var samples = 20;
var keys = new List<string>();
var tour = false;
for (var i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--openems": exe = Path.GetFullPath(args[++i]); break;
        case "--samples": samples = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--tour": tour = true; break;
        default: keys.Add(args[i]); break;
    }
if (keys.Count == 0 && !tour) { keys.AddRange(DesignSpec.All.Keys); tour = true; }
var work = Directory.CreateTempSubdirectory("template-models").FullName;
Console.WriteLine($"openEMS: {exe}; work folder {work}");

foreach (var key in keys)
{
    var spec = DesignSpec.All[key];
    var template = AntennaProject.FromJson(File.ReadAllText(Path.Combine(templates, key + ".json")));
    var points = TemplateDesigner.Samples(spec, samples, seed: 1);
    var rows = new (Dictionary<string, double> v, double hz, double r, double s11)[points.Count];
    var high = new (Dictionary<string, double> v, double hz, double r, double s11)[points.Count];
    await Parallel.ForEachAsync(Enumerable.Range(0, points.Count), new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
        async (i, ct) =>
        {
            var p = template.Clone();
            var values = spec.FromFractions(points[i]);
            spec.Apply(p, values);
            var s = p.Simulation;
            // The Fast preset on a millimetre grid: the resonance within a few per cent, in seconds.
            s.ChoosePreset(SimulationPreset.Fast);
            (s.FineResolution, s.MinResolution) = (1, 0.4);
            (s.FStartGHz, s.FStopGHz, s.FrequencyPoints) = (spec.SweepLoGHz, spec.SweepHiGHz, 201);
            (s.CurrentDistribution, s.WaveField, s.Threads) = (false, false, 1);
            var built = GeometryBuilder.Build(p);
            if (!built.Success) throw new InvalidDataException($"{key} sample {i}: {string.Join("; ", built.Errors)}");
            var output = await new OpenEmsRunner(exe).RunAsync(built.Model!, s, Path.Combine(work, $"{key}_{i:00}"), null, ct);
            rows[i] = Row(spec, values, output.Results, false);
            if (spec.DualBand) high[i] = Row(spec, values, output.Results, true);
            Console.WriteLine($"{key} {i + 1}/{points.Count}: {rows[i].hz / 1e9:0.000} GHz, {rows[i].s11:0.0} dB"
                + (spec.DualBand ? $"; high band {high[i].hz / 1e9:0.000} GHz, {high[i].s11:0.0} dB" : ""));
        });
    Directory.CreateDirectory(Path.Combine(templates, "models"));
    Save(Fit(spec, rows), key + ".model.json");
    if (spec.DualBand) Save(Fit(spec, high), key + ".high.model.json");
}

if (tour)
{
    // The tour's example as it is saved, simulated with its own settings, the wave field included.
    var file = Path.Combine(templates, "tour_printed_ifa.json");
    var project = AntennaProject.FromJson(File.ReadAllText(file));
    var output = await new OpenEmsRunner(exe).RunAsync(GeometryBuilder.Build(project).Model!, project.Simulation,
        Path.Combine(work, "tour"), null, default);
    using (var stream = File.Create(Path.Combine(templates, "tour_wave.bin")))
        WaveField.Save(WaveField.Downsample(output.Wave!, 2), stream);
    var json = JsonNode.Parse(File.ReadAllText(file))!;
    json["Results"] = JsonSerializer.SerializeToNode(StoredResults.Capture(output.Results, output.FarField, output.Currents, null, "",
        project.DesignHash(), DateTime.UtcNow.Date), AntennaProject.JsonOptions);
    File.WriteAllText(file, json.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    var (hz, db, _, _) = output.Results.Resonance();
    Console.WriteLine($"tour: {hz / 1e9:0.000} GHz, {db:0.0} dB; wave field {output.Wave!.Nx}x{output.Wave.Ny}x{output.Wave.Nz}");
}
Directory.Delete(work, true);

// One sample's dip: in the low band, or the high band of a dual-band spec.
static (Dictionary<string, double> v, double hz, double r, double s11) Row(DesignSpec spec, Dictionary<string, double> values, PortResults results, bool high)
{
    var (lo, hi) = spec.BandHz(high);
    var (hz, r, s11) = TemplateModel.Measure(results, spec.DipDb, lo, hi);
    return (values, hz, r, s11);
}

// The model of all rows, with its error on each row left out of a model of the others.
static TemplateModel Fit(DesignSpec spec, (Dictionary<string, double> v, double hz, double r, double s11)[] rows)
{
    var trained = $"coarse openEMS runs, {DateTime.UtcNow:yyyy-MM-dd}";
    var errors = rows.Select((row, i) => 100 * Math.Abs(TemplateModel.Fit(spec, rows.Where((_, k) => k != i).ToList(), trained).Predict(row.v).Hz / row.hz - 1))
        .Order().ToList();
    var model = TemplateModel.Fit(spec, rows, trained);
    model.ErrorMedianPct = Math.Round(errors[errors.Count / 2], 2);
    model.Error90Pct = Math.Round(errors[(int)Math.Ceiling(0.9 * errors.Count) - 1], 2);
    return model;
}

void Save(TemplateModel model, string name)
{
    File.WriteAllText(Path.Combine(templates, "models", name), model.ToJson());
    Console.WriteLine($"models/{name}: {model.X.Count} runs, resonance within {model.ErrorMedianPct} % (median), {model.Error90Pct} % (9 in 10) on runs left out");
}
