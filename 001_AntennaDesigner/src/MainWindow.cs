/*
 * Runs the project side of the main window, from loading and undo to saving. Loading clears every
 * cached result and rebinds each table to the project's own collections. It then restores results
 * stored in the project, or else results found in the simulation folder. Each edit flows through
 * CommitEdits, ScheduleRebuild and Rebuild, which regenerate geometry and mesh and record the
 * project's JSON as an undo snapshot; a tuning preview pauses that recording through _tuneBackup
 * until EndTunePreview puts the replaced expressions back. Saving attaches the current results to
 * the project only for the write, and trial and new-version notices reach the title, status bar
 * and dialogs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaDesigner;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    // Projects
    // ------------------------------------------------------------------

    private void LoadProject(AntennaProject project, string? path = null)
    {
        // Every cached result is cleared first, so plots and the matching network from the
        // previous project do not carry over to this one.
        _project = project;
        _projectPath = path;
        _dirty = false;
        _results = null;
        _farField = null;
        _currents = null;
        _wave = null;
        _reference = null;
        _match = null;
        // Empty text clears the matching panel; RestoreResults may fill it again at the end.
        MatchPanel.Load("");
        // The results come in through the project: they do not belong in the undo stack.
        var loaded = project.Results;
        // Clearing Results before Reset keeps them out of the history's base snapshot, while the
        // local loaded still holds them for RestoreResults at the end.
        project.Results = null;
        _history.Reset(project.ToJson());
        // Each table views the project's own observable collection, so its rows are the project
        // objects themselves.
        ParametersGrid.ItemsSource = new DataGridCollectionView(project.Parameters);
        ShapesGrid.ItemsSource = new DataGridCollectionView(project.Shapes);
        FeedsGrid.ItemsSource = new DataGridCollectionView(project.Feeds);
        RefreshExcitedFeeds();
        ViasGrid.ItemsSource = new DataGridCollectionView(project.Vias);
        HolesGrid.ItemsSource = new DataGridCollectionView(project.Holes);
        VolumesGrid.ItemsSource = new DataGridCollectionView(project.Volumes);
        // Selections are dropped now and again once loading has settled (see the posted action
        // below).
        foreach (var grid in new[] { ParametersGrid, ShapesGrid, FeedsGrid,
                                     ViasGrid, HolesGrid, VolumesGrid })
        {
            grid.SelectedItems.Clear();
        }
        // The stackup grid takes the collection directly, without a collection view.
        StackupGrid.ItemsSource = project.Stackup;
        BindSimulationForm();
        ShowPreset();
        // Null clears any parameter chosen for tuning.
        SelectTuneParameter(null);
        UpdateTitle();
        // Rebuild sets _model, which LoadPreviousResults needs to parse the folder's results, so
        // it must come before them.
        Rebuild();
        ClearPlots();
        // Posted at Loaded priority so fitting runs after layout has sized the geometry view.
        Dispatcher.UIThread.Post(Geometry.Fit, DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(() =>
        {
            // Focus and layout re-run after loading may pull a grid's selection along again.
            foreach (var grid in new[] { ParametersGrid, ShapesGrid, FeedsGrid,
                                         ViasGrid, HolesGrid, VolumesGrid, StackupGrid })
                grid.SelectedItems.Clear();
            UpdateHandles();
        }, DispatcherPriority.Loaded);
        // Only a project with a file path becomes the last and a recent project; an unsaved new
        // one leaves the settings alone.
        if (path != null)
        {
            _settings.LastProject = path;
            _settings.AddRecent(path);
            _settings.Save();
        }
        // Results stored in the file win; the simulation folder is read only when the project
        // holds none and a path exists.
        if (loaded != null)
            RestoreResults(loaded);
        else if (path != null)
            LoadPreviousResults();
    }

    /// <summary>Parses and shows results stored in a project file (previous openEMS run).</summary>
    private void RestoreResults(StoredResults stored)
    {
        try
        {
            // Each part is optional: a missing part leaves its field null and the plots show only
            // what is there.
            _results = stored.Port?.ToResults();
            _farField = stored.FarField?.ToResult();
            _currents = stored.Currents?.ToResult();
            // Wave data is not among the stored results: it is always read from the simulation
            // folder.
            _wave = ReadWave(SimulationFolder());
            _reference = stored.Reference?.ToTrace();
            MatchPanel.Load(stored.Matching ?? "");
            // Matching text that does not parse is still shown in the panel, but no network object
            // is kept.
            try { _match = stored.Matching != null ? MatchingNetwork.Parse(stored.Matching) : null; }
            catch (FormatException) { _match = null; }
            (_resultsHash, _resultsTime) = (stored.DesignHash, stored.SimulatedAt);
            _lastRunInfo = "";
            PlotResults();
            PlotPattern(null);
            // With no port results the status bar is left alone; otherwise the stored hash is
            // compared with the current design's to warn that the results may be stale.
            if (_results != null)
                StatusText.Text = $"Results of the simulation of {stored.SimulatedAt:yyyy-MM-dd HH:mm}"
                    + $" restored from the project"
                    + (stored.DesignHash == _project.DesignHash() ? "" :
                       " (the design has changed since: run the simulation again to update them)");
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or ArgumentException)
        {
            // Results belong to the project, not the other way round: unreadable ones are dropped.
            _results = null;
            _farField = null;
            _currents = null;
            PlotResults();
            PlotPattern(null);
            // The full message goes to the log and the status bar points there.
            Log("The results saved in the project could not be read: " + ex.Message);
            StatusText.Text = "The results saved in the project could not be read (see the Log tab)";
        }
    }

    /// <summary>Reads results from a previous openEMS run, if a simulation folder exists.</summary>
    private void LoadPreviousResults()
    {
        // Nothing is read while the design has errors.
        if (HasErrors)
            return;
        string folder = SimulationFolder();
        // Port 1's voltage probe file marks a finished run; without it the folder is skipped
        // silently.
        if (!File.Exists(Path.Combine(folder, OpenEmsModelWriter.VoltageProbeName(1))))
            return;
        try
        {
            // The results are parsed against the current model and settings, stamped with the
            // current design's hash and the probe file's write time, so they count as matching the
            // design as loaded.
            _results = OpenEmsRunner.LoadResults(_model, _project.Simulation, folder, 1);
            (_resultsHash, _resultsTime) = (_project.DesignHash(),
                File.GetLastWriteTime(Path.Combine(folder, OpenEmsModelWriter.VoltageProbeName(1))));
            _lastRunInfo = "";
            // The far field is read only when its nf2ff file exists, using port 1's probe names.
            if (File.Exists(Path.Combine(folder, "nf2ff.h5")))
                _farField = Nf2ff.Read(folder, OpenEmsModelWriter.VoltageProbeName(1),
                    OpenEmsModelWriter.CurrentProbeName(1));
            _currents = ReadCurrents(folder);
            _wave = ReadWave(folder);
            PlotResults();
            PlotPattern(null);
            StatusText.Text = "Loaded the previous results from " + folder;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
        {
            // A folder that cannot be read leaves only a log line; the status bar is not changed.
            Log("Previous results in " + folder + " could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// For a project named Patch saved as patch.json with unsaved edits, the text after the app
    /// name and trial suffix is " - Patch (patch.json) *".
    /// </summary>
    private void UpdateTitle() =>
        Title = $"LW RF Studio{TrialSuffix()} - {_project.Name}"
              + (_projectPath != null ? $" ({Path.GetFileName(_projectPath)})" : "")
              + (_dirty ? " *" : "");

    /// <summary>A trial copy says so in the title bar, with the days left.</summary>
    private static string TrialSuffix()
    {
        // A full edition, or a trial with no known status, adds nothing. With DaysLeft 1 the
        // suffix reads "(trial, 1 day left)", with 5 "(trial, 5 days left)".
        if (!AntennaCore.Licensing.Edition.IsTrial || AntennaCore.Licensing.Edition.TrialStatus is not { } trial)
            return "";
        return $" (trial, {trial.DaysLeft} day{(trial.DaysLeft == 1 ? "" : "s")} left)";
    }

    /// <summary>Shows the window saying a newer version is out. Skipping its version stops it coming back.</summary>
    private async Task ShowNewVersionWindow()
    {
        // No newer version, or the one the user chose to skip, means no window.
        string? latest = AntennaCore.Licensing.Edition.NewerVersion;
        if (latest == null || latest == _settings.SkippedVersion)
            return;
        var window = new NewVersionWindow(latest, AntennaCore.Licensing.Edition.NewerVersionNotes);
        await window.ShowDialog<bool?>(this);
        // Only the skip choice is saved; closing the window any other way lets it show again on
        // the next call.
        if (window.SkipThisVersion)
        {
            _settings.SkippedVersion = latest;
            _settings.Save();
        }
    }

    /// <summary>
    /// The window shown for a trial copy: it names the days left and can lead on to the licence form.
    /// </summary>
    private async Task ShowTrialWindow()
    {
        // Same guard as TrialSuffix: no window without a trial status.
        if (!AntennaCore.Licensing.Edition.IsTrial || AntennaCore.Licensing.Edition.TrialStatus is not { } trial)
            return;
        var window = new TrialWindow(trial.DaysLeft);
        await window.ShowDialog<bool?>(this);
        // The licence form opens only after the trial window has closed.
        if (window.EnterLicence)
            await ShowLicence();
    }

    /// <summary>A line in the status bar for a trial copy, with the days left.</summary>
    private void ShowTrialNotice()
    {
        // The status text is overwritten only for a trial with a known status.
        if (AntennaCore.Licensing.Edition.IsTrial && AntennaCore.Licensing.Edition.TrialStatus is { } trial)
            StatusText.Text = $"{30}-day trial: " +
                $"{trial.DaysLeft} day{(trial.DaysLeft == 1 ? "" : "s")} left. " +
                "For a license, see Help > License...";
    }

    private async void ProjectProperties_Click(object? sender, RoutedEventArgs e)
    {
        // Pending cell edits are committed first, so the undo snapshot recorded below includes
        // them.
        CommitEdits();
        var window = new ProjectPropertiesWindow(_project.Name, _project.Description,
            _project.Units, _project.GridSize, _project.EdgeClearance,
            "Project name. It also names the simulation folder (name_sim, next to the project file)"
            + " and the exported footprint or library.",
            "Free text saved with the project. It is written into exported KiCad footprints and Eagle libraries.");
        // Cancelling or closing the window changes nothing.
        if (await window.ShowDialog<bool?>(this) is not true)
            return;
        // If nothing changed, return early so no dirty flag or undo step appears; the two lengths
        // are compared within 1e-12 rather than exactly.
        if (window.ProjectName == _project.Name && window.Description == _project.Description
            && window.Units == _project.Units
            && Math.Abs(window.GridMm - _project.GridSize) < 1e-12
            && Math.Abs(window.EdgeMm - _project.EdgeClearance) < 1e-12)
            return;
        _project.Name = window.ProjectName;
        _project.Description = window.Description;
        _project.Units = window.Units;
        _project.GridSize = window.GridMm;
        _project.EdgeClearance = window.EdgeMm;
        _dirty = true;
        // Grid size and edge clearance change only the view here: the grid settings are reapplied
        // and the view redrawn, without a Rebuild.
        ApplyGridSettings();
        Geometry.InvalidateVisual();
        // Recorded after the change, so the latest snapshot holds the new properties.
        RecordUndo();
        UpdateTitle();
    }

    private void RecordUndo()
    {
        // Not while tuning: the tuned values are put back when the preview ends.
        if (_tuneBackup != null)
            return;
        // The whole project as JSON is one history step; outside SaveProject, Results is null in
        // this code, so snapshots hold the design only.
        _history.Record(_project.ToJson());
    }

    /// <summary>
    /// Previews tuned parameter values, keeping the expressions they replace until the preview ends.
    /// </summary>
    private void PreviewTuning(IReadOnlyDictionary<string, double> values)
    {
        // ??= keeps the first backup, so repeated previews in one session keep the expressions
        // from before the first preview, not the last tuned values; only parameters named in
        // values are saved.
        _tuneBackup ??= _project.Parameters.Where(p => values.ContainsKey(p.Name))
            .ToDictionary(p => p.Name, p => p.Expression);
        AntennaCore.Tuning.ProjectTuning.Apply(_project, values);
        RefreshGrid(ParametersGrid);
        // Rebuild's RecordUndo returns early here because _tuneBackup is set, so previews add no
        // history steps.
        Rebuild(live: false);
        // Each value is rounded to three decimals, so 1.23456 shows as 1.235; adding 0d turns a
        // rounded -0 into 0, so it prints "0" rather than "-0".
        StatusText.Text = "Tuning: " + string.Join(", ", values.Select(kv =>
            kv.Key + " = " + (Math.Round(kv.Value, 3) + 0d).ToString("0.###", CultureInfo.InvariantCulture)));
    }

    /// <summary>Puts back the parameters the preview changed (no-op otherwise).</summary>
    private void EndTunePreview()
    {
        if (_tuneBackup is not { } backup)
            return;
        // Cleared before the Rebuild below, so that Rebuild records the restored state as an undo
        // step again.
        _tuneBackup = null;
        // Parameters are matched to the backup by name.
        foreach (var parameter in _project.Parameters)
            if (backup.TryGetValue(parameter.Name, out var expression))
                parameter.Expression = expression;
        RefreshGrid(ParametersGrid);
        Rebuild(live: false);
    }

    private void UndoRedo(bool undo)
    {
        // The current edits are committed and recorded first, so the state being left is in the
        // history.
        CommitEdits();
        RecordUndo();
        var snapshot = undo ? _history.Undo() : _history.Redo();
        // Null means there is no step further in that direction.
        if (snapshot == null)
            return;
        // The snapshot is copied into the existing project and its collections rather than
        // replacing _project, so each grid's item source stays bound.
        var restored = AntennaProject.FromJson(snapshot);
        _project.Name = restored.Name;
        _project.Description = restored.Description;
        _project.Units = restored.Units;
        _project.GridSize = restored.GridSize;
        _project.EdgeClearance = restored.EdgeClearance;
        Replace(_project.Parameters, restored.Parameters);
        Replace(_project.Stackup, restored.Stackup);
        Replace(_project.Shapes, restored.Shapes);
        Replace(_project.Feeds, restored.Feeds);
        Replace(_project.Vias, restored.Vias);
        Replace(_project.Volumes, restored.Volumes);
        Replace(_project.Holes, restored.Holes);
        // Simulation is replaced as a whole object, so the form must be rebound to it.
        _project.Simulation = restored.Simulation;
        BindSimulationForm();
        ShowPreset();
        SelectTuneParameter(null);
        MarkDirty();
        UpdateTitle();
        Rebuild();
        // Adopt comes after Rebuild, which itself calls RecordUndo.
        _history.Adopt(snapshot);
        StatusText.Text = undo ? "Undone" : "Redone";
    }

    /// <summary>
    /// Clearing and refilling keeps the same collection instance, so bindings survive; the items
    /// are the restored objects themselves.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> to, IEnumerable<T> from)
    {
        to.Clear();
        foreach (var item in from)
            to.Add(item);
    }

    private void MarkDirty()
    {
        // Only the first change updates the title; later calls return at once.
        if (_dirty)
            return;
        _dirty = true;
        UpdateTitle();
    }

    private async Task<bool> ConfirmDiscard()
    {
        // Returns true when the caller may go on: no changes, the answer No, or Yes followed by a
        // successful save. Cancel, or cancelling the save dialog, returns false.
        if (!_dirty)
            return true;
        var answer = await ObnoTec.Dialogs.Show(this, "Save changes to the current project?",
            "LW RF Studio", ObnoTec.MsgButtons.YesNoCancel, ObnoTec.MsgIcon.Question, "Yes", "No");
        if (answer == ObnoTec.MsgResult.Cancel)
            return false;
        return answer != ObnoTec.MsgResult.Yes || await SaveProject(false);
    }

    private async Task<bool> SaveProject(bool saveAs)
    {
        CommitEdits();
        var path = _projectPath;
        // Save As, or a project never saved, asks for a path; SafeName gives the suggested file
        // name and the current file's folder is the start folder.
        if (saveAs || path == null)
        {
            path = await ObnoTec.Dialogs.SaveFile(this, "Save project",
                "Antenna project (*.json)|*.json", SafeName(_project.Name) + ".json",
                _projectPath != null ? Path.GetDirectoryName(_projectPath) : null);
            if (path == null)
                return false;
        }
        // Results are attached only for the write and detached in finally even when Save throws,
        // keeping them out of undo snapshots.
        _project.Results = StoredResults.Capture(_results, _farField, _currents, _reference, MatchPanel.Text,
            _resultsHash, _resultsTime);
        try { _project.Save(path); }
        finally { _project.Results = null; }
        // Reached only after a successful write: a throwing Save leaves the path, dirty flag and
        // settings unchanged.
        _projectPath = path;
        _dirty = false;
        _settings.LastProject = path;
        _settings.AddRecent(path);
        _settings.Save();
        UpdateTitle();
        StatusText.Text = "Saved " + path;
        return true;
    }

    /// <summary>Copies in-progress cell edits into the project objects.</summary>
    private void CommitEdits()
    {
        foreach (var grid in new[] { ParametersGrid, ShapesGrid, FeedsGrid, ViasGrid, HolesGrid,
                                     VolumesGrid, StackupGrid })
            grid.CommitEdit();
    }

    /// <summary>Re-attaches a grid's source so rows and read-only cells refresh, keeping selection.</summary>
    private static void RefreshGrid(DataGrid grid)
    {
        var source = grid.ItemsSource;
        // The selection is copied before the source is swapped, so it can be re-added afterwards.
        var selected = grid.SelectedItems.Cast<object>().ToList();
        grid.ItemsSource = null;
        grid.ItemsSource = source;
        foreach (var item in selected)
            grid.SelectedItems.Add(item);
    }

    private static string SafeName(string name)
    {
        // Each character not allowed in file names becomes '_': "Patch/2" gives "Patch_2" where
        // '/' is invalid. A blank name becomes "antenna", and the result is trimmed.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "antenna" : name.Trim();
    }

    private void Rebuild(bool live = false)
    {
        // Not while a drag is reshaping a shape.
        if (!live)
            RecordUndo();
        var result = GeometryBuilder.Build(_project);
        _model = result.Model;
        var values = _model?.ParameterValues;
        foreach (var parameter in _project.Parameters)
        {
            // Values are looked up by the trimmed name and shown with up to two decimals: 3.14159
            // shows as 3.14 and 2.0 as 2. A name without a value shows "error".
            parameter.Value = values != null && values.TryGetValue(parameter.Name.Trim(), out var v)
                ? (Math.Round(v, 2) + 0d).ToString("0.##", CultureInfo.InvariantCulture)
                : "error";
        }
        var errors = new List<string>(result.Errors);
        // The mesh is cleared first, so during a drag or after a failure the views get a null
        // mesh.
        _mesh = null;
        // The mesh is only rebuilt on a commit, not while dragging.
        if (_model != null && result.Success && !live)
        {
            try
            {
                _mesh = MeshGenerator.Generate(_model, _project.Simulation);
                // For a mesh of 100×80×40 lines the text shows 0.32 M cells; the prefix names the
                // Fast or Standard mode.
                MeshText.Text = $"{(_project.Simulation.IsFast ? "Fast · " : _project.Simulation.IsQuick ? "Standard · " : "")}Mesh {_mesh.X.Length}×{_mesh.Y.Length}×{_mesh.Z.Length} = {_mesh.CellCount / 1e6:F2} M cells, min {_mesh.MinCell:F3} mm";
            }
            catch (Exception ex)
            {
                // A mesh failure is listed with the geometry errors instead of being thrown.
                errors.Add("Mesh: " + ex.Message);
            }
        }
        else if (!live)
        {
            // A failed build clears the mesh text, so stale figures are not shown.
            MeshText.Text = "";
        }
        if (!live)
            _meshSlice?.Refresh(false);
        // Distinct drops repeated messages.
        ErrorsText.Text = string.Join(Environment.NewLine, errors.Distinct());

        RefreshLayerChoices();
        ApplyGridSettings();
        // Locked and highlighted shapes are passed to the view by name.
        Geometry.LockedShapes = _project.Shapes.Where(s => s.Locked).Select(s => s.Name).ToHashSet();
        Geometry.HighlightShapes = ShapesGrid.SelectedItems.OfType<ShapeDef>()
            .Select(s => s.Name).ToList();
        Geometry.SetModel(_model, _mesh);
        UpdateHandles();
        Board3D.SetModel(_model, false);
        ApplyLayerToggles();
    }

    private void RefreshLayerChoices()
    {
        // Rebuilt only when the metal layers or the host change.
        var metal = _project.MetalLayerNames.ToList();
        string signature = string.Join("\u0001", metal) + (_project.Host != null ? "\u0002host" : "");
        if (signature == _layerSignature)
            return;
        _layerSignature = signature;
        _layerChoices.Clear();
        _layerChoices.Add("Board");
        _layerChoices.Add("Milling");
        _metalChoices.Clear();
        // Unlike the layer choices, which start with Board and Milling, the metal choices start
        // with an empty entry.
        _metalChoices.Add("");
        foreach (var name in metal)
        {
            _layerChoices.Add(name);
            _metalChoices.Add(name);
        }
        // Unchecked toggles are remembered by their label, so a hidden layer stays hidden across
        // the rebuild; a renamed layer comes back checked.
        var hidden = LayerToggles.Children.OfType<CheckBox>().Where(c => !(c.IsChecked ?? false))
            .Select(c => (string)c.Content).ToHashSet();
        LayerToggles.Children.Clear();
        for (int i = 0; i < metal.Count; i++)
        {
            // The colour depends on the layer's index and the layer count, as in the model
            // writer's output.
            var (r, g, b) = OpenEmsModelWriter.MetalColor(i, metal.Count);
            var box = new CheckBox { Content = metal[i], IsChecked = !hidden.Contains(metal[i]),
                Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            Tint(box, r, g, b);
            box.Click += LayerToggle_Click;
            LayerToggles.Children.Add(box);
        }
        if (_project.Host != null)
        {
            // The host board is one toggle, tinted grey.
            var box = new CheckBox { Content = "Host board",
                IsChecked = !hidden.Contains("Host board"),
                Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(box, "The host board the design is mounted on (File > Mount on a host board):"
                                + " its outline and its copper, in grey");
            Tint(box, 140, 140, 140);
            box.Click += LayerToggle_Click;
            LayerToggles.Children.Add(box);
        }
        // The fixed board and via boxes are retinted on every layer change too.
        Tint(ShowBoardBox, 46, 125, 50);        // the board
        Tint(ShowViasBox, 64, 64, 64);          // the vias
    }

    private static void Tint(CheckBox box, byte r, byte g, byte b)
    {
        // The stroke is the fill scaled by 0.6: 46,125,50 gives 27,75,30.
        var fill = new ImmutableSolidColorBrush(Color.FromRgb(r, g, b));
        var stroke = new ImmutableSolidColorBrush(Color.FromRgb(
            (byte)(r * 0.6), (byte)(g * 0.6), (byte)(b * 0.6)));
        // Each state is overridden so the colour holds in the normal, pointer-over and pressed
        // states.
        foreach (var state in new[] { "", "PointerOver", "Pressed" })
        {
            box.Resources["CheckBoxCheckBackgroundFillChecked" + state] = fill;
            box.Resources["CheckBoxCheckBackgroundStrokeChecked" + state] = stroke;
            box.Resources["CheckBoxCheckBackgroundStrokeUnchecked" + state] = stroke;
        }
    }

    private void ScheduleRebuild()
    {
        MarkDirty();
        // The title shows unsaved at once, while the rebuild waits at Background priority until
        // pending input and layout have run.
        Dispatcher.UIThread.Post(() => Rebuild(), DispatcherPriority.Background);
    }

    private async void Grid_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        // Cancelled edits do nothing.
        if (e.EditAction != DataGridEditAction.Commit)
            return;
        // A result above zero means the project filled in at least one empty name.
        if (_project.NameUnnamed() > 0)         // an empty name is filled in by the project
        {
            StatusText.Text = "A name cannot be empty: the object got one (it can be changed in the table)";
            if (sender is DataGrid named)
                Dispatcher.UIThread.Post(() => RefreshGrid(named), DispatcherPriority.Background);
        }
        // A parameter whose name is already used gets the next free numbered name, and the user is told.
        string? duplicatedName = null;
        if (e.Row.DataContext is Parameter edited
            && _project.Parameters.Any(q => !ReferenceEquals(q, edited) && q.Name == edited.Name))
        {
            duplicatedName = edited.Name;
            // The lazy stem leaves every trailing digit to the number: "W12" splits into W and 12,
            // so the first try is "W13". "Length" has no digits, so the stem is "Length_", n
            // starts at 1 and the first try is "Length_2". Tries go on until a name is free.
            var match = System.Text.RegularExpressions.Regex.Match(duplicatedName, @"^(.*?)(\d+)$");
            string stem = match.Success ? match.Groups[1].Value : duplicatedName + "_";
            // Digits too long for a long fail to parse, so n falls back to 1 on the same stem.
            long n = match.Success && long.TryParse(match.Groups[2].Value, out var d) ? d : 1;
            string candidate;
            do { candidate = stem + ++n; }
            while (_project.Parameters.Any(q => q.Name == candidate));
            edited.Name = candidate;
            StatusText.Text = "A parameter named " + duplicatedName + " already exists: this one is now " + candidate;
            if (sender is DataGrid dup)
                Dispatcher.UIThread.Post(() => RefreshGrid(dup), DispatcherPriority.Background);
        }
        // The rebuild is scheduled before the dialogs are awaited, so the change applies while a
        // dialog is open.
        ScheduleRebuild();
        if (duplicatedName != null)
            await ObnoTec.Dialogs.Show(this,
                $"There is already a parameter named \"{duplicatedName}\": two parameters cannot have the same name."
                + $" This one is now \"{((Parameter)e.Row.DataContext!).Name}\"; you can change it.",
                "Name already used", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Warning, "Yes", "No");

        // "this" is reserved in formulas for the object of the row.
        string? rowName = e.Row.DataContext switch
        {
            Parameter p => p.Name, ShapeDef s => s.Name, FeedDef d => d.Name,
            ViaDef v => v.Name, HoleDef h => h.Name, VolumeDef x => x.Name, _ => null,
        };
        // The dialog only warns: the reserved name stays until the user changes it.
        if (GeometryBuilder.IsThis(rowName))
            await ObnoTec.Dialogs.Show(this,
                "\"this\" cannot be a name: in a formula, this is the object of the row"
                + " (in Rectangle1.X, this.Length is Rectangle1.Length). Give it another name.",
                "Reserved name", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Warning, "Yes", "No");
    }

    private void Form_LostFocus(object? sender, RoutedEventArgs e)
    {
        CheckCustomPreset();
        // Leaving a form field always rebuilds, with or without a change.
        ScheduleRebuild();
    }

    private void Form_Changed(object? sender, RoutedEventArgs e)
    {
        // Only changes the user makes in the control count, not those from binding the form.
        if (_bindingForm || sender is not Control c
            || !c.IsKeyboardFocusWithin && !c.IsPointerOver)
            return;
        CheckCustomPreset();
        ScheduleRebuild();
    }

    /// <summary>
    /// Editing a manual setting so that it no longer matches the preset switches the simulation
    /// to custom settings.
    /// </summary>
    private void CheckCustomPreset()
    {
        var s = _project.Simulation;
        // Once custom, the settings stay custom; otherwise the preset signature is compared with
        // _presetSignature.
        if (s.Custom || s.PresetSignature() == _presetSignature)
            return;
        s.Custom = true;
        MarkDirty();
        ShowPreset();
    }

    private void BindSimulationForm()
    {
        // The flag covers the rebinding so Form_Changed ignores the events it raises; setting null
        // first forces a rebind even for the same object.
        _bindingForm = true;
        SimForm.DataContext = null;
        SimForm.DataContext = _project.Simulation;
        _bindingForm = false;
    }

    private void PresetBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // _showingPreset ignores changes made while the box is being updated in code, and -1 means
        // nothing is selected.
        if (_showingPreset || PresetBox.SelectedIndex < 0)
            return;
        CommitEdits();
        var s = _project.Simulation;
        // The box's index is read directly as the preset value.
        var chosen = (SimulationPreset)PresetBox.SelectedIndex;
        if (chosen == SimulationPreset.Custom)
        {
            // Choosing Custom changes no settings: ShowPreset sets the box back to show the
            // current ones.
            ShowPreset();           // back to the manual settings
            return;
        }
        // The preset overwrites the settings, so the form is rebound to show them before the
        // rebuild.
        s.ChoosePreset(chosen);
        BindSimulationForm();
        ShowPreset();
        ScheduleRebuild();
    }
}
