/*
 * Works out the plan-view bounds that a project item covers once the model is built, and uses
 * those bounds for joining and aligning selections. Arrow moves and turns edit a dragged volume's
 * X/Y/Z, size, axis, yaw or mesh triangles. Quarter turns and mirrors rewrite a volume's
 * coordinates about a point. Each editing path first commits pending grid edits, then marks the
 * project dirty and rebuilds inside one history group, then refreshes the grid and handles. Grid
 * edit guards and tab routing decide which cells can change and which duplicate or remove handler
 * a command reaches.
 */
#pragma warning disable CS8618
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Rendering;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using App = Avalonia.Application;
using SkiaSharp;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    /// <summary>The bounds an item covers in the live model (generic over
    /// shapes/volumes/feeds/vias/holes); null before a model is built or for anything else.</summary>
    Bounds? DrawnBounds(object item)
    {
        // With no built model there is nothing evaluated to measure, so every item yields null.
        if (_model is null) return null;
        bool Of(string name, string row) => name == row || name.StartsWith(row + "[", StringComparison.Ordinal);
        // One definition can expand into several evaluated elements, matched by their name: the
        // definition's Name, or that name followed by "[". A feed in Line mode adds only its Start point, and a hole is measured
        // as the square around the first matching hole's diameter.
        return item switch
        {
            ShapeDef d => BoundsOf(_model.Shapes.Where(e => Of(e.Name, d.Name)).SelectMany(e => e.Polygon)),
            VolumeDef d => AntennaCore.Geometry.Arrange.Around(_model.Volumes.Where(e => Of(e.Name, d.Name))
                    .SelectMany(e => e.OutlineBoxes).Select(b => new Bounds(b.MinX, b.MinY, b.MaxX, b.MaxY))),
            FeedDef d => BoundsOf(_model.Feeds.Where(e => Of(e.Name, d.Name))
                .SelectMany<EvaluatedFeed, Point2>(e => e.Mode == FeedMode.Vertical ? [e.Start] : [e.Start, e.Stop])),
            ViaDef d => BoundsOf(_model.Vias.Where(e => Of(e.Name, d.Name)).Select(e => e.Position)),
            HoleDef d => _model.Holes.FirstOrDefault(e => Of(e.Name, d.Name)) is { } h
                ? new Bounds(h.Position.X - h.Diameter / 2, h.Position.Y - h.Diameter / 2,
                    h.Position.X + h.Diameter / 2, h.Position.Y + h.Diameter / 2)
                : null,
            _ => null,
        };
    }

    /// <summary>
    /// Any item that is not one of the five definition kinds shows as "?".
    /// </summary>
    static string ItemName(object? item) => item switch
    {
        ShapeDef d => d.Name, VolumeDef d => d.Name, FeedDef d => d.Name,
        ViaDef d => d.Name, HoleDef d => d.Name, _ => "?",
    };

    void Join_Click(object? sender, RoutedEventArgs e) =>
        ArrangeSelection("Join", delegate(Bounds reference, List<(object, Bounds)> moving)
        {
            // The moving items are measured as one group, and each of them gets the same offset,
            // so the group moves rigidly and keeps its internal spacing.
            var group = AntennaCore.Geometry.Arrange.Around(moving.Select(m => m.Item2));
            var (dx, dy) = AntennaCore.Geometry.Arrange.Join(reference, group);
            return moving.Select(_ => (dx, dy)).ToList();
        }, firstStays: true);

#if false // a second Transform_Click, for a TransformDialog that exists nowhere: out of the build (README)
    async void Transform_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new TransformDialog(ShapesGrid.SelectedItems.OfType<ShapeDef>().ToList(), _project,
            _model?.PackageCoordinateSystem);
        // A cancelled dialog leaves the project untouched and skips the rebuild.
        if (!await dlg.ShowDialog<bool>(this)) return;
        CommitEdits();
        _history.BeginGroup();
        MarkDirty();
        Rebuild(false);
        _history.EndGroup();
        RefreshGrid(ShapesGrid);
        UpdateHandles();
        StatusText.Text = $"Transformed {dlg.Board.Name}: X = {dlg.Board.X}" + (dlg.FlushY
            ? $", Y = {dlg.Board.Y} (flush with the package's Z axis, to Y = 0)" : "")
            + $", Rot = {dlg.Board.Rotation}";
    }
#endif

    /// <summary>Apply an arrow move/turn to the volume being dragged. Only that one
    /// changes - the volume's parameter variables keep their values.</summary>
    void ApplyVolumeMove(Board3DView.VolumeMove m)
    {
        var v = _project.Volumes.FirstOrDefault(v => v.Name == m.Name);
        // An unnamed volume is evaluated under "Volume", as in AddGrounds.
        var evaluated = _model?.Volumes.FirstOrDefault(c => c.Name == (string.IsNullOrEmpty(m.Name) ? "Volume" : m.Name));
        // The centre below takes Min/Max over Boxes, which would throw on an empty list, so a
        // volume with no evaluated boxes is ignored.
        if (v is null || evaluated is null || evaluated.Boxes.Count == 0) return;
        CommitEdits();
        var values = _model!.ParameterValues;
        // A position with its parameters' values; null when it does not evaluate.
        double? Evaluated(string expr)
        {
            try { return ExpressionEvaluator.Evaluate(expr, n => values.TryGetValue(n, out var p) ? p : throw new ExpressionException(n)); }
            catch (ExpressionException) { return null; }
        }
        // If Evaluated yields nothing for any of X, Y or Z, the move is dropped even though pending
        // edits have already been committed.
        if (Evaluated(v.X) is not { } x || Evaluated(v.Y) is not { } y || Evaluated(v.Z) is not { } z) return;
        bool mesh = v.Shape == VolumeShape.Mesh;
        string status;

        // Shift adds cx to a position expression without losing its parameters. A plain number
        // becomes a new number, so "5" shifted by 1.5 gives "6.5". "p2 + 3" shifted by 1.5 gives
        // "p2 + 4.5", and "p2 - 1" shifted by 1 gives just "p2".
        string Shift(string expr, double cx)
        {
            // Shifts below 1e-9 leave the text exactly as it was, so an axis with no movement is
            // not rewritten.
            if (Math.Abs(cx) < 1e-9) return expr;
            if (ConstantValue(expr) is { } d) return FormatLength(d + cx);
            // Symbolic X/Y: keep the expression (e.g. "p2 + abs(p7 - p14) + p15") whose
            // pieces move with the parameters, and stack the nudge on as a number.
            var off = Regex.Match(expr, @"^(.*\S)\s*([+-])\s*(\d+(?:\.\d+)?)$");
            string parts = expr.Trim();
            double delta = cx;
            // The trailing number is folded in only when the part before it contains a variable.
            // Otherwise the whole trimmed text is kept and the nudge is appended.
            if (off.Success && AntennaCore.Expressions.ExpressionEvaluator.GetVariables(off.Groups[1].Value).Count > 0)
            {
                parts = off.Groups[1].Value;
                delta += (off.Groups[2].Value == "-" ? -1 : 1) * double.Parse(off.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            // Rounding to six places stops float dust such as 1e-17 from leaving a trailing " + 0"
            // term.
            delta = Math.Round(delta, 6);
            return delta == 0 ? parts : $"{parts} {(delta < 0 ? "-" : "+")} {FormatLength(Math.Abs(delta))}";
        }

        // An Axis of 0 means a plain translation by Dx/Dy/Dz. Any other value is a turn.
        if (m.Axis == 0)
        {
            v.X = Shift(v.X, m.Dx); v.Y = Shift(v.Y, m.Dy); v.Z = Shift(v.Z, m.Dz);
            status = $"{v.Name} moved by {FormatLength(m.Dx)}, {FormatLength(m.Dy)}, {FormatLength(m.Dz)} mm";
        }
        else
        {
            // The turn pivot is the centre of the evaluated bounding box of all the body's boxes,
            // not its stored X/Y/Z.
            var centre = (
                (evaluated.Boxes.Min(b => b.MinX) + evaluated.Boxes.Max(b => b.MaxX)) / 2,
                (evaluated.Boxes.Min(b => b.MinY) + evaluated.Boxes.Max(b => b.MaxY)) / 2,
                (evaluated.Boxes.Min(b => b.MinZ) + evaluated.Boxes.Max(b => b.MaxZ)) / 2);
            int axisIndex = m.Axis - 88; // 0/1/2 about X/Y/Z
            double th = m.Degrees * Math.PI / 180;
            // Rounding to 12 places makes 90° give exactly 0 and 1, because Math.Cos(π/2) is about
            // 6e-17 and would otherwise leak into the coordinates.
            double ct = Math.Round(Math.Cos(th), 12), st = Math.Round(Math.Sin(th), 12);
            double[] r = axisIndex == 0 ? [1, 0, 0, 0, ct, -st, 0, st, ct]
                : axisIndex == 1 ? [ct, 0, st, 0, 1, 0, -st, 0, ct]
                         : [ct, -st, 0, st, ct, 0, 0, 0, 1];
            // Mul is an ordinary 3×3 product of row-major arrays.
            double[] Mul(double[] A, double[] B)
            {
                var p = new double[9];
                for (int rr = 0; rr < 3; rr++)
                    for (int cc = 0; cc < 3; cc++)
                        p[3 * rr + cc] = A[3 * rr] * B[cc] + A[3 * rr + 1] * B[3 + cc] + A[3 * rr + 2] * B[6 + cc];
                return p;
            }
            (double, double, double) RotateAbout(double px, double py, double pz)
            {
                return (centre.Item1 + r[0] * (px - centre.Item1) + r[1] * (py - centre.Item2) + r[2] * (pz - centre.Item3),
                        centre.Item2 + r[3] * (px - centre.Item1) + r[4] * (py - centre.Item2) + r[5] * (pz - centre.Item3),
                        centre.Item3 + r[6] * (px - centre.Item1) + r[7] * (py - centre.Item2) + r[8] * (pz - centre.Item3));
            }
            if (mesh)
            {
                // A mesh can only be turned when its yaw is a plain number. A formula yaw is
                // reported and the view is refreshed to undo the drag.
                if (ConstantValue(v.Rotation) is not { } zYaw)
                { StatusText.Text = v.Name + ": Rot° is a formula (" + v.Rotation + ")"; Board3D.Refresh(); return; }
                if (string.IsNullOrEmpty(v.MeshData)) return;
                var np = RotateAbout(x, y, z);
                // A turn about Z only changes the yaw, wrapped into 0..360. For example, 350 + 20
                // gives 10, and 0 − 30 gives 330.
                if (axisIndex == 2) v.Rotation = FormatLength(((zYaw + m.Degrees) % 360 + 360) % 360);
                else
                {
                    double s = zYaw * Math.PI / 180;
                    double ci = Math.Cos(s), si = Math.Sin(s);
                    var undo = new[] { ci, -si, 0, si, ci, 0, 0, 0, 1.0 };
                    var redo = new[] { ci, si, 0, -si, ci, 0, 0, 0, 1.0 };
                    // For turns about X or Y, the triangles get redo·r·undo, that is, the turn
                    // placed between the stored yaw and its inverse. The yaw value itself is left
                    // unchanged.
                    v.MeshData = TriangleMesh.Decode(v.MeshData).Rotated(Mul(redo, Mul(r, undo))).Encode();
                }
                MoveVolume(np.Item1, np.Item2, np.Item3);
            }
            else if (v.Shape == VolumeShape.Box)
            {
                if (ConstantValue(v.Length) is not { } lx || ConstantValue(v.Width) is not { } ly || ConstantValue(v.Height) is not { } lz)
                { StatusText.Text = v.Name + ": its size is a formula, it can only move"; Board3D.Refresh(); return; }
                // Boxes stay axis-aligned, so they only take turns that are multiples of 90°. Any
                // other angle returns with nothing changed.
                if (Math.Abs(Math.Round(m.Degrees / 90) * 90 - m.Degrees) > 1e-9) return;
                bool swap = (int)Math.Round(m.Degrees / 90) % 2 != 0;
                // Z is stored at the box's base, so the mid-height point is the one rotated, and
                // half the new height is taken off again afterwards.
                var np = RotateAbout(x, y, z + lz / 2);
                // An odd number of quarter turns swaps the two sizes that lie across the turn
                // axis, for example length and height for a turn about Y.
                if (swap)
                {
                    (lx, ly, lz) = axisIndex switch { 0 => (lx, lz, ly), 1 => (lz, ly, lx), _ => (ly, lx, lz) };
                }
                MoveVolume(np.Item1, np.Item2, np.Item3 - lz / 2);
                v.Length = FormatLength(lx); v.Width = FormatLength(ly); v.Height = FormatLength(lz);
            }
            else if (v.Shape == VolumeShape.Cylinder)
            {
                if (ConstantValue(v.Length) is not { } lr || ConstantValue(v.Height) is not { } lz)
                { StatusText.Text = v.Name + ": its size is a formula, it can only move"; Board3D.Refresh(); return; }
                if (Math.Abs(Math.Round(m.Degrees / 90) * 90 - m.Degrees) > 1e-9) return;
                bool swap = (int)Math.Round(m.Degrees / 90) % 2 != 0;
                char axis = v.CylinderAxis;
                // On an odd quarter turn about a different axis, the cylinder moves to the
                // remaining axis. For example, a Z cylinder turned about X ends up along Y. A turn
                // about its own axis keeps the axis.
                if (swap && v.CylinderAxis != m.Axis) axis = "XYZ".First(ch => ch != m.Axis && ch != v.CylinderAxis);
                double measure = axis == 'Z' ? lz : lr;
                // The cylinder stays on the box centre, with Z lowered by half its height when
                // along Z, or by half the Length value otherwise.
                MoveVolume(centre.Item1, centre.Item2, centre.Item3 - measure / 2); // pivot, base centre
                v.Axis = axis == 'Z' ? null : axis.ToString();
            }
            else return;
            status = $"{v.Name} turned by {FormatLength(m.Degrees)}° about {m.Axis}";
        }

        void MoveVolume(double px, double py, double pz) { v.X = FormatLength(px); v.Y = FormatLength(py); v.Z = FormatLength(pz); }
        // Marking dirty and rebuilding sit inside one history group.
        _history.BeginGroup();
        MarkDirty();
        Rebuild(false);
        _history.EndGroup();
        RefreshGrid(VolumesGrid);
        UpdateHandles();
        StatusText.Text = status;
    }

    /// <summary>A host board's row edits only its name, state and placement; the rest
    /// goes through its own dialog.</summary>
    void ShapesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Rows other than host boards edit normally.
        if (e.Row.DataContext is not ShapeDef def || def.Kind != ShapeKind.HostBoard) return;
        // The property is read from SortMemberPath when it is set, and otherwise from the bound
        // column's binding path.
        var path = string.IsNullOrEmpty(e.Column.SortMemberPath)
            ? ((e.Column as DataGridBoundColumn)?.Binding as ReflectionBinding)?.Path
            : e.Column.SortMemberPath;
        if (path is "Name" or "Enabled" or "Locked" or "X" or "Y" or "Rotation") return;
        e.Cancel = true;
        StatusText.Text = "The host board: X, Y are where the module's 0, 0 is on it, Rot how the module is turned; right click > Host board... for the rest";
    }

    /// <summary>Double-clicking a lone host board row (not its header, not while typing
    /// in a cell) opens the host board dialog.</summary>
    void ShapesGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-clicks with several rows selected are ignored.
        if (ShapesGrid.SelectedItems.Count != 1) return;
        if (ShapesGrid.SelectedItem is not ShapeDef def || def.Kind != ShapeKind.HostBoard) return;
        if ((e.Source as Visual)?.FindAncestorOfType<DataGridColumnHeader>() is not null) return;
        // A focused TextBox means a cell is being typed in, so the dialog does not open.
        if (FocusManager?.GetFocusedElement() is TextBox) return;
        MountHost_Click(this, new RoutedEventArgs());
    }

    /// <summary>Keep the Shape cell of an STL body from being edited.</summary>
    void VolumesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Only the Shape column of mesh bodies is locked; their other cells and all other shapes
        // stay editable.
        if (e.Column.SortMemberPath == "Shape" && e.Row.DataContext is VolumeDef def && def.Shape == VolumeShape.Mesh)
        {
            e.Cancel = true;
            StatusText.Text = "A body from an STL file stays a mesh; import another body with File > Import > 3D body (STL)";
        }
    }

    /// <summary>Turn a volume a quarter turn about (cx, cy) or mirror it across that
    /// point: its X/Y move, a box swaps its length and width, and a mesh body turns or
    /// mirrors its triangles and yaw. Returns false when the volume's position can't be
    /// read, or a mesh's yaw lives behind a variable or it has no mesh data.</summary>
    static bool TransformVolume(VolumeDef v, string tag, double cx, double cy)
    {
        // Adding 0d turns a rounded −0 into 0, so the output never reads "-0". Output has up to
        // six decimals in invariant culture.
        static string N(double n) => (Math.Round(n, 6) + 0d).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        static double Norm(double p) => (Math.Round(p, 6) % 360 + 360) % 360;
        if (VolumePosition(v) is not { } xy) return false;
        double x = xy[0].X, y = xy[0].Y;
        double z0 = 0;
        bool body = v.Shape == VolumeShape.Mesh;
        // An empty yaw counts as 0. Checks that fail return before anything on the volume has
        // changed.
        if (body && !string.IsNullOrWhiteSpace(v.Rotation)
            && (ExpressionEvaluator.GetVariables(v.Rotation).Count != 0 || !TryConst(v.Rotation, out z0)))
            return false; // the body yaw is behind a variable - can't assume which
        if (body && string.IsNullOrEmpty(v.MeshData)) return false;
        switch (tag)
        {
            case "RotateLeft": case "RotateRight":
            {
                // RotateLeft turns counter-clockwise: (1, 0) about the origin goes to (0, 1), and
                // the yaw goes up by 90. RotateRight sends (1, 0) to (0, −1).
                int sign = tag == "RotateLeft" ? -1 : 1;
                double dx = sign * (y - cy), dy = -sign * (x - cx);
                (x, y) = (cx + dx, cy + dy);
                if (body) v.Rotation = N(Norm(z0 - 90d * sign));
                else if (v.Shape == VolumeShape.Box)
                {
                    // A quarter turn swaps the box's plan sizes as text, so formula sizes survive.
                    // Cylinders keep their sizes.
                    var s = v.Width; v.Width = v.Length; v.Length = s;
                }
                break;
            }
            case "MirrorX": case "MirrorY":
            {
                bool x_ = tag == "MirrorX";
                // Mirroring reflects only the position coordinate across the pivot, for example x
                // = 3 about cx = 1 becomes −1. Box sizes are unchanged.
                if (x_) x = 2 * cx - x; else y = 2 * cy - y;
                if (body)
                {
                    v.MeshData = TriangleMesh.Decode(v.MeshData).Mirrored(x_).Encode();
                    v.Rotation = N(Norm(-z0)); // reflected about Z = negate the Z yaw
                }
                break;
            }
        }
        // X and Y are always rewritten as numbers, so any expression in them is replaced, even for
        // an unrecognised tag.
        v.X = N(x); v.Y = N(y);
        return true;
    }

    void DuplicateSelected_Click(object? sender, RoutedEventArgs e)
    {
        var t = EditorTabs.SelectedItem;
        // On the Feeds tab the feed grid takes priority. With no feed selected, selected vias come
        // before selected holes, and with nothing selected the feed handler still runs.
        if (t == ParametersTab) DuplicateParameter_Click(this, e);
        else if (t == VolumesTab) DuplicateVolume_Click(this, e);
        else if (t == FeedsTab && FeedsGrid.SelectedItems.Count == 0 && ViasGrid.SelectedItems.Count > 0)
            DuplicateVia_Click(this, e);
        else if (t == FeedsTab && FeedsGrid.SelectedItems.Count == 0 && HolesGrid.SelectedItems.Count > 0)
            DuplicateHole_Click(this, e);
        else if (t == FeedsTab) DuplicateFeed_Click(this, e);
        else DuplicateShape_Click(this, e);
    }

    void RemoveSelected_Click(object? sender, RoutedEventArgs e)
    {
        var t = EditorTabs.SelectedItem;
        // This follows the same routing order as duplicate, so both commands reach the same grid
        // for a given selection.
        if (t == ParametersTab) RemoveParameter_Click(this, e);
        else if (t == VolumesTab) RemoveVolume_Click(this, e);
        else if (t == FeedsTab && FeedsGrid.SelectedItems.Count == 0 && ViasGrid.SelectedItems.Count > 0)
            RemoveVia_Click(this, e);
        else if (t == FeedsTab && FeedsGrid.SelectedItems.Count == 0 && HolesGrid.SelectedItems.Count > 0)
            RemoveHole_Click(this, e);
        else if (t == FeedsTab) RemoveFeed_Click(this, e);
        else RemoveShape_Click(this, e);
    }
    void Align_Click(object? sender, RoutedEventArgs e)
    {
        // The button Tag must name an AlignKind exactly. Otherwise the click does nothing.
        if ((sender as Control)?.Tag is not string tag || !Enum.TryParse(tag, out AlignKind kind)) return;
        var preposition = kind switch { AlignKind.Centre => "centres", AlignKind.Middle => "middles", _ => kind.ToString().ToLowerInvariant() };
        // Unlike Join, each moving item is aligned on its own against the reference bounds, so
        // items can receive different offsets.
        ArrangeSelection("Align " + preposition, (around, moving) => moving
            .Select(m => AntennaCore.Geometry.Arrange.Align(kind, around, m.Item2)).ToList());
    }
}
