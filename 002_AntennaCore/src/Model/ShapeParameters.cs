using System.Globalization;
using AntennaCore.Expressions;
using AntennaCore.Geometry;

namespace AntennaCore.Model;

/// <summary>
/// "Parameters from shapes": turns the fixed dimensions of shapes into named parameters, and makes a
/// shape that touches another follow it through a formula.
/// </summary>
public static class ShapeParameters
{
    /// <summary>The fields of a shape that a dimension covers, by kind. Circles do not turn; boards have no size.</summary>
    static string[] Fields(ShapeDef s, ShapeDimension d) => d switch
    {
        ShapeDimension.Position => ["X", "Y"],
        ShapeDimension.Rotation => s.Kind == ShapeKind.Circle ? [] : ["Rotation"],
        _ => s.Kind switch
        {
            ShapeKind.Rectangle or ShapeKind.Milling => ["Length", "Width"],
            ShapeKind.Meander or ShapeKind.RoundedMeander => ["Length", "Width", "Pitch"],
            ShapeKind.Circle => ["Radius"],
            _ => [],
        },
    };

    static string Get(ShapeDef s, string field) => (string?)typeof(ShapeDef).GetProperty(field)!.GetValue(s) ?? "";
    static void Set(ShapeDef s, string field, string value) => typeof(ShapeDef).GetProperty(field)!.SetValue(s, value);

    /// <summary>
    /// One parameter for each plain-number field of the shapes that the dimensions cover; fields that are
    /// formulas or blank are left alone, and so is the field a link will drive.
    /// </summary>
    public static List<ProposedParameter> Propose(AntennaProject project, List<ShapeDef> shapes,
        ISet<ShapeDimension> dimensions, List<ShapeLink>? links)
    {
        var taken = project.Parameters.Select(p => p.Name.Trim()).ToHashSet(StringComparer.Ordinal);
        var list = new List<ProposedParameter>();
        foreach (var s in shapes)
            foreach (var field in Enum.GetValues<ShapeDimension>().Where(dimensions.Contains).SelectMany(d => Fields(s, d)))
            {
                string value = Get(s, field).Trim();
                if (value == "" || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) continue;
                if (links?.Any(l => l.Shape == s && (l.AlongX ? "X" : "Y") == field) == true) continue;
                // e.g. "Patch 1" and Length give Patch_1_Length; a taken name gets 2, 3, ...
                string stem = new string([.. s.Name.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_')]) + "_" + field;
                if (!char.IsLetter(stem[0])) stem = "_" + stem;
                string name = stem;
                for (int k = 2; !taken.Add(name); k++) name = stem + k;
                list.Add(new ProposedParameter(s, field, name, value));
            }
        return list;
    }

    /// <summary>
    /// Adds a parameter per proposal and points the shape's field at it; then each link makes its shape
    /// follow the shape it touches.
    /// </summary>
    public static void Apply(AntennaProject project, IEnumerable<ProposedParameter> proposals, IReadOnlyList<ShapeLink>? links = null)
    {
        foreach (var p in proposals)
        {
            project.Parameters.Add(new Parameter { Name = p.Name.Trim(), Expression = p.Value, Description = p.Description });
            Set(p.Shape, p.Field, p.Name.Trim());
        }
        foreach (var l in links ?? [])
            foreach (var (field, formula) in LinkFormulas(l))
                Set(l.Shape, field, formula);
    }

    /// <summary>
    /// The formula that keeps the shape against the edge of <see cref="ShapeLink.To"/> it touches, Offset
    /// away: its centre is the drawn edge plus half its own drawn size across that edge. Nothing for a
    /// kind whose half size is not a formula of its fields (only rectangles and circles have one).
    /// </summary>
    public static IEnumerable<(string Field, string Formula)> LinkFormulas(ShapeLink link)
    {
        var s = link.Shape;
        string? half = s.Kind switch
        {
            ShapeKind.Circle => Term(s.Radius),
            ShapeKind.Rectangle => HalfSize(Term(s.Length) + "/2", Term(s.Width) + "/2", s.Rotation, link.AlongX),
            _ => null,
        };
        if (half is null) yield break;
        string edge = link.AlongX ? (link.Sign > 0 ? "Right" : "Left") : (link.Sign > 0 ? "Top" : "Bottom");
        string op = link.Sign > 0 ? " + " : " - ";
        string gap = link.Offset == 0 ? "" : (link.Offset * link.Sign > 0 ? " + " : " - ")
            + Math.Abs(link.Offset).ToString("0.######", CultureInfo.InvariantCulture);
        yield return (link.AlongX ? "X" : "Y", $"{link.To.Name.Trim()}.{edge}{op}{half}{gap}");
    }

    /// <summary>Half the extent along x (or y) of a rectangle with these half sides, turned by the rotation.</summary>
    static string HalfSize(string l, string w, string rotation, bool alongX)
    {
        if (!ShapeDef.TryParseNumber(rotation, 0, out var deg))
        {
            string r = Term(rotation);
            return alongX ? $"(abs({l}*cosd({r})) + abs({w}*sind({r})))" : $"(abs({l}*sind({r})) + abs({w}*cosd({r})))";
        }
        double c = Math.Abs(Math.Cos(deg * Math.PI / 180)), n = Math.Abs(Math.Sin(deg * Math.PI / 180));
        if (!alongX) (c, n) = (n, c);
        string[] parts = [.. new[] { (l, c), (w, n) }.Where(t => t.Item2 > 1e-9)
            .Select(t => Math.Abs(t.Item2 - 1) < 1e-9 ? t.Item1 : t.Item1 + "*" + t.Item2.ToString("0.######", CultureInfo.InvariantCulture))];
        return parts.Length == 1 ? parts[0] : "(" + string.Join(" + ", parts) + ")";
    }

    /// <summary>A field as a term of a formula: bracketed unless it is one number or one name.</summary>
    static string Term(string text)
    {
        text = text.Trim();
        return text.All(c => char.IsLetterOrDigit(c) || c is '_' or '.') ? text : "(" + text + ")";
    }

    /// <summary>Why the proposed names cannot be used, or null when they can.</summary>
    public static string? Check(AntennaProject project, IEnumerable<ProposedParameter> proposals)
    {
        var existing = project.Parameters.Select(p => p.Name.Trim()).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in proposals)
        {
            string n = p.Name.Trim();
            if (n == "" || !(char.IsLetter(n[0]) || n[0] == '_') || !n.All(c => char.IsLetterOrDigit(c) || c == '_'))
                return $"\"{n}\" ({p.Description}): a name must start with a letter or _ and hold only letters, digits and _.";
            if (GeometryBuilder.IsThis(n) || ExpressionEvaluator.Constants.ContainsKey(n) || ExpressionEvaluator.Functions.ContainsKey(n))
                return $"\"{n}\" ({p.Description}) is a reserved name in formulas.";
            if (existing.Contains(n)) return $"There is already a parameter \"{n}\" ({p.Description}).";
            if (!seen.Add(n)) return $"\"{n}\" is given to two parameters.";
        }
        return null;
    }
}
