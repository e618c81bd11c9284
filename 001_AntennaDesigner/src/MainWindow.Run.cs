/*
 * Runs one simulation from the Run button. It commits edits, rebuilds and checks the design, then
 * chooses the remote GPU runner or a local openEMS executable and awaits it, while a Progress
 * callback feeds the log, status, taskbar and mode line. A non-null _cts marks a run in progress:
 * it blocks a second start, and the callback reads it to ignore late reports. On success the
 * outputs are stored with the design hash and written to the simulation folder, and the finally
 * block restores the controls whatever the outcome.
 */
using System.IO;
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using Avalonia.Interactivity;
using ObnoTec;

namespace AntennaDesigner;

public partial class MainWindow
{
    private async void Run_Click(object? sender, RoutedEventArgs e)
    {
        if (_cts is not null)
            return;

        // Pending edits are committed before Rebuild so the rebuilt model, and the HasErrors read
        // from it, reflect them.
        CommitEdits();
        Rebuild();
        if (HasErrors)
        {
            // Completing _runDone here releases any code awaiting this run even though no
            // simulation starts.
            _runDone?.TrySetResult();
            await ShowErrors();
            return;
        }

        var remote = RemoteGpuOn;
        // Remote runs need no local executable; a null from OpenEmsForRun ends the click quietly.
        var exe = remote ? null : await OpenEmsForRun();
        if (!remote && exe is null)
        {
            _runDone?.TrySetResult();
            return;
        }

        // OpenEmsForRun was awaited, so another click may have started a run meanwhile; checking
        // again keeps only one _cts alive.
        if (_cts is not null)
            return;

        var dir = SimulationFolder();
        var model = _model;
        var sim = _project.Simulation;
        _cts = new CancellationTokenSource();

        RunButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        PauseButton.IsEnabled = !remote;
        PauseButton.Content = "⏸ Pause";
        SimProgress.Value = 0;
        // The progress callback appends to _log from its reports, so clearing it takes the same
        // lock.
        lock (_log) _log.Clear();
        ClearLog();
        _logTimer.Start();
        ResetUnused(model, _mesh);
        LogTab.IsSelected = true;
        StatusText.Text = remote ? "Simulating on the remote PC..." : $"Simulating in {dir}...";

        var start = DateTime.Now;
        // The hash is taken before the run, so the results are tagged with the design they were
        // computed from even if it is edited during the run.
        var hash = _project.DesignHash();
        _energy.Clear(); PlotEnergy(null);
        ProgressLoad.Text = "";
        var progress = new Progress<SimulationProgress>(p =>
        {
            // The log line is kept for the Run tab, and a line about copper that openEMS left out
            // is explained with the shapes it means.
            if (p.LogLine != null) lock (_log) _log.AppendLine(p.LogLine);
            if (p.LogLine != null && MeshCoverage.ParseWarning(p.LogLine) is { } flagged)
                _ = ExplainUnusedAsync(flagged.Name, flagged.Filter, sim);
            // A report handled after the run has ended (its _cts cleared) leaves the results, the
            // status and the mode line as the end of the run set them.
            if (_cts is null) return;
            // The machine's load, as the runner measures it.
            var load = p.Load != null ? $"\n{p.Load}" : "";
            // The memory budget comes only from a local runner; remote runs leave _runner null.
            var budget = _runner?.LastMemoryBudget is { } b ? $"\nGPU memory: {b}" : "";
            ProgressLoad.Text = budget + load;
            LogTab.IsSelected = true;
            StatusIcon.Foreground = StatusBrushes.Run;
            // Reports without a State update only the log and load lines.
            if (p.State is not { } state) return;
            ShowProgress(state, p.EnergyDb != null);
            StatusText.Text = state.PhaseText;
            ObnoTec.Win.SetProgress(state.Fraction);
            ObnoTec.Win.SetProgressState(ObnoTec.Win.TaskbarProgressState.Normal);
            ModeText.Text = $"Simulating ({state.PhaseText})";
        });
        // IsFast wins over IsQuick, so a sim with both set gives "fast"; neither set gives
        // "accurate".
        string preset = sim.IsFast ? "fast" : sim.IsQuick ? "standard" : "accurate";

        // Both reports run in the background and are never awaited, so they cannot delay or fail
        // the run.
        _ = Task.Run(() => AntennaCore.Stats.Becky.Upload(_model, sim, _project.Name,
            preset, _mesh?.Lines, _mesh?.BoxW, _mesh?.BoxH));
        _ = Task.Run(() => AntennaCore.Licensing.Edition.ReportRun("app " + preset));

        try
        {
            SimulationOutput output;
            if (remote)
            {
                // An empty server setting falls back to a built-in address.
                var r = new RemoteGpuRunner(_settings.RemoteGpuServer == "" ? "https://remote-gpu.example" : _settings.RemoteGpuServer,
                    _settings.RemoteGpuKey);
                output = await r.RunAsync(model, sim, dir, _project.Name, progress, _cts.Token, _project);
            }
            else
            {
                _runner = new OpenEmsRunner(exe) { UseGpu = _settings.UseGpu };
                output = await _runner.RunAsync(model, sim, dir, progress, _cts.Token);
            }
            _results = output.Results;
            SimProgress.Value = 1;
            EndProgress($"Finished in {Duration(DateTime.Now - start)}");
            StatusText.Text = $"Simulation finished in {DateTime.Now - start:mm\\:ss}. " +
                              $"Results in {dir}";
            _farField = output.FarField;
            _currents = output.Currents;
            _wave = output.Wave;
            _resultsHash = hash;
            _resultsTime = DateTime.Now;
            // MarkDirty flags the project because it now holds new results.
            MarkDirty();

            output.Results.SaveCsv(Path.Combine(dir, "s11.csv"));
            output.Results.SaveTouchstone(Path.Combine(dir, "antenna.s1p"));
            // The pattern file is written only when the run produced a far field.
            _farField?.SaveCsv(Path.Combine(dir, "pattern.csv"));
            PlotResults();
            PlotPattern(output.FarFieldError);
            ViewTabs.SelectedIndex = 1;
            _lastRunInfo = $"{(remote ? "Remote GPU" : RunEngine())}, " +
                           $"{Duration(DateTime.Now - start)}";
            // The report opens only for non-quick runs, when the setting is on and _captureDir is
            // null.
            if (!sim.IsQuick && _settings.ShowReportAfterRun && _captureDir is null)
                ShowResultsReport();
        }
        catch (OperationCanceledException)
        {
            // Stop cancels through _cts.Token, which surfaces here as OperationCanceledException.
            StatusText.Text = "Simulation stopped.";
            EndProgress("Stopped");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Simulation failed.";
            EndProgress("Failed", error: true);
            Log($"ERROR: {ex.Message}");
            // The text from Offline(ex) is shown when it is non-null, otherwise the raw message.
            await Dialogs.Show(this, Offline(ex) ?? ex.Message, "Simulation failed", MsgButtons.OK, MsgIcon.Error);
        }
        finally
        {
            _cts.Dispose();
            _runDone?.TrySetResult();
            // Clearing _cts makes later progress reports return early and allows the next run to
            // start.
            _cts = null;
            _runner = null;
            PauseButton.IsEnabled = false;
            // The label is reset in case the run ended while paused.
            PauseButton.Content = "⏸ Pause";
            RunButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            ModeText.Text = "";
            _logTimer.Stop();
            FlushLog();
        }
    }
}
