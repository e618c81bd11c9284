using System.Net.Http;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>
/// Runs a simulation on a remote PC through the GPU server: writes the model here as for a local run,
/// sends it, follows the agent's progress and log, and builds the results from the files it sends
/// back. A cancel asks the server to stop the run.
/// </summary>
public sealed class RemoteGpuRunner(string server, string key)
{
    public async Task<SimulationOutput> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir, string jobName,
        IProgress<SimulationProgress>? progress, CancellationToken ct, AntennaProject? project = null)
    {
        var mesh = OpenEmsRunner.Prepare(model, settings, dir);
        OpenEmsRunner.DeleteFieldFiles(dir);
        var files = new Dictionary<string, string>
        {
            [OpenEmsModelWriter.ModelFileName] = Path.Combine(dir, OpenEmsModelWriter.ModelFileName),
            [RemoteJobSpec.FileName] = Path.Combine(dir, RemoteJobSpec.FileName),
        };
        File.WriteAllText(files[RemoteJobSpec.FileName], RemoteGpuApi.Write(new RemoteJobSpec { Name = jobName, Simulation = settings, CellCount = mesh.CellCount }));
        if (project is not null)
            RemoteProjectCopy.ForAgent(project, model).Save(files[RemoteJobSpec.ProjectFileName] = Path.Combine(dir, RemoteJobSpec.ProjectFileName));

        using var api = new RemoteGpuApi(server, key);
        string token = await api.SubmitAsync(files, ct);
        RemoteJobStatus status;
        int logged = 0;
        try
        {
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                status = await api.StatusAsync(token, logged, ct);
                logged = status.LogCount;
                foreach (var line in status.Log) progress?.Report(new SimulationProgress { LogLine = line });
                if (status.Progress is { } p) progress?.Report(new SimulationProgress { State = p.State, Load = p.Load });
            } while (status.Status is "queued" or "assigned" or "running");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The stop is sent on its own: the cancelled token would cut it short.
            try { await api.CancelAsync(token, CancellationToken.None); }
            catch (Exception e) when (e is HttpRequestException or RemoteGpuException) { }
            throw;
        }
        if (status.Status == "cancelled") throw new OperationCanceledException(status.Detail, ct);
        if (status.Status != "done") throw new RemoteGpuException("The remote PC could not simulate: " + status.Detail);

        await api.DownloadResultsAsync(token, dir, ct);
        return Collect(model, settings, dir, mesh);
    }

    /// <summary>The results in the folder the agent's files came back to, as a local run gives them.</summary>
    private static SimulationOutput Collect(EvaluatedModel model, SimulationSettings sim, string dir, Mesh mesh)
    {
        FarFieldResult? farField = null;
        string? farFieldError = sim.FarField ? null : OpenEmsRunner.FarFieldOff;
        if (sim.FarField)
            try { farField = Nf2ff.Read(dir, OpenEmsModelWriter.VoltageProbeName(1), OpenEmsModelWriter.CurrentProbeName(1)); }
            catch (Exception e) when (e is IOException or InvalidDataException) { farFieldError = "The remote PC sent no far field: " + e.Message; }
        var (currents, currentsError) = sim.CurrentDistribution ? OpenEmsRunner.ReadCurrents(dir, model) : default;
        return new SimulationOutput
        {
            Directory = dir, Mesh = mesh, Results = OpenEmsRunner.LoadResults(model, sim, dir, 1),
            FarField = farField, FarFieldError = farFieldError, Currents = currents, CurrentsError = currentsError,
            Wave = sim.WaveField && WaveField.HasDump(dir) ? WaveField.Read(dir) : null,
        };
    }
}
