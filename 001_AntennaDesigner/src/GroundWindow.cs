/*
 * Places square ground contacts that join a rectangular metal volume to copper polygons, and hands
 * them back as Posts and Size once Applied is set. The constructor stores each copper polygon with
 * its bounding box, builds the fields and the map, and proposes contacts near the volume's four
 * corners. Every edit path (the text field, a map click, the context menu, the corner search)
 * changes Posts and then calls Changed, which rebuilds the text, status line and OK button from
 * Posts and redraws the map. The nested map control converts between pixels and mm through a frame
 * built from the volume, a zoom factor and an optional centre, and turns pointer input into
 * Toggle, HitGround and PadAt calls. PadAt remembers its last answer because rendering and pointer
 * handling ask about the same point repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AntennaCore.Geometry;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

public sealed partial class GroundWindow : Window {
    /// <summary>
    /// The volume's rectangle in mm: it sets the map's initial framing and the corner search, and
    /// decides what Under and Tab count as inside.
    /// </summary>
    private readonly Bounds _volume;
    /// <summary>
    /// Each copper polygon with its bounding box, so Inside can reject a point with a box test
    /// before the costlier polygon test.
    /// </summary>
    private readonly List<(IReadOnlyList<Point2> Shape, Bounds Bounds)> _copper;
    // Drawn with the same colours as the board editor: the pour, its milled-out holes.
    private readonly List<IReadOnlyList<Point2>> _board = [], _slots = [];
    private readonly IBrush _copperFill;
    private readonly IPen _copperPen;
    private readonly GroundWindow.GroundMap _map;
    private readonly TextBox _points, _size;
    private readonly TextBlock _status;
    private readonly Button _ok;

    public bool Applied { get; private set; }
    public List<Point2> Posts { get; }
    public double Size { get; private set; }

    /// <summary>
    /// Grounds from a metal volume to the copper of <paramref name="layerName"/> above it (or, when
    /// <paramref name="below"/>, the bottom copper it lies under): contacts are proposed near its
    /// corners, and a click on the map adds or removes one.
    /// </summary>
    public GroundWindow(string volumeName, Bounds volume, List<IReadOnlyList<Point2>> copperAbove, string layerName, bool below,
        IEnumerable<IReadOnlyList<Point2>> board, IEnumerable<IReadOnlyList<Point2>> milling, (IBrush Fill, IPen Pen) style) {
        _volume = volume;
        // Bounds are computed once here, not on every point query.
        _copper = copperAbove.Select(c => (c, AntennaCore.Geometry.Bounds.Of(c))).ToList();
        _board.AddRange(board);
        _slots.AddRange(milling);
        (_copperFill, _copperPen) = style;
        Posts = [];
        DialogKit.Dialog(this, "Grounds for " + volumeName, 720, sizeToHeight: false);
        Height = 640;

        _map = new GroundMap(this) { ClipToBounds = true };
        _points = new TextBox { MinWidth = 300 };
        ToolTip.SetTip(_points, "The grounds as x, y in mm, separated by ; (press Enter)");
        // Enter and leaving the field both parse the text; a bad token leaves Posts unchanged.
        _points.KeyDown += (_, e) => { if (e.Key == Key.Enter) ReadPoints(); };
        _points.LostFocus += (_, _) => ReadPoints();
        _size = new TextBox { Text = "1", Width = 60 };
        ToolTip.SetTip(_size, "The side of each square contact, mm");
        // Half reads the size text on every use, so Changed re-runs the copper check and redraws
        // with the new pad side.
        _size.KeyDown += (_, e) => { if (e.Key == Key.Enter) Changed(); };
        _size.LostFocus += (_, _) => Changed();
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray };
        var find = new Button { Content = "Find contacts" };
        ToolTip.SetTip(find, "A contact on the copper near each corner of the volume");
        find.Click += (_, _) => FindContacts();
        var fit = new Button { Content = "Fit" };
        fit.Click += (_, _) => _map.Fit();
        _ok = new Button { Content = "Add the grounds", IsDefault = true, Padding = new Thickness(14, 3) };
        _ok.Click += (_, _) => Apply();
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 3) };
        cancel.Click += (_, _) => Close();

        var intro = Label($"{volumeName} is joined to the copper of {layerName} {(below ? "above it" : "under it")} by square metal grounds. "
            + "Click a pad on the map to ground it, click a ground to remove it; drag to move the map, wheel to zoom.");
        var fields = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8) };
        var pointsLabel = Label("Grounds:");
        var sizeLabel = Label("Size (mm):");
        fields.Children.AddRange([pointsLabel, _points, sizeLabel, _size, find, fit]);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.AddRange([_ok, cancel]);
        var top = new StackPanel { Children = { intro, fields } };
        var bottom = new StackPanel { Children = { _status, buttons } };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        Content = new DockPanel { Margin = new Thickness(12), Children = { top, bottom, new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Child = _map } } };
        // Runs last because it ends in Changed, which writes to _points, _status, _ok and _map.
        FindContacts();

        static TextBlock Label(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// No pivot is passed, so the map zooms about its own centre.
    /// </summary>
    internal void ZoomMap(double factor) => _map.ZoomBy(factor);

    /// <summary>
    /// Applied is set and the window closed only when at least one ground exists; otherwise the
    /// click does nothing and the dialog stays open.
    /// </summary>
    internal void Apply() {
        if (Posts.Count == 0) return;
        Applied = true;
        Close();
    }

    /// <summary>
    /// Example: a 10 × 4 mm volume gives max(3, 2.5) = 3 mm of margin; a 20 mm side gives 5 mm.
    /// </summary>
    private double ViewMargin() => Math.Max(3, 0.25 * Math.Max(_volume.Width, _volume.Height));

    // Half the side of each square contact pad.
    private double Half => ReadSize() / 2;

    /// <summary>
    /// Falls back to 1 mm for unparsable text and for zero, negative or NaN values, since !(s &gt;
    /// 0) is true for NaN. Examples: "0.8" gives 0.8, "abc" gives 1, "-2" gives 1.
    /// </summary>
    private double ReadSize() =>
        !double.TryParse(_size.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || !(s > 0) ? 1 : s;

    /// <summary>
    /// Inclusive on all four edges, so a ground exactly on the volume's border counts as under it
    /// and gets no tab.
    /// </summary>
    internal bool Under(Point2 p) =>
        p.X >= _volume.MinX && p.X <= _volume.MaxX && p.Y >= _volume.MinY && p.Y <= _volume.MaxY;

    // A ground outside the volume is joined to it by a tab: from the contact to the nearest point just inside the volume's edge.
    internal (Point2 From, Point2 To)? Tab(Point2 p) {
        if (Under(p)) return null;
        // The inset keeps the tab's end inside the edge. Example: a volume spanning 0..10 × 0..4
        // gives min(0.5, 1) = 0.5, so a ground at (12, 2) gets a tab to (9.5, 2).
        var radius = Math.Min(0.5, Math.Min(_volume.Width, _volume.Height) / 4);
        return (p, new Point2(Math.Clamp(p.X, _volume.MinX + radius, _volume.MaxX - radius),
            Math.Clamp(p.Y, _volume.MinY + radius, _volume.MaxY - radius)));
    }

    // The contact's centre and its corners, slightly inset, must all lie on copper.
    internal bool OnCopper(Point2 p) {
        // Example: a 1 mm contact at (5, 5) tests the centre and (4.55, 4.55), (5.45, 4.55),
        // (5.45, 5.45), (4.55, 5.45). Each point needs only some copper polygon, not all on the
        // same one.
        var half = Half * 0.9;
        return new[] { p, new Point2(p.X - half, p.Y - half), new Point2(p.X + half, p.Y - half), new Point2(p.X + half, p.Y + half), new Point2(p.X - half, p.Y + half) }
            .All(Inside);
    }

    /// <summary>
    /// The inclusive box test comes first; TraceImpedance.Contains runs only for polygons whose box
    /// holds the point.
    /// </summary>
    private bool Inside(Point2 q) => _copper.Any(c =>
        q.X >= c.Bounds.MinX && q.X <= c.Bounds.MaxX && q.Y >= c.Bounds.MinY && q.Y <= c.Bounds.MaxY &&
        TraceImpedance.Contains(c.Shape, q));

    /// <summary>
    /// PadAt's one-entry cache: the last point asked and the answer given for it, which may be no
    /// pad.
    /// </summary>
    private Point2? _padQuery;
    private PadSpot _pad;

    // The pad under the point, remembered for the last point asked.
    internal PadSpot PadAt(Point2 q) {
        // Exact equality on both coordinates. The copper list does not change after construction,
        // so a remembered answer stays valid and the cache is never cleared.
        if (_padQuery is Point2 p && p.X == q.X && p.Y == q.Y) return _pad;
        _padQuery = q;
        return _pad = PadFinder.Find(_copper.Select(c => c.Shape), q);
    }

    /// <summary>
    /// Replaces every existing ground with the proposals.
    /// </summary>
    internal void FindContacts() {
        Posts.Clear();
        var half = Half;
        // Example: a 10 × 4 mm volume gives 2.5, raised to 3 mm; a 40 mm side gives 10, lowered to
        // 8 mm.
        var stitchRadius = Math.Clamp(0.25 * Math.Max(_volume.Width, _volume.Height), 3, 8);
        var polys = _copper.Select(c => c.Item1).ToList();
        int detached = 0;
        foreach (var corner in new[] { new Point2(_volume.MinX, _volume.MinY), new Point2(_volume.MaxX, _volume.MinY), new Point2(_volume.MaxX, _volume.MaxY), new Point2(_volume.MinX, _volume.MaxY) }) {
            // A corner with no contact within the radius is counted and skipped, not filled in.
            if (PadFinder.NearestContact(polys, corner, stitchRadius, half) is not Point2 p) {
                detached++;
                continue;
            }
            // A contact is dropped when an earlier one lies within a pad side plus 0.2 mm on both
            // axes. With 1 mm pads that is 1.2 mm, so two corners of a small volume that find the
            // same spot yield one ground.
            if (!Posts.Any(q => Math.Abs(q.X - p.X) < 2 * half + 0.2 && Math.Abs(q.Y - p.Y) < 2 * half + 0.2)) Posts.Add(p);
        }
        // Changed writes the status line first; the note about detached corners is then appended
        // to it.
        Changed();
        if (detached > 0) {
            _status.Text += string.Create(CultureInfo.InvariantCulture, $" No contact within {stitchRadius:0.#} mm of {detached} corner(s): click them on the map.");
            _status.Foreground = Posts.Count > 0 ? _status.Foreground : Brushes.Firebrick;
        }
    }

    /// <summary>
    /// All or nothing: every token is parsed before Posts is touched, and the first bad one stops
    /// with an error. Example: "1.5, 2; 3,4" gives two grounds, "1.5 2" is rejected, and empty text
    /// clears all grounds.
    /// </summary>
    private void ReadPoints() {
        var parsed = new List<Point2>();
        // Null text is treated as empty, which clears all grounds.
        foreach (var token in (_points.Text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            var xy = token.Split(',', StringSplitOptions.TrimEntries);
            if (xy.Length != 2 || !double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) {
                _status.Text = $"\"{token}\" is not a point: write x, y in mm, several separated by ;";
                _status.Foreground = Brushes.Firebrick;
                return;
            }
            parsed.Add(new Point2(x, y));
        }
        Posts.Clear();
        Posts.AddRange(parsed);
        Changed();
    }

    // A click on a ground removes it; elsewhere it adds one, at the pad's centre when over a pad.
    internal void Toggle(Point2 at, double tolerance = 0.6) {
        // The new ground's centre is rounded to 0.01 mm, matching the 0.## format Changed writes,
        // so the text field shows it exactly.
        var isHit = HitGround(at, tolerance);
        if (isHit >= 0) Posts.RemoveAt(isHit);
        else {
            var pad = PadAt(at);
            var c = pad?.Centre ?? at;
            Posts.Add(new Point2(Math.Round(c.X, 2), Math.Round(c.Y, 2)));
        }
        Changed();
    }

    internal int HitGround(Point2 at, double tolerance) {
        // The square pad: anywhere in it grabs the ground, its corners included.
        var half = Math.Max(Half, tolerance);
        var nearest = -1;
        var best = double.MaxValue;
        for (var i = 0; i < Posts.Count; i++) {
            var dx = Math.Abs(Posts[i].X - at.X);
            var dy = Math.Abs(Posts[i].Y - at.Y);
            // Because of >=, the earliest of equally near grounds is kept.
            if (dx > half || dy > half || dx * dx + dy * dy >= best) continue;
            nearest = i;
            best = dx * dx + dy * dy;
        }
        if (nearest >= 0) return nearest;
        // Otherwise, a ground on the pad under the point.
        if (PadAt(at) is not { } pad) return -1;
        // A click anywhere on a grounded pad finds its ground, so it is removed rather than
        // doubled. Example: a pad of radius 1 gives a reach of 1.6 mm from the pad's centre on
        // each axis.
        var reach = 1.5 * pad.Radius + 0.1;
        return Posts.FindIndex(p => Math.Abs(p.X - pad.Centre.X) <= reach && Math.Abs(p.Y - pad.Centre.Y) <= reach);
    }

    internal void RemoveGround(int index) {
        // Out-of-range indices are ignored, including the -1 the menu passes for "remove the last"
        // when there are no grounds.
        if (index < 0 || index >= Posts.Count) return;
        Posts.RemoveAt(index);
        Changed();
    }

    internal void ClearGrounds() {
        Posts.Clear();
        Changed();
    }

    /// <summary>
    /// This is the only place Size is updated, so Size as read after Close is the value from the
    /// last refresh.
    /// </summary>
    private void Changed() {
        Size = ReadSize();
        // The text is rewritten from Posts with at most two decimals, so typed values with more
        // digits display rounded while Posts keeps them in full.
        _points.Text = string.Join("; ", Posts.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.X:0.##}, {p.Y:0.##}")));
        // The status turns red whenever any ground fails OnCopper. Grounds outside the volume are
        // only reported, not flagged.
        var detached = Posts.Count(p => !OnCopper(p));
        var outside = Posts.Count(p => !Under(p));
        _ok.IsEnabled = Posts.Count > 0;
        _status.Foreground = detached > 0 ? Brushes.Firebrick : Brushes.Gray;
        _status.Text = Posts.Count == 0
            ? "No ground yet: click the contacts on the map."
            : detached > 0
                ? $"{detached} of {Posts.Count} ground(s) on no copper (red edge): they would touch nothing. Click them to remove them, then click a pad."
                : $"{Posts.Count} ground(s), all on copper" + (outside > 0 ? $"; {outside} outside the volume, joined to it by a tab." : ".");
        _map.InvalidateVisual();
    }

    /// <summary>
    /// The map control holds the view state (zoom, centre, drag) and the screen-space geometry
    /// cache, and asks the window for all ground and pad logic.
    /// </summary>
    private sealed class GroundMap(GroundWindow owner) : Control {
        // Left drag pans, wheel zooms.
        public const double MinZoom = 0.25;
        private const double MaxZoom = 40;
        // The pad under the pointer.
        private static readonly IBrush Lit = new SolidColorBrush(Color.FromArgb(96, 255, 0, 255));
        // One square per ground.
        private static readonly IBrush PostFill = new SolidColorBrush(Color.FromRgb(74, 83, 96));
        // The edge of a ground on copper, and of one off it.
        private static readonly IPen GoodPen = new Pen(new SolidColorBrush(Color.FromRgb(30, 160, 80)), 2.5);
        private static readonly IPen BadPen = new Pen(new SolidColorBrush(Color.FromRgb(224, 32, 32)), 2.5);
        // The tab joining a ground outside the volume to it.
        private static readonly IBrush TabFill = new SolidColorBrush(Color.FromArgb(192, 154, 163, 176));

        /// <summary>
        /// _mouse is the hover position. _down is the press point, moved along as a drag proceeds.
        /// _dragged is set once the pointer has moved 4 px from the press.
        /// </summary>
        private Point? _mouse, _down;
        private bool _dragged;
        private double _zoom = 1;
        /// <summary>
        /// Null means the view is centred on the volume.
        /// </summary>
        private Point2? _centre;
        // The view the cached geometries were built for.
        private (double Scale, double CenterX, double CenterY, double Width, double Height)? _cachedFor;
        /// <summary>
        /// Geometries are built in screen coordinates, so any change of scale, origin or control
        /// size rebuilds them.
        /// </summary>
        private StreamGeometry? _copperGeo, _boardGeo, _slotGeo;

        // At zoom 1 the volume and its margin fill the control.
        private (double Scale, double MinX, double MinY) Frame() {
            var volume = owner._volume;
            var margin = owner.ViewMargin();
            var regionW = volume.Width + 2 * margin;
            var regionH = volume.Height + 2 * margin;
            // Example: a 400 × 200 px control and a 10 × 4 mm volume with a 3 mm margin give a 16
            // × 10 mm region; min(25, 20) gives 20 px per mm at zoom 1.
            var unit = Math.Min(Bounds.Width / regionW, Bounds.Height / regionH) * _zoom;
            var c = _centre ?? new Point2((volume.MinX + volume.MaxX) / 2, (volume.MinY + volume.MaxY) / 2);
            // Continuing the example: the centre (5, 2) puts the left edge at 5 − 200/20 = −5 mm
            // and the bottom edge at 2 − 100/20 = −3 mm.
            return (unit, c.X - Bounds.Width / 2 / unit, c.Y - Bounds.Height / 2 / unit);
        }

        // The point under the pivot stays where it is.
        public void ZoomBy(double factor, Point? at = null) {
            // Before layout there is no size to pivot in, so zooming is ignored.
            if (Bounds.Width < 1) return;
            var pivot = at ?? new Point(Bounds.Width / 2, Bounds.Height / 2);
            var before = World(pivot);
            _zoom = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
            var after = World(pivot);
            var centre = Centre();
            // The centre shifts by how far the pivot's world point drifted, which puts that point
            // back under the same pixel.
            _centre = new Point2(centre.X + before.X - after.X, centre.Y + before.Y - after.Y);
            InvalidateVisual();
        }

        // Back to the initial view.
        public void Fit() {
            _zoom = 1;
            _centre = null;
            InvalidateVisual();
        }

        /// <summary>
        /// The world point at the control's centre; it equals _centre whenever that is set.
        /// </summary>
        private Point2 Centre() {
            var (scale, minX, minY) = Frame();
            return new Point2(minX + Bounds.Width / 2 / scale, minY + Bounds.Height / 2 / scale);
        }

        private Point Screen(double x, double y) {
            var (scale, minX, minY) = Frame();
            // Y is flipped because screen y grows downward. In the frame example, world (0, 0)
            // maps to (100, 200 − 60) = (100, 140).
            return new Point((x - minX) * scale, Bounds.Height - (y - minY) * scale);
        }

        private Point2 World(Point p) {
            var (scale, minX, minY) = Frame();
            // The exact inverse of Screen, used for every pointer-to-mm conversion.
            return new Point2(minX + p.X / scale, minY + (Bounds.Height - p.Y) / scale);
        }

        /// <summary>
        /// Figures with fewer than three points are skipped. Every figure is closed, and the
        /// NonZero rule fills overlapping polygons as one area.
        /// </summary>
        private StreamGeometry? Shape(IEnumerable<IReadOnlyList<Point2>> polys) {
            var geo = new StreamGeometry();
            using var g = geo.Open();
            g.SetFillRule(FillRule.NonZero);
            foreach (var poly in polys.Where(p => p.Count > 2)) {
                g.BeginFigure(Screen(poly[0].X, poly[0].Y), true);
                foreach (var p in poly.Skip(1)) g.LineTo(Screen(p.X, p.Y));
                g.EndFigure(true);
            }
            return geo;
        }

        private Rect Square(Point2 p, double half) {
            // The world top-left (min x, max y) becomes the screen top-left because of the y flip.
            var r = new Rect(Screen(p.X - half, p.Y + half), Screen(p.X + half, p.Y - half));
            // Grows to at least 6 px wide, equally on both axes, so grounds stay visible and
            // clickable when zoomed far out.
            return r.Width < 6 ? r.Inflate((6 - r.Width) / 2) : r;
        }

        public override void Render(DrawingContext dc) {
            // Nothing is drawn until layout has given the control a size.
            if (Bounds.Width < 1 || Bounds.Height < 1) return;
            var (scale, minX, minY) = Frame();
            if (_cachedFor is not (var s, var cx, var cy, var w, var h)
                    || s != scale || cx != minX || cy != minY || w != Bounds.Width || h != Bounds.Height) {
                _cachedFor = (scale, minX, minY, Bounds.Width, Bounds.Height);
                _copperGeo = Shape(owner._copper.Select(c => c.Item1));
                _boardGeo = owner._board.Count > 0 ? Shape(owner._board) : null;
                _slotGeo = owner._slots.Count > 0 ? Shape(owner._slots) : null;
            }

            // Order matters: board, copper, milled slots over the copper, then the hovered pad,
            // the volume, tabs, grounds and finally the hover outline on top.
            dc.FillRectangle(Brushes.White, new Rect(Bounds.Size));
            using (dc.PushClip(new Rect(Bounds.Size))) {
                if (_boardGeo is not null) dc.DrawGeometry(GeometryView.BoardBrush, GeometryView.BoardPen, _boardGeo);
                dc.DrawGeometry(owner._copperFill, owner._copperPen, _copperGeo);
                if (_slotGeo is not null) dc.DrawGeometry(GeometryView.MillingBrush, GeometryView.MillingPen, _slotGeo);
                // The pad under the pointer.
                if (_mouse is { } q && owner.PadAt(World(q)) is { } hot)
                    dc.DrawGeometry(Lit, GeometryView.HighlightPen, Shape(hot.Shape));
                // The volume.
                var v = owner._volume;
                dc.DrawRectangle(GeometryView.MetalVolumeBrush, GeometryView.MetalVolumePen,
                    new Rect(Screen(v.MinX, v.MaxY), Screen(v.MaxX, v.MinY)));
                var half = owner.Half;
                foreach (var p in owner.Posts) {
                    // The tab of a ground outside the volume.
                    if (owner.Tab(p) is var (tabFrom, tabTo)) {
                        // The tab runs from the contact to its inner point and is widened by the
                        // half side in every direction. Example: a ground at (12, 2) with To (9.5,
                        // 2) and half 0.5 covers x 9..12.5 and y 1.5..2.5.
                        var tab = new Rect(Screen(Math.Min(tabFrom.X, tabTo.X) - half, Math.Max(tabFrom.Y, tabTo.Y) + half), Screen(Math.Max(tabFrom.X, tabTo.X) + half, Math.Min(tabFrom.Y, tabTo.Y) - half));
                        dc.DrawRectangle(TabFill, GeometryView.MetalVolumePen, tab);
                    }
                    // The edge colour repeats the OnCopper test per ground, matching the red count
                    // in the status line.
                    dc.DrawRectangle(PostFill, owner.OnCopper(p) ? GoodPen : BadPen, Square(p, half));
                }
                // The ground under the pointer: what a click removes.
                if (_mouse is { } hov && owner.HitGround(World(hov), Tolerance) is var hit && hit >= 0)
                    dc.DrawRectangle(null, GeometryView.HighlightPen, Square(owner.Posts[hit], half).Inflate(3));
            }
            // The coordinate readout is drawn outside the clip, at the top-left corner of the
            // control.
            if (_mouse is { } pt) {
                var at = World(pt);
                var onGround = owner.HitGround(at, Tolerance) >= 0;
                var onPad = owner.PadAt(at) is not null;
                var tip = string.Create(CultureInfo.InvariantCulture, $"{at.X:0.0}, {at.Y:0.0} mm")
                          + (onGround ? "  ·  click to remove this ground" : onPad ? "  ·  pad: click to ground it" : "");
                var label = new FormattedText(tip, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI, Inter, sans-serif"), 11, Brushes.White);
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), null,
                    new Rect(4, 4, label.Width + 8, label.Height + 4));
                dc.DrawText(label, new Point(8, 6));
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e) {
            base.OnPointerMoved(e);
            var p = e.GetPosition(this);
            if (_down is { } down && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
                var d = p - down;
                // A Manhattan move under 4 px since the press does not start a drag, so a slightly
                // shaky click still toggles a ground.
                if (!_dragged && Math.Abs(d.X) + Math.Abs(d.Y) < 4) return;
                _dragged = true;
                // The contacts stay put and the map is dragged behind them.
                var scale = Frame().Scale;
                var c = Centre();
                // Moving the pointer right by d.X pixels moves the centre left by d.X / scale mm;
                // the y sign is reversed because screen y points down.
                _centre = new Point2(c.X - d.X / scale, c.Y + d.Y / scale);
                // The press point follows the pointer, so each move applies only the change since
                // the last one.
                _down = p;
                Cursor = new Cursor(StandardCursorType.SizeAll);
            }
            else Cursor = owner.PadAt(World(p)) is not null ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
            _mouse = p;
            InvalidateVisual();
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e) {
            base.OnPointerWheelChanged(e);
            // The two factors are inverses (1.25 × 0.8 = 1), so one notch up and one down return
            // to the same zoom unless a limit was reached.
            ZoomBy(e.Delta.Y > 0 ? 1.25 : 0.8, e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnPointerExited(PointerEventArgs e) {
            base.OnPointerExited(e);
            _mouse = null;
            InvalidateVisual();
        }

        // 8 screen pixels of tolerance, at any zoom.
        private double Tolerance => 8 / Math.Max(Frame().Scale, 1e-9);

        /// <summary>
        /// A left press starts a possible click or drag, a right press opens the menu, and any
        /// other button is left unhandled.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e) {
            base.OnPointerPressed(e);
            if (Bounds.Width < 1) return;
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsLeftButtonPressed) {
                _down = e.GetPosition(this);
                _dragged = false;
                // Capture keeps the move and release events coming to the map when the pointer
                // leaves it during a drag.
                e.Pointer.Capture(this);
            } else if (point.Properties.IsRightButtonPressed) Menu(World(e.GetPosition(this)));
            else return;
            e.Handled = true;
        }

        // A click without a drag toggles a ground.
        protected override void OnPointerReleased(PointerReleasedEventArgs e) {
            base.OnPointerReleased(e);
            // A release after no drag toggles at the press point, not the release point.
            if (_down is { } down && !_dragged) owner.Toggle(World(down), Tolerance);
            _down = null;
            _dragged = false;
            e.Pointer.Capture(null);
            Cursor = Cursor.Default;
            e.Handled = true;
        }

        // The right-button menu: add, remove, or clear.
        private void Menu(Point2 at) {
            // The hit is taken when the menu opens; "Remove this ground" removes that index.
            var hit = owner.HitGround(at, Tolerance);
            var items = new List<MenuItem>();
            if (hit >= 0) {
                var remove = new MenuItem { Header = "Remove this ground" };
                remove.Click += (_, _) => owner.RemoveGround(hit);
                items.Add(remove);
            } else {
                var add = new MenuItem { Header = owner.PadAt(at) is not null ? "Ground this pad" : "Add a ground here" };
                // Toggle tests the hit again at click time, with the same point and tolerance.
                add.Click += (_, _) => owner.Toggle(at, Tolerance);
                items.Add(add);
            }
            var undo = new MenuItem { Header = "Remove the last ground", IsEnabled = owner.Posts.Count > 0 };
            // When Posts is empty this passes -1, which RemoveGround ignores; the item is disabled
            // in that case anyway.
            undo.Click += (_, _) => owner.RemoveGround(owner.Posts.Count - 1);
            var clear = new MenuItem { Header = "Remove all the grounds", IsEnabled = owner.Posts.Count > 0 };
            clear.Click += (_, _) => owner.ClearGrounds();
            items.Add(undo);
            items.Add(clear);
            new ContextMenu { ItemsSource = items }.Open(this);
        }
    }
}
