/*
 * Adds, pastes, duplicates and removes rows of the project's parameter, shape, feed, via and
 * volume tables, and edits a polygon's points or ungroups an imported board from the grid menus
 * and the geometry view. New rows get a name unique within their table by counting up a number
 * after a stem. New shapes and bodies are placed at the view centre, the board or the model,
 * snapped to the project grid. Handlers change the `_project` collections, then call
 * ScheduleRebuild, or MarkDirty with Rebuild(false), and several call CommitEdits first so pending
 * grid edits are in the rows before they are read.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AntennaCore.Geometry;
using AntennaCore.Model;
using ObnoTec;

namespace AntennaDesigner;

public partial class MainWindow
{
    // ------------------------------------------------------------ parameters

    private void AddParameter_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Counts up from 1 to the first free "P" name, so gaps are reused: with only P2 present
        // the new row is P1, and with P1 and P2 it is P3.
        int n = 1;
        while (_project.Parameters.Any(p => p.Name == $"P{n}"))
            n++;
        var parameter = new Parameter { Name = $"P{n}", Expression = "1" };
        _project.Parameters.Add(parameter);
        ParametersGrid.SelectedItem = parameter;
        ScheduleRebuild();
    }

    private async void PasteParameters_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A cancelled paste gives null, which becomes empty text so Apply always gets a string.
        string text = await Dialogs.PasteText(this) ?? "";
        var (updated, added) = ParameterTable.Apply(_project, text);
        // When nothing was updated or added, the grid is not refreshed and no rebuild is
        // scheduled.
        if (updated + added == 0)
        {
            await Dialogs.Show(this, "The clipboard has no 'Name value [unit]' lines (e.g. \"L1  3.94 mm\").", "Paste table",
                MsgButtons.OK, MsgIcon.Info, "Yes", "No");
            return;
        }
        // The grid is redrawn because Apply can change values of rows that already exist, not just
        // add new ones.
        RefreshGrid(ParametersGrid);
        StatusText.Text = $"Pasted dimension table: {updated} parameter(s) updated, {added} added";
        ScheduleRebuild();
    }

    private void RemoveParameter_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => RemoveRows(ParametersGrid, _project.Parameters);

    private void DuplicateParameter_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => DuplicateRows(ParametersGrid, _project.Parameters, r => r.Name, (r, n) => r.Name = n);

    // ---------------------------------------------------------------- shapes

    /// <summary>Where a new shape goes: the middle of the view (or of the model), on the grid.</summary>
    private (double X, double Y) NewShapeCenter()
    {
        // A zero or negative grid size falls back to 1, so the snapping below never divides by
        // zero.
        double grid = _project.GridSize > 0 ? _project.GridSize : 1;
        double x = 0, y = 0;
        // Prefers the view centre, then the middle of the model's bounds, and without either keeps
        // the origin.
        if (Geometry.ViewCenter() is { } center)
        {
            (x, y) = center;
        }
        else if (_model?.AllBounds() is { } bounds)
        {
            x = (bounds.MinX + bounds.MaxX) / 2;
            y = (bounds.MinY + bounds.MaxY) / 2;
        }
        // Snaps each coordinate to the nearest grid multiple: with grid 0.5 and x 3.3, 3.3/0.5 =
        // 6.6 rounds to 7, giving 3.5. Math.Round rounds halves to even, so 6.5 gives 6.
        return (Math.Round(x / grid) * grid, Math.Round(y / grid) * grid);
    }

    private void AddShape(ShapeDef s)
    {
        ToolSelect.IsChecked = true;
        // Polygons are skipped because NewPolygon already sets X and Y with its own offset from
        // the centre.
        if (s.Kind != ShapeKind.Polygon)
        {
            var (x, y) = NewShapeCenter();
            // A meander is moved back by half its folds×pitch span in x and half its Length in y,
            // each snapped to the grid. With 6 folds, pitch 2 and grid 1, x drops by 6. A negative
            // Length such as -8 raises y by 4. Values that are not plain numbers leave that
            // coordinate at the centre.
            bool folded = s.Kind is ShapeKind.Meander;
            if (folded && double.TryParse(s.Folds, CultureInfo.InvariantCulture, out var folds) &&
                double.TryParse(s.Pitch, CultureInfo.InvariantCulture, out var pitch))
            {
                double grid = _project.GridSize > 0 ? _project.GridSize : 1;
                x -= Math.Round(folds * pitch / 2 / grid) * grid;
            }
            if (folded && double.TryParse(s.Length, CultureInfo.InvariantCulture, out var length))
            {
                double grid = _project.GridSize > 0 ? _project.GridSize : 1;
                y -= Math.Round(length / 2 / grid) * grid;
            }
            s.X = Num(x);
            s.Y = Num(y);
        }
        // The stem is the kind's name, so names run "Rectangle1", "Rectangle2"; the first free
        // number is used, as for parameters.
        string stem = s.Kind.ToString();
        int n = 1;
        while (_project.Shapes.Any(x => x.Name == $"{stem}{n}"))
            n++;
        s.Name = $"{stem}{n}";
        _project.Shapes.Add(s);
        ShapesGrid.SelectedItem = s;
        ShapesGrid.ScrollIntoView(s, null);
        ScheduleRebuild();
    }

    /// <summary>
    /// Rounds to 6 decimals and prints without trailing zeros. Adding 0d turns a negative zero into
    /// positive zero, so -0.0000001 prints "0" rather than "-0".
    /// </summary>
    private static string Num(double v) => (Math.Round(v, 6) + 0d).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>The size step of a new shape: a sixteenth of the visible span, on the grid.</summary>
    private double NewShapeUnit()
    {
        double grid = _project.GridSize > 0 ? _project.GridSize : 1;
        // With no visible span the unit falls back to one grid step. With a span of 80 and grid 1
        // it is 80/16 = 5, and it is never below one grid step.
        double span = Geometry.VisibleSpanMm() ?? 16 * grid;
        return Math.Max(grid, Math.Round(span / 16 / grid) * grid);
    }

    private void AddRect_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        double unit = NewShapeUnit();
        // A rectangle of 4 by 2 units, e.g. 20 by 10 with unit 5.
        AddShape(new ShapeDef
        {
            Kind = ShapeKind.Rectangle,
            Layer = TopMetal,
            Length = Num(4 * unit),
            Width = Num(2 * unit),
        });
    }

    private void AddCircle_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => AddShape(new ShapeDef { Kind = ShapeKind.Circle, Layer = TopMetal, Radius = Num(NewShapeUnit()) });

    private void AddPolygon_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => AddShape(NewPolygon());

    /// <summary>
    /// A trapezoid relative to X, Y: a base 4 units wide, a top from 1 to 3 units, and a height of
    /// 2 units. Shifting X by 2 units and Y by 1 unit centres its bounding box on the snapped
    /// centre.
    /// </summary>
    private ShapeDef NewPolygon()
    {
        var (x, y) = NewShapeCenter();
        double unit = NewShapeUnit();
        return new ShapeDef
        {
            Kind = ShapeKind.Polygon,
            Layer = TopMetal,
            X = Num(x - 2 * unit),
            Y = Num(y - unit),
            Points = $"0, 0; {Num(4 * unit)}, 0; {Num(3 * unit)}, {Num(2 * unit)}; {Num(unit)}, {Num(2 * unit)}",
        };
    }

    private void AddMeander_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The width is twice half a unit snapped to the grid, and at least two grid steps. With
        // unit 5 and grid 1, 2.5 rounds to 2 (halves go to even), giving 4.
        double grid = _project.GridSize > 0 ? _project.GridSize : 1;
        double unit = NewShapeUnit();
        AddShape(new ShapeDef
        {
            Kind = ShapeKind.Meander,
            Layer = TopMetal,
            Folds = "6",
            Pitch = Num(2 * unit),
            Length = Num(-4 * unit),
            Width = Num(Math.Max(2 * grid, 2 * Math.Round(unit / 2 / grid) * grid)),
        });
    }

    private void AddMilling_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The milling width is half a unit rounded to 0.1 and at least 0.5, independent of the
        // grid. It goes on the "Milling" layer rather than TopMetal.
        double unit = NewShapeUnit();
        AddShape(new ShapeDef
        {
            Kind = ShapeKind.Milling,
            Layer = "Milling",
            Length = Num(4 * unit),
            Width = Num(Math.Max(0.5, Math.Round(unit / 2, 1))),
        });
    }

    private void DuplicateShape_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Board rows are dropped from the selection so DuplicateRows only sees the rest. The
        // status line then says whether other shapes were copied, since the selection then holds
        // the copies.
        var boards = ShapesGrid.SelectedItems.OfType<ShapeDef>()
            .Where(s => s.Kind is ShapeKind.ImportedBoard or ShapeKind.HostBoard).ToList();
        foreach (var board in boards)
            ShapesGrid.SelectedItems.Remove(board);
        if (ShapesGrid.SelectedItems.Count > 0)
            DuplicateRows(ShapesGrid, _project.Shapes, r => r.Name, (r, n) => r.Name = n);
        if (boards.Count > 0)
            StatusText.Text = "A board (imported, or the host) cannot be duplicated"
                + (ShapesGrid.SelectedItems.Count > 0 ? ": the other shapes were" : "");
    }

    private void ShapesMenu_Opening(object sender, CancelEventArgs e)
    {
        // With no right-clicked shape the menu does not open.
        var shape = _rightClickedShape;
        if (shape == null)
        {
            e.Cancel = true;
            return;
        }
        // Right-clicking an unselected row makes it the only selection, so the menu acts on it.
        // Right-clicking inside a multiple selection keeps that selection.
        if (!ShapesGrid.SelectedItems.Contains(shape))
        {
            ShapesGrid.SelectedItems.Clear();
            ShapesGrid.SelectedItems.Add(shape);
        }
        // Which items show depends on the clicked shape's kind.
        UngroupMenuItem.IsVisible = shape.Kind == ShapeKind.ImportedBoard && shape.Parts != null;
        HostMenuItem.IsVisible = HostFileMenuItem.IsVisible = shape.Kind == ShapeKind.HostBoard;
        PointsMenuItem.IsVisible = shape.Kind == ShapeKind.Polygon;
    }

    private async void EditPoints_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only the first selected polygon is edited.
        var shape = ShapesGrid.SelectedItems.OfType<ShapeDef>().FirstOrDefault(s => s.Kind == ShapeKind.Polygon);
        if (shape != null)
            await EditPoints(shape);
    }

    /// <summary>
    /// Right-clicking in the geometry view turns a non-polygon, or an unknown name, at once. A
    /// polygon gets a two-item menu instead.
    /// </summary>
    private void ShapeRightClicked(string name)
    {
        var shape = _project.Shapes.FirstOrDefault(s => s.Name == name);
        if (shape is not { Kind: ShapeKind.Polygon })
        {
            RotateShape(name);
            return;
        }
        if (!ShapesGrid.SelectedItems.Contains(shape))
            SelectShape(name);

        var editPoints = new MenuItem { Header = "Edit points..." };
        editPoints.Click += async (_, _) => await EditPoints(shape);
        var turn = new MenuItem { Header = "Turn by 90°" };
        turn.Click += (_, _) => RotateShape(name);
        var menu = new ContextMenu { ItemsSource = new MenuItem[] { editPoints, turn } };
        menu.Open(Geometry);
    }

    /// <summary>Edits a polygon's outline points.</summary>
    private async System.Threading.Tasks.Task EditPoints(ShapeDef shape)
    {
        // Commits pending grid edits first, so Points holds what the user typed.
        CommitEdits();
        // Grouped shapes and Points strings over 200,000 characters are not opened in the dialog.
        if (shape.Parts != null || (shape.Points?.Length ?? 0) > 200_000)
        {
            StatusText.Text = $"{shape.Name}: too many points to list; edit its Points in the Shapes tab";
            return;
        }
        var dlg = new PolygonPointsWindow(shape.Name, shape.Points);
        // A cancel, no result or unchanged text leaves the shape as it is and does not mark the
        // project dirty.
        if (await dlg.ShowDialog<bool>(this) is not true || dlg.Result == null || dlg.Result == shape.Points)
            return;
        shape.Points = dlg.Result;
        MarkDirty();
        Rebuild(false);
        RefreshShapesGrid();
        StatusText.Text = $"{shape.Name}: points changed";
    }

    private async void UngroupBoard_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CommitEdits();
        // Falls back to the only board row when exactly one exists; it still needs Parts to pass
        // the check below.
        var row = ShapesGrid.SelectedItems.OfType<ShapeDef>().FirstOrDefault(s => s.Kind == ShapeKind.ImportedBoard && s.Parts != null)
                  ?? (_project.BoardRows.Count() == 1 ? _project.BoardRows.First() : null);
        if (row?.Parts is not { } board)
        {
            await Dialogs.Show(this, "Select the imported board in the Shapes tab first.", "Ungroup",
                MsgButtons.OK, MsgIcon.Info, "Yes", "No");
            return;
        }
        // This count feeds both the confirmation text and the final status line.
        int rows = board.Shapes.Count + board.Vias.Count + board.Holes.Count;
        if (await Dialogs.Show(this, $"Ungroup {row.Name}? Its {rows} shapes, vias and holes become separate rows of the tables.",
                "Ungroup the imported board", MsgButtons.YesNo, MsgIcon.Question, "Yes", "No") != MsgResult.Yes)
            return;

        // A moved board's pieces sit where they are drawn, so their coordinates are read
        // there (with the board unmoved its model is already that).
        bool enabled = row.Enabled;
        // The row is enabled only for the build, so the model is built with the board enabled even
        // when its row is disabled. The flag is restored before Ungroup.
        row.Enabled = true;
        var model = ImportedBoard.Moved(row) ? GeometryBuilder.Build(_project).Model : null;
        row.Enabled = enabled;
        ImportedBoard.Ungroup(_project, row, model);

        MarkDirty();
        Rebuild(false);
        RefreshShapesGrid();
        // The board's vias and holes become rows too, so those grids are redrawn along with the
        // shapes.
        RefreshGrid(ViasGrid);
        RefreshGrid(HolesGrid);
        StatusText.Text = $"{row.Name} ungrouped: {rows} rows";
    }

    private void RemoveShape_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => RemoveRows(ShapesGrid, _project.Shapes);

    private void DuplicateFeed_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => DuplicateRows(FeedsGrid, _project.Feeds, r => r.Name, (r, n) => r.Name = n);

    // --------------------------------------------------------------- volumes

    private string UniqueVolumeName(string stem)
    {
        // Same first-free-number search as for shapes, within the volumes table.
        int n = 1;
        while (_project.Volumes.Any(v => v.Name == $"{stem}{n}"))
            n++;
        return $"{stem}{n}";
    }

    /// <summary>
    /// Like Num, but rounded to 4 decimals, and negative zero also prints as "0".
    /// </summary>
    private static string Mm(double v) => (Math.Round(v, 4) + 0d).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Where a new body starts: the footprint of the board, sitting on its ground.</summary>
    private (Bounds Board, double GroundZ) BoardBox()
    {
        // The footprint is the bounds of all polygons on the "Board" layer. Without any, it is the
        // model's bounds, and without a model a 20 by 20 square around the origin.
        var points = _model?.On("Board").SelectMany(s => s.Polygon).ToList();
        var board = points is { Count: > 0 } ? AntennaCore.Geometry.Bounds.Of(points) : _model?.AllBounds() ?? new Bounds(-10, -10, 10, 10);
        double ground = 0;
        // A positive numeric thickness of a first dielectric stackup layer is added on top of the
        // total thickness, which is 1.6 without a model. A total of 1.6 and a first dielectric of
        // 0.2 give 1.8.
        if (_project.Stackup is [{ Kind: StackKind.Dielectric, Thickness: var t }, ..] &&
            double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var thickness) && thickness > 0)
            ground = thickness;
        return (board, (_model?.TotalThickness ?? 1.6) + ground);
    }

    private void AddVolume(VolumeDef v)
    {
        // Commits pending edits before the row is added and selected.
        CommitEdits();
        _project.Volumes.Add(v);
        VolumesGrid.SelectedItem = v;
        VolumesGrid.ScrollIntoView(v, null);
        ScheduleRebuild();
    }

    private void AddMetalBox_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The box is centred over the board footprint and its Z is the ground height from
        // BoardBox.
        var (board, groundZ) = BoardBox();
        AddVolume(new VolumeDef
        {
            Name = UniqueVolumeName("Box"),
            Material = VolumeMaterial.Metal,
            X = Mm((board.MinX + board.MaxX) / 2),
            Y = Mm((board.MinY + board.MaxY) / 2),
            Z = Mm(groundZ),
            Length = "6", Width = "4", Height = "2",
        });
    }

    private void AddCylinder_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var (board, groundZ) = BoardBox();
        AddVolume(new VolumeDef
        {
            Name = UniqueVolumeName("Cylinder"),
            Shape = VolumeShape.Cylinder,
            Material = VolumeMaterial.Metal,
            X = Mm((board.MinX + board.MaxX) / 2),
            Y = Mm((board.MinY + board.MaxY) / 2),
            Z = Mm(groundZ),
            Length = "4", Width = "4", Height = "3",
        });
    }

    /// <summary>
    /// The casing extends 4.5 beyond the board on each side and starts at z -4.5. A 40 by 20 board
    /// with ground 1.6 gives 49 by 29 by 10.6, reaching z 6.1.
    /// </summary>
    private void AddCasing_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var (board, groundZ) = BoardBox();
        AddVolume(new VolumeDef
        {
            Name = UniqueVolumeName("Casing"),
            Material = VolumeMaterial.Dielectric,
            X = Mm((board.MinX + board.MaxX) / 2),
            Y = Mm((board.MinY + board.MaxY) / 2),
            Z = "-4.5",
            Length = Mm(board.Width + 9), Width = Mm(board.Height + 9),
            Height = Mm(groundZ + 9),
            Wall = "1.5", EpsilonR = "3", LossTangent = "0.01",
        });
    }

    private async void AddMeshVolume_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var file = await Dialogs.OpenFile(this, "Add a body from an STL file",
            "STL mesh (*.stl)|*.stl|All files|*.*", null);
        if (file == null)
            return;
        TriangleMesh mesh;
        int open;
        // The file is read inside RunBusy. Only the listed exception types are shown in a dialog;
        // any other kind passes on.
        try
        {
            (mesh, open) = await RunBusy($"Reading {Path.GetFileName(file)}", () =>
            {
                var m = TriangleMesh.ReadStl(file);
                return (m, m.OpenEdges());
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            await Dialogs.Show(this, ex.Message, "STL file", MsgButtons.OK, MsgIcon.Error, "Yes", "No");
            return;
        }
        var (mnx, mny, mnz, mxx, mxy, mxz) = mesh.Bounds();
        var (board, _) = BoardBox();

        // The mesh is centred over the board in x and y.
        string name = new string(Path.GetFileNameWithoutExtension(file).Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        AddVolume(new VolumeDef
        {
            Name = UniqueVolumeName(name == "" || !char.IsLetter(name[0]) ? "Body" : name),
            Shape = VolumeShape.Mesh,
            Material = VolumeMaterial.Metal,
            X = Mm((board.MinX + board.MaxX) / 2 - (mnx + mxx) / 2),
            Y = Mm((board.MinY + board.MaxY) / 2 - (mny + mxy) / 2),
            Z = "0",
            Rotation = "0",
            Length = Mm(mxx - mnx), Width = Mm(mxy - mny), Height = Mm(mxz - mnz), Wall = "",
            EpsilonR = "3", LossTangent = "0.01",
            MeshFile = Path.GetFileName(file),
            MeshData = mesh.Encode(),
        });
        Log($"STL {file}: {mesh.TriangleCount} triangles, {Mm(mxx - mnx)} x {Mm(mxy - mny)} x {Mm(mxz - mnz)} mm"
            + (open > 0 ? $", {open} open edges" : ", closed"));
        if (open > 0)
            await Dialogs.Show(this, $"The body has {open} edge{(open == 1 ? "" : "s")} that do not close its surface. "
                + "openEMS fills the inside of a closed body, so a small gap is usually harmless, but a larger one can "
                + "leave the body empty or filled wrong: export it again from the CAD as a closed solid if the result "
                + "looks wrong in the 3D view of the simulation.",
                "STL file", MsgButtons.OK, MsgIcon.Warning, "Yes", "No");
        StatusText.Text = $"{Path.GetFileName(file)}: {mesh.TriangleCount} triangles, centred over the board; move it with X, Y, Z and turn it with Rotation";
    }

    private void DuplicateVolume_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => DuplicateRows(VolumesGrid, _project.Volumes, r => r.Name, (r, n) => r.Name = n);

    private void RemoveVolume_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => RemoveRows(VolumesGrid, _project.Volumes);

    private void DuplicateVia_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => DuplicateRows(ViasGrid, _project.Vias, r => r.Name, (r, n) => r.Name = n);

    /// <summary>
    /// Duplicates the selected rows and inserts the copies after the last of them. A name
    /// ending in a number continues it; any other name gets "_copy" (then "_copy2", ...).
    /// </summary>
    private void DuplicateRows<T>(DataGrid grid, ObservableCollection<T> list, Func<T, string> name, Action<T, string> setName)
    {
        CommitEdits();
        // Selection is sorted by list position, so the copies keep the originals' order.
        var selected = grid.SelectedItems.OfType<T>().OrderBy(list.IndexOf).ToList();
        if (selected.Count == 0)
            return;
        var copies = new List<T>();
        foreach (var original in selected)
        {
            // A JSON round trip with the project's options gives an independent copy of the row.
            var copy = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(original, AntennaProject.JsonOptions), AntennaProject.JsonOptions)!;
            // Rebuilt for each original and including earlier copies, so two copies never share a
            // name.
            var taken = list.Concat(copies).Select(name).ToHashSet();
            string n = name(original);
            string result;
            // A lazy stem and trailing digits: "Via10" tries Via11, Via12 and so on until one is
            // free. Leading zeros are kept, so "P007" becomes "P008". Digits that overflow a long
            // fall through to the "_copy" rule.
            var m = Regex.Match(n, @"^(.*?)(\d+)$");   // names are "Via10": the copy continues "Via11"
            if (m.Success && long.TryParse(m.Groups[2].Value, out long number))
            {
                string stem = m.Groups[1].Value;
                int digits = m.Groups[2].Value.Length;
                do
                    result = stem + (++number).ToString().PadLeft(digits, '0');
                while (taken.Contains(result));
            }
            else
            {
                // "Feed" becomes "Feed_copy", then "Feed_copy2", "Feed_copy3" while those are
                // taken.
                string stem = n + "_copy";
                result = stem;
                for (int i = 2; taken.Contains(result); i++)
                    result = stem + i;
            }
            setName(copy, result);
            copies.Add(copy);
        }
        // The copies go right after the last selected row, in order.
        int at = list.IndexOf(selected[^1]) + 1;
        foreach (var copy in copies)
            list.Insert(at++, copy);
        grid.SelectedItems.Clear();
        foreach (var copy in copies)
            grid.SelectedItems.Add(copy);
        grid.ScrollIntoView(copies[0], null);
        ScheduleRebuild();
    }

    private void RemoveRows<T>(DataGrid grid, ObservableCollection<T> list, List<T>? selected = null)
    {
        // Callers can pass the rows to remove; otherwise the grid's selection is used.
        var targets = selected ?? grid.SelectedItems.OfType<T>().ToList();
        if (targets.Count == 0)
            return;
        CommitEdits();
        // Also ends any cell edit open in this grid before its rows change.
        grid.CommitEdit();
        // Deselect, remove, then rebind the grid so that no removed row stays shown.
        grid.SelectedItems.Clear();
        foreach (var row in targets)
            list.Remove(row);
        var source = grid.ItemsSource;
        grid.ItemsSource = null;
        grid.ItemsSource = source;
        ScheduleRebuild();
    }
}
