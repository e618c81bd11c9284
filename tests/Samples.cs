using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using Microsoft.AspNetCore.Builder;

namespace AntennaCore.Tests;

/// <summary>The projects and set-up the test projects share; each of them compiles this file.</summary>
public static class Samples
{
    /// <summary>The solver stand-in stubs/openems/openEMS, from a test's output folder.</summary>
    public static readonly string OpenEms = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/openems/openEMS"));

    /// <summary>The services stand-in stubs/WebServices, started on a free port of this machine (its Urls.First()) with these further arguments.</summary>
    public static WebApplication StartServices(params string[] args)
    {
        var server = WebServices.Program.Build(["--urls", "http://127.0.0.1:0", .. args]);
        server.StartAsync().Wait();
        return server;
    }

    /// <summary>A path of this name in a new temporary folder.</summary>
    public static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    /// <summary>A printed monopole: a 30 x 40 mm board, ground on the bottom half, an 18 mm strip on top fed down to it.</summary>
    public static AntennaProject Monopole()
    {
        var p = new AntennaProject { Name = "Monopole" };
        p.Parameters.Add(new Parameter { Name = "arm", Expression = "18" });
        p.Shapes.Add(new ShapeDef { Name = "Board", Kind = ShapeKind.Rectangle, Layer = ShapeDef.BoardLayer, X = "15", Y = "20", Length = "30", Width = "40" });
        p.Shapes.Add(new ShapeDef { Name = "Ground", Kind = ShapeKind.Rectangle, Layer = "Bottom", X = "15", Y = "10", Length = "30", Width = "20" });
        p.Shapes.Add(new ShapeDef { Name = "Arm", Kind = ShapeKind.Rectangle, Layer = "Top", X = "15", Y = "19 + arm / 2", Length = "2", Width = "arm" });
        p.Feeds.Add(new FeedDef { Name = "Feed", Mode = FeedMode.Vertical, Layer = "Top", ToLayer = "Bottom", X = "15", Y = "19.5" });
        p.Simulation.FStartGHz = 2; p.Simulation.FStopGHz = 4;
        return p;
    }

    /// <summary>A 9 mm arm over a 20 x 15 mm ground with coarse settings: a run takes seconds.</summary>
    public static AntennaProject Tiny()
    {
        var p = new AntennaProject { Name = "Tiny", Stackup = AntennaProject.TwoLayerStackup("0.8", "2.2", "0") };
        p.Shapes.Add(new ShapeDef { Name = "Board", Layer = ShapeDef.BoardLayer, Length = "20", Width = "30" });
        p.Shapes.Add(new ShapeDef { Name = "Ground", Y = "-7.5", Length = "20", Width = "15" });
        p.Shapes.Add(new ShapeDef { Name = "Arm", Y = "5.5", Length = "1", Width = "9" });
        p.Feeds.Add(new FeedDef { Mode = FeedMode.InPlane, X2 = "0", Y2 = "1" });
        p.Simulation = new SimulationSettings { FStartGHz = 4, FStopGHz = 8, FrequencyPoints = 81, FineResolution = 2, MinResolution = 0.5,
            SubstrateCells = 1, GradingRatio = 1.5, MaxTimesteps = 1500, EndCriteriaDb = -30, Threads = 1, WaveField = true, FarFieldStepDeg = 10 };
        return p;
    }

    /// <summary>The tiny project, without its wave and current dumps (and with tweak's settings), sent from a designer through the relay at server.</summary>
    public static Task<SimulationOutput> SendTiny(string server, string key, Action<SimulationSettings>? tweak = null,
        IProgress<SimulationProgress>? progress = null, CancellationToken ct = default)
    {
        var p = Tiny();
        (p.Simulation.WaveField, p.Simulation.CurrentDistribution) = (false, false);
        tweak?.Invoke(p.Simulation);
        return new RemoteGpuRunner(server, key).RunAsync(GeometryBuilder.Build(p).Model!, p.Simulation, Directory.CreateTempSubdirectory().FullName, p.Name, progress, ct, p);
    }
}
