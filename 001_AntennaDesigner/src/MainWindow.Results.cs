using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Licensing;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using ScottPlot;
using ScottPlot.DataViews;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    /// <summary>The Results report for the displayed results, in its own window: the same
    /// traffic-light summary the startup window opens with, the measured values behind it
    /// and the radar chart's levels.</summary>
    private async void ShowResultsReport()
    {
        if (_results == null)
        {
            await ObnoTec.Dialogs.Show(this, "There are no results yet: run the simulation first (F5).",
                "Results report", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Info);
            return;
        }
        var (report, context) = ResultsReportData();
        // The window's option is "don't show again", the inverse of the setting.
        new ResultsReportWindow(report, _results, _project.Name, context,
                showNextTime: !_settings.ShowReportAfterRun,
                setShowNextTime: dontShow => SetShowReport(!dontShow),
                analyze: () => DesignAdvisor_Click(null, new RoutedEventArgs()))
            .Show(this);
    }

    /// <summary>The report and its context line, shared by the window and the Report pane.</summary>
    private (PerformanceReport report, string context) ResultsReportData()
    {
        var sim = _project.Simulation;
        var report = PerformanceReport.Compute(_results!, _farField, sim.FarFieldFrequencyHz, adaptive: !sim.IsQuick);
        // IsFast is tested first, so it wins if both flags are set.
        string preset = sim.IsFast ? "Fast (estimate)" : sim.IsQuick ? "Standard" : "Accurate (final)";
        var parts = new List<string> { preset + " preset" };
        // A default time means no time was recorded for these results.
        if (_resultsTime != default)
            parts.Add("simulated " + _resultsTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (_lastRunInfo != "")
            parts.Add(_lastRunInfo);
        // An empty hash means none was recorded, so no change is reported.
        if (_resultsHash != "" && _resultsHash != _project.DesignHash())
            parts.Add("the design has changed since");
        return (report, string.Join(" · ", parts));
    }

    /// <summary>The Report pane for Results: the traffic lights, the measured values and the
    /// radar chart that the separate Results report window shows. Null while there are no
    /// results.</summary>
    private Control? ResultsReportPanel()
    {
        if (_results == null) return null;
        var (report, context) = ResultsReportData();
        return new Border { Background = Brushes.White, Child = ResultsReportWindow.Build(report, _results, _project.Name, context) };
    }

    private async void ExportPattern_Click(object? sender, RoutedEventArgs e)
    {
        if (_farField == null)
        {
            await ObnoTec.Dialogs.Show(this, "No radiation pattern yet.", "Export", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.None);
            return;
        }
        var path = await ObnoTec.Dialogs.SaveFile(this, "Export radiation pattern", "CSV (*.csv)|*.csv", SafeName(_project.Name) + "_pattern.csv");
        if (path == null) return;
        try
        {
            _farField.SaveCsv(path);
            StatusText.Text = "Exported " + path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await ObnoTec.Dialogs.Show(this, ex.Message, "Export failed", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error, "Yes", "No"); }
    }

    private async void LoadReference_Click(object? sender, RoutedEventArgs e)
    {
        var path = await ObnoTec.Dialogs.OpenFile(this, "Load reference S11", "Touchstone / CSV (*.s1p;*.csv)|*.s1p;*.csv|All files|*.*");
        if (path == null) return;
        try
        {
            _reference = ReferenceTrace.Load(path);
            MarkDirty();
            PlotResults();
            // A measured overlay is on the S11, Z and VSWR graphs; showing the Smith chart
            // alone on the Antenna tab makes it look like the command did nothing.
            ViewTabs.SelectedIndex = 1;
        }
        catch (Exception ex) { await ObnoTec.Dialogs.Show(this, ex.Message, "Load reference", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error); }
    }

    private void ClearReference_Click(object? sender, RoutedEventArgs e)
    {
        // Only mark the project dirty when a trace was actually removed.
        if (_reference != null) MarkDirty();
        _reference = null;
        PlotResults();
    }

    private string? ApplyMatch(string text)
    {
        try
        {
            // Compared by the printed form, so entering the same network again does not mark the
            // project dirty.
            var before = _match?.ToString() ?? "";
            // An empty text removes the matching network.
            _match = string.IsNullOrWhiteSpace(text) ? null : MatchingNetwork.Parse(text);
            if ((_match?.ToString() ?? "") != before) MarkDirty();
            StatusText.Text = _match == null ? "Matching network cleared" : $"Matching network: {_match}";
            PlotResults();
            // Null means success. Otherwise the parse message is returned for the caller to show.
            return null;
        }
        catch (FormatException ex)
        {
            StatusText.Text = ex.Message;
            return ex.Message;
        }
    }

    private void Log(string line)
    {
        // Called from background simulation threads as well as the UI.
        lock (_log) _log.AppendLine(line);
        // The Run tab's controls belong to the UI thread, so the flush always runs there.
        if (Dispatcher.UIThread.CheckAccess()) FlushLog();
        else Dispatcher.UIThread.Post(FlushLog);
    }

    /// <summary>Opens SmithMatch, bringing an already open session to the front.</summary>
    private SmithMatch.MainForm OpenSmithMatch()
    {
        if (_smith is { IsClosed: false })
        {
            // Restore a minimized window first, because activating it alone would leave it out of
            // sight.
            if (_smith.WindowState == WindowState.Minimized)
                _smith.WindowState = WindowState.Normal;
            _smith.Activate();
            return _smith;
        }
        _smith = new SmithMatch.MainForm { Icon = Icon };
        _smith.Show();
        return _smith;
    }

    private void SmithMatch_Click(object? sender, RoutedEventArgs e) => OpenSmithMatch();

    /// <summary>Opens SmithMatch with the point under cursor as its active load.</summary>
    private string? SendToSmithMatch(double frequencyHz)
    {
        if (_results == null)
            return "Run a simulation first: SmithMatch gets the simulated antenna impedance.";
        var z = AutoMatch.ImpedanceAt(_results, frequencyHz);
        OpenSmithMatch().AddLoad(z, frequencyHz, _results.Z0);
        StatusText.Text = $"Sent Zin = {z.Real:F1} {(z.Imaginary < 0 ? "−" : "+")} j{Math.Abs(z.Imaginary):F1} Ω at {frequencyHz / 1e9:0.###} GHz to SmithMatch";
        return null;
    }

    /// <summary>Closes an open SmithMatch window before the exit, so it can settle its own
    /// session first. Returns false when the exit should stop there (the user chose Cancel).</summary>
    private async Task<bool> CloseSmithMatch()
    {
        // With no open SmithMatch, nothing can cancel the exit.
        if (_smith is not { IsClosed: false }) return true;
        return await _smith.CloseAsync();
    }

    private async void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (_closeConfirmed)
        {
            // Second pass: the exit was already confirmed, so only a running simulation is
            // stopped.
            _cts?.Cancel();
            return;
        }
        // Closing can't wait for the async dialogs, so this close is always cancelled. Close() is
        // called again once everything has been confirmed.
        e.Cancel = true;
        if (!await ConfirmDiscard()) return;
        if (!await CloseSmithMatch()) return;
        // Set before Close() so the second pass through this handler takes the early return.
        _closeConfirmed = true;
        Close();
    }

    private async void Licence_Click(object? sender, RoutedEventArgs e) => await ShowLicence();

    private async Task ShowLicence()
    {
        var dialog = new LicenseWindow();
        await dialog.ShowDialog<bool?>(this);
        if (!dialog.LicenceActivated) return;
        UpdateTitle();
        StatusText.Text = Edition.Describe();
    }

    /// <summary>Updates the progress panel and bar with a live sample from SimulationRunner,
    /// and adds one point to the energy plot when this sample is the next one scheduled.</summary>
    private void ShowProgress(ProgressSnapshot s, bool newEnergySample)
    {
        // The phases before and after the mesh check and the time stepping have no fraction
        // to show, so the bars run indeterminate then. Both bars move together so whichever
        // one is visible does.
        bool indeterminate = s.Phase is SimulationPhase.Preparing or SimulationPhase.Setup
                                      or SimulationPhase.PostProcessing or SimulationPhase.FarField;
        string figure = indeterminate ? "" : $" {s.Fraction:P0}";
        string left = s.RemainingSeconds is { } rem && s.Phase == SimulationPhase.Decay
            ? ", about " + Duration(TimeSpan.FromSeconds(rem)) + " left" : "";
        string elapsed = Duration(TimeSpan.FromSeconds(s.ElapsedSeconds));
        foreach (var bar in new[] { SimProgress, ProgressLarge })
        {
            bar.IsIndeterminate = indeterminate;
            // Set even while indeterminate, so EndProgress can copy the last real value to the
            // large bar.
            bar.Value = s.Fraction;
        }
        SimProgressText.Text = s.PhaseText + figure;
        ProgressTitle.Text = s.PhaseText + figure;
        ProgressTime.Text = s.Phase == SimulationPhase.Excitation
            ? elapsed + " elapsed; the time left is known once the energy starts to fall"
            : elapsed + " elapsed" + left;
        ProgressDetail.Text = s.Timestep > 0
            ? $"Energy −{s.DecayDb:F1} dB of −{s.TargetDb:F0} dB (end criterion)" +
              $"   ·   timestep {s.Timestep:N0}" + (s.ExcitationTimesteps > 0 ? $" (pulse {s.ExcitationTimesteps:N0})" : "") +
              (s.SpeedMCellsPerSecond > 0 ? $"   ·   {s.SpeedMCellsPerSecond:F0} Mcells/s" : "")
            : "";
        if (newEnergySample)
        {
            // Stored negated so the curve falls as the energy decays.
            _energy.Add((s.ElapsedSeconds, -s.DecayDb));
            _energyTarget = s.TargetDb;
            PlotEnergy(s);
        }
    }

    private void EndProgress(string text, bool error = false)
    {
        SimProgress.IsIndeterminate = ProgressLarge.IsIndeterminate = false;
        ProgressLarge.Value = SimProgress.Value;
        SimProgressText.Text = text;
        ProgressTitle.Text = text;
        // Keep the elapsed time when there is an energy curve to go with it.
        if (_energy.Count == 0) ProgressTime.Text = "";
    }

    /// <summary>The remaining-energy curve of the progress panel, with a dotted red line at
    /// the level the simulation stops at.</summary>
    private void PlotEnergy(ProgressSnapshot? s)
    {
        var plot = EnergyPlot.Plot;
        plot.Clear();
        plot.XLabel("Time (s)");
        plot.YLabel("Energy (dB)");
        plot.Axes.Bottom.Label.FontSize = 12;
        plot.Axes.Left.Label.FontSize = 12;
        // TargetDb is a positive decay figure, while the curve holds negative levels. For example,
        // 40 dB puts the line at −40 and the axis from −45 to 3.
        double target = -_energyTarget;
        // Dotted, so the line tells apart from the energy curve at a glance.
        var line = plot.Add.HorizontalLine(target, 2);
        line.LinePattern = LinePattern.Dotted;
        line.Color = ScottPlot.Colors.Red;

        // Axis width used before any energy sample arrives.
        double xMax = 10;
        if (_energy.Count > 0)
        {
            var curve = plot.Add.ScatterLine(_energy.Select(e => e.Time).ToArray(),
                _energy.Select(e => e.Db).ToArray());
            curve.LineWidth = 2;
            curve.MarkerSize = 4;
            xMax = _energy[^1].Time;
            // Dashed guide from the last point to where remaining energy reaches the end
            // line, at the solver's current rate; that reached point is the estimated remaining
            // time (redrawn from each new sample, so the estimate moves as the decay steepens).
            if (s is { RemainingSeconds: { } remaining, Phase: SimulationPhase.Decay })
            {
                var guide = plot.Add.Line(s.ElapsedSeconds, -s.DecayDb, s.ElapsedSeconds + remaining, target);
                guide.LinePattern = LinePattern.Dashed;
                guide.Color = ScottPlot.Colors.Gray;
                xMax = s.ElapsedSeconds + remaining;
            }
        }
        plot.Axes.SetLimits(0, xMax * 1.05, target - 5, 3);
        EnergyPlot.Refresh();
    }

    /// <summary>
    /// For example, 3725 s gives "1:02:05" and 125 s gives "2:05".
    /// </summary>
    private static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>Restarts the on-demand check for the model that is about to run
    /// (RunSimulation and CheckCurrentMesh).</summary>
    private void ResetUnused(EvaluatedModel model, Mesh? mesh)
    {
        _runModel = model;
        _runMesh = mesh;
        // Drop the cached search so the next warning searches this model, not the previous one.
        _unusedFound = null;
        _unusedShown.Clear();
        _unusedWarnings.Clear();
    }

    /// <summary>openEMS does not say where the copper left out on a property went, and losing
    /// a feature silently changes the design; so the first warning about such a property
    /// finds the culprits on a background task (a list is not built until somebody suffers)
    /// and follows it with which ones there are, linked to the geometry they belong to.</summary>
    private async Task ExplainUnusedAsync(string type, string property,
        SimulationSettings sim)
    {
        if (property.StartsWith("port_", StringComparison.Ordinal) || !property.StartsWith("metal_", StringComparison.Ordinal)) return;
        // Explain each primitive type and property pair only once per run. The set is cleared by
        // ResetUnused.
        if (!_unusedWarnings.Add(type + "|" + property)) return;
        if (_runModel is not { } model) return;
        var mesh = _runMesh;
        // One search is shared by every warning in this run, and its result is reused by later
        // warnings. If the run has no mesh of its own, one is generated from the same model and
        // settings.
        _unusedFound ??= Task.Run(() =>
            MeshCoverage.Find(model, mesh ?? MeshGenerator.Generate(model, sim)));
        List<UnusedShape> found;
        // The task rethrows its exception on every await, so each later warning also returns here
        // without adding lines.
        try { found = await _unusedFound; }
        catch (Exception) { return; }       // a warning about another problem must not be lost
        var shapes = found.Where(u => u.Property == property && u.PrimitiveType == type).ToList();
        var trouble = shapes.Where(u => !u.Covered).ToList();
        // When every shape was covered, list them all as "reported, but simulated" rather than
        // showing nothing.
        var shown = trouble.Count > 0 ? trouble : shapes;
        var layer = property["metal_".Length..];
        // Log appends to the same buffer from background threads. These lines reach the Run tab at
        // the next FlushLog.
        lock (_log)
        {
            if (shown.Count == 0)
                _log.AppendLine($"  -> LW RF Studio: openEMS does not say which {(type == "Box" ? "rectangle" : "polygon")} on {layer}; " +
                                "every one has a mesh cell edge through it.");
            else
            {
                _log.AppendLine("  -> LW RF Studio: " + (trouble.Count > 0 ? "copper left out" : "reported, but simulated") +
                                " on " + layer + (shown.Count > 1 ? $", {shown.Count} shapes" : "") +
                                " (click a name to see it on the geometry):");
                foreach (var u in shown)
                {
                    // The shape goes in by its index between two markers; FlushLog turns it
                    // into a link.
                    var index = _unusedShown.FindIndex(x => x.Name == u.Name && x.Layer == u.Layer);
                    // A shape already listed keeps its first index, so repeated mentions link to
                    // the same entry.
                    if (index < 0) { _unusedShown.Add(u); index = _unusedShown.Count - 1; }
                    _log.AppendLine($"       {LinkStart}{index}{LinkEnd} {u.Summary}");
                }
            }
            // The advice is about the copper that was left out, so it goes with that.
            if (trouble.Count > 0)
                foreach (var a in MeshCoverage.Advice)
                    _log.AppendLine("     " + a);
        }
    }

    /// <summary>Shows an unused shape: switches to the 2D plan, highlights it (with its mesh
    /// cell edges) and opens it on the Configure panel so it can be edited.</summary>
    private void ShowUnused(UnusedShape u)
    {
        ViewTabs.SelectedIndex = 0;                  // Geometry, where both are wanted
        View2D.IsChecked = true;
        if (ShowMeshBox.IsChecked != true)          // the cell edges that caused it are the point
        {
            ShowMeshBox.IsChecked = true;
            // Setting IsChecked in code does not raise Click, so the mesh handler is called
            // directly.
            Mesh_Click(ShowMeshBox, new RoutedEventArgs());
        }
        var row = _project.Shapes.FirstOrDefault(r => r.Name == u.Name);
        if (row != null)
        {
            ShapesGrid.SelectedItems.Clear();
            EditorTabs.SelectedItem = ShapesTab;
            ShapesGrid.ScrollIntoView(row, null);
        }
        Geometry.HighlightShapes = new Avalonia.Collections.AvaloniaList<string> { u.Name };
        var b = u.Bounds;
        Geometry.FocusOn((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2,
            Math.Max(Math.Max(b.Width, b.Height) * 1.6, 3));
        Geometry.InvalidateVisual();
        StatusText.Text = u.Reason;
    }

    private void ClearLog()
    {
        LogText.Inlines?.Clear();
        // Reset together with the inlines so the trimming in FlushLog counts from zero.
        _logLength = 0;
    }

    /// <summary>Appends the log buffer to the Run tab. Normal lines are one Run each; the
    /// shape names within the restart warnings are links (their index is in the buffer), so
    /// a long log only touches the Run it actually has text in.</summary>
    private void FlushLog()
    {
        string text;
        lock (_log)
        {
            if (_log.Length == 0) return;
            text = _log.ToString();
            _log.Clear();
        }
        const int maxChars = 400_000;
        LogText.Inlines ??= new InlineCollection();
        var inlines = LogText.Inlines;

        void Append(string part)
        {
            if (part.Length == 0) return;
            inlines.Add(new Run(part));
            _logLength += part.Length;
        }

        var pos = 0;
        while (pos < text.Length)
        {
            var mark = text.IndexOf(LinkStart, pos);
            if (mark < 0) { Append(text[pos..]); break; }
            var end = text.IndexOf(LinkEnd, mark);
            Append(text.Substring(pos, mark - pos));
            // The text between the markers must be an index into _unusedShown. An index that no
            // longer fits (the list is cleared for each run) is left out, with no link.
            if (end > mark && int.TryParse(text.AsSpan(mark + 1, end - mark - 1), out var n) && n < _unusedShown.Count)
                inlines.Add(LogLink(_unusedShown[n]));
            // If there is no closing marker, skip only the opening one so the loop still moves
            // forward.
            pos = end > mark ? end + 1 : mark + 1;
        }
        while (_logLength > maxChars && inlines.Count > 0)
        {
            if (inlines[0] is Run r && r.Text is { } rt && _logLength - rt.Length < maxChars - 200_000)
            {
                // Trim the oldest Run to leave exactly maxChars - 200_000 characters. For example,
                // with 410,000 in the log and a first Run of 250,000, removing the whole Run would
                // leave 160,000, so the cut is 210,000, the Run keeps 40,000 and the log ends at
                // 200,000.
                int cut = _logLength - (maxChars - 200_000);
                r.Text = rt[cut..];
                _logLength -= cut;
                break;
            }
            // Link containers count for nothing in _logLength, so removing one does not change the
            // count.
            _logLength -= (inlines[0] as Run)?.Text?.Length ?? 0;
            inlines.RemoveAt(0);
        }
        Dispatcher.UIThread.Post(() => LogScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>The shape's name, underlined, opens it when clicked. The button's padding and
    /// margins are zeroed so the run keeps its size in the text line.</summary>
    private InlineUIContainer LogLink(UnusedShape u)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = u.Name, TextDecorations = TextDecorations.Underline,
                FontFamily = LogText.FontFamily, FontSize = LogText.FontSize, FontWeight = Avalonia.Media.FontWeight.SemiBold,
            },
            Padding = new Thickness(0), Margin = new Thickness(0), MinHeight = 0,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Brush.Parse(u.Covered ? "#3A6EA5" : "#C0392B"),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            [ToolTip.TipProperty] = "Show it on the geometry, with the mesh",
        };
        button.Click += (_, _) => ShowUnused(u);
        // Sit the button on the text bottom so the link lines up with the surrounding log text.
        return new InlineUIContainer(button) { BaselineAlignment = BaselineAlignment.TextBottom };
    }

    private void ClearPlots()
    {
        foreach (var p in new[] { S11Plot, ZPlot, VswrPlot, SmithPlot })
        {
            p.Plot.Clear();
            p.Refresh();
        }
        ResonanceText.Text = "";
        // Keep a loaded measurement visible when the active design is reset.
        if (_reference != null) PlotResults();
        PlotPattern(null);
    }

    private DataTips[] AllTips => new[] { _s11Tips, _zTips, _vswrTips, _smithTips };

    private static Func<int, string> ResultTip(PortResults r, string label)
    {
        var db = r.S11dB;
        var vswr = r.Vswr;
        return i => $"{label}\n{r.FrequencyHz[i] / 1e9:F4} GHz\nS11 {db[i]:F2} dB\n" +
                    $"Zin {r.Zin[i].Real:F1} {(r.Zin[i].Imaginary < 0 ? "−" : "+")} j{Math.Abs(r.Zin[i].Imaginary):F1} Ω\nVSWR {Math.Min(vswr[i], 999):F2}";
    }

    private static Func<int, string> ReferenceTip(ReferenceTrace t, double z0) => i =>
    {
        var db = t.S11dB[i];
        // Clamped so that 0 dB (total reflection) gives a large finite VSWR, about 2,000,000,
        // instead of dividing by zero.
        var rho = Math.Min(Math.Pow(10, db / 20), 0.999999);
        var tip = $"Reference: {t.Name}\n{t.FrequencyHz[i] / 1e9:F4} GHz\nS11 {db:F2} dB\nVSWR {(1 + rho) / (1 - rho):F2}";
        // Only a single-port file has an impedance here: S21/S12 of a through line is not
        // its input impedance, so don't invent one.
        if (t.S11 != null)
        {
            // Z = Z0(1+Γ)/(1−Γ). For example, Γ = 0 gives Z0, and Γ = 1/3 with Z0 = 50 gives 100
            // Ω.
            var z = z0 * (1 + t.S11[i]) / (1 - t.S11[i]);
            tip += $"\nZ {z.Real:F1} {(z.Imaginary < 0 ? "−" : "+")} j{Math.Abs(z.Imaginary):F1} Ω";
        }
        return tip;
    };
}
