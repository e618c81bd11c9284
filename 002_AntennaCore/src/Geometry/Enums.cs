namespace AntennaCore.Geometry;

/// <summary>The kind of transmission line a trace forms.</summary>
public enum LineKind { Microstrip, GroundedCoplanar, Coplanar, AntennaArm }

/// <summary>What fills a region of a mesh slice.</summary>
public enum SliceFill { Dielectric, Metal, Body, Cavity }

/// <summary>How the selection is lined up against what it is aligned to.</summary>
public enum AlignKind { Left, Centre, Right, Top, Middle, Bottom }
