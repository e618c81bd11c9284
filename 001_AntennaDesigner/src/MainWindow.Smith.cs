using System;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia.Controls;

namespace AntennaDesigner;

public partial class MainWindow
{
    private void ApplyPendingMove()
    {
        _movePending = false;
        Rebuild(true);
    }

    /// <summary>Coordinate value for the step editor: the value of a
    /// constant expression, 0 when it does not evaluate.</summary>
    internal static double CoordinateValue(string e) =>
        TryConst(e, out double v) ? v : 0;
    /// <summary>Rotation as a number: the value of a constant expression,
    /// 0 when it does not evaluate.</summary>
    internal static double RotationNumber(string e) =>
        TryConst(e, out double v) ? v : 0;

    /// <summary>A length for the expression fields: rounded to 6 decimals in
    /// the invariant number format, without a negative zero.</summary>
    internal static string FormatMm(double v) =>
        (Math.Round(v, 6) + 0d).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A constant-only expression; parameterised ones are kept
    /// as written (never rewritten into a number).</summary>
    internal static bool IsConstant(string e) =>
        ExpressionEvaluator.GetVariables(e).Count == 0 && TryConst(e, out _);

    /// <summary>An expression for "its old value plus <paramref name="d"/>":
    /// a constant becomes a number, a formula gets the signed offset
    /// written after it ("arm_size + 12").</summary>
    internal static string OffsetFormula(string expr, double at, double d)
    {
        // A constant is rebuilt from the caller's value, not from expr, and this happens even when
        // d is 0, e.g. at = 10, d = 2.5 gives "12.5".
        if (IsConstant(expr)) return FormatMm(at + d);
        if (Math.Abs(d) < 1e-9) return expr.Trim();
        // An existing trailing number is not merged: "arm_size + 3" with d = 2 gives "arm_size + 3
        // + 2".
        return $"{expr.Trim()} {(d > 0 ? "+" : "-")} {FormatMm(Math.Abs(d))}";
    }

    /// <summary>Value back in the editor, rounded to 6 decimals.</summary>
    internal static string FormatEditorValue(double v) =>
        (Math.Round(v, 6) + 0d).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A ruler value (3 decimals, canonical neg-zero).</summary>
    internal static string FormatRuler(double v) =>
        (Math.Round(v, 3) + 0d).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A span with up to 4 decimals.</summary>
    internal static string FormatSpan(double d) =>
        d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
