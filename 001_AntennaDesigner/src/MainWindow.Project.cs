using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AntennaCore.Export;
using AntennaCore.Import;
using AntennaCore.Licensing;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaDesigner;

/// <summary>Imports, the host board, exports, the simulation options, the manual, the selection and the keys.</summary>
public partial class MainWindow : Window
{
    /// <summary>Imports one or several picked files, one after the other.</summary>
    private async void Import(string filter, Func<string, ImportResult> import, string status, bool options = true)
    {
        var files = await ObnoTec.Dialogs.OpenFiles(this, "Import (select one or several files)", filter, multiple: true);
        // Awaited one by one, so each import, with any layer dialog it asks, finishes before the
        // next starts. With no file picked, nothing happens.
        foreach (var file in files)
            await Import(file, () => import(file), options, status);
        // The summary replaces the status of the last import only when more than one file was
        // picked.
        if (files.Length > 1) StatusText.Text = $"{files.Length} files imported into the design: each added file is one row of the Shapes table (X, Y, Rotation move it).";
    }

    /// <summary>Re-reads the host board from another file, keeping the module where it stands on it.</summary>
    private async void ChangeHostFile_Click(object? sender, RoutedEventArgs e)
    {
        // Pending cell edits are committed first, so they belong to the state before the host
        // changes.
        CommitEdits();
        var old = _project.Host;
        // Without a host board there is nothing to re-read.
        if (old == null) return;
        var fresh = await ReadHost(old);
        // Null leaves the current host in place, with no undo step and no rebuild.
        if (fresh == null) return;
        _project.Host = fresh;
        HostChanged();
        StatusText.Text = "The host board is now read from " + Path.GetFileName(fresh.Source) + ": the module stays where it was on it";
    }

    /// <summary>Everything that must follow the board being there, going or being read again.</summary>
    private void HostChanged()
    {
        MarkDirty();
        Rebuild();
        RecordUndo();
        RefreshGrid(ShapesGrid);
        RefreshLayerChoices();
        ApplyLayerToggles();
        // Posted rather than called, so the fit runs after the pending layout of the rebuilt view.
        Dispatcher.UIThread.Post(Geometry.Fit, DispatcherPriority.Loaded);
        StatusText.Text = _project.Host == null
            ? "The host board is removed: the design stands alone (Edit > Undo brings it back)"
            : _project.Host.Enabled
                ? "Mounted on " + Path.GetFileName(_project.Host.Source) + ": it is simulated under the design (its row in Shapes: double click to move it, right click > Change file...)"
                : Path.GetFileName(_project.Host.Source) + " is kept but off: the design is simulated alone";
    }

    /// <summary>Adds an imported file as one group row of the Shapes table, with its parameters (the design's own keep their value).</summary>
    private async Task<bool> AddImportedBoard(ImportResult r, string source)
    {
        // the file's layers may have to be mapped onto the design's: asked here
        if (LayerMapWindow.Needed(r.Project, _project))
        {
            // When source lists several names joined by ", ", the first one names the dialog and
            // the row. Without ", " the whole string is used.
            var map = new LayerMapWindow(r.Project, _project, Path.GetFileName(source.Split(", ")[0]));
            // A cancelled or closed dialog (null) abandons the import before CommitEdits and
            // RecordUndo, so the design and its undo history are untouched.
            if (await map.ShowDialog<bool?>(this) != true) return false;
            LayerMapWindow.Apply(r.Project, map.Map);
            Log("  layers: " + string.Join(", ", map.Map.Select(kv => kv.Key + " → " + (kv.Value ?? "left out"))));
        }
        CommitEdits();
        RecordUndo();
        var board = ImportedBoard.Group(r.Project, Path.GetFileNameWithoutExtension(source.Split(", ")[0]), source);
        board.Locked = false;                                         // a library part stays editable in the table
        // a second copy of the same file gets a name of its own
        var unique = board.Name;
        // Each candidate is built from the original name, not the previous candidate. If "Dipole"
        // and "Dipole_2" are taken, this gives "Dipole_3", not "Dipole_2_2". With no clash, the
        // name stays as it is.
        for (var n = 2; _project.Shapes.Any(q => q.Name == unique); n++) unique = $"{board.Name}_{n}";
        board.Name = unique;
        var kept = new List<string>();                                                        // parameters the file had under another value
        // The design's parameters win. A file parameter with a known name is never added. It is
        // only listed in kept when its expression differs, and one with the same expression is
        // dropped silently. A new name adds the file's own parameter object.
        foreach (var parameter in r.Project.Parameters)
            if (_project.Parameters.FirstOrDefault(q => q.Name == parameter.Name) is { } mine)
            { if (mine.Expression != parameter.Expression) kept.Add(parameter.Name); }        // the design's value is kept
            else _project.Parameters.Add(parameter);
        // Inserting at 0 makes the imported board the first row, ahead of the existing shapes.
        _project.Shapes.Insert(0, board);                                      // the imported board becomes the first row
        RefreshGrid(ParametersGrid);
        RefreshGrid(ShapesGrid);
        MarkDirty();
        Rebuild();
        RecordUndo();
        Dispatcher.UIThread.Post(Geometry.Fit, DispatcherPriority.Loaded);
        Log($"Imported {source} as the row {board.Name}: {board.Parts?.Summary}");
        if (kept.Count > 0) Log("  parameters of the file that the design already has with another value (the design's are kept): " + string.Join(", ", kept));
        foreach (var warning in r.Warnings) Log("  warning: " + warning);
        return true;
    }

    /// <summary>Whether there is no model or the model has errors.</summary>
    private bool HasErrors => _model == null || !string.IsNullOrEmpty(ErrorsText.Text);

    /// <summary>Writes the openEMS model into a folder, ready for external post-processing.</summary>
    private async void ExportXml_Click(object? sender, RoutedEventArgs e)
    {
        // Pending cell edits are committed and the model rebuilt first, so the export and the
        // error check both see the latest values.
        CommitEdits();
        Rebuild();
        if (HasErrors) { await ShowErrors(); return; }
        var folder = await ObnoTec.Dialogs.PickFolder(this, "Folder for the openEMS model");
        if (folder == null) return;
        // HasErrors is false here, so _model is not null.
        try
        {
            var mesh = OpenEmsRunner.Prepare(_model!, _project.Simulation, folder);
            // Cells are shown in millions, for example 2 340 000 cells gives "2.34 M cells".
            StatusText.Text = $"Wrote {Path.Combine(folder, "antenna.xml")} ({mesh.CellCount / 1e6:F2} M cells)";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await ObnoTec.Dialogs.Show(this, ex.Message, "Export failed", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error, "Yes", "No"); }
    }

    /// <summary>Exports the built-in shapes as a KiCad footprint, centred at the feed point.</summary>
    private void ExportKiCad_Click(object? sender, RoutedEventArgs e) => ExportCad("KiCad footprint (*.kicad_mod)|*.kicad_mod", ".kicad_mod", path => File.WriteAllText(path, KiCadFootprintWriter.Write(_model!, _project.Name, _project.Description)));
    private void ExportEagle_Click(object? sender, RoutedEventArgs e) => ExportCad("Eagle library (*.lbr)|*.lbr", ".lbr", path => EagleLibraryWriter.Write(_model!, _project.Name, _project.Description).Save(path));
    private void ExportAltium_Click(object? sender, RoutedEventArgs e) => ExportCad("Altium footprint library (*.PcbLib)|*.PcbLib", ".PcbLib", path => AltiumFootprintWriter.Write(_model!, _project.Name, path, _project.Description));

    /// <summary>Exports the model as an STL surface mesh, in millimetres, z = 0 at the bottom of the board.</summary>
    private async void ExportStl_Click(object? sender, RoutedEventArgs e)
    {
        CommitEdits();
        Rebuild();
        if (_model == null || HasErrors) { await ShowErrors(); return; }
        var file = await ObnoTec.Dialogs.SaveFile(this, "Export a 3D model", "STL (*.stl)|*.stl", SafeName(_project.Name) + ".stl", null);
        if (file == null) return;
        try
        {
            // Copied to a local so the lambda keeps this model even if _model is replaced while
            // the file is written.
            var model = _model;
            var triangles = await RunBusy("Writing the STL file", () => { StlWriter.Write(model, file, _project.Name); return StlWriter.Triangles(model).Count; });
            StatusText.Text = $"Exported {Path.GetFileName(file)}: {triangles} triangles, in mm, z = 0 at the bottom of the board" + (model.HasHost ? " (with the host board)" : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await ObnoTec.Dialogs.Show(this, ex.Message, "Export failed", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error, "Yes", "No"); }
    }

    /// <summary>One CAD export, with the model checked, the file chosen and any write error reported.</summary>
    private async void ExportCad(string filter, string extension, Action<string> write)
    {
        CommitEdits();
        Rebuild();
        if (HasErrors) { await ShowErrors(); return; }
        var file = await ObnoTec.Dialogs.SaveFile(this, "Export", filter, SafeName(_project.Name) + extension, null);
        if (file == null) return;
        try { write(file); StatusText.Text = $"Exported {file} (origin at the feed point; disabled shapes are not exported)"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await ObnoTec.Dialogs.Show(this, ex.Message, "Export failed", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error, "Yes", "No"); }
    }

    /// <summary>Exports the simulation results (Touchstone .s1p or CSV), with the same error report as the other exports when the save fails.</summary>
    private async void ExportResults_Click(object? sender, RoutedEventArgs e)
    {
        if (_results == null)
        { await ObnoTec.Dialogs.Show(this, "No simulation results yet.", "Export", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.None, "Yes", "No"); return; }
        var file = await ObnoTec.Dialogs.SaveFile(this, "Export results", "Touchstone (*.s1p)|*.s1p|CSV (*.csv)|*.csv", SafeName(_project.Name) + ".s1p", null);
        if (file == null) return;
        try
        {
            // The extension alone picks the format. Anything but .csv, in any case, is written as
            // Touchstone.
            if (file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) _results.SaveCsv(file);
            else _results.SaveTouchstone(file);
            StatusText.Text = "Exported " + file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await ObnoTec.Dialogs.Show(this, ex.Message, "Export failed", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error, "Yes", "No"); }
    }

    /// <summary>Asks where the openEMS executable is, and remembers the answer (the dialog starts in the folder of the current one).</summary>
    private async void LocateOpenEms_Click(object? sender, RoutedEventArgs e) => await LocateOpenEms();

    /// <summary>Whether the run goes to the machine with the GPU: the option is on, that machine has a key, and the licence allows it.</summary>
    private bool RemoteGpuOn => _settings.RemoteGpu && _settings.RemoteGpuKey != "" && Edition.GpuAllowed;

    /// <summary>The run button tells whether the run stays on this PC or goes to the remote one, with its machine in the tip.</summary>
    private void ShowRunTarget()
    {
        RunButton.Content = RemoteGpuOn ? "▶ Run simulation (remote PC)" : "▶ Run simulation";
        ToolTip.SetTip(RunButton, RemoteGpuOn ? $"The model is sent through the server ({RemoteGpuServer.Current.Host}) to the remote PC with the GPU (Simulate > Remote PC)." : null);
    }

    /// <summary>Simulate > Remote PC: where the run goes, its server and key, and whether this machine shares its GPU.</summary>
    private async void RemoteGpu_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new RemoteGpuWindow(_settings.RemoteGpu, _settings.RemoteGpuServer, _settings.RemoteGpuKey, _settings.ShareGpu);
        if (await dlg.ShowDialog<bool?>(this) != true) return;
        _settings.RemoteGpu = dlg.RemoteEnabled;
        _settings.RemoteGpuServer = dlg.Server;
        _settings.RemoteGpuKey = dlg.Key;
        // Also true when sharing stays off but the agent still runs or is set to start at logon,
        // so Apply below runs and stops it. It must be computed before ShareGpu is overwritten on
        // the next line.
        var sharingChanged = dlg.ShareGpu != _settings.ShareGpu || (!dlg.ShareGpu && (GpuAgentLauncher.IsRunning || GpuAgentLauncher.StartsAtLogon));
        _settings.ShareGpu = dlg.ShareGpu;
        _settings.Save();
        ShowRunTarget();
        // The remote wording applies only when RemoteGpuOn is true. An enabled option without the
        // licence falls back to this PC.
        StatusText.Text = RemoteGpuOn ? "Simulations run on the remote PC."
            : _settings.RemoteGpu && !Edition.GpuAllowed ? "Simulations run on this PC: the remote GPU comes with the Professional licence and the trial."
            : "Simulations run on this PC.";
        if (sharingChanged)
        {
            // Sharing turned off stops the agent now and keeps it from starting at the next logon.
            var note = GpuAgentLauncher.Apply(_settings.ShareGpu);
            // A null note from Apply means success. Anything else is the reason, shown after the
            // run-target text.
            StatusText.Text += " " + (note == null
                ? _settings.ShareGpu ? "The GPU agent runs, and starts when you log on." : "The GPU agent is stopped, and no longer starts when you log on."
                : "The GPU agent could not be " + (_settings.ShareGpu ? "started" : "stopped") + ": " + note);
        }
    }

    /// <summary>The GPU choice, from the Simulate menu: saved, and the status line tells which engine runs.</summary>
    private void UseGpu_Click(object? sender, RoutedEventArgs e)
    {
        _settings.UseGpu = UseGpuMenu.IsChecked;
        _settings.Save();
        // The saved path is used only if the file still exists. Otherwise openEMS is searched for,
        // and when none is found the status reports the CPU.
        var exe = File.Exists(_settings.OpenEmsPath) ? _settings.OpenEmsPath! : OpenEmsRunner.FindOpenEms();
        var (gpu, line) = exe == null ? (false, "openEMS not found") : GpuEngine.Choose(exe, _settings.UseGpu, forAuto: true);
        StatusText.Text = gpu ? "Simulations run on the GPU (" + line + ")" : "Simulations run on the CPU (" + line + ")";
    }

    /// <summary>Opens the user manual: a copy beside the executable or in a folder above it, else the one on the site.</summary>
    private async void Manual_Click(object? sender, RoutedEventArgs e) => await OpenManual();

    private async Task OpenManual()
    {
        string? path = null;
        // Walks from the executable's folder up to the root, and the first folder holding the PDF
        // wins. Parent is null at the root, which ends the loop.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null && path == null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "SelroRen - User Manual.pdf"))) path = Path.Combine(folder.FullName, "SelroRen - User Manual.pdf");
        // When OpenPath returns false, the message box below is shown.
        if (ObnoTec.Dialogs.OpenPath(path ?? "https://midarex.org/downloads/TeldeLia%20-%20User%20Manual.pdf")) { StatusText.Text = path != null ? "Opened the user manual" : "Opened the user manual on midarex.org"; return; }
        await ObnoTec.Dialogs.Show(this, "The manual could not be opened. It is on midarex.org: Downloads > User manual.", "SelroRen", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Info, "Yes", "No");
    }

    /// <summary>Help > About.</summary>
    private async void About_Click(object? sender, RoutedEventArgs e) => await new AboutWindow().ShowDialog(this);

    /// <returns>The chosen executable, or null when the user keeps the current state.</returns>
    private async Task<string?> LocateOpenEms()
    {
        var exe = OpenEmsRunner.ExeName("openEMS");
        var filter = OperatingSystem.IsWindows() ? "openEMS (openEMS.exe)|openEMS.exe|Executables|*.exe" : "openEMS (openEMS)|openEMS|All files|*";
        // The dialog starts in the folder of the saved executable. With no saved path, no start
        // folder is given.
        var path = await ObnoTec.Dialogs.OpenFile(this, "Locate " + exe, filter, !string.IsNullOrEmpty(_settings.OpenEmsPath) ? Path.GetDirectoryName(_settings.OpenEmsPath) : null);
        // Cancelling leaves the saved path and the status line unchanged.
        if (path == null) return null;
        _settings.OpenEmsPath = path;
        _settings.Save();
        StatusText.Text = "openEMS: " + path;
        return path;
    }

    /// <summary>Deletes the selected rows of the view or table that has focus: shapes, volumes, feeds, vias and holes together, or parameters; nothing while a text box has focus.</summary>
    /// <returns>Whether some rows were deleted (so the key is eaten).</returns>
    private bool DeleteSelectedRows()
    {
        var focus = FocusManager?.GetFocusedElement() as Visual;
        // Delete and Backspace belong to the text being edited.
        if (focus is TextBox) return false;
        // Whether the focus is in this view or table.
        bool Delete(Visual grid) => focus != null && (focus == grid || grid.IsVisualAncestorOf(focus));
        // || stops at the first that returns true. Whichever it is, the selected rows of all five
        // tables are then removed together.
        if (Delete(Geometry) || Delete(ShapesGrid) || Delete(VolumesGrid) || Delete(FeedsGrid) || Delete(ViasGrid) || Delete(HolesGrid))
        {
            // All five selections are read before any row is removed, because removing rows
            // changes what the grids report as selected.
            var shapes = SelectedOrDrawn(ShapesGrid, _project.Shapes, Geometry.HighlightShapes, (ShapeDef x) => x.Name);
            var volumes = SelectedOrDrawn(VolumesGrid, _project.Volumes, Geometry.HighlightVolumes, (VolumeDef x) => x.Name);
            var feeds = SelectedOrDrawn(FeedsGrid, _project.Feeds, Geometry.HighlightFeeds, (FeedDef x) => x.Name);
            var vias = SelectedOrDrawn(ViasGrid, _project.Vias, Geometry.HighlightVias, (ViaDef x) => x.Name);
            var holes = SelectedOrDrawn(HolesGrid, _project.Holes, Geometry.HighlightHoles, (HoleDef x) => x.Name);
            // The flag is set while rows go and selections are cleared, and the finally resets it
            // even when a removal throws.
            _syncingSelection = true;
            try
            {
                RemoveRows(ShapesGrid, _project.Shapes, shapes);
                RemoveRows(VolumesGrid, _project.Volumes, volumes);
                RemoveRows(FeedsGrid, _project.Feeds, feeds);
                RemoveRows(ViasGrid, _project.Vias, vias);
                RemoveRows(HolesGrid, _project.Holes, holes);
                foreach (var grid in new DataGrid[] { ShapesGrid, VolumesGrid, FeedsGrid, ViasGrid, HolesGrid })
                    grid.SelectedItems.Clear();
            }
            finally { _syncingSelection = false; }
            // the highlights and the handles go with the deleted rows, at once, not only after a later selection change
            Geometry.HighlightShapes = Geometry.HighlightVolumes = Geometry.HighlightFeeds = Geometry.HighlightVias = Geometry.HighlightHoles = [];
            Dispatcher.UIThread.Post(Geometry.Fit, DispatcherPriority.Loaded);
            UpdateHandles();
            Geometry.InvalidateVisual();
            var removed = shapes.Count + volumes.Count + feeds.Count + vias.Count + holes.Count;
            // The key is eaten even when nothing was removed. In that case the status line is left
            // as it was. 1 gives "element", 3 gives "elements".
            if (removed > 0) StatusText.Text = $"Deleted {removed} element{(removed == 1 ? "" : "s")}; Edit > Undo brings them back.";
            return true;
        }
        // Parameters are deleted only when none of the geometry views or tables took the key.
        if (Delete(ParametersGrid)) { RemoveRows(ParametersGrid, _project.Parameters); return true; }
        return false;
    }

    /// <summary>Whether any table row, 3D volume or highlight is selected.</summary>
    private bool AnythingSelected()
        => SelectionGrids.Any(g => g.SelectedItems.Count > 0)
           || Board3D.SelectedVolume != null
           || Geometry.HighlightShapes.Count + Geometry.HighlightVolumes.Count + Geometry.HighlightFeeds.Count + Geometry.HighlightVias.Count + Geometry.HighlightHoles.Count > 0;

    /// <summary>Clears the selection and its rings, whatever the current tab.</summary>
    private void ClearSelection()
    {
        foreach (var grid in SelectionGrids) grid.SelectedItems.Clear();
        Board3D.SelectedVolume = null;
        Geometry.HighlightShapes = Geometry.HighlightVolumes =
        Geometry.HighlightFeeds = Geometry.HighlightVias = Geometry.HighlightHoles = [];
        UpdateHandles();
        Geometry.InvalidateVisual();
    }

    /// <summary>The tables whose selection counts.</summary>
    private IEnumerable<DataGrid> SelectionGrids => [ShapesGrid, ParametersGrid, FeedsGrid, ViasGrid, HolesGrid, VolumesGrid];

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Stored on every key press, before any early return, so it always holds the latest
        // modifiers.
        _modifiers = e.KeyModifiers;
        var command = CommandKey;
        // F5 runs the simulation
        if (e.Key == Key.F5) { Run_Click(this, e); e.Handled = true; return; }
        // F1, the user manual
        if (e.Key == Key.F1) { Manual_Click(this, e); e.Handled = true; return; }
        // Delete or Backspace deletes the selected rows; nothing selected, nothing changes
        if (e.Key is Key.Delete or Key.Back && e.KeyModifiers == KeyModifiers.None && DeleteSelectedRows())
        {
            e.Handled = true;
            return;
        }
        // While the guided tour is open, Escape goes on to the tour, which ends
        if (e.Key == Key.Escape && _tour != null) return;
        // Escape leaves the 3D slice tool for the select tool
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && FocusManager?.GetFocusedElement() is not TextBox
            && Board3D.IsVisible && Tool3DSlice.IsChecked == true)
        {
            Tool3DSelect.IsChecked = true;
            e.Handled = true;
            return;
        }
        // Escape clears the selection, and on the tabs 1 to 5 the data tips too
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && FocusManager?.GetFocusedElement() is not TextBox
            && !Geometry.Ruler && !Geometry.LengthTool && AnythingSelected())
        {
            ClearSelection();
            // Tips are cleared only on the tabs 1 to 5. On other tabs only the selection goes.
            var slicing = ViewTabs.SelectedIndex is >= 1 and <= 5;
            if (slicing) foreach (var tips in AllTips.Concat(_patternTips)) tips.Clear();
            e.Handled = true;
            return;
        }
        // with nothing selected, Escape on the tabs 1 to 5 clears the data tips
        if (e.Key == Key.Escape && ViewTabs.SelectedIndex is >= 1 and <= 5)
        {
            foreach (var tips in AllTips.Concat(_patternTips)) tips.Clear();
            e.Handled = true;
            return;
        }
        // the menu shortcuts
        if (e.Key == Key.S && e.KeyModifiers == command)
        {
            Save_Click(this, e);
            e.Handled = true;
            return;
        }
        // Ctrl+N, Ctrl+O: new and open
        if (e.Key == Key.N && e.KeyModifiers == command)
        {
            New_Click(this, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.O && e.KeyModifiers == command)
        {
            Open_Click(this, e);
            e.Handled = true;
            return;
        }
        // Ctrl+I, the board file import
        if (e.Key == Key.I && e.KeyModifiers == command)
        {
            ImportPcb_Click(this, e);
            e.Handled = true;
            return;
        }
        // Ctrl+P: the print and PDF report. Ctrl+M: Smith Match
        if (e.Key == Key.P && e.KeyModifiers == command)
        {
            PrintReport_Click(this, e);
            e.Handled = true;
        }
        else if (e.Key == Key.M && e.KeyModifiers == command)
        {
            OpenSmithMatch();
            e.Handled = true;
        }
    }

    /// <summary>Undo and redo keys, when nothing before has handled them and no text box has focus.</summary>
    private void OnKeyDownAfter(object? sender, KeyEventArgs e)
    {
        // Ctrl+Z in a text box is left to the text box's own undo. Handled is checked so a key
        // already used by another handler is not also used here.
        if (e.Handled || FocusManager?.GetFocusedElement() is TextBox) return;
        var command = CommandKey;
        if (e.Key == Key.Z && e.KeyModifiers == command) { Undo_Click(this, e); e.Handled = true; }
        else if (e.Key == Key.Y && e.KeyModifiers == command || e.Key == Key.Z && e.KeyModifiers == (command | KeyModifiers.Shift)) { Redo_Click(this, e); e.Handled = true; }
    }

    /// <summary>
    /// Undo and redo do nothing while _cts is set.
    /// </summary>
    private void Undo_Click(object? sender, RoutedEventArgs e) { if (_cts == null && _history.CanUndo) UndoRedo(true); }
    private void Redo_Click(object? sender, RoutedEventArgs e) { if (_cts == null && _history.CanRedo) UndoRedo(false); }

    /// <summary>The folder where the current simulation's files are written: beside the project when it can be written, else in the temporary folder.</summary>
    private string SimulationFolder()
    {
        var name = SafeName(_project.Name) + "_sim";
        var temp = Path.Combine(Path.GetTempPath(), "SelroRen", name);
        // An unsaved project has no folder of its own, so it always uses the temporary folder.
        if (_projectPath == null) return temp;
        var beside = Path.Combine(Path.GetDirectoryName(_projectPath)!, name);
        try
        {
            Directory.CreateDirectory(beside);
            // CreateDirectory succeeding on an existing folder doesn't prove it can be written. An
            // empty file is written and deleted to prove it. Any access or IO failure falls back
            // to the temporary folder.
            var probe = Path.Combine(beside, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return beside;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return temp; }
    }

    /// <summary>Shows the model errors in a message box.</summary>
    private Task ShowErrors()
        => ObnoTec.Dialogs.Show(this, "Fix the model errors first:" + Environment.NewLine + ErrorsText.Text,
            "Model errors", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Warning, "Yes", "No");
}
