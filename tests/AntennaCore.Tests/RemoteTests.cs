/*
 * Runs the remote path end to end in-process. A designer-side send goes to relay services hosted
 * for each test, a RemoteGpuAgent on this machine takes the job and runs the solver, and the
 * results come back. The constructor saves agent settings naming the relay and solver under a
 * temporary settings path. StartAgent exports a user key, loads those settings and runs the agent
 * in the background until Dispose cancels _stop and stops the server.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AntennaCore.Licensing;
using AntennaCore.OpenEms;
using AntennaCore.Remote;

namespace AntennaCore.Tests;

/// <summary>Remote runs: RemoteGpuRunner -> the relay in stubs/WebServices, hosted here -> RemoteGpuAgent -> the real solver.</summary>
public sealed class RemoteTests : IDisposable
{
    readonly Microsoft.AspNetCore.Builder.WebApplication _server = Samples.StartServices();
    /// <summary>
    /// Cancelled in Dispose to end each agent that StartAgent started; their tasks are never
    /// awaited.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    readonly string _url;

    public RemoteTests()
    {
        _url = _server.Urls.First();
        Environment.SetEnvironmentVariable("SELROREN_AGENT_SETTINGS", Samples.Temp("agent.json"));
        new AgentSettings { Server = _url, OpenEms = Samples.OpenEms }.Save();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _server.StopAsync().Wait();
    }

    /// <summary>This PC's agent, paired with the relay and running, and a user key for a designer.</summary>
    async Task<(RemoteGpuAgent Agent, string UserKey)> StartAgent()
    {
        var text = await AgentPairing.ExportUserKeyAsync(default);
        var agent = new RemoteGpuAgent(AgentSettings.Load(), Samples.OpenEms);
        _ = Task.Run(() => agent.RunAsync(_stop.Token));
        // The exported text holds the user key after "Key: "; the group takes the run of non-space
        // characters that follows.
        return (agent, Regex.Match(text, "Key: (\\S+)").Groups[1].Value);
    }

    [Fact]
    public async Task RemoteRunComesBackAsS11WithItsDip()
    {
        var (agent, key) = await StartAgent();
        var seen = new List<string>();
        agent.JobChanged += j => seen.Add(j.Spec?.Project?.Name ?? "none");
        agent.JobEnded += (_, status, _, _) => seen.Add(status!);
        var output = await Samples.SendTiny(_url, key);

        var (hz, db, _, _) = output.Results.Resonance();
        Assert.InRange(hz, 4.5e9, 7.5e9);
        Assert.True(db < -10, $"S11 {db} dB at {hz} Hz");
        Assert.True(output.FarField!.PeakGain().GainDbi > 0);
        // JobChanged fires once with no job before the Tiny job, and then JobEnded reports done.
        Assert.Equal(["none", "Tiny", "done"], seen);
    }

    [Fact]
    public async Task StopFromTheDesignerEndsTheAgentsRunAsCancelled()
    {
        var (agent, key) = await StartAgent();
        var ended = new TaskCompletionSource<string>();
        agent.JobEnded += (_, status, _, _) => ended.TrySetResult(status!);
        using var cts = new CancellationTokenSource();
        // The designer's token is cancelled as soon as the solver starts stepping; with a million
        // steps and a -300 dB end criterion, the run is not expected to end on its own first.
        var run = Samples.SendTiny(_url, key, s => (s.MaxTimesteps, s.EndCriteriaDb) = (1000000, -300), new Progress<SimulationProgress>(p => { if (p.State?.Phase == SimulationPhase.Excitation) cts.Cancel(); }), cts.Token);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal("cancelled", await ended.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task WrongKeyIsRefusedWithTheServersMessage()
    {
        var e = await Assert.ThrowsAsync<RemoteGpuException>(() => Samples.SendTiny(_url, "lwu_0"));
        Assert.Contains("key is not known", e.Message);
    }

    [Fact]
    public async Task UnreachableServerGivesTheOfflineError()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // Takes a free port from the OS and releases it, so nothing should be listening there.
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The designer's Offline advice is for an HttpRequestException with no status code.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => Samples.SendTiny($"127.0.0.1:{port}", "lwu_0"));
        Assert.Null(e.StatusCode);
    }

    [Fact]
    public async Task PairingGivesAnAgentKeyOfTheFormTheAgentChecks()
    {
        var settings = AgentSettings.Load();
        Assert.True(await AgentPairing.EnsurePairedAsync(settings, default));
        Assert.Matches("^lwg_[a-f0-9]{40}$", AgentSettings.Load().Key);
        // Reloading shows that the agent key was saved; the owner marks a trial on this machine's
        // id.
        Assert.Equal("trial:" + MachineId.Current(), settings.Owner);
    }
}
