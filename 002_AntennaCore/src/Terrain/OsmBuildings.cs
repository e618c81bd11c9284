using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace AntennaCore.Terrain;

/// <summary>
/// The buildings of OpenStreetMap, with their heights, read from an Overpass API server. Its base
/// address is the environment variable SELROREN_OSM (README: the local stand-in); unset, OpenStreetMap's
/// public Overpass server.
/// </summary>
public static class OsmBuildings
{
    public static string Server => (Environment.GetEnvironmentVariable("SELROREN_OSM") is { Length: > 0 } url
        ? url : "https://overpass-api.de").TrimEnd('/');

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The buildings in or across the box; null when nothing could be read.</summary>
    public static BuildingSet? InBox(double south, double west, double north, double east)
    {
        string box = string.Join(",", new[] { south, west, north, east }.Select(v => v.ToString("0.#######", CultureInfo.InvariantCulture)));
        try
        {
            using var answer = Http.Send(new HttpRequestMessage(HttpMethod.Post, Server + "/api/interpreter")
            {
                Content = new FormUrlEncodedContent([new("data", $"[out:json][timeout:25];way[\"building\"]({box});out geom;")]),
            }).EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(answer.Content.ReadAsStream());
            var items = new List<OsmBuilding>();
            foreach (var e in doc.RootElement.GetProperty("elements").EnumerateArray())
            {
                if (!e.TryGetProperty("geometry", out var g) || g.GetArrayLength() < 3) continue;
                var tags = e.TryGetProperty("tags", out var t) ? t : default;
                double? height = Number(tags, "height") ?? Number(tags, "building:levels") * 3;
                items.Add(new OsmBuilding([.. g.EnumerateArray().Select(p => p.GetProperty("lat").GetDouble())],
                    [.. g.EnumerateArray().Select(p => p.GetProperty("lon").GetDouble())],
                    height ?? BuildingSet.AssumedHeightM, height is null));
            }
            return new BuildingSet(items);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException
                                      or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The leading number of a tag ("12", "12.5 m"); null when it has none.</summary>
    static double? Number(JsonElement tags, string key)
    {
        if (tags.ValueKind != JsonValueKind.Object || !tags.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) return null;
        string s = v.GetString()!.Trim();
        int n = 0;
        while (n < s.Length && (char.IsDigit(s[n]) || s[n] == '.')) n++;
        return double.TryParse(s[..n], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : null;
    }

    /// <summary>The buildings within <paramref name="withinM"/> of the straight path; null when nothing could be read.</summary>
    public static BuildingSet? AlongPath(double lat1, double lon1, double lat2, double lon2, double withinM)
    {
        const double M = 111195;   // metres per degree of latitude
        double kx = M * Math.Cos((lat1 + lat2) / 2 * Math.PI / 180);
        double dLat = withinM / M, dLon = withinM / kx;
        var all = InBox(Math.Min(lat1, lat2) - dLat, Math.Min(lon1, lon2) - dLon, Math.Max(lat1, lat2) + dLat, Math.Max(lon1, lon2) + dLon);
        if (all is null) return null;
        // Flat metres about the first end: the path runs from (0,0) to b.
        (double X, double Y) b = ((lon2 - lon1) * kx, (lat2 - lat1) * M);
        var atStart = all.At(lat1, lon1).ToHashSet();
        return new BuildingSet(all.Items.Where(o =>
        {
            var p = Enumerable.Range(0, o.Lat.Length).Select(i => ((o.Lon[i] - lon1) * kx, (o.Lat[i] - lat1) * M)).ToList();
            return atStart.Contains(o) || Enumerable.Range(0, p.Count)
                .Any(i => Distance((0, 0), b, p[i], p[(i + 1) % p.Count]) <= withinM);
        }));
    }

    /// <summary>The distance between two segments: zero when they cross.</summary>
    static double Distance((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        static double Cross((double X, double Y) o, (double X, double Y) p, (double X, double Y) q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        if (Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0) return 0;
        static double ToSegment((double X, double Y) p, (double X, double Y) s, (double X, double Y) e)
        {
            double lx = e.X - s.X, ly = e.Y - s.Y, l2 = lx * lx + ly * ly;
            double t = l2 == 0 ? 0 : Math.Clamp(((p.X - s.X) * lx + (p.Y - s.Y) * ly) / l2, 0, 1);
            return Math.Sqrt(Math.Pow(p.X - s.X - t * lx, 2) + Math.Pow(p.Y - s.Y - t * ly, 2));
        }
        return new[] { ToSegment(a, c, d), ToSegment(b, c, d), ToSegment(c, a, b), ToSegment(d, a, b) }.Min();
    }
}
