using System.Globalization;
using System.Numerics;
using AntennaCore.Analysis;

namespace AntennaCore.OpenEms;

/// <summary>The performance figures of a run and how they rate.</summary>
public sealed class PerformanceReport
{
    /// <summary>One figure: its name, its measured value as text, its traffic light, its score for the
    /// radar chart (0 poor to 1 good) and a line on what it means.</summary>
    public sealed record Figure(string Name, string Value, Rating Rating, double Score, string Note);

    public double TargetHz { get; init; }
    /// <summary>The deepest S11 of the sweep and where it is.</summary>
    public double ResonanceHz { get; init; }
    public double ResonanceDb { get; init; }
    public Complex ZAtTarget { get; init; }
    public double S11AtTargetDb { get; init; }
    public double VswrAtTarget { get; init; }
    /// <summary>The −10 dB band that holds the target, or null when S11 is above −10 dB there.</summary>
    public (double LowHz, double HighHz)? Band { get; init; }
    /// <summary>Radiation efficiency (0–1), peak gain and directivity; null without a far field.</summary>
    public double? Efficiency { get; init; }
    public double? PeakGainDbi { get; init; }
    public double? DirectivityDbi { get; init; }
    /// <summary>False when the results come from a coarse preset and are an estimate.</summary>
    public bool Adaptive { get; init; }
    public List<Figure> Figures { get; init; } = [];
    /// <summary>The worst traffic light of the figures that could be rated.</summary>
    public Rating Overall => Figures.Select(f => f.Rating).Where(r => r != Rating.Unknown)
        .DefaultIfEmpty(Rating.Unknown).MaxBy(r => r switch { Rating.Poor => 3, Rating.Fair => 2, Rating.Good => 1, _ => 0 });

    /// <summary>A frequency in GHz as the reports write it, e.g. "2.441 GHz".</summary>
    public static string Ghz(double hz) => (hz / 1e9).ToString("0.###", CultureInfo.InvariantCulture) + " GHz";

    /// <summary>The value at <paramref name="hz"/>, linear between the two samples around it (ascending
    /// frequencies); outside the sweep the end value.</summary>
    public static Complex Interpolate(double[] fHz, Complex[] v, double hz)
    {
        int i = Array.BinarySearch(fHz, hz);
        if (i >= 0) return v[i];
        i = ~i;
        if (i == 0) return v[0];
        if (i == fHz.Length) return v[^1];
        double t = (hz - fHz[i - 1]) / (fHz[i] - fHz[i - 1]);
        return v[i - 1] + t * (v[i] - v[i - 1]);
    }

    /// <summary>
    /// The figures at the target frequency. <paramref name="adaptive"/> is true for results of a mesh fine
    /// enough to trust (the Accurate preset): a resonance off the target is then only fair within 2 %,
    /// where an estimate from a coarser preset is allowed 5 %, the shift such a mesh can give.
    /// </summary>
    public static PerformanceReport Compute(PortResults results, FarFieldResult? farField, double targetHz, bool adaptive)
    {
        static string F(double v, string format) => v.ToString(format, CultureInfo.InvariantCulture);
        static double Clamp(double v) => Math.Clamp(v, 0, 1);
        var (resHz, resDb, _, _) = results.Resonance();
        var s11 = Interpolate(results.FrequencyHz, results.S11, targetHz);
        var z = Interpolate(results.FrequencyHz, results.Zin, targetHz);
        double db = 20 * Math.Log10(Math.Max(s11.Magnitude, 1e-12));
        double g = Math.Min(s11.Magnitude, 0.999999), vswr = (1 + g) / (1 - g);
        var band = DesignAdvisor.BandAround(results, targetHz);
        double shift = resHz / targetHz - 1, fair = adaptive ? 0.02 : 0.05;
        string estimate = adaptive ? "" : " (an estimate: coarse preset)";
        var figures = new List<Figure>
        {
            new("Frequency", Ghz(resHz),
                band is not null || Math.Abs(shift) <= 0.01 ? Rating.Good : Math.Abs(shift) <= fair ? Rating.Fair : Rating.Poor,
                Clamp(1 - Math.Abs(shift) / 0.1),
                $"Deepest S11 {F(resDb, "0.0")} dB, {F(100 * shift, "+0.0;-0.0")} % from {Ghz(targetHz)}{estimate}."),
            new("Match", $"{F(db, "0.0")} dB", db <= -10 ? Rating.Good : db <= -6 ? Rating.Fair : Rating.Poor, Clamp(-db / 20),
                $"S11 at {Ghz(targetHz)}: VSWR {F(vswr, "0.00")}, Z = {F(z.Real, "0.0")} {(z.Imaginary < 0 ? "−" : "+")} j{F(Math.Abs(z.Imaginary), "0.0")} Ω."),
        };
        double rel = band is { } b ? (b.HighHz - b.LowHz) / targetHz : 0;
        figures.Add(new("Bandwidth", band is { } bb ? $"{F((bb.HighHz - bb.LowHz) / 1e6, "0")} MHz" : "none",
            rel >= 0.04 ? Rating.Good : rel >= 0.015 ? Rating.Fair : Rating.Poor, Clamp(rel / 0.08),
            band is { } b2 ? $"The −10 dB band is {Ghz(b2.LowHz)} – {Ghz(b2.HighHz)} ({F(100 * rel, "0.0")} %)." : $"S11 is above −10 dB at {Ghz(targetHz)}."));
        (double Gain, double, double)? peak = farField?.PeakGain();
        figures.Add(farField is null
            ? new("Efficiency", "–", Rating.Unknown, 0, "No radiation pattern in these results.")
            : new("Efficiency", $"{F(100 * farField.Efficiency, "0")} %",
                farField.Efficiency >= 0.7 ? Rating.Good : farField.Efficiency >= 0.4 ? Rating.Fair : Rating.Poor, Clamp(farField.Efficiency),
                $"Radiation efficiency at {Ghz(farField.FrequencyHz)}."));
        figures.Add(peak is not { } pk
            ? new("Gain", "–", Rating.Unknown, 0, "No radiation pattern in these results.")
            : new("Gain", $"{F(pk.Gain, "0.0")} dBi", pk.Gain >= 0 ? Rating.Good : pk.Gain >= -3 ? Rating.Fair : Rating.Poor,
                Clamp((pk.Gain + 6) / 10), $"Peak gain; directivity {F(farField!.DirectivityDbi, "0.0")} dBi."));
        return new PerformanceReport
        {
            TargetHz = targetHz, ResonanceHz = resHz, ResonanceDb = resDb,
            ZAtTarget = z, S11AtTargetDb = db, VswrAtTarget = vswr,
            Band = band, Efficiency = farField?.Efficiency, PeakGainDbi = peak?.Gain, DirectivityDbi = farField?.DirectivityDbi,
            Adaptive = adaptive, Figures = figures,
        };
    }
}
