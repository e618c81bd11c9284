namespace AntennaCore.Propagation;

using AntennaCore.OpenEms;

/// <summary>
/// <para>Winst van een verre-veldpatroon in het horizontale vlak van de kamer,
/// bij de gegeven orientering van de antenne. Er wordt in stappen van 2° rond
/// gekeken; het gemiddelde wordt genomen in lineair vermogen, niet in dB.</para>
/// </summary>
public static class HorizonGain
{
    /// <summary>
    /// <paramref name="mismatch"/> is de bekende verliesfactor 1 - |Γ|² (1 = geen).
    /// </summary>
    public static (double PeakDbi, double MeanDbi, double PeakAngleDeg) Of(
        FarFieldResult ff, RoomSetup orientation, double mismatch = 1.0)
    {
        // The clamp keeps mismatchDb within -60..0 dB, even for zero or negative input. For
        // example, 0.5 gives -3.01 dB.
        var mismatchDb = 10 * Math.Log10(Math.Clamp(mismatch, 1e-6, 1));
        var peak = double.NegativeInfinity;
        var peakAngle = 0.0;
        var sum = 0.0;
        var count = 0;

        // Takes 180 samples at 0, 2, ... 358 degrees, so count is never zero.
        for (var d = 0.0; d < 360; d += 2)
        {
            var a = d * Math.PI / 180;
            var (x, y, z) = RoomCoverage.ToAntenna(orientation, Math.Cos(a), Math.Sin(a), 0);
            var g = GainToward(ff, x, y, z) + mismatchDb;

            // Averages in linear power: 0 dBi and -10 dBi give 10·log10(0.55) = -2.6 dBi, not -5.
            sum += Math.Pow(10, g / 10);
            // Strict > keeps the first angle when peaks tie.
            if (g > peak)
            {
                peak = g;
                peakAngle = d;
            }

            count++;
        }

        return (peak, 10 * Math.Log10(sum / count), peakAngle);
    }

    /// <summary>
    /// De winst in de richting (x, y, z), genomen bij het dichtstbijzijnde
    /// roosterpunt in theta en phi.
    /// </summary>
    public static double GainToward(FarFieldResult ff, double x, double y, double z)
    {
        var l = Math.Sqrt(x * x + y * y + z * z);
        // The clamp absorbs rounding just beyond ±1 before Acos.
        var theta = Math.Acos(Math.Clamp(z / l, -1, 1)) * 180 / Math.PI;
        // Atan2 gives -180..180 degrees, while the grid may use 0..360, so phi is matched with
        // wraparound.
        var phi = Math.Atan2(y, x) * 180 / Math.PI;

        return ff.GainTotalDbi(Nearest(ff.ThetaDeg, theta), NearestAngle(ff.PhiDeg, phi));
    }

    /// <summary>
    /// Linear scan; on a tie the lowest index wins.
    /// </summary>
    internal static int Nearest(double[] values, double v)
    {
        var best = 0;
        for (var i = 1; i < values.Length; i++)
        {
            if (Math.Abs(values[i] - v) < Math.Abs(values[best] - v))
            {
                best = i;
            }
        }

        return best;
    }

    private static int NearestAngle(double[] values, double deg)
    {
        // Wrapped distance in 0..180. The +540 keeps the value positive because % takes the sign
        // of the dividend. For example, 359 against 1 gives 2.
        double Diff(double a, double b) => Math.Abs(((a - b) % 360 + 540) % 360 - 180);

        var best = 0;
        for (var i = 1; i < values.Length; i++)
        {
            if (Diff(values[i], deg) < Diff(values[best], deg))
            {
                best = i;
            }
        }

        return best;
    }
}
