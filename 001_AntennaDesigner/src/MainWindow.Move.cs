/*
 * Decides whether the current selection can be moved with the mouse, collects the movable items
 * with their constant starting points, and builds the resize handles for one selected shape, feed
 * or volume. The position helpers return null as soon as a coordinate contains a variable or does
 * not evaluate to a constant. MoveBlockedReason turns that null into a message, and
 * SelectedPlacements uses it to drop the item. UpdateHandles reads the evaluated model (_model),
 * not the table text, so it yields no handles until a model is built. It hands the handle list, a
 * corner flag and a blocked reason to the Geometry view, then asks the view to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaDesigner;

/// <summary>
/// Moving items with the mouse, and the resize handles around the selection.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Why moving is impossible for the selection, or null if it can move.
    /// </summary>
    private string? MoveBlockedReason()
    {
        // The shape list is taken once and reused by the empty-selection check, the host board
        // check and the formula check below.
        var shapes = ShapesGrid.SelectedItems.OfType<ShapeDef>().ToList();
        if (shapes.Count == 0 && VolumesGrid.SelectedItems.Count == 0
            && FeedsGrid.SelectedItems.Count == 0 && ViasGrid.SelectedItems.Count == 0
            && HolesGrid.SelectedItems.Count == 0)
            return "Select a shape, a volume, a feed, a via or a hole to move it.";

        // Only a single selected host board that is locked gets its own message; with several
        // shapes selected, locked shapes are skipped by SelectedPlacements instead of blocking the
        // move.
        if (shapes.Count == 1 && shapes[0] is { Kind: ShapeKind.HostBoard, Locked: true } b)
            return $"{b.Name} (the host board) is locked: untick its Lock in the Shapes table to move it with the mouse or the arrow keys.";

        // The formula text that ConstantPoints hands back through its out parameter is put in the
        // message, so the user sees which part holds the variable.
        foreach (var s in shapes)
            if (ConstantPoints(s, out var formula) is null)
                return $"{s.Name} is locked by a formula ({formula}). Its position follows the parameters: edit the formula in the Shapes tab.";

        // The checks run in the order shapes, volumes, feeds, vias, holes, and the first blocked
        // item returns at once, so at most one reason is reported.
        foreach (var v in VolumesGrid.SelectedItems.OfType<VolumeDef>()
            .Where(v => VolumePosition(v) is null))
            return $"{v.Name} is locked by a formula (X = {v.X}, Y = {v.Y}). Its position follows the parameters: edit the formula in the Volumes tab.";

        foreach (var f in FeedsGrid.SelectedItems.OfType<FeedDef>()
            .Where(f => FeedPosition(f) is null))
            return $"{f.Name} is locked by a formula (X = {f.X}, Y = {f.Y}). Its position follows the parameters: edit the formula in the Feeds & vias tab.";
        foreach (var v in ViasGrid.SelectedItems.OfType<ViaDef>()
            .Where(v => ViaPosition(v) is null))
            return $"{v.Name} is locked by a formula (X = {v.X}, Y = {v.Y}). Its position follows the parameters: edit the formula in the Feeds & vias tab.";
        foreach (var h in HolesGrid.SelectedItems.OfType<HoleDef>()
            .Where(h => HolePosition(h) is null))
            return $"{h.Name} is locked by a formula (X = {h.X}, Y = {h.Y}). Its position follows the parameters: edit the formula in the Feeds & vias tab.";
        return null;
    }

    /// <summary>
    /// The selected items that can move, with the position each one starts at.
    /// </summary>
    private List<(object Item, Point2[] Origin)> SelectedPlacements() => ShapesGrid.SelectedItems.OfType<ShapeDef>()
            .Where(s => !s.Locked)
            .Select(s => (s as object, ConstantPoints(s, out _)))
        .Concat(VolumesGrid.SelectedItems.OfType<VolumeDef>().Select(v => (v as object, VolumePosition(v))))
        .Concat(FeedsGrid.SelectedItems.OfType<FeedDef>().Select(f => (f as object, FeedPosition(f))))
        .Concat(ViasGrid.SelectedItems.OfType<ViaDef>().Select(v => (v as object, ViaPosition(v))))
        .Concat(HolesGrid.SelectedItems.OfType<HoleDef>().Select(h => (h as object, HolePosition(h))))
        .Where(x => x.Item2 is not null).ToList()!;

    private static Point2[]? FeedPosition(FeedDef f)
    {
        // A value counts as constant only if it names no variable and evaluates: "2*3" gives 6,
        // while "w+1" gives null even when w has a value.
        double? Const(string expr)
        {
            return AntennaCore.Expressions.ExpressionEvaluator.GetVariables(expr).Count == 0 && TryConst(expr, out var v) ? v : null;
        }

        var x = Const(f.X);
        var y = Const(f.Y);
        if (x is null || y is null)
            return null;
        // A vertical feed has a single point, so its second end is never read and need not be
        // constant.
        if (f.Mode == FeedMode.Vertical)
            return [new Point2(x.Value, y.Value)];
        var x2 = Const(f.X2);
        var y2 = Const(f.Y2);
        // Index 0 is the start and index 1 the end; PlaceItem relies on this order to shift X2/Y2
        // by the same displacement as X/Y.
        return x2 is null || y2 is null ? null : (Point2[])[new(x.Value, y.Value), new(x2.Value, y2.Value)];
    }

    private static Point2[]? ViaPosition(ViaDef v)
    {
        double? Const(string expr)
        {
            return AntennaCore.Expressions.ExpressionEvaluator.GetVariables(expr).Count == 0 && TryConst(expr, out var x) ? x : null;
        }

        var x0 = Const(v.X);
        var y0 = Const(v.Y);
        return x0 is null || y0 is null ? null : [new Point2(x0.Value, y0.Value)];
    }

    /// <summary>Number of the handle on a side or a corner, from its direction.</summary>
    private static int HandleId(int sx, int sy) => (sx + 1) * HandleStride + (sy + 1);

    /// <summary>The resize cursor shown over the handle in a direction.</summary>
    private static Cursor CursorOf(int sx, int sy) => new(sx == 0 ? StandardCursorType.SizeNorthSouth
        : sy == 0 ? StandardCursorType.SizeWestEast
        : sx * sy > 0 ? StandardCursorType.TopRightCorner : StandardCursorType.TopLeftCorner);

    /// <summary>
    /// Whether the rotation of a shape is empty or a constant zero.
    /// </summary>
    private static bool IsZeroRotation(ShapeDef s) => string.IsNullOrWhiteSpace(s.Rotation)
        || TryConst(s.Rotation, out var a) && Math.Abs(a) < 1e-12
        && AntennaCore.Expressions.ExpressionEvaluator.GetVariables(s.Rotation).Count == 0;

    /// <summary>
    /// The resize handles of the single selected item, and why
    /// resizing is not possible with the mouse when it is locked by a formula.
    /// </summary>
    private void UpdateHandles()
    {
        // These three stay empty or null unless one of the branches below applies, and in that
        // case the view gets no handles.
        ShapeDef? shape = null;
        var handles = new List<ResizeHandle>();
        string? blocked = null;
        // Handles follow axis-aligned bounds. The shape must therefore be a rectangle turned by
        // whole quarter turns, or a shape with no rotation. It must also be unlocked, and the
        // model must be built.
        if (ShapesGrid.SelectedItems.Count == 1 && ShapesGrid.SelectedItem is ShapeDef { Kind: not ShapeKind.HostBoard, Locked: false } s
            && _model is not null
            && (s.Kind is ShapeKind.Rectangle
                   && QuarterTurns(s) is not null
               || IsZeroRotation(s)))
        {
            // The shape is found in the model by exact name; if no evaluated shape has that name,
            // no handles are made.
            var evaluated = _model.Shapes.FirstOrDefault(x => x.Name == s.Name);
            if (evaluated is not null)
            {
                // A polygon gets one handle per evaluated corner, numbered by corner index rather
                // than by HandleId, so HandlesAreCorners tells the view which numbering applies.
                if (s.Kind == ShapeKind.Polygon)
                    for (var k = 0; k < evaluated.Polygon.Count; k++)
                        handles.Add(new ResizeHandle(k, evaluated.Polygon[k]));
                else
                {
                    // Other shapes get eight handles on the sides and corners of their
                    // axis-aligned bounds, with sx and sy each running over -1, 0 and 1.
                    var b = evaluated.Bounds;
                    var cx = (b.MinX + b.MaxX) / 2;
                    var ct = (b.MinY + b.MaxY) / 2;
                    for (var sx = -1; sx <= 1; sx++)
                        for (var sy = -1; sy <= 1; sy++)
                        {
                            // The center (id 4) is never a handle.
                            if (sx == 0 && sy == 0)
                                continue;
                            // Example: bounds X 0..10, Y 0..4 give cx 5 and ct 2; sx 1, sy 0 puts
                            // the handle at (10, 2) with a west-east cursor, and sx 1, sy 1 puts
                            // it at (10, 4) with the top-right corner cursor.
                            handles.Add(new ResizeHandle(HandleId(sx, sy),
                                new Point2(cx + sx * (b.MaxX - b.MinX) / 2, ct + sy * (b.MaxY - b.MinY) / 2),
                                CursorOf(sx, sy)));
                        }
                }
                // The reason is set next to the handles: the handles are still drawn, and the view
                // receives why resizing is refused.
                blocked = ResizeBlockedReason(s);
            }
        }
        else if (ShapesGrid.SelectedItems.Count == 0 && FeedsGrid.SelectedItems.Count == 1
                 && FeedsGrid.SelectedItem is FeedDef { Mode: not FeedMode.Vertical } feed)
        {
            // A non-vertical feed gets a single handle, at the evaluated stop end; the start is
            // not offered.
            var evaluated = _model?.Feeds.FirstOrDefault(x => x.Name == feed.Name);
            if (evaluated is not null)
                handles.Add(new ResizeHandle(FeedEndHandle, evaluated.Stop));
        }
        else if (ShapesGrid.SelectedItems.Count == 0 && FeedsGrid.SelectedItems.Count == 0
                 && VolumesGrid.SelectedItems.Count == 1
                 && VolumesGrid.SelectedItem is VolumeDef volume
                 // Hidden volumes are not drawn: their handles would drag an invisible box
                 && Geometry.ShowVolumes)
        {
            var evaluated = _model?.Volumes.FirstOrDefault(x => x.Name == volume.Name);
            if (evaluated is not null)
            {
                // A volume can consist of several boxes, and its handles surround the smallest
                // rectangle that holds all of them.
                var box = evaluated.Boxes;
                var x1 = box.Min(b => b.MinX);
                var x2 = box.Max(b => b.MaxX);
                var y1 = box.Min(b => b.MinY);
                var y2 = box.Max(b => b.MaxY);
                var cx = (x1 + x2) / 2;
                var ct = (y1 + y2) / 2;
                for (var sx = -1; sx <= 1; sx++)
                    for (var sy = -1; sy <= 1; sy++)
                    {
                        // For a cylinder, sx and sy both nonzero means a corner, so it keeps only
                        // its four side handles.
                        if (sx == 0 && sy == 0 || volume.Shape == VolumeShape.Cylinder && sx != 0 && sy != 0)
                            continue; // a cylinder is resized from its sides only
                        handles.Add(new ResizeHandle(HandleId(sx, sy),
                            new Point2(cx + sx * (x2 - x1) / 2, ct + sy * (y2 - y1) / 2),
                            CursorOf(sx, sy)));
                    }
                // This is the volume counterpart of ResizeBlockedReason.
                blocked = VolumeResizeBlockedReason(volume);
            }
        }
        // This assignment always runs, so an empty list clears the handles of an earlier
        // selection.
        Geometry.Handles = handles;
        // The flag is true only for a single selected polygon that actually received handles.
        Geometry.HandlesAreCorners = ShapesGrid.SelectedItems.Count == 1
            && ShapesGrid.SelectedItem is ShapeDef { Kind: ShapeKind.Polygon } && handles.Count > 0;
        Geometry.HandlesBlocked = blocked;
        // A redraw is requested because the handle list, the flag and the reason are only
        // properties on the view.
        Geometry.InvalidateVisual();
    }
}
