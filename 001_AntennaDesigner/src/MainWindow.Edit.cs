using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaDesigner;

/// <summary>
/// Moving and snapping placed items.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The corners of a polygon written with constant numbers, or null with
    /// the part of the points that is not a constant.
    /// </summary>
    private static Point2[]? PolygonCorners(ShapeDef s, out string? formula)
    {
        double? Const(string expr)
        {
            return AntennaCore.Expressions.ExpressionEvaluator.GetVariables(expr).Count == 0 && TryConst(expr, out var v) ? v : null;
        }

        formula = null;
        var corners = new List<Point2>();
        // Points are written "x,y;x,y". Empty entries are dropped, so a trailing ';' is accepted.
        foreach (var pair in s.Points.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var xy = pair.Split(',', StringSplitOptions.TrimEntries);
            // A pair without exactly one comma blocks on the whole Points field.
            if (xy.Length != 2)
            {
                formula = "Points";
                return null;
            }
            var x = Const(xy[0]);
            if (x is null)
            {
                formula = "x = " + xy[0];
                return null;
            }
            var y = Const(xy[1]);
            if (y is null)
            {
                formula = "y = " + xy[1];
                return null;
            }
            corners.Add(new Point2(x.Value, y.Value));
        }
        // A polygon with no corners cannot move and reports "Points".
        if (corners.Count == 0)
            formula = "Points";
        return corners.Count != 0 ? corners.ToArray() : null;
    }

    /// <summary>
    /// Moves one shape by a displacement, expressed in model units, from the
    /// position it started at. The host board is written the other way round,
    /// turned by its own rotation.
    /// </summary>
    private static void PlaceShape(ShapeDef s, Point2[] origin, double dx, double dy)
    {
        // Rounds to 6 decimals. Adding 0 turns -0 into 0, so "-0" is never written. The invariant
        // culture always writes '.' as the decimal point. For example, 1.23456789 gives
        // "1.234568".
        static string N(double v) => (Math.Round(v, 6) + 0).ToString("0.######", CultureInfo.InvariantCulture);
        // The board's stored position goes the opposite way, turned by its rotation in degrees. At
        // 90°, dx = 1 and dy = 0 give X unchanged and Y = origin Y - 1.
        if (s.Kind == ShapeKind.HostBoard)
        {
            // An empty rotation, or one TryConst cannot read, counts as 0°.
            var a = (TryConst(string.IsNullOrWhiteSpace(s.Rotation) ? "0" : s.Rotation, out var r) ? r : 0) * Math.PI / 180;
            s.X = N(origin[0].X - (dx * Math.Cos(a) - dy * Math.Sin(a)));
            s.Y = N(origin[0].Y - (dx * Math.Sin(a) + dy * Math.Cos(a)));
            return;
        }
        // Only the first origin point is written. Other shapes store a single X, Y.
        s.X = N(origin[0].X + dx);
        s.Y = N(origin[0].Y + dy);
    }

    /// <summary>
    /// Snaps one item to the grid: its reference point (a shape's origin, a
    /// feed's point, a via's or hole's center), rounded to the project grid
    /// spacing. One undo step; nothing to do when no spacing is set or the
    /// item is already exactly at a grid node.
    /// </summary>
    private void SnapToGrid(object? item)
    {
        // Pending cell edits are committed and the model rebuilt before reading positions, so the
        // snap starts from what the tables show.
        CommitEdits();
        Rebuild(false);
        var grid = _project.GridSize;
        if (grid <= 0)
        {
            StatusText.Text = "Set a grid spacing in File > Project properties to snap to the grid";
            return;
        }
        var origin = item switch
        {
            ShapeDef s => ConstantPoints(s, out _),
            VolumeDef v => VolumePosition(v),
            FeedDef f => FeedPosition(f),
            ViaDef v => ViaPosition(v),
            HoleDef h => HolePosition(h),
            _ => null
        };
        if (origin is null)
        {
            StatusText.Text = ItemName(item) + " is locked by a formula: it cannot snap to the grid";
            return;
        }
        // The reference point of a shape: its origin, as calculated by the model.
        var reference = item is ShapeDef sh
            ? _model?.Shapes.FirstOrDefault(e => e.Name == sh.Name || e.Name.StartsWith(sh.Name + "[", StringComparison.Ordinal))?.Origin ?? origin[0]
            : origin[0];
        // Math.Round rounds half to even. With grid 0.5, X = 1.3 gives dx = 0.2, and X = 1.25
        // gives 2.5 → 2, so dx = -0.25.
        var dx = Math.Round(reference.X / grid) * grid - reference.X;
        var dy = Math.Round(reference.Y / grid) * grid - reference.Y;
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
        {
            StatusText.Text = ItemName(item) + " is already on the grid";
            return;
        }
        // The move and its rebuild sit in one history group, so one undo reverts the snap.
        _history.BeginGroup();
        PlaceItem(item, origin, dx, dy);
        MarkDirty();
        Rebuild(false);
        _history.EndGroup();
        RefreshShapesGrid();
        if (item is FeedDef) RefreshGrid(FeedsGrid);
        if (item is ViaDef) RefreshGrid(ViasGrid);
        if (item is HoleDef) RefreshGrid(HolesGrid);
        if (item is VolumeDef) RefreshGrid(VolumesGrid);
        // Handles are rebuilt so they follow the moved item.
        UpdateHandles();
        StatusText.Text = ItemName(item) + " snapped to the grid: moved by "
            + LengthUnits.Format(_project.Units, dx, withSymbol: false) + ", "
            + LengthUnits.Format(_project.Units, dy, withSymbol: false) + ' ' + LengthUnits.Symbol(_project.Units);
    }

    private static Point2[]? HolePosition(HoleDef h)
    {
        double? Const(string expr)
        {
            return AntennaCore.Expressions.ExpressionEvaluator.GetVariables(expr).Count == 0 && TryConst(expr, out var v) ? v : null;
        }

        var x = Const(h.X);
        var y = Const(h.Y);
        return x is null || y is null ? null : [new Point2(x.Value, y.Value)];
    }

    private static Point2[]? VolumePosition(VolumeDef v)
    {
        // consistent with the fields of the Volumes table: formulas stay formulas
        double? Const(string expr)
        {
            return AntennaCore.Expressions.ExpressionEvaluator.GetVariables(expr).Count == 0
                && TryConst(expr, out var x) ? x : null;
        }

        var x0 = Const(v.X);
        var y0 = Const(v.Y);
        return x0 is null || y0 is null ? null : [new Point2(x0.Value, y0.Value)];
    }

    /// <summary>
    /// The displacement is always applied to the starting position, not the current one. MoveDelta
    /// can therefore pass the running total each time without drift.
    /// </summary>
    private static void PlaceItem(object item, Point2[] origin, double dx, double dy)
    {
        static string N(double v) => (Math.Round(v, 6) + 0).ToString("0.######", CultureInfo.InvariantCulture);
        if (item is ShapeDef s)
        {
            PlaceShape(s, origin, dx, dy);
            return;
        }
        if (item is VolumeDef v)
        {
            v.X = N(origin[0].X + dx);
            v.Y = N(origin[0].Y + dy);
            return;
        }
        if (item is ViaDef via)
        {
            via.X = N(origin[0].X + dx);
            via.Y = N(origin[0].Y + dy);
            return;
        }
        if (item is HoleDef h)
        {
            h.X = N(origin[0].X + dx);
            h.Y = N(origin[0].Y + dy);
            return;
        }
        if (item is FeedDef f)
        {
            f.X = N(origin[0].X + dx);
            f.Y = N(origin[0].Y + dy);
            // A two-ended feed moves both ends by the same amount.
            if (origin.Length > 1)
            {
                f.X2 = N(origin[1].X + dx);
                f.Y2 = N(origin[1].Y + dy);
            }
        }
    }

    /// <summary>Starts a move by mouse: every placeable selected item, with its own origin.</summary>
    private void MoveStarted()
    {
        // Edits are committed before the starting positions are captured, so a typed value is not
        // lost when the drag writes over it.
        CommitEdits();
        _moveOrigin = SelectedPlacements();
        // Every change until MoveEnded becomes one undo step.
        _history.BeginGroup();
    }

    /// <summary>
    /// Applies the movement so far to everything selected (smooth, the grids are
    /// updated after).
    /// </summary>
    private void MoveDelta(Point2 total)
    {
        // Nothing is placeable, for example when everything is locked, or no move was started.
        if (_moveOrigin.Count == 0)
            return;
        var dx = total.X;
        var dy = total.Y;
        // Only the first item is snapped. The others keep their offsets to it. With grid 1, a
        // first item at 0.3 and a drag of 0.4 give dx = 0.7.
        if (SnapBox.IsChecked == true && _project.GridSize > 0
            // A host board is not snapped to the grid.
            && _moveOrigin[0].Item1 is not ShapeDef { Kind: ShapeKind.HostBoard })
        {
            // the first selected item (varying origin) reaches the grid
            var o = _moveOrigin[0].Item2[0];
            var grid = _project.GridSize;
            dx = Math.Round((o.X + dx) / grid) * grid - o.X;
            dy = Math.Round((o.Y + dy) / grid) * grid - o.Y;
        }
        // Each item starts from its own origin and gets the same displacement.
        foreach (var (item, origin) in _moveOrigin)
            PlaceItem(item, origin, dx, dy);
        MarkDirty();
        StatusText.Text = "Moved by "
            + LengthUnits.Format(_project.Units, dx, withSymbol: false) + ", "
            + LengthUnits.Format(_project.Units, dy, withSymbol: false) + ' ' + LengthUnits.Symbol(_project.Units);
        // At most one rebuild waits at a time. It runs at Background priority after input and
        // drawing. The flag is cleared first, so the next delta can post again.
        if (_movePending)
            return;
        _movePending = true;
        // Rebuild after the view updated, never stacked
        Dispatcher.UIThread.Post(() => { _movePending = false; Rebuild(true); }, DispatcherPriority.Background);
    }

    private void MoveEnded()
    {
        // The final rebuild runs before the history group closes, in the same order as in
        // SnapToGrid.
        Rebuild(false);
        _history.EndGroup();
        RefreshShapesGrid();
        if (_moveOrigin.Any(m => m.Item1 is FeedDef))
            RefreshGrid(FeedsGrid);
        if (_moveOrigin.Any(m => m.Item1 is ViaDef))
            RefreshGrid(ViasGrid);
        if (_moveOrigin.Any(m => m.Item1 is HoleDef))
            RefreshGrid(HolesGrid);
        if (_moveOrigin.Any(m => m.Item1 is VolumeDef))
            RefreshGrid(VolumesGrid);
        // Cleared so that a later MoveDelta without MoveStarted does nothing.
        _moveOrigin = [];
    }
}
