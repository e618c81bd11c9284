using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Geometry;

public static partial class GeometryBuilder
{
    /// <summary>
    /// A meander with rounded corners: the same runs and legs as <see cref="BuildMeander"/>, but
    /// its centre line is filleted at every corner with the corner radius (at most half a run or
    /// leg) and widened by half the trace, so it becomes one polygon, rotated about (X, Y).
    /// BuildMeander has checked the fields before it hands over.
    /// </summary>
    private static IEnumerable<EvaluatedShape> BuildRoundedMeander(ShapeDef s, string label, Func<string, string, double> eval, List<string> errors)
    {
        double x = eval(label + ".X", s.X), y = eval(label + ".Y", s.Y);
        double pitch = eval(label + ".Pitch", Or(s.Pitch, "1"));
        double length = eval(label + ".Length", s.Length), width = eval(label + ".Width", s.Width);
        int count = (int)Math.Round(eval(label + ".Folds", Or(s.Folds, "1")), MidpointRounding.AwayFromZero);
        double rot = eval(label + ".Rotation", Or(s.Rotation, "0"));
        double half = width / 2;
        double radius = Math.Min(Math.Abs(eval(label + ".Radius", Or(s.Radius, "0"))),
            Math.Min(Math.Abs(pitch), Math.Abs(length)) / 2);

        // The centre line: the first run starts at x + half, as in BuildMeander.
        var corners = new List<Point2> { new(x + half, y) };
        double cx = x + half, cy = y;
        for (int i = 0; i < count; i++)
        {
            corners.Add(new(cx += pitch, cy));
            corners.Add(new(cx, cy += i % 2 == 0 ? length : -length));
        }
        var line = new PathD { new(corners[0].X, corners[0].Y) };
        for (int k = 1; k < corners.Count - 1; k++)
        {
            Point2 a = corners[k - 1], v = corners[k], b = corners[k + 1];
            double la = Math.Sqrt((v.X - a.X) * (v.X - a.X) + (v.Y - a.Y) * (v.Y - a.Y));
            double lb = Math.Sqrt((b.X - v.X) * (b.X - v.X) + (b.Y - v.Y) * (b.Y - v.Y));
            (double ux, double uy) = ((v.X - a.X) / la, (v.Y - a.Y) / la);
            (double wx, double wy) = ((b.X - v.X) / lb, (b.Y - v.Y) / lb);
            // The arc runs from radius before the corner to radius after it, about the point
            // radius in from both legs.
            double ox = v.X - ux * radius + wx * radius, oy = v.Y - uy * radius + wy * radius;
            const int steps = 8;
            for (int t = 0; t <= steps; t++)
            {
                double ang = Math.PI / 2 * t / steps;
                // Start at (v - u·r), end at (v + w·r): p = o + (-w·cos + u·sin)·r
                line.Add(new(ox + (-wx * Math.Cos(ang) + ux * Math.Sin(ang)) * radius,
                             oy + (-wy * Math.Cos(ang) + uy * Math.Sin(ang)) * radius));
            }
        }
        line.Add(new(corners[^1].X, corners[^1].Y));

        var outline = Clipper.InflatePaths(new PathsD { line }, half, JoinType.Round, EndType.Square, 2.0, 4);
        Point2 origin = new(x, y);
        int part = 1;
        foreach (var path in outline)
            yield return new EvaluatedShape
            {
                Origin = part == 1 ? origin : null,
                Name = $"{label}[{part++}]",
                Layer = s.Layer,
                Kind = ShapeKind.Polygon,
                Polygon = path.Select(p => new Point2(p.x, p.y).Rotate(origin, rot)).ToList(),
            };
    }
}
