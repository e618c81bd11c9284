using System.Diagnostics;
using AntennaCore.Remote;

namespace AntennaCore.OpenEms;

/// <summary>The agent's side: a job sent from a designer on another PC.</summary>
public sealed partial class OpenEmsRunner
{
    /// <summary>What an agent's run leaves: the solver's closing line and the files the designer reads back.</summary>
    public sealed record RemoteRun(string Summary, IReadOnlyList<string> Files);

    /// <summary>
    /// Runs the designer's model in the job's folder on this PC's engine (the GPU when the build has
    /// one), then nf2ff when the job asks for the far field: the designer has no solver of its own to
    /// run it. A cancel kills the solver.
    /// </summary>
    public static async Task<RemoteRun> RunAsync(RemoteJobSpec spec, string exe, IProgress<SimulationProgress> progress, CancellationToken ct)
    {
        var sim = spec.Simulation;
        var estimator = new ProgressEstimator(sim.EndCriteriaDb, sim.MaxTimesteps);
        var clock = Stopwatch.StartNew();
        void Report(string? line) => progress.Report(new SimulationProgress { LogLine = line, State = estimator.Snapshot(clock.Elapsed.TotalSeconds) });

        string summary = "openEMS finished";
        int code = await RunProgramAsync(exe, EngineArgs(GpuEngine.Choose(exe, true, false), sim), spec.WorkDir, line =>
        {
            lock (estimator)
            {
                estimator.Line(line, clock.Elapsed.TotalSeconds);
                // openEMS closes with "Time for N iterations with M cells : T sec".
                if (line.StartsWith("Time for", StringComparison.Ordinal)) summary = line.Trim();
                Report(line);
            }
        }, null, ct);
        if (code != 0)
            throw new InvalidOperationException($"openEMS stopped with exit code {code}");

        if (sim.FarField && Nf2ff.HasDumps(spec.WorkDir))
        {
            estimator.Enter(SimulationPhase.FarField);
            Report(null);
            try { await ComputeFarFieldAsync(exe, sim, spec.WorkDir, progress, ct); }
            catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                Report("Far field not computed: " + e.Message);
            }
        }
        estimator.Enter(SimulationPhase.Finished);
        Report(null);
        // Everything the run wrote but the raw far-field dumps, which are large and already transformed.
        string[] inputs = [OpenEmsModelWriter.ModelFileName, RemoteJobSpec.FileName, RemoteJobSpec.ProjectFileName, "nf2ff.xml"];
        return new RemoteRun(summary, [.. Directory.GetFiles(spec.WorkDir).Select(f => Path.GetFileName(f))
            .Where(n => !inputs.Contains(n) && !n.StartsWith("nf2ff_", StringComparison.Ordinal))]);
    }
}

public static partial class GpuEngine
{
    /// <summary>
    /// How a GPU engine checks the energy for the end criterion, named in the agent's job log: "corners "
    /// when it samples the domain's corners first, and the simulated time between two checks. This
    /// openEMS has no GPU engine (its CPU engine checks the whole grid with each status line), so both
    /// stay empty.
    /// </summary>
    public static string PreferCorners { get; set; } = "";
    public static double EvalIntervalFs { get; set; }
}
