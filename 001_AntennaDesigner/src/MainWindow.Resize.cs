/*
 * Lets the mouse resize feeds, volumes and shapes on the canvas, edit polygon corners, nudge
 * selected parts, and drive a parameter from the tune slider. A drag runs in three calls:
 * ResizeStarted checks that the item is made only of plain numbers, stores its start values in
 * _resizeOrigin and _resizePoints, and opens an undo group. ResizeTo then runs on every pointer
 * move and rewrites the item's expression strings from those stored start values. ResizeEnded
 * rebuilds, closes the group and refreshes the tables. At most one of _resizeFeed, _resizeVolume
 * and _resizeShape is set per drag, and each path checks them in that order. TryConst is the
 * shared test for whether an expression is a fixed number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AntennaCore.Export;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using ScottPlot;
using SmithMatch;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns 0 for an empty rotation, null when the rotation uses variables or is not a whole
    /// multiple of 90 degrees, and otherwise the turn count folded into 0 to 3. For example, -90
    /// gives -1, and (-1 % 4 + 4) % 4 = 3; 450 gives 5, which folds to 1.
    /// </summary>
    private static int? QuarterTurns(ShapeDef s)
    {
        if (string.IsNullOrWhiteSpace(s.Rotation)) return 0;
        if (AntennaCore.Expressions.ExpressionEvaluator.GetVariables(s.Rotation).Count > 0
            || !TryConst(s.Rotation, out double deg)) return null;
        double turns = deg / 90;
        // Written as a negated less-than so that a NaN or infinite angle, whose difference is NaN,
        // also returns null.
        if (!(Math.Abs(turns - Math.Round(turns)) < 1e-9)) return null;
        return (int)(((long)Math.Round(turns) % 4 + 4) % 4);
    }

    /// <summary>
    /// Returns null when a mouse drag may resize the shape, or a message naming the first field
    /// that blocks it. A blank field fails TryConst, so it blocks a drag just as a formula does.
    /// Only rectangles, circles and polygons can ever pass.
    /// </summary>
    private static string? ResizeBlockedReason(ShapeDef s)
    {
        // Checks the parts in the order given and reports only the first one that uses a variable
        // or does not evaluate to a constant.
        string? AnyLocked(params (string Name, string Expr)[] parts)
        {
            foreach (var (Name, Expr) in parts)
                if (AntennaCore.Expressions.ExpressionEvaluator.GetVariables(Expr).Count > 0
                    || !TryConst(Expr, out _))
                    return $"{s.Name} is locked by a formula ({Name} = {Expr}). " +
                           "Its size follows the parameters: edit the formula in the Shapes tab.";
            return null;
        }

        // A polygon also needs PolygonCorners to succeed; when it returns null, its out reason
        // goes into the message.
        return s.Kind switch
        {
            ShapeKind.Rectangle
                => AnyLocked(("X", s.X), ("Y", s.Y), ("Length", s.Length), ("Width", s.Width)),
            ShapeKind.Circle
                => AnyLocked(("X", s.X), ("Y", s.Y), ("Radius", s.Radius)),
            ShapeKind.Polygon
                => AnyLocked(("X", s.X), ("Y", s.Y))
                   ?? (PolygonCorners(s, out string? why) == null
                       ? $"{s.Name} is locked by a formula ({why}). Its corners follow the " +
                         "parameters: edit the formula in the Shapes tab."
                       : null),
            _ => "This shape cannot be resized with the mouse.",
        };
    }

    /// <summary>Why a mouse drag can't resize the volume, or null when it can.</summary>
    private static string? VolumeResizeBlockedReason(VolumeDef v)
    {
        // A cylinder's Width is not checked, because ResizeTo writes the diameter into both Length
        // and Width.
        IEnumerable<(string Name, string Expr)> dims = v.Shape == VolumeShape.Cylinder
            ? new[] { ("X", v.X), ("Y", v.Y), ("Length", v.Length) }
            : new[] { ("X", v.X), ("Y", v.Y), ("Length", v.Length), ("Width", v.Width) };
        foreach (var (Name, Expr) in dims)
            if (AntennaCore.Expressions.ExpressionEvaluator.GetVariables(Expr).Count > 0
                || !TryConst(Expr, out _))
                return $"{v.Name} is locked by a formula ({Name} = {Expr}). " +
                       "Its size follows the parameters: edit the formula in the Volumes tab.";
        return null;
    }

    /// <summary>
    /// V and N fall back to 0 for a non-constant expression. The blocked-reason checks below mean
    /// every field read through them is already a plain number. CommitEdits runs before any start
    /// value is captured.
    /// </summary>
    private void ResizeStarted(int id)
    {
        double V(string e) => TryConst(e, out double x) ? x : 0;
        double N(string e) => TryConst(e, out double x) ? x : 0;
        CommitEdits();

        // A feed end is dragged only when the selected feed can be found by name in the built
        // model, whose Start is the fixed end of the drag.
        if (id == FeedEndHandle)
        {
            if (FeedsGrid.SelectedItem is FeedDef feed)
                if (_model?.Feeds.FirstOrDefault(x => x.Name == feed.Name) is { } placed)
                {
                    _resizeFeed = feed;
                    _resizeFeedStart = placed.Start;
                    _history.BeginGroup();
                }
            return;
        }

        // A volume is resized only when no shape is selected. A cylinder stores its Length twice,
        // so index 3 of _resizeOrigin exists for both volume shapes.
        if (ShapesGrid.SelectedItems.Count == 0
            && VolumesGrid.SelectedItem is VolumeDef av)
        {
            if (VolumeResizeBlockedReason(av) is not null) return;
            _resizeVolume = av;
            _resizeOrigin = [V(av.X), V(av.Y), V(av.Length),
                             av.Shape == VolumeShape.Cylinder ? V(av.Length) : V(av.Width)];
            _history.BeginGroup();
            return;
        }
        // A locked shape starts no drag: no field is set and no undo group is opened, so ResizeTo
        // and ResizeEnded find nothing to act on.
        if (ShapesGrid.SelectedItem is not ShapeDef s || ResizeBlockedReason(s) is not null) return;
        _resizeShape = s;
        _resizePoints = [];
        // The layout of _resizeOrigin depends on the kind: four entries for a rectangle, three for
        // a circle, and two for a polygon, whose corners are kept relative to that origin in
        // _resizePoints.
        if (s.Kind is ShapeKind.Rectangle)
            _resizeOrigin = [N(s.X), N(s.Y), N(s.Length), N(s.Width)];
        else if (s.Kind == ShapeKind.Circle)
            _resizeOrigin = [N(s.X), N(s.Y), N(s.Radius)];
        else
        {
            _resizeOrigin = [N(s.X), N(s.Y)];
            _resizePoints = PolygonCorners(s, out _) ?? [];
        }
        // Every accepted path opens one undo group, and ResizeEnded closes it, so a whole drag
        // undoes as one step.
        _history.BeginGroup();
    }

    /// <summary>The landing for a dragged corner nearest the pointer that keeps its edges
    /// axis-aligned or at 45 degrees; the square corner between the neighbours wins within half a unit.</summary>
    private static Point2 Straight(Point2 m, Point2 prev, Point2 next)
    {
        double Dist(Point2 p) => Math.Sqrt((p.X - m.X) * (p.X - m.X) + (p.Y - m.Y) * (p.Y - m.Y));
        var candidates = new List<Point2> { new(prev.X, next.Y), new(next.X, prev.Y) };
        foreach (var n in new[] { prev, next })
        {
            candidates.Add(new Point2(n.X, m.Y));
            candidates.Add(new Point2(m.X, n.Y));
            // The values a and b project the pointer's offset from n onto the two diagonals. For n
            // (0,0) and pointer (3,1), a = 2 gives (2,2) and b = 1 gives (1,-1).
            double a = ((m.X - n.X) + (m.Y - n.Y)) / 2, b = ((m.X - n.X) - (m.Y - n.Y)) / 2;
            candidates.Add(new Point2(n.X + a, n.Y + a));
            candidates.Add(new Point2(n.X + b, n.Y - b));
        }
        // Both subsets are non-empty, so MinBy never returns null here.
        var closest = candidates.Skip(2).MinBy(Dist)!;
        var square = candidates.Take(2).MinBy(Dist)!;
        return Dist(square) <= Dist(closest) + 0.5
            ? square : closest;
    }

    /// <summary>
    /// Every move works from the values stored by ResizeStarted, not from the values written on the
    /// last move, so the changes never pile up. Each branch writes strings back to the definition,
    /// marks the project dirty and queues a rebuild.
    /// </summary>
    private void ResizeTo(int id, Point2 at)
    {
        // A pointer near a corner (or a feed end) lands on it, unless Alt (free hand) or Shift is held.
        bool Plain(string e) => AntennaCore.Expressions.ExpressionEvaluator.GetVariables(e).Count == 0
                                && TryConst(e, out _);
        // How a moved coordinate reads in the sheet: a plain number when it was one, otherwise
        // the same expression plus its signed drag.
        string From(string expr, double from, double delta) => Plain(expr)
            ? FormatLength(from + delta)
            : Math.Abs(delta) < 1e-9
                ? expr.Trim() : $"{expr.Trim()} {(delta > 0 ? "+" : "-")} {FormatLength(Math.Abs(delta))}";
        // Snapping applies only when the box is checked, the grid is positive and Alt is not held.
        // Without it, positions round to 0.01. For example, with a 0.5 grid, 1.3 becomes 1.5.
        double g = _project.GridSize;
        bool free = Geometry.DragModifiers.HasFlag(KeyModifiers.Alt);
        bool symmetric = Geometry.DragModifiers.HasFlag(KeyModifiers.Shift);
        bool snap = SnapBox.IsChecked == true && g > 0 && !free;
        double step = snap ? g : 0.01;
        double Q(double v) => snap ? Math.Round(v / g) * g : Math.Round(v, 2);
        // Shift also turns off landing on corners, so a Shift drag works from the quantized
        // pointer.
        Point2 onCorner = !free && !symmetric
            && Geometry.CornerNear(at, _resizeShape?.Name ?? _resizeFeed?.Name ?? _resizeVolume?.Name) is { } k
            ? k : new(Q(at.X), Q(at.Y));
        if (_resizeFeed is { } feed)
        {
            // The feed's far end is written from its own X and Y expressions. A feed whose start
            // is a formula therefore keeps the formula, and the unmoved axis gets a zero delta.
            // For example, with a start of (10,5) and the pointer at (25,7), dx = 15 beats dy = 2.
            // X2 becomes X moved by 15, Y2 becomes Y, and the length shown is 15.
            var start = _resizeFeedStart;
            double dx = onCorner.X - start.X, dy = onCorner.Y - start.Y;
            // The feed runs along whichever axis the drag covers more of.
            if (Math.Abs(dx) >= Math.Abs(dy))
            {
                feed.X2 = From(feed.X, start.X, dx);
                feed.Y2 = From(feed.Y, start.Y, 0);
            }
            else
            {
                feed.X2 = From(feed.X, start.X, 0);
                feed.Y2 = From(feed.Y, start.Y, dy);
            }
            MarkDirty();
            StatusText.Text = $"{feed.Name}: other end at X2 = {feed.X2}, Y2 = {feed.Y2}, length "
                              + $"{FormatLength(Math.Max(Math.Abs(dx), Math.Abs(dy)))} mm";
            // Coalesces redraws: only one background Rebuild is queued per burst of pointer moves.
            // The flag clears just before that Rebuild runs, so a later move can queue the next
            // one.
            if (!_movePending) { _movePending = true; Dispatcher.UIThread.Post(() => { _movePending = false; Rebuild(); }, Avalonia.Threading.DispatcherPriority.Background); }
        }
        else if (_resizeVolume is { } vol)
        {
            // A drag moves one face: the opposite one stays put.
            int gx = id / HandleStride - 1, gy = id % HandleStride - 1;
            double cx = _resizeOrigin[0], cy = _resizeOrigin[1];
            double lo = Math.Abs(_resizeOrigin[2]), wo = Math.Abs(_resizeOrigin[3]);
            if (vol.Shape == VolumeShape.Cylinder)
            {
                // A cylinder's diameter is twice the pointer's distance from the centre along the
                // handle's axis, and never less than one step. For example, centre x = 0 and
                // pointer x = 7 give 14.
                vol.Length = vol.Width = FormatLength(Math.Max(2 * (gx != 0 ? Math.Abs(onCorner.X - cx) : Math.Abs(onCorner.Y - cy)), step));
            }
            else
            {
                if (gx != 0)
                {
                    // The face opposite the handle is o. For example, cx = 10, lo = 8 and gx = 1
                    // give o = 6. A pointer at 15 gives Length 9 and X 10.5. A pointer at or
                    // behind o + step clamps the Length to one step.
                    double o = cx - gx * lo / 2;
                    double x = (onCorner.X - o) * gx < step ? o + gx * step : onCorner.X;
                    vol.Length = FormatLength(Math.Abs(x - o)); vol.X = FormatLength((x + o) / 2);
                }
                if (gy != 0)
                {
                    double o = cy - gy * wo / 2;
                    double y = (onCorner.Y - o) * gy < step ? o + gy * step : onCorner.Y;
                    vol.Width = FormatLength(Math.Abs(y - o)); vol.Y = FormatLength((y + o) / 2);
                }
            }
            MarkDirty();
            StatusText.Text = vol.Shape == VolumeShape.Cylinder
                ? $"{vol.Name}: diameter {vol.Length} mm"
                : $"{vol.Name}: {vol.Length} x {vol.Width} mm";
            if (!_movePending) { _movePending = true; Dispatcher.UIThread.Post(() => { _movePending = false; Rebuild(); }, Avalonia.Threading.DispatcherPriority.Background); }
        }
        else if (_resizeShape is { } r)
        {
            if (r.Kind == ShapeKind.Polygon)
            {
                // A corner: Shift keeps its edges straight.
                if (id < 0 || id >= _resizePoints.Length) return;
                // Corners are stored relative to the origin, so they are made absolute before the
                // moved one is replaced. Neighbours wrap around, so corner 0's previous corner is
                // the last one.
                Point2[] pts = [.. _resizePoints.Select(p => new Point2(p.X + _resizeOrigin[0], p.Y + _resizeOrigin[1]))];
                pts[id] = symmetric && pts.Length >= 3
                    ? Straight(new(onCorner.X, onCorner.Y),
                               pts[(id + pts.Length - 1) % pts.Length],
                               pts[(id + 1) % pts.Length])
                    : new(onCorner.X, onCorner.Y);
                // The first corner becomes the new X and Y, and every corner is rewritten relative
                // to it. Moving corner 0 therefore shifts the origin while the other corners keep
                // their absolute places.
                r.X = FormatLength(pts[0].X); r.Y = FormatLength(pts[0].Y);
                r.Points = string.Join("; ", pts.Select(p => FormatLength(p.X - pts[0].X) + ", " + FormatLength(p.Y - pts[0].Y)));
            }
            else
            {
                int gx = id / HandleStride - 1, gy = id % HandleStride - 1;
                if (r.Kind is ShapeKind.Rectangle)
                {
                    double cx = _resizeOrigin[0], cy = _resizeOrigin[1];
                    double lo = Math.Abs(_resizeOrigin[2]), wo = Math.Abs(_resizeOrigin[3]);
                    // A rotated part's handles ride its rotated edges but the drag still works in
                    // the part's own axes: at a quarter turn the extent under each pointer swaps.
                    bool swapped = QuarterTurns(r) is 1 or 3;
                    double ext = swapped ? wo : lo, wid = swapped ? lo : wo;
                    if (gx != 0)
                    {
                        // For example, cx = 0, ext = 10 and gx = -1 give o = 5. A pointer at -3
                        // makes the size 8 and X = 1. A pointer at 7 lies past o and is clamped to
                        // o - step.
                        double o = cx - gx * ext / 2;            // the far face stays put
                        double x = Math.Abs(onCorner.X - o) < step ? o + gx * step : onCorner.X;
                        if ((x - o) * gx < 0) x = o + gx * step;  // never inside-out
                        if (swapped) r.Width = FormatLength(Math.Abs(x - o)); else r.Length = FormatLength(Math.Abs(x - o));
                        r.X = FormatLength((x + o) / 2);
                    }
                    if (gy != 0)
                    {
                        double o = cy - gy * wid / 2;
                        double y = Math.Abs(onCorner.Y - o) < step ? o + gy * step : onCorner.Y;
                        if ((y - o) * gy < 0) y = o + gy * step;
                        if (swapped) r.Length = FormatLength(Math.Abs(y - o)); else r.Width = FormatLength(Math.Abs(y - o));
                        r.Y = FormatLength((y + o) / 2);
                    }
                }
                else
                {
                    double cx = _resizeOrigin[0], cy = _resizeOrigin[1];
                    double reach = gx != 0 ? Math.Abs(onCorner.X - cx) : Math.Abs(onCorner.Y - cy);
                    // The radius is at least half a step, so the diameter is never below one step.
                    r.Radius = FormatLength(Math.Max(reach, step / 2));
                }
            }
            MarkDirty();
            StatusText.Text = (r.Kind is ShapeKind.Rectangle)
                ? $"{r.Name}: {r.Length} x {r.Width} mm"
                : r.Kind == ShapeKind.Circle ? $"{r.Name}: radius {r.Radius} mm"
                : $"{r.Name}: corner {id + 1} moved";
            if (!_movePending) { _movePending = true; Dispatcher.UIThread.Post(() => { _movePending = false; Rebuild(); }, Avalonia.Threading.DispatcherPriority.Background); }
        }
    }

    /// <summary>The selected polygon, with its corners and origin, or null unless exactly one
    /// editable polygon is selected.</summary>
    private ShapeDef? EditablePolygon(out Point2[] points, out Point2 origin)
    {
        // The out values are reset first, so callers see empty corners and a (0,0) origin whenever
        // null is returned.
        points = [];
        origin = new(0, 0);
        if (ShapesGrid.SelectedItems.Count != 1 || ShapesGrid.SelectedItem is not ShapeDef s
            || s.Kind != ShapeKind.Polygon) return null;
        // A locked polygon shows its reason through Geometry.ShowLock instead of failing silently.
        if (ResizeBlockedReason(s) is string why) { Geometry.ShowLock(why); return null; }
        points = PolygonCorners(s, out _) ?? [];
        // When ConstantPoints gives no points, the origin stays (0,0), and the corners are treated
        // as already absolute.
        if (ConstantPoints(s, out _) is { } o) origin = o[0];
        return points.Length == 0 ? null : s;
    }

    /// <summary>Writes corners back: the first fixed, the rest as corner-relative offsets.</summary>
    private void WritePolygon(ShapeDef s, IEnumerable<Point2> points)
    {
        CommitEdits();
        var pts = points.ToList();
        // Corners arrive relative to the origin. The first one is folded into X and Y, and the
        // rest become offsets from it. For example, origin (10,10) with corners (2,3) and (5,3)
        // gives X 12, Y 13 and offsets (0,0) and (3,0). Without constant points, the corners are
        // written as given.
        if (pts.Count > 0 && ConstantPoints(s, out _) is { } o)
        {
            var p0 = pts[0];
            s.X = FormatLength(o[0].X + p0.X); s.Y = FormatLength(o[0].Y + p0.Y);
            pts = pts.Select(p => new Point2(p.X - p0.X, p.Y - p0.Y)).ToList();
        }
        s.Points = string.Join("; ", pts.Select(p => FormatLength(p.X) + ", " + FormatLength(p.Y)));
        MarkDirty();
        Rebuild();
        RefreshShapesGrid();
    }

    /// <summary>Adds a corner on the selected polygon, just past <paramref name="after"/> at <paramref name="at"/>.</summary>
    private void AddPolygonCorner(int after, Point2 at)
    {
        var s = EditablePolygon(out var pts, out var origin);
        if (s == null || after < 0 || after >= pts.Length) return;
        double g = _project.GridSize;
        // Unlike a drag, Alt does not turn off snapping here; only the box and a positive grid
        // decide it.
        if (SnapBox.IsChecked == true && g > 0)
            at = new(Math.Round(at.X / g) * g, Math.Round(at.Y / g) * g);
        var list = pts.ToList();
        // Inserting at after + 1 with after as the last index appends the corner, which places it
        // on the closing edge back to corner 0. The point is stored relative to the origin, as
        // WritePolygon expects.
        list.Insert(after + 1, new(at.X - origin.X, at.Y - origin.Y));
        WritePolygon(s, list);
        StatusText.Text = $"{s.Name}: corner added ({list.Count} corners). Double-click a corner to remove it.";
    }

    /// <summary>Removes a corner, once a polygon is left with at least a triangle.</summary>
    private void RemovePolygonCorner(int index)
    {
        var s = EditablePolygon(out var pts, out _);
        if (s == null || index < 0 || index >= pts.Length) return;
        // Three corners is the floor, so a triangle refuses to lose one and explains why.
        if (pts.Length <= 3)
        {
            Geometry.ShowLock("A polygon needs at least three corners.");
            return;
        }
        var list = pts.ToList(); list.RemoveAt(index);
        WritePolygon(s, list);
        StatusText.Text = $"{s.Name}: corner removed ({list.Count} corners).";
    }

    /// <summary>Finishes a drag: closes its undo step and lets the tables re-read the new values.</summary>
    private void ResizeEnded()
    {
        // The branches match ResizeTo's order. Each one clears only its own field after the final
        // Rebuild and refresh, and the shape path does not call UpdateHandles.
        if (_resizeFeed is not null)
        {
            Rebuild();
            _history.EndGroup();
            RefreshGrid(FeedsGrid);
            _resizeFeed = null;
            UpdateHandles();
            return;
        }
        if (_resizeVolume is not null)
        {
            Rebuild();
            _history.EndGroup();
            RefreshGrid(VolumesGrid);
            _resizeVolume = null;
            UpdateHandles();
            return;
        }
        if (_resizeShape is null) return;
        Rebuild();
        _history.EndGroup();
        RefreshShapesGrid();
        _resizeShape = null;
    }

    /// <summary>Nudges the selected parts by one step: the grid, or the current display unit's
    /// least count when snapping is off. A big nudge is ten steps.</summary>
    private void Nudge(int dirX, int dirY, bool big)
    {
        CommitEdits();
        var items = SelectedPlacements();
        if (items.Count == 0) return;
        bool snap = SnapBox.IsChecked == true && _project.GridSize > 0;
        // With snapping off, a step is 0.1 mm in millimetres, or 25.4 / 1000 mm (one thousandth of
        // an inch) otherwise. A big nudge multiplies either step by ten.
        double smallStep = _project.Units == LengthUnit.Millimeters ? 0.1 : 25.4 / 1000;
        double g = (snap ? _project.GridSize : smallStep) * (big ? 10 : 1);
        // A snapped nudge goes to the next grid line in that direction, not g further along it.
        double Next(double v, int dir) => dir > 0
            ? (Math.Floor(v / g + 1e-6) + 1) * g : (Math.Ceiling(v / g - 1e-6) - 1) * g;
        // Only the first item's first anchor is snapped, and every item moves by that same dx and
        // dy, so parts keep their spacing.
        var a0 = items[0].Origin[0];
        double dx = 0, dy = 0;
        if (snap)
        {
            // With a grid of 1, 2.3 moving up lands on 3 and 3.0 lands on 4, while 2.3 moving down
            // lands on 2 and 2.0 lands on 1. The 1e-6 tolerance keeps a value already on a line
            // from counting as its own next line.
            if (dirX != 0) dx = Next(a0.X, dirX) - a0.X;
            if (dirY != 0) dy = Next(a0.Y, dirY) - a0.Y;
        }
        else { dx = dirX * g; dy = dirY * g; }
        foreach (var (model, anchors) in items) PlaceItem(model, anchors, dx, dy);
        MarkDirty();
        Rebuild();
        RefreshShapesGrid();
        // Only the tables whose item types were moved are refreshed.
        if (items.Any(p => p.Item is FeedDef)) RefreshGrid(FeedsGrid);
        if (items.Any(p => p.Item is ViaDef)) RefreshGrid(ViasGrid);
        if (items.Any(p => p.Item is HoleDef)) RefreshGrid(HolesGrid);
        if (items.Any(p => p.Item is VolumeDef)) RefreshGrid(VolumesGrid);
        StatusText.Text = $"Moved by {LengthUnits.Format(_project.Units, dx)}, "
                          + $"{LengthUnits.Format(_project.Units, dy)} {LengthUnits.Symbol(_project.Units)}";
    }

    /// <summary>Refreshes the shapes and volumes tables after a move, without treating the
    /// refresh as a change of selection.</summary>
    private void RefreshShapesGrid()
    {
        // The flag is raised only around the refreshes, so selection handlers can tell a refresh
        // from a real change of selection.
        _syncingSelection = true;
        RefreshGrid(ShapesGrid);
        RefreshGrid(VolumesGrid);
        _syncingSelection = false;
    }

    /// <summary>Points the tune slider at the single selected parameter.</summary>
    private void ParametersGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => SelectTuneParameter(ParametersGrid.SelectedItems.Count == 1
            ? ParametersGrid.SelectedItem as Parameter : null);

    private void SelectTuneParameter(Parameter? p)
    {
        // The tune target is cleared first, so slider events raised while the slider is
        // reconfigured do nothing.
        _tuneParameter = null;
        if (p == null || !TryConst(p.Expression, out double value))
        {
            TuneSlider.IsEnabled = false;
            TuneLabel.Text = p == null ? "Tune: (select a parameter)" : $"Tune: {p.Name} is an expression";
            TuneValue.Text = "";
            return;
        }
        // Without a constant Min or Max, the range is ±50% of the value, or -1 to 1 when the value
        // is 0. A negative value gives reversed ends, which the swap fixes: -4 gives -6 to -2.
        double lo = TryConst(p.Min, out double a) ? a : (value == 0 ? -1 : value * 0.5);
        double hi = TryConst(p.Max, out double b) ? b : (value == 0 ? 1 : value * 1.5);
        if (lo > hi) (lo, hi) = (hi, lo);
        // The _tuneUpdating flag makes TuneSlider_ValueChanged ignore the changes to Minimum,
        // Maximum and Value, so selecting a parameter does not rewrite it.
        _tuneUpdating = true;
        TuneSlider.Minimum = lo; TuneSlider.Maximum = hi; TuneSlider.Value = value;
        _tuneUpdating = false;
        TuneSlider.IsEnabled = true;
        TuneLabel.Text = $"Tune {p.Name} [{Fmt(lo)} … {Fmt(hi)}]";
        TuneValue.Text = Fmt(value);
        // The parameter is set last, so the slider edits it only after setup is complete.
        _tuneParameter = p;
    }

    /// <summary>Column header click sort, numeric where the value is numeric.</summary>
    private static void SortByValue(DataGrid grid)
    {
        foreach (var col in grid.Columns)
        {
            // A column without a SortMemberPath falls back to the path of its reflection binding,
            // and columns with neither keep their default sort.
            string path = col.SortMemberPath;
            if (string.IsNullOrEmpty(path) && col is DataGridBoundColumn b && b.Binding is Avalonia.Data.ReflectionBinding bind)
                path = bind.Path;
            if (!string.IsNullOrEmpty(path))
                col.CustomSortComparer = new ValueComparer(path);
        }
    }

    /// <summary>Adds two arrow buttons to the main tab bar once its template is applied:
    /// they scroll the header strip when the tabs won't fit.</summary>
    private static void TabArrows(object? sender, TemplateAppliedEventArgs e)
    {
        if (sender is not TabControl tabs) return;
        if (e.NameScope.Find<ScrollViewer>("TabScroll") is not { } scroll) return;
        if (e.NameScope.Find<Button>("TabLeft") is not { } left
            || e.NameScope.Find<Button>("TabRight") is not { } right) return;
        // Both handlers use the same test: the left arrow shows once the strip has scrolled past
        // half a pixel, and the right arrow shows while more than half a pixel of strip is hidden
        // on the right.
        scroll.ScrollChanged += (_, _) => {
            left.IsVisible = scroll.Offset.X > 0.5;
            right.IsVisible = scroll.Offset.X < scroll.Extent.Width - scroll.Viewport.Width - 0.5;
        };
        scroll.SizeChanged += (_, _) => {
            left.IsVisible = scroll.Offset.X > 0.5;
            right.IsVisible = scroll.Offset.X < scroll.Extent.Width - scroll.Viewport.Width - 0.5;
        };
        // Each click scrolls 220 pixels. Only the left edge is clamped here, at 0.
        left.Click += (_, _) => scroll.Offset = new(Math.Max(0, scroll.Offset.X - 220), scroll.Offset.Y);
        right.Click += (_, _) => scroll.Offset = new(scroll.Offset.X + 220, scroll.Offset.Y);
        // Switching tabs scrolls the chosen tab header into view.
        tabs.SelectionChanged += (_, _) => {
            if (tabs.SelectedItem is Avalonia.Controls.Control c) c.BringIntoView();
        };
    }

    private void TuneSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_tuneUpdating || _tuneParameter == null) return;
        // The value is rounded to two decimals and written with a dot in any culture; for example,
        // 1.237 is stored as "1.24". Adding 0.0 turns a rounded -0 into 0, so "-0" is never
        // written.
        string text = (Math.Round(e.NewValue, 2) + 0.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _tuneParameter.Expression = text;
        TuneValue.Text = text;
        MarkDirty();
        // Every slider move marks the project dirty and rebuilds at once, with no coalescing.
        Rebuild();
    }

    /// <summary>
    /// A blank expression fails. The variable resolver throws, so any named variable makes the
    /// evaluation fail, as does any other expression error. On failure v stays 0. Only
    /// ExpressionException is caught.
    /// </summary>
    private static bool TryConst(string expr, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(expr)) return false;
        try
        {
            v = AntennaCore.Expressions.ExpressionEvaluator.Evaluate(expr,
                n => { throw new AntennaCore.Expressions.ExpressionException(n); });
            return true;
        }
        catch (AntennaCore.Expressions.ExpressionException) { return false; }
    }

    /// <summary>
    /// Rounds to six decimals, then prints at most six significant digits with invariant
    /// formatting.
    /// </summary>
    private static string Fmt(double v) => Math.Round(v, 6).ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
}
