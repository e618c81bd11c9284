using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AntennaDesigner;

// The scene graph that Render3D/SoftRenderer draws and the 3-D views build: plain classes and
// structs, no dependency properties. Vector3D sits in this namespace so that it, not
// Avalonia.Vector3D, is the one the views' "using Avalonia;" files see.

/// <summary>A point in world space.</summary>
public readonly record struct Point3D(double X, double Y, double Z)
{
    public static Vector3D operator -(Point3D a, Point3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3D operator +(Point3D p, Vector3D v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3D operator -(Point3D p, Vector3D v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static explicit operator Vector3D(Point3D p) => new(p.X, p.Y, p.Z);
}

/// <summary>A direction or offset in world space.</summary>
public readonly record struct Vector3D(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>The unit vector along this one; a zero vector stays zero.</summary>
    public Vector3D Normalized()
    {
        var l = Length;
        return l > 0 ? this * (1 / l) : this;
    }

    public static double DotProduct(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vector3D CrossProduct(Vector3D a, Vector3D b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vector3D operator +(Vector3D a, Vector3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3D operator -(Vector3D a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3D operator *(Vector3D a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vector3D operator *(double k, Vector3D a) => a * k;
    public static explicit operator Point3D(Vector3D v) => new(v.X, v.Y, v.Z);
}

/// <summary>A triangle mesh; compared by reference, so it can key a dictionary.</summary>
public sealed class MeshGeometry3D
{
    public List<Point3D> Positions { get; set; } = [];
    public List<int> TriangleIndices { get; set; } = [];
    public List<Point> TextureCoordinates { get; set; } = [];
    public List<Vector3D> Normals { get; } = [];

    /// <summary>
    /// One normal per position: the given normals when there is one for each position, otherwise
    /// the area-weighted sum of the faces that share the vertex.
    /// </summary>
    public Vector3D[] VertexNormals()
    {
        if (Normals.Count == Positions.Count)
            return [.. Normals];
        var n = new Vector3D[Positions.Count];
        for (var t = 0; t + 2 < TriangleIndices.Count; t += 3)
        {
            int a = TriangleIndices[t], b = TriangleIndices[t + 1], c = TriangleIndices[t + 2];
            if ((uint)a >= n.Length || (uint)b >= n.Length || (uint)c >= n.Length)
                continue;
            // The cross product's length is twice the face area, which weights the sum.
            var f = Vector3D.CrossProduct(Positions[b] - Positions[a], Positions[c] - Positions[a]);
            n[a] += f;
            n[b] += f;
            n[c] += f;
        }
        for (var i = 0; i < n.Length; i++)
            n[i] = n[i].Normalized();
        return n;
    }

    /// <summary>Nothing to do: the mesh is never shared across threads while it changes.</summary>
    public void Freeze() { }
}

public abstract class Model3D;

public sealed class Model3DGroup : Model3D
{
    public List<Model3D> Children { get; } = [];
}

public sealed class GeometryModel3D(MeshGeometry3D geometry, Material? material) : Model3D
{
    public MeshGeometry3D Geometry { get; set; } = geometry;
    public Material? Material { get; set; } = material;
    public Material? BackMaterial { get; set; }
}

public sealed class AmbientLight(Color color) : Model3D
{
    public Color Color { get; } = color;
}

/// <summary>A light from infinitely far; <see cref="Direction"/> is the way the light travels.</summary>
public sealed class DirectionalLight(Color color, Vector3D direction) : Model3D
{
    public Color Color { get; } = color;
    public Vector3D Direction { get; } = direction;
}

public abstract class Material;

public sealed class DiffuseMaterial : Material
{
    public DiffuseMaterial(Color color) => Color = color;

    /// <summary>A textured surface; the colour is white so the texture shows as it is.</summary>
    public DiffuseMaterial(Texture3D texture) : this(Colors.White) => Texture = texture;

    public Color Color { get; }
    public Texture3D? Texture { get; }
    public double Opacity { get; set; } = 1;
}

public sealed class SpecularMaterial(Color color, double specularPower) : Material
{
    public Color Color { get; } = color;
    public double SpecularPower { get; } = specularPower;
}

public sealed class MaterialGroup : Material
{
    public List<Material> Children { get; } = [];
}

/// <summary>An image on a surface: premultiplied 0xAARRGGBB pixels, row 0 at the top (v = 0).</summary>
public sealed class Texture3D(int width, int height, uint[] pixels)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public uint[] Pixels { get; } = pixels;

    /// <summary>Bilinear sample at (u, v) in 0..1, clamped at the edges.</summary>
    public uint Sample(double u, double v)
    {
        var x = Math.Clamp(u, 0, 1) * Width - 0.5;
        var y = Math.Clamp(v, 0, 1) * Height - 0.5;
        int x0 = Math.Clamp((int)Math.Floor(x), 0, Width - 1), y0 = Math.Clamp((int)Math.Floor(y), 0, Height - 1);
        int x1 = Math.Min(x0 + 1, Width - 1), y1 = Math.Min(y0 + 1, Height - 1);
        double fx = Math.Clamp(x - x0, 0, 1), fy = Math.Clamp(y - y0, 0, 1);
        uint a = Pixels[y0 * Width + x0], b = Pixels[y0 * Width + x1], c = Pixels[y1 * Width + x0], d = Pixels[y1 * Width + x1];
        uint result = 0;
        for (var shift = 0; shift < 32; shift += 8)
        {
            var top = (a >> shift & 255) * (1 - fx) + (b >> shift & 255) * fx;
            var bottom = (c >> shift & 255) * (1 - fx) + (d >> shift & 255) * fx;
            result |= (uint)Math.Round(top * (1 - fy) + bottom * fy) << shift;
        }
        return result;
    }

    /// <summary>A texture painted pixel by pixel, opaque colours.</summary>
    public static Texture3D FromColors(int w, int h, Func<int, int, Color> color)
    {
        var pixels = new uint[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                pixels[y * w + x] = Premultiply(color(x, y));
        return new Texture3D(w, h, pixels);
    }

    /// <summary>The pixels of a rendered bitmap (premultiplied BGRA, as the renderer writes it).</summary>
    public static Texture3D FromBitmap(Bitmap bitmap)
    {
        var size = bitmap.PixelSize;
        var pixels = new uint[size.Width * size.Height];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new PixelRect(size), handle.AddrOfPinnedObject(), pixels.Length * 4, size.Width * 4);
        }
        finally
        {
            handle.Free();
        }
        return new Texture3D(size.Width, size.Height, pixels);
    }

    private static uint Premultiply(Color c)
        => (uint)c.A << 24 | (uint)(c.R * c.A / 255) << 16 | (uint)(c.G * c.A / 255) << 8 | (uint)(c.B * c.A / 255);
}
