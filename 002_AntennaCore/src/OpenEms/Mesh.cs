namespace AntennaCore.OpenEms;

/// <summary>The rectilinear FDTD grid, its lines along each axis in mm.</summary>
public sealed class Mesh
{
    public double[] X { get; init; } = [];
    public double[] Y { get; init; } = [];
    public double[] Z { get; init; } = [];

    /// <summary>Cells between the lines: (nx-1)(ny-1)(nz-1).</summary>
    public long CellCount => (long)Math.Max(X.Length - 1, 0) * Math.Max(Y.Length - 1, 0) * Math.Max(Z.Length - 1, 0);

    /// <summary>The smallest spacing of any axis, mm.</summary>
    public double MinCell => new[] { X, Y, Z }.Where(a => a.Length > 1)
        .SelectMany(a => a.Zip(a.Skip(1), (p, q) => q - p)).DefaultIfEmpty(0).Min();

    /// <summary>All lines of the three axes.</summary>
    public int Lines => X.Length + Y.Length + Z.Length;

    /// <summary>Width of the simulation box along x, mm.</summary>
    public double BoxW => X.Length > 1 ? X[^1] - X[0] : 0;

    /// <summary>Height of the simulation box along z, mm.</summary>
    public double BoxH => Z.Length > 1 ? Z[^1] - Z[0] : 0;
}
