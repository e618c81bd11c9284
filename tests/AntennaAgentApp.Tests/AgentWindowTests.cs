/*
 * Drives the agent's MainWindow on Avalonia's headless platform against relay services hosted
 * in-process. Buttons are pressed by their caption, and the tests watch the status lines, the
 * history list and the geometry view. xUnit makes one instance per test, so each test has its own
 * relay, started in a field initialiser and stopped in Dispose. The constructor redirects the
 * agent's settings path through an environment variable. Started pairs an agent key, fills the
 * text boxes, presses Start and returns a user key, and the tests then send the tiny project
 * through the relay as a designer would.
 */
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using AntennaCore.Tests;
using AntennaDesigner;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.LogicalTree;

[assembly: AvaloniaTestApplication(typeof(AntennaAgentApp.App))]

namespace AntennaAgentApp.Tests;

/// <summary>The agent's window as App makes it, on the headless platform, against the relay stand-in hosted here.</summary>
public sealed class AgentWindowTests : IDisposable
{
    readonly Microsoft.AspNetCore.Builder.WebApplication _relay = Samples.StartServices();
    /// <summary>
    /// Holds every status line in order; Status is the last one, while some asserts search the
    /// whole list for lines that have since been replaced.
    /// </summary>
    readonly List<string> _status = [];
    string Url => _relay.Urls.First();

    public AgentWindowTests()
    {
        Environment.SetEnvironmentVariable("SELROREN_AGENT_SETTINGS", Samples.Temp("agent.json"));
    }

    public void Dispose() => _relay.StopAsync().Wait();

    string Status => _status.LastOrDefault() ?? "";

    /// <summary>The window with its settings filled in (a key the relay paired, its address, the solver) and Start pressed; the user key a designer sends with.</summary>
    async Task<(MainWindow W, string UserKey)> Started(string? key = null)
    {
        var (agentKey, _) = await RemoteGpuApi.PairAsync(Url, "test-pc", null, "test", default);
        using var api = new RemoteGpuApi(Url, agentKey);
        var w = new MainWindow(new ClassicDesktopStyleApplicationLifetime());
        // Subscribed before Show and Start so that no status line is missed.
        w.StatusChanged += _status.Add;
        w.Show();
        var fields = w.GetLogicalDescendants().OfType<TextBox>().ToList(); // key, name, openEMS, server
        (fields[0].Text, fields[2].Text, fields[3].Text) = (key ?? agentKey, Samples.OpenEms, Url);
        w.Click("Start");
        return (w, await api.UserKeyAsync("2026-01-01", default));
    }

    /// <summary>The tiny project, sent from a designer to run the given steps, without far field and dumps.</summary>
    static Task<SimulationOutput> Send(string server, string key, int steps, CancellationToken ct = default) =>
        Samples.SendTiny(server, key, s => (s.FrequencyPoints, s.MaxTimesteps, s.EndCriteriaDb, s.FarField) = (41, steps, -300, false), null, ct);

    /// <summary>
    /// Returns the names of the shapes the geometry view draws within ±50 of the origin; the tiny
    /// project's Arm showing there means the job's picture is on screen.
    /// </summary>
    static List<string> Drawn(MainWindow w) => w.First<GeometryView>().Inside(new(-50, -50), new(50, 50)).shapes;

    [Fact]
    public void AHiddenBuiltInStartPairsAndWaitsWithItsWindowHidden() => Ui.Run(async () =>
    {
        // As the designer's "Share this PC's GPU" and the start at logon launch it.
        File.WriteAllText(AgentSettings.FilePath, $$"""{ "Server": "{{Url}}", "OpenEms": "{{Samples.OpenEms}}" }""");
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = ["--hidden", "--builtin"] };
        var app = new App { ApplicationLifetime = desktop };
        // Called by hand because this lifetime is never started; App builds its main window during
        // this call.
        app.OnFrameworkInitializationCompleted();
        // App keeps the window in its private _main field; with the window hidden and no
        // MainWindow set, reflection is how the test reaches it.
        var w = (MainWindow)typeof(App).GetField("_main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(app)!;
        w.StatusChanged += _status.Add;
        // This status means the hidden start paired and began waiting from the settings file
        // alone, with no Start press.
        await Ui.Until(() => Status.EndsWith("Waiting for simulations"), 60);
        // The lifetime would show a main window at its start.
        Assert.Null(desktop.MainWindow);
        Assert.False(w.IsVisible);
        w.Click("Stop");
    });

    [Fact]
    public void StartWaitsOnTheRelay() => Ui.Run(async () =>
    {
        var (w, _) = await Started();
        await Ui.Until(() => Status.EndsWith("Waiting for simulations"), 60);
        // Start saved the settings; for a refused key the file is not written, as the last test
        // checks.
        Assert.True(File.Exists(AgentSettings.FilePath));
        Assert.False(w.First<TextBox>().IsEnabled);
        w.Click("Stop");
    });

    [Fact]
    public void AJobShowsWithItsPictureAndProgressThenLandsInTheHistoryAsDone() => Ui.Run(async () =>
    {
        var (w, key) = await Started();
        await Send(Url, key, 300);
        var history = w.First<ListBox>();
        await Ui.Until(() => history.ItemCount > 0, 60);
        Assert.Contains("GARRETEC RF Studio Agent: Simulating Tiny", _status);
        Assert.Contains(_status, s => s.StartsWith("GARRETEC RF Studio Agent: Tiny ") && s.EndsWith('%'));
        Assert.Contains("Arm", Drawn(w));
        Assert.Contains("Tiny: done", history.Items[0]!.ToString());
        // Clearing the view and then selecting the history entry must draw the job's shapes again.
        w.First<GeometryView>().SetModel(null, null);
        history.SelectedIndex = 0;
        Assert.Contains("Arm", Drawn(w));
        w.Click("Stop");
    });

    [Fact]
    public void ExitWhileAJobRunsAsksFirstAndStopStopsTheJob() => Ui.Run(async () =>
    {
        var (w, key) = await Started();
        using var cancel = new CancellationTokenSource();
        // A million steps with the end criterion at -300 dB keep the solver busy until something
        // stops it.
        var run = Send(Url, key, 1_000_000, cancel.Token);
        await Ui.Until(() => Status.EndsWith('%'), 60);
        // With a job running, exit first asks in an owned window; pressing Cancel there lets
        // ExitAsync finish with the window still shown.
        var exit = w.ExitAsync();
        w.OwnedWindows.Single().Click("Cancel");
        await exit;
        Assert.True(w.IsVisible);
        w.Click("Stop");
        await Ui.Until(() => Status.EndsWith("Stopped"), 60);
        await Ui.Until(() => w.First<ListBox>().ItemCount > 0, 60);
        // Stopping the agent ends its job too, and the job lands in the history as failed.
        Assert.Contains("Tiny: failed", w.First<ListBox>().Items[0]!.ToString());
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    });

    [Fact]
    public void ABadKeyIsRefusedBeforeStarting() => Ui.Run(async () =>
    {
        var (w, _) = await Started("lwg_0123");
        Assert.StartsWith("GARRETEC RF Studio Agent: Paste the agent key", Status);
        Assert.Equal("Start", w.First<Button>(b => b.Content is "Start" or "Stop").Content);
        Assert.False(File.Exists(AgentSettings.FilePath));
    });
}
