/*
 * Computes and shows the terrain link between points A and B. UpdateTerrain reads the two
 * positions and builds a ground-height function, adding OpenStreetMap buildings when asked. It
 * samples and analyses the path on the thread pool, then posts the result to the UI thread, where
 * ShowProfile draws the profile, the verdict and the summary. A generation counter, _terrainStamp,
 * lets only the newest request reach the screen. ShowProfileMark puts the point clicked on the
 * profile onto the plot and the map, and is replayed after every redraw. WithBuildings and
 * GroundOf are height functions of latitude and longitude that RenderCoverage uses too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ScottPlot;
using ScottPlot.Avalonia;
using AntennaCore.Terrain;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace AntennaDesigner;

public sealed partial class RangeWindow
{
    // --- Link computation ---

    private readonly TextBlock _profileReadout = new()
    {
        Text = "Click the profile to see that point on the map.", Foreground = Brushes.Gray,
        Margin = new Thickness(0, 0, 0, 4), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };
    private IReadOnlyList<ProfilePoint>? _profile;
    private PathResult? _profileResult;
    /// <summary>
    /// Distance along the path, in km, of the last click on the profile; it survives recomputation,
    /// so ShowProfileMark can place the mark again on a new profile.
    /// </summary>
    private double? _probeKm;
    /// <summary>
    /// Map position of the profile sample nearest the click; DrawMarks rings it, and it is null
    /// whenever no mark is shown.
    /// </summary>
    private (double lat, double lon)? _probeGeo;
    private IPlottable? _profileMark;
    private readonly AvaPlot _profilePlot = new() { MinHeight = 300 };
    private readonly TextBlock _terrainSummary = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Generation number of the link computation: each request or reset increments it. A background
    /// result is dropped unless its captured copy still matches, so a slow older path never
    /// overwrites a newer one.
    /// </summary>
    private int _terrainStamp;

    /// <summary>The link between A and B over the terrain: the path's profile and its losses, computed on the thread pool.</summary>
    private void UpdateTerrain()
    {
        if (!_ready) return;
        if (_demLoading || Parse(_aBox.Text) is not { } pa || Parse(_bBox.Text) is not { } pb)
        {
            // Incrementing here discards any computation still in flight for the old points.
            _terrainStamp++;
            _profilePlot.Plot.Clear();
            ShowVerdict(null, 0, 0, _demLoading ? "Reading the elevation tiles..." : "Place A and B");
            _terrainSummary.Text = _dem is null
                ? "Click Elevation tiles... and choose a tile file, then place A and B (click on the map, or paste " +
                  "\"lat, lon\" from Google Maps: right click on a place, then the coordinates)."
                : "Place A and B: click on the map (A, then B), or type or paste \"lat, lon\".";
            _profilePlot.Refresh();
            return;
        }

        // The background task's inputs are copied into locals on the UI thread, so later edits of
        // the form or the tiles do not change a run already started.
        var ground = GroundOf(_dem);
        var tiles = _dem;
        int stamp = ++_terrainStamp;
        double h1 = V("H1"), h2 = V("H2");
        double fHz = _fHz;
        bool useBuildings = _buildings.IsChecked == true;
        if (useBuildings) ShowVerdict(null, 0, 0, "Loading the buildings...");
        _ = Task.Run(() =>
        {
            // The buildings within 40 m of the path, from OpenStreetMap, for paths up to 15 km.
            BuildingSet? set = null;
            string buildingsValue = "";
            string buildingsTip = "";
            if (useBuildings)
            {
                // Paths over 15 km skip the building lookup; the buildings tile of the verdict
                // then says why.
                if (TerrainPath.DistanceM(pa.lat, pa.lon, pb.lat, pb.lon) > 15000)
                {
                    buildingsValue = "path > 15 km";
                    buildingsTip = "The buildings are read for paths up to 15 km.";
                }
                else if ((set = OsmBuildings.AlongPath(pa.lat, pa.lon, pb.lat, pb.lon, 40)) is null)
                {
                    buildingsValue = "not loaded";
                    buildingsTip = "OpenStreetMap could not be reached (no internet?): the buildings are not counted.";
                }
                else
                {
                    buildingsValue = $"{set.Items.Count}";
                    buildingsTip = $"{set.Items.Count} OpenStreetMap buildings within 40 m of the path, as obstacles at their height" +
                        (set.Assumed > 0 ? $"; {set.Assumed} have no height there and are taken 9 m high" : "") +
                        ". © OpenStreetMap contributors.";
                }
            }
            // The path sampled every 30 m, every 10 m with the buildings.
            var profile = TerrainPath.Profile(WithBuildings(ground, set, pa, pb), pa.lat, pa.lon, pb.lat, pb.lon,
                set is null ? 30 : 10, 3000);
            // Fraction of samples that no tile covers, taken as 0 m: 25 of 100 gives 0.25. Without
            // tiles every sample is flat, so it is 1; Math.Max keeps an empty profile from
            // dividing by zero.
            double flat = tiles is null ? 1 : profile.Count(p => !tiles.Covers(p.Lat, p.Lon)) / (double)Math.Max(1, profile.Count);
            PathResult? r = null;
            string? error = null;
            // Analyse throws InvalidOperationException when it cannot use the path; its message is
            // kept for the summary, which adds the tile cells that A and B need.
            try { r = TerrainPath.Analyse(profile, h1, h2, fHz); }
            catch (InvalidOperationException e) { error = e.Message; }
            Dispatcher.UIThread.Post(() =>
            {
                // Stale result: a newer request has started since this one.
                if (stamp != _terrainStamp) return;
                if (r is null)
                {
                    _profilePlot.Plot.Clear();
                    ShowVerdict(null, 0, 0, "No heights on this path");
                    // B's cell is named only when it differs from A's.
                    _terrainSummary.Text = error + $" Needed: {DemFolder.CellLabel(pa.lat, pa.lon)}" +
                        (DemFolder.CellLabel(pa.lat, pa.lon) != DemFolder.CellLabel(pb.lat, pb.lon) ? $" and {DemFolder.CellLabel(pb.lat, pb.lon)}" : "") + ".";
                    _profilePlot.Refresh();
                    return;
                }
                // These fields must be set before ShowProfile, since the ShowVerdict it calls
                // reads them for the buildings and heights tiles.
                _pathFlat = flat;
                _buildingsValue = buildingsValue;
                _buildingsTip = buildingsTip;
                ShowProfile(profile, r, pa, pb);
            });
        });
    }

    private void ShowProfile(IReadOnlyList<ProfilePoint> profile, PathResult r, (double lat, double lon) pa, (double lat, double lon) pb)
    {
        var plot = _profilePlot.Plot;
        plot.Clear();
        // Plot.Clear has removed the old mark, so its reference is dropped before ShowProfileMark
        // adds a new one.
        _profileMark = null;
        _profile = profile;
        _profileResult = r;
        double km = r.DistanceM / 1000;
        double lambda = 299792458.0 / _fHz;
        double[] x = profile.Select(p => p.DistanceM / 1000).ToArray();
        // The ground raised by the Earth's bulge, at 4/3 of its radius (in km).
        double[] G = profile.Select(p =>
        {
            // Bulge in metres, with distances in km and an effective radius of 4/3 × 6371 km: d(D
            // − d)/(2kR) km, times 1000. At the middle of a 10 km path, 500 × 5 × 5 / 8494.7 ≈ 1.5
            // m. Missing heights count as 0 m.
            return (double.IsNaN(p.GroundM) ? 0 : p.GroundM) + 500.0 * (p.DistanceM / 1000) * (km - p.DistanceM / 1000) / (6371 * 4.0 / 3);
        }).ToArray();
        // The fill reaches 10 m below the lowest ground or antenna, so the ground band keeps some
        // depth even on flat ground.
        double floor = Math.Min(G.Min(), Math.Min(r.TxAmsl, r.RxAmsl)) - 10;
        var ground = plot.Add.FillY(x, G, Enumerable.Repeat(floor, x.Length).ToArray());
        ground.FillColor = Color.FromHex("#A98B5C").WithAlpha(0.55);
        ground.LineColor = Color.FromHex("#7A6040");
        ground.LegendText = "Ground (with the Earth's curvature)";
        var sight = plot.Add.ScatterLine(new double[] { 0, km }, new double[] { r.TxAmsl, r.RxAmsl });
        sight.Color = Color.FromHex("#1F6FD1");
        sight.LineWidth = 2;
        sight.LegendText = "Line of sight";
        // Lower edge of 60 % of the first Fresnel zone under the sight line: radius √(λ·d1·d2/D),
        // with d in km, hence the 1000. At 868 MHz (λ ≈ 0.345 m), the middle of a 10 km path gives
        // √862 ≈ 29.4 m, so the edge lies 17.6 m below the line; it is zero at both ends.
        var fresnel = plot.Add.ScatterLine(x, x.Select(d => r.TxAmsl + (r.RxAmsl - r.TxAmsl) * d / km - 0.6 * Math.Sqrt(1000 * lambda * d * (km - d) / km)).ToArray());
        fresnel.Color = Color.FromHex("#1F6FD1");
        fresnel.LinePattern = LinePattern.Dashed;
        fresnel.LegendText = "60 % of the first Fresnel zone";
        plot.ShowLegend(Alignment.UpperCenter);
        plot.Axes.AutoScale();
        // Re-applies the probe kept from before, now on the new profile.
        ShowProfileMark();
        // Uses the budget that Update last stored: received power is the EIRP plus the gateway
        // gain minus the path loss, and the margin compares it with the sensitivity plus the fade
        // margin.
        double rx = _eirp + _gr - r.TotalDb;
        double margin = rx - _needed;
        ShowVerdict(r, margin, rx, "");
        ScheduleCoverage();
        Update3D();
        string worst = $"{r.MinClearanceAtM / 1000:0.##} km from A";
        _terrainSummary.Text =
            $"A {Format(pa)} at {profile[0].GroundM:0} m + {V("H1"):0.#} m, B {Format(pb)} at {profile[^1].GroundM:0} m + {V("H2"):0.#} m: {km:0.00} km apart.\n" +
            (r.LineOfSight
                ? (r.MinClearance >= 0.6
                    ? "Line of sight, and the Fresnel zone is clear (at least 60 %)."
                    : $"Line of sight, but the ground takes part of the Fresnel zone ({Math.Max(0, r.MinClearance) * 100:0} % clear at {worst}).")
                : $"No line of sight: the ground blocks it (the worst point {worst}).") +
            $" Loss: free space {r.FreeSpaceDb:0.0} dB + terrain {r.DiffractionDb:0.0} dB = {r.TotalDb:0.0} dB.\n" +
            $"Received {rx:0.0} dBm: {(margin >= 0 ? $"{margin:0.0} dB above" : $"{-margin:0.0} dB below")} the sensitivity + margin ({_needed:0.#} dBm)." +
            (r.MissingPoints > 0 ? $" {r.MissingPoints} point(s) of the path have no tile: their height is taken from their neighbours." : "") +
            " Bullington (ITU-R P.526): fair for one or two hills. Copernicus DEM is a surface model: forests and large " +
            "buildings are in its heights, smoothed over 30 m; single trees, houses and the wet foliage loss are not.";
    }

    /// <summary>Where the clicked point of the profile is, on the profile and on the map, with its details.</summary>
    private void ShowProfileMark()
    {
        var plot = _profilePlot.Plot;
        if (_profileMark is not null) plot.Remove(_profileMark);
        _profileMark = null;
        _probeGeo = null;
        // Without a probe, a profile of at least two samples, or a result, only the removal is
        // shown; DrawMarks then drops the ring, since _probeGeo is null.
        if (_probeKm is not { } km || _profile is not { Count: > 1 } || _profileResult is not { } r) { _profilePlot.Refresh(); DrawMarks(); return; }

        // A click beyond either end lands on that end. The nearest sample then stands for the
        // click, so the reading is at a sampled distance, not the exact one.
        km = Math.Clamp(km, 0, r.DistanceM / 1000);
        var p = _profile.MinBy(q => Math.Abs(q.DistanceM / 1000 - km))!;
        double d = p.DistanceM / 1000;
        double lambda = 299792458.0 / _fHz;
        // Same bulge as the plotted ground, so the readout matches the drawn profile.
        double z = (p.GroundM) + 500.0 * d * (r.DistanceM / 1000 - d) / (6371 * 4.0 / 3);
        double sight = r.TxAmsl + (r.RxAmsl - r.TxAmsl) * d / (r.DistanceM / 1000);
        // Full first Fresnel radius here; the readout quotes 60 % of it and leaves that part out
        // at the ends, where it is 0.
        double fresnel = Math.Sqrt(1000 * lambda * d * (r.DistanceM / 1000 - d) / (r.DistanceM / 1000));
        var line = plot.Add.VerticalLine(d, 2);
        line.Color = Colors.Black;
        line.LinePattern = LinePattern.Dashed;
        _profileMark = line;
        // Setting the position before DrawMarks lets the map ring follow the profile click.
        _probeGeo = (p.Lat, p.Lon);
        _profileReadout.Foreground = Brushes.Black;
        _profileReadout.Text = $"{d:0.00} km from A · ground {p.GroundM:0} m · the line of sight is " +
            $"{(sight - z >= 0 ? $"{sight - z:0} m above" : $"{z - sight:0} m below")} it" +
            (fresnel > 0 ? $" (60 % of the Fresnel zone needs {0.6 * fresnel:0} m)" : "");
        _profilePlot.Refresh();
        DrawMarks();
    }

    /// <summary>
    /// The ground with the buildings on it, at their height. The buildings the ends stand in, and everything within
    /// 15 m of an end, are left out: the antenna is on or in them.
    /// </summary>
    private static Func<double, double, double> WithBuildings(Func<double, double, double> ground, BuildingSet? set, params (double lat, double lon)[] ends)
    {
        // Without buildings, the tile ground is returned as it is.
        if (set is null) return ground;
        // Buildings at either end are found once; HeightAt is given them, so an antenna's own
        // building is not counted on its path.
        var own = ends.SelectMany(e => set.At(e.lat, e.lon)).Distinct().ToList();
        return (lat, lon) =>
        {
            double z = ground(lat, lon);
            foreach (var end in ends)
            {
                // Local metres from the end: 111195 m per degree, with east shrunk by
                // cos(latitude). 225 m² is 15 m squared; a point 0.0001° north is about 11.1 m
                // away, 124 m², so it keeps the bare ground.
                double north = (lat - end.lat) * 111195;
                double east = (lon - end.lon) * 111195 * Math.Cos(lat * Math.PI / 180);
                if (east * east + north * north < 225) return z;
            }
            return z + set.HeightAt(lat, lon, own);
        };
    }

    /// <summary>The ground height of the tiles, 0 m where no tile covers it (or everywhere without tiles).</summary>
    private static Func<double, double, double> GroundOf(DemFolder? dem)
    {
        if (dem is not null)
        {
            return (lat, lon) =>
            {
                double z = dem.Height(lat, lon);
                // A NaN height, where no tile covers the point, becomes 0 m, the same flat ground
                // that the flat fraction counts.
                return double.IsNaN(z) ? 0 : z;
            };
        }
        // No tiles: every point is at 0 m.
        return (_, _) => 0;
    }
}
