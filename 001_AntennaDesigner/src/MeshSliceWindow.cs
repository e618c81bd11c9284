/*
 * Shows a two-dimensional cut through the current design's mesh and lets the user choose the cut
 * axis and position. Each Refresh pulls the evaluated model and mesh from the source delegate,
 * passes them to MeshSlice.Cut, and hands the result to the nested SliceView, which draws it with
 * its own zoom and pan. A plane the user enters is raised through CutChanged. SetCut lets the host
 * push its own cut in without that change being raised back. The view reports hover text through a
 * callback, and the window falls back to the slice summary when the pointer is not over a cell.
 */
using System.Globalization;
using AntennaCore.Geometry;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AntennaDesigner;

/// <summary>
/// The mesh of the current design cut by a plane: the grey lines are the mesh,
/// the tan block the board, the orange lines the copper of a metal layer, a
/// dark grey cell a metal body cell, the blue lines the body outline and the
/// red lines the ports.
/// </summary>
public sealed class MeshSliceWindow : Window
{
    /// <summary>
    /// Called on each Refresh for the current model and mesh; either may be null, and Refresh then
    /// shows that there is no mesh.
    /// </summary>
    private readonly Func<(EvaluatedModel? Evaluated, AntennaCore.OpenEms.Mesh? Mesh)> _source;
    private readonly ComboBox _across;
    private readonly TextBox _at;
    private readonly TextBlock _info;
    private readonly SliceView _view;
    /// <summary>
    /// The last summary text, which the hover callback restores whenever the pointer is not over a
    /// cell.
    /// </summary>
    private string Summary = "";

    /// <summary>
    /// True while SetCut changes the axis box, so the SelectionChanged handler neither refreshes
    /// nor raises CutChanged for a change the host made.
    /// </summary>
    private bool _setting;

    /// <summary>The user changed the plane; the host keeps its cut in step with it.</summary>
    public event Action<char, double>? CutChanged;

    public MeshSliceWindow(
        Func<(EvaluatedModel? Evaluated, AntennaCore.OpenEms.Mesh? Mesh)> source,
        char across, double at)
    {
        _source = source;
        Title = "Mesh slice";
        Width = 620;
        Height = 440;

        _across = new ComboBox
        {
            ItemsSource = new[] { "x = (a cut across x, seen from the side)", "y = (a cut across y, seen from the front)" },
            MinWidth = 250,
        };
        // Any character other than Y or y selects the x cut at index 0.
        _across.SelectedIndex = char.ToUpperInvariant(across) == 'Y' ? 1 : 0;
        // The position is shown rounded to three decimals in invariant culture, so it parses back
        // under the same rules that Refresh and Tell use.
        _at = new TextBox
        {
            Text = Math.Round(at, 3).ToString(CultureInfo.InvariantCulture),
            Width = 90,
        };
        _info = new TextBlock { Margin = new Thickness(8, 4), TextWrapping = TextWrapping.Wrap };
        _view = new SliceView();

        var fit = new Button { Content = "Fit", Margin = new Thickness(8, 0, 0, 0) };
        fit.Click += (_, _) => _view.Fit();
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Cut at", VerticalAlignment = VerticalAlignment.Center },
                _across,
                _at,
                new TextBlock { Text = "mm", VerticalAlignment = VerticalAlignment.Center },
                fit,
            },
        };
        ToolTip.SetTip(_at, "Where the plane cuts the model (mm); press Enter. A cell is drawn filled when its centre is inside the copper or the body.");
        var legend = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 4),
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap,
            Text = "Grey lines: the mesh. Tan: the board. Orange: copper on a metal layer. Dark grey cells: the cells an STL metal body fills, its true outline in blue. Red: a port. The wheel zooms, a drag moves, double-click fits.",
        };
        // DockPanel: the controls on top, the result or hover line at the
        // bottom, and the slice fills the rest.
        var top = new StackPanel { Children = { bar, legend } };
        // The view must be the last child, because DockPanel gives the remaining space to its last
        // child.
        var layout = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_info, Dock.Bottom);
        layout.Children.Add(top);
        layout.Children.Add(_info);
        layout.Children.Add(_view);
        Content = layout;

        // Typing alone changes nothing; only Enter or a new axis recomputes the slice, refits it
        // and tells the host.
        _across.SelectionChanged += (_, _) => { if (!_setting) { Refresh(fit: true); Tell(); } };
        _at.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Refresh(fit: true); Tell(); } };
        // Null hover text, sent when the pointer leaves a cell or the control, shows the summary
        // again.
        _view.Hover = text => _info.Text = text ?? Summary;
        // The first slice is cut once the window opens; OnSizeChanged fits it again when the view
        // first gets a size.
        Opened += (_, _) => Refresh(fit: true);
    }

    private void Tell()
    {
        // A comma is accepted as the decimal mark, so "12,5" is read as 12.5; text that still does
        // not parse raises nothing.
        if (double.TryParse(_at.Text?.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            CutChanged?.Invoke(_across.SelectedIndex == 1 ? 'Y' : 'X', v);
        }
    }

    /// <summary>The host's cut moved; follow it.</summary>
    public void SetCut(char across, double at)
    {
        // Fits only when the axis changes, so a new position on the same axis keeps the user's
        // zoom and pan.
        var index = char.ToUpperInvariant(across) == 'Y' ? 1 : 0;
        var changed = index != _across.SelectedIndex;
        // Only the axis change needs guarding: setting the text fires no refresh, because only
        // Enter does.
        _setting = true;
        _across.SelectedIndex = index;
        _setting = false;
        _at.Text = Math.Round(at, 3).ToString(CultureInfo.InvariantCulture);
        Refresh(fit: changed);
    }

    public void Refresh(bool fit = false)
    {
        var (evaluated, mesh) = _source();
        // The message also becomes the summary, so leaving the view shows it rather than an older
        // summary.
        if (evaluated == null || mesh == null)
        {
            _view.Slice = null;
            Summary = _info.Text = "No mesh: the design does not build, or it is being dragged.";
            _view.InvalidateVisual();
            return;
        }
        // An unparsable position leaves the previous slice and summary in place and only shows a
        // hint.
        if (!double.TryParse(_at.Text?.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var at))
        {
            _info.Text = "Type the position in mm.";
            return;
        }
        var across = _across.SelectedIndex == 1 ? 'Y' : 'X';
        var slice = MeshSlice.Cut(evaluated, mesh, across, at);
        _view.Slice = slice;
        // A cut across x shows y horizontally and a cut across y shows x; z is always vertical.
        var along = across == 'X' ? 'y' : 'x';
        Summary = $"{slice.U.Length} {along} lines × {slice.Z.Length} z lines in this plane; " +
                  $"the nearest {char.ToLowerInvariant(across)} mesh line is at " +
                  $"{slice.NearestLine:0.###} mm. " +
                  (slice.BodyCells.Count > 0
                      ? $"{slice.BodyCells.Count} cells filled by the STL body here."
                      : "No STL body in this plane.");
        _info.Text = Summary;
        // Fit invalidates the view itself, so the separate InvalidateVisual is needed only when
        // not fitting.
        if (fit) { _view.Fit(); return; }
        _view.InvalidateVisual();
    }

    /// <summary>
    /// Draws a MeshSlice in plane coordinates, u across and z up, mapped to pixels by a scale in
    /// pixels per mm around a centre point (_ou, _oz) that sits at the middle of the control.
    /// </summary>
    private sealed class SliceView : Control
    {
        private static readonly IPen MeshPen = new Pen(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), 1);
        private static readonly IBrush Board = new SolidColorBrush(Color.FromArgb(120, 200, 176, 112));
        private static readonly IBrush Copper = new SolidColorBrush(Color.FromRgb(224, 138, 32));
        private static readonly IBrush MetalCell = new SolidColorBrush(Color.FromArgb(200, 80, 88, 100));
        private static readonly IBrush Plastic = new SolidColorBrush(Color.FromArgb(70, 217, 203, 156));
        private static readonly IPen Outline = new Pen(Brushes.RoyalBlue, 1.5);
        private static readonly IPen Port = new Pen(Brushes.Red, 2.5);

        public MeshSlice? Slice { get; set; }
        public Action<string?>? Hover { get; set; }
        /// <summary>
        /// _scale is pixels per mm; _ou and _oz are the plane point shown at the control's centre.
        /// </summary>
        private double _scale = 10, _ou, _oz;
        /// <summary>
        /// The last pointer position during a drag, or null when no drag is active.
        /// </summary>
        private Point? _drag;

        public SliceView()
        {
            ClipToBounds = true;
            Focusable = true;
        }

        /// <summary>
        /// z is negated so that larger z is drawn higher; with scale 10 and centre (0, 0) in a 400
        /// × 300 control, (5, 2) lands at pixel (250, 130).
        /// </summary>
        private Point S(double u, double z)
            => new(Bounds.Width / 2 + (u - _ou) * _scale, Bounds.Height / 2 - (z - _oz) * _scale);

        /// <summary>
        /// Inverse of S, turning a pixel position back into plane coordinates.
        /// </summary>
        private (double U, double Z) M(Point p)
            => (_ou + (p.X - Bounds.Width / 2) / _scale, _oz - (p.Y - Bounds.Height / 2) / _scale);

        public void Fit()
        {
            var s = Slice;
            if (s == null || Bounds.Width <= 0) { InvalidateVisual(); return; }
            // The extent comes from the filled rectangles, the body cells and the copper sheets,
            // each sheet adding a zero-height span at its z.
            var rects = s.Rects.Select(r => (r.U0, r.U1, r.Z0, r.Z1))
                .Concat(s.BodyCells.Select(r => (r.U0, r.U1, r.Z0, r.Z1)))
                .Concat(s.Sheets.Select(h => (h.U0, h.U1, h.Z, h.Z))).ToList();
            // With none of these, the full mesh range is used, which needs U and Z to hold at
            // least one line each.
            var (u0, u1, z0, z1) = rects.Count > 0
                ? (rects.Min(t => t.Item1), rects.Max(t => t.Item2), rects.Min(t => t.Item3), rects.Max(t => t.Item4))
                : (s.U[0], s.U[^1], s.Z[0], s.Z[^1]);
            // Padding is 8% of the larger span but at least 2 mm: a 100 mm span gets 8 mm on each
            // side, a 10 mm span gets 2 mm.
            var pad = Math.Max(2, 0.08 * Math.Max(u1 - u0, z1 - z0));
            (u0, u1) = (u0 - pad, u1 + pad);
            (z0, z1) = (z0 - pad, z1 + pad);
            // The smaller of the two scales keeps the whole padded box visible, leaving extra room
            // along the other axis.
            _scale = Math.Min(Bounds.Width / (u1 - u0), Bounds.Height / (z1 - z0));
            _ou = (u0 + u1) / 2;
            _oz = (z0 + z1) / 2;
            InvalidateVisual();
        }

        public override void Render(DrawingContext dc)
        {
            dc.FillRectangle(Brushes.White, new Rect(Bounds.Size));
            var s = Slice;
            if (s == null) return;

            // The board and the other filled cells, then the STL body cells.
            foreach (var r in s.Rects)
                dc.FillRectangle(r.Fill == SliceFill.Dielectric ? Board
                                 : r.Fill == SliceFill.Metal ? MetalCell : Plastic,
                    new Rect(S(r.U0, r.Z1), S(r.U1, r.Z0)));
            // Body cells are drawn after the other rectangles so they lie on top; each rectangle
            // runs from S(U0, Z1) at the top left to S(U1, Z0) at the bottom right, because pixel
            // y grows downward.
            foreach (var r in s.BodyCells)
                dc.FillRectangle(r.Fill == SliceFill.Metal ? MetalCell : Plastic,
                    new Rect(S(r.U0, r.Z1), S(r.U1, r.Z0)));

            // The mesh lines, drawn between the extents of the view.
            var (u0, z1) = M(new Point(0, 0));
            // The top-left pixel gives the smallest visible u and the largest z, and the
            // bottom-right pixel gives the largest u and the smallest z.
            var (u1, z0) = M(new Point(Bounds.Width, Bounds.Height));
            // Lines are clipped to both the visible range and the mesh's own extent, so they stop
            // at the outermost mesh lines.
            var uLo = Math.Max(u0, s.U[0]); var uHi = Math.Min(u1, s.U[^1]);
            var zLo = Math.Max(z0, s.Z[0]); var zHi = Math.Min(z1, s.Z[^1]);
            foreach (var u in s.U)
                if (u >= u0 && u <= u1)
                    dc.DrawLine(MeshPen, S(u, zLo), S(u, zHi));
            foreach (var z in s.Z)
                if (z >= z0 && z <= z1)
                    dc.DrawLine(MeshPen, S(uLo, z), S(uHi, z));

            // The copper sheets: a line that grows with the zoom, at least 3 wide.
            var width = Math.Max(3, 0.035 * _scale);
            // At 100 px per mm the width is 3.5 px, and below about 86 px per mm it stays at 3;
            // flat caps keep the ends exactly at U0 and U1.
            var copper = new Pen(Copper, width, lineCap: PenLineCap.Flat, miterLimit: 10);
            foreach (var h in s.Sheets)
                dc.DrawLine(copper, S(h.U0, h.Z), S(h.U1, h.Z));

            // The true outline of the STL body in this plane.
            foreach (var o in s.BodyOutline)
                dc.DrawLine(Outline, S(o.U0, o.Z0), S(o.U1, o.Z1));

            // Ports: a red line for each port the plane crosses.
            foreach (var (a, b, c, d, _) in s.Ports)
                dc.DrawLine(Port, S(a, b), S(c, d));
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // A previous width of zero means the first layout, so the slice is fitted then; later
            // resizes keep the current zoom.
            if (e.PreviousSize.Width <= 0) Fit();
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            var p = e.GetPosition(this);
            // Zooms about the pointer: the plane point under it is read before the scale changes,
            // then the centre is moved so that point stays under the pointer. Steps of 1.25 in and
            // 0.8 out cancel, so one step each way restores the scale.
            var (u, z) = M(p);
            _scale *= e.Delta.Y > 0 ? 1.25 : 0.8;
            _ou = u - (p.X - Bounds.Width / 2) / _scale;
            _oz = z + (p.Y - Bounds.Height / 2) / _scale;
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            // A double click fits the view instead of starting a drag.
            if (e.ClickCount == 2) { Fit(); return; }
            _drag = e.GetPosition(this);
            // Capture keeps move and release events coming to this control when the pointer leaves
            // it during a drag.
            e.Pointer.Capture(this);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            _drag = null;
            e.Pointer.Capture(null);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            var p = e.GetPosition(this);
            // Dragging moves the centre against the pointer in u and with it in z, because pixel y
            // is reversed, so the drawing follows the pointer.
            if (_drag is { } d)
            {
                _ou -= (p.X - d.X) / _scale;
                _oz += (p.Y - d.Y) / _scale;
                _drag = p;
                InvalidateVisual();
                return;
            }
            var s = Slice;
            if (s == null) return;
            var (u, z) = M(p);
            // i and k are the last mesh lines at or before the pointer. A cell needs a line on
            // each side, so outside the mesh, or past its last line, the hover text clears.
            var i = Array.FindLastIndex(s.U, x => x <= u);
            var k = Array.FindLastIndex(s.Z, x => x <= z);
            if (i < 0 || k < 0 || i + 1 >= s.U.Length || k + 1 >= s.Z.Length)
            {
                Hover?.Invoke(null);
                return;
            }
            var along = s.Across == 'X' ? 'y' : 'x';
            Hover?.Invoke(FormattableString.Invariant(
                $"{along} = {u:0.###} mm, z = {z:0.###} mm: cell ") + FormattableString.Invariant(
                $"{s.U[i + 1] - s.U[i]:0.###} × {s.Z[k + 1] - s.Z[k]:0.###} mm"));
        }

        protected override void OnPointerExited(PointerEventArgs e) => Hover?.Invoke(null);
    }
}
