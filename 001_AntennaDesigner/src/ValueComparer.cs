using System.Collections;
using System.Globalization;
using AntennaCore.Expressions;

namespace AntennaDesigner;

/// <summary>
/// Sorts a grid column by a property of its rows: by number where both values read as one (a formula
/// of constants too), otherwise as text; numbers come before text.
/// </summary>
internal sealed class ValueComparer(string propertyPath) : IComparer, IComparer<object?>
{
    public int Compare(object? x, object? y)
    {
        string a = Read(x), b = Read(y);
        double? p = Number(a), q = Number(b);
        if (p is { } pv && q is { } qv)
            return pv.CompareTo(qv);
        if (p.HasValue != q.HasValue)
            return p.HasValue ? -1 : 1;
        return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>The property at the path (dotted for nested ones) as text; empty when it is missing.</summary>
    private string Read(object? row)
    {
        object? value = row;
        foreach (var name in propertyPath.Split('.'))
            value = value?.GetType().GetProperty(name)?.GetValue(value);
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    private static double? Number(string text)
    {
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return v;
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return ExpressionEvaluator.Evaluate(text, name => throw new ExpressionException("Not a constant: " + name));
        }
        catch (ExpressionException)
        {
            return null;
        }
    }
}
