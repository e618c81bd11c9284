using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>
/// Post-processing of the voltage and current probe files with a DFT: input impedance and S11.
/// </summary>
public class PortResults
{
    /// <summary>Frequency points [Hz].</summary>
    public required double[] FrequencyHz { get; init; }

    /// <summary>Input impedance at the feed point [Ohm]: ratio of the voltage and the current spectrum.</summary>
    public required Complex[] Zin { get; init; }

    /// <summary>Port reference impedance [Ohm].</summary>
    public required double Z0 { get; init; }

    /// <summary>Port coupling S(k,1) of the further ports, each normalised to its own reference impedance.</summary>
    public List<PortCoupling> Coupling { get; init; } = [];

    /// <summary>S11 at the reference impedance [complex].</summary>
    public Complex[] S11 => [.. Zin.Select(z => (z - Z0) / (z + Z0))];

    /// <summary>Port coupling S(k,1) normalised to the reference impedance of each port:
    /// a_1=(U_1+Z0_1*I_1)/(2*sqrt(Z0_1)), b_k=(U_k-Z0_k*I_k)/(2*sqrt(Z0_k)), S=b_k/a_1.</summary>
    public static Complex[] Transmission(string u1, string i1, double z01, string uk, string ik, double z0k, double[] freqs)
    {
        // Each probe is read and transformed on its own, so each spectrum uses the step of its own
        // first two samples.
        Complex[] Spectrum(string file)
        {
            (double[] t, double[] v) = ReadProbe(file);
            return Dft(t, v, freqs);
        }
        Complex[] U1 = Spectrum(u1), I1 = Spectrum(i1), Uk = Spectrum(uk), Ik = Spectrum(ik);
        // Outgoing wave at port k over incident wave at port 1, per frequency index n; a zero
        // incident wave gives a non-finite Complex value rather than an exception.
        Complex Ratio(int n) => (Uk[n] - z0k * Ik[n]) / (2.0 * Math.Sqrt(z0k)) / ((U1[n] + z01 * I1[n]) / (2.0 * Math.Sqrt(z01)));
        return [.. Enumerable.Range(0, freqs.Length).Select(Ratio)];
    }

    /// <summary>S11 in dB.</summary>
    public double[] S11dB => [.. S11.Select(s => 20 * Math.Log10(Math.Max(s.Magnitude, 1e-12)))];

    /// <summary>Voltage standing-wave ratio.</summary>
    public double[] Vswr => [.. S11.Select(s => { double g = Math.Min(s.Magnitude, 0.999999); return (1 + g) / (1 - g); })];

    /// <summary>Extracts Zin(f) from the probe files: Zin = Dft(Voltage) / Dft(Current).</summary>
    public static PortResults FromProbeFiles(string voltageFile, string currentFile, double z0, double fStart, double fStop, int points)
    {
        (double[] tV, double[] v) = ReadProbe(voltageFile);
        (double[] tI, double[] i) = ReadProbe(currentFile);
        // Inclusive linear grid; points == 1 avoids a division by zero. Example: 1e9 to 2e9 Hz
        // with 5 points gives 1.0, 1.25, 1.5, 1.75 and 2.0 GHz.
        double[] freqs = [.. Enumerable.Range(0, points).Select(k => points == 1 ? fStart : fStart + (fStop - fStart) * k / (points - 1))];
        Complex[] vf = Dft(tV, v, freqs);
        // Both spectra share one grid, so index k pairs the same frequency; the dt factor cancels
        // only when both probes have the same step.
        Complex[] iff = Dft(tI, i, freqs);
        Complex[] zin = new Complex[freqs.Length];
        for (int k = 0; k < freqs.Length; k++)
            zin[k] = vf[k] / iff[k];
        return new PortResults { FrequencyHz = freqs, Zin = zin, Z0 = z0 };
    }

    /// <summary>Reads a probe file: the first two columns are the time and the value, comment lines begin with '%'.
    /// Further columns are ignored.</summary>
    public static (double[] Time, double[] Value) ReadProbe(string path)
    {
        List<double> t = [], v = [];
        foreach (string rawLine in File.ReadLines(path))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '%')
                continue;
            // Space, tab and comma all separate columns; empty entries are dropped, so runs of
            // blanks count as one separator.
            string[] items = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
            // Invariant culture keeps '.' as the decimal point on any locale; a row is kept only
            // when both columns parse, so t and v stay the same length.
            if (items.Length >= 2 && double.TryParse(items[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double time)
                                   && double.TryParse(items[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                t.Add(time);
                v.Add(value);
            }
        }
        // Dft takes its step from t[1] - t[0], so fewer than two samples cannot be transformed.
        if (t.Count < 2)
            throw new InvalidDataException($"Probe file {Path.GetFileName(path)} has no data");
        return (t.ToArray(), v.ToArray());
    }

    /// <summary>Discrete Fourier transform of the samples (t[i], v[i]) at the frequencies freqs [Hz]: X(f) = sum v*e^(-j2pi f t) * dt.
    /// The common dt factor appears in Zin as ratio of two identically sampled probes, so a constant scale factor is sufficient here.</summary>
    public static Complex[] Dft(double[] t, double[] v, double[] freqs)
    {
        // Only the first two samples set the step, so the sum expects uniformly spaced times.
        double dt = t[1] - t[0];
        var result = new Complex[freqs.Length];
        // Each iteration writes only result[k], so the frequencies can run in parallel without
        // locking.
        System.Threading.Tasks.Parallel.For(0, freqs.Length, k =>
        {
            double w = -2.0 * Math.PI * freqs[k];
            double re = 0, im = 0;
            for (int i = 0; i < t.Length; i++)
            {
                double phase = w * t[i];
                double c = Math.Cos(phase), s = Math.Sin(phase);
                re += v[i] * c;
                im += v[i] * s;
            }
            result[k] = new Complex(re * dt, im * dt);
        });
        return result;
    }

    /// <summary>Reads the resonant frequency (the minimum of the S11 dB curve) and the -10dB bandwidth where an edge is present.</summary>
    public (double FrequencyHz, double S11dB, double? LowHz, double? HighHz) Resonance(double thresholdDb = -10)
    {
        double[] db = S11dB;

        // Strict comparison keeps the lowest-frequency point on ties; an empty grid makes
        // db[minimum] below throw.
        int minimum = 0;
        for (int i = 1; i < db.Length; i++)
            if (db[i] < db[minimum])
                minimum = i;

        if (db[minimum] > thresholdDb)
            return (FrequencyHz[minimum], db[minimum], null, null);

        // The band grows outward over neighbouring points at or below the threshold and stops at
        // the grid ends, without interpolation. Example: -5, -12, -20, -11, -4 dB at -10 gives
        // minimum 2, low 1, high 3.
        int low = minimum;
        while (low > 0 && db[low - 1] <= thresholdDb)
            low--;
        int high = minimum;
        while (high < db.Length - 1 && db[high + 1] <= thresholdDb)
            high++;
        return (FrequencyHz[minimum], db[minimum], FrequencyHz[low], FrequencyHz[high]);
    }

    /// <summary>Saves f, Re(Zin), Im(Zin), S11dB, VSWR to CSV.</summary>
    public void SaveCsv(string path)
    {
        using StreamWriter writer = new(path);
        writer.WriteLine("f_Hz,Re_Zin,Im_Zin,S11_dB,VSWR");
        double[] s11 = S11dB, vswr = Vswr;
        for (int i = 0; i < FrequencyHz.Length; i++)
            writer.WriteLine(string.Join(',', [FrequencyHz[i].ToString("R", CultureInfo.InvariantCulture),
                Zin[i].Real.ToString("R", CultureInfo.InvariantCulture), Zin[i].Imaginary.ToString("R", CultureInfo.InvariantCulture),
                s11[i].ToString("R", CultureInfo.InvariantCulture), vswr[i].ToString("R", CultureInfo.InvariantCulture)]));
    }

    /// <summary>Writes an S1p (Touchstone) with S11 - readable by any network analyser.</summary>
    public void SaveTouchstone(string path)
    {
        using StreamWriter writer = new(path);
        writer.WriteLine("! LW RF Studio - PCB Antenna Lab (openEMS)");
        // Option line: frequency in Hz, S-parameters, real/imaginary pairs, reference resistance
        // Z0.
        writer.WriteLine("# HZ S RI R " + Z0.ToString(CultureInfo.InvariantCulture));
        Complex[] s11 = S11;
        for (int i = 0; i < FrequencyHz.Length; i++)
            writer.WriteLine(string.Join(' ', [FrequencyHz[i].ToString("R", CultureInfo.InvariantCulture),
                s11[i].Real.ToString("R", CultureInfo.InvariantCulture), s11[i].Imaginary.ToString("R", CultureInfo.InvariantCulture)]));
    }
}
