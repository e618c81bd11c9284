using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    /// <summary>Arranges the selected items (Shift+clicked or swept by a box, in order). <paramref name="moves"/>
    /// gives each movable item's offset from the group's bounds; with <paramref name="firstStays"/> the first
    /// picked item stays and the others move to it.</summary>
    private async void ArrangeSelection(string what,
        Func<AntennaCore.Geometry.Bounds, List<(object Item, AntennaCore.Geometry.Bounds Bounds)>, List<(double dx, double dy)>> moves,
        bool firstStays = true)
    {
        // Pending cell edits are committed and the model rebuilt first, so the bounds and
        // placements read below match what is drawn.
        CommitEdits();
        Rebuild(live: false);
        List<object> picked = SelectedInOrder();
        if (picked.Count < 2)
        {
            await ObnoTec.Dialogs.Show(this, firstStays
                ? what + ": select the item that stays first, then Shift+click the items to move (or draw a box around them after the first)."
                : what + ": select two items or more (Shift+click, or a box around them).",
                what, ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Info, "Yes", "No");
            return;
        }
        // Picked items with no placement here are the ones reported as locked by a formula.
        Dictionary<object, Point2[]> placements = SelectedPlacements()
            .ToDictionary(p => p.Item1, p => p.Item2);
        // With two picked and only the first movable, the other one stays.
        if (firstStays && picked.Count == 2 && placements.ContainsKey(picked[0]) && !placements.ContainsKey(picked[1]))
            picked = new List<object> { picked[1], picked[0] };
        // With firstStays the target is the first item's bounds; otherwise it is the box around
        // every picked item that has bounds. No bounds means nothing moves.
        Bounds? group = firstStays ? DrawnBounds(picked[0]) : AntennaCore.Geometry.Arrange.Around(picked.Select(DrawnBounds).OfType<Bounds>());
        if (group == null) return;
        List<object> others = firstStays ? picked.Skip(1).ToList() : picked;
        // Movable items with no drawn bounds are left out of both lists, so they neither move nor
        // show as locked.
        var movable = others.Where(placements.ContainsKey).Select(i => (Item: i, Bounds: DrawnBounds(i))).Where(m => m.Bounds != null)
            .Select(m => (m.Item, m.Bounds!)).ToList();
        List<string> locked = others.Where(i => !placements.ContainsKey(i)).Select(ItemName).ToList();
        if (movable.Count == 0)
        {
            StatusText.Text = what + ": nothing can move (" + string.Join(", ", locked) + " locked by a formula)";
            return;
        }
        // The returned offsets pair with movable by index, so there must be at least one per
        // movable item.
        List<(double dx, double dy)> positions = moves(group, movable);
        _history.BeginGroup();
        for (int k = 0; k < movable.Count; k++)
            PlaceItem(movable[k].Item, placements[movable[k].Item], positions[k].dx, positions[k].dy);
        MarkDirty();
        Rebuild(live: false);
        _history.EndGroup();
        RefreshShapesGrid();
        if (movable.Any(m => m.Item is FeedDef)) RefreshGrid(FeedsGrid);
        if (movable.Any(m => m.Item is ViaDef)) RefreshGrid(ViasGrid);
        if (movable.Any(m => m.Item is HoleDef)) RefreshGrid(HolesGrid);
        if (movable.Any(m => m.Item is VolumeDef)) RefreshGrid(VolumesGrid);
        StatusText.Text = $"{what}: {movable.Count} item{(movable.Count == 1 ? "" : "s")} " +
                          (firstStays ? "moved to " + ItemName(picked[0]) : "lined up")
                          + (locked.Count > 0 ? "; " + string.Join(", ", locked) + " locked by a formula" : "");
    }

    private void RotateShape(string name)
    {
        ShapeDef? shape = _project.Shapes.FirstOrDefault(s => s.Name == name);
        if (shape == null) return;
        CommitEdits();
        // A right click on an unselected shape turns that shape alone; on a selected one, the
        // whole selection turns.
        if (!ShapesGrid.SelectedItems.Contains(shape)) SelectShape(name);
        if (shape != null && shape.Kind == ShapeKind.HostBoard && shape.Locked)
        {
            StatusText.Text = shape.Name + " (the host board) is locked: untick its Lock in the Shapes table to turn it with a right click";
            return;
        }
        // The turnable among the selection: those whose rotation is a constant.
        List<ShapeDef> selected = ShapesGrid.SelectedItems.OfType<ShapeDef>().ToList();
        // RotationValue has no value when the rotation is a formula; those shapes are listed,
        // not turned.
        List<string> locked = selected.Where(s => !RotationValue(s).HasValue).Select(s => s.Name).ToList();
        List<ShapeDef> movable = selected.Where(s => RotationValue(s).HasValue).ToList();
        if (movable.Count == 0)
        {
            StatusText.Text = string.Join(", ", locked) + ": the rotation is a formula (" + shape.Rotation + "); edit it in the Shapes tab";
            return;
        }
        _history.BeginGroup();
        foreach (ShapeDef s in movable)
        {
            // Turned by 90°, kept within 0..360.
            double rotation = ((RotationValue(s)!.Value + 90) % 360 + 360) % 360;
            // Rounding to six places drops float noise such as 89.99999999999, and adding 0.0
            // turns a negative zero into 0, so the text reads "90" or "0".
            s.Rotation = (Math.Round(rotation, 6) + 0.0).ToString("0.######", CultureInfo.InvariantCulture);
        }
        MarkDirty();
        Rebuild(live: false);
        _history.EndGroup();
        RefreshShapesGrid();
        UpdateHandles();
        StatusText.Text = (movable.Count == 1 ? movable[0].Name + " turned to " + movable[0].Rotation + "°"
            : $"{movable.Count} shapes turned by 90°")
            + (locked.Count > 0 ? "; " + string.Join(", ", locked) + " locked by a formula" : "");
    }

    /// <summary>Turns the selected shapes' fixed dimensions into parameters, and can link a shape to the
    /// shape it touches. The choices are made in the dialog.</summary>
    private async void ParametersFromShapes_Click(object sender, RoutedEventArgs e)
    {
        CommitEdits();
        var picked = SelectedInOrder().OfType<ShapeDef>().ToList();
        if (picked.Count == 0)
        {
            await ObnoTec.Dialogs.Show(this,
                "Parameters from shapes: select one or more shapes first (click, Shift+click or a box).",
                "Parameters from shapes", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Info, "Yes", "No");
            return;
        }
        var window = new ShapeParametersWindow(_project, picked);
        await window.ShowDialog(this);
        List<ProposedParameter>? result = window.Result;
        // A cancelled dialog gives null, and an empty result with no links changes nothing either.
        if (result == null || (result.Count == 0 && window.Links.Count == 0)) return;
        _history.BeginGroup();
        // The chosen parameters are added, and each linked shape follows its anchor.
        ShapeParameters.Apply(_project, result, window.Links);
        MarkDirty();
        RefreshGrid(ParametersGrid);
        RefreshShapesGrid();
        Rebuild(live: false);
        _history.EndGroup();
        if (result.Count == 0)
            StatusText.Text = string.Join("; ", window.Links.Select(l => l.Shape.Name + " now follows " + l.To.Name));
        else
            StatusText.Text = $"{result.Count} parameter{(result.Count == 1 ? "" : "s")} made: "
                + string.Join(", ", result.Take(6).Select(p => p.Name))
                + (result.Count > 6 ? $" and {result.Count - 6} more" : "")
                + (window.Links.Count > 0 ? "; " + string.Join(", ", window.Links.Select(l => l.Shape.Name)) + " " + (window.Links.Count == 1 ? "follows the shape it touches" : "follow the shapes they touch") : "")
                + ". Edit them in the Parameters tab";
    }

    /// <summary>Typing with a grid row selected starts an inline edit of the current column. Only the
    /// cell's own editor is a TextBox, so typing there does nothing here.</summary>
    private void GridTextInput(object? sender, TextInputEventArgs e)
    {
        // Control characters such as backspace or Enter never start an edit.
        if (sender is not DataGrid grid || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        // A focused edit box takes the typing itself.
        if (e.Source is TextBox) return;
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return;
        DataGridColumn? column = grid.CurrentColumn;
        if (column == null || column.IsReadOnly || grid.SelectedItem == null) return;
        // Copy the value now: e.Text may be cleared by the time a posted action runs.
        if (!grid.BeginEdit()) return;
        string typed = e.Text!;
        // Marked handled so the character goes only into the editor set below.
        e.Handled = true;
        // Posted at input priority so the lookup runs after BeginEdit has put the editor in the
        // cell; the first TextBox under the grid is taken as that editor.
        Dispatcher.UIThread.Post(() =>
        {
            TextBox? box = grid.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            if (box != null)
            {
                box.Focus();
                // The typed character replaces the old cell text and the caret goes after it, as
                // if it were typed into an empty box.
                box.Text = typed;
                box.CaretIndex = typed.Length;
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>Commits a combo-box choice immediately (DataGrid commits only on focus loss).</summary>
    private void CellCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // With nothing removed the combo is being given its first value rather than a new choice,
        // so nothing is committed.
        if (e.RemovedItems.Count == 0 || sender is not ComboBox combo) return;
        DataGrid? grid = combo.FindAncestorOfType<DataGrid>();
        // Posted at background priority so the new choice has reached the bound property before
        // the edit is committed.
        Dispatcher.UIThread.Post(() => grid?.CommitEdit(), DispatcherPriority.Background);
    }

    /// <summary>The property under a grid column (the binding path the tables' columns are made with).</summary>
    private static string? ColumnProperty(DataGridColumn? col)
        => (col as DataGridBoundColumn)?.Binding is Avalonia.Data.ReflectionBinding b ? b.Path : col?.SortMemberPath;

    /// <summary>Shows the value of the formula in the cell under the pointer as the cell's tip (not for the
    /// name, description or value columns).</summary>
    private void FormulaTip(object? sender, PointerEventArgs e)
    {
        if (e.Source is not Visual source) return;
        TextBlock? text = source as TextBlock ?? source.FindAncestorOfType<TextBlock>();
        DataGridCell? cell = text != null ? text.FindAncestorOfType<DataGridCell>() : null;
        if (cell == null) return;
        string? property = ColumnProperty(DataGridColumn.GetColumnContainingElement(cell));
        // Name, description and value cells never get a tip.
        if (property is "Name" or "Description" or "Value") return;
        string? tip = FormulaValue(text!.Text);
        // The tip is set only when it differs, since this runs on pointer events over and over.
        if (!Equals(ToolTip.GetTip(text), tip)) ToolTip.SetTip(text, tip);
    }

    /// <summary>The value a formula evaluates to, for the cell tip; null when the text is a number already
    /// shown in the cell or does not evaluate (no parameters yet).</summary>
    private string? FormulaValue(string? formula)
    {
        if (string.IsNullOrWhiteSpace(formula) || _model == null) return null;
        // A plain number already reads itself in the cell.
        if (double.TryParse(formula, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return null;
        var values = _model.ParameterValues;
        // An unknown parameter throws, and the catch below turns that into no tip.
        double Lookup(string name) => values.TryGetValue(name, out double v) ? v : throw new ExpressionException("parameter " + name);
        try
        {
            // A semicolon list: every number evaluated on its own, in one tip.
            if (formula.Contains(';') || formula.Contains(','))
            {
                // Each part is shown on its own, and empty parts are dropped. With w = 3, "1; 2*w"
                // gives "= 1; 6".
                IEnumerable<string> parts = formula.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                        ? n.ToString("0.############", CultureInfo.InvariantCulture)
                        : ExpressionEvaluator.Evaluate(part, Lookup).ToString("0.############", CultureInfo.InvariantCulture));
                return "= " + string.Join("; ", parts);
            }
            return "= " + FormatLength(ExpressionEvaluator.Evaluate(formula, Lookup));
        }
        catch (Exception ex) when (ex is ExpressionException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Ctrl+C/Ctrl+V on a grid: copy the selected row's value in the current column, or paste a
    /// line into that column for every selected row. An active edit box keeps the usual cut/copy/paste.</summary>
    private async void GridCopyPaste(object? sender, KeyEventArgs e)
    {
        // The modifiers must equal CommandKey exactly, so Ctrl+Shift+C is not taken.
        if (sender is not DataGrid grid || e.KeyModifiers != CommandKey || (e.Key != Key.C && e.Key != Key.V)) return;
        if (e.Source is TextBox) return;
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return;
        string? path = ColumnProperty(grid.CurrentColumn);
        object? item = grid.SelectedItem;
        if (path == null || item == null) return;
        var property = item.GetType().GetProperty(path);
        if (property == null) return;
        e.Handled = true;
        if (e.Key == Key.C)
        {
            // A null value is copied as an empty string.
            string text = Convert.ToString(property.GetValue(item), CultureInfo.InvariantCulture) ?? "";
            await ObnoTec.Dialogs.CopyText(this, text);
            StatusText.Text = "Copied " + text;
            return;
        }
        // Read-only columns can be copied from but not pasted into.
        if (grid.CurrentColumn is { IsReadOnly: true }) return;
        string pasted = (await ObnoTec.Dialogs.PasteText(this) ?? "").Trim();
        if (pasted.Length == 0) return;
        CommitEdits();
        var items = grid.SelectedItems.Cast<object>().ToList();
        int changed = 0;
        foreach (object row in items)
        {
            // The property is looked up on each row, and a row without a writable one is skipped.
            var prop = row.GetType().GetProperty(path);
            if (prop is not { CanWrite: true }) continue;
            Type type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            object? converted = null;
            if (type == typeof(string)) converted = pasted;
            else if (type.IsEnum) { if (Enum.TryParse(type, pasted, true, out object? o)) converted = o; }
            else if (type == typeof(bool)) { if (bool.TryParse(pasted, out bool b)) converted = b; }
            else if (type == typeof(double)) { if (double.TryParse(pasted.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) converted = d; }
            else if (type == typeof(int)) { if (int.TryParse(pasted, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) converted = n; }
            // A row whose property does not take the pasted text stays as it is and is not
            // counted.
            if (converted == null) continue;
            prop.SetValue(row, converted);
            changed++;
        }
        if (changed == 0) { StatusText.Text = "Nothing to paste in this cell"; return; }
        MarkDirty();
        _syncingSelection = true;
        RefreshGrid(grid);
        _syncingSelection = false;
        ScheduleRebuild();
        StatusText.Text = $"Pasted {pasted} in {changed} cell{(changed == 1 ? "" : "s")}";
    }

    /// <summary>Select, box-select, the ruler, the impedance probe or the trace-length probe.</summary>
    private void GeometryTool_Checked(object? sender, RoutedEventArgs e)
    {
        // Either control can still be null while the window is loading.
        if (Geometry == null || ToolBox == null) return;
        // An unchecked radio button of the group does nothing.
        if (sender is RadioButton radio && radio.IsChecked != true) return;
        // Each tool sets exactly one flag; the select tool clears them all.
        Geometry.BoxSelect = sender == ToolBox;
        Geometry.Ruler = sender == ToolRuler;
        Geometry.ImpedanceProbe = sender == ToolZ0;
        Geometry.LengthTool = sender == ToolLength;
        if (Geometry.LengthTool)
            StatusText.Text = "Trace length: click at the open end of the antenna for its length from the ground or the feed, and the frequency at which it would be λ/4 straight (Esc clears)";
        else if (Geometry.ImpedanceProbe)
            StatusText.Text = "Trace impedance: click on a trace for its Z0 (width found automatically), or drag from one edge to the other to choose the width yourself";
        else
            StatusText.Text = Geometry.Ruler ? "Ruler: press on a point and drag to another, or click two points (Esc clears)"
                : Geometry.BoxSelect ? "Box select: drag a rectangle around what to select (Shift adds)"
                : "Select: click to select, drag a selected item to move it; middle button: move the view";
    }

    /// <summary>The rendered trace at a point, an element floating away from any trace also counts
    /// (a director, a reflector), with its length and the frequency at which it spans a quarter or half
    /// wavelength. Shown in the status bar and marked in the geometry view.</summary>
    private void MeasureTraceLength(AntennaCore.Geometry.Point2 at)
    {
        if (_model == null) return;
        (TraceLengthResult? result, string? refused) = TraceLength.At(_model, at, Geometry.HiddenLayers);
        if (result == null)
        {
            Geometry.LengthMark = null;
            // With no reason given, the status bar is cleared.
            StatusText.Text = refused ?? "";
            return;
        }
        double hz = result.ResonanceHz;
        // 2.4e9 Hz shows as "2.40 GHz", and 868e6 Hz as "868 MHz".
        string frequency = hz >= 1e9 ? (hz / 1e9).ToString("0.00") + " GHz" : (hz / 1e6).ToString("0") + " MHz";
        // An element with no feed and no ground resonates at half a wavelength, while a trace from
        // the ground or feed resonates at a quarter.
        string fraction = result.Floating ? "λ/2" : "λ/4";
        Geometry.LengthMark = (result.Outline, $"L ≈ {result.LengthMm:0.#} mm   {fraction} if straight ≈ {frequency}   (w {result.WidthMm:0.##} mm, εeff {result.EpsilonEff:0.##})", at);
        StatusText.Text = (result.Floating
                ? $"Element on {result.Layer} with no feed and no ground (a director, a reflector): about {result.LengthMm:0.#} mm end to end, a half wavelength at {frequency}"
                : $"Trace on {result.Layer}: about {result.LengthMm:0.#} mm from the ground (or the feed) to the end clicked, a quarter wavelength at {frequency}")
            + $" with εeff {result.EpsilonEff:0.##} (1 in the air, about 1 + 0.05 (εr − 1) over a thin board). Straight, it resonates near there; folded (a meander), the folds couple and it resonates higher.";
    }
}
