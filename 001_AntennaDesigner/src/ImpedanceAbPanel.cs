using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using AntennaCore.Tuning;
using ScottPlot;

namespace AntennaDesigner;

/// <summary>
/// Feeds the project across the gap from A to B and plots the impedance going in
/// versus frequency.
/// </summary>
public sealed partial class ImpedanceAbPanel : UserControl
{
    private readonly ImpedanceProbe _probe;
    private readonly string _openEms;
    private readonly (string Url, string Key)? _remote;
    private readonly string _folder;
    private readonly double _designHz;

    private readonly ComboBox _speed;
    private readonly TextBlock _status;
    private readonly TextBlock _result;
    private readonly ScottPlot.Avalonia.AvaPlot _plot;
    private readonly Button _run, _stop;
    private DataTips? _tips;

    private CancellationTokenSource? _cts;

    public ImpedanceAbPanel(ImpedanceProbe probe, string openEms,
        (string Url, string Key)? remote, string folder, double designHz)
    {
        _probe = probe;
        _openEms = openEms;
        _remote = remote;
        _folder = folder;
        // The design frequency, so the point marked on the curve is the one that matters.
        _designHz = designHz;

        _speed = new ComboBox { Width = 220 };
        _speed.Items.Add("Fast estimate (a few minutes)");
        _speed.Items.Add("Quick (about 15 min)");
        _speed.Items.Add("Quick, detailed");
        _speed.Items.Add("Exactly as the Run page");
        _speed.SelectedIndex = 1;

        _status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // Plain Text, like every other result line in the app: a SelectableTextBlock here
        // drew with light-mode text colours over the dark card.
        _result = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _plot = new ScottPlot.Avalonia.AvaPlot { Height = 300 };
        _plot.Plot.Axes.Color(ScottPlot.Color.FromHex("#e6e9f0"));
        _tips = new DataTips(_plot);

        _run = new Button { Content = "Run" };
        _stop = new Button { Content = "Stop", IsEnabled = false };
        _run.Click += async (s, e) => await Run();
        _stop.Click += (s, e) => _cts?.Cancel();
        // Leaving the visual tree stops the run, so it doesn't keep writing into a panel nobody
        // sees.
        DetachedFromVisualTree += (s, e) => _cts?.Cancel();

        Content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = $"Feeds the gap directly and plots the impedance going in, from {probe.Width:0.#} mm " +
                           $"down to about {probe.DriveOhms:0} ohms.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.75
                },
                _status,
                new Avalonia.Controls.Primitives.UniformGrid
                {
                    Columns = 3, ColumnSpacing = 6, RowSpacing = 6,
                    Children = { _speed, _run, _stop }
                },
                _result,
                _plot
            }
        };
    }

    public bool UseGpu { get; init; }

    /// <summary>
    /// At least one candidate's test run is in flight right now. A candidate can test its
    /// own gap, and two runs on one library would share and clean up each other's files,
    /// so the host reads this to park every Test button for the duration.
    /// </summary>
    public bool Running => _cts != null;

    private static string F(double v) =>
        (Math.Round(v, 3) + 0).ToString("0.###", CultureInfo.InvariantCulture);

    private async Task Run()
    {
        // A second click while a run is in flight does nothing; _cts doubles as the running flag.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _run.IsEnabled = false;
        _stop.IsEnabled = true;
        _result.Text = "";
        _status.Text = _remote != null ? "Sent to the remote PC..." : "Preparing...";
        // A null adjustment leaves the simulation settings as they stand.
        Action<AntennaCore.Model.SimulationSettings>? speed = _speed.SelectedIndex switch
        {
            0 => s => s.ApplyFastEstimate(),
            1 => s => s.ApplyQuick(),
            // Quick, with the fine mesh over the whole board, so a gap away from the antenna is fine too.
            2 => s => { s.ApplyQuick(); s.WholeBoardMesh = true; },
            _ => null
        };

        var progress = new Progress<SimulationProgress>(p =>
        {
            var state = p.State;
            // Reports that arrive after Stop, or after the run has finished and _cts is cleared,
            // are dropped so they don't overwrite "Stopped." or "Done.".
            if (state != null && _cts != null && !_cts.IsCancellationRequested)
                _status.Text = $"{state.Phase} {state.Fraction:P0}" +
                    (state.RemainingSeconds is double left
                        ? $", about {TimeSpan.FromSeconds(left):m\\:ss} left"
                        : "");
        });
        try
        {
            var sim = _remote is var r && r != null
                ? ProjectTuning.Remote(r.Value.Url, r.Value.Key)
                : ProjectTuning.Local(_openEms, UseGpu);
            // A copy of the model for this run alone, so a candidate's size can change
            // while the curve is still on its way back.
            var probe = _probe with { Project = _probe.Project.Clone() };
            var results = await ImpedanceBetween.RunAsync(
                probe, sim, Path.Combine(_folder, "impedance_ab"), speed, progress, _cts.Token);
            Show(results);
            _status.Text = $"Done. Results in {Path.Combine(_folder, "impedance_ab")}";
        }
        catch (OperationCanceledException) { _status.Text = "Stopped."; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or ArgumentException or HttpRequestException or RemoteGpuException)
        {
            // Every failure the simulation documents, one tidy line where its details
            // used to be able to close the window.
            _status.Text = $"The simulation stopped: {ex.Message}";
        }
        finally
        {
            // Clearing _cts here is what makes Running false again and lets Run start a new
            // simulation.
            _cts.Dispose();
            _cts = null;
            _run.IsEnabled = true;
            _stop.IsEnabled = false;
        }
    }

    private void Show(PortResults r)
    {
        var plot = _plot.Plot;
        plot.Clear();
        // Reset drops the tips registered for the previous curves before the new ones are added.
        _tips ??= new DataTips(_plot);
        _tips.Reset();
        double[] fGhz = r.FrequencyHz.Select(x => x / 1e9).ToArray();
        var scR = plot.Add.ScatterLine(fGhz, r.Zin.Select(z => z.Real).ToArray());
        scR.LegendText = "R";
        scR.LineWidth = 2;
        var scX = plot.Add.ScatterLine(fGhz, r.Zin.Select(z => z.Imaginary).ToArray());
        scX.LegendText = "X";
        scX.LineWidth = 2;
        scX.LinePattern = LinePattern.Dashed;
        // The sign goes between the parts and the imaginary part is shown unsigned, so a negative
        // X reads "a − j5.0" rather than "a + j-5.0".
        Func<int, string> label = i =>
            $"{r.FrequencyHz[i] / 1e9:F4} GHz\n" +
            $"Z {r.Zin[i].Real:F1} {(r.Zin[i].Imaginary < 0 ? "−" : "+")} j{Math.Abs(r.Zin[i].Imaginary):F1} Ω\n" +
            $"|Z| {r.Zin[i].Magnitude:F1} Ω";
        _tips.Register(scR, label);
        _tips.Register(scX, label);
        // Zero line, so you can see where X crosses zero.
        plot.Add.HorizontalLine(0).Color = ScottPlot.Colors.Gray;
        // Mid-band, the frequency behind the dip on the Smith chart and the one the
        // trim button reads.
        var mark = plot.Add.VerticalLine(_designHz / 1e9);
        mark.LinePattern = LinePattern.Dotted;
        mark.Color = ScottPlot.Color.FromHex("#D03A30");
        plot.ShowLegend();
        plot.Axes.AutoScale();
        _plot.Refresh();

        var z = At(r, _designHz);
        _result.Text =
            $"At {_designHz / 1e9:0.###} GHz: Z = {z.Real:0.#} {(z.Imaginary < 0 ? "−" : "+")} j{Math.Abs(z.Imaginary):0.#} Ω, " +
            $"|Z| = {z.Magnitude:0.#} Ω, {ImpedanceBetween.Equivalent(z.Imaginary, _designHz)}";

        // Gap length in the X–Y plane only; any Z difference between A and B is ignored.
        double gapMm = Math.Sqrt(Math.Pow(_probe.B.X - _probe.A.X, 2) + Math.Pow(_probe.B.Y - _probe.A.Y, 2));
        // Free-space wavelength in mm. Example: 2.45 GHz gives about 122.4 mm, so the note below
        // appears once A–B exceeds about 6.1 mm (λ/20).
        double lambda0mm = 299_792_458.0 / _designHz * 1000;
        if (gapMm > lambda0mm / 20)
            _result.Text += Environment.NewLine +
                $"Note: A–B is {gapMm:0.#} mm ({gapMm / lambda0mm:0.##} λ). The port is a {gapMm:0.#} mm wire from A to B, " +
                $"and its own inductance (about {ImpedanceBetween.WireInductanceNh(gapMm):0} nH) is in the result: a long gap looks inductive. " +
                "For the impedance across a gap, keep A–B short (1–2 mm, like the pads of a component).";
    }

    /// <summary>The curve through the sampled points, read at one frequency.</summary>
    private static Complex At(PortResults r, double hz)
    {
        // Linear interpolation between the two samples around hz, assuming FrequencyHz rises.
        // Outside the sampled band it returns the nearest end point instead of extrapolating.
        var freq = r.FrequencyHz;
        if (hz <= freq[0]) return r.Zin[0];
        if (hz >= freq[^1]) return r.Zin[^1];
        // Here freq[0] < hz < freq[^1], so the first sample at or above hz has index 1 or more and
        // upper - 1 is always valid.
        int upper = Array.FindIndex(freq, x => x >= hz);
        // Example: samples at 2.0 and 3.0 GHz with hz = 2.25 GHz give t = 0.25, a quarter of the
        // way from the lower Z to the upper.
        double t = (hz - freq[upper - 1]) / (freq[upper] - freq[upper - 1]);
        return r.Zin[upper - 1] + t * (r.Zin[upper] - r.Zin[upper - 1]);
    }
}
