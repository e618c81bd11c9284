using AntennaCore.OpenEms;
using AntennaCore.Remote;
using AntennaCore.Tests;
using AntennaDesigner;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace AntennaAgentApp.Tests;

/// <summary>The agent's window as App makes it, on the headless platform, against the relay stand-in hosted here.</summary>
public sealed class AgentWindowTests : IDisposable
{
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(App));
    readonly Microsoft.AspNetCore.Builder.WebApplication _relay = Samples.StartServices();
    readonly List<string> _status = [];
    string Url => _relay.Urls.First();

    public AgentWindowTests()
    {
        Environment.SetEnvironmentVariable("SELROREN_AGENT_SETTINGS", Samples.Temp("agent.json"));
    }

    public void Dispose() => _relay.StopAsync().Wait();

    static void Ui(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None).GetAwaiter().GetResult();

    static T First<T>(ILogical root, Func<T, bool>? match = null) => root.GetLogicalDescendants().OfType<T>().First(c => match?.Invoke(c) ?? true);

    static void Click(ILogical root, string text) => First<Button>(root, b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 1200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    string Status => _status.LastOrDefault() ?? "";

    /// <summary>The window with its settings filled in (a key the relay paired, its address, the solver) and Start pressed; the user key a designer sends with.</summary>
    async Task<(MainWindow W, string UserKey)> Started(string? key = null)
    {
        var (agentKey, _) = await RemoteGpuApi.PairAsync(Url, "test-pc", null, "test", default);
        using var api = new RemoteGpuApi(Url, agentKey);
        var w = new MainWindow(new ClassicDesktopStyleApplicationLifetime());
        w.StatusChanged += _status.Add;
        w.Show();
        var fields = w.GetLogicalDescendants().OfType<TextBox>().ToList(); // key, name, openEMS, server
        (fields[0].Text, fields[2].Text, fields[3].Text) = (key ?? agentKey, Samples.OpenEms, Url);
        Click(w, "Start");
        return (w, await api.UserKeyAsync("2026-01-01", default));
    }

    /// <summary>The tiny project, sent from a designer to run the given steps, without far field and dumps.</summary>
    static Task<SimulationOutput> Send(string server, string key, int steps, CancellationToken ct = default) =>
        Samples.SendTiny(server, key, s => (s.FrequencyPoints, s.MaxTimesteps, s.EndCriteriaDb, s.FarField) = (41, steps, -300, false), null, ct);

    static List<string> Drawn(MainWindow w) => First<GeometryView>(w).Inside(new(-50, -50), new(50, 50)).shapes;

    [Fact]
    public void StartWaitsOnTheRelay() => Ui(async () =>
    {
        var (w, _) = await Started();
        await Until(() => Status.EndsWith("Waiting for simulations"));
        Assert.True(File.Exists(AgentSettings.FilePath));
        Assert.False(First<TextBox>(w).IsEnabled);
        Click(w, "Stop");
    });

    [Fact]
    public void AJobShowsWithItsPictureAndProgressThenLandsInTheHistoryAsDone() => Ui(async () =>
    {
        var (w, key) = await Started();
        await Send(Url, key, 300);
        var history = First<ListBox>(w);
        await Until(() => history.ItemCount > 0);
        Assert.Contains("GARRETEC RF Studio Agent: Simulating Tiny", _status);
        Assert.Contains(_status, s => s.StartsWith("GARRETEC RF Studio Agent: Tiny ") && s.EndsWith('%'));
        Assert.Contains("Arm", Drawn(w));
        Assert.Contains("Tiny: done", history.Items[0]!.ToString());
        First<GeometryView>(w).SetModel(null, null);
        history.SelectedIndex = 0;
        Assert.Contains("Arm", Drawn(w));
        Click(w, "Stop");
    });

    [Fact]
    public void ExitWhileAJobRunsAsksFirstAndStopStopsTheJob() => Ui(async () =>
    {
        var (w, key) = await Started();
        using var cancel = new CancellationTokenSource();
        var run = Send(Url, key, 1_000_000, cancel.Token);
        await Until(() => Status.EndsWith('%'));
        var exit = w.ExitAsync();
        Click(w.OwnedWindows.Single(), "Cancel");
        await exit;
        Assert.True(w.IsVisible);
        Click(w, "Stop");
        await Until(() => Status.EndsWith("Stopped"));
        await Until(() => First<ListBox>(w).ItemCount > 0);
        Assert.Contains("Tiny: failed", First<ListBox>(w).Items[0]!.ToString());
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    });

    [Fact]
    public void ABadKeyIsRefusedBeforeStarting() => Ui(async () =>
    {
        var (w, _) = await Started("lwg_0123");
        Assert.StartsWith("GARRETEC RF Studio Agent: Paste the agent key", Status);
        Assert.Equal("Start", First<Button>(w, b => b.Content is "Start" or "Stop").Content);
        Assert.False(File.Exists(AgentSettings.FilePath));
    });
}
