/*
 * A dialog for placing a design module on an imported host board. It takes an X, Y offset and a
 * counter-clockwise turn in degrees, and shows the result on a live map. Editing any text box
 * calls ReMap, which passes the parsed numbers to Map.Place. Map.Place rotates and shifts the
 * module outline, and Map then redraws it over the host. A click on the map turns the pixel back
 * into host coordinates, and the click handler works out the origin that puts the module's centre
 * there. OK closes the dialog only when all three fields parse, so callers should read X, Y,
 * Rotation and Simplified only once Result is Ok.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using AntennaCore.Geometry;
using AntennaCore.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AntennaDesigner;

/// <summary>Where the module sits on a host board. Coordinates are the host's own (the mm of the file), angle in
/// the KiCad way (degrees, counter-clockwise).</summary>
public sealed class HostBoardWindow : Window
{
    public enum Outcome
    {
        Cancel,
        Ok
    }

    private readonly TextBox _x;
    private readonly TextBox _y;
    private readonly TextBox _rot;
    private readonly CheckBox _simplified;
    private readonly Map _map;

    /// <summary>
    /// Starts as Cancel, the enum's default, so any close other than the OK button reports Cancel.
    /// </summary>
    public Outcome Result { get; private set; }
    public string X => Text(_x);
    public string Y => Text(_y);
    public string Rotation => Text(_rot);
    public bool Simplified => _simplified.IsChecked == true;

    /// <summary>
    /// Trims the text and turns a decimal comma into a point, so "12,5" parses as 12.5 under the
    /// invariant culture. A null text becomes an empty string.
    /// </summary>
    private static string Text(TextBox t) => (t.Text ?? "").Trim().Replace(',', '.');

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros, so 3.14159 becomes "3.1416" and 2.0
    /// becomes "2".
    /// </summary>
    private static string F(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for text that does not parse. NumberStyles.Float accepts a sign, a decimal
    /// point and an exponent, but not thousands separators.
    /// </summary>
    private static double? Num(TextBox t) =>
        double.TryParse(Text(t), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    public HostBoardWindow(HostBoard host,
        IReadOnlyList<IReadOnlyList<Point2>> hostOutline,
        IReadOnlyList<IReadOnlyList<Point2>> hostCopper,
        IReadOnlyList<IReadOnlyList<Point2>> module,
        string summary)
    {
        DialogKit.Dialog(this, "Mount on a host board", 560, true);
        CanResize = false;
        _x = new TextBox { Text = host.X, Width = 90, Padding = new Thickness(2) };
        _y = new TextBox { Text = host.Y, Width = 90, Padding = new Thickness(2) };
        _rot = new TextBox { Text = host.Rotation, Width = 70, Padding = new Thickness(2) };
        foreach (var t in new[] { _x, _y, _rot })
            ToolTip.SetTip(t, "Where the 0, 0 of the design (the module) is on the host board, in the host's " +
                "coordinates as imported (mm), and how far the module is turned on it (degrees, counter-clockwise). " +
                "A click on the map puts the middle of the module there.");
        _simplified = new CheckBox
        {
            Content = "Simplified: without the traces of the host over its ground, one via in each 3 mm square",
            IsChecked = host.Simplified,
            Margin = new Thickness(0, 8, 0, 0)
        };
        ToolTip.SetTip(_simplified, "The traces of the host over its ground change the tuning little but " +
            "cost many mesh lines: they are left out. Its planes, the pads the module is soldered to and " +
            "copper away from the ground (an antenna of the host) stay. Untick it to simulate all the copper " +
            "of the host (slower).");

        _map = new Map(hostOutline, hostCopper, module) { Height = 260, Margin = new Thickness(0, 8, 0, 0) };
        // The click point is in host coordinates. The module's centre is rotated by the current
        // angle to get its offset from the module origin, and that offset is subtracted from the
        // click. Example: centre (10, 0) at 90° gives offset (0, 10), so a click at (50, 50) sets
        // X = 50 and Y = 40. A turn that does not parse counts as 0.
        _map.Clicked += at =>
        {
            // A module with no points has no centre, so the click is ignored.
            if (_map.ModuleCentre is not { } c) return;
            var a = (Num(_rot) ?? 0) * Math.PI / 180;
            var offX = c.X * Math.Cos(a) - c.Y * Math.Sin(a);
            var offY = c.X * Math.Sin(a) + c.Y * Math.Cos(a);
            _x.Text = F(at.X - offX);
            _y.Text = F(at.Y - offY);
        };

        // Writing _x or _y from the click handler also fires TextChanged, which redraws the
        // preview. A field that does not parse removes the module from the map.
        foreach (var t in new[] { _x, _y, _rot })
            t.TextChanged += (_, _) => ReMap();
        // Draws the host's stored placement before the user edits anything.
        ReMap();

        var grid = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        grid.Children.Add(new TextBlock { Text = "Module's 0, 0 at X", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        grid.Children.Add(_x);
        grid.Children.Add(new TextBlock { Text = "Y", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        grid.Children.Add(_y);
        grid.Children.Add(new TextBlock { Text = "mm, turned", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        grid.Children.Add(_rot);
        grid.Children.Add(new TextBlock { Text = "°", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

        var ok = new Button { Content = "OK", IsDefault = true, Padding = new Thickness(18, 3) };
        ok.Click += async (_, _) =>
        {
            // Only OK checks the fields; Cancel closes whatever they hold.
            if (Num(_x) is null || Num(_y) is null || Num(_rot) is null)
            {
                await ObnoTec.Dialogs.Show(this, "X, Y and the turn must be numbers.", Title,
                    ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Warning);
                return;
            }
            // Result is set before Close so that the caller sees Ok once the dialog returns.
            Result = Outcome.Ok;
            Close(true);
        };
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(DialogKit.CancelButton(this, "Cancel", new Thickness(14, 3), new Thickness(8, 0, 0, 0)));

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        bottom.Children.Add(buttons);

        var body = new StackPanel { Margin = new Thickness(14) };
        body.Children.Add(new TextBlock { Text = summary, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        body.Children.Add(grid);
        body.Children.Add(_map);
        body.Children.Add(new TextBlock
        {
            Text = "The module is soldered where its bottom copper overlaps the host's top copper. Keep the host's " +
                "copper away from under the antenna, as on the real board.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 0)
        });
        body.Children.Add(_simplified);
        body.Children.Add(bottom);
        Content = body;
    }

    private void ReMap() => _map.Place(Num(_x), Num(_y), Num(_rot));

    /// <summary>The host at real size next to the module where it would sit, on a click of it and updated as the
    /// numbers change. A click moves the middle of the module to where it is clicked, keeping the angle.</summary>
    private sealed class Map : Control
    {
        private readonly IReadOnlyList<IReadOnlyList<Point2>> _host;
        private readonly IReadOnlyList<IReadOnlyList<Point2>> _copper;
        private readonly IReadOnlyList<IReadOnlyList<Point2>> _module;
        private List<List<Point2>> _placed = new();
        private Bounds? _view;

        public event Action<Point2>? Clicked;

        /// <summary>
        /// The middle of the bounding box of all module points, in module coordinates. It is null
        /// when the module has no points.
        /// </summary>
        public Point2? ModuleCentre { get; }

        public Map(IReadOnlyList<IReadOnlyList<Point2>> host, IReadOnlyList<IReadOnlyList<Point2>> copper,
            IReadOnlyList<IReadOnlyList<Point2>> module)
        {
            _host = host;
            _copper = copper;
            _module = module;
            var all = module.SelectMany(p => p).ToList();
            if (all.Count > 0)
            {
                var b = AntennaCore.Geometry.Bounds.Of(all);
                ModuleCentre = new Point2((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2);
            }
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Cross);
            ClipToBounds = true;
        }

        public void Place(double? x, double? y, double? deg)
        {
            // If any value is missing, the placed outline is cleared, so the map shows only the
            // host.
            if (x is not { } px || y is not { } py || deg is not { } a)
            {
                _placed = new List<List<Point2>>();
                InvalidateVisual();
                return;
            }
            var c = a * Math.PI / 180;
            var cos = Math.Cos(c);
            var sin = Math.Sin(c);
            // Rotates each point counter-clockwise about the module origin, then moves it to (px,
            // py). This is the same rotation the click handler uses. Example: point (1, 0) at 90°
            // with origin (5, 5) lands at (5, 6).
            _placed = _module.Select(poly => poly.Select(
                p => new Point2(px + p.X * cos - p.Y * sin, py + p.X * sin + p.Y * cos)).ToList()).ToList();
            InvalidateVisual();
        }

        /// <summary>
        /// Fits the host and the placed module into the control with 8 px padding, using one scale
        /// for both axes so shapes keep their proportions. It records the fitted box in _view as a
        /// side effect. The Y origin adds MaxY times the scale so that the top of the box maps to
        /// the upper edge. Width and height have a floor of 1e-6, which avoids dividing by zero for
        /// a flat or single-point box.
        /// </summary>
        private (double Scale, double Ox, double Oy) Frame()
        {
            var pts = _host.SelectMany(p => p).Concat(_placed.SelectMany(p => p)).ToList();
            if (pts.Count == 0) return (1, 0, 0);
            var b = AntennaCore.Geometry.Bounds.Of(pts);
            const double pad = 8;
            var w = Math.Max(1e-6, b.Width);
            var h = Math.Max(1e-6, b.Height);
            // This can be zero or negative when the control is smaller than the padding;
            // OnPointerPressed rejects that case.
            var scale = Math.Min((Bounds.Width - 2 * pad) / w, (Bounds.Height - 2 * pad) / h);
            _view = b;
            return (scale, (Bounds.Width - w * scale) / 2 - b.MinX * scale,
                (Bounds.Height - h * scale) / 2 + b.MaxY * scale);
        }

        public override void Render(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray), new Rect(Bounds.Size));
            var (scale, ox, oy) = Frame();
            // Y is flipped because host coordinates grow upward, while screen coordinates grow
            // downward.
            Point Map(Point2 q) => new Point(ox + q.X * scale, oy - q.Y * scale);
            // The host at its real size: boundary, then its copper, under the module drawn on top.
            DrawPolys(dc, _host, GeometryView.HostBoardBrush, GeometryView.HostBoardPen, Map);
            DrawPolys(dc, _copper, GeometryView.HostCopperBrush, null, Map);
            DrawPolys(dc, _placed, GeometryView.BoardBrush,
                new Pen(new SolidColorBrush(Color.FromRgb(27, 94, 32), 1), 1.5), Map);
        }

        protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var (scale, ox, oy) = Frame();
            // _view stays null until a frame has had points to fit. Without that, or with no
            // usable scale, a click has nothing to map to.
            if (_view is null || scale <= 0) return;
            var p = e.GetPosition(this);
            // The inverse of Render's Map function. Frame is recomputed here from the same state,
            // so the click lines up with what was drawn.
            Clicked?.Invoke(new Point2((p.X - ox) / scale, (oy - p.Y) / scale));
        }

        private static void DrawPolys(DrawingContext dc, IEnumerable<IReadOnlyList<Point2>> polys, IBrush brush, IPen? pen,
            Func<Point2, Point> map)
        {
            // Outlines with fewer than three points are skipped. Each remaining one is drawn as a
            // closed, filled figure.
            foreach (var poly in polys.Where(p => p.Count >= 3))
            {
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    c.BeginFigure(map(poly[0]), true);
                    for (var i = 1; i < poly.Count; i++) c.LineTo(map(poly[i]));
                    c.EndFigure(true);
                }
                dc.DrawGeometry(brush, pen, g);
            }
        }
    }
}
