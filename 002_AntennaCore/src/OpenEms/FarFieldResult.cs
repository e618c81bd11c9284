using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>
/// The far-field pattern at one frequency, on a theta-phi grid (degrees, ascending; phi wraps at
/// 360). The field components are scaled so that |ETheta|² + |EPhi|² is the linear gain towards
/// that direction (directivity times radiation efficiency); the phases are kept.
/// </summary>
public sealed class FarFieldResult
{
    public double FrequencyHz { get; init; }
    public double[] ThetaDeg { get; init; } = [];
    public double[] PhiDeg { get; init; } = [];
    public Complex[,] ETheta { get; init; } = new Complex[0, 0];
    public Complex[,] EPhi { get; init; } = new Complex[0, 0];
    /// <summary>The peak directivity, dBi.</summary>
    public double DirectivityDbi { get; init; }
    /// <summary>Radiated over accepted power, 0 to 1.</summary>
    public double Efficiency { get; init; }

    private static double Db(double linear) => 10 * Math.Log10(Math.Max(linear, 1e-30));

    public double GainThetaDbi(int ti, int pi) => Db(Norm(ETheta[ti, pi]));
    public double GainPhiDbi(int ti, int pi) => Db(Norm(EPhi[ti, pi]));
    public double GainTotalDbi(int ti, int pi) => Db(Norm(ETheta[ti, pi]) + Norm(EPhi[ti, pi]));
    private static double Norm(Complex c) => c.Real * c.Real + c.Imaginary * c.Imaginary;

    /// <summary>The largest total gain and the direction it points to.</summary>
    public (double GainDbi, double ThetaDeg, double PhiDeg) PeakGain()
    {
        var best = (GainDbi: double.NegativeInfinity, ThetaDeg: 0.0, PhiDeg: 0.0);
        for (int i = 0; i < ThetaDeg.Length; i++)
            for (int j = 0; j < PhiDeg.Length; j++)
                if (GainTotalDbi(i, j) > best.GainDbi) best = (GainTotalDbi(i, j), ThetaDeg[i], PhiDeg[j]);
        return best;
    }

    /// <summary>
    /// A plane cut. ZeroPhi and NinetyPhi run theta round the full circle (0-180 at phi, then
    /// back at phi+180 as 180-360); Theta90 runs phi round the horizon.
    /// </summary>
    public PatternCut Cut(PatternPlane plane)
    {
        var points = new List<(double Angle, int Ti, int Pi)>();
        if (plane == PatternPlane.Theta90)
        {
            int ti = Propagation.HorizonGain.Nearest(ThetaDeg, 90);
            for (int j = 0; j < PhiDeg.Length; j++)
                if (PhiDeg[j] < 360 - 1e-9 || j == 0) points.Add((PhiDeg[j], ti, j));
        }
        else
        {
            double phi = plane == PatternPlane.ZeroPhi ? 0 : 90;
            int front = NearestPhi(phi), back = NearestPhi(phi + 180);
            for (int i = 0; i < ThetaDeg.Length; i++) points.Add((ThetaDeg[i], i, front));
            for (int i = ThetaDeg.Length - 1; i >= 0; i--)
                if (ThetaDeg[i] > 1e-9 && ThetaDeg[i] < 180 - 1e-9) points.Add((360 - ThetaDeg[i], i, back));
        }
        return new PatternCut(plane,
            [.. points.Select(p => p.Angle)],
            [.. points.Select(p => GainTotalDbi(p.Ti, p.Pi))],
            [.. points.Select(p => GainThetaDbi(p.Ti, p.Pi))],
            [.. points.Select(p => GainPhiDbi(p.Ti, p.Pi))]);
    }

    private int NearestPhi(double phi) =>
        Enumerable.Range(0, PhiDeg.Length).MinBy(j => Math.Abs(Math.IEEERemainder(PhiDeg[j] - phi, 360)));

    /// <summary>Every grid point: theta, phi and the total, theta and phi gain in dBi.</summary>
    public void SaveCsv(string path)
    {
        var c = CultureInfo.InvariantCulture;
        using var w = new StreamWriter(path);
        w.WriteLine("theta_deg,phi_deg,gain_total_dbi,gain_theta_dbi,gain_phi_dbi");
        for (int i = 0; i < ThetaDeg.Length; i++)
            for (int j = 0; j < PhiDeg.Length; j++)
                w.WriteLine(string.Format(c, "{0},{1},{2:0.###},{3:0.###},{4:0.###}",
                    ThetaDeg[i], PhiDeg[j], GainTotalDbi(i, j), GainThetaDbi(i, j), GainPhiDbi(i, j)));
    }
}

/// <summary>One plane cut of a far field: per angle (degrees) the total, theta (vertical) and phi (horizontal) gain in dBi.</summary>
public sealed record PatternCut(PatternPlane Plane, double[] AngleDeg, double[] TotalDbi, double[] ThetaDbi, double[] PhiDbi);
