using System.Collections.Generic;
using Avalonia.Media;

namespace AntennaDesigner
{
    /// <summary>One antenna's mast: where it stands and how tall the ground / the aerial are.</summary>
    public sealed record TerrainEnd(string Label, double X, double Y, double GroundM, double AntennaM, Color Color);

    /// <summary>A 2.5D terrain relief: a height grid with its scale and height range, coloured
    /// by an ARGB picture, with the antennas standing on it and optional building footprints.</summary>
    public sealed record TerrainScene(double[] Heights, int Width, int Height, double MPerPx,
        double Lo, double Hi, uint[] Picture, IReadOnlyList<TerrainEnd> Ends,
        IReadOnlyList<Footprint>? Buildings = null);
}
