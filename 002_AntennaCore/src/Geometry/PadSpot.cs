namespace AntennaCore.Geometry;

/// <summary>A pad seen from a point inside it: the centre, a radius and the outline.</summary>
public sealed record PadSpot(Point2 Centre, double Radius, IReadOnlyList<IReadOnlyList<Point2>> Shape);
