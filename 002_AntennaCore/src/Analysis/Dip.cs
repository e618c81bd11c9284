using System.Numerics;
using AntennaCore.OpenEms;

namespace AntennaCore.Analysis;

/// <summary>
/// One local minimum in the return loss, with the impedance the antenna presents there. Built
/// by <see cref="DipScan"/> over the same frequencies the Smith chart plots, so the two are the
/// same data read twice.
/// </summary>
/// <param name="Hz">The frequency the solve was run at: the model's own frequency grid, not interpolated.</param>
/// <param name="Db"><c>20 * log10(|S11|)</c> at <paramref name="Hz"/>; more negative is a better match.</param>
/// <param name="Z">
/// The feed impedance at <paramref name="Hz"/> from the harness voltages. The reference
/// impedance <c>S11</c> was taken against is included, so resonance reads near
/// <c>50 + 0j</c> regardless of what the solver's wave quantities were normalised to.
/// </param>
/// <param name="ProminenceDb">How far <paramref name="Db"/> rises back toward zero on either side, taken to the nearer of the two flanks.</param>
public sealed record Dip(double Hz, double Db, Complex Z, double ProminenceDb);
