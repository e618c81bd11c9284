using System.Text.RegularExpressions;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace AntennaDesigner;

/// <summary>
/// A number typed with many places (13.395593876514839) is shown shortened to about the decimals that
/// could still matter, at least two, so the column is readable: 13.4. Values that are not plain numbers
/// (u*0.5*wavelength and other formulas) pass through untouched, so a dimension typed as a parameter
/// still shows the parameter. Display only; what is stored is the full-precision value.
/// </summary>
public sealed partial class ShortNumber : IValueConverter
{
    public static readonly ShortNumber Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Non-strings and empty text come back unchanged.
        if (value is not string s || s.Length == 0) return value;
        // A single number is tried first; the list form only after.
        if (TryNumber(s, out var v)) return Format(v, s);
        // a comma-separated list of plain numbers (feed points, tile bank x/y/z/phase): shorten each one,
        // separated by the dividers the field uses on screen. Anything else is left exactly as written.
        if (s.Contains(','))
            if (s.Split(';', ',').All(p => TryNumber(p, out _)))
            {
                // a space after each divider, so the list reads as "10, 10, 10; 5, 5, 5"
                return string.Join("; ", s.Split(';').Select(pair =>
                    string.Join(", ", pair.Split(',').Select(n => TryNumber(n, out var d) ? Format(d, n) : n.Trim()))));
            }
        // Anything that is neither form is returned exactly as typed.
        return s;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value;                                // display only; the value goes back as it is

    // The text must also be a plain number with an optional sign and exponent, so an expression is
    // never shown calculated.
    static bool TryNumber(string s, out double v)
        => double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)
           && PlainNumber().IsMatch(s.Trim());

    /// <summary>
    /// Example: 0.00123 gives ceil(2.91) + 1 = 4 places, shown as 0.0012. 13.395593876514839 gives
    /// 2 places, shown as 13.4.
    /// </summary>
    static string Format(double v, string typed)
    {
        // two places, or one more than the first significant digit of a small value needs
        int digits = v == 0 ? 2 : Math.Max(2, (int)Math.Ceiling(-Math.Log10(Math.Abs(v))) + 1);
        // A short value is the value: one already showing no more places than this, or one written with
        // an exponent, is kept as typed, so nothing typed is shown in another form (25.4 is not re-written
        // as 25.399999999999999), and a long figure is still shortened.
        string t = typed.Trim();
        var dot = t.IndexOf('.');
        // 25.4 has one place against two allowed, so the typed text is returned.
        if (dot < 0 || t.Length - dot - 1 <= digits || t.Contains('e') || t.Contains('E')) return t;

        // adding 0 turns a rounded -0 into 0; '#' drops trailing zeros, so no precision is invented
        return (Math.Round(v, Math.Min(digits, 15)) + 0d).ToString("0." + new string('#', Math.Min(digits, 15)),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Optional sign, digits with an optional point or a leading point, and an optional exponent.
    /// Nothing else is allowed, so NaN, Infinity and spaced text fail, though double.TryParse takes
    /// some of them.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?$")]
    private static partial Regex PlainNumber();
}
