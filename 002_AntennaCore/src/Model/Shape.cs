namespace AntennaCore.Model;

using System.Text.Json.Serialization;

/// <summary>
/// Locked is written only when true.
/// </summary>
public class ShapeDef
{
    public const string BoardLayer     = "Board";
    public const string MillingLayer   = "Milling";
    public const string HostBoardLayer = "Host board";

    public string Name { get; set; } = "";
    public ShapeKind Kind { get; set; }
    public string Layer { get; set; } = "Top";
    public bool Enabled { get; set; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Locked { get; set; }

    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Length { get; set; } = "1";
    public string Width { get; set; } = "1";
    public string Radius { get; set; } = "0";
    public string Rotation { get; set; } = "0";   // degrees
    public string Points { get; set; } = "";      // polygon vertices: "x1,y1 x2,y2 ..."
    public string Folds { get; set; } = "";       // meander turnaround style per fold: "round" / "straight", comma separated

    public string Pitch { get; set; } = "";       // meander center spacing

    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public ImportedBoard? Parts { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostBoard? Host { get; set; }

    /// <summary>A copy carrying <paramref name="name"/>.</summary>
    public ShapeDef Renamed(string name)
    {
        // MemberwiseClone is shallow, so the copy shares Parts and Host with the original.
        var copy = (ShapeDef)MemberwiseClone();
        copy.Name = name;
        return copy;
    }

    // The trace centreline runs through the rectangle edges rather than around it, so the outside boundary is
    // half a width larger in each direction.  The shape's additional rotation must also be added to keep the shift parallel to the shape itself.
    internal void MoveOriginBackHalfAWidth()
    {
        string F(double v) => (Math.Round(v, 6) + 0d)   // +0d turns a negative zero into positive
            .ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        void Shift(string cur, double factor, Action<string> set)
        {
            if (Math.Abs(factor) < 1e-12) return;   // axis-aligned — no spurious term

            if (ShapeDef.TryParseNumber(cur, 0, out var c) && ShapeDef.TryParseNumber(Width, 1, out var w))
                set(F(c - w / 2 * factor));
            else
                // Parametric: shift the expression instead.
                set(Math.Abs(Math.Abs(factor) - 1) < 1e-12 ? $"({cur}){(factor > 0 ? "-" : "+")}({Width})/2"
                                                           : $"({cur})-({Width})/2*{F(factor)}");
        }
        // A rotation that is not a number leaves X and Y untouched.
        if (!TryParseNumber(Rotation, 0, out var rot)) return;     // can't shift parametric rotation
        var theta = rot * Math.PI / 180;
        var (cos, sin) = (Math.Cos(theta), Math.Sin(theta));
        // E.g. X "10", Width "2", Rotation "0": cos is 1, so X becomes "9", and Y stays because
        // sin is 0. At 90° the cos term falls under 1e-12 and only Y moves. A parametric X "a"
        // becomes "(a)-(2)/2".
        Shift(X, cos, v => X = v);
        Shift(Y, sin, v => Y = v);
    }
    /// <summary>
    /// Blank text succeeds with the given empty value, so an empty Width counts as 1. Unparsable
    /// text fails and takes the parametric path.
    /// </summary>
    internal static bool TryParseNumber(string? t, double empty, out double v)
    {
        v = empty;
        return string.IsNullOrWhiteSpace(t) || double.TryParse(t, System.Globalization.NumberStyles.Float,
                                                               System.Globalization.CultureInfo.InvariantCulture,
                                                               out v);
    }
}

/// <summary>
/// A signal injection point.
/// </summary>
public class FeedDef
{
    public string     Name       { get; set; } = "Feed";
    /// <summary>
    /// Old files may hold InPlaneTop or InPlaneBottom, and Normalize turns them into InPlane with a
    /// Layer.
    /// </summary>
    public FeedMode   Mode       { get; set; }
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string     X2         { get; set; } = "0";
    public string     Y2         { get; set; } = "0";
    public string     Layer      { get; set; } = "";    // signal layer, `InPlane` only
    public string     ToLayer    { get; set; } = "";
    public string Impedance { get; set; } = "50"; // Ohm
}

public class ViaDef
{
    /// <summary>
    /// Every member is a string, so the shallow copy shares nothing that can be changed in place.
    /// </summary>
    public ViaDef Renamed(string name)
    {
        var copy = (ViaDef)MemberwiseClone();
        copy.Name = name;
        return copy;
    }
    public string Name     { get; set; } = "Via";
    public string X        { get; set; } = "0";
    public string Y        { get; set; } = "0";
    public string FromLayer { get; set; } = "";
    public string ToLayer  { get; set; } = "";
    public string Diameter { get; set; } = "";
}

/// <summary>
/// A round hole in the board's substrate, open through every metal layer and both faces alike.
/// It removes copper rather than adding any, so unlike <see cref="ViaDef"/> it conducts nothing
/// and has no layers of its own.
/// </summary>
public class HoleDef
{
    public HoleDef Renamed(string name)
    {
        var copy = (HoleDef)MemberwiseClone();
        copy.Name = name;
        return copy;
    }
    public string Name     { get; set; } = "Hole";
    public string X        { get; set; } = "0";
    public string Y        { get; set; } = "0";
    public string Diameter { get; set; } = "1";
}
