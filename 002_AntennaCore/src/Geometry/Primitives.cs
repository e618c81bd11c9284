namespace AntennaCore.Geometry;

using AntennaCore.Model;

public readonly record struct Point2(double X, double Y) {
    /// <summary>Rotates ccw by <paramref name="degrees"/> about <paramref name="about"/>,
    /// snapping to 1e-9 mm so a 90° turn about (0,0) is exactly axis-aligned.</summary>
    public Point2 Rotate(Point2 about, double degrees) {
        // A zero angle returns the point untouched, without snapping. A 360° turn still snaps, so
        // it can differ from the input in the tenth decimal.
        if (degrees == 0) return this;
        double rad = degrees * Math.PI / 180.0;
        double c = Math.Cos(rad), s = Math.Sin(rad);
        double dx = X - about.X, dy = Y - about.Y;
        // Only the offset from the pivot is snapped. The result lies on the 1e-9 grid only when
        // the pivot does too.
        double x = Snap(dx * c - dy * s), y = Snap(dx * s + dy * c);
        return new Point2(about.X + x, about.Y + y);
    }

    /// <summary>
    /// Offsets below 1e-12 become exactly 0.0, so cos(90°) ≈ 6e-17 leaves no residue or negative
    /// zero. The rest are rounded to 9 decimals, a 1e-9 mm grid.
    /// </summary>
    private static double Snap(double v) => Math.Abs(v) < 1e-12 ? 0.0 : Math.Round(v, 9);
}

public record Bounds(double MinX, double MinY, double MaxX, double MaxY) {
    /// <summary>
    /// An empty sequence yields MinX = double.MaxValue and MaxX = double.MinValue. Width then
    /// overflows to negative infinity.
    /// </summary>
    public static Bounds Of(IEnumerable<Point2> pts) {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        // double.MinValue is the most negative double, not the smallest positive one.
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var p in pts) {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        return new Bounds(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Inverted bounds from an empty sequence act as a neutral element here, so a union can start
    /// from them.
    /// </summary>
    public Bounds Union(Bounds o) => new(
        Math.Min(MinX, o.MinX), Math.Min(MinY, o.MinY),
        Math.Max(MaxX, o.MaxX), Math.Max(MaxY, o.MaxY));

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
}

/// <summary>Evaluated layer. Positions are millimetres; <see cref="ZBottom"/> is height
/// above the substrate bottom (z = 0).</summary>
public class EvaluatedLayer {
    public required string Name { get; init; }
    public required StackKind Kind { get; init; }
    public required double ZBottom { get; init; }
    public required double ZTop { get; init; }

    /// <summary>Outline name; defaults to "Board".</summary>
    public string Outline { get; init; } = "Board";

    public double Thickness => ZTop - ZBottom;
    public double Z => ZBottom;
    public double EpsilonR { get; init; } = 1.0;
    public double LossTangent { get; init; }
    public bool Host { get; init; }

    /// <summary>Metal-order index; -1 when not set.</summary>
    public int MetalIndex { get; init; } = -1;
}

public class EvaluatedShape {
    public required string Name { get; init; }
    public required string Layer { get; init; }
    public required ShapeKind Kind { get; init; }
    public required IReadOnlyList<Point2> Polygon { get; init; }

    /// <summary>True when the expanded polygon is exactly axis-aligned (4 vertices from a rect).</summary>
    public bool IsAxisRect { get; init; }

    /// <summary>For <see cref="ShapeKind.Pad"/> only.</summary>
    public Point2? Origin { get; init; }

    /// <summary>
    /// This is recomputed from the polygon on every read, not cached.
    /// </summary>
    public Bounds Bounds => Bounds.Of(Polygon);
}

public class EvaluatedFeed {
    public required string Name { get; init; }
    public required FeedMode Mode { get; init; }
    public required Point2 Start { get; init; }
    public required Point2 Stop { get; init; }
    public required double Z1 { get; init; }
    public required double Z2 { get; init; }
    public required double Impedance { get; init; }
}

public class EvaluatedVia {
    public required string Name { get; init; }
    public required Point2 Position { get; init; }
    public required double Z1 { get; init; }
    public required double Z2 { get; init; }
    /// <summary>
    /// With a diameter of 0.8, HalfSide is 0.8·π/8 ≈ 0.314, a square of perimeter 8·0.314 ≈ 2.51,
    /// the same as the circumference. An unset diameter gives a zero-size square.
    /// </summary>
    public double Diameter { get; init; }

    /// <summary>Half-side of the square whose perimeter equals the via's circumference.</summary>
    public double HalfSide => Diameter * Math.PI / 8.0;
}

public class EvaluatedHole {
    public required string Name { get; init; }
    public required Point2 Position { get; init; }
    public required double Diameter { get; init; }
}

/// <summary>An axis-aligned 3-D box (millimetres, z above the substrate bottom i.e. 0).</summary>
public record Box3(
    double MinX, double MinY, double MinZ,
    double MaxX, double MaxY, double MaxZ);

/// <summary>A vertical cylinder with centre, <see cref="Radius"/>, z extent and
/// <see cref="Wall"/> thickness.</summary>
public record Cylinder3(
    double CX, double CY, double Radius,
    double MinZ, double MaxZ, double Wall) {
    /// <summary>
    /// Approximates the cylinder's cross-section at <paramref name="radius"/> as a
    /// polygon of <paramref name="segments"/> vertices.
    /// </summary>
    public List<Point2> Circle(double radius, int segments = 48) =>
        Enumerable.Range(0, segments)
            .Select(i => new Point2(
                CX + (radius * Math.Cos((2.0 * Math.PI * i) / segments)),
                CY + (radius * Math.Sin((2.0 * Math.PI * i) / segments))))
            .ToList();
}

/// <summary>An object evaluated against the substrate (millimetres).</summary>
public class EvaluatedVolume {
    public required string Name { get; init; }
    public required VolumeMaterial Material { get; init; }
    public double EpsilonR { get; init; } = 1.0;
    public double LossTangent { get; init; }
    public required IReadOnlyList<Box3> Boxes { get; init; }

    /// <summary>Authored plan-view silhouette, kept separate from <see cref="Boxes"/>.</summary>
    public IReadOnlyList<Box3>? Footprints { get; init; }

    /// <summary>Plan-view footprint: <see cref="Footprints"/> when present, otherwise
    /// <see cref="Boxes"/>.</summary>
    public IReadOnlyList<Box3> OutlineBoxes => Footprints ?? Boxes;

    /// <summary>Present for cylinder objects.</summary>
    public Cylinder3? Cylinder { get; init; }

    /// <summary>The object is a board-edge outline.</summary>
    public bool Host { get; init; }

    /// <summary>For cylinder-based material volumes: 'Z' = vertical, 'X' = horizontal, 'Y'.</summary>
    public char? CylinderAxis { get; init; }

    /// <summary>Faceted geometry for mesh objects.</summary>
    public TriangleMesh? Mesh { get; init; }
}
