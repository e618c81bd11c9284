using System.Collections.Generic;

namespace AntennaCore.Geometry;

/// <summary>
/// Result of a trace-impedance query on the board.
/// </summary>
public sealed record TraceImpedanceResult(
    string Layer,
    string Shape,
    LineKind Kind,
    double WidthMm,
    double GapMm,
    double HeightMm,
    double EpsilonR,
    double EpsilonEff,
    double Z0,
    Point2 EdgeA,
    Point2 EdgeB,
    string GroundLayer)
{
    /// <summary>Intermediate steps (for display/verification).</summary>
    public IReadOnlyList<(string Label, string Value)> Steps { get; init; }
        = System.Array.Empty<(string, string)>();

    /// <summary>Length of the (straight) trace segment used for the query in mm.</summary>
    public double LengthMm { get; init; }

    /// <summary>Frequency in Hz for the dispersion model. 0 = DC case, εeff is static.</summary>
    public double FrequencyHz { get; init; }

    /// <summary>εeff at the specified frequency <see cref="FrequencyHz"/> (Kirschning–Jansen dispersion). 0 if Hammerstad-Jensen.</summary>
    public double EpsilonEffAtF { get; init; }

    /// <summary>Z0 at the specified frequency (Kirschning–Jansen εeff dispersion + analytic chain). 0 if Hammerstad-Jensen.</summary>
    public double Z0AtF { get; init; }

    /// <summary>Electrical length of the segment in degree at <see cref="FrequencyHz"/>. 0 at f=0.</summary>
    public double ElectricalDeg { get; init; }

    /// <summary>Short one-line description.</summary>
    public string Describe()
    {
        // Any kind not listed here, not just Coplanar, is labelled as a coplanar line without
        // ground.
        string kindText = Kind switch
        {
            LineKind.Microstrip => "microstrip",
            LineKind.GroundedCoplanar => "grounded coplanar line",
            LineKind.AntennaArm => "antenna arm (average characteristic impedance of a monopole, Schelkunoff)",
            _ => "coplanar line (no ground below)",
        };

        // Antenna arms show only width and length. For the other kinds, gap appears for every kind
        // except microstrip, and height with ground layer for every kind except Coplanar. Example:
        // a grounded coplanar line with w 0.3, gap 0.15, h 1.6 and εr 4.3 gives "w 0.3 mm, gap
        // 0.15 mm, h 1.6 mm to {GroundLayer}, εr 4.3".
        string dimensions = Kind == LineKind.AntennaArm
            ? $"w {WidthMm:0.###} mm, length {LengthMm:0.###} mm"
            : string.Concat(
                $"w {WidthMm:0.###} mm",
                Kind != LineKind.Microstrip ? $", gap {GapMm:0.###} mm" : "",
                Kind != LineKind.Coplanar ? $", h {HeightMm:0.###} mm to {GroundLayer}" : "",
                $", εr {EpsilonR:0.##}");

        // Antenna arms omit εeff from the summary.
        if (Kind == LineKind.AntennaArm)
            return $"{Shape} on {Layer}: Z0 ≈ {Z0:0.#} Ω, {kindText} ({dimensions})";

        return $"{Shape} on {Layer}: Z0 ≈ {Z0:0.#} Ω, {kindText} ({dimensions}, εeff {EpsilonEff:0.##})";
    }
}
