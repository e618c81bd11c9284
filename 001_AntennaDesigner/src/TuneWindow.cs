/*
 * Hosts a tuning dialog that varies one constant-valued project parameter, and optionally a second
 * one, until the port-1 resonance lands on a target frequency. Start checks the form and narrows
 * the ranges to where the copper stays on the board. It then hands an evaluator to AntennaTuner
 * that previews each run's values before simulating them, locally or on a remote PC, and streams
 * each finished run into the grid. The cancellation source doubles as the "run in progress" flag:
 * Stop and Closing cancel through it, and EndRun clears it and honours a deferred close.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using AntennaCore.Analysis;
using AntennaCore.Licensing;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using AntennaCore.Tuning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AntennaDesigner;

/// <summary>Tunes a length parameter, and optionally a match parameter, so that the resonance lands on a
/// target frequency. Each run is streamed into a grid, and the best run's values can be applied.</summary>
public sealed partial class TuneWindow : Window
{
    /// <summary>
    /// Placeholder entry in the match combo meaning no match parameter; FillRange, FillRangeEnable
    /// and Start all compare against it, so it must never collide with a real parameter name.
    /// </summary>
    private const string None = "(none)";

    /// <summary>
    /// One grid line per finished run, already formatted as text; Best only drives the bold font
    /// set in LoadingRow.
    /// </summary>
    public sealed record Row(int Run, string Step, string Length, string Match, string Resonance,
        string S11, string Vswr, bool Best);

    private readonly AntennaProject _project;
    private readonly string _openEms;
    private readonly string _folder;
    /// <summary>
    /// When set, runs go to the remote simulator at this address with this token; when null, they
    /// use the local openEMS path.
    /// </summary>
    private readonly (string Url, string Token)? _remote;
    private readonly TextBox _target, _lengthMin, _lengthMax, _matchMin, _matchMax, _runs;
    private readonly ComboBox _length, _match, _speed;
    private readonly TextBlock _status;
    private readonly ObservableCollection<Row> _rows = new();
    private readonly DataGrid _grid;
    private readonly Button _start, _stop, _apply;

    /// <summary>Description words Guess looks for among the tunable names; none, as no caller names any.</summary>
    private static readonly string[] Strong = [], Weak = [];
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Best sample of the last completed tuning; cleared when a run starts, and it decides whether
    /// "Use these values" is enabled.
    /// </summary>
    private TuneSample? _best;
    /// <summary>Stop takes effect after the run in progress, so a close requested while a run is under way
    /// is carried out when it ends.</summary>
    private bool _closeWhenDone;

    /// <summary>Raised on the UI thread with the values of each run before it starts, and with the best
    /// values once the tuning ends.</summary>
    public event Action<IReadOnlyDictionary<string, double>>? Preview;

    /// <summary>Whether local runs use the GPU solver.</summary>
    public bool UseGpu { get; init; }

    /// <summary>The best run's values when they were applied, otherwise null.</summary>
    public IReadOnlyDictionary<string, double>? AppliedValues { get; private set; }

    /// <summary>Fills the target, the parameters and their ranges from a design suggestion.</summary>
    public void Suggest(TuneSuggestion s)
    {
        // Formats with up to four decimals in invariant culture, so 2.45 becomes "2.45" and no
        // trailing zeros appear.
        string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        _target.Text = N(s.TargetGHz);
        if (_length.ItemsSource is IEnumerable<string> ls && ls.Contains(s.LengthParameter))
        {
            // The item is selected before the range is written, so the bounds FillRange puts in
            // from the selection change are replaced by the suggested range whenever that range is
            // valid.
            _length.SelectedItem = s.LengthParameter;
            if (!double.IsNaN(s.LengthMin) && !double.IsNaN(s.LengthMax) && s.LengthMax > s.LengthMin)
                (_lengthMin.Text, _lengthMax.Text) = (N(s.LengthMin), N(s.LengthMax));
        }
        if (s.MatchParameter != null && _match.ItemsSource is IEnumerable<string> ms && ms.Contains(s.MatchParameter))
        {
            _match.SelectedItem = s.MatchParameter;
            if (!double.IsNaN(s.MatchMin) && !double.IsNaN(s.MatchMax) && s.MatchMax > s.MatchMin)
                (_matchMin.Text, _matchMax.Text) = (N(s.MatchMin), N(s.MatchMax));
        }
        else if (s.MatchParameter == null) _match.SelectedItem = None;
        _status.Text = "Set by the design advisor: check the ranges, then Start.";
    }

    /// <summary>Tunes any parameter with a constant value, starting from the first.</summary>
    public TuneWindow(AntennaProject project, string openEms, string folder, (string Url, string Token)? remote)
        : this(project, folder, openEms, [], remote)
    {
    }

    public TuneWindow(AntennaProject project, string folder, string openEms,
        IReadOnlyCollection<string> tunable, (string Url, string Token)? remote = null)
    {
        _project = project;
        _openEms = openEms;
        _folder = folder;
        _remote = remote;

        Title = "Tune to a frequency";
        Width = 820;
        Height = 560;
        Icon = StudioShell.AppIcon();
        CanResize = true;

        // Only parameters with a constant value can be tuned, since the run preset below reads
        // ConstantValue(...).Value for the chosen ones.
        string[] tuned = project.Parameters
            .Where(p => ProjectTuning.ConstantValue(project, p.Name).HasValue)
            .Select(p => p.Name).ToArray();
        var matches = new List<string> { None };
        matches.AddRange(tuned);
        // The names passed to Guess are the tuned list itself, so the first caller-supplied
        // tunable name that is also tunable wins; with an empty list the result is null and the
        // first tuned parameter is chosen.
        string? guess = Guess(project, tunable.ToList(), tuned, Strong, Weak);

        _target = Box(project.Simulation.FStopGHz.ToString("0.###", CultureInfo.InvariantCulture));
        _length = new ComboBox { ItemsSource = tuned, SelectedItem = guess ?? tuned.FirstOrDefault() };
        _lengthMin = Box(); _lengthMax = Box();
        // The handlers are attached after the initial selections, so the range boxes stay empty
        // until the selection changes or Suggest fills them; 0.3 and 0.6 are the widening
        // fractions passed to ProjectTuning.Bounds.
        _length.SelectionChanged += (_, _) => FillRange(_length, _lengthMin, _lengthMax, 0.3);
        // The match boxes start enabled even though none is selected; FillRangeEnable disables
        // them after the first run.
        _match = new ComboBox { ItemsSource = matches, SelectedItem = None };
        _matchMin = Box(); _matchMax = Box();
        _match.SelectionChanged += (_, _) => FillRange(_match, _matchMin, _matchMax, 0.6);
        _runs = Box("8");
        _speed = new ComboBox { ItemsSource = new[] { "Fast estimate", "Standard", "Accurate", "Custom" }, SelectedIndex = 0 };

        _status = new TextBlock { Text = "The column to start from is what is left when closed.", Opacity = 0.8 };
        _grid = new DataGrid
        {
            ItemsSource = _rows, IsReadOnly = true, CanUserResizeColumns = true, SelectionMode = DataGridSelectionMode.Single, AutoGenerateColumns = true,
        };
        // Rows are styled as they are loaded, so a row replaced with Best set is reloaded and
        // shown in bold.
        _grid.LoadingRow += (_, e) =>
            e.Row.FontWeight = e.Row.DataContext is Row r && r.Best ? FontWeight.Bold : FontWeight.Normal;

        _start = new Button { Content = "Start", Padding = new Thickness(14, 5), IsDefault = true };
        _stop = new Button { Content = "Stop" };
        _apply = new Button { Content = "Use these values" };
        var close = new Button { Content = "Close" };
        _start.Click += async (_, _) => await Start();
        // Cancelling only requests a stop; the tuner finishes the current run, and Start's finally
        // block resets the buttons.
        _stop.Click += (_, _) => { _cts?.Cancel(); _stop.IsEnabled = false; _status.Text = "Stopping after the current run..."; };
        // Closing with true lets the opener tell an applied result apart from a plain close;
        // AppliedValues is null when no best run exists.
        _apply.Click += (_, _) => { AppliedValues = _best?.Values; Close(true); };
        close.Click += (_, _) => Close(false);
        // A non-null token source means a run is in progress: the close is vetoed and the flag
        // makes EndRun close once the run ends. EndRun clears the source first, so that second
        // close is not vetoed again.
        Closing += (_, e) =>
        {
            if (_cts is { } cts)
            {
                cts.Cancel();
                e.Cancel = true;
                _status.Text = "Stopping after the current run, then the window closes...";
                _closeWhenDone = true;
            }
        };

        Grid form = new()
        {
            [DockPanel.DockProperty] = Dock.Top,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            Margin = new Thickness(14), RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)
            }
        };

        // Places a label and up to two more label-control pairs in consecutive columns of row r;
        // every cell in the row shares the tip unless it already carries one.
        void AddRow(int r, string label, Control a, string? l2 = null,
            Control? b = null, string? l3 = null, Control? c = null, string tip = "")
        {
            form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var cells = new List<Control> { new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }, a };
            if (l2 != null) cells.Add(new TextBlock { Text = l2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) });
            if (b != null) cells.Add(b);
            if (l3 != null) cells.Add(new TextBlock { Text = l3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
            if (c != null) cells.Add(c);
            for (int i = 0; i < cells.Count; i++)
            {
                Control cell = cells[i];
                cell.Margin = new Thickness(cell.Margin.Left, 3, cell.Margin.Right, 3);
                // Controls that already carry a tip keep it, so a shared tip never overwrites one
                // set elsewhere.
                if (ToolTip.GetTip(cell) == null) ToolTip.SetTip(cell, tip);
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, i);
                form.Children.Add(cell);
            }
        }

        int row = 0;
        AddRow(row++, "Vary:", _length, tip: "Strong leverage on the result: affects the same electrical length for every element.");
        AddRow(row++, "Sweep from", _lengthMin, "to", _lengthMax);
        AddRow(row++, "Calibrate with (optional):", _match, tip: "Calibrate the model against this too if it was measured on real copper.");
        AddRow(row++, "Sweep from", _matchMin, "to", _matchMax);
        AddRow(row++, "Target (GHz):", _target, "runs:", _runs, "speed:", _speed, tip: "Standard is 10 ranks, about 74 x 55; a full-march target needs more runs - each one compiles a project.");
        AddRow(row, "", new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            Children = { _start, _stop, _apply, close }
        }, l3: "");

        DockPanel body = new()
        {
            Background = StudioShell.Surface(),
            Children =
            {
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Padding = new Thickness(16, 12), BorderBrush = StudioShell.Border(), BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Text = "Tune to a frequency", FontSize = 17, FontWeight = FontWeight.Bold },
                            new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap, Opacity = 0.8,
                                Text = "One sweep parameter is varied over its range to bring the port-1 resonance to the target. A match"
                                       + " parameter's range is the locus shown on the plot; a plain sweep is a single row. The result comes"
                                       + " from the project's port and port-combination setup, whatever the file it was opened from holds.",
                            },
                        },
                    },
                },
                form,
                new Border
                {
                    Padding = new Thickness(14, 8), BorderBrush = StudioShell.Border(), BorderThickness = new Thickness(0, 1, 0, 0),
                    [DockPanel.DockProperty] = Dock.Bottom, Child = _status,
                },
                _grid,
            },
        };
        Content = body;
    }

    /// <summary>A small text box for a number.</summary>
    private static TextBox Box(string text = "") =>
        new() { Text = text, MinWidth = 60, Padding = new Thickness(2) };

    /// <summary>Picks the parameter to vary: one of <paramref name="names"/> first, then one whose
    /// description holds a strong word, then one whose description holds a weak word.</summary>
    private static string? Guess(AntennaProject project, List<string> tunable, string[] names, string[] strong, string[] weak)
    {
        // Looks up a description by exact name; First throws if the name is not a project
        // parameter, but tunable names are only checked after the first rule fails.
        string Desc(string n) => project.Parameters.First(p => p.Name == n).Description;
        // Three passes in priority order: a case-insensitive name match, then a strong description
        // word, then a weak one; each pass returns the first hit in the order of tunable.
        return tunable.FirstOrDefault(n => names.Contains(n, StringComparer.OrdinalIgnoreCase))
               ?? tunable.FirstOrDefault(n => strong.Any(w => Desc(n).Contains(w, StringComparison.OrdinalIgnoreCase)))
               ?? tunable.FirstOrDefault(n => weak.Any(w => Desc(n).Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Fills the range boxes from the bounds of the selected parameter, widened by
    /// <paramref name="fraction"/>; with no parameter selected the boxes are cleared and disabled.</summary>
    private void FillRange(ComboBox combo, TextBox min, TextBox max, double fraction)
    {
        // Both a null selection and the placeholder disable the boxes, so stale numbers cannot be
        // read as a range for nothing.
        bool enabled = combo.SelectedItem is string name && name != None;
        min.IsEnabled = max.IsEnabled = enabled;
        if (!enabled)
        {
            min.Text = max.Text = "";
            return;
        }
        (double lo, double hi) = ProjectTuning.Bounds(_project, (string)combo.SelectedItem!, fraction);
        // Bounds are shown with three decimals, so the text is what Start later parses, not the
        // full-precision bound.
        min.Text = lo.ToString("0.###", CultureInfo.InvariantCulture);
        max.Text = hi.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A comma is turned into a point before an invariant parse, so "2,45" reads as 2.45; empty or
    /// null text fails.
    /// </summary>
    private static bool Num(TextBox box, out double v) =>
        double.TryParse((box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// Formats one sample for the grid; the resonance is shown in GHz, for example 2451200000 Hz
    /// becomes "2.4512 GHz", or as outside the sweep when the tuner found none there.
    /// </summary>
    private Row ToRow(TuneSample s, string? match, bool best)
    {
        // The length value is read under the name currently selected in the combo, which cannot
        // change mid-run because SetRunning disables it.
        double length = s.Values[_length.SelectedItem as string ?? ""];
        return new Row(s.Run, s.Step, length.ToString("0.###", CultureInfo.InvariantCulture),
            match == null ? "" : s.Values[match].ToString("0.###", CultureInfo.InvariantCulture),
            s.ResonanceInSweep ? (s.ResonanceHz / 1e9).ToString("0.0000", CultureInfo.InvariantCulture) + " GHz" : "outside the sweep",
            s.S11DbAtTarget.ToString("0.0", CultureInfo.InvariantCulture) + " dB",
            s.VswrAtTarget.ToString("0.00", CultureInfo.InvariantCulture), best);
    }

    /// <summary>
    /// Locks or unlocks every setting together so the values read by Start cannot change while a
    /// run uses them.
    /// </summary>
    private void SetRunning(bool running)
    {
        _start.IsEnabled = !running;
        _stop.IsEnabled = running;
        // Apply is always disabled here; EndRun enables it again only when a best run exists.
        _apply.IsEnabled = false;
        foreach (var setting in new Control[] { _target, _length, _match, _lengthMin, _lengthMax, _matchMin, _matchMax, _speed, _runs })
            setting.IsEnabled = !running;
        // The loop above enabled the match range boxes too, so they are disabled again when no
        // match parameter is selected.
        if (!running) FillRangeEnable();
    }

    private void FillRangeEnable()
    {
        var match = _match.SelectedItem as string;
        _matchMin.IsEnabled = _matchMax.IsEnabled = match != null && match != None;
    }

    /// <summary>Ends a run, or a start that stops before the tuning begins: frees the token, unlocks the settings and closes the window when a close waited for the run.</summary>
    private void EndRun()
    {
        // The source is nulled before anything else, because the Closing handler and the progress
        // callback both use a null source to mean "no run".
        _cts?.Dispose(); _cts = null; SetRunning(false);
        _apply.IsEnabled = _best != null;
        // Closes only when a close was deferred by the Closing handler during this run.
        if (_closeWhenDone) Close();
    }

    private async Task Start()
    {
        // The checks run in order and each one returns with a message before any state changes, so
        // a rejected start leaves the buttons as they were.
        if (_length.SelectedItem is not string length) { _status.Text = "Choose the length parameter."; return; }
        string? match = _match.SelectedItem as string is { } ms && ms != None ? ms : null;
        if (match == length) { _status.Text = "The match parameter must differ from the length parameter."; return; }
        // Needs a parsable target, a length range with from below to, and a whole run count of at
        // least 2; "8" passes, "1" or "8.5" fails.
        if (!Num(_target, out double targetGHz) || !Num(_lengthMin, out double lmin) || !Num(_lengthMax, out double lmax)
            || lmin >= lmax || !int.TryParse((_runs.Text ?? "").Trim(), out int runCount) || runCount < 2)
        {
            _status.Text = "Check the numbers: target in GHz, length range from < to, at least 2 runs."; return;
        }

        double mmin = 0, mmax = 0;
        // The match range is parsed and checked only when a match parameter is chosen; otherwise
        // both stay 0.
        if (match != null && (!Num(_matchMin, out mmin) || !Num(_matchMax, out mmax) || mmin >= mmax))
        { _status.Text = "Check the match range (from < to)."; return; }

        // The ranges are narrowed to where the copper stays on the board.
        double clearance = Math.Max(0, _project.EdgeClearance);
        // The target is checked against the project's sweep limits, since a resonance outside the
        // sweep cannot be found.
        SimulationSettings sim = _project.Simulation;

        // The target has to lie inside the simulated sweep.
        if (targetGHz < sim.FStartGHz || targetGHz > sim.FStopGHz)
        { _status.Text = $"The target must be inside the sweep ({sim.FStartGHz:0.###} to {sim.FStopGHz:0.###} GHz)."; return; }

        // Collects the notes from BoardFit.Range about which ranges were narrowed, for the final
        // status text.
        var narrowed = new List<string>();
        // The source and the locked settings are set up before the awaited board check, so Stop
        // and the Closing handler can act while it is running.
        _cts = new CancellationTokenSource();
        SetRunning(true);
        // The ranges are narrowed only when OffBoard, checked with no overrides, returns null.
        if (BoardFit.OffBoard(_project, new Dictionary<string, double>(), 0) == null)
        {
            string? n1 = null, n2 = null;
            _status.Text = "Checking where the copper stays on the board...";
            (lmin, lmax) = await Task.Run(() => BoardFit.Range(_project, length, lmin, lmax, out n1, clearance));
            // Each BoardFit.Range call runs off the UI thread; the awaits bring the results back
            // before they are checked.
            if (match != null) (mmin, mmax) = await Task.Run(() => BoardFit.Range(_project, match, mmin, mmax, out n2, clearance));
            // Only the non-null notes are kept, so a range that was not narrowed adds nothing.
            narrowed.AddRange(new[] { n1, n2 }.OfType<string>());
            // The negated comparisons also reject NaN bounds; an empty or inverted narrowed range
            // ends the start through EndRun so the settings unlock.
            if (!(lmax > lmin) || (match != null && !(mmax > mmin)))
            { _status.Text = "The copper leaves the board as soon as the parameter changes: check the board size."; EndRun(); return; }
        }
        // A Stop pressed during the board check is honoured here, before any simulation is
        // started.
        if (_cts.IsCancellationRequested) { _status.Text = "The tuning was stopped before its first run."; EndRun(); return; }

        // The target is converted to hertz, so 2.45 GHz becomes 2.45e9 Hz.
        TuneSettings settings = new()
        {
            TargetHz = targetGHz * 1e9,
            LengthParameter = length, LengthMin = lmin, LengthMax = lmax,
            MatchParameter = match, MatchMin = mmin, MatchMax = mmax, MaxRuns = runCount,
        };
        // The tuner starts from the project's current constant values; Value cannot be null here
        // because both combos list only parameters that have one.
        var preset = new Dictionary<string, double> { [length] = ProjectTuning.ConstantValue(_project, length).Value };
        if (match != null) preset[match] = ProjectTuning.ConstantValue(_project, match).Value;
        // Maps the speed combo to a settings preset: index 3 (Custom) leaves the project's
        // settings as they are, and any index other than 1, 2 or 3 uses the fast estimate.
        Action<SimulationSettings> speedApply = _speed.SelectedIndex switch
        {
            2 => s => s.ApplyAccurate(), 1 => s => s.ApplyQuick(), 3 => _ => { }, _ => s => s.ApplyFastEstimate(),
        };
        // Results of the previous tuning are dropped so that row marking and Apply refer only to
        // this one.
        _rows.Clear(); _best = null;
        int runNumber = 1;
        // Progress<T> is created on the UI thread, so the callbacks below run there and may touch
        // controls directly.
        IProgress<SimulationProgress> progress = new Progress<SimulationProgress>(p =>
        {
            ProgressSnapshot? snapshot = p.State;
            // Updates are ignored once a stop is requested, so the "Stopping..." message set by
            // Stop or Closing stays visible.
            if (snapshot == null || _cts == null || _cts.IsCancellationRequested) return;
            _status.Text = $"Run {runNumber}: {snapshot.Phase} {snapshot.Fraction:P0}"
                           + (snapshot.RemainingSeconds is { } left ? $", about {TimeSpan.FromSeconds(left):m\\:ss} left" : "");
        });
        // Uses the same index mapping as speedApply, so the label matches the preset actually
        // applied.
        string presetName = _speed.SelectedIndex switch { 3 => "custom", 2 => "accurate", 1 => "standard", _ => "fast" };
        // Reported on a pool thread without awaiting, so the report never holds up the tuning.
        _ = Task.Run(() => Edition.ReportRun($"app tune {(_remote.HasValue ? "remote " : "")}{presetName}"));
        // Each finished sample adds a grid row and scrolls it into view; runNumber is moved on so
        // the next progress message names the coming run, for example sample 3 makes it "Run 4".
        IProgress<TuneSample> progressSample = new Progress<TuneSample>(s =>
        {
            // A sample of run 3 means run 4 is next.
            runNumber = s.Run + 1;
            // The last sample can arrive after the tuning has returned its best run.
            _rows.Add(ToRow(s, match, s.Run == _best?.Run));
            _grid.ScrollIntoView(_rows[^1], null);
        });
        // Remote runs report no solver progress before they start, so this line stands in until
        // the first update.
        if (_remote != null) _status.Text = "Run 1: sent to the remote PC...";

        try
        {
            // Each run's values are previewed on the UI thread, and the preview is awaited before the run
            // is handed on.
            TuneSimulator source = _remote is { } r
                ? ProjectTuning.Remote(r.Url, r.Token)
                : ProjectTuning.Local(_openEms, UseGpu);
            // Builds the evaluator that applies the speed preset, simulates one set of values and
            // reports solver progress.
            TuneEvaluator evaluator = ProjectTuning.Evaluator(_project, source, _folder, speedApply, progress);
            // Wraps the evaluator so each run's values are shown through Preview, awaited on the
            // UI thread, before the simulation starts.
            TuneEvaluator previewed = async (values, runNumber, token) =>
            {
                Action<IReadOnlyDictionary<string, double>>? show = Preview;
                // The handler is copied first, so a subscriber removed meanwhile cannot make the
                // call fail.
                if (show != null) await Dispatcher.UIThread.InvokeAsync(() => show(values));
                return await evaluator(values, runNumber, token);
            };
            // The tuner drives the runs, reports each sample through progressSample and stops
            // early when the token is cancelled.
            TuneOutcome outcome = await new AntennaTuner(settings, previewed)
                .RunAsync(preset, progressSample, _cts.Token);
            // The continuation runs on the UI thread, so Preview and the grid can be updated
            // directly below.
            _best = outcome.Best;
            if (_best != null) Preview?.Invoke(_best.Values);
            if (_best != null)
            {
                // The row is replaced rather than changed, because Row is an immutable record; the
                // replacement makes the grid reload it in bold.
                int index = _rows.ToList().FindIndex(r => r.Run == _best.Run);
                if (index >= 0) _rows[index] = _rows[index] with { Best = true };
            }
            // The message ends with the best run's values and VSWR; unless Accurate was used it
            // asks for a check with that preset, and any narrowed ranges are appended.
            _status.Text = outcome.Message + (_best == null ? "" :
                $" Best: run {_best.Run}, " + string.Join(", ", _best.Values.Select(kv => $"{kv.Key} = {kv.Value.ToString("0.####", CultureInfo.InvariantCulture)}"))
                + $", VSWR {_best.VswrAtTarget.ToString("0.00", CultureInfo.InvariantCulture)} at {targetGHz.ToString("0.###", CultureInfo.InvariantCulture)} GHz"
                + (_speed.SelectedIndex == 2 ? "." : ". Check it with the Accurate preset after applying."))
                + (narrowed.Count > 0 ? $" Range narrowed: {string.Join("; ", narrowed)}." : "");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or RemoteGpuException or HttpRequestException or ArgumentException)
        {
            // Only these failure types are turned into a status message; the run still ends
            // through finally.
            _status.Text = "The tuning stopped: " + ex.Message;
        }
        finally
        {
            // Runs on success, on a caught error and on a stop alike, so the settings always
            // unlock and a deferred close always happens.
            EndRun();
        }
    }
}
