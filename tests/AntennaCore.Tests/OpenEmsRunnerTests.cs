using System.Diagnostics;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Tests;

/// <summary>Simulations of a tiny printed monopole with the real solver, through the stand-in in stubs/openems.</summary>
public class OpenEmsRunnerTests
{
    sealed class Sync(Action<SimulationProgress> report) : IProgress<SimulationProgress>
    {
        public void Report(SimulationProgress value) => report(value);
    }

    /// <summary>A 9 mm arm over a 20 x 15 mm ground, with a speck the mesh misses and a patch on the ground.</summary>
    static (EvaluatedModel Model, SimulationSettings Sim) Monopole()
    {
        var p = Samples.Tiny();
        p.Shapes.Add(new ShapeDef { Name = "Speck", X = "-7.3", Y = "-7.3", Length = "0.2", Width = "0.2" });
        p.Shapes.Add(new ShapeDef { Name = "Patch", X = "5", Y = "-5", Length = "3", Width = "3" });
        return (GeometryBuilder.Build(p).Model!, p.Simulation);
    }

    [Fact]
    public async Task RunGivesResultsThatLoadBack()
    {
        var (model, sim) = Monopole();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var unused = new List<(string, string)>();
        var output = await new OpenEmsRunner(Samples.OpenEms) { UseGpu = true }.RunAsync(model, sim, dir,
            new Sync(p => { if (MeshCoverage.ParseWarning(p.LogLine ?? "") is { } w) unused.Add(w); }), default);

        var (hz, db, _, _) = output.Results.Resonance();
        Assert.InRange(hz, 4.5e9, 7.5e9);
        Assert.True(db < -10, $"S11 {db} dB at {hz} Hz");
        Assert.InRange(output.FarField!.PeakGain().GainDbi, 1, 6);
        Assert.InRange(output.FarField.Efficiency, 0.8, 1.05);
        Assert.True(output.Currents!.Layers.Single(l => l.Layer == "Top").J.Cast<double>().Max() > 0);
        Assert.True(output.Wave!.MaxAmplitude > 0);

        // The copper openEMS drops is the speck; the patch under the ground is dropped but simulated.
        Assert.Equal([("Box", "metal_Top"), ("Box", "metal_Top")], unused);
        Assert.Equal(["Speck False", "Patch True"], MeshCoverage.Find(model, output.Mesh).Select(u => $"{u.Name} {u.Covered}"));

        // Loading the folder gives the same results, and the far field again from its dumps.
        Assert.Equal(output.Results.S11dB, OpenEmsRunner.LoadResults(model, sim, dir, 1).S11dB);
        File.Delete(Path.Combine(dir, Nf2ff.ResultFile));
        var again = await OpenEmsRunner.ComputeFarFieldAsync(Samples.OpenEms, sim, dir, null, default);
        Assert.Equal(output.FarField.PeakGain(), again.PeakGain());
    }

    /// <summary>The solver processes (the stand-in and the real one) working in a folder, with their states.</summary>
    static List<char> Solvers(string dir) =>
        [.. Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)).Select(d =>
        {
            try { return new DirectoryInfo(d + "/cwd").LinkTarget == dir && File.ReadAllText(d + "/comm").Trim() == "openEMS" ? File.ReadAllText(d + "/stat") : null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }).OfType<string>().Select(stat => stat[stat.LastIndexOf(')') + 2])];

    [Fact]
    public async Task PauseAndCancelStopTheSolver()
    {
        var (model, sim) = Monopole();
        sim.MaxTimesteps = 1000000;
        sim.EndCriteriaDb = -300;
        var dir = Directory.CreateTempSubdirectory().FullName;
        var runner = new OpenEmsRunner(Samples.OpenEms);
        Assert.False(runner.SetPaused(true));
        var stepping = new TaskCompletionSource();
        using var cts = new CancellationTokenSource();
        var run = runner.RunAsync(model, sim, dir, new Sync(p => { if (p.State?.Phase == SimulationPhase.Excitation) stepping.TrySetResult(); }), cts.Token);
        await stepping.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(runner.SetPaused(true));
        await Task.Delay(300);
        Assert.Equal("TT", string.Concat(Solvers(dir)));
        Assert.True(runner.SetPaused(false));
        await Task.Delay(300);
        Assert.DoesNotContain('T', Solvers(dir));
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Empty(Solvers(dir));
    }

    [Fact]
    public void PrepareWritesAModelOpenEmsAccepts()
    {
        var (model, sim) = Monopole();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var mesh = OpenEmsRunner.Prepare(model, sim, dir);
        using var p = Process.Start(new ProcessStartInfo(Samples.OpenEms, [OpenEmsModelWriter.ModelFileName, "--no-simulation"]) { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        var log = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Read and set up (0.0.35 answers --no-simulation with exit code 1).
        Assert.Contains($"size: {mesh.X.Length}x{mesh.Y.Length}x{mesh.Z.Length} -->", log);
    }
}
