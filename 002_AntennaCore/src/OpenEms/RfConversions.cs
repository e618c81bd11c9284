namespace AntennaCore.OpenEms;

/// <summary>The figures an analyser reports for a mismatch, derived from its
/// reflection coefficient.</summary>
/// <param name="Reflection">Magnitude of the reflection coefficient, 0 to 1.</param>
public sealed record Mismatch(double Reflection)
{
    /// <summary>Return loss: the mismatch as a positive number of decibels.</summary>
    public double ReturnLossDb => -20 * Math.Log10(Math.Max(Reflection, 1e-12));

    /// <summary>Voltage standing-wave ratio: <b>1</b> is a match, infinitely large a
    /// dead short or an open line.</summary>
    public double Vswr => Reflection >= 1 ? double.PositiveInfinity : (1 + Reflection) / (1 - Reflection);

    /// <summary>Power the mismatch hands back.</summary>
    public double ReflectedPower => Reflection * Reflection;

    /// <summary>Power it keeps.</summary>
    public double TransmittedPower => 1 - ReflectedPower;

    /// <summary>Mismatch loss: delivered power lost to reflection, in decibels.</summary>
    public double MismatchLossDb =>
        TransmittedPower <= 0 ? double.PositiveInfinity : -10 * Math.Log10(TransmittedPower);
}

/// <summary>Conversions between the several ways a mismatch is quoted, and between a
/// frequency and the length of a quarter-wave stub.</summary>
public static class RfConversions
{
    /// <summary>The speed of electromagnetic propagation in free space, in metres per
    /// second.</summary>
    public const double SpeedOfLight = 299_792_458;

    /// <summary>A mismatch from a return loss in decibels; the sign is ignored.</summary>
    public static Mismatch FromReturnLoss(double db) => new(Math.Pow(10, -Math.Abs(db) / 20));

    /// <summary>A mismatch from the voltage standing-wave ratio an analyser reports,
    /// which cannot be below unity.</summary>
    public static Mismatch FromVswr(double vswr)
    {
        // A ratio below 1 would give a negative reflection coefficient; exactly 1 is a perfect
        // match and gives 0.
        if (vswr < 1) throw new ArgumentOutOfRangeException(nameof(vswr), "VSWR is at least 1");
        // For example, a VSWR of 2 gives (2 − 1) / (2 + 1) = 1/3, which is about 9.5 dB of return
        // loss.
        return new Mismatch((vswr - 1) / (vswr + 1));
    }

    /// <summary>A mismatch taken directly: <b>0</b> a match, <b>1</b> a clean mirror.</summary>
    public static Mismatch FromReflection(double gamma)
    {
        // A value of 1 is accepted, and the Mismatch then reports infinite VSWR and mismatch loss
        // instead of dividing by zero.
        if (gamma is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(gamma), "|Γ| is between 0 and 1");
        // For example, 0.5 gives 6.02 dB return loss, a VSWR of 3, 25% reflected power and 1.25 dB
        // mismatch loss.
        return new Mismatch(gamma);
    }

    /// <summary>The frequency, in hertz, at which a stub of this length sits at a
    /// quarter wavelength in a medium of the given effective permittivity.</summary>
    public static double QuarterWaveFrequency(double lengthMm, double effectivePermittivity = 1) =>
        SpeedOfLight / Math.Sqrt(effectivePermittivity) / (4 * lengthMm / 1e3);

    /// <summary>The length, in millimetres, that puts the resonance at the given
    /// frequency, the reverse read of <see cref="QuarterWaveFrequency"/>.</summary>
    public static double QuarterWaveLength(double frequencyHz, double effectivePermittivity = 1) =>
        SpeedOfLight / Math.Sqrt(effectivePermittivity) / frequencyHz / 4 * 1e3;

    /// <summary>Scales a length known at one frequency to another frequency.</summary>
    public static double ScaleLength(double knownLength, double knownHz, double newHz) =>
        knownLength * knownHz / newHz;
}
