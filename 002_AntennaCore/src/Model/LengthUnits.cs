using System.Text.RegularExpressions;

namespace AntennaCore.Model;

/// <summary>
/// Any unit other than Inch or Mil, including an undefined value, falls back to millimetres with
/// factor 1.
/// </summary>
public static class LengthUnits
{
    /// <summary>Millimetres per display unit.</summary>
    public static double Factor(this LengthUnit unit) =>
        unit switch { LengthUnit.Inch => 25.4, LengthUnit.Mil => 0.0254, _ => 1.0 };

    /// <summary>Short symbol ('mm', 'in', 'mil').</summary>
    public static string Symbol(this LengthUnit unit) =>
        unit switch { LengthUnit.Inch => "in", LengthUnit.Mil => "mil", _ => "mm" };

    /// <summary>Long name ('mm', 'inch', 'mil (thou)').</summary>
    public static string Label(this LengthUnit unit) =>
        unit switch { LengthUnit.Inch => "inch", LengthUnit.Mil => "mil (thou)", _ => "mm" };

    /// <summary>Convert a millimetre value into the chosen display unit.</summary>
    public static double FromMm(this LengthUnit unit, double mm) => mm / unit.Factor();

    /// <summary>Convert a display-unit value back to millimetres.</summary>
    public static double ToMm(this LengthUnit unit, double value) => value * unit.Factor();

    /// <summary>'2.5 in'-style label; the number of decimals depends on the unit.</summary>
    public static string Format(this LengthUnit unit, double mm, bool withSymbol = true)
    {
        // Decimals depend on the unit: inch keeps 4, mil 1, mm 3. For example, 1 mm gives "0.0394
        // in" or "39.4 mil", and trailing zeros are dropped.
        var value = unit switch
        {
            LengthUnit.Inch => unit.FromMm(mm).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
            LengthUnit.Mil => unit.FromMm(mm).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
            _ => unit.FromMm(mm).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        };
        return withSymbol ? value + " " + unit.Symbol() : value;
    }

    /// <summary>Factor for a length suffix token ('mm','cm','um','mil','mils','in',
    /// 'inch'), for the parameter-table parser. False on unknown tokens.</summary>
    public static bool TryFactorOfSuffix(string suffix, out double mmPerUnit)
    {
        // Matching ignores case, so "MM" and "Inch" are accepted. A null suffix throws here.
        switch (suffix.ToLowerInvariant())
        {
            case "mm": mmPerUnit = 1; return true;
            case "cm": mmPerUnit = 10; return true;
            case "um": mmPerUnit = 0.001; return true;
            case "mil":
            case "mils": mmPerUnit = 0.0254; return true;
            case "in":
            case "inch": mmPerUnit = 25.4; return true;
            default: mmPerUnit = 0; return false;
        }
    }
}

public static class ParameterTable
{
    // name<sep>value[unit]; separator is '=' | ':' | tab | spaces; comma decimals
    // ride along inside the number (not mid-row, so list separators stay).
    // Unit lengths normalise to mm.
    private static readonly Regex Row = new(
        @"^\s*(?<name>[A-Za-z_]\w*)\s*[:=\t ]\s*(?<value>[-+]?\d+(?:[.,]\d+)?(?:[eE][-+]?\d+)?)" +
        @"\s*(?<unit>mm|mils?|um|µm|cm|in|inch|m)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Parse "NAME = value" rows → (name, value in mm). Length units
    /// (mm/cm/m/in/µm/mil) convert; bare numbers stay as-is.</summary>
    public static List<(string Name, double ValueMm)> Parse(string text)
    {
        var list = new List<(string, double)>();
        // Carriage returns are stripped first so CRLF and LF pastes split into the same rows.
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var m = Row.Match(line);
            // Rows that don't match, including blank lines and headers, are skipped without error.
            if (!m.Success)
                continue;
            // A comma decimal is turned into a point and parsed invariantly, so "2,5" reads as 2.5
            // in any locale.
            var v = double.Parse(m.Groups["value"].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            // No unit leaves an empty group, which maps to factor 1, so the number is kept
            // unchanged.
            var unit = m.Groups["unit"].Value.ToLowerInvariant();
            // Rounding to 9 decimals keeps values such as 1.5 in → 38.1 mm free of floating-point
            // tails.
            list.Add((m.Groups["name"].Value, Math.Round(v * unit switch
            {
                "mil" or "mils" => 0.0254,
                "um" or "µm" => 0.001,
                "cm" => 10,
                "in" or "inch" => 25.4,
                "m" => 1000,
                _ => 1,
            }, 9)));
        }
        return list;
    }

    /// <summary>Apply pasted name→expression values into a project's parameter
    /// list: existing parameters (matched case-sensitively) are overwritten;
    /// new names get added. Returns (updated, added).</summary>
    public static (int Updated, int Added) Apply(AntennaProject project, string text)
    {
        var updated = 0;
        var added = 0;
        foreach (var (name, valueMm) in Parse(text))
        {
            // G9 with invariant culture always writes a point decimal into the expression.
            var value = valueMm.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
            // A name repeated in one paste is added once, then counted as updated and overwritten
            // by later rows.
            var existing = project.Parameters.FirstOrDefault(p => p.Name == name);
            if (existing is not null)
            {
                existing.Expression = value;
                updated++;
                continue;
            }
            project.Parameters.Add(new() { Name = name, Expression = value, Description = "pasted" });
            added++;
        }
        return (updated, added);
    }
}
