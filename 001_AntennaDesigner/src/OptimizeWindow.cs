/*
 * Builds a window where the user ticks project parameters that hold a constant value, gives each a
 * range, picks a goal, a method and a simulation speed, then runs an optimiser over repeated
 * simulations. Start checks every input, can narrow each range on a background thread to the
 * values that keep the copper on the board, and builds the optimiser settings. It then runs the
 * optimiser with an evaluator that first raises Preview on the UI thread and then simulates
 * locally or on a remote host. Progress reports update the status line and add one grid row per
 * run. The shared field _cts is non-null only while a run is under way, and the goal, count,
 * closing and progress handlers all test it.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using System.Globalization;
using AntennaCore.Model;
using AntennaCore.Tuning;
using AntennaCore.Licensing;
using AntennaCore;
using AntennaCore.OpenEms;

namespace AntennaDesigner;

/// <summary>
/// Finds good values for a few parameters by itself: it runs the simulation many times, judges each
/// result against the chosen goal, and reports the best run.
/// </summary>
public sealed partial class OptimizeWindow : Window
{
    /// <summary>
    /// Start checks the ticked count against these: MaxParameters for Bayesian and hill climb, and
    /// MaxParametersSadea when the method box is on SADEA (index 2).
    /// </summary>
    public const int MaxParameters = 6;
    public const int MaxParametersSadea = 12;
    private readonly AntennaProject _project;
    private readonly string _openEms;
    private readonly string _folder;
    /// <summary>
    /// When set, runs go to this host with its token instead of the local openEMS path, and the
    /// usage report and first status text say so.
    /// </summary>
    private readonly (string Host, string Token)? _remote;
    /// <summary>
    /// One entry per variable parameter, with Name keying back into the project; Start reads the
    /// checkbox and both range boxes.
    /// </summary>
    private readonly List<(CheckBox Use, string Name, TextBox From, TextBox To)> _params = [];
    private readonly ComboBox _goal, _speed, _method;
    private readonly TextBox _target, _bandLow, _bandHigh, _runs;
    private readonly TextBlock _status;
    private readonly ObservableCollection<Row> _rows = [];
    private readonly StackPanel _targetLine, _bandLine, _freqLine;
    private readonly WrapPanel _freqItems;
    private readonly List<TextBox> _freqBoxes = [];
    private readonly DataGrid _grid;
    private readonly Button _start, _stop, _apply;
    /// <summary>
    /// Set in Start just before the board check and disposed and cleared in its finally, so a
    /// non-null value means a run is under way.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Best sample of the last run, or null; it enables the apply button and supplies
    /// AppliedValues.
    /// </summary>
    private OptimizeSample? _best;
    /// <summary>
    /// Set when a close arrived during a run; Start's finally then closes the window.
    /// </summary>
    private bool _closeWhenDone;

    /// <summary>The best run's values, set when the user applies them.</summary>
    public IReadOnlyDictionary<string, double>? AppliedValues { get; private set; }

    /// <summary>Raised with the values about to be simulated, and with the best values at the end.</summary>
    public event Action<IReadOnlyDictionary<string, double>>? Preview;

    /// <summary>
    /// Passed only to the local simulator; remote runs ignore it.
    /// </summary>
    public bool UseGpu { get; init; }

    /// <summary>One run in the table: its values, the goal and the measurements at the target.</summary>
    public sealed record Row(int Run, string Step, string Values, string Goal, string Resonance, string S11, string Vswr, bool Best);

    public OptimizeWindow(AntennaProject project, string openEms, string folder, (string Host, string Token)? remote = null)
    {
        _project = project;
        _openEms = openEms;
        _folder = folder;
        _remote = remote;
        Title = "Optimize";
        Width = 880;
        Height = 640;
        Icon = StudioShell.AppIcon();
        CanResize = true;

        // Only parameters with a constant value can be varied: Start begins from that value.
        var parameters = new StackPanel { Spacing = 2 };
        foreach (var p in project.Parameters.Where(p => ProjectTuning.ConstantValue(project, p.Name).HasValue))
        {
            // The default range is whatever ProjectTuning.Bounds returns for 0.3, written with at
            // most three decimals in invariant culture so Num reads it back.
            var (low, high) = ProjectTuning.Bounds(project, p.Name, 0.3);
            var use = new CheckBox { Content = p.Name, MinWidth = 150 };
            ToolTip.SetTip(use, string.IsNullOrWhiteSpace(p.Description) ? p.Name : p.Description);
            // Ticking or unticking updates the status text with the estimated run count, while no
            // run is going.
            use.Click += (_, _) => UpdateCount();
            var from = Box(low.ToString("0.###", CultureInfo.InvariantCulture));
            var to = Box(high.ToString("0.###", CultureInfo.InvariantCulture));
            _params.Add((use, p.Name, from, to));
            parameters.Children.Add(Line(use, Caption("from"), from, Caption("to"), to));
        }

        var sweep = project.Simulation;
        // Start and UpdateGoal rely on these indices: 0 is a single target, 1 is a band and 2 is
        // several frequencies.
        _goal = new ComboBox { ItemsSource = new[] { "Best match at the target", "Best worst match in a band", "A matched resonance at each of several frequencies" }, SelectedIndex = 0 };
        _goal.SelectionChanged += (_, _) => UpdateGoal();
        // The far-field frequency is shown in GHz, so 2.45e9 Hz appears as "2.45".
        _target = Box((sweep.FarFieldFrequencyHz / 1e9).ToString("0.###", CultureInfo.InvariantCulture));
        _bandLow = Box(sweep.FStartGHz.ToString("0.###", CultureInfo.InvariantCulture));
        _bandHigh = Box(sweep.FStopGHz.ToString("0.###", CultureInfo.InvariantCulture));
        _targetLine = Line(Caption("Target (GHz):"), _target);
        _bandLine = Line(Caption("Band from"), _bandLow, Caption("to"), _bandHigh, Caption("GHz"));
        _freqItems = new WrapPanel();
        var addFrequency = new Button { Content = "+", Padding = new Avalonia.Thickness(8, 0) };
        ToolTip.SetTip(addFrequency, "Another frequency");
        addFrequency.Click += (_, _) => AddFrequency("");
        _freqLine = Line(Caption("Frequencies (GHz):"), _freqItems, addFrequency);
        // The list is seeded with the sweep's start and stop, so the several-frequencies goal has
        // its two required points from the start.
        AddFrequency(sweep.FStartGHz.ToString("0.###", CultureInfo.InvariantCulture));
        AddFrequency(sweep.FStopGHz.ToString("0.###", CultureInfo.InvariantCulture));
        // Start maps index 1 to Search, index 2 to Sadea and anything else to Bayesian.
        _method = new ComboBox { ItemsSource = new[] { "Bayesian", "Hill climb", "SADEA" }, SelectedIndex = 0 };
        ToolTip.SetTip(_method, $"Bayesian and hill climb take up to {MaxParameters} parameters, SADEA up to {MaxParametersSadea}.");
        // Index 0 applies the fast estimate, 1 the quick preset, 2 the accurate preset, and 3
        // leaves the simulation's settings as they are.
        _speed = new ComboBox { ItemsSource = new[] { "Fast estimate", "Standard", "Accurate", "Custom" }, SelectedIndex = 0 };
        // Start rejects fewer runs than the ticked count plus two.
        _runs = Box("40");
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

        // The columns come from the Row record's properties, Best included.
        _grid = new DataGrid { ItemsSource = _rows, IsReadOnly = true, CanUserResizeColumns = true, AutoGenerateColumns = true };
        // The weight is set both ways because rows are reused.
        _grid.LoadingRow += (_, e) =>
            e.Row.FontWeight = e.Row.DataContext is Row r && r.Best ? FontWeight.Bold : FontWeight.Normal;

        _start = new Button { Content = "Start", IsDefault = true, Padding = new Avalonia.Thickness(14, 5) };
        _stop = new Button { Content = "Stop", IsEnabled = false };
        _apply = new Button { Content = "Use these values", IsEnabled = false };
        var close = new Button { Content = "Close" };
        _start.Click += async (_, _) => await Start();
        // The run under way finishes; the following runs are skipped.
        _stop.Click += (_, _) => { _cts?.Cancel(); _stop.IsEnabled = false; _status.Text = "Stopping after the current run..."; };
        // The window closes with true and the best values kept for the caller; _cts is null by
        // then, so the Closing handler lets the close through.
        _apply.Click += (_, _) => { AppliedValues = _best?.Values; Close(true); };
        close.Click += (_, _) => Close(false);
        // Closing while a run goes stops it; Start closes the window once the run under way ends.
        Closing += (_, e) =>
        {
            if (_cts is not { } cts)
                return;
            cts.Cancel();
            // Cancelling this close keeps the window open until Start's finally has cleaned up and
            // called Close again, when _cts is already null.
            e.Cancel = true;
            _status.Text = "Stopping after the current run, then the window closes...";
            _closeWhenDone = true;
        };

        var form = new StackPanel
        {
            Spacing = 8,
            Margin = new Avalonia.Thickness(14),
            Children =
            {
                new TextBlock { Text = "Parameters to vary, and their ranges:", FontWeight = FontWeight.SemiBold },
                new ScrollViewer { Content = parameters, MaxHeight = 170 },
                Line(Caption("Goal:"), _goal),
                _targetLine, _bandLine, _freqLine,
                Line(Caption("Method:"), _method, Caption("speed:"), _speed, Caption("runs at most:"), _runs),
                Line(_start, _stop, _apply, close),
            },
        };
        DockPanel.SetDock(form, Dock.Top);
        var status = new Border
        {
            Padding = new Avalonia.Thickness(14, 8), BorderBrush = StudioShell.Border(), BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Child = _status,
        };
        DockPanel.SetDock(status, Dock.Bottom);
        // The form docks at the top and the status line at the bottom; the grid is added last, so
        // it fills the space between them.
        Content = new DockPanel { Background = StudioShell.Surface(), Children = { form, status, _grid } };
        // These first calls set which goal lines show and the starting status text.
        UpdateGoal();
        UpdateCount();
    }

    private static TextBox Box(string text = "") => new()
    {
        Text = text, MinWidth = 70, Padding = new Avalonia.Thickness(2)
    };

    /// <summary>
    /// A comma counts as a decimal point, so "2,45" and "2.45" both read as 2.45; null text reads
    /// as empty and fails.
    /// </summary>
    private static bool Num(TextBox box, out double v)
        => double.TryParse((box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>Shows the boxes the chosen goal needs; the band and frequency boxes are editable only
    /// while no run is going.</summary>
    private void UpdateGoal()
    {
        // Each line shows only for its goal index.
        _targetLine.IsVisible = _goal.SelectedIndex == 0;
        _bandLine.IsVisible = _goal.SelectedIndex == 1;
        _freqLine.IsVisible = _goal.SelectedIndex == 2;
        // The target box is left out here; SetRunning handles it.
        _bandLow.IsEnabled = _bandHigh.IsEnabled = _freqLine.IsEnabled = _cts == null;
    }

    /// <summary>One more frequency box with its own ×.</summary>
    private void AddFrequency(string text)
    {
        var box = Box(text);
        box.Width = 80;
        box.Watermark = "GHz";
        ToolTip.SetTip(box, "A frequency to get a matched resonance at (GHz), inside the sweep. Empty boxes are left out.");
        var remove = new Button { Content = "×", Padding = new Avalonia.Thickness(6, 0), Margin = new Avalonia.Thickness(2, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(remove, "Remove this frequency");
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Avalonia.Thickness(0, 2)
        };
        item.Children.Add(box);
        item.Children.Add(remove);
        // The box and its row panel are removed together, so _freqBoxes stays in step with
        // _freqItems.Children.
        remove.Click += (_, _) =>
        {
            _freqBoxes.Remove(box);
            _freqItems.Children.Remove(item);
            UpdateRemoveButtons();
        };
        _freqBoxes.Add(box);
        _freqItems.Children.Add(item);
        UpdateRemoveButtons();
    }

    /// <summary>Sets the goal and, when any are given, its frequencies.</summary>
    internal void ShowGoal(int goal, string[] frequencies)
    {
        // A changed index raises SelectionChanged and so runs UpdateGoal; an empty array keeps the
        // current boxes, and otherwise every box is replaced.
        _goal.SelectedIndex = goal;
        if (frequencies.Length == 0)
            return;
        _freqBoxes.Clear();
        _freqItems.Children.Clear();
        foreach (var frequency in frequencies)
            AddFrequency(frequency);
    }

    /// <summary>With two frequencies or fewer there is no remove button, and no gap where the button would be.</summary>
    private void UpdateRemoveButtons()
    {
        // Child 1 of each row is the × button and child 0 the box: with three boxes every × shows
        // and the box has no right margin, and after removing one the × buttons hide and each box
        // carries the 10-pixel gap itself.
        foreach (var item in _freqItems.Children.OfType<StackPanel>())
        {
            item.Children[1].IsVisible = _freqBoxes.Count > 2;
            item.Children[0].Margin = new Avalonia.Thickness(0, 0, _freqBoxes.Count > 2 ? 0 : 10, 0);
        }
    }


    private void UpdateCount()
    {
        // The estimate is 15 runs per ticked parameter, so three parameters read "about 45 runs";
        // during a run the progress text is left alone.
        int n = _params.Count(p => p.Use.IsChecked == true);
        if (_cts == null)
            _status.Text = n != 0 ? $"{n} parameter{(n == 1 ? "" : "s")}: about {15 * n} runs." : "Tick the parameters to change (2 to 6).";
    }

    private async Task Start()
    {
        var chosen = _params.Where(p => p.Use.IsChecked == true).ToList();
        // The allowed count depends on the method: 6 normally, 12 for SADEA.
        int maxParams = _method.SelectedIndex == 2 ? MaxParametersSadea : MaxParameters;
        if (chosen.Count < 1 || chosen.Count > maxParams)
        {
            _status.Text = $"Tick 1 to {maxParams} parameters" + (maxParams == MaxParameters ? $" ({MaxParametersSadea} with SADEA)." : ".");
            return;
        }
        var ranges = new List<OptimizeParameter>();
        foreach (var p in chosen)
        {
            // The first range that does not parse or has from not below to stops Start and is
            // named in the status.
            if (!Num(p.From, out double from) || !Num(p.To, out double to) || from >= to)
            {
                _status.Text = "Check the range of " + p.Name + " (from < to).";
                return;
            }
            var parameter = _project.Parameters.First(q => q.Name == p.Name);
            var (low, high) = ProjectTuning.Bounds(_project, p.Name, 0.3);
            // The last two arguments, named SoftMin and SoftMax in the with expression below, are
            // true only when the parameter sets no Min or Max and the typed bound matches the
            // default one within Same's tolerance.
            ranges.Add(new OptimizeParameter(
                p.Name, from, to,
                string.IsNullOrWhiteSpace(parameter.Min) && Same(from, low),
                string.IsNullOrWhiteSpace(parameter.Max) && Same(to, high)));
        }
        bool pointsGoal = _goal.SelectedIndex == 2; // one matched resonance at each of several frequencies
        var targetSources = new List<double>();
        // For the single-target and band goals, only the target box is read, so it must hold a
        // positive number even when a band is chosen.
        foreach (var box in pointsGoal ? _freqBoxes.Where(b => !string.IsNullOrWhiteSpace(b.Text)) : [_target])
        {
            if (Num(box, out double ghz) && ghz > 0)
                targetSources.Add(ghz);
            else
            {
                _status.Text = pointsGoal
                    ? "\"" + box.Text + "\" is not a frequency in GHz."
                    : "Check the target (GHz).";
                return;
            }
        }
        // A frequency typed twice is one point, not two.
        targetSources = targetSources.Distinct().Order().ToList();
        if (pointsGoal && targetSources.Count < 2)
        {
            _status.Text = "Give at least two different frequencies (GHz).";
            return;
        }
        // The run count must be at least the parameter count plus two, so three parameters need at
        // least 5 runs.
        if (targetSources.Count == 0
            || !int.TryParse((_runs.Text ?? "").Trim(), out int maxRuns) || maxRuns < chosen.Count + 2)
        {
            _status.Text = $"Check the target (GHz) and the runs (at least {chosen.Count + 2}).";
            return;
        }
        // This is the only target for goal 0 and the lowest frequency for goal 2.
        double target = targetSources[0];
        // A negative edge clearance is treated as zero.
        double clearance = Math.Max(0, _project.EdgeClearance);
        bool bandTarget = _goal.SelectedIndex == 1;
        double bandLow = 0, bandHigh = 0;
        if (bandTarget)
        {
            if (!Num(_bandLow, out bandLow) || !Num(_bandHigh, out bandHigh) || bandLow >= bandHigh)
            {
                _status.Text = "Check the band (from < to, in GHz).";
                return;
            }
        }
        var sweep = _project.Simulation;
        // Without a band, the searched span runs from the lowest to the highest target, and a
        // single target gives one point; with a 2–3 GHz sweep, targets 2.4 and 3.1 are rejected.
        double searchBandLow = bandTarget ? bandLow : targetSources[0];
        double searchBandHigh = bandTarget ? bandHigh : targetSources[^1];
        if (searchBandLow < sweep.FStartGHz || searchBandHigh > sweep.FStopGHz)
        {
            _status.Text = $"The target and the band must be inside the sweep ({sweep.FStartGHz:0.###} to {sweep.FStopGHz:0.###} GHz).";
            return;
        }
        // Where the board outline can be checked, each range is narrowed to the values that keep the
        // copper on the board.
        var project = _project;
        // The probe passes no values and zero clearance; a null result switches on both the range
        // narrowing and the per-run off-board test.
        bool onBoard = BoardFit.OffBoard(project, new Dictionary<string, double>(), 0) == null;
        var notes = new List<string>();
        // Running from here, so a second Start or a close during the board check finds the run;
        // stopped then, the optimiser ends before its first run.
        _cts = new CancellationTokenSource();
        SetRunning(true);
        if (onBoard)
        {
            _status.Text = "Checking where the copper stays on the board...";
            // The narrowing runs off the UI thread, and the notes it collects are added to the
            // final status.
            ranges = await Task.Run(() => ranges.Select(p =>
            {
                var (min, max) = BoardFit.Range(project, p.Name, p.Min, p.Max, out string? note, clearance);
                if (note != null)
                {
                    lock (notes)
                        notes.Add(note);
                }
                // An empty or NaN range keeps the typed range; otherwise a soft flag survives only
                // if its bound did not move inward, so 1–5 narrowed to 1.2–5 loses SoftMin and
                // keeps SoftMax.
                if (!(max > min))
                    return p;
                return p with { Min = min, Max = max, SoftMin = p.SoftMin && min <= p.Min, SoftMax = p.SoftMax && max >= p.Max };
            }).ToList());
        }
        // Frequencies are converted from GHz to Hz; the band stays 0 to 0 unless the band goal is
        // chosen.
        var settings = new OptimizeSettings
        {
            OffBoard = onBoard ? values => BoardFit.OffBoard(project, values, clearance) : null,
            Parameters = ranges,
            Goal = bandTarget ? OptimizeGoal.WorstInBand : pointsGoal ? OptimizeGoal.WorstAtTargets : OptimizeGoal.S11AtFrequency,
            TargetHz = target * 1e9,
            TargetsHz = targetSources.Select(t => t * 1e9).ToList(),
            BandLowHz = bandLow * 1e9,
            BandHighHz = bandHigh * 1e9,
            MaxRuns = maxRuns,
            Method = _method.SelectedIndex switch { 1 => OptimizeMethod.Search, 2 => OptimizeMethod.Sadea, _ => OptimizeMethod.Bayesian }
        };
        // The optimiser starts from each parameter's current constant value, which exists because
        // only such parameters were listed.
        var values = chosen.ToDictionary(p => p.Name, p => ProjectTuning.ConstantValue(_project, p.Name)!.Value);
        var speed = _speed.SelectedIndex;
        Action<SimulationSettings> preset = speed switch
        {
            3 => _ => { }, // the simulation's own numbers
            2 => s => s.ApplyAccurate(),
            1 => s => s.ApplyQuick(),
            _ => s => s.ApplyFastEstimate()
        };

        _rows.Clear();
        _best = null;
        // Both Progress callbacks post back to the UI thread, where they share this counter;
        // report sets it to the sample's run plus one so progress names the run now going.
        int run = 1;
        var progress = new Progress<SimulationProgress>(p =>
        {
            var state = p.State;
            // After a stop request, progress is ignored so the stopping message stays visible.
            if (state == null || _cts == null || _cts.IsCancellationRequested)
                return;
            double? remaining = state.RemainingSeconds;
            _status.Text = $"Run {run}: {state.Phase} {state.Fraction:P0}"
                         + (remaining is double r ? $", about {TimeSpan.FromSeconds(r):m\\:ss} left" : "");
        });
        var report = new Progress<OptimizeSample>(s =>
        {
            run = s.Run + 1;
            // The last sample can arrive after the optimiser has returned its best run.
            _rows.Add(ToRow(s, ranges, s.Run == _best?.Run));
            // Scrolling keeps the newest run in view.
            _grid.ScrollIntoView(_rows[^1], null);
        });
        string presetName = _speed.SelectedIndex switch { 3 => "custom", 2 => "accurate", 1 => "standard", _ => "fast" };
        // The usage report runs on the thread pool and is not awaited; its text names remote use,
        // the preset, the parameter count and the method.
        _ = Task.Run(() => Edition.ReportRun($"app optimize {(_remote.HasValue ? "remote " : "")}{presetName} {chosen.Count}{settings.Method switch { OptimizeMethod.Bayesian => " bayes", OptimizeMethod.Sadea => " sadea", _ => "" }}"));
        if (_remote.HasValue)
            _status.Text = "Run 1: sent to the remote PC...";
        try
        {
            TuneSimulator simulator = _remote is { } remote
                ? ProjectTuning.Remote(remote.Host, remote.Token)
                : ProjectTuning.Local(_openEms, UseGpu);
            var evaluator = ProjectTuning.Evaluator(_project, simulator, _folder, preset, progress);
            // Each run's values are shown on the preview before they are simulated.
            TuneEvaluator evaluate = async (runValues, runNumber, token) =>
            {
                // Preview is copied first and invoked on the UI thread, and the call is awaited so
                // the preview changes before that run is simulated.
                var show = Preview;
                if (show != null)
                    await Dispatcher.UIThread.InvokeAsync(() => show(runValues));
                return await evaluator(runValues, runNumber, token);
            };
            var outcome = await new AntennaOptimizer(settings, evaluate).RunAsync(values, report, _cts.Token);
            _best = outcome.Best;
            if (_best != null)
            {
                // This runs on the UI thread after the await and shows the winning values.
                Preview?.Invoke(_best.Values);
                // Rows are immutable records, so the best row is replaced by a copy with Best set,
                // and LoadingRow can bold it.
                int index = _rows.ToList().FindIndex(r => r.Run == _best!.Run);
                if (index >= 0)
                    _rows[index] = _rows[index] with { Best = true };
            }
            // The summary adds the best values in range order and the goal in dB; it suggests an
            // Accurate check unless that preset was used.
            _status.Text = outcome.Message
                         + (_best != null ? $" Best: run {_best.Run}, {string.Join(", ", ranges.Select(r => r.Name + " = " + _best!.Values[r.Name].ToString("0.####", CultureInfo.InvariantCulture)))}, goal {_best.GoalDb.ToString("0.0", CultureInfo.InvariantCulture)} dB" + (_speed.SelectedIndex == 2 ? "." : ". Check it with the Accurate preset after applying.") : "")
                         + (notes.Count > 0 ? " Ranges narrowed: " + string.Join("; ", notes) + "." : "");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or AntennaCore.Remote.RemoteGpuException or HttpRequestException or ArgumentException)
        {
            _status.Text = "The optimisation stopped: " + ex.Message;
        }
        finally
        {
            // _cts is cleared before SetRunning(false) because UpdateGoal re-enables the band and
            // frequency boxes only when it is null.
            _cts.Dispose();
            _cts = null;
            SetRunning(false);
            _apply.IsEnabled = _best != null;
            // This is the close deferred by the Closing handler; with _cts now null, it goes
            // through.
            if (_closeWhenDone)
                Close();
        }
    }

    /// <summary>
    /// Values follow the order of the ranges, and the resonance shows only inside the sweep, so
    /// 2.4512e9 Hz reads "2.4512 GHz".
    /// </summary>
    private static Row ToRow(OptimizeSample s, List<OptimizeParameter> ranges, bool best) => new(
        s.Run,
        s.Step,
        string.Join(", ", ranges.Select(p => p.Name + " " + s.Values[p.Name].ToString("0.###", CultureInfo.InvariantCulture))),
        s.GoalDb.ToString("0.0", CultureInfo.InvariantCulture) + " dB",
        s.ResonanceInSweep ? (s.ResonanceHz / 1e9).ToString("0.0000", CultureInfo.InvariantCulture) + " GHz" : "outside the sweep",
        s.S11DbAtTarget.ToString("0.0", CultureInfo.InvariantCulture) + " dB",
        s.VswrAtTarget.ToString("0.00", CultureInfo.InvariantCulture),
        best);

    /// <summary>Locks the settings while a run goes, and frees them again afterwards.</summary>
    private void SetRunning(bool running)
    {
        // Apply is always disabled here; Start's finally turns it on again when a best run exists.
        _start.IsEnabled = !running;
        _stop.IsEnabled = running;
        _apply.IsEnabled = false;
        foreach (var control in new Control[] { _goal, _target, _speed, _runs, _method })
            control.IsEnabled = !running;
        foreach (var p in _params)
            p.Use.IsEnabled = p.From.IsEnabled = p.To.IsEnabled = !running;
        // When stopping, UpdateGoal restores the band and frequency boxes because _cts is null by
        // then.
        if (!running)
        {
            UpdateGoal();
            return;
        }
        _bandLow.IsEnabled = _bandHigh.IsEnabled = false;
    }

    internal static StackPanel Line(params Control[] items)
    {
        // Each control is centred vertically in a horizontal row with 6-pixel spacing.
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var item in items)
        {
            item.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(item);
        }
        return line;
    }

    internal static TextBlock Caption(string text) => new() { Text = text };

    /// <summary>
    /// The tolerance is 0.0005 times |b|, but never less than 0.0005, which covers the rounding
    /// from writing a value with three decimals; with b = 2.0, 2.0009 matches and 2.002 does not.
    /// </summary>
    internal static bool Same(double a, double b) => Math.Abs(a - b) <= 0.0005 * Math.Max(1, Math.Abs(b));
}
