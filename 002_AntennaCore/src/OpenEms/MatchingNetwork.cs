using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace AntennaCore.OpenEms;

/// <summary>
/// An L/C matching network between the antenna and the source, as text: its elements from the
/// antenna outwards, separated by ';', ',' or new lines, each "series|shunt L|C value[unit]",
/// for example "series L 4.7 nH; shunt C 1.2 pF". The round-trip text is what the project stores.
/// </summary>
public sealed class MatchingNetwork
{
    public sealed record Element(bool Shunt, char Kind, double Value);

    public IReadOnlyList<Element> Elements { get; }

    public MatchingNetwork(IEnumerable<Element> elements) => Elements = [.. elements];

    private static readonly Regex Part = new(
        @"^\s*(series|shunt)\s+([LC])\s*=?\s*([0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*([pnuµm]?)\s*([HF]?)\s*$",
        RegexOptions.IgnoreCase);

    /// <summary>Reads the network text; a part that does not read throws a FormatException that names it.</summary>
    public static MatchingNetwork Parse(string text)
    {
        var parts = text.Split([';', ',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) throw new FormatException("The matching network is empty.");
        return new(parts.Select(p =>
        {
            var m = Part.Match(p);
            char kind = m.Success ? char.ToUpperInvariant(m.Groups[2].Value[0]) : ' ';
            if (!m.Success || m.Groups[5].Value.Length > 0 && char.ToUpperInvariant(m.Groups[5].Value[0]) != (kind == 'L' ? 'H' : 'F'))
                throw new FormatException($"Cannot read \"{p}\": write each part as \"series L 4.7 nH\" or \"shunt C 1.2 pF\".");
            double scale = m.Groups[4].Value switch { "p" => 1e-12, "n" => 1e-9, "u" or "µ" => 1e-6, "m" => 1e-3, _ => 1 };
            double value = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * scale;
            if (value <= 0) throw new FormatException($"\"{p}\": the value must be above zero.");
            return new Element(m.Groups[1].Value.Equals("shunt", StringComparison.OrdinalIgnoreCase), kind, value);
        }));
    }

    /// <summary>The impedance seen by the source at <paramref name="hz"/> for the antenna impedance <paramref name="load"/>.</summary>
    public Complex Transform(Complex load, double hz)
    {
        var z = load;
        foreach (var e in Elements)
        {
            double w = 2 * Math.PI * hz;
            var ze = e.Kind == 'L' ? new Complex(0, w * e.Value) : new Complex(0, -1 / (w * e.Value));
            z = e.Shunt ? z * ze / (z + ze) : z + ze;
        }
        return z;
    }

    /// <summary>The port results as the source sees them through this network.</summary>
    public PortResults Apply(PortResults r) => new()
    {
        FrequencyHz = r.FrequencyHz,
        Zin = [.. r.Zin.Select((z, k) => Transform(z, r.FrequencyHz[k]))],
        Z0 = r.Z0,
        Coupling = r.Coupling,
    };

    public override string ToString() => string.Join("; ", Elements.Select(e =>
    {
        var (v, unit) = e.Kind == 'L' ? (e.Value * 1e9, "nH") : (e.Value * 1e12, "pF");
        return $"{(e.Shunt ? "shunt" : "series")} {e.Kind} {v.ToString("0.###", CultureInfo.InvariantCulture)} {unit}";
    }));
}
