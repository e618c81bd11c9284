namespace AntennaCore.Terrain;

/// <summary>A building's footprint (closed, in degrees) and its height in metres; Assumed when the
/// map gives no height and it is taken <see cref="BuildingSet.AssumedHeightM"/> high.</summary>
public sealed record OsmBuilding(double[] Lat, double[] Lon, double HeightM, bool Assumed);

/// <summary>Buildings read for an area, with a grid index for the height lookups of a path.</summary>
public sealed class BuildingSet
{
    public const double AssumedHeightM = 9;
    /// <summary>The index cell, in degrees (about 55 m of latitude).</summary>
    const double Cell = 0.0005;

    public List<OsmBuilding> Items { get; }
    /// <summary>How many of the buildings have no height of their own.</summary>
    public int Assumed => Items.Count(b => b.Assumed);

    private readonly Dictionary<(int, int), List<OsmBuilding>> _index = [];

    public BuildingSet(IEnumerable<OsmBuilding> items)
    {
        Items = [.. items];
        foreach (var b in Items)
            for (int i = Key(b.Lat.Min()); i <= Key(b.Lat.Max()); i++)
                for (int j = Key(b.Lon.Min()); j <= Key(b.Lon.Max()); j++)
                    (_index.TryGetValue((i, j), out var list) ? list : _index[(i, j)] = []).Add(b);
    }

    static int Key(double deg) => (int)Math.Floor(deg / Cell);

    /// <summary>The buildings whose footprint holds the point.</summary>
    public IEnumerable<OsmBuilding> At(double lat, double lon) =>
        _index.TryGetValue((Key(lat), Key(lon)), out var list) ? list.Where(b => Inside(b, lat, lon)) : [];

    /// <summary>The height of the tallest building at the point, leaving out <paramref name="except"/>; 0 where there is none.</summary>
    public double HeightAt(double lat, double lon, IEnumerable<OsmBuilding> except) =>
        At(lat, lon).Where(b => !except.Contains(b)).Select(b => b.HeightM).DefaultIfEmpty(0).Max();

    /// <summary>Even-odd test of the footprint.</summary>
    static bool Inside(OsmBuilding b, double lat, double lon)
    {
        bool inside = false;
        for (int i = 0, j = b.Lat.Length - 1; i < b.Lat.Length; j = i++)
            if ((b.Lat[i] > lat) != (b.Lat[j] > lat)
                && lon < b.Lon[j] + (b.Lon[i] - b.Lon[j]) * (lat - b.Lat[j]) / (b.Lat[i] - b.Lat[j]))
                inside = !inside;
        return inside;
    }
}
