namespace AntennaCore.OpenEms;

/// <summary>The surface current distribution at one frequency: on the metal layers, on the faces of metal volumes, through the vias and on imported bodies (A/m).</summary>
public sealed class SurfaceCurrentResult
{
    public double FrequencyHz { get; set; }
    public List<CurrentLayer> Layers { get; set; } = [];
    public List<CurrentFace> Faces { get; set; } = [];
    public List<CurrentVia> Vias { get; set; } = [];
    public List<CurrentBody> Bodies { get; set; } = [];

    /// <summary>The largest |J| anywhere.</summary>
    public double Max => Layers.Select(l => l.Max).Concat(Faces.Select(f => f.Max))
        .Concat(Vias.Select(v => v.J)).Concat(Bodies.Select(b => b.Max)).DefaultIfEmpty(0).Max();

    internal static double MaxOf(double[,] j) => j.Length == 0 ? 0 : j.Cast<double>().Max();

    /// <summary>Bilinear interpolation in a grid over the lines <paramref name="u"/> and <paramref name="v"/>; 0 outside.</summary>
    internal static double Bilinear(double[] u, double[] v, double[,] j, double x, double y)
    {
        if (u.Length == 0 || v.Length == 0 || x < u[0] || x > u[^1] || y < v[0] || y > v[^1]) return 0;
        int i = Math.Clamp(Array.BinarySearch(u, x) is var a && a < 0 ? ~a - 1 : a, 0, Math.Max(u.Length - 2, 0));
        int k = Math.Clamp(Array.BinarySearch(v, y) is var b && b < 0 ? ~b - 1 : b, 0, Math.Max(v.Length - 2, 0));
        int i1 = Math.Min(i + 1, u.Length - 1), k1 = Math.Min(k + 1, v.Length - 1);
        double fx = i1 == i ? 0 : (x - u[i]) / (u[i1] - u[i]), fy = k1 == k ? 0 : (y - v[k]) / (v[k1] - v[k]);
        return (1 - fx) * ((1 - fy) * j[i, k] + fy * j[i, k1]) + fx * ((1 - fy) * j[i1, k] + fy * j[i1, k1]);
    }
}

/// <summary>|J| on one metal layer, on the grid of <see cref="X"/> by <see cref="Y"/> (mm).</summary>
public sealed class CurrentLayer
{
    public string Layer { get; set; } = "";
    public int MetalIndex { get; set; }
    public double Z { get; set; }
    public double[] X { get; set; } = [];
    public double[] Y { get; set; } = [];
    public double[,] J { get; set; } = new double[0, 0];
    public double Max => SurfaceCurrentResult.MaxOf(J);
    public double At(double x, double y) => SurfaceCurrentResult.Bilinear(X, Y, J, x, y);
}

/// <summary>|J| on one face of a metal volume: the plane Axis = At, seen from Side (-1/+1), on the grid of U by V.</summary>
public sealed class CurrentFace
{
    public string Volume { get; set; } = "";
    public int Axis { get; set; }
    public int Side { get; set; }
    public double At { get; set; }
    public double U0 { get; set; }
    public double U1 { get; set; }
    public double V0 { get; set; }
    public double V1 { get; set; }
    public double[] U { get; set; } = [];
    public double[] V { get; set; } = [];
    public double[,] J { get; set; } = new double[0, 0];
    public double Max => SurfaceCurrentResult.MaxOf(J);
    public double JAt(double u, double v) => SurfaceCurrentResult.Bilinear(U, V, J, u, v);
}

/// <summary>The current through one via (stored as it is in the project file).</summary>
public sealed class CurrentVia
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z1 { get; set; }
    public double Z2 { get; set; }
    public double Amps { get; set; }
    public double J { get; set; }
}

/// <summary>|J| per mesh vertex of an imported metal body.</summary>
public sealed class CurrentBody
{
    public string Volume { get; set; } = "";
    public float[] J { get; set; } = [];
    public double Max => J.Length == 0 ? 0 : J.Max();
}
