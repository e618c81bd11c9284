/*
 * Handles the main window's commands for tuning, the design checks, loading results and the
 * radiation-pattern views. Tuning, optimizing and the design advisor all follow the same order:
 * commit pending edits, rebuild the model, and stop on errors. The tuning and optimizing windows
 * then work on a clone of the project; only the values the user applies are written back, followed
 * by a grid refresh and a scheduled rebuild. Loading results fills `_results`, `_farField`,
 * `_currents` and `_wave` from a simulation folder, and `PlotPattern` draws all of them.
 * `MismatchAt` reads `_results` to turn radiation efficiency and gain into total efficiency and
 * realized gain.
 */
using System.Globalization;
using AntennaCore.Analysis;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Tuning;
using AvaPlot = ScottPlot.Avalonia.AvaPlot;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObnoTec;

namespace AntennaDesigner;

public partial class MainWindow
{
    // ---------- run as an OpenEMS file ----------

    /// <summary>
    /// Finds openEMS; when it is missing, says where to get it and lets the user pick the program file
    /// (openEMS.exe, or the bare openEMS binary). Returns null when the user cancels.
    /// </summary>
    async Task<string?> OpenEmsForRun()
    {
        // A saved path is used only while that file still exists; otherwise a search is made.
        var path = File.Exists(_settings.OpenEmsPath) ? _settings.OpenEmsPath : OpenEmsRunner.FindOpenEms();
        if (path != null)
        {
            // Settings are written only when the path changed, so a normal run does not rewrite
            // the settings file.
            if (_settings.OpenEmsPath != path) { _settings.OpenEmsPath = path; _settings.Save(); }
            return path;
        }
        var hint = OperatingSystem.IsWindows()
            ? "Run the LW RF Studio setup again to download it, or download it from studio.example/download (openEMS with its GPU engine), unzip it, then select openEMS.exe."
            : OperatingSystem.IsMacOS()
                ? "Install it (see openems.de: build it from source, or install it with Homebrew), then select the openEMS program."
                : "Build it from source into ~/opt/openEMS, where LW RF Studio finds it (see INSTALL-linux.txt and openems.de), or install your distribution's package; else select the openEMS program.";
        await Dialogs.Show(this, "openEMS was not found. " + hint, "openEMS");

        // After the message the user picks the program; a cancel returns null, and the callers
        // then stop without running.
        return await LocateOpenEms();
    }

    // ---------- 3D model: tool and heights ----------

    void Tool3D_Checked(object? sender, RoutedEventArgs e)
    {
        // Returns early while any of the named controls is still unset.
        if (Board3D == null || Tool3DSlice == null || SliceAxes == null) return;
        // Only a radio button that is now checked acts.
        if (sender is not RadioButton { IsChecked: true }) return;
        // Any tool other than the slice tool hides the axis choice and turns slicing off.
        var slice = sender == Tool3DSlice;
        SliceAxes.IsVisible = slice;
        Board3D.SliceTool = slice;
    }

    void Heights3D_Click(object? sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the scale as invariant text, and tags that do not parse are
        // ignored. For example, "0" shows as auto, "1" as true scale and "2.5" as "× 2.5".
        if (sender is not MenuItem { Tag: string tag }
            || !double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)) return;
        Board3D.SetHeightScale(scale);
        ToolTip.SetTip(Heights3D,
            "Heights: " + (scale == 0 ? "auto" : scale == 1 ? "true scale" : "× " + scale)
            + ". How much the heights are stretched; display only.");
    }

    void SliceAxis_Checked(object? sender, RoutedEventArgs e)
    {
        if (Board3D == null || SliceY == null || sender is not RadioButton { IsChecked: true }) return;
        // Any checked axis button other than SliceY selects X.
        Board3D.SetSliceAxis(sender == SliceY ? 'Y' : 'X');
    }

    /// <summary>The mesh window of the side cut: the cell grid of the last openEMS mesh.</summary>
    void OpenMeshSlice(char across, double at)
    {
        // The window gets a function rather than values, so each call sees the `_model` and
        // `_mesh` current at that moment.
        _meshSlice = new MeshSliceWindow(() =>
        (_model, _mesh), across, at);
        _meshSlice.Closed += (_, _) => _meshSlice = null;
        _meshSlice.CutChanged += (a, x) =>
        {
            // A cut moved in the mesh window is mirrored on the 3D board only when the board is
            // not in realistic mode.
            if (!Board3D.Realistic) Board3D.SetSlice(a, x);
        };
        _meshSlice.Show(this);
    }

    // ---------- RF calculator ----------

    void RfCalculator_Click(object? sender, RoutedEventArgs e)
    {
        // Only one calculator window exists at a time; a second click brings it to the front.
        if (_rfCalculator != null) { _rfCalculator.Activate(); return; }
        _rfCalculator = new RfCalculatorWindow(() =>
        {
            var model = _model;
            // Re-evaluated on each call: gives the highest relative permittivity of the current
            // model, or null when there is no model or no dielectric layer.
            return model != null && model.DielectricLayers.Any()
                ? model.MaxEpsilonR
                : (double?)null;
        });
        _rfCalculator.Closed += (_, _) => _rfCalculator = null;
        _rfCalculator.Show(this);
    }

    // ---------- tuning ----------

    async void Optimize_Click(object? sender, RoutedEventArgs e)
    {
        // A job in progress (a token source is set) blocks starting another.
        if (_cts != null) return;
        CommitEdits();
        Rebuild(live: false);
        if (HasErrors) { await ShowErrors(); return; }
        var remote = RemoteGpuOn;
        // With the remote GPU no local openEMS is needed; exe stays null and is passed on with the
        // null-forgiving operator.
        var exe = remote ? null : await OpenEmsForRun();
        if (!remote && exe == null) return;

        // The optimizer works on a clone, so the project changes only through the values applied
        // after OK.
        var probe = _project.Clone();
        var work = Path.Combine(SimulationFolder(), "optimize");
        // In remote mode the window gets the server and key, with a default server when the
        // setting is empty.
        var window = new OptimizeWindow(probe, exe!, work, remote
            ? (_settings.RemoteGpuServer == "" ? "https://studio.example" : _settings.RemoteGpuServer,
                _settings.RemoteGpuKey)
            : null)
        { UseGpu = _settings.UseGpu };
        // Preview shows intermediate values in the main view; `EndTunePreview` runs after the
        // dialog closes, whatever its result.
        window.Preview += PreviewTuning;
        var ok = await window.ShowDialog<bool?>(this);
        EndTunePreview();
        // Only an OK with applied values writes to the project.
        if (ok != true || window.AppliedValues is not { } values) return;
        ProjectTuning.Apply(_project, values);
        RefreshGrid(ParametersGrid);
        ScheduleRebuild();
        // Lists only keys that name project parameters, rounded to 4 decimals. The "+ 0" turns a
        // negative zero into zero, so -0.00001 shows as "0" and not "-0".
        StatusText.Text = "Optimized values applied: " + string.Join(", ",
            values.Where(kv => _project.Parameters.Any(p => p.Name == kv.Key))
                  .Select(kv => kv.Key + " = " + (Math.Round(kv.Value, 4) + 0).ToString("0.####", CultureInfo.InvariantCulture)))
            + ". Run the simulation (F5) to see the result; use the Accurate preset for the final check.";
    }

    /// <summary>
    /// Opens the tuning window with no suggestion.
    /// </summary>
    async void Tune_Click(object? sender, RoutedEventArgs e) => await OpenTune(null);

    // ---------- electrical and mechanical rules ----------

    void Validate_Click(object? sender, RoutedEventArgs e)
    {
        CommitEdits();
        // Any open validation window is closed first, leaving one.
        foreach (var open in OwnedWindows.OfType<ValidateWindow>().ToList()) open.Close();
        new ValidateWindow(() =>
        {
            CommitEdits(); // a number box that still holds a key must not flag a rule
            // Each call of the factory checks a fresh deep copy made through JSON, so edits made
            // while the rules run do not change what is being checked.
            var snapshot = AntennaCore.Model.AntennaProject.FromJson(_project.ToJson());
            // The window supplies the step and the callback for findings; the checker is bound to
            // the snapshot.
            return (step, found) => DesignValidator.Check(snapshot, step, found);
        }).Show(this);
    }

    async void DesignAdvisor_Click(object? sender, RoutedEventArgs e)
    {
        CommitEdits();
        Rebuild(live: false);
        if (HasErrors) { await ShowErrors(); return; }
        // The results count as current when no design hash was stored (empty) or when it still
        // matches the project's hash.
        var resultsCurrent = _results != null && (_resultsHash == "" || _resultsHash == _project.DesignHash());
        foreach (var open in OwnedWindows.OfType<DesignAdvisorWindow>().ToList()) open.Close();
        var window = new DesignAdvisorWindow(_project.Clone(), _results, resultsCurrent,
            _projectPath, SimulationFolder());
        // An advice is applied as soon as it is chosen, while the advisor window stays open.
        window.ActionChosen += (_, _) => { if (window.Chosen is { } advice) ApplyAdvice(advice); };
        window.Closed += (_, _) =>
        {
            FitAll();
            // On close both views are refitted, and a requested run starts as if Run had been
            // clicked.
            if (window.RunRequested) Run_Click(this, new RoutedEventArgs());
        };
        window.Show(this);
    }

    /// <summary>Fits the 2-D view and the 3-D board view to the design again.</summary>
    void FitAll()
    {
        Geometry.Fit();
        Board3D.ResetView();
    }

    /// <summary>What an advice of the design advisor does when it is chosen: the standard preset,
    /// the end criteria of -40 dB, a wider sweep, or the tuning window at its suggestion.</summary>
    async void ApplyAdvice(Advice advice)
    {
        var sim = _project.Simulation;
        switch (advice.Action)
        {
            case AdviceAction.UseStandard:
                // Index 1 of the preset box is the standard preset.
                PresetBox.SelectedIndex = 1;   // the standard settings to start from
                StatusText.Text = "Standard preset selected: run the simulation (F5), then open the design advisor again.";
                return;
            case AdviceAction.SetEndCriteriaAccurate:
                sim.EndCriteriaDb = -40;
                // The form is rebound so it shows the new value before the rebuild.
                BindSimulationForm();
                ScheduleRebuild();
                StatusText.Text = "End criteria set to -40 dB: run the simulation (F5), then open the design advisor again.";
                return;
            case AdviceAction.WidenSweep:
                sim.FStartGHz = advice.SweepStartGHz;
                // The stop frequency is taken only when it lies above the advised start.
                if (advice.SweepStopGHz > advice.SweepStartGHz) sim.FStopGHz = advice.SweepStopGHz;
                BindSimulationForm();
                ScheduleRebuild();
                StatusText.Text =
                    $"The sweep now starts at {advice.SweepStartGHz.ToString("0.###", CultureInfo.InvariantCulture)} GHz: " +
                    "run the simulation (F5), then open the design advisor again.";
                return;
            case AdviceAction.TuneParameter:
                // For this action the advice carries a suggestion, asserted non-null here.
                await OpenTune(advice.Tune!);
                return;
        }
    }

    /// <summary>
    /// Open the tuning window, at a chosen suggestion when one is given.
    /// </summary>
    async Task OpenTune(TuneSuggestion? suggestion)
    {
        // Same guard and order as optimizing; differences are the preset suggestion, the work
        // folder and how applied values are shown.
        if (_cts != null) return;
        CommitEdits();
        Rebuild(live: false);
        if (HasErrors) { await ShowErrors(); return; }
        var remote = RemoteGpuOn;
        var exe = remote ? null : await OpenEmsForRun();
        if (!remote && exe == null) return;

        var probe = _project.Clone();
        var localWork = Path.Combine(SimulationFolder(), "tune");
        var window = new TuneWindow(probe, exe!, localWork, remote
            ? (_settings.RemoteGpuServer == "" ? "https://studio.example" : _settings.RemoteGpuServer,
                _settings.RemoteGpuKey)
            : null)
        { UseGpu = _settings.UseGpu };
        // The suggestion is set before the window is shown.
        if (suggestion != null) window.Suggest(suggestion);
        window.Preview += PreviewTuning;
        var ok = await window.ShowDialog<bool?>(this);
        EndTunePreview();
        if (ok != true || window.AppliedValues is not { } values) return;
        ProjectTuning.Apply(_project, values);
        RefreshGrid(ParametersGrid);
        ScheduleRebuild();
        // Unlike optimizing, every applied key is listed, rounded to 2 decimals, with "+ 0" again
        // removing a negative zero.
        StatusText.Text = "Tuned values applied: " + string.Join(", ",
            values.Select(kv => kv.Key + " = " + (Math.Round(kv.Value, 2) + 0).ToString("0.##", CultureInfo.InvariantCulture)))
            + ". Run the simulation (F5) to see the result; use the Accurate preset for the final check.";
    }

    // ---------- run ----------

    void Stop_Click(object? sender, RoutedEventArgs e)
    {
        // Sets the sweep stop flag as well as cancelling the token, which is null when no run is
        // active.
        _sweepStop = true;
        _cts?.Cancel();
    }

    /// <summary>The context menu of a table: Duplicate and Delete, after any extra commands.</summary>
    /// <param name="extra">Context-menu commands before Duplicate and Delete (wire add/split/delete).</param>
    void RowMenu(DataGrid grid, EventHandler<RoutedEventArgs> duplicate, EventHandler<RoutedEventArgs> remove, params MenuItem[] extra)
    {
        // Shared by both closures: the pointer handler writes it and the menu's Opening handler
        // reads it.
        object? clicked = null;
        // Mark the row under the mouse BEFORE the menu opens.
        grid.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(null).Properties.IsRightButtonPressed)
            {
                // The pressed element's data context is the row item under the mouse.
                clicked = (e.Source as StyledElement)?.DataContext;
                MarkCell(e.Source);
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        var duplicateItem = new MenuItem { Header = "Duplicate" };
        duplicateItem.Click += duplicate;
        var deleteItem = new MenuItem { Header = "Delete" };
        deleteItem.Click += remove;
        var menu = new ContextMenu
        {
            ItemsSource = extra.Concat(new MenuItem[] { duplicateItem, deleteItem }).ToArray()
        };
        menu.Opening += (_, _) =>
        {
            // Only rows of this table are handled. A row that is already selected keeps the whole
            // multi-selection, so Duplicate and Delete act on all selected rows.
            if (clicked is not { } row || grid.ItemsSource?.Cast<object>().Contains(row) != true
                || grid.SelectedItems.Contains(row)) return;
            grid.SelectedItems.Clear();
            grid.SelectedItems.Add(row);
        };
        grid.ContextMenu = menu;
    }

    /// <summary>Makes the right-clicked row the selection, unless it is part of it already, so the
    /// row menu acts on that row.</summary>
    void MarkCell(object? source)
    {
        // Skips presses outside a grid, elements whose data context is the grid's own (not a row),
        // and rows already selected.
        if ((source as Visual)?.FindAncestorOfType<DataGrid>() is not { } grid
            || (source as StyledElement)?.DataContext is not { } row
            || row == grid.DataContext || grid.SelectedItems.Contains(row)) return;
        grid.SelectedItems.Clear();
        grid.SelectedItems.Add(row);
    }

    void ParametersMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_rightClickedParameter is not { } row)
        {
            // Without a right-clicked parameter row the menu does not open.
            e.Cancel = true;
            return;
        }
        if (ParametersGrid.SelectedItems.Contains(row)) return;
        ParametersGrid.SelectedItems.Clear();
        ParametersGrid.SelectedItems.Add(row);
    }

    // ---------- animated radiation pattern ----------

    /// <summary>Writes a caption in a framed white box at the top left of the bitmap.</summary>
    static void Caption(RenderTargetBitmap bitmap, string caption)
    {
        // The text is measured first so the box fits it.
        var text = new FormattedText(caption, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI, Inter, Arial", weight: Avalonia.Media.FontWeight.SemiBold), 16, Brushes.Black);
        // The box starts 6 px in; with text drawn at (12, 9) this leaves 6 px of padding left and
        // right and 3 px above and below.
        var box = new Rect(6, 6, text.Width + 12, text.Height + 6);
        // Passing false draws over the existing image instead of clearing it.
        using var context = bitmap.CreateDrawingContext(false);
        context.FillRectangle(Brushes.White, box);
        context.DrawRectangle(null, new Pen(Brushes.Gray, 1), box);
        context.DrawText(text, new Avalonia.Point(12, 9));
    }

    void Pause_Click(object? sender, RoutedEventArgs e)
    {
        if (_runner == null) return;
        var pause = !_runner.IsPaused;
        // `SetPaused` refuses outside time stepping; the button and status then stay as they were.
        if (!_runner.SetPaused(pause))
        {
            StatusText.Text = "Pause is only possible while openEMS is time stepping.";
            return;
        }
        PauseButton.Content = pause ? "▶ Resume" : "⏸ Pause";
        Log(pause ? "Simulation paused (openEMS keeps its memory; closing the program ends it)" : "Simulation resumed");
        StatusText.Text = pause ? "Simulation paused" : "Simulating...";
    }

    async void LoadResults_Click(object? sender, RoutedEventArgs e)
    {
        CommitEdits();
        Rebuild(live: false);
        // Only a missing model stops loading; the folder is then read against that model.
        if (_model == null) { await ShowErrors(); return; }
        var folder = await Dialogs.PickFolder(this, "Simulation folder (contains port_ut_1 / port_it_1)",
            Directory.Exists(SimulationFolder()) ? SimulationFolder() : null);
        if (folder == null) return;
        try
        {
            // Reads port 1; on a throw the earlier results stay and the pattern step is skipped.
            _results = OpenEmsRunner.LoadResults(_model, _project.Simulation, folder, 1);
            var hash = _project.DesignHash();
            // The voltage probe file's write time becomes the results time.
            var time = File.GetLastWriteTime(Path.Combine(folder, OpenEmsModelWriter.VoltageProbeName(1)));
            // Storing the current design hash marks the loaded results as matching this design.
            _resultsHash = hash;
            _resultsTime = time;
            _lastRunInfo = "";
            MarkDirty();
            PlotResults();
            // Switches to the second tab.
            ViewTabs.SelectedIndex = 1;
        }
        catch (Exception ex)
        {
            await Dialogs.Show(this, ex.Message, "Load results", MsgButtons.OK, MsgIcon.Error);
            return;
        }

        string? error = null;
        // Cleared first so a pattern from earlier results does not remain when this folder has
        // none.
        _farField = null;
        _currents = ReadCurrents(folder);
        _wave = ReadWave(folder);
        try
        {
            // An existing nf2ff.h5 is read directly. Otherwise, when field dumps exist, openEMS
            // computes the far field. Without an openEMS program there is no pattern and no error
            // text.
            if (File.Exists(Path.Combine(folder, "nf2ff.h5")))
                _farField = Nf2ff.Read(folder, OpenEmsModelWriter.VoltageProbeName(1), OpenEmsModelWriter.CurrentProbeName(1));
            else if (Nf2ff.HasDumps(folder))
            {
                var exe = File.Exists(_settings.OpenEmsPath) ? _settings.OpenEmsPath : OpenEmsRunner.FindOpenEms();
                if (exe != null)
                    _farField = await OpenEmsRunner.ComputeFarFieldAsync(exe, _project.Simulation, folder,
                        new Progress<SimulationProgress>(p => { if (p.LogLine != null) Log(p.LogLine); }), default);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
        {
            error = ex.Message;
        }
        PlotPattern(error);
    }

    SurfaceCurrentResult? ReadCurrents(string folder)
    {
        // Returns null without a model or without dumps; read failures are logged and also give
        // null.
        if (_model == null || !AntennaCore.OpenEms.SurfaceCurrents.HasDumps(folder)) return null;
        try
        {
            return AntennaCore.OpenEms.SurfaceCurrents.Read(folder, _model, OpenEmsModelWriter.VoltageProbeName(1));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
        {
            Log("Current distribution not available: " + ex.Message);
            return null;
        }
    }

    WaveFieldResult? ReadWave(string folder)
    {
        if (!AntennaCore.OpenEms.WaveField.HasDump(folder)) return null;
        try
        {
            // Read failures, including running out of memory, are logged and give null.
            return AntennaCore.OpenEms.WaveField.Read(folder);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or OutOfMemoryException)
        {
            Log("Wave field not available: " + ex.Message);
            return null;
        }
    }

    void Pattern3DMode_Changed(object? sender, RoutedEventArgs e)
    {
        if (Wave3D == null || Pattern3D == null) return;
        var wave = ShowWaveRadio.IsChecked == true;
        Wave3D.IsVisible = wave;
        Pattern3D.IsVisible = !wave;
        // Hiding the wave view also stops its animation.
        if (!wave) Wave3D.Stop();
    }

    void PlotCurrents()
    {
        CurrentView3D.FileStem = SafeName(_project.Name);
        CurrentView3D.SetCurrents(_currents, _model);
        Wave3D.FileStem = SafeName(_project.Name);
        Wave3D.SetField(_wave, _model, _project.Simulation.WaveField);
    }

    /// <summary>Draw the pattern; a missing far field says why when the reason is given.</summary>
    void PlotPattern(string? error = null)
    {
        PlotCurrents();
        var planes = new[] { PatternXY, PatternXZ, PatternYZ };
        // Tooltip registrations are reset before the plots are redrawn.
        foreach (var tips in _patternTips) tips.Reset();
        var far = _farField;
        Pattern3D.FileStem = SafeName(_project.Name);
        // Without a far field the 3D pattern gets no mismatch factor.
        Pattern3D.MismatchEfficiency = far == null ? null : MismatchAt(far.FrequencyHz);
        Pattern3D.SetPattern(far, _model);
        if (far == null)
        {
            foreach (var plane in planes) { plane.Plot.Clear(); plane.Refresh(); }
            PatternText.Text = error != null
                ? "No radiation pattern: " + error
                : "Run a simulation with 'Radiation pattern' enabled (Board & simulation tab) to see the far field.";
            return;
        }
        var (gain, peakTheta, peakPhi) = far.PeakGain();
        var mismatch = MismatchAt(far.FrequencyHz);
        // Total efficiency is radiation efficiency times mismatch. Realized gain adds
        // 10·log10(mismatch), with the mismatch floored at 1e-6 (-60 dB). For example, gain 5 dBi
        // with mismatch 0.9 gives 5 - 0.46 = 4.54 dBi.
        PatternText.Text =
            $"{far.FrequencyHz / 1e9:F4} GHz   Directivity {far.DirectivityDbi:F2} dBi   Radiation efficiency {far.Efficiency:P1}"
            + (mismatch is { } m ? $"   Total efficiency {far.Efficiency * m:P1}" : "")
            + $"   Peak gain {gain:F2} dBi"
            + (mismatch is { } mm ? $", realized {gain + 10 * Math.Log10(Math.Max(mm, 1e-6)):F2} dBi" : "")
            + $" at θ {peakTheta:F0}°, φ {peakPhi:F0}°";
        // One top value for all three cuts, so the polar plots share a scale.
        var top = Charts.PolarChart.TopDb(far);
        // The order matches `planes`: XY is the θ = 90° cut, XZ is φ = 0° and YZ is φ = 90°.
        var planeList = new[] { PatternPlane.Theta90, PatternPlane.ZeroPhi, PatternPlane.NinetyPhi };
        for (var i = 0; i < 3; i++)
        {
            var cut = far.Cut(planeList[i]);
            var traces = Charts.PolarChart.Draw(planes[i].Plot, cut, top);
            Func<int, string> describe = index => Charts.PolarChart.Tip(cut, index);
            // All three traces of a plane use the same tooltip text from the cut.
            _patternTips[i].Register(traces.Vertical, describe);
            _patternTips[i].Register(traces.Horizontal, describe);
            _patternTips[i].Register(traces.Total, describe);
            planes[i].Refresh();
        }
    }

    /// <summary>The mismatch factor (1 − |S11|², dimensionless) of the run at a frequency, interpolated
    /// between the solved points. Null without results or outside their band.</summary>
    double? MismatchAt(double hz)
    {
        var port = _results;
        // The first and last entries are treated as the band edges; outside them there is no
        // value.
        if (port == null || hz < port.FrequencyHz[0] || hz > port.FrequencyHz[^1]) return null;
        var s11 = PerformanceReport.Interpolate(port.FrequencyHz, port.S11, hz);
        // For example, |S11| = 0.5 gives 1 - 0.25 = 0.75. The Min keeps the factor from going
        // negative when |S11| exceeds 1.
        return 1 - Math.Min(s11.Magnitude * s11.Magnitude, 1);
    }

    string RunEngine()
    {
        string log;
        // The log text is copied under the log's lock.
        lock (_log) log = _log.ToString();
        // The last line starting with "Engine: " wins; without one the result is "openEMS".
        var engine = log.Split('\n').LastOrDefault(l => l.StartsWith("Engine: ", StringComparison.Ordinal));
        return engine == null ? "openEMS" : engine["Engine: ".Length..].Trim();
    }

    void ResultsReport_Click(object? sender, RoutedEventArgs e) => ShowResultsReport();

    async void RoomView_Click(object? sender, RoutedEventArgs e)
    {
        var far = _farField;
        if (far == null)
        {
            await Dialogs.Show(this, "There is no radiation pattern yet: run the simulation with the Accurate or Standard preset (F5).", "Room view");
            return;
        }
        // The project is captured so that settings from a window opened for an earlier project are
        // not written into a newly loaded one.
        var owner = _project;
        // Without matching results the mismatch factor is 1, meaning no mismatch loss.
        var window = new RoomViewWindow(far, MismatchAt(far.FrequencyHz) ?? 1,
            _project.Name, _model, _project.RoomView);
        window.SettingsClosed += settings =>
        {
            // Settings equal to the stored ones do not mark the project dirty.
            if (owner != _project || owner.RoomView?.Same(settings) == true) return;
            owner.RoomView = settings;
            _dirty = true;
            UpdateTitle();
        };
        window.Show(this);
    }

    void Range_Click(object? sender, RoutedEventArgs e) => OpenRange(RangeTool.Range);

    void MapCoverage_Click(object? sender, RoutedEventArgs e) => OpenRange(RangeTool.Coverage);

    void OpenRange(RangeTool tool)
    {
        // Without saved room-view settings a default setup with zero tilt is used.
        var setup = _project.RoomView?.ToSetup() ?? new RoomSetup { TiltDeg = 0 };
        // The far field may be null here; the mismatch factor is then 1.
        new RangeWindow(_farField, _farField is { } far ? MismatchAt(far.FrequencyHz) ?? 1 : 1,
            setup, _project.Name, _settings, tool).Show(this);
    }

    void ShowReportMenu_Click(object? sender, RoutedEventArgs e)
        => SetShowReport(ShowReportMenu.IsChecked);

    void SetShowReport(bool show)
    {
        // The setting, the menu check mark and the saved settings file are kept in step.
        _settings.ShowReportAfterRun = show;
        ShowReportMenu.IsChecked = show;
        _settings.Save();
    }
}
