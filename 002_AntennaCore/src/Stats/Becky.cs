using System;
using System.Text.Json;
using AntennaCore.Geometry;
using AntennaCore.Licensing;
using AntennaCore.Model;

namespace AntennaCore.Stats;

/// <summary>Usage statistics sent with each run: the size of the model and of its mesh, and the settings.</summary>
public static class Becky
{
    /// <summary>Sends the run's figures; an upload that does not arrive is dropped.</summary>
    public static void Upload(EvaluatedModel? model, SimulationSettings sim, string project, string preset,
        int? lines = null, double? boxW = null, double? boxH = null)
    {
        var run = new
        {
            Project = project, Preset = preset, Online.Version, Machine = MachineId.Current(),
            Layers = model?.Layers.Count, Shapes = model?.Shapes.Count, Feeds = model?.Feeds.Count,
            Vias = model?.Vias.Count, Volumes = model?.Volumes.Count,
            Lines = lines, BoxW = boxW, BoxH = boxH, Simulation = sim,
        };
        try { Online.Send("/uploads", JsonSerializer.Serialize(run), "application/json"); }
        catch (Exception e) when (Online.Unreachable(e)) { }
    }
}
