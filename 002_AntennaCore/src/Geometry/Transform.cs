/*
 * Rotates or mirrors a shape definition by rewriting its text fields (anchor X/Y, polygon points,
 * rotation, meander length). Any field that evaluates to a plain number is computed with
 * ExpressionEvaluator and written back as a number. Fields that use variables stay as expressions:
 * Rotate handles them only for exact quarter turns, through Axis and Lin, and Mirror handles them
 * by textual negation and reflection. Wrap and Balanced add or check parentheses so operator
 * precedence is kept. Rotate and Mirror check every field before they write any, so when they
 * return false the shape is unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AntennaCore.Expressions;
using AntennaCore.Model;

namespace AntennaCore.Geometry;

public static class Transform
{
    public static bool Rotate(ShapeDef s, double degrees, double cx, double cy, bool inPlace = false)
    {
        // Set to 0–3 only when degrees is a whole multiple of 90, otherwise null. For example, -90
        // gives (-1 % 4 + 4) % 4 = 3. A full turn leaves the shape as it is.
        int? quarter = Math.Abs(Math.IEEERemainder(degrees, 90.0)) < 1e-9 ? ((int)Math.Round(degrees / 90.0) % 4 + 4) % 4 : null;
        if (quarter == 0)
            return true;
        double rad = degrees * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);

        string nx = s.X, ny = s.Y;
        // With inPlace, the anchor stays where it is and only the orientation changes. A symbolic
        // anchor at a non-quarter angle returns false here, before anything is written.
        if (!inPlace && !Axis(s.X, s.Y, cx, cy, out nx, out ny, cos, sin, quarter))
            return false;

        string? points = null;
        if (s.Kind == ShapeKind.Polygon)
        {
            var parts = new List<string>();
            foreach (var pair in s.Points.Split(';').Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                var xy = pair.Split(',');
                // Polygon points are offsets from the anchor, so they turn about the origin and
                // not about (cx, cy).
                if (xy.Length != 2 || !Axis(xy[0], xy[1], 0, 0, out var px, out var py, cos, sin, quarter))
                    return false;
                parts.Add($"{px}, {py}");
            }

            points = string.Join("; ", parts);
        }

        s.X = nx;
        s.Y = ny;
        if (points != null)
            s.Points = points;
        else if (s.Kind != ShapeKind.Circle)
            s.Rotation = AddAngle(s.Rotation, degrees);
        return true;
    }

    // One linear axis component for the exact quarter-turns.
    private static string Lin(double c, int sign, string e)
    {
        // Builds c + sign·e. For example, Lin(5, -1, "a+1") gives "5-(a+1)", and a constant e
        // folds to a single number.
        var t = e.Trim();
        if (Const(t, 0, out double k))
            return Num(c + sign * k);
        if (Math.Abs(c) < 1e-12)
            return sign > 0 ? t : Neg(t);
        return sign > 0 ? $"{Num(c)}+{Wrap(t)}" : $"{Num(c)}-{Wrap(t)}";
    }

    // Rotation composes to "angle (+/-) const", staying symbolic.
    private static string AddAngle(string e, double degrees)
    {
        if (Const(e, 0, out double c))
            return Angle(c + degrees);
        string t = e.Trim();
        // Splits off a trailing "±number" so a new turn can fold into it. For example, "a+30"
        // turned by 45 gives "a+75", and "a-10" turned by 10 gives "a". The lhs must be non-empty
        // and balanced, so a split inside parentheses is rejected.
        var m = Regex.Match(t, @"^(.*?)([+-])\s*(\d+(\.\d+)?)$");
        if (m.Success && m.Groups[1].Value.Trim().Length > 0 && Balanced(m.Groups[1].Value))
        {
            double k = (m.Groups[2].Value == "-" ? -1.0 : 1.0) *
                double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) + degrees;
            // Reduces the offset to [-180, 180]. For example, "a+170" turned by 30 gives "a-160".
            k = Math.IEEERemainder(k, 360.0);
            var lhs = m.Groups[1].Value.Trim();
            return Math.Abs(k) < 1e-9 ? lhs : k > 0 ? $"{lhs}+{Num(k)}" : $"{lhs}-{Num(-k)}";
        }

        return degrees > 0 ? $"{Wrap(t)}+{Num(degrees)}" : $"{Wrap(t)}-{Num(-degrees)}";
    }

    public static bool Mirror(ShapeDef s, bool leftRight, double at, bool inPlace = false)
    {
        // Arc and Ring are not handled, so they return false before any field is touched.
        if (s.Kind is ShapeKind.Arc or ShapeKind.Ring)
            return false;

        string? points = null;
        if (s.Kind == ShapeKind.Polygon)
        {
            var parts = new List<string>();
            foreach (var pair in s.Points.Split(';').Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                var xy = pair.Split(',');
                if (xy.Length != 2)
                    return false;
                // A point offset is reflected by negating the one component that lies across the
                // mirror line.
                parts.Add(leftRight ? $"{Neg(xy[0])}, {xy[1].Trim()}" : $"{xy[0].Trim()}, {Neg(xy[1])}");
            }

            points = string.Join("; ", parts);
        }

        if (!inPlace)
        {
            if (leftRight)
                s.X = Reflect(s.X, at);
            else
                s.Y = Reflect(s.Y, at);
        }

        switch (s.Kind)
        {
            case ShapeKind.Polygon:
                s.Points = points!;
                if (!IsZero(s.Rotation))
                    s.Rotation = NegAngle(s.Rotation);
                break;
            case ShapeKind.Meander or ShapeKind.RoundedMeander:
                // Meanders are described by a direction angle and a signed length. A left-right
                // flip maps the angle a to 180 - a, an up-down flip maps it to -a, and either flip
                // negates the length.
                s.Rotation = leftRight ? HalfTurnMinus(s.Rotation) : NegAngle(s.Rotation);
                s.Length = Neg(s.Length);
                break;
            case ShapeKind.Rectangle or ShapeKind.Milling:
                if (!IsZero(s.Rotation))
                    s.Rotation = NegAngle(s.Rotation);
                break;
        }

        return true;
    }

    private static string Reflect(string e, double at)
    {
        // Reflection about the line at: 2·at - c. For example, at = 5 and c = 3 give 7. When the
        // value is symbolic and at is 0, this is plain negation.
        if (Const(e, 0, out double c))
            return Num(2 * at - c);
        return Math.Abs(at) < 1e-12 ? Neg(e) : $"{Num(2 * at)}-{Wrap(e)}";
    }

    // Symbolic negation: a leading "-(...)" or a minus in front of a bare
    // name or number is stripped; anything else gets a minus prefixed.
    private static string Neg(string e)
    {
        if (Const(e, 0, out double c))
            return Num(-c);
        string t = e.Trim();
        // The inner text is returned only when it is balanced. Otherwise "-(a)+(b)" would wrongly
        // lose its outer characters.
        if (t.StartsWith("-(") && t.EndsWith(')'))
        {
            string inner = t[2..^1];
            if (Balanced(inner))
                return inner;
        }

        // The minus is stripped only when the rest is a bare name or number, so "-a" becomes "a"
        // while "-a+b" becomes "-(-a+b)".
        return t.StartsWith('-') && Wrap(t[1..]) == t[1..].Trim()
            ? t[1..].Trim()
            : "-" + Wrap(t);
    }

    // Reflection reverses orientation, so the angle becomes -a. The constant
    // case normalises to [0, 360); anything symbolic is negated as text.
    private static string NegAngle(string e) =>
        Const(e, 0, out double c) ? Angle(-c) : Neg(e);

    // Left-right reflection of a direction: the angle becomes 180 - a.
    private static string HalfTurnMinus(string e) =>
        Const(e, 0, out double c) ? Angle(180.0 - c) : $"180-{Wrap(e)}";

    private static bool IsZero(string e) => string.IsNullOrWhiteSpace(e) || (Const(e, 0, out double c) && c == 0);

    // Anything except a bare variable or number gets parentheses.
    private static string Wrap(string e)
    {
        string t = e.Trim();
        // Names may contain dots, and the numeric branch accepts any run of digits and dots.
        return Regex.IsMatch(t, @"^[A-Za-z_][A-Za-z0-9_.]*$|^[0-9.]+$") ? t : $"({t})";
    }

    private static bool Balanced(string t)
    {
        // The text is balanced only if depth never drops below zero and ends at zero. ")(" fails
        // even though its counts match.
        int depth = 0;
        foreach (char c in t)
        {
            if (c == '(')
                depth++;
            else if (c == ')' && --depth < 0)
                return false;
        }

        return depth == 0;
    }

    // Resolve the shape to numbers. Returns false when a value is missing
    // or is not a plain constant.
    private static bool Read(ShapeDef s, out Values? values)
    {
        values = null;
        if (!Const(s.X, 0, out double x) || !Const(s.Y, 0, out double y))
            return false;
        double r = 0;
        double length = 0;
        if (s.Kind != ShapeKind.Circle && !Const(s.Rotation, 0, out r))
            return false;
        if (s.Kind is ShapeKind.Meander or ShapeKind.RoundedMeander && !Const(s.Length, null, out length))
            return false;
        var points = new List<Point2>();
        if (s.Kind == ShapeKind.Polygon)
        {
            foreach (var pair in s.Points.Split(';').Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                var xy = pair.Split(',');
                if (xy.Length != 2 || !Const(xy[0], null, out double px) || !Const(xy[1], null, out double py))
                    return false;
                points.Add(new Point2(px, py));
            }
        }

        values = new Values(x, y, r, length, points);
        return true;
    }

    // Whether the text is a plain constant. An expression referencing
    // names is not folded here. Empty text yields the given default, if any.
    private static bool Const(string text, double? empty, out double value)
    {
        // For blank text, the result is true only when a default is given, and value holds that
        // default. Without a default, blank text counts as not constant.
        value = empty ?? 0;
        if (string.IsNullOrWhiteSpace(text))
            return empty.HasValue;
        if (ExpressionEvaluator.GetVariables(text).Count > 0)
            return false;

        try
        {
            // Any remaining name resolves to NaN, so a NaN result or an exception from the
            // evaluator is treated as not constant.
            value = ExpressionEvaluator.Evaluate(text, _ => double.NaN);
        }
        catch (Exception)
        {
            return false;
        }

        return !double.IsNaN(value);
    }

    private static string Num(double v)
    {
        // Rounding to 6 places makes quarter-turn cosines such as 6e-17 come out as exactly 0.
        // Adding 0.0 turns -0 into 0, so "-0" is never printed.
        v = Math.Round(v, 6) + 0.0; // -0 -> 0
        return v.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static string Angle(double degrees)
    {
        // The C# % operator keeps the sign of the dividend, so adding 360 and taking % again maps
        // the result into [0, 360). For example, -90 gives 270.
        double t = (degrees % 360.0 + 360.0) % 360.0;
        return Num(t);
    }

    private static bool Axis(string px, string py, double ox, double oy, out string tx, out string ty, double cos, double sin, int? quarter)
    {
        tx = px;
        ty = py;
        // When both values are constants, the point is turned about (ox, oy) with the standard
        // rotation matrix. Otherwise only quarter turns 1–3 can be written as linear expressions.
        if (Const(px, 0, out double x) && Const(py, 0, out double y))
        {
            double dx = x - ox, dy = y - oy;
            tx = Num(ox + dx * cos - dy * sin);
            ty = Num(oy + dx * sin + dy * cos);
            return true;
        }

        switch (quarter)
        {
            // A 90° turn maps (dx, dy) to (-dy, dx). Expanded around the origin (ox, oy), this
            // gives the constants passed to Lin.
            case 1: // x'=ox+oy-py, y'=oy-ox+px
                tx = Lin(ox + oy, -1, py);
                ty = Lin(oy - ox, +1, px);
                return true;
            case 2:
                tx = Lin(2 * ox, -1, px);
                ty = Lin(2 * oy, -1, py);
                return true;
            case 3:
                tx = Lin(ox - oy, +1, py);
                ty = Lin(oy + ox, -1, px);
                return true;
        }

        return false;
    }

    private record Values(double X, double Y, double Rotation, double Length, List<Point2> Points);
}
