using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AntennaDesigner;

/// <summary>
/// Raster map basemap. Web Mercator XYZ tiles from the EOX maps service, which serves 256px tiles;
/// the attribution goes with each layer (<see cref="Layer.Credit"/>). Tiles are loaded via
/// Avalonia's own decoder, cached on disk under the local application data folder so a relaunch is
/// free, and resolved to the current view by per-pixel nearest-neighbour into a colour buffer.
/// A tile that cannot be fetched or decoded just renders as nothing.
/// </summary>
internal static class MapTiles
{
    public sealed record Layer(string Name, string Id, string Ext, int MaxZoom, string Credit);

    /// <summary>EOX Sentinel-2 cloudless mosaic: the default satellite base map.</summary>
    public static readonly Layer Satellite = new("Satellite", "s2cloudless_3857", "jpg", 15,
        "Sentinel-2 cloudless, s2maps.eu by EOX IT Services GmbH (contains modified Copernicus Sentinel data 2016)");

    /// <summary>EOX OpenStreetMap rendering: roads and labels for planning, which the
    /// satellite mosaic is not good at.</summary>
    public static readonly Layer Streets = new("Streets", "osm_3857", "jpg", 17, "© OpenStreetMap contributors, rendering © EOX");

    static readonly HttpClient Http = CreateClient();
    /// <summary>At most six downloads at once, to keep requests to the tile host modest.</summary>
    static readonly SemaphoreSlim Downloads = new(6);
    /// <summary>Decoded tiles kept across windows, so switching windows or zooming back up does not
    /// re-read and re-decode the same tiles per step.</summary>
    static readonly ConcurrentDictionary<string, uint[]> Memory = new();

    static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LW RF Studio", "map tiles");

    private static HttpClient CreateClient()
    {
        HttpClient c = new() { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("SelroRen/" + (typeof(MapTiles).Assembly.GetName().Version?.ToString(3) ?? "1"));
        return c;
    }

    /// <summary>
    /// Renders the map behind a <paramref name="w"/> by <paramref name="h"/> view centred on
    /// (<paramref name="lat"/>, <paramref name="lon"/>) at <paramref name="mPerPx"/>, as tight
    /// 0xAARRGGBB pixels (opaque where a tile covered, 0 where not), plus how many tiles were
    /// missing. Throws when <paramref name="ct"/> is cancelled once the tile fetches are done.
    /// </summary>
    public static async Task<(uint[] Pixels, int Missing)> Render(Layer layer, double lat, double lon, double mPerPx,
        int w, int h, CancellationToken ct)
    {
        const int maxTiles = 80;
        double mLat = 111195.0;
        // Metres per degree of longitude shrink with cos(lat).
        double mLon = mLat * Math.Cos(lat * Math.PI / 180.0);
        // Picks the coarsest zoom whose tiles are at least as fine as the view. Zoom 0 is about
        // 156543 m per pixel at the equator, scaled by cos(lat). Example: at the equator with 10
        // m/px, log2(15654) ≈ 13.9 gives zoom 14. The result is then clamped to 1..MaxZoom.
        int z = (int)Math.Clamp(Math.Ceiling(Math.Log2(156543.03 * Math.Cos(lat * Math.PI / 180.0) / mPerPx)), 1, layer.MaxZoom);
        while (true)
        {
            (double wx0, double wy0) = World(LatLonAt(0, 0), z);
            (double wx1, double wy1) = World(LatLonAt(w, h), z);
            int tx0 = (int)Math.Floor(wx0 / 256), ty0 = (int)Math.Floor(wy0 / 256);
            int tx1 = (int)Math.Floor(wx1 / 256), ty1 = (int)Math.Floor(wy1 / 256);
            // Steps down one zoom at a time until at most 80 tiles cover the view. Zoom 1 is
            // accepted whatever the count.
            if ((tx1 - tx0 + 1) * (ty1 - ty0 + 1) <= maxTiles || z <= 1)
            {
                var tiles = new Dictionary<(int, int), uint[]?>();
                var work = new List<Task>();
                for (int ty = ty0; ty <= ty1; ty++)
                    for (int tx = tx0; tx <= tx1; tx++)
                    {
                        var key = (tx, ty);
                        // Every covering tile starts as null, so rows outside the world and failed
                        // fetches both count as missing.
                        lock (tiles) tiles[key] = null;
                        int n = 1 << z;
                        if (ty < 0 || ty >= n) continue;
                        // Wraps the column across the antimeridian, e.g. -1 at n = 4 becomes 3.
                        // The dictionary key keeps the unwrapped column so the pixel loop can find
                        // it.
                        int wrapped = (tx % n + n) % n;
                        // The for variable ty is shared across iterations, so the closure needs
                        // its own copy.
                        int row = ty;
                        int zoom = z;
                        work.Add(Task.Run(async () =>
                        {
                            uint[]? t = await Tile(layer, zoom, wrapped, row, ct);
                            lock (tiles) tiles[key] = t;
                        }, ct));
                    }
                await Task.WhenAll(work);
                ct.ThrowIfCancellationRequested();
                int missing = tiles.Values.Count(t => t == null);
                uint[] px = new uint[w * h];
                Parallel.For(0, h, y =>
                {
                    for (int x = 0; x < w; x++)
                    {
                        // World (Mercator base pixel) of this screen pixel, then which tile and the
                        // offset within it. Nearest-neighbour sampling.
                        (double wx, double wy) = World(LatLonAt(x + 0.5, y + 0.5), z);
                        int tx = (int)Math.Floor(wx / 256), ty = (int)Math.Floor(wy / 256);
                        if (!tiles.TryGetValue((tx, ty), out uint[]? t) || t == null) continue;
                        // Rounding at tile edges can land on 256 or -1, so the offset is clamped.
                        int px_ = Math.Clamp((int)(wx - tx * 256), 0, 255);
                        int py_ = Math.Clamp((int)(wy - ty * 256), 0, 255);
                        // Forces the pixel opaque. Pixels with no tile stay 0, which is
                        // transparent.
                        px[y * w + x] = t[py_ * 256 + px_] | 0xFF000000;
                    }
                });
                return (px, missing);
            }
            z--;
        }

        // Pixel (x, y, top-left = NW, y south) of the view to (lat, lon), by equirectangular
        // metres about the view's centre.
        (double lat, double lon) LatLonAt(double x, double y) => (lat - (y - h / 2.0) * mPerPx / mLat, lon + (x - w / 2.0) * mPerPx / mLon);
    }

    /// <summary>Web Mercator world pixel of a (lat, lon), base (unzoomed 256) pixels at zoom z.</summary>
    private static (double x, double y) World((double lat, double lon) g, int z)
    {
        double n = 256.0 * (1 << z);
        // Clamping to the Mercator limit keeps the log finite at the poles.
        double s = Math.Sin(Math.Clamp(g.lat, -85.05, 85.05) * Math.PI / 180.0);
        // Example: lon 0 at zoom 1 gives n = 512 and x = 256, the middle of the world.
        return ((g.lon + 180.0) / 360.0 * n, (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * n);
    }

    /// <summary>This layer's tile, decoded: memory, the disk cache, then EOX. Null where the network
    /// refused, which the caller reads as a hole in the backdrop.</summary>
    private static async Task<uint[]?> Tile(Layer layer, int z, int x, int y, CancellationToken ct)
    {
        string key = $"{layer.Id}/{z}/{x}/{y}";
        if (Memory.TryGetValue(key, out var m)) return m;
        string file = Path.Combine(CacheDir, layer.Id, z.ToString(), x.ToString(), $"{y}.{layer.Ext}");
        byte[]? data = null;
        try { if (File.Exists(file)) data = await File.ReadAllBytesAsync(file, ct); }
        catch (IOException) { }
        if (data == null)
        {
            await Downloads.WaitAsync(ct);
            try
            {
                data = await Http.GetByteArrayAsync(
                    $"https://tiles.maps.eox.at/wmts/1.0.0/{layer.Id}/default/g/{z}/{y}/{x}.{layer.Ext}", ct);
                // A failed cache write still returns the downloaded tile.
                try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); await File.WriteAllBytesAsync(file, data, CancellationToken.None); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return null; }
            finally { Downloads.Release(); }
        }
        uint[]? px = Decode(data);
        // Clearing everything is enough here, because cleared tiles come back from disk.
        if (Memory.Count > 400) Memory.Clear(); // bounds the memory the decoded tiles take
        // A tile that fails to decode is stored as null too, so it is not read again until the
        // cache is cleared.
        Memory[key] = px;
        return px;
    }

    /// <summary>256x256 tile image → 0xAARRGGBB pixels; null if the image is another size or the
    /// decoder fails. Pixels are copied out of the bitmap as they are and, where the bitmap's
    /// format is Rgba8888, swapped from RGBA byte order to 0xAARRGGBB.</summary>
    private static uint[]? Decode(byte[] data)
    {
        try
        {
            using MemoryStream ms = new(data);
            using Bitmap bmp = new(ms);
            if (bmp.PixelSize.Width != 256 || bmp.PixelSize.Height != 256) return null;
            uint[] px = new uint[256 * 256];
            // Pinned so the GC cannot move the array while the native copy writes into it.
            var h = System.Runtime.InteropServices.GCHandle.Alloc(px, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { bmp.CopyPixels(new PixelRect(0, 0, 256, 256), h.AddrOfPinnedObject(), px.Length * 4, 256 * 4); }
            finally { h.Free(); }
            if (bmp.Format is { } f && f == PixelFormat.Rgba8888)
                for (int i = 0; i < px.Length; i++) // RGBA bytes (little-endian uint R,G,B,A) to 0xAARRGGBB
                {
                    uint v = px[i];
                    // Keeps A and G and swaps R with B: 0xAABBGGRR becomes 0xAARRGGBB.
                    px[i] = (v & 0xFF00FF00) | ((v & 0xFF) << 16) | ((v >> 16) & 0xFF);
                }
            return px;
        }
        catch (Exception) { return null; }
    }
}
