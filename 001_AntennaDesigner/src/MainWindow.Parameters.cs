using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace AntennaDesigner;

public partial class MainWindow
{
    // A text field that does not hold a number is rebound to the model and
    // the user is told why.
    private void NumberField_LostFocus(object a, RoutedEventArgs e)
    {
        // Only fields bound to a model object are checked; a TextBox without a DataContext is left
        // as typed.
        if (e.Source is TextBox { DataContext: not null } tb)
        {
            string t = tb.Text ?? "";
            if (InvariantNumber.IsNumber(t))
                return;
            // The typed text is captured before rebinding, so the message quotes what was typed
            // while tb.Text already shows the restored model value.
            BindSimulationForm();
            StatusText.Text = $"\"{t.Trim()}\" is not a number: the value stays {tb.Text}.";
        }
    }

    private void SelectShapesByName(System.Collections.Generic.IReadOnlyList<string> names)
    {
        ShapesGrid.SelectedItems.Clear();
        // Selection follows project order, and every shape with a listed name is selected, so
        // shapes that share a name are all picked.
        foreach (var shape in _project.Shapes.Where(s => names.Contains(s.Name)))
            ShapesGrid.SelectedItems.Add(shape);
    }

    private void LogTimer_Tick(object a, EventArgs b)
    {
        FlushLog();
    }

    /// <summary>
    /// Key and pointer events both overwrite _modifiers, so the latest event of either kind wins.
    /// </summary>
    private void TrackKeyModifiers(object a, KeyEventArgs e) =>
        _modifiers = e.KeyModifiers;

    private void TrackPointerModifiers(object a, PointerPressedEventArgs e) =>
        _modifiers = e.KeyModifiers;

    private (string Name, string Text)? ProjectSnapshot()
    {
        return (_project.Name, _project.ToJson());
    }

    /// <summary>Lets the dispatcher run a render pass, then waits 500 ms.</summary>
    internal static async Task LetRenderSettleAsync()
    {
        // Awaiting an empty callback at Render priority lets queued work at that priority or
        // higher run before the delay starts.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { },
            Avalonia.Threading.DispatcherPriority.Render);
        await Task.Delay(500);
    }

    /// <summary>Lets the dispatcher run a render pass, then waits 700 ms.</summary>
    internal static async Task LetRenderSettleLongAsync()
    {
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { },
            Avalonia.Threading.DispatcherPriority.Render);
        await Task.Delay(700);
    }

    /// <summary>Exact bounding box of a point list (null if empty).</summary>
    internal static Bounds BoundsOf(System.Collections.Generic.IEnumerable<Point2> points)
    {
        var p = points.ToList();
        // Min and max are taken per axis, so a corner need not be one of the points.
        return p.Count == 0 ? null
            : new Bounds(p.Min(v => v.X), p.Min(v => v.Y), p.Max(v => v.X), p.Max(v => v.Y));
    }

    /// <summary>A length for the expression fields: rounded to 6 decimals in
    /// the invariant number format, without a negative zero.</summary>
    internal static string FormatLength(double d) =>
        (Math.Round(d, 6) + 0d).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>The value of a constant-only expression (0 when blank), or
    /// null when it references a parameter or does not evaluate.</summary>
    internal static double? ConstantValue(string? expr)
    {
        // Blank counts as 0, not as an invalid expression.
        if (string.IsNullOrWhiteSpace(expr))
            return 0;
        return ExpressionEvaluator.GetVariables(expr).Count == 0
            && TryConst(expr, out double v) ? v : null;
    }

    /// <summary>An expression for "its old value plus <paramref name="d"/>":
    /// a constant stays a number, a formula gets a trailing term appended
    /// or its trailing number term adjusted.</summary>
    internal static string OffsetExpression(string expr, double d)
    {
        // Offsets this small return the expression exactly as given, untrimmed.
        if (Math.Abs(d) < 1e-9)
            return expr;   // no move: keep the formula untouched, no "+~0"
        var k = ConstantValue(expr);
        // A constant is folded, e.g. "5" with d = 2.5 gives "7.5".
        if (k is { } v) return FormatLength(v + d);
        // A trailing number term after a parameter expression absorbs the offset.
        var trail = System.Text.RegularExpressions.Regex.Match(expr,
            @"^(.*\S)\s*([+-])\s*(\d+(?:\.\d+)?)$");
        string head = expr.Trim();
        double off = d;
        // The trailing number is merged only when the part before it references a parameter, e.g.
        // "L/2 + 3" with d = -5 gives "L/2 - 2".
        if (trail.Success && ExpressionEvaluator.GetVariables(trail.Groups[1].Value).Count > 0)
        {
            head = trail.Groups[1].Value;
            off += (trail.Groups[2].Value == "-" ? -1 : 1)
                 * double.Parse(trail.Groups[3].Value, CultureInfo.InvariantCulture);
        }
        // Rounding makes an offset that cancels the trailing term, up to float noise, drop it
        // entirely: "L + 3" with d = -3 gives "L".
        off = Math.Round(off, 6);
        if (off == 0) return head;
        return $"{head} {(off < 0 ? "-" : "+")} {FormatLength(Math.Abs(off))}";
    }

    /// <summary>3x3 row-major product A*B.</summary>
    internal static double[] Multiply3x3(double[] A, double[] B)
    {
        var r = new double[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[3 * i + j] = A[3 * i] * B[j] + A[3 * i + 1] * B[3 + j] + A[3 * i + 2] * B[6 + j];
        return r;
    }

    /// <summary>A shape's rotation as a number for the numeric editor:
    /// "" is 0; a constant expression resolves; a parameter formula is null
    /// (shown and kept as written, never rewritten into a number).</summary>
    internal static double? RotationValue(ShapeDef s)
    {
        if (string.IsNullOrWhiteSpace(s.Rotation)) return 0;
        return ExpressionEvaluator.GetVariables(s.Rotation).Count == 0
            && TryConst(s.Rotation, out double d) ? d : null;
    }
    /// <summary>
    /// Uses the current culture, so unlike the invariant formatters the decimal separator can be a
    /// comma.
    /// </summary>
    internal static string FormatShort(double x) => x.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>"N things", with the plural "s" left off when k == 1.</summary>
    internal static string CountOf(int k, string what) => $"{k} {what}{(k == 1 ? "" : "s")}";
}
