using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AntennaCore.Terrain;

namespace AntennaDesigner;

public sealed partial class RangeWindow
{
    // --- The map: clicks, view, drawing ---
    private void MapClicked(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (!_haveView || sender is not Avalonia.Visual v) return;
        var p = e.GetPosition(v);
        var (lat, lon) = PixelToGeo(p.X, p.Y);
        // The click alternates between A and B.
        if (!_clickSetsB) _aBox.Text = Format((lat, lon));
        else _bBox.Text = Format((lat, lon));
        _clickSetsB = !_clickSetsB;
        // The view is not refitted, so the map does not jump under the mouse.
        PointsChanged(fitView: false);
    }

    /// <summary>Reads the tiles of the chosen folder on the thread pool, then shows the points on them.</summary>
    private void OpenDem()
    {
        string folder = _settings.DemFolder;
        // A second choice made while the first is still reading wins.
        int stamp = ++_demStamp;
        _dem = null;
        _haveView = false;
        // Only a real folder is "loading"; without one the map is drawn at once on flat ground.
        _demLoading = folder != "";
        if (folder == "")
        {
            _demText.Text = "Click Elevation tiles... and choose a tile file.";
            // Without tiles the map still shows the points, on flat ground.
            PointsChanged(true);
            return;
        }
        _demText.Text = folder + ": reading the tiles...";
        _ = Task.Run(() =>
        {
            var dem = DemFolder.Open(folder);
            Dispatcher.UIThread.Post(() =>
            {
                if (stamp != _demStamp) return;
                _dem = dem;
                _demLoading = false;
                _demText.Text = folder + ": " + dem.Describe() + (dem.Problems.Count > 0 ? $" ({dem.Problems.Count} file(s) not read: {dem.Problems[0]})" : "");
                // Cleared again so that PointsChanged fits the view to the new tiles.
                _haveView = false;
                PointsChanged(true);
            });
        });
    }

    /// <summary>The folder of the tiles, what it holds and the tiles in use.</summary>
    private void ShowDemState()
    {
        // Skipped while a folder is loading, so this does not overwrite its "reading" note.
        if (_dem is not { } dem || _demLoading) return;
        var inUse = dem.InMemory();
        _demText.Text = _settings.DemFolder + ": " + dem.Describe()
            + (dem.Problems.Count > 0 ? $" ({dem.Problems.Count} file(s) not read: {dem.Problems[0]})" : "")
            + (inUse.Count > 0 ? " · in use: " + string.Join(", ", inUse.Select(DemName)) : "");
    }

    /// <summary>A tile's short name: its cell (as N59_00_E010_00) when the file name holds one, else the file name.</summary>
    private static string DemName(string entry)
    {
        // Backslashes are turned into slashes, so both separators work on every platform.
        var name = System.IO.Path.GetFileNameWithoutExtension(entry.Replace("\\", "/"));
        // For example "…N59_00_E010_00…" gives "N59_00_E010_00".
        var match = Regex.Match(name, @"[NS]\d{2}_00_[EW]\d{3}_00");
        return match.Success ? match.Value : name;
    }

    /// <summary>"lat, lon" as typed or pasted (also with a semicolon, or with decimal commas: "59,9139, 10,7522"), or null.</summary>
    private static (double lat, double lon)? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The semicolon becomes a space first, so commas, spaces, tabs and semicolons all separate
        // the two numbers.
        var parts = text.Replace(';', ' ').Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Four parts are read as two numbers with decimal commas: "59,9139, 10,7522" gives
        // "59.9139" and "10.7522".
        if (parts.Length == 4) parts = new[] { parts[0] + "." + parts[1], parts[2] + "." + parts[3] };
        if (parts.Length != 2) return null;
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) return null;
        // Written negated so that NaN, which TryParse accepts, fails too.
        if (!(Math.Abs(lat) <= 90) || !(Math.Abs(lon) <= 180)) return null;
        return (lat, lon);
    }

    /// <summary>
    /// Six decimals are about 0.11 m of latitude.
    /// </summary>
    private static string Format((double lat, double lon) p) =>
        string.Create(CultureInfo.InvariantCulture, $"{p.lat:0.000000}, {p.lon:0.000000}");

    /// <summary>Remembers the points, then redraws the map and recomputes the link.</summary>
    private void PointsChanged(bool fitView)
    {
        _settings.RangeA = _aBox.Text ?? "";
        _settings.RangeB = _bBox.Text ?? "";
        _settings.Save();
        // The view is also fitted when there is none yet, for example after new tiles.
        if (fitView || !_haveView) FitView();
        RenderMap();
        UpdateTerrain();
    }

    /// <summary>
    /// Centres the map on A and B (or the one placed, or the first tile, or central Europe) with a margin around
    /// them, at least 2 km across.
    /// </summary>
    private void FitView()
    {
        var a = Parse(_aBox.Text);
        var b = Parse(_bBox.Text);
        double south, north, west, east;
        if (a is { } pa && b is { } pb)
        {
            south = Math.Min(pa.lat, pb.lat);
            north = Math.Max(pa.lat, pb.lat);
            west = Math.Min(pa.lon, pb.lon);
            east = Math.Max(pa.lon, pb.lon);
        }
        else if ((a ?? b) is { } p)
        {
            south = north = p.lat;
            west = east = p.lon;
        }
        else if (_dem?.Sources is { Count: > 0 } sources)
        {
            var source = sources[0];
            south = source.South;
            north = source.North;
            west = source.West;
            east = source.East;
        }
        else
        {
            // The default view is 50° N 10° E, 2500 m/px: 1400 km across.
            _viewLat = 50;
            _viewLon = 10;
            _mPerPx = 2500;
            _haveView = true;
            return;
        }
        _viewLat = (south + north) / 2;
        _viewLon = (west + east) / 2;
        double height = (north - south) * 111195;
        double width = (east - west) * 111195 * Math.Cos(_viewLat * Math.PI / 180);
        // The points with 40 % around them, at least 2 km across (about 3.57 m/px). For A and B 10
        // km apart east–west: 10000 × 1.4 / 560 = 25 m/px.
        _mPerPx = Math.Max(Math.Max(width * 1.4 / MapW, height * 1.4 / MapH), 2000.0 / MapW);
        _haveView = true;
    }

    /// <summary>
    /// A flat projection around the view centre, using the cosine of its latitude everywhere.
    /// GeoToPixel is its exact inverse.
    /// </summary>
    private (double lat, double lon) PixelToGeo(double x, double y)
    {
        double mLat = 111195;
        double mLon = 111195 * Math.Cos(_viewLat * Math.PI / 180);
        return (_viewLat - (y - MapH / 2.0) * _mPerPx / mLat, _viewLon + (x - MapW / 2.0) * _mPerPx / mLon);
    }

    private Point GeoToPixel(double lat, double lon)
    {
        double mLat = 111195;
        double mLon = 111195 * Math.Cos(_viewLat * Math.PI / 180);
        return new Point(MapW / 2.0 + (lon - _viewLon) * mLon / _mPerPx, MapH / 2.0 - (lat - _viewLat) * mLat / _mPerPx);
    }

    /// <summary>
    /// Draws the relief of the view from the elevation tiles, shaded, on the thread pool, then the chosen picture
    /// over it.
    /// </summary>
    private void RenderMap()
    {
        // The marks, the buildings and the coverage follow the new view at once.
        DrawMarks();
        ShowBuildingOverlay();
        ScheduleCoverage();
        if (!_haveView || _demLoading) { _map.Source = null; _mapHeights = null; Update3D(); _mapNote.Text = _demLoading ? "" : "Type or paste a point (or choose elevation tiles) to see the map."; return; }
        var dem = _dem;
        int stamp = ++_renderStamp;
        double vLat = _viewLat, vLon = _viewLon, mpp = _mPerPx;
        // The last pictures, moved and scaled to the new view until the new ones are drawn.
        FitImages();
        _mapNote.Text = "Drawing the relief...";
        double halfHeight = MapH * mpp / 2 / 111195;
        double halfWidth = MapW * mpp / 2 / (111195 * Math.Cos(vLat * Math.PI / 180));
        int tilesInView = dem?.TilesIn(vLat - halfHeight, vLon - halfWidth, vLat + halfHeight, vLon + halfWidth) ?? 0;
        // Over more tiles than are read at once, no heights: the ground is taken flat.
        bool tooMany = tilesInView > 6;
        _ = Task.Run(() =>
        {
            var elevations = new double[MapW * MapH];
            double mLat = 111195, mLon = 111195 * Math.Cos(vLat * Math.PI / 180);
            // The height under every pixel, the rows in parallel.
            Parallel.For(0, MapH, j =>
            {
                for (int i = 0; i < MapW; i++)
                    elevations[j * MapW + i] = tooMany ? double.NaN : dem?.Height(vLat - (j - MapH / 2) * mpp / mLat, vLon + (i - MapW / 2) * mpp / mLon) ?? double.NaN;
            });
            var known = elevations.Where(z => !double.IsNaN(z)).ToArray();
            // lo never goes below sea level.
            double lo = known.Length > 0 ? Math.Max(0, known.Min()) : 0;      // the lowest height, not below sea level
            // hi is at least 20 m above lo, so the ramp never divides by a tiny span. With no
            // heights the span is 0–100 m.
            double hi = known.Length > 0 ? Math.Max(lo + 20, known.Max()) : 100;

            var px = new byte[MapW * MapH * 4];
            for (int j = 0; j < MapH; j++)
            for (int i = 0; i < MapW; i++)
            {
                double z = elevations[j * MapW + i];
                (double r, double g, double b) c;
                // Grey marks no height, and blue marks 0.5 m or lower.
                if (double.IsNaN(z)) c = (0.83, 0.83, 0.83);
                else if (z <= 0.5) c = (0.55, 0.72, 0.86);          // sea
                else
                {
                    c = Ramp((z - lo) / (hi - lo));
                    double zw = elevations[j * MapW + Math.Max(i - 1, 0)];
                    double ze = elevations[j * MapW + Math.Min(i + 1, MapW - 1)];
                    double zn = elevations[Math.Max(j - 1, 0) * MapW + i];
                    double zs = elevations[Math.Min(j + 1, MapH - 1) * MapW + i];
                    // Shading needs all four neighbours. Edge pixels reuse their own height for
                    // the missing side.
                    if (!double.IsNaN(zw + ze + zn + zs) && z > 0.5)
                    {
                        // Central differences: slopes in metres per metre.
                        double dzdx = (ze - zw) / (2 * mpp), dzdy = (zs - zn) / (2 * mpp);
                        const double cos45 = 0.7071;
                        // Light from the northwest: slopes facing it lighter, the others darker; flat ground keeps
                        // about its colour.
                        double lambert = (1 + (dzdx - dzdy) * cos45) / Math.Sqrt(1 + dzdx * dzdx + dzdy * dzdy) - 0.29;
                        double shade = Math.Clamp(0.62 + 0.55 * lambert, 0.35, 1.15);
                        c = (Math.Min(1, c.r * shade), Math.Min(1, c.g * shade), Math.Min(1, c.b * shade));
                    }
                }
                int o = (j * MapW + i) * 4;
                // BGRA byte order, opaque.
                px[o] = (byte)(c.b * 255); px[o + 1] = (byte)(c.g * 255); px[o + 2] = (byte)(c.r * 255); px[o + 3] = 0xFF;
            }

            // The tiles missing under the view, sampled every 20 pixels.
            var missing = new SortedSet<string>();
            // 28 × 21 sample points. The sorted set keeps each cell name once, in order.
            for (int j = 0; j < MapH; j += 20)
            for (int i = 0; i < MapW; i += 20)
            {
                double lat = vLat - (j - MapH / 2) * mpp / mLat;
                double lon = vLon + (i - MapW / 2) * mpp / mLon;
                if (dem is null || !dem.Covers(lat, lon)) missing.Add(DemFolder.CellLabel(lat, lon));
            }

            Dispatcher.UIThread.Post(ActionInMapCompleted);
            void ActionInMapCompleted()
            {
                if (stamp != _renderStamp) return;
                _mapHeights = elevations;
                _mapPixels = px;
                _mapView = (vLat, vLon, mpp, lo, hi);
                string? layer = _mapLayer.SelectedItem as string;
                // Only the relief is shown now. For Satellite and Streets the old picture stays,
                // moved by FitImages, until LoadPicture shows the new one or falls back to this
                // relief.
                if (layer is not ("Satellite" or "Streets")) { ShowMapImage(px, (vLat, vLon, mpp)); Update3D(); }
                double km = MapW * mpp / 1000;
                ShowDemState();
                string note = tooMany
                    ? $"{km:0.#} km across · wheel: zoom · zoom in for the relief: {tilesInView} elevation tiles are in view, 6 at most are read at once (the ground is taken flat at 0 m)"
                    : known.Length == 0
                        ? $"{km:0.#} km across · wheel: zoom · no elevation tile here: the ground is taken flat at 0 m"
                        : $"{km:0.#} km across · {lo:0}–{hi:0} m · wheel: zoom · heights © Copernicus DEM (DLR, Airbus, EU, ESA)"
                          + (missing.Count > 0 ? $" · no tile {string.Join(", ", missing.Take(3))}{(missing.Count > 3 ? "..." : "")}: ground at 0 m there" : "");
                _mapNote.Text = note;
                DrawMarks();
                // This gets the same stamp, so the picture of an older view is dropped too.
                LoadPicture(stamp, vLat, vLon, mpp, px, note);
            }
        });
    }

    /// <summary>The colour of a height: green low, then yellow, brown and white at the top (t from 0 to 1).</summary>
    private static (double r, double g, double b) Ramp(double t)
    {
        // For example t = 0.5 falls halfway between the stops at 0.35 and 0.65, giving about
        // (0.70, 0.64, 0.39).
        t = Math.Clamp(t, 0, 1);
        var stops = new[]
        {
            (T: 0.0, R: 0.4, G: 0.62, B: 0.34),
            (T: 0.35, R: 0.78, G: 0.8, B: 0.48),
            (T: 0.65, R: 0.62, G: 0.48, B: 0.3),
            (T: 1.0, R: 0.96, G: 0.96, B: 0.96),
        };
        for (int i = 1; i < stops.Length; i++)
        {
            if (t <= stops[i].T)
            {
                double f = (t - stops[i - 1].T) / (stops[i].T - stops[i - 1].T);
                return (stops[i - 1].R + (stops[i].R - stops[i - 1].R) * f,
                        stops[i - 1].G + (stops[i].G - stops[i - 1].G) * f,
                        stops[i - 1].B + (stops[i].B - stops[i - 1].B) * f);
            }
        }
        return (1, 1, 1);
    }

    /// <summary>A and B on the map, the line between them, and the point clicked on the profile.</summary>
    private void DrawMarks()
    {
        // Rebuilt from scratch on every call. Dots and labels are added last, so they sit over the
        // line and the ring.
        _marks.Children.Clear();
        if (!_haveView) return;
        var pointA = Parse(_aBox.Text);
        var pointB = Parse(_bBox.Text);
        if (pointA is { } pa && pointB is { } pb)
        {
            _marks.Children.Add(new Line
            {
                StartPoint = GeoToPixel(pa.lat, pa.lon),
                EndPoint = GeoToPixel(pb.lat, pb.lon),
                Stroke = Brushes.Black,
                StrokeThickness = 1.5,
                StrokeDashArray = new AvaloniaList<double> { 4, 3 },
            });
        }
        if (_probeGeo is { } probe)
        {
            var at = GeoToPixel(probe.lat, probe.lon);
            var ring = new Ellipse { Width = 14, Height = 14, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.Transparent };
            // Offset by half the size, so the ring is centred on the point.
            Canvas.SetLeft(ring, at.X - 7);
            Canvas.SetTop(ring, at.Y - 7);
            _marks.Children.Add(ring);
        }
        foreach (var (point, name, colour) in new[] { (pointA, "A", "#1F6FD1"), (pointB, "B", "#D03A30") })
        {
            if (point is not { } p) continue;
            var at = GeoToPixel(p.lat, p.lon);
            var dot = new Ellipse { Width = 12, Height = 12, Fill = Brush.Parse(colour), Stroke = Brushes.White, StrokeThickness = 2 };
            Canvas.SetLeft(dot, at.X - 6);
            Canvas.SetTop(dot, at.Y - 6);
            var label = new TextBlock
            {
                Text = name, FontWeight = FontWeight.Bold, Foreground = Brush.Parse(colour),
                Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), Padding = new Thickness(2, 0),
            };
            Canvas.SetLeft(label, at.X + 7);
            Canvas.SetTop(label, at.Y - 9);
            _marks.Children.Add(dot);
            _marks.Children.Add(label);
        }
    }

    /// <summary>Shows a drawn map picture, and remembers the view it was drawn for.</summary>
    private void ShowMapImage(byte[] px, (double lat, double lon, double mpp) view)
    {
        // Opaque, since the relief and the filled picture have no holes.
        var bitmap = new WriteableBitmap(new PixelSize(MapW, MapH), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var fb = bitmap.Lock())
            System.Runtime.InteropServices.Marshal.Copy(px, 0, fb.Address, px.Length);
        _map.Source = bitmap;
        _mapImageView = view;
        FitImages();
    }

    /// <summary>Moves and scales the pictures drawn for an earlier view onto the current one.</summary>
    private void FitImages()
    {
        foreach (var path in _bldPaths)
            path.RenderTransform = ViewTransform(_bldView, GeoToPixel, _mPerPx);
        _map.RenderTransform = ViewTransform(_mapImageView, GeoToPixel, _mPerPx);
        _coverImage.RenderTransform = ViewTransform(_coverImageView, GeoToPixel, _mPerPx);
    }

    /// <summary>
    /// The transform that puts a picture drawn for one view onto the current one: scaled by the ratio of the
    /// metres per pixel, moved by where its centre now is. Null when nothing was drawn or nothing moved.
    /// </summary>
    internal static Transform? ViewTransform((double lat, double lon, double mpp) drawn, Func<double, double, Point> toPixel, double mpp)
    {
        // mpp ≤ 0 is the default tuple: nothing was drawn for that picture yet.
        if (drawn.mpp <= 0) return null;
        var centre = toPixel(drawn.lat, drawn.lon);
        // For example a picture drawn at 20 m/px shown at 10 m/px is scaled by 2.
        double scale = drawn.mpp / mpp;
        double dx = centre.X - MapW / 2.0;
        double dy = centre.Y - MapH / 2.0;
        if (Math.Abs(scale - 1) < 1e-9 && Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6) return null;
        var group = new TransformGroup();
        // It is scaled about the picture's centre, Avalonia's default render origin, and then
        // moved by the offset of that centre.
        group.Children.Add(new ScaleTransform(scale, scale));
        group.Children.Add(new TranslateTransform(dx, dy));
        return group;
    }

    /// <summary>Puts the satellite or street picture over the relief; the relief stays where the picture has no tile.</summary>
    private void LoadPicture(int stamp, double vLat, double vLon, double mpp, byte[] relief, string note)
    {
        // The previous download is cancelled even when Relief is chosen, so a late picture cannot
        // cover the relief.
        _tilesCancel?.Cancel();
        string? source = _mapLayer.SelectedItem as string;
        MapTiles.Layer? layer = source switch
        {
            "Satellite" => MapTiles.Satellite,
            "Streets" => MapTiles.Streets,
            _ => null
        };
        if (layer is null) return;
        var cancel = _tilesCancel = new CancellationTokenSource();
        _mapNote.Text = $"Loading the {layer.Name.ToLowerInvariant()} picture... · {note}";
        _ = Task.Run(async () =>
        {
            try
            {
                var (image, missing) = await MapTiles.Render(layer, vLat, vLon, mpp, MapW, MapH, cancel.Token);
                var px = new byte[MapW * MapH * 4];
                // The tiles' bytes are copied into a buffer of the map's size before the gaps are
                // filled.
                Buffer.BlockCopy(image, 0, px, 0, px.Length);
                // Where the picture has no tile (offline, or outside the provider): the relief.
                int empty = 0;
                for (int i = 0; i < px.Length; i += 4)
                {
                    // Alpha 0 marks a pixel with no tile; it takes the relief.
                    if (px[i + 3] != 0) continue;
                    empty++;
                    px[i] = relief[i];
                    px[i + 1] = relief[i + 1];
                    px[i + 2] = relief[i + 2];
                    px[i + 3] = 0xFF;
                }
                Dispatcher.UIThread.Post(() =>
                {
                    // The picture is dropped if the view moved or a newer download started.
                    if (stamp != _renderStamp || cancel.IsCancellationRequested) return;
                    // When no tile came at all, the plain relief is shown with its own note.
                    if (empty == MapW * MapH)
                    {
                        ShowMapImage(relief, (vLat, vLon, mpp));
                        // _mapPixels follows what is shown, so the 3D colours match the map.
                        _mapPixels = relief;
                        Update3D();
                        _mapNote.Text = $"No {layer.Name.ToLowerInvariant()} picture (no internet?): the relief is shown. · {note}";
                        return;
                    }
                    ShowMapImage(px, (vLat, vLon, mpp));
                    _mapPixels = px;
                    Update3D();
                    _mapNote.Text = $"{note} · {layer.Credit}" + (missing > 0 ? $" · {missing} tile(s) of the picture not loaded" : "");
                });
            }
            catch (OperationCanceledException) { }
        });
    }
}

public sealed partial class RangeWindow
{
    /// <summary>A number, big, with its caption over it, in the verdict banner of the map tab.</summary>
    private void VerdictTile(string label, string value, string? tip = null)
    {
        // Built like Tile, but added to the map tab's verdict banner.
        var s = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        s.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)) });
        s.Children.Add(new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        if (tip is not null) ToolTip.SetTip(s, tip);
        _tiles.Children.Add(s);
    }
}
