using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AntennaCore.OpenEms;

namespace AntennaDesigner;

/// <summary>Plan of the room: the stored coverage pattern with every obstacle drawn over it.</summary>
internal sealed class RoomTopView : ZoomPanControl
{
    /// <summary>
    /// Stored at construction and held for the control's lifetime.
    /// </summary>
    readonly RoomCoverage _coverage;

    public RoomTopView(RoomCoverage room) { _coverage = room; _markText = ""; }

    public void Mark((double X, double Y)? at, string text) { _mark = at; _markText = text; InvalidateVisual(); }

    public event Action<double, double>? PointClicked;
    RoomSetup? _setup; double[,]? _plane; PowerScale? _scale; Rect _area; (double X, double Y)? _mark; string _markText; double _z;

    public void Show(RoomSetup setup, double z, double[,]? plane, PowerScale? scale)
    {
        _setup = setup; _plane = plane; _scale = scale; _ = _coverage;
        _z = z;
        InvalidateVisual();
    }

    /// <summary>
    /// The smaller of the two axis scales fits the whole room, with 8 px spare on each side. A 416
    /// x 216 control and a 10 x 5 room give min(40, 40) = 40. The .001 floor keeps the scale
    /// positive while the control is still narrower than 16 px.
    /// </summary>
    protected override double FitScale() => _setup is null ? 1 : Math.Max(Math.Min((Bounds.Width - 16) / _setup.Width, (Bounds.Height - 16) / _setup.Depth), .001);

    /// <summary>
    /// Centres the room at scale k. With no setup the origin is the top-left corner.
    /// </summary>
    protected override Point CentredOrigin(double k) => _setup is null ? new() : new Point((Bounds.Width - _setup.Width * k) / 2, (Bounds.Height - _setup.Depth * k) / 2);

    protected override void OnPick(Point p)
    {
        // _area comes from the last Render, so a click is tested against the room as it was last
        // drawn. Clicks off the room are ignored.
        if (_setup is null || !_area.Contains(p)) return;
        // The point is given in room coordinates, not as a fraction of the screen.
        PointClicked?.Invoke((p.X - _area.X) / _area.Width * _setup.Width, (p.Y - _area.Y) / _area.Height * _setup.Depth);
    }

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        // Taken once into locals, so the null checks below hold for the whole draw.
        var setup = _setup; var data = _plane; var scale = _scale;
        if (setup is null || data is null || scale is null) return;

        var (k, origin) = View();
        // Kept for OnPick, which maps a click back through the same rectangle.
        _area = new(origin.X, origin.Y, setup.Width * k, setup.Depth * k);
        int nx = data.GetLength(0), ny = data.GetLength(1);
        // Column x runs across the width and row y down the depth. A 400 px area over 100 columns
        // gives 4 px cells.
        double cw = _area.Width / nx, ch = _area.Height / ny;
        // Each cell is drawn .6 px oversize so fractional cell edges leave no gaps between
        // neighbours.
        for (int x = 0; x < nx; x++)
            for (int y = 0; y < ny; y++)
                dc.FillRectangle(scale.Brush(data[x, y]), new Rect(_area.X + x * cw, _area.Y + y * ch, cw + .6, ch + .6));
        dc.DrawRectangle(new Pen(Brushes.Gray), _area);

        // setup.X and setup.Y are in room units, scaled onto the area like every other position.
        var antenna = new Point(_area.X + setup.X / setup.Width * _area.Width,
                              _area.Y + setup.Y / setup.Depth * _area.Height);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0xD8, 0x5A, 0x30)), new Pen(Brushes.White, 1.5), antenna, 5, 5);
        if (_mark is { } m)
        {
            // drawn larger, with a white ring, so it still reads against a bright or dark field
            var at = new Point(_area.X + m.X / setup.Width * _area.Width, _area.Y + m.Y / setup.Depth * _area.Height);
            RoomMarks.Draw(dc, at, _markText);
        }

        foreach (var ob in setup.Obstacles)
        {
            // square-edged, or an obstacle flush with the side of the room loses half of its width outside
            double x0 = Math.Max(ob.X - ob.SizeX / 2, 0), x1 = Math.Min(ob.X + ob.SizeX / 2, setup.Width);
            double y0 = Math.Max(ob.Y - ob.SizeY / 2, 0), y1 = Math.Min(ob.Y + ob.SizeY / 2, setup.Depth);
            var r = new Rect(_area.X + x0 / setup.Width * _area.Width, _area.Y + y0 / setup.Depth * _area.Height,
                             (x1 - x0) / setup.Width * _area.Width, (y1 - y0) / setup.Depth * _area.Height);

            // An obstacle is something between the lens (z 0) and the end of its own height. One above
            // that height blocks nothing that plane can see, so it is drawn faint instead of being
            // filled solid.
            bool blocks = _z <= ob.Height;
            IBrush? fill = blocks ? new SolidColorBrush(Colors.White, .35) : null;
            var pen = new Pen(Brushes.Black, 1.2, dashStyle: blocks ? null : new DashStyle(new[] { 4d, 3d }, 0));
            // The ellipse fills the clipped box. An ellipse at the room's edge is drawn inside
            // that box, not cut off.
            if (ob.Kind == ObstacleKind.Person) dc.DrawEllipse(fill, pen, r.Center, r.Width / 2, r.Height / 2);
            else dc.DrawRectangle(fill, pen, r);
        }
    }
}
