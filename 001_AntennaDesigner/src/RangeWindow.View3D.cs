using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AntennaCore.Terrain;
using ObnoTec;

namespace AntennaDesigner;

/// <summary>
/// The map and the line: two specific points on the ground under Copernicus elevation tiles
/// (Copernicus DEM GLO-30, © DLR/Airbus/EU/ESA), their relief drawn to scale, and the terrain-aware link:
/// the height profile between them with the line of sight and the 60 % Fresnel zone, the buildings as
/// obstacles, the losses (free space plus what the hills add, Bullington) and the received power against what
/// the receiver needs. Clicking the map sets A then B; the folder of the tiles and the points are remembered.
/// </summary>
public sealed partial class RangeWindow
{
    /// <summary>
    /// The relief, the coverage, the heights and every pixel conversion use these sizes. The map
    /// panel and the 564 px grid column are written out to match them.
    /// </summary>
    private const int MapW = 560;
    private const int MapH = 420;
    private DemFolder? _dem;
    /// <summary>
    /// True while the folder is being read. The map, the link and the coverage wait for it.
    /// </summary>
    private bool _demLoading;
    private double _pathFlat;
    private readonly CheckBox _buildings = new() { Content = "Buildings", VerticalAlignment = VerticalAlignment.Center };
    private string _buildingsValue = "";
    private string _buildingsTip = "";
    /// <summary>
    /// Three height bands: under 15 m, 15 to 50 m, and 50 m and over.
    /// </summary>
    private readonly Avalonia.Controls.Shapes.Path[] _bldPaths =
    {
        BuildingPath(Color.FromArgb(150, 230, 176, 110)),
        BuildingPath(Color.FromArgb(165, 208, 106, 74)),
        BuildingPath(Color.FromArgb(185, 142, 44, 126)),
    };
    /// <summary>
    /// The view the building shapes were drawn for, so FitImages can move them.
    /// </summary>
    private (double lat, double lon, double mpp) _bldView;
    private int _bldStamp;
    private BuildingSet? _bldSet;
    /// <summary>
    /// The view _bldSet was read for. The 3D view uses the set only when this matches its own view.
    /// </summary>
    private (double lat, double lon, double mpp) _bldSetView;
    private readonly TextBlock _demText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _aBox = new() { Width = 210, Watermark = "lat, lon (e.g. 59.9139, 10.7522)" };
    private readonly TextBox _bBox = new() { Width = 210, Watermark = "lat, lon" };
    /// <summary>
    /// A map click sets A, then B, then A again.
    /// </summary>
    private bool _clickSetsB;
    private readonly Image _map = new() { Width = MapW, Height = MapH, Stretch = Stretch.Fill };
    private readonly Canvas _marks = new() { Width = MapW, Height = MapH, IsHitTestVisible = false };
    private readonly TextBlock _mapNote = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
    private double _viewLat;
    private double _viewLon;
    /// <summary>
    /// Metres per pixel, the same on both axes. The wheel keeps it within 0.1 to 40000.
    /// </summary>
    private double _mPerPx;
    private bool _haveView;
    /// <summary>
    /// Bumped by every RenderMap. Relief and picture results of an older view are dropped against
    /// it.
    /// </summary>
    private int _renderStamp;
    private readonly Terrain3DView _terrain3D = new();
    private readonly ComboBox _mapLayer = new() { MinWidth = 110 };
    /// <summary>
    /// Cancels the picture download of the previous view.
    /// </summary>
    private CancellationTokenSource? _tilesCancel;
    /// <summary>
    /// Bumped by every OpenDem, so only the last chosen folder is kept.
    /// </summary>
    private int _demStamp;
    private (double lat, double lon, double mpp) _mapImageView;
    private (double lat, double lon, double mpp) _coverImageView;
    /// <summary>
    /// One height per map pixel, NaN where no tile covers it.
    /// </summary>
    private double[]? _mapHeights;
    /// <summary>
    /// BGRA bytes of the picture on screen, relief or photo; the 3D view takes its colours from
    /// them.
    /// </summary>
    private byte[]? _mapPixels;
    /// <summary>
    /// lo and hi are the height range of the relief's colour ramp, which the 3D view gets too.
    /// </summary>
    private (double lat, double lon, double mpp, double lo, double hi) _mapView;

    private Control BuildTerrainTab()
    {
        var panel = new DockPanel { Margin = new Thickness(0, 8, 12, 12) };

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var pick = new Button { Content = "Elevation tiles..." };
        ToolTip.SetTip(pick, "Choose one tile file (GeoTIFF, or a .tar / .tar.gz archive as downloaded): every " +
            "tile in the same folder and its subfolders is read.");
        pick.Click += async (_, _) =>
        {
            var file = await Dialogs.OpenFile(this,
                "One elevation tile (the other tiles of its folder are read too)",
                "Elevation tiles (*.tif;*.tiff;*.tar;*.gz;*.tgz)|*.tif;*.tiff;*.tar;*.gz;*.tgz|All files|*.*",
                _settings.DemFolder == "" ? null : _settings.DemFolder);
            // Only the folder is kept. The chosen file just points at it, and cancelling the
            // dialog changes nothing.
            if (file is null || System.IO.Path.GetDirectoryName(file) is not { } folder) return;
            _settings.DemFolder = folder;
            _settings.Save();
            OpenDem();
        };
        var how = new Button { Content = "How to get the tiles", Margin = new Thickness(8, 0, 8, 0) };
        how.Click += async (_, _) => await Dialogs.Show(this,
            "The program reads Copernicus DEM GLO-30, 30 m elevations of the whole Earth, free for any use " +
            "(© DLR e.V. 2010-2014 and © Airbus Defence and Space GmbH 2014-2018, provided under COPERNICUS by " +
            "the European Union and ESA).\n\n" +
            "1. Create a free account on the Copernicus Data Space Ecosystem (dataspace.copernicus.eu).\n" +
            "2. In the Copernicus Browser (browser.dataspace.copernicus.eu), search for \"Copernicus DEM GLO-30\", " +
            "draw the area of your link and download its tiles (one tile is 1° × 1°, about 111 km north-south). " +
            "A tile comes as a .tar archive: keep it as it is, or extract it.\n" +
            "3. Put the tiles in one folder and choose one of them with Elevation tiles...: the others of the folder are read too.\n\n" +
            "Also read: a .tar.gz of OpenTopography (opentopography.org, Copernicus GLO-30, output GeoTIFF), and " +
            "GeoTIFF tiles of other DEMs (SRTM...) in latitude and longitude.\n\n" +
            "The program says which tile is missing when a point has no height.",
            "Elevation tiles", MsgButtons.OK, MsgIcon.Info);
        DockPanel.SetDock(pick, Dock.Left);
        DockPanel.SetDock(how, Dock.Left);
        top.Children.Add(pick);
        top.Children.Add(how);
        top.Children.Add(_demText);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);

        // The two positions, the map layer and the buildings.
        var points = new WrapPanel { ItemSpacing = 8, LineSpacing = 4, Margin = new Thickness(0, 0, 0, 6) };
        points.Children.Add(new TextBlock { Text = "A (this antenna)", VerticalAlignment = VerticalAlignment.Center });
        points.Children.Add(_aBox);
        // Unreadable coordinates give null, and the button then does nothing.
        points.Children.Add(MapsButton("↗", "A in Google Maps (roads, names, satellite)", () => Parse(_aBox.Text) is var p && p != null ? PlaceUrl((p.Value.Item1, p.Value.Item2)) : null));
        points.Children.Add(new TextBlock { Text = "B (gateway)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        points.Children.Add(_bBox);
        points.Children.Add(MapsButton("↗", "B in Google Maps (roads, names, satellite)", () => Parse(_bBox.Text) is var p && p != null ? PlaceUrl((p.Value.Item1, p.Value.Item2)) : null));
        var fit = new Button { Content = "Fit A and B" };
        fit.Click += (_, _) => { FitView(); RenderMap(); };
        points.Children.Add(fit);
        points.Children.Add(new TextBlock { Text = "Map", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        _mapLayer.ItemsSource = new[] { "Relief", MapTiles.Satellite.Name, MapTiles.Streets.Name };
        // RenderMap and LoadPicture match the layers by the strings "Satellite" and "Streets", so
        // the MapTiles layer names must read exactly so. Any other saved value falls back to
        // Satellite.
        _mapLayer.SelectedItem = _settings.RangeMap is "Relief" or "Satellite" or "Streets" ? _settings.RangeMap : "Satellite";
        _mapLayer.SelectionChanged += (_, _) => { _settings.RangeMap = (_mapLayer.SelectedItem as string) ?? "Relief"; _settings.Save(); RenderMap(); };
        ToolTip.SetTip(_mapLayer, "The picture under the coverage: the relief drawn from the elevation tiles, the satellite picture (Sentinel-2) or the streets (OpenStreetMap). Satellite and Streets need the internet the first time an area is seen.");
        points.Children.Add(_mapLayer);

        // Where the buildings are: OpenStreetMap (© OpenStreetMap contributors), read along the path when the link
        // is computed, and for the map once the view is at most 3 km across.
        _buildings.IsChecked = _settings.RangeBuildings;
        // The setting changes the overlay, the link and the coverage, so all three are redone.
        _buildings.IsCheckedChanged += (_, _) =>
        {
            _settings.RangeBuildings = _buildings.IsChecked == true;
            _settings.Save();
            ShowBuildingOverlay();
            UpdateTerrain();
            ScheduleCoverage();
        };
        ToolTip.SetTip(_buildings, "The buildings of OpenStreetMap along the path are obstacles, at their height " +
            "(their floors when the height is not given, else 9 m). Needs the internet the first time; the path may be " +
            "15 km at most. The elevation tiles alone carry buildings only as 30 m blurs.");
        points.Children.Add(_buildings);
        points.Children.Add(MapsButton("Google Maps", "The area of the map in Google Maps (terrain)", () => _haveView ? AreaUrl() : null));
        DockPanel.SetDock(points, Dock.Top);
        panel.Children.Add(points);
        ToolTip.SetTip(_aBox, "Where this antenna is: latitude, longitude (paste them from Google Maps: right click on " +
            "a place, then the coordinates). A click on the map sets A first, then B.");
        ToolTip.SetTip(_bBox, "Where the gateway is: latitude, longitude. A click on the map sets A first, then B.");
        ToolTip.SetTip(fit, "Zooms and moves the map so that A and B are both in view.");
        _aBox.Text = _settings.RangeA;
        _bBox.Text = _settings.RangeB;
        foreach (var box in new[] { _aBox, _bBox })
        {
            // Leaving a box or pressing Enter refits the view to the points.
            box.LostFocus += (_, _) => PointsChanged(true);
            box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) PointsChanged(true); };
        }

        // The verdict of the link, at the bottom.
        var verdictPanel = new StackPanel();
        var verdictContent = new StackPanel();
        verdictContent.Children.Add(_verdictText);
        verdictContent.Children.Add(_tiles);
        _verdict.Child = verdictContent;
        verdictPanel.Children.Add(_verdict);
        DockPanel.SetDock(verdictPanel, Dock.Bottom);
        panel.Children.Add(verdictPanel);

        // 564 leaves room for the 560 px map and its border.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions($"564,*") };
        var left = new StackPanel();
        left.Children.Add(CoverageBar());
        // The map: the relief or the picture, the coverage over it, the buildings, the marks on top.
        var mapStack = new Panel
        {
            Width = 560, Height = 420, ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(228, 228, 228)),
        };
        mapStack.Children.Add(_map);
        mapStack.Children.Add(_coverImage);
        foreach (var bp in _bldPaths) mapStack.Children.Add(bp);
        mapStack.Children.Add(_marks);
        ToolTip.SetTip(mapStack, "Click to place A, then B. Wheel: zoom towards the mouse.");
        mapStack.PointerPressed += MapClicked;
        mapStack.PointerWheelChanged += (_, e) =>
        {
            if (!_haveView) return;
            var p = e.GetPosition(mapStack);
            // The zoom keeps the point under the mouse in place: the new centre is worked back
            // from it. The factor is 0.7 per notch, for example 100 m/px becomes 70 when zooming
            // in. The latitude clamp keeps the cosine well away from zero.
            var under = PixelToGeo(p.X, p.Y);                  // the point under the mouse stays under it
            _mPerPx = Math.Clamp(_mPerPx * (e.Delta.Y > 0 ? 0.7 : 1 / 0.7), 0.1, 40000);
            _viewLat = Math.Clamp(under.lat + (p.Y - MapH / 2) * _mPerPx / 111195, -80, 80);
            // This uses the new centre's latitude, as PixelToGeo does.
            _viewLon = Math.Clamp(under.lon - (p.X - MapW / 2) * _mPerPx / (111195 * Math.Cos(_viewLat * Math.PI / 180)), -180, 180);
            e.Handled = true;
            RenderMap();
        };
        left.Children.Add(new Border { Child = mapStack, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) });
        left.Children.Add(_coverNote);
        left.Children.Add(_mapNote);
        split.Children.Add(left);

        // The same link, as the profile between A and B and as the area in 3D.
        var views = new TabControl();

        var profileTab = new DockPanel();
        DockPanel.SetDock(_profileReadout, Dock.Top);
        profileTab.Children.Add(_profileReadout);
        profileTab.Children.Add(_profilePlot);
        ToolTip.SetTip(_profilePlot, "The ground between A and B with the line of sight and 60 % of the " +
            "first Fresnel zone. Click to read a point and see it on the map. Wheel: zoom, drag: move, " +
            "double-click: show everything.");
        // The profile's x axis is in km.
        OnPlotClick(_profilePlot, km => { _probeKm = km; ShowProfileMark(); });
        views.Items.Add(new TabItem { Header = "Profile", Content = profileTab });
        views.Items.Add(new TabItem { Header = "3D", Content = _terrain3D });
        ToolTip.SetTip(_terrain3D,
            "The area in 3D, with A and B and the line between the antennas. Drag to turn, wheel to zoom, double-click to reset.");
        Grid.SetColumn(views, 1);
        split.Children.Add(views);
        panel.Children.Add(split);

        _profilePlot.Plot.Axes.Bottom.Label.Text = "Distance from A (km)";
        _profilePlot.Plot.Axes.Left.Label.Text = "Height above sea level (m)";

        // Reads the tiles, then PointsChanged fits the view and draws the map and the link.
        OpenDem();
        return panel;
    }

    /// <summary>A button that opens the address it is given in the browser, when there is one.</summary>
    private static Button MapsButton(string text, string tip, Func<string?> url)
    {
        var b = new Button { Content = text, Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => { if (url() is { } u) Dialogs.OpenPath(u); };
        return b;
    }

    /// <summary>A point in Google Maps.</summary>
    private static string PlaceUrl((double lat, double lon) p) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"https://www.google.com/maps/search/?api=1&query={p.lat:0.000000},{p.lon:0.000000}");

    /// <summary>The area of the map in Google Maps, in its terrain view.</summary>
    private string AreaUrl()
    {
        // The Web Mercator zoom whose metres per pixel come closest to the map's.
        double zoom = Math.Clamp(Math.Floor(Math.Log2(156543.03 * Math.Cos(_viewLat * Math.PI / 180) / _mPerPx)), 3, 20);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"https://www.google.com/maps/@?api=1&map_action=map&center={_viewLat:0.000000},{_viewLon:0.000000}&zoom={zoom:0}&basemap=terrain");
    }

    // --- 3D view and the buildings on the map ---

    /// <summary>
    /// Hands the drawn map to the 3D view: its heights, its colours with the coverage over them, A and B, and the
    /// buildings in view.
    /// </summary>
    private void Update3D()
    {
        // Without a drawn map the 3D view is emptied.
        if (!_haveView || _mapHeights is null || _mapPixels is null) { _terrain3D.SetTerrain(null); return; }
        var view = _mapView;

        // The coverage over the map colours, when it was computed for this view.
        var covered = _coverPixels is not null && _coverImage.Source is not null && _coverView == (view.lat, view.lon, view.mpp);
        var pixels = new uint[MapW * MapH];
        for (int i = 0; i < pixels.Length; i++)
        {
            int o = 4 * i;
            // The bytes are BGRA. Each uint ends up as 0xAARRGGBB: byte 0 goes to the low byte and
            // byte 2 to bits 16–23.
            uint r0 = _mapPixels[o], g0 = _mapPixels[o + 1], b0 = _mapPixels[o + 2];
            // Where the coverage has a colour, it is mixed 60 % coverage over 40 % map.
            if (covered && _coverPixels![o + 3] != 0)
            {
                r0 = (uint)(_coverPixels[o] * 0.6 + r0 * 0.4);
                g0 = (uint)(_coverPixels[o + 1] * 0.6 + g0 * 0.4);
                b0 = (uint)(_coverPixels[o + 2] * 0.6 + b0 * 0.4);
            }
            pixels[i] = 0xFF000000 | (b0 << 16) | (g0 << 8) | r0;
        }

        // A and B on the ground, so the 3D shows where they stand (each one's antenna above it).
        var ends = new List<TerrainEnd>();   // an end off the view is dropped: it would draw at the edge
        double mLat = 111195, mLon = 111195 * Math.Cos(view.lat * Math.PI / 180);
        foreach (var (text, name, heightBox, color) in new[] { (_aBox.Text, "A", "H1", "#1F6FD1"), (_bBox.Text, "B", "H2", "#D03A30") })
        {
            if (Parse(text) is not { } p) continue;
            double x = MapW / 2.0 + (p.lon - view.lon) * mLon / view.mpp;
            double y = MapH / 2.0 - (p.lat - view.lat) * mLat / view.mpp;
            // An end outside the map is left out rather than pinned to the edge.
            if (x < 0 || x > MapW - 1 || y < 0 || y > MapH - 1) continue;
            // The checks above keep the rounded index inside the array. A missing height stands at
            // 0 m, like GroundOf.
            double ground = _mapHeights[(int)Math.Round(y) * MapW + (int)Math.Round(x)];
            // Before the form is ready the antennas stand 0 m above the ground.
            ends.Add(new TerrainEnd(name, x, y, double.IsNaN(ground) ? 0 : ground, _ready ? V(heightBox) : 0, Color.Parse(color)));
        }

        // The buildings read for this view.
        List<Footprint>? footprints = null;
        // The buildings are used only when they were read for this exact view.
        if (_bldSet is { } bset && _bldSetView == (view.lat, view.lon, view.mpp))
        {
            footprints = [];
            foreach (var b in bset.Items)
            {
                var px = new double[b.Lat.Length];
                var py = new double[b.Lat.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    px[i] = MapW / 2.0 + (b.Lon[i] - view.lon) * mLon / view.mpp;
                    py[i] = MapH / 2.0 - (b.Lat[i] - view.lat) * mLat / view.mpp;
                }
                // Only buildings on the drawn map.
                if (px.Max() < 0 || px.Min() > MapW - 1 || py.Max() < 0 || py.Min() > MapH - 1) continue;
                footprints.Add(new Footprint(px, py, b.HeightM));
            }
            // Largest first when many: the small ones are lost between the points of the surface anyway.
            if (footprints.Count > 5000)
                footprints = footprints.OrderByDescending(f => Math.Abs(f.X.Max() - f.X.Min()) * Math.Abs(f.Y.Max() - f.Y.Min())).Take(5000).ToList();
        }

        _terrain3D.SetTerrain(new TerrainScene(_mapHeights, MapW, MapH, view.mpp, view.lo, view.hi, pixels, ends, footprints));
    }

    /// <summary>The buildings of OpenStreetMap in the view, drawn on the map and in the 3D view, coloured by their height.</summary>
    private void ShowBuildingOverlay()
    {
        // Bumped before the early return, so a read still in flight for an older view is dropped.
        int stamp = ++_bldStamp;
        // Drawn on a map at most 3 km across.
        bool near = _haveView && MapW * _mPerPx <= 3000;
        _buildings.Content = _buildings.IsChecked == true && _haveView && !near
            ? "Buildings (zoom in to see)" : "Buildings";
        if (_buildings.IsChecked != true || !near)
        {
            foreach (var p in _bldPaths) p.Data = null;
            // The 3D view is redrawn only if it had buildings to lose.
            if (_bldSet is not null) { _bldSet = null; Update3D(); }
            return;
        }
        double vLat = _viewLat, vLon = _viewLon, mpp = _mPerPx;
        _ = Task.Run(() =>
        {
            double mLat = 111195, mLon = 111195 * Math.Cos(vLat * Math.PI / 180);
            double halfH = MapH * mpp / 2 / mLat, halfW = MapW * mpp / 2 / mLon;
            var set = OsmBuildings.InBox(vLat - halfH, vLon - halfW, vLat + halfH, vLon + halfW);
            // When nothing could be read, the last drawn buildings stay.
            if (set is null || stamp != _bldStamp) return;   // nothing read (no internet?) or moved: keep the last drawn
            Dispatcher.UIThread.Post(() =>
            {
                if (stamp != _bldStamp) return;
                // Three geometries, one per height band and fill colour.
                var geometries = new StreamGeometry[_bldPaths.Length];
                var contexts = new StreamGeometryContext[_bldPaths.Length];
                for (int t = 0; t < _bldPaths.Length; t++)
                {
                    geometries[t] = new StreamGeometry();
                    contexts[t] = geometries[t].Open();
                }
                foreach (var b in set.Items)
                {
                    // The same bands as _bldPaths: under 15 m, under 50 m, the rest.
                    int c = b.HeightM < 15 ? 0 : b.HeightM < 50 ? 1 : 2;
                    var pts = new Point[b.Lat.Length];
                    bool visible = false;
                    for (int i = 0; i < pts.Length; i++)
                    {
                        pts[i] = new Point(MapW / 2.0 + (b.Lon[i] - vLon) * mLon / mpp, MapH / 2.0 - (b.Lat[i] - vLat) * mLat / mpp);
                        // A 20 px slack draws the buildings that straddle the edge.
                        if (pts[i].X > -20 && pts[i].X < MapW + 20 && pts[i].Y > -20 && pts[i].Y < MapH + 20) visible = true;
                    }
                    if (!visible) continue;
                    contexts[c].BeginFigure(pts[0], true);
                    for (int i = 1; i < pts.Length; i++) contexts[c].LineTo(pts[i]);
                    contexts[c].EndFigure(true);
                }
                // Disposing each context finishes its geometry before it is shown.
                for (int t = 0; t < 3; t++)
                {
                    contexts[t].Dispose();
                    _bldPaths[t].Data = geometries[t];
                }
                // All three views are set to the view that was read: the shapes, the set and the
                // 3D check.
                _bldView = (vLat, vLon, mpp);
                _bldSet = set;
                _bldSetView = (vLat, vLon, mpp);
                FitImages();
                Update3D();
            });
        });
    }

    /// <summary>The shape of one height band of the buildings on the map.</summary>
    private static Avalonia.Controls.Shapes.Path BuildingPath(Color fill) => new()
    {
        Fill = new SolidColorBrush(fill),
        Stroke = new SolidColorBrush(Color.FromArgb(200, 64, 64, 64)),
        StrokeThickness = 0.5,
        IsHitTestVisible = false,
    };
}
