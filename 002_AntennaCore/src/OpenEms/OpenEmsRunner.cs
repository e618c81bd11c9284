using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.OpenEms;

// Placeholder until the simulation issue writes the runner: only the members ProjectTuning names.
public sealed class OpenEmsRunner(string exe)
{
    public string Exe { get; } = exe;
    public bool UseGpu { get; init; }

    public Task<SimulationOutput> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir,
        IProgress<SimulationProgress>? progress, CancellationToken ct) =>
        throw new NotSupportedException("The openEMS runner is not written yet.");
}
