#nullable enable
using System;

namespace AntennaCore.Terrain;

/// <summary>
/// One elevation tile, ready to look up. Heights are row-major from the north-west corner.
/// </summary>
public sealed class DemTile
{
    /// <summary>Longitude of the west edge.</summary>
    public required double West { get; init; }

    /// <summary>Latitude of the north edge.</summary>
    public required double North { get; init; }

    /// <summary>Longitude step, in degrees.</summary>
    public required double StepLon { get; init; }

    /// <summary>Latitude step, in degrees.</summary>
    public required double StepLat { get; init; }

    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>Metres above MSL.</summary>
    public required float[] Heights { get; init; }

    /// <summary>Longitude of the east edge.</summary>
    public double East => West + StepLon * (Width - 1);

    /// <summary>Latitude of the south edge.</summary>
    public double South => North - StepLat * (Height - 1);

    /// <summary>
    /// Elevation in metres at a point, bilinearly interpolated between the four nearest
    /// samples. NaN when the point lies outside this tile.
    /// </summary>
    public double At(double lat, double lon)
    {
        double px = (lon - West) / StepLon;
        // Rows run from north to south, so py grows as latitude falls.
        double py = (North - lat) / StepLat;
        if (px < -1e-9 || py < -1e-9 || px > Width - 1 + 1e-9 || py > Height - 1 + 1e-9)
            return double.NaN;

        // Clamping to Width - 2 keeps x0 + 1 inside the array, and a point on the east edge uses
        // the last pair with fx = 1. A tile needs at least two samples each way.
        int x0 = Math.Clamp((int)Math.Floor(px), 0, Width - 2);
        int y0 = Math.Clamp((int)Math.Floor(py), 0, Height - 2);
        double fx = px - x0, fy = py - y0;

        float h00 = Heights[y0 * Width + x0], h10 = Heights[y0 * Width + x0 + 1];
        float h01 = Heights[(y0 + 1) * Width + x0], h11 = Heights[(y0 + 1) * Width + x0 + 1];
        // Example: with fx 0.25 and fy 0.5 over corners 100, 120, 140 and 160, the rows give 105
        // and 145, and the result is 125.
        return (h00 * (1 - fx) + h10 * fx) * (1 - fy) + (h01 * (1 - fx) + h11 * fx) * fy;
    }
}
