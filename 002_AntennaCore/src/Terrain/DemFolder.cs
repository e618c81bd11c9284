#nullable enable
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace AntennaCore.Terrain;

/// <summary>
/// An elevation lookup over everything a folder holds: loose elevation-model GeoTIFFs
/// (whatever their names) and GeoTIFFs packed in tarballs exactly as distributed. Tiles
/// are read lazily, so a folder can stand in for a whole continent, and at most
/// <see cref="Kept"/> unpacked tiles are held at once.
/// </summary>
public sealed partial class DemFolder
{
    /// <summary>The most unpacked tiles held at once.</summary>
    public const int Kept = 6;

    /// <param name="Path">The file: a GeoTIFF, or a tarball of them.</param>
    /// <param name="Entry">The GeoTIFF within the tarball; null for a loose file.</param>
    public sealed record Source(string Path, string? Entry, double West, double South, double East, double North)
    {
        /// <summary>What the storage calls this tile: the entry in the tarball, or the file's own name.</summary>
        public string Name => Entry ?? System.IO.Path.GetFileName(Path);

        /// <summary>
        /// The 1e-9 slack lets a point on a shared edge, give or take rounding, fall inside both
        /// neighbouring tiles.
        /// </summary>
        public bool Covers(double lat, double lon) =>
            lat >= South - 1e-9 && lat <= North + 1e-9 && lon >= West - 1e-9 && lon <= East + 1e-9;
    }

    public IReadOnlyList<Source> Sources { get; }
    public IReadOnlyList<string> Problems { get; }

    /// <summary>
    /// Unpacking reads a tarball from the front, so letting several workers pick
    /// tiles at once would read it over and over in parallel. Workers block here
    /// instead, one read at a time across all folders.
    /// </summary>
    private static readonly object ReadGate = new();

    /// <summary>
    /// The Lazy makes concurrent requests for one tile share a single read.
    /// </summary>
    private readonly Dictionary<Source, Lazy<DemTile?>> _cache = new();
    /// <summary>
    /// Most recently used comes first. The last entry is evicted once more than Kept are held.
    /// </summary>
    private readonly LinkedList<Source> _order = new();

    private DemFolder(List<Source> sources, List<string> problems)
    {
        Sources = sources;
        Problems = problems;
    }

    /// <summary>
    /// Everything the folder and its subfolders hold: each loose GeoTIFF by the bounds in its header,
    /// each GeoTIFF in a tarball by the cell its name gives (or, without one, by its header). A file
    /// that cannot be read is listed in <see cref="Problems"/>.
    /// </summary>
    public static DemFolder Open(string folder)
    {
        var sources = new List<Source>();
        var problems = new List<string>();
        bool Tiff(string name) => name.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase);
        Source FromHeader(string path, string? entry, (double west, double north, double east, double south) b) =>
            new(path, entry, b.west, b.south, b.east, b.north);
        string[] files;
        try { files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new DemFolder(sources, [folder + ": " + ex.Message]);
        }
        foreach (var file in files.Order(StringComparer.Ordinal))
        {
            try
            {
                if (Tiff(file))
                    sources.Add(FromHeader(file, null, GeoTiff.Bounds(file)));
                else if (IsArchive(file))
                {
                    using var tar = new TarReader(OpenArchive(file), leaveOpen: false);
                    for (var entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
                    {
                        if (entry.DataStream is not { } data || !Tiff(entry.Name)) continue;
                        if (CellOf(entry.Name) is { } cell)
                            sources.Add(new Source(file, entry.Name, cell.Lon, cell.Lat, cell.Lon + 1, cell.Lat + 1));
                        else
                        {
                            using var bytes = new MemoryStream();
                            data.CopyTo(bytes);
                            sources.Add(FromHeader(file, entry.Name, GeoTiff.Bounds(bytes.ToArray())));
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                           or ArgumentOutOfRangeException or IndexOutOfRangeException or FormatException)
            {
                problems.Add(Path.GetFileName(file) + ": " + ex.Message);
            }
        }
        return new DemFolder(sources, problems);
    }

    private static bool IsArchive(string file)
    {
        var l = file.ToLowerInvariant();
        // The name is lower-cased first, so ".TGZ" counts too.
        return l.EndsWith(".tar") || l.EndsWith(".tar.gz") || l.EndsWith(".tgz");
    }

    /// <summary>A tarball's bytes, with the gzip taken off when there is one.</summary>
    private static Stream OpenArchive(string file)
    {
        var raw = File.OpenRead(file);
        // Anything but ".tar" is taken as gzip, so only names that pass IsArchive belong here.
        return file.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)
            ? raw : new GZipStream(raw, CompressionMode.Decompress);
    }

    /// <summary>The whole-degree cell a tile's name names: <c>N42_00_W072_00</c>. Null when
    /// the name carries no such cell.</summary>
    public static (int Lat, int Lon)? CellOf(string name)
    {
        var m = CellName().Match(name);
        if (!m.Success)
            return null;
        // "S12_00_E034_00" gives (-12, 34). Only names with "_00" after both numbers match.
        return (int.Parse(m.Groups[2].Value) * (m.Groups[1].Value == "S" ? -1 : 1),
            int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "W" ? -1 : 1));
    }

    [GeneratedRegex(@"([NS])(\d{2})_00_([EW])(\d{3})_00")]
    private static partial Regex CellName();

    /// <summary>And the cell a place is in, the way the source names its tarballs
    /// (latitude two digits, longitude three, <c>N42_00_W072_00</c>).</summary>
    public static string CellLabel(double lat, double lon)
    {
        // NaN cannot be floored to a cell, so it is labelled "?".
        if (double.IsNaN(lat) || double.IsNaN(lon))
            return "?";
        // Floor rather than truncation puts lat -0.5 in S01 and lon -71.2 in W072.
        int la = (int)Math.Floor(Math.Clamp(lat, -90, 90)), lo = (int)Math.Floor(Math.Clamp(lon, -180, 180));
        return $"{(la < 0 ? "S" : "N")}{Math.Abs(la):00}_00_{(lo < 0 ? "W" : "E")}{Math.Abs(lo):000}_00";
    }

    /// <summary>Elevation, in metres, in the first tile that covers and has data.</summary>
    public double Height(double lat, double lon)
    {
        // The order of Sources settles overlaps: the first covering tile with a non-NaN height
        // wins, and a nodata hole falls through to the next tile.
        foreach (var source in Sources)
        {
            if (!source.Covers(lat, lon))
                continue;
            var tile = Load(source);
            if (tile is null)
                continue;
            double h = tile.At(lat, lon);
            if (!double.IsNaN(h))
                return h;
        }

        return double.NaN;
    }

    /// <summary>Whether any tile covers a point, without reading one to say.</summary>
    public bool Covers(double lat, double lon) => Sources.Any(s => s.Covers(lat, lon));

    private DemTile? Load(Source s)
    {
        Lazy<DemTile?> loader;
        lock (_cache)
        {
            if (_cache.TryGetValue(s, out loader!))
            {
                // It is put back at the front below, which marks it most recently used.
                _order.Remove(s);
            }
            else
            {
                loader = new Lazy<DemTile?>(() => Read(s));
                _cache[s] = loader;
            }

            _order.AddFirst(s);
            // Eviction only drops the cache entry; a caller already holding the Lazy still gets
            // its tile.
            while (_order.Count > Kept)
            {
                _cache.Remove(_order.Last!.Value);
                _order.RemoveLast();
            }
        }

        // The read happens outside the cache lock, so a slow unpack does not stall lookups of
        // tiles already held. A failed read stays null until its entry is evicted.
        return loader.Value;
    }

    private static DemTile? Read(Source s)
    {
        lock (ReadGate)
            return ReadOne(s);
    }

    private static DemTile? ReadOne(Source s)
    {
        try
        {
            if (s.Entry is null)
                return GeoTiff.Read(s.Path);

            // TarReader reads sequentially and offers no seek, so the archive is read up
            // to the entry and only that one tile is unpacked.
            using var tar = new TarReader(OpenArchive(s.Path), leaveOpen: false);
            // If the entry name never turns up, the result is null.
            for (var entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
            {
                // Entries without data, such as directories, are skipped.
                if (entry.Name != s.Entry || entry.DataStream is not { } data)
                    continue;
                // The entry's stream lives only as long as the reader, so the tile is copied out
                // before the reader is disposed.
                using var unpacked = new MemoryStream();
                data.CopyTo(unpacked);
                return GeoTiff.Read(unpacked.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A file that is still being copied, or has vanished since the folder was
            // read, is a folder without coverage there.
        }

        return null;
    }

    /// <summary>How many of the tiles lie wholly or partly in a box.</summary>
    public int TilesIn(double south, double west, double north, double east) =>
        Sources.Count(s => !(s.East < west || s.West > east || s.North < south || s.South > north));

    /// <summary>The file names of the tiles that have been unpacked into memory.</summary>
    public List<string> InMemory()
    {
        lock (_cache)
        {
            // Only tiles already read and not null are listed. Checking IsValueCreated first keeps
            // this from starting a read.
            return _cache.Where(kv => kv.Value.IsValueCreated && kv.Value.Value is not null)
                .Select(kv => kv.Key.Name).ToList();
        }
    }

    /// <summary>One sentence on what the folder holds: how many tiles, and the strip they span.</summary>
    public string Describe()
    {
        if (Sources.Count == 0)
            return "no elevation tile";
        double s = Sources.Min(x => x.South), n = Sources.Max(x => x.North);
        double w = Sources.Min(x => x.West), e = Sources.Max(x => x.East);
        string Lat(double v) => $"{Math.Abs(v):0.##}° {(v < 0 ? "S" : "N")}";
        string Lon(double v) => $"{Math.Abs(v):0.##}° {(v < 0 ? "W" : "E")}";
        // For example "4 tiles, 42° N to 44° N, 72° W to 70° W".
        return $"{Sources.Count} tile{(Sources.Count == 1 ? "" : "s")}, {Lat(s)} to {Lat(n)}, {Lon(w)} to {Lon(e)}";
    }
}
