using System.Collections.Generic;
using System;

namespace AntennaCore.Geometry;

/// <summary>
/// The result of tracing a single net from start to end through the board.
/// Contains the continuous outline points in physical board coordinates.
/// </summary>
/// <param name="Layer">Native layer name (e.g. "TOP_OVERLAY", "MID1")</param>
/// <param name="Outline">
/// Boundary polygons in physical board coordinates.
/// May contain multiple polygons.
/// </param>
/// <param name="LengthMm">Total conductive length in mm</param>
/// <param name="WidthMm">Width of the traced segment</param>
/// <param name="EpsilonEff">
/// Effective permittivity for the trace, used in the resonance calculation.
/// </param>
/// <param name="Floating">
/// True for floating antennas — λ/2 (doubles the QuarterWaveHz).
/// False for grounded antennas — λ/4.
/// </param>
public sealed record TraceLengthResult(
    string Layer,
    IReadOnlyList<IReadOnlyList<Point2>> Outline,
    double LengthMm,
    double WidthMm,
    double EpsilonEff,
    bool Floating = false)
{
    /// <summary>
    /// Quarter-wave resonance frequency in Hz, using the effective permittivity
    /// and the computed trace length. Returns 0 when the length is not positive.
    /// </summary>
    public double QuarterWaveHz => LengthMm > 0
        ? 2.99792458e8
          / (4.0 * LengthMm / 1000.0 * Math.Sqrt(EpsilonEff))
        : 0.0;

    /// <summary>
    /// Resonance frequency in Hz. Doubles the quarter-wave frequency
    /// for floating antennas (half-wave instead of quarter-wave).
    /// </summary>
    public double ResonanceHz => Floating ? 2.0 * QuarterWaveHz : QuarterWaveHz;
}
