#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace AntennaCore.Tuning;

/// <summary>The project's numeric constants, the way the tuner wants them.</summary>
public static class ProjectTuning
{
    /// <summary>A constant parameter's value. Null when the parameter is missing, non-numeric,
    /// or driven by a formula, there is nothing for the tuner to set that way.</summary>
    public static double? ConstantValue(AntennaCore.Model.AntennaProject project, string name)
    {
        var param = project.Parameters.FirstOrDefault(p => p.Name == name);
        // Only a plain number counts: a formula such as "2*L" fails to parse and gives null. The
        // invariant culture makes a decimal point read the same on every machine.
        return param != null && double.TryParse(param.Expression.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>The lower and upper limit for one constant: its own min/max units when they
    /// parse as numbers, the given fraction of its value either side when they do not (a "5 mm"
    /// limit cannot take part in a numeric sweep).</summary>
    public static (double Lo, double Hi) Bounds(AntennaCore.Model.AntennaProject project, string name, double fraction)
    {
        var p = project.Parameters.First(x => x.Name == name);
        // A parameter that is not a plain number has a basis of 0, so any limit that does not
        // parse collapses to 0.
        double basis = ConstantValue(project, name) ?? 0;
        double lo = double.TryParse(p.Min, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : basis - fraction * Math.Abs(basis);
        double hi = double.TryParse(p.Max, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var b) ? b : basis + fraction * Math.Abs(basis);
        // Min and max entered the wrong way round still yield Lo <= Hi.
        return (Math.Min(lo, hi), Math.Max(lo, hi));
    }

    /// <summary>Set the constants to the chosen values, rounded the way they read best. Every
    /// expression that uses one of them picks the change up on the next build.</summary>
    public static void Apply(AntennaCore.Model.AntennaProject project, IReadOnlyDictionary<string, double> values)
    {
        foreach (var (name, value) in values)
            if (project.Parameters.FirstOrDefault(p => p.Name == name) is { } p)
                p.Expression = (Math.Round(value, 4) + 0.0).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A tuning score for solving the project in openEMS. When one set of
    /// values does not build into a model it raises <see cref="TunerLimitException"/>.</summary>
    public static TuneEvaluator Evaluator(AntennaCore.Model.AntennaProject project, string openEmsExe,
        string folder, Action<AntennaCore.Model.SimulationSettings> preset,
        IProgress<AntennaCore.OpenEms.SimulationProgress>? progress = null, bool useGpu = true) =>
        Evaluator(project, Local(openEmsExe, useGpu), folder, preset, progress);

    /// <summary>A tuning score that solves through a <see cref="TuneSimulator"/>: this
    /// machine's own openEMS, or a GPU server. The score, the sweep, the limits and the
    /// progress are the same in both; only where the run happens differs.</summary>
    public static TuneEvaluator Evaluator(AntennaCore.Model.AntennaProject project,
        TuneSimulator simulate, string folder, Action<AntennaCore.Model.SimulationSettings> preset,
        IProgress<AntennaCore.OpenEms.SimulationProgress>? progress = null) =>
        new(async (values, run, ct) =>
        {
            // Apply and the preset both change the project they are given, so each run works on a
            // clone.
            var copy = project.Clone();
            Apply(copy, values);
            // The preset runs before the two lines below, so it cannot switch the far field or the
            // current distribution back on.
            preset(copy.Simulation);
            // The tuner has no use for a far-field pattern or a current distribution,
            // so neither is computed in its runs.
            copy.Simulation.FarField = false;
            copy.Simulation.CurrentDistribution = false;
            var built = AntennaCore.Geometry.GeometryBuilder.Build(copy);
            // Only the first three build errors go into the message.
            if (!built.Success)
                throw new TunerLimitException(
                    "The model has errors with " +
                    string.Join(", ", values.Select(kv => $"{kv.Key} = {kv.Value:0.###}")) + ": " +
                    string.Join("; ", built.Errors.Take(3)));
            // Each run gets its own folder: run 7 writes to run_07.
            return (await simulate(copy, run, built.Model, copy.Simulation,
                System.IO.Path.Combine(folder, $"run_{run:00}"), progress, ct)).Results;
        });

    /// <summary>Simulate in openEMS on this machine.</summary>
    public static TuneSimulator Local(string openEmsExe, bool useGpu) =>
        (copy, run, model, simulation, dir, progress, ct) =>
            new AntennaCore.OpenEms.OpenEmsRunner(openEmsExe) { UseGpu = useGpu }
                .RunAsync(model, simulation, dir, progress, ct);

    /// <summary>Simulate on a GPU server.</summary>
    public static TuneSimulator Remote(string server, string key) =>
        (copy, run, model, simulation, dir, progress, ct) =>
            new AntennaCore.Remote.RemoteGpuRunner(server, key)
                .RunAsync(model, simulation, dir, $"{copy.Name} (tune run {run})", progress, ct, copy);
}
