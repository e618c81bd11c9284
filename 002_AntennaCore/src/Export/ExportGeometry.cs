namespace AntennaCore.Export;

using AntennaCore.Geometry;

/// <summary>
/// What the footprint writers share: footprint coordinates centred at the feed point, the metal
/// layer count and the feed's metal layer, footprint names and via pad sizes.
/// </summary>
public sealed class ExportGeometry
{
    /// <summary>Copper ring around a via's drill, on each side (mm).</summary>
    public const double AnnularRing = 0.15;

    /// <summary>Drill of a via whose diameter is not set (mm).</summary>
    public const double MinDrill = 0.2;

    private readonly Point2 _origin;

    private ExportGeometry(Point2 origin, int metalCount, int feedMetalIndex)
    {
        _origin = origin;
        MetalCount = metalCount;
        FeedMetalIndex = feedMetalIndex;
    }

    /// <summary>Number of metal layers of the model.</summary>
    public int MetalCount { get; }

    /// <summary>Metal index of the first feed's signal layer (0, the top, without a feed).</summary>
    public int FeedMetalIndex { get; }

    /// <summary>The origin is the first feed's start; a model without a feed keeps its own.</summary>
    public static ExportGeometry From(EvaluatedModel model)
    {
        EvaluatedFeed? feed = model.Feeds.FirstOrDefault();
        // The signal side of a feed is at Z2 (both ends for an in-plane feed).
        EvaluatedLayer? layer = feed == null ? null
            : model.MetalLayers.FirstOrDefault(l => Math.Abs(l.Z - feed.Z2) < 1e-9);
        return new ExportGeometry(feed?.Start ?? new Point2(0, 0), model.MetalLayers.Count(), Math.Max(layer?.MetalIndex ?? 0, 0));
    }

    /// <summary>A layout point (mm) in footprint coordinates (mm, y up).</summary>
    public Point2 Local(Point2 p) => new(p.X - _origin.X, p.Y - _origin.Y);

    /// <summary>
    /// A footprint name: letters, digits, '-', '_' and '.' are kept, anything else becomes '_';
    /// a blank name gives "antenna". <paramref name="upper"/> upper-cases it, as Eagle names are.
    /// </summary>
    public static string SafeName(string name, bool upper)
    {
        string safe = new((name ?? "").Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray());
        safe = safe.Length == 0 ? "antenna" : safe;
        return upper ? safe.ToUpperInvariant() : safe;
    }

    /// <summary>The via's drill (mm): its diameter, or <see cref="MinDrill"/> when that is not set.</summary>
    public static double Drill(EvaluatedVia via) => via.Diameter > 0 ? via.Diameter : MinDrill;

    /// <summary>The via's round pad (mm): the drill plus the ring on both sides.</summary>
    public static double PadDiameter(EvaluatedVia via) => Drill(via) + (2 * AnnularRing);
}
