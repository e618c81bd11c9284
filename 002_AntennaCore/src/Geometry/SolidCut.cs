namespace AntennaCore.Geometry;

/// <summary>A rectangle on a cut plane: its extent along the plane, its bottom and top, what fills
/// it and the name of what it belongs to.</summary>
public readonly record struct SliceRect(double U0, double U1, double Z0, double Z1, SliceFill Fill, string Name);

/// <summary>One metal sheet on a cut plane: its extent along the plane and the height of its plate.</summary>
public readonly record struct SliceSheet(double U0, double U1, double Z, string Layer);

/// <summary>One segment of a solid's outline on a cut plane, exact rather than snapped to the grid.</summary>
public readonly record struct SliceSegment(double U0, double Z0, double U1, double Z1);
