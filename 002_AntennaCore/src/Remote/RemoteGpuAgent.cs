using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>
/// Spec is null when the job ended before its spec was fetched.
/// </summary>
public sealed record AgentJob(RemoteAgentJob Job, RemoteJobSpec Spec);

/// <summary>
/// The headless remote-GPU worker: registers with the server, takes the jobs addressed to this machine and runs
/// them on a local openEMS (GPU when it has one).
/// </summary>
public sealed class RemoteGpuAgent
{
    /// <summary>
    /// Keeps the version before any '+' suffix, or is empty without the attribute.
    /// </summary>
    public static readonly string Version = Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "";

    // Progress handler that runs the callbacks synchronously: IProgress posts to a synchronization context, and there is none here.
    private sealed class SyncProgress : IProgress<SimulationProgress>
    {
        private readonly Action<SimulationProgress> report;

        public SyncProgress(Action<SimulationProgress> report) => this.report = report;
        public void Report(SimulationProgress value) => report(value);
    }

    public (bool Gpu, string Detail) Engine { get; }

    public event Action<string>? Message;
    public event Action<AgentJob>? JobChanged;
    public event Action<SimulationProgress>? Progress;
    public event Action<AgentJob, string?, string, TimeSpan>? JobEnded;
    public event Action<bool>? Connection;
    private readonly AgentSettings settings;
    private readonly string openEmsExe;

    public RemoteGpuAgent(AgentSettings settings, string openEmsExe)
    {
        this.settings = settings;
        this.openEmsExe = openEmsExe;
        // The engine is chosen once per agent. Info and the CPU notice reuse this result.
        Engine = GpuEngine.Choose(openEmsExe, true, false);
    }

    public string Name => settings.Name != "" ? settings.Name : Environment.MachineName;

    public string Info => $"{Name}: {(Engine.Gpu ? "GPU " + Engine.Detail : "CPU (" + Engine.Detail + ")")}, agent {Version}";

    /// <summary>Poll the server until stopped, taking and running one job at a time.</summary>
    /// <remarks>
    /// Progress and the log are pushed on their own cadence while the openEMS runs.
    /// </remarks>
    public async Task RunAsync(CancellationToken stop)
    {
        using var api = new RemoteGpuApi(settings.Server, settings.Key);
        string work = Path.Combine(Path.GetTempPath(), "SelroRenAgent");
        // These flags make each notice show once per state, not on every poll.
        bool waitingSaid = false, cpuSaid = false;
        int failures = 0;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (!cpuSaid && !Engine.Gpu)
                {
                    Say("No GPU engine on this PC (" + Engine.Detail + "): the simulations run on the CPU.");
                    cpuSaid = true;
                }
                var job = await api.PollAsync(Info, stop);
                // failures only grows on connection errors, so this shows once per outage.
                if (failures > 0) Say("Connected to the server again.");
                failures = 0;
                Connection?.Invoke(true);
                if (job is null)
                {
                    if (!waitingSaid) { Say("Waiting for simulations..."); waitingSaid = true; }
                    // Cancelling here throws and ends the loop through the first catch.
                    await Task.Delay(TimeSpan.FromSeconds(3), stop);
                    continue;
                }
                waitingSaid = false;
                // Each job gets its own folder named after its token.
                await RunJobAsync(api, job, Path.Combine(work, job.Token), stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (RemoteGpuException ex)
            {
                Say("Server: " + ex.Message);
                waitingSaid = false;
                // Wait swallows cancellation. The loop condition then ends the run.
                await Wait(TimeSpan.FromSeconds(30), stop);
            }
            catch (HttpRequestException ex)
            {
                // Only the first failure is reported. The back-off grows by 5 s per failure (5,
                // 10, …) and is capped at 60 s from the 12th.
                if (failures++ == 0) Say("No connection to the server (" + ex.Message + "): trying again.");
                Connection?.Invoke(false);
                waitingSaid = false;
                await Wait(TimeSpan.FromSeconds(Math.Min(60, 5 * failures)), stop);
            }
        }
        Say("Stopped.");
    }

    private static async Task Wait(TimeSpan time, CancellationToken ct)
    {
        try { await Task.Delay(time, ct); } catch (OperationCanceledException) { }
    }

    private async Task RunJobAsync(RemoteGpuApi api, RemoteAgentJob job, string dir, CancellationToken stop)
    {
        Say("Job " + job.Token + ", " + GpuEngine.PreferCorners + GpuEngine.EvalIntervalFs + " fs: " + DescribeJob(job.Spec));
        // One sequential reporter for this job (progress + log rather than one request per line: the growth limit means the server forwards just the most recent ones anyway).
        var log = new StringBuilder();
        RemoteProgress? latest = null;
        var jobCts = CancellationTokenSource.CreateLinkedTokenSource(stop); // the server's stop ends just this job
        bool cancelledByUser = false;
        // A separate source ends the reporter without cancelling the job.
        var reportCts = CancellationTokenSource.CreateLinkedTokenSource(stop); // after the job, and when the agent stops too
#pragma warning disable CS4014
        // Fire and forget: pushes the drained log and latest state every second until reportCts is
        // cancelled.
        _ = Task.Run(async () =>
        {
            while (!reportCts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), reportCts.Token);
                    await SendProgressAsync(reportCts.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) when (ex is HttpRequestException or RemoteGpuException) { } // one failed push does not end the job
            }
        });
#pragma warning restore CS4014

        async Task SendProgressAsync(CancellationToken ct)
        {
            string logs;
            RemoteProgress? snapshot;
            // Draining under the lock sends each log line at most once, and the snapshot matches
            // the drained lines.
            lock (log) { logs = log.ToString(); log.Clear(); snapshot = latest; }
            // True means the server asked to stop. The check stops this from cancelling twice.
            if (await api.ProgressAsync(job.Token, snapshot, logs, ct) && !jobCts.IsCancellationRequested)
            {
                cancelledByUser = true; // the server's stop: an interruption, not a failure
                Say("  cancelled by the user");
                jobCts.Cancel();
            }
        }

        AgentJob? leaseHolder = null;
        var watch = Stopwatch.StartNew();
        string ended, detail;
        try
        {
            // Fetching the spec uses the agent's token, so a server stop cannot arrive before the
            // lease exists.
            JobChanged?.Invoke(new AgentJob(job, null!));
            leaseHolder = new AgentJob(job, await api.GetJobAsync(job.Token, stop));
            job = leaseHolder.Job;
            JobChanged?.Invoke(leaseHolder);
            await SendProgressAsync(jobCts.Token); // starts the watch AND hands it back, which can end the job without a solver run
            // A stop received before the run goes through the same "cancelled" path.
            if (jobCts.IsCancellationRequested) throw new OperationCanceledException(jobCts.Token);

            var simTask = OpenEmsRunner.RunAsync(job.Spec, openEmsExe, new SyncProgress(p =>
            {
                lock (log)
                {
                    if (p.LogLine is not null) log.Append(p.LogLine).Append('\n');
                    // Partial updates keep the previous state or load.
                    if (p.State is not null || p.Load is not null)
                        latest = new RemoteProgress { State = p.State ?? latest?.State, Load = p.Load ?? latest?.Load };
                }
                Progress?.Invoke(p);
            }), jobCts.Token);
            // One last push after the solver ends, whatever its outcome, with no token to cut it
            // short.
            var runWith = simTask.ContinueWith(_ => SendProgressAsync(CancellationToken.None));
            await Task.WhenAll(simTask, runWith);
            var artifacts = new Dictionary<string, string>();
            Directory.CreateDirectory(dir); // a third-party solver can remove WorkDir while it shuts down
            foreach (string name in simTask.Result.Files)
            {
                string src = Path.Combine(job.Spec.WorkDir, name);
                string dst = Path.Combine(dir, name);
                // Missing artifacts are skipped. Existing ones in the job folder are replaced.
                if (!File.Exists(src)) continue;
                File.Move(src, dst, overwrite: true);
                artifacts[name] = dst;
            }
            await api.ResultsAsync(job.Token, artifacts, stop);
            // simTask has completed here, so Result does not block.
            detail = simTask.Result.Summary;
            ended = "done";
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Checked first: when the agent stops during a user cancel, the job counts as stopped.
            ended = "stopped"; detail = "agent stopped";
        }
        catch (OperationCanceledException) when (cancelledByUser)
        {
            ended = "cancelled"; detail = "cancelled by the user";
        }
        catch (Exception ex) { ended = "failed"; detail = ex.Message; }
        finally
        {
            // The reporter stops before EndAsync, so no push follows the end report.
            reportCts.Cancel();
        }
        // leaseHolder is null when fetching the spec failed.
        JobEnded?.Invoke(leaseHolder ?? new AgentJob(job, null!), ended, detail, watch.Elapsed);
        // Sends the lines logged since the last drain, with the end state.
        try { await api.EndAsync(job.Token, ended, detail, log.ToString(), stop); }
        catch (OperationCanceledException) { } catch (Exception) { } // the server's own lease reclaims the job
        finally { reportCts.Dispose(); jobCts.Dispose(); }
    }

    private void Say(string text) => Message?.Invoke(text);

    private static string DescribeJob(RemoteJobSpec spec) =>
        $"{spec.CellCount / 1e6:0.00} M cells, {spec.Simulation.FStartGHz} to {spec.Simulation.FStopGHz} GHz" + (spec.Simulation.FarField ? ", far field" : "");
}
