using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

// Placeholder until the remote-GPU issue writes the runner: only the members ProjectTuning names.
public sealed class RemoteGpuRunner(string server, string key)
{
    public Task<SimulationOutput> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir, string jobName,
        IProgress<SimulationProgress>? progress, CancellationToken ct, AntennaProject project) =>
        throw new NotSupportedException($"Remote runs on {server} are not written yet.");
}
