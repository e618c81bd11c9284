using System.Numerics;
using AntennaCore.Analysis;

namespace AntennaCore.OpenEms;

/// <summary>
/// Matching the simulated antenna to its port: the impedance at a frequency, and the two-element L/C
/// networks that match it there, with the parts rounded to the E12 values that RF part kits carry.
/// </summary>
public static class AutoMatch
{
    /// <summary>The antenna impedance at <paramref name="hz"/>, between the solved points.</summary>
    public static Complex ImpedanceAt(PortResults results, double hz) =>
        PerformanceReport.Interpolate(results.FrequencyHz, results.Zin, hz);

    static readonly double[] E12 = [1.0, 1.2, 1.5, 1.8, 2.2, 2.7, 3.3, 3.9, 4.7, 5.6, 6.8, 8.2];

    /// <summary>The E12 values either side of <paramref name="v"/>.</summary>
    static IEnumerable<double> Near(double v)
    {
        double decade = Math.Pow(10, Math.Floor(Math.Log10(v)));
        var steps = E12.Select(e => e * decade).Append(10 * decade).ToList();
        int above = steps.FindIndex(e => e >= v * (1 - 1e-9));
        return above <= 0 ? [steps[0]] : [steps[above - 1], steps[above]];
    }

    /// <summary>
    /// The L networks that bring the antenna to the port impedance at <paramref name="hz"/>, best first:
    /// for each of the (up to four) exact solutions, the E12 parts nearest to it that give the lowest S11.
    /// Each comes with its S11 at <paramref name="hz"/> and the −10 dB band it gives around it.
    /// </summary>
    public static List<MatchProposal> Propose(PortResults results, double hz)
    {
        double z0 = results.Z0, w = 2 * Math.PI * hz;
        var load = ImpedanceAt(results, hz);
        // Exact solutions as (shunt first?, reactance next to the antenna, reactance towards the port);
        // a shunt part is given as the reactance of its susceptance, -1/B.
        var exact = new List<(bool ShuntFirst, double X1, double X2)>();
        var y = 1 / load;
        double gy = y.Real, r = load.Real;
        if (gy > 0 && gy <= 1 / z0)   // shunt at the antenna, then series
            foreach (int sign in new[] { 1, -1 })
            {
                double b = sign * Math.Sqrt(gy / z0 - gy * gy);
                exact.Add((true, -1 / (b - y.Imaginary), -(1 / new Complex(gy, b)).Imaginary));
            }
        if (r > 0 && r <= z0)         // series at the antenna, then shunt
            foreach (int sign in new[] { 1, -1 })
            {
                double x = sign * Math.Sqrt(r * z0 - r * r);
                exact.Add((false, x - load.Imaginary, -1 / -(1 / new Complex(r, x)).Imaginary));
            }

        // A reactance as a part: positive is an inductor, negative a capacitor; none when it is negligible.
        IEnumerable<MatchingNetwork.Element?> Parts(bool shunt, double x) =>
            !double.IsFinite(x) || Math.Abs(x) > 1e4 * z0 ? (shunt ? [null] : [])
            : Math.Abs(x) < 1e-3 * z0 ? (shunt ? [] : [null])
            : x > 0 ? Near(x / w).Select(v => (MatchingNetwork.Element?)new(shunt, 'L', v))
            : Near(-1 / (w * x)).Select(v => (MatchingNetwork.Element?)new(shunt, 'C', v));

        var proposals = new List<MatchProposal>();
        foreach (var (shuntFirst, x1, x2) in exact)
        {
            // null stands for no part (a series short or a shunt open); no choice drops the solution
            var best = (from a in Parts(shuntFirst, x1)
                        from b in Parts(!shuntFirst, x2)
                        let n = new MatchingNetwork(new[] { a, b }.OfType<MatchingNetwork.Element>())
                        where n.Elements.Count > 0
                        select n).MinBy(n => S11(n.Transform(load, hz), z0));
            if (best is null || proposals.Any(p => p.Network.ToString() == best.ToString())) continue;
            var band = DesignAdvisor.BandAround(best.Apply(results), hz);
            proposals.Add(new MatchProposal(best, 20 * Math.Log10(Math.Max(S11(best.Transform(load, hz), z0), 1e-12)),
                band?.LowHz, band?.HighHz, string.Join(", ", best.Elements.Select(e => (e.Shunt ? "shunt " : "series ") + e.Kind))));
        }
        return [.. proposals.OrderBy(p => p.S11dB)];
    }

    static double S11(Complex z, double z0) => ((z - z0) / (z + z0)).Magnitude;
}
