using System.Text.Json;
using System.Text.Json.Serialization;
using AntennaCore.Tuning;

namespace AntennaCore.Design;

/// <summary>GP models for one template (log-frequency, resistance at the dip), JSON-serializable.</summary>
public sealed class TemplateModel
{
    public string Key { get; set; } = "";
    public string Trained { get; set; } = "";
    public List<string> Inputs { get; set; } = new();
    public List<double> Lo { get; set; } = new();
    public List<double> Hi { get; set; } = new();
    /// <summary>
    /// Each scaled row lines up by index with LogF, R and S11.
    /// </summary>
    public List<double[]> X { get; set; } = new();
    public List<double> LogF { get; set; } = new();
    public List<double> R { get; set; } = new();
    public List<double> S11 { get; set; } = new();
    public List<double> ScalesF { get; set; } = new();
    public List<double> ScalesR { get; set; } = new();
    public double NoiseF { get; set; }
    public double NoiseR { get; set; }
    public double ErrorMedianPct { get; set; }
    public double Error90Pct { get; set; }

    /// <summary>Factor mapping the no-board brick resonance to the as-built board resonance (1.0 until fitted).</summary>
    public double Calibration { get; set; } = 1.0;

    /// <summary>Secondary-block GP (two stacked bricks), when present.</summary>
    [JsonIgnore]
    public TemplateModel? High { get; set; }

    /// <summary>
    /// Maps each input onto 0..1 across its trained range, in Inputs order; for example, Lo 10, Hi
    /// 30 and value 15 give 0.25. A missing name throws, and values outside the range give results
    /// below 0 or above 1.
    /// </summary>
    public double[] Scale(IReadOnlyDictionary<string, double> v)
        => Inputs.Select((n, k) => (v[n] - Lo[k]) / (Hi[k] - Lo[k])).ToArray();

    public (double Hz, double SdRel, double R) Predict(IReadOnlyDictionary<string, double> values)
    {
        // The processes are rebuilt lazily from the stored points and hyperparameters, because
        // they are not serialized, and they are not refitted.
        _gpF ??= GaussianProcess.With(X, LogF, ScalesF, NoiseF);
        _gpR ??= GaussianProcess.With(X, R, ScalesR, NoiseR);
        var x = Scale(values);
        var (mu, sd) = _gpF.Predict(x);
        // The frequency process works in log Hz, so exp restores hertz and its sd is a relative
        // spread. A calibration at or below zero is treated as 1.
        return (Math.Exp(mu) * (Calibration > 0 ? Calibration : 1.0), sd, _gpR.Predict(x).Mean);
    }

    GaussianProcess? _gpF, _gpR;

    public static TemplateModel Fit(DesignSpec spec,
        IReadOnlyList<(Dictionary<string, double> v, double hz, double r, double s11)> rows, string trained)
    {
        var m = new TemplateModel
        {
            Key = spec.Key, Trained = trained,
            Inputs = spec.Inputs.Select(i => i.Name).ToList(),
            Lo = spec.Inputs.Select(i => i.Lo).ToList(),
            Hi = spec.Inputs.Select(i => i.Hi).ToList(),
        };
        foreach (var (v, hz, r, s11) in rows)
        {
            m.X.Add(m.Scale(v));
            // hz must be positive for the log.
            m.LogF.Add(Math.Log(hz));
            m.R.Add(Math.Clamp(r, 0.0, 200.0));   // cap dissipative-coupled cells so a few don't dominate
            m.S11.Add(s11);
        }
        var gpF = GaussianProcess.Fit(m.X, m.LogF);
        var gpR = GaussianProcess.Fit(m.X, m.R);
        m.ScalesF = gpF.LengthScales.ToList();
        m.NoiseF = gpF.Noise;
        m.ScalesR = gpR.LengthScales.ToList();
        m.NoiseR = gpR.Noise;
        return m;
    }

    /// <summary>Finds the radiator's dip and its impedance there: the first local minimum of S<sub>11</sub> between
    /// <paramref name="loHz"/> and <paramref name="hiHz"/> at or below <paramref name="dipDb"/> that lies at least 3 dB under
    /// the highest S<sub>11</sub> on either side of it. When no dip qualifies, the lowest point in the band is reported.</summary>
    public static (double hz, double rOhm, double s11dB) Measure(OpenEms.PortResults r,
        double dipDb = -5, double loHz = 0, double hiHz = double.MaxValue)
    {
        // w is the half-width of the local-minimum window, at least 2; with 600 samples, w is 10.
        var s = r.S11dB; int n = s.Length; int w = Math.Max(2, n / 60);
        int lo = Array.FindIndex(r.FrequencyHz, f => f >= loHz);
        // An empty or inverted band falls back to the whole sweep.
        int hi = Array.FindLastIndex(r.FrequencyHz, f => f <= hiHz); if (lo < 0 || hi < lo) { lo = 0; hi = n - 1; }
        // first pass: a local minimum standing well below its surroundings
        for (int i = Math.Max(w, lo); i < Math.Min(n - w, hi + 1); i++)
        {
            if (s[i] > dipDb) continue; bool local = true;
            // Only a strictly lower neighbour disqualifies, so the first point of a flat bottom
            // qualifies.
            for (int j = i - w; j <= i + w && local; j++) if (s[j] < s[i]) local = false;
            if (!local) continue;
            const int k = 6; int wsub = Math.Max(0, i - k * w);
            // The surround is 6w samples on each side; with w of 10, that is 60 samples before and
            // 60 from i onward, clipped at the array ends.
            double surround = Math.Max(s.Skip(wsub).Take(k * w).Max(), s.Skip(i).Take(k * w).Max());
            if (surround - s[i] >= 3.0) return (r.FrequencyHz[i], r.Zin[i].Real, s[i]);
        }
        int g = lo; for (int i = lo + 1; i <= hi; i++) if (s[i] < s[g]) g = i;   // no dip → lowest point in the band, reported as-is
        return (r.FrequencyHz[g], r.Zin[g].Real, s[g]);
    }

    public string ToJson() => JsonSerializer.Serialize(this);
    public static TemplateModel FromJson(string json)
        => JsonSerializer.Deserialize<TemplateModel>(json) ?? throw new InvalidDataException("empty model");

    /// <summary>Load the trained model for a template (e.g. "hbres-64"), with its high-band block when present, or null.</summary>
    public static TemplateModel? ForTemplate(string key)
    {
        var asm = typeof(TemplateModel).Assembly;
        using var s = asm.GetManifestResourceStream($"Templates.models.{key}.model.json");
        if (s is null) return null;
        using var reader = new StreamReader(s);
        var m = FromJson(reader.ReadToEnd());
        // High is excluded from JSON, so it loads from its own resource.
        using var hs = asm.GetManifestResourceStream($"Templates.models.{key}.high.model.json");
        if (hs != null)
        {
            using var highReader = new StreamReader(hs);
            m.High = FromJson(highReader.ReadToEnd());
        }
        return m;
    }
}
