namespace AntennaCore.OpenEms;

/// <summary>The near-field to far-field transformation of openEMS: the dump faces it reads.</summary>
public static class Nf2ff
{
    /// <summary>The six faces of the nf2ff box, indexed 2*axis + (0 low, 1 high).</summary>
    public static readonly string[] Faces = ["xmin", "xmax", "ymin", "ymax", "zmin", "zmax"];
}
