using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>
/// One row of the port coupling: S(k,1) of one feed over the frequency points.
/// </summary>
public sealed record PortCoupling(string Feed, Complex[] S)
{
    /// <summary>
    /// The 1e-12 magnitude floor caps zero coupling at -240 dB instead of negative infinity.
    /// </summary>
    public double[] dB => [.. S.Select(s => 20 * Math.Log10(Math.Max(s.Magnitude, 1e-12)))];
}
