using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>One S11 reference trace, the target shown beside the EM charts. Loaded from a
/// Touchstone .s1p or a plain two-column frequency,S11_dB CSV.</summary>
public class ReferenceTrace {
    public required string Name { get; init; }
    public required double[] FrequencyHz { get; init; }
    public required double[] S11dB { get; init; }
    /// <summary>Complex S11 (linear magnitude + phase) — populated only for .s1p loads; the
    /// CSV reader leaves it null.</summary>
    public Complex[]? S11 { get; init; }

    /// <summary>Load a one-port Touchstone .s1p (RI, MA or DB data) or a two-column
    /// frequency + S11_dB CSV, chosen by the file extension.</summary>
    public static ReferenceTrace Load(string path) =>
        Path.GetExtension(path).Equals(".s1p", StringComparison.OrdinalIgnoreCase) ? ReadS1p(path) : ReadCsv(path);

    private static ReferenceTrace ReadS1p(string path) {
        double scale = 1e9;                      // Hz per frequency unit; .s1p default is GHz
        string format = "MA";                    // RI / MA / DB — default MA
        var hz = new List<double>(); var z = new List<Complex>();
        foreach (string raw in File.ReadLines(path)) {
            // Anything after '!' is a Touchstone comment, so a line holding only a comment ends up
            // empty and is skipped.
            string line = raw.Split('!')[0].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('#')) {
                // Option tokens are matched case-insensitively and unknown ones are ignored; a
                // later option line overrides units or format set by an earlier one.
                foreach (string tok in line[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(o => o.ToUpperInvariant())) {
                    switch (tok) {
                        case "HZ": scale = 1; break;   case "KHZ": scale = 1e3; break;
                        case "MHZ": scale = 1e6; break; case "GHZ": scale = 1e9; break;
                        case "RI": case "MA": case "DB": format = tok; break;
                    }
                }
                continue;
            }
            double[] vals = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            // Only frequency plus one complex pair is used; shorter rows are dropped, extra
            // columns ignored, and a non-numeric token makes double.Parse throw.
            if (vals.Length >= 3) {
                hz.Add(vals[0] * scale);
                z.Add(format switch {
                    "RI" => new Complex(vals[1], vals[2]),
                    "DB" => Complex.FromPolarCoordinates(Math.Pow(10, vals[1] / 20), vals[2] * Math.PI / 180),
                    _    => Complex.FromPolarCoordinates(vals[1], vals[2] * Math.PI / 180),      // MA
                });
            }
        }
        return new ReferenceTrace {
            Name = Path.GetFileNameWithoutExtension(path),
            FrequencyHz = [.. hz],
            S11 = [.. z],
            S11dB = [.. z.Select(c => 20 * Math.Log10(Math.Max(c.Magnitude, 1e-12)))],
        };
    }

    /// <summary>Header-tolerant: the first column holds frequency, a header token naming S11_dB
    /// marks the S11 column (default column 1), and when every frequency is below 1000 the
    /// values are taken as GHz, else as Hz.</summary>
    private static ReferenceTrace ReadCsv(string path) {
        List<string> lines = [.. File.ReadAllLines(path).Where(l => l.Trim().Length > 0)];
        int col = 1, start = 0;
        string[] firstFields = lines[0].Split(',', ';', '\t');
        // A first field that does not parse as a number marks the first line as a header.
        if (!double.TryParse(firstFields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) {
            start = 1;
            int c = Array.FindIndex(firstFields, h => h.Trim().Equals("S11_dB", StringComparison.OrdinalIgnoreCase));
            // A match in column 0 is ignored because that column always holds frequency.
            if (c > 0) col = c;
        }
        var hz = new List<double>(); var db = new List<double>();
        foreach (string line in lines.Skip(start)) {
            string[] f = line.Split(',', ';', '\t');
            // Rows that are too short or have an unparsable frequency or S11 field are skipped
            // silently.
            if (f.Length > col && double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double fval)
                               && double.TryParse(f[col], NumberStyles.Float, CultureInfo.InvariantCulture, out double dval)) {
                hz.Add(fval); db.Add(dval);
            }
        }
        // Example: 2.45 becomes 2.45e9 Hz; a single value of 1000 or more leaves every value as
        // Hz.
        if (hz.Count > 0 && hz.Max() < 1000) hz = [.. hz.Select(x => x * 1e9)];
        return new ReferenceTrace { Name = Path.GetFileNameWithoutExtension(path), FrequencyHz = [.. hz], S11dB = [.. db] };
    }
}
