using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using ObnoTec;
using Geometry = AntennaCore.Geometry;

namespace AntennaDesigner;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    //  Host board (antenna tab): a board under the design, which the
    //  design is soldered onto.
    // ------------------------------------------------------------------

    /// <summary>Edits the project's host board: reads one first when the
    /// project has none, then places it.</summary>
    private async void MountHost_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CommitEdits();
        var h = _project.Host;
        if (h is null)
        {
            h = await ReadHost(null); // null = a first host
            if (h is null) return;
        }

        // Builds a throwaway project from the host's stackup, shapes and vias only to get its
        // geometry. A null model leaves both the outline and copper lists empty.
        var hostModel = GeometryBuilder.Build(new AntennaProject
        {
            Stackup = h.Stackup, Shapes = h.Parts.Shapes, Vias = h.Parts.Vias,
        }).Model;
        var board = hostModel?.On("Board").Select(s => s.Polygon).ToList() ?? new();
        // Only the first metal layer is drawn as the host's copper. With no metal layer, the
        // copper list stays empty.
        var copper = hostModel is null ? null : hostModel.MetalLayers.FirstOrDefault()?.Name;
        var coppers = copper is null ? new() : hostModel!.On(copper).Select(s => s.Polygon).ToList();

        // The design's own board outline, or the box around its copper
        // when it has none.
        var current = _model?.On("Board").Select(s => s.Polygon).ToList() ?? new();
        // With no model, or a model without metal, the design outline stays empty.
        if (current.Count == 0)
        {
            var box = _model?.MetalBounds();
            if (box is not null)
                current = new()
                {
                    new List<Geometry.Point2> { new(box.MinX, box.MinY), new(box.MaxX, box.MinY), new(box.MaxX, box.MaxY), new(box.MinX, box.MaxY) },
                };
        }

        // The summary is cut at its first " (from", so whatever follows it is dropped from the
        // text.
        string where = (board.Count > 0 ? $"{Mm(AntennaCore.Geometry.Bounds.Of(board.SelectMany(p => p)).Width)} x {Mm(AntennaCore.Geometry.Bounds.Of(board.SelectMany(p => p)).Height)} mm, " : "")
            + $"{h.Stackup.Where(l => l.Kind == StackKind.Metal).Select(l => l.Name).ToList().Count} copper layer{(h.Stackup.Where(l => l.Kind == StackKind.Metal).Select(l => l.Name).ToList().Count == 1 ? "" : "s")} ({string.Join(", ", h.Stackup.Where(l => l.Kind == StackKind.Metal).Select(l => l.Name).ToList())}), "
            + h.Parts.Summary.Split(" (from")[0]
            + ((h.Volumes is not null && h.Volumes.Count > 0) ? $", {h.Volumes.Count} volume{(h.Volumes.Count == 1 ? "" : "s")} ({string.Join(", ", h.Volumes.Select(v => v.Name))}), moved with it" : "");
        var info = Path.GetFileName(h.Source) + ": " + where + ". It lies under the design, its top copper against the design's bottom copper.";

        var dialog = new HostBoardWindow(h, board, coppers, current, info);
        await dialog.ShowDialog<bool?>(this);
        // Any outcome but Ok returns here. A host just read is then dropped, because the project
        // only takes it below.
        if (dialog.Result != HostBoardWindow.Outcome.Ok) return;

        h.X = dialog.X; h.Y = dialog.Y; h.Rotation = dialog.Rotation;
        h.Simplified = dialog.Simplified;

        // Needed for a first host, which until now existed only in this method.
        _project.Host = h;
        HostChanged();
    }

    /// <summary>Asks for a host board file, reads it and snaps it to the
    /// design. Design and history are untouched, so cancelling leaves
    /// everything as it was. Pass the host being replaced to keep its
    /// placement; leave it null for a first host.</summary>
    private async Task<HostBoard?> ReadHost(HostBoard? old)
    {
        var file = await Dialogs.OpenFile(this, "Host board: the main board the design is soldered onto",
            "LW RF Studio project (*.json)|*.json|PCB boards (*.brd;*.fbrd;*.kicad_pcb;*.PcbDoc;*.zip;*.gbrjob;*.f3z)|*.brd;*.fbrd;*.kicad_pcb;*.PcbDoc;*.zip;*.gbrjob;*.f3z|Eagle board (*.brd)|*.brd|Fusion Electronics board (*.fbrd;*.f3z)|*.fbrd;*.f3z|KiCad board (*.kicad_pcb)|*.kicad_pcb|Altium board (*.PcbDoc)|*.PcbDoc|Gerber set (zip, or the job file of a folder) (*.zip;*.gbrjob)|*.zip;*.gbrjob|All files|*.*");
        // A cancelled file dialog returns null, the same as a failed read, so the caller cannot
        // tell them apart.
        if (file is null) return null;
        // Only a .json extension, in any case, is treated as a project. Every other file goes
        // through the board importer.
        bool project = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        ImportResult? result = null;
        HostBoard? host;
        try
        {
            if (project)
                host = await RunBusy("Reading " + Path.GetFileName(file), () => HostBoard.OpenFile(file));
            else
            {
                result = await RunBusy("Importing " + Path.GetFileName(file),
                    () => PcbImporter.ImportFile(file));
                // The import result is kept for its warnings, which are logged below. A project
                // file has none.
                host = HostBoard.FromImport(result, file);
            }
        }
        catch (Exception e)
        {
            await Dialogs.Show(this, e.Message, "Import failed", MsgButtons.OK, MsgIcon.Error);
            return null;
        }

        // A first host defaults to simplified, enabled and zero offsets. The offsets are strings,
        // as Mm produces.
        host.Simplified = old?.Simplified ?? true;
        host.Enabled = old?.Enabled ?? true;
        host.X = old?.X ?? "0";
        host.Y = old?.Y ?? "0";
        host.Rotation = old?.Rotation ?? "0";
        // Replacing an existing host: keep the shift, so the new board
        // lands where the old one was. A first host goes centred on the
        // design's own footprint.
        if (old is null)
        {
            // Vias are left out, since only the "Board" outline is needed here.
            var built = GeometryBuilder.Build(new AntennaProject { Stackup = host.Stackup, Shapes = host.Parts.Shapes });
            var hostModel = built.Model;
            var hostOutline = hostModel?.On("Board").SelectMany(s => s.Polygon).ToList() ?? new();
            var designOutline = _model?.On("Board").SelectMany(s => s.Polygon).ToList() ?? new();
            // A host without a "Board" outline keeps offsets of "0".
            if (hostOutline.Count > 0)
            {
                Geometry.Bounds hostBox = AntennaCore.Geometry.Bounds.Of(hostOutline);
                // The design outline is used, then its metal bounds, then a zero box at the
                // origin.
                Geometry.Bounds designBox = designOutline.Count > 0 ? AntennaCore.Geometry.Bounds.Of(designOutline) : _model?.MetalBounds() ?? new Geometry.Bounds(0, 0, 0, 0);
                // Offset is host centre minus design centre. For example, host X 0..40 (centre 20)
                // and design X 10..20 (centre 15) give cx = 5.
                double cx = (hostBox.MinX + hostBox.MaxX) / 2 - (designBox.MinX + designBox.MaxX) / 2, cy = (hostBox.MinY + hostBox.MaxY) / 2 - (designBox.MinY + designBox.MaxY) / 2;
                host.X = Mm(cx);
                host.Y = Mm(cy);
            }
        }

        Log($"Host board {file}: {host.Parts.Summary}");
        foreach (var w in result?.Warnings ?? new List<string>()) Log($"  warning: {w}");
        return host;
    }

    private async Task Import(string source, Func<ImportResult> import, bool options, string status)
    {
        // The import reads the file off the UI thread, so the window stays
        // alive while it runs.
        try
        {
            var result = await RunBusy("Importing " + Path.GetFileName(source), import);

            // With a design already there, the board joins it as one row
            // of the Shapes table, positioned by its X, Y and Rotation like
            // any other.
            if (_project.Shapes.Count > 0)
            {
                if (!await AddImportedBoard(result, source))
                {
                    StatusText.Text = "Import cancelled";
                    return;
                }
                StatusText.Text = "Added to the design as one row of the Shapes table: its X, Y and Rotation move it; Edit > Undo takes it away.";
            }
            else
            {
                // Without options no dialog is shown, so KeepAsOne is never true and piece stays
                // null.
                ImportOptionsWindow? dialog = options ? new ImportOptionsWindow(result) : null;
                if (dialog is not null && await dialog.ShowDialog<bool?>(this) != true)
                {
                    StatusText.Text = "Import cancelled";
                    return;
                }

                // The board this becomes, grouped now while the file it
                // came from is still in hand.
                var piece = dialog?.KeepAsOne == true
                    ? ImportedBoard.Group(result.Project,
                        Path.GetFileNameWithoutExtension(source.Split(", ")[0]), source)
                    : null;

                // LoadProject may change _projectPath, so it is saved here and put back after
                // loading. The design then keeps its save location.
                string projectPath = _projectPath;
                CommitEdits();
                // The snapshot is taken after committing edits, so ReplaceDesign records the whole
                // swap as one undoable step.
                string jsonBefore = _project.ToJson();
                LoadProject(result.Project);
                _history.ReplaceDesign(jsonBefore, _project.ToJson());
                _projectPath = projectPath;
                // The loaded design has not been saved yet.
                _dirty = true;
                UpdateTitle();
                Log($"Imported {source}: {result.Project.Parameters.Count} parameters, " +
                    $"{result.Project.Shapes.Count} shapes, {result.Project.Vias.Count} vias, {result.Project.Feeds.Count} feed(s)");
                if (piece?.Parts is { } part)
                    Log($"  kept as one entity, locked: {piece.Name}, {part.Summary}");
                foreach (var w in result.Warnings) Log("  warning: " + w);
                StatusText.Text = status;
                // Warnings are always logged. They are also shown in a message box only when the
                // options dialog was skipped.
                if (!options && result.Warnings.Count > 0)
                    await Dialogs.Show(this, string.Join(Environment.NewLine + Environment.NewLine, result.Warnings), "Import warnings", MsgButtons.OK, MsgIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            Cursor = null;
            StatusText.Text = "Import failed";
            await Dialogs.Show(this, ex.Message, "Import failed", MsgButtons.OK, MsgIcon.Error);
        }
    }
}
