using System.Globalization;
using System.IO.Compression;

namespace AntennaCore.Geometry;

/// <summary>A triangle mesh in a coordinate system where Z is up — the same one the
/// renderer uses. Millimetres.</summary>
public sealed class TriangleMesh
{
    /// <summary>Vertices, three floats per vertex (x, y, z).</summary>
    public required float[] Vertices { get; init; }

    /// <summary>Triangles: three indices per triangle.</summary>
    public required int[] Faces { get; init; }

    public int VertexCount => Vertices.Length / 3;
    public int TriangleCount => Faces.Length / 3;

    /// <summary>Bounding box: min x, min y, min z, max x, max y, max z.</summary>
    public (double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ) Bounds()
    {
        // For a mesh without vertices every min stays at MaxValue and every max at MinValue.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        for (int i = 0; i < Vertices.Length; i += 3)
        {
            minX = Math.Min(minX, Vertices[i]);      maxX = Math.Max(maxX, Vertices[i]);
            minY = Math.Min(minY, Vertices[i + 1]);  maxY = Math.Max(maxY, Vertices[i + 1]);
            minZ = Math.Min(minZ, Vertices[i + 2]);  maxZ = Math.Max(maxZ, Vertices[i + 2]);
        }
        return (minX, minY, minZ, maxX, maxY, maxZ);
    }

    /// <summary>Object faces in the three axes: the positions of faces perpendicular to X, Y
    /// and Z, in millimetres.
    /// A flat face shows up as triangles whose three corners sit in one plane perpendicular
    /// to an axis; each such plane is listed once, rounded to the bin size.</summary>
    public (List<double> X, List<double> Y, List<double> Z) FlatFacePlanes()
    {
        // Two neighbouring faces at most 0.6 mm apart enclose a thin sheet; the middle
        // plane between them is listed as well.
        static List<double> WithMiddles(SortedSet<double> faces)
        {
            // Middles are added only to the copy, so a middle is never paired with another middle.
            var list = faces.ToList();
            var all = new SortedSet<double>(list);
            for (int i = 0; i + 1 < list.Count; i++)
                if (list[i + 1] - list[i] <= MaxSheet) all.Add(Math.Round((list[i] + list[i + 1]) / 2 / MmBin) * MmBin);
            return all.ToList();
        }

        var planes = new[] { new SortedSet<double>(), new SortedSet<double>(), new SortedSet<double>() };

        for (int f = 0; f < Faces.Length; f += 3)
        {
            int ia = Faces[f] * 3, ib = Faces[f + 1] * 3, ic = Faces[f + 2] * 3;
            for (int axis = 0; axis < 3; axis++)
            {
                float a = Vertices[ia + axis], b = Vertices[ib + axis], c = Vertices[ic + axis];
                // All three corners in one plane perpendicular to the axis: this is one
                // triangle of this flat face.
                if (Math.Abs(b - a) > PlaneTolerance || Math.Abs(c - a) > PlaneTolerance) continue;
                // Rounded to 0.005 mm bins, so 2.0012 is listed as 2.000.
                planes[axis].Add(Math.Round(a / MmBin) * MmBin);
            }
        }

        return (WithMiddles(planes[0]), WithMiddles(planes[1]), WithMiddles(planes[2]));
    }

    /// <summary>The thickness of the thinnest object sheet — between two flat faces
    /// lying close on top of each other. 0 if the model has no such sheet.</summary>
    public double ThinnestSheet()
    {
        // 0 stands for no sheet found, so the first match is always taken.
        double thinnest = 0;
        for (int axis = 0; axis < 3; axis++)
        {
            var planes = new SortedSet<double>();
            for (int f = 0; f < Faces.Length; f += 3)
            {
                int ia = Faces[f] * 3, ib = Faces[f + 1] * 3, ic = Faces[f + 2] * 3;
                float a = Vertices[ia + axis];
                if (Math.Abs(Vertices[ib + axis] - a) > PlaneTolerance || Math.Abs(Vertices[ic + axis] - a) > PlaneTolerance)
                    continue;
                planes.Add(Math.Round(a / MmBin) * MmBin);
            }
            var r = planes.ToList();
            for (int i = 0; i + 1 < r.Count; i++)
            {
                double d = r[i + 1] - r[i];
                // Only neighbouring planes are compared, e.g. planes at 0, 0.3 and 5 give 0.3;
                // gaps under 0.1 or over 0.6 are skipped.
                if (d < MinSheet || d > MaxSheet) continue;
                if (thinnest == 0 || d < thinnest) thinnest = d;
            }
        }
        return thinnest;
    }

    /// <summary>An equal triangle mesh turned around Z and moved.</summary>
    public TriangleMesh Transformed(double degrees, double dx, double dy, double dz)
    {
        double rad = degrees * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        var v = new float[Vertices.Length];
        for (int i = 0; i < v.Length; i += 3)
        {
            double x = Vertices[i], y = Vertices[i + 1];
            // Turns counterclockwise seen from +Z about the origin, before the move; at 90° the
            // point (1, 0) goes to (0, 1).
            v[i]     = (float)(x * cos - y * sin + dx);
            v[i + 1] = (float)(x * sin + y * cos + dy);
            v[i + 2] = (float)(Vertices[i + 2] + dz);
        }
        // The new mesh shares the Faces array with this one.
        return new TriangleMesh { Vertices = v, Faces = Faces };
    }

    /// <summary>The mesh turned by any three-dimensional rotation (a 3x3 matrix, row-major).
    /// Every corner becomes matrix times position.</summary>
    public TriangleMesh Rotated(double[] m)
    {
        var v = new float[Vertices.Length];
        for (int i = 0; i < v.Length; i += 3)
        {
            double x = Vertices[i], y = Vertices[i + 1], z = Vertices[i + 2];
            // m needs at least nine entries; the winding is kept, so a matrix that mirrors would
            // turn the faces inward.
            v[i]     = (float)(m[0] * x + m[1] * y + m[2] * z);
            v[i + 1] = (float)(m[3] * x + m[4] * y + m[5] * z);
            v[i + 2] = (float)(m[6] * x + m[7] * y + m[8] * z);
        }
        return new TriangleMesh { Vertices = v, Faces = Faces };
    }

    /// <summary>The mesh mirrored, with the winding order of the triangles swapped, so
    /// that the faces keep pointing outwards.</summary>
    public TriangleMesh Mirrored(bool acrossX)
    {
        var v = (float[])Vertices.Clone();
        // acrossX negates x, otherwise y; z is never mirrored.
        for (int i = acrossX ? 0 : 1; i < v.Length; i += 3) v[i] = -v[i];

        var f = (int[])Faces.Clone();
        // Mirroring reverses each triangle's handedness, so swapping two corners keeps the normals
        // pointing outwards.
        for (int i = 0; i < f.Length; i += 3) (f[i + 1], f[i + 2]) = (f[i + 2], f[i + 1]);

        return new TriangleMesh { Vertices = v, Faces = f };
    }

    /// <summary>An axis-aligned box as a mesh — twelve triangles.</summary>
    public static TriangleMesh Box(double x0, double y0, double z0,
                                   double x1, double y1, double z1)
    {
        var v = new float[]
        {
            (float)x0, (float)y0, (float)z0, (float)x1, (float)y0, (float)z0,
            (float)x1, (float)y1, (float)z0, (float)x0, (float)y1, (float)z0,
            (float)x0, (float)y0, (float)z1, (float)x1, (float)y0, (float)z1,
            (float)x1, (float)y1, (float)z1, (float)x0, (float)y1, (float)z1,
        };
        // Faces point outwards only when x0 < x1, y0 < y1 and z0 < z1; the bottom triangle 0,2,1
        // then has its normal along −Z.
        var f = new int[]
        {
            0,2,1, 0,3,2,   4,5,6, 4,6,7,   0,1,5, 0,5,4,
            2,3,7, 2,7,6,   3,0,4, 3,4,7,   1,2,6, 1,6,5,
        };
        return new TriangleMesh { Vertices = v, Faces = f };
    }

    /// <summary>A copy whose faces all point the other way — each triangle turned over the
    /// other edge.</summary>
    public TriangleMesh Inverted()
    {
        var faces = (int[])Faces.Clone();
        for (int i = 0; i < faces.Length; i += 3) (faces[i + 1], faces[i + 2]) = (faces[i + 2], faces[i + 1]);
        // The new mesh shares the Vertices array with this one.
        return new TriangleMesh { Vertices = Vertices, Faces = faces };
    }

    /// <summary>Two meshes in one mesh; the faces of the other mesh are renumbered to
    /// follow the vertices of this one.</summary>
    public TriangleMesh Join(TriangleMesh other)
    {
        int n = VertexCount;
        var vertices = new float[Vertices.Length + other.Vertices.Length];

        Vertices.AsSpan().CopyTo(vertices.AsSpan(0, Vertices.Length));
        other.Vertices.AsSpan().CopyTo(vertices.AsSpan(Vertices.Length, other.Vertices.Length));

        var faces = new List<int>(Faces);
        // Indices of the other mesh move up by this mesh's vertex count; coinciding corners of the
        // two meshes stay separate vertices.
        faces.AddRange(other.Faces.Select(i => i + n));

        return new TriangleMesh { Vertices = vertices, Faces = faces.ToArray() };
    }

    /// <summary>A cylinder along the given axis, closed at both ends.
    /// When a wall thickness is given, a second cylinder with that thickness less on the
    /// radius and twice that less on the length comes with its faces pointing inwards, so
    /// that the shell is only as thick as the wall.</summary>
    public static TriangleMesh Cylinder(double cx, double cy, double cz,
                                        double radius, double length, char axis,
                                        double wall = 0, int segments = 48)
    {
        // u runs along the cylinder axis, a and b across it.

        var v = new List<float>();
        var f = new List<int>();

        void Vertex(double u, double a, double b)
        {
            // Any character other than 'X' or 'Y' builds a Z cylinder.
            double x = axis switch { 'X' => u, 'Y' => b, _ => a };
            double y = axis switch { 'X' => a, 'Y' => u, _ => b };
            double z = axis switch { 'X' => b, 'Y' => a, _ => u };
            v.Add((float)(cx + x));
            v.Add((float)(cy + y));
            v.Add((float)(cz + z));
        }

        // One closed tube around the axis in the given radius.
        void Tube(double r, double len, bool inwards)
        {
            // Each tube adds 2·segments + 2 vertices and 4·segments triangles: 98 and 192 for 48
            // segments.
            int ring = v.Count / 3;
            // The tube is centred on (cx, cy, cz), reaching len/2 each way along the axis.
            double h = -len / 2, k = len / 2;
            for (int i = 0; i < segments; i++)
            {
                double angle = 2 * Math.PI * i / segments;
                Vertex(h, r * Math.Cos(angle), r * Math.Sin(angle));
                Vertex(k, r * Math.Cos(angle), r * Math.Sin(angle));
            }

            // Centres of the two end caps.
            int bottom = v.Count / 3;
            Vertex(h, 0, 0);
            int top = v.Count / 3;
            Vertex(k, 0, 0);

            // The faces themselves: triangles between the two rings and the two caps.

            void Quad(int a, int b, int c)
            { if (inwards) f.AddRange([a, c, b]); else f.AddRange([a, b, c]); }

            for (int i = 0; i < segments; i++)
            {
                // The last segment closes the ring on the first one.
                int j = (i + 1) % segments;
                // Ring vertices alternate: even ones at h, odd ones at k.
                int a = ring + 2 * i, b = a + 1, c = ring + 2 * j, d = c + 1;
                Quad(a, c, d);
                Quad(a, d, b);
                Quad(top, b, d);
                Quad(bottom, c, a);
            }
        }

        Tube(radius, length, false);
        // Radius 5, length 20 and wall 1 give an inner tube of radius 4 and length 18.
        if (wall > 0) Tube(radius - wall, length - 2 * wall, true);

        return new TriangleMesh { Vertices = v.ToArray(), Faces = f.ToArray() };
    }


    /// <summary>How many edges do not touch exactly two triangles — a mesh without holes
    /// in it has none.</summary>
    public int OpenEdges()
    {
        var count = new Dictionary<long, int>();
        for (int f = 0; f < Faces.Length; f += 3)
        {
            for (int e = 0; e < 3; e++)
            {
                long A = Faces[f + e], B = Faces[f + (e + 1) % 3];
                // Smaller index in the high half, larger in the low half, so both directions of an
                // edge give the same key.
                long key = (Math.Min(A, B) << 32) | Math.Max(A, B);
                count[key] = count.GetValueOrDefault(key) + 1;
            }
        }
        // Edges used once and edges shared by three or more triangles are both counted.
        return count.Values.Count(n => n != 2);
    }

    // STL: either binary, with its 80-byte header, 50 bytes per triangle and
    // exactly that length — or text, beginning with the keyword "solid".

    /// <summary>Reads a mesh from an STL file.</summary>
    public static TriangleMesh ReadStl(string path) => ReadStl(File.ReadAllBytes(path));

    /// <summary>Reads from STL in a byte array. Corners that coincide come to the same place,
    /// so that the edges are continuous and the mesh has no holes.</summary>
    public static TriangleMesh ReadStl(byte[] data)
    {
        var corners = new List<(float x, float y, float z)>();

        // Binary only when the length is exactly 84 + 50 per triangle, e.g. a count of 2 needs 184
        // bytes; the 50L keeps the product from overflowing for large counts.
        bool binary = data.Length >= 84 &&
                      84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length;

        if (binary)
        {
            uint count = BitConverter.ToUInt32(data, 80);
            for (long n = 0; n < count; n++)
            {
                // Each record is a 12-byte normal, three 12-byte corners and 2 more bytes, so
                // triangle 1 has its corners at 84 + 50 + 12 = 146.
                int at = 84 + (int)n * 50 + 12;        // the three corners follow the normal
                for (int i = 0; i < 3; i++, at += 12)
                    corners.Add((BitConverter.ToSingle(data, at),
                                 BitConverter.ToSingle(data, at + 4),
                                 BitConverter.ToSingle(data, at + 8)));
            }
        }
        else
        {
            string text = System.Text.Encoding.ASCII.GetString(data);
            // Leading whitespace before "solid" is allowed.
            if (!text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This is not an STL file (neither binary STL nor text starting with 'solid').");

            // Trim below also removes the \r of CRLF lines.
            foreach (string raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) continue;
                // A null separator splits on any whitespace.
                var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 4)
                    throw new InvalidDataException("STL: a vertex line without three numbers: " + line);
                corners.Add((SF(p[1]), SF(p[2]), SF(p[3])));
            }

            // The binary branch always yields three corners per triangle, so only text needs this
            // check.
            if (corners.Count % 3 != 0)
                throw new InvalidDataException("STL: the number of corners is not a multiple of three.");
        }

        // This is checked before degenerate triangles are dropped, so a file of only degenerate
        // triangles still yields a mesh with no faces.
        if (corners.Count == 0)
            throw new InvalidDataException("The STL file has no triangles.");

        // Corners that coincide — and they do, the same point comes in two triangles — get the
        // same place.
        var index = new Dictionary<(long x, long y, long z), int>();
        var vertices = new List<float>();
        var faces = new List<int>();

        int Lookup(in (float x, float y, float z) c)
        {
            // Corners are keyed on ten-thousandths of a millimetre, so 1.00001 and 1.00003 merge;
            // the first corner seen keeps its exact floats.
            var key = ((long)Math.Round(c.x * 10000d), (long)Math.Round(c.y * 10000d), (long)Math.Round(c.z * 10000d));
            if (index.TryGetValue(key, out int i)) return i;
            i = vertices.Count / 3;
            vertices.Add(c.x); vertices.Add(c.y); vertices.Add(c.z);
            index[key] = i;
            return i;
        }

        // A triangle with two coinciding corners has no area and no direction. It is thrown
        // away here.
        for (int i = 0; i < corners.Count; i += 3)
        {
            int a = Lookup(corners[i]), b = Lookup(corners[i + 1]), c = Lookup(corners[i + 2]);
            // The test runs after merging, so corners closer than the key step also count as
            // coinciding; their vertices stay in the list even if no face uses them.
            if (a == b || b == c || a == c) continue;
            faces.Add(a); faces.Add(b); faces.Add(c);
        }

        return new TriangleMesh { Vertices = vertices.ToArray(), Faces = faces.ToArray() };
    }

    /// <summary>The mesh as text: vertex count, vertices, triangle count and faces, deflated
    /// and Base64-encoded.</summary>
    public string Encode()
    {
        using var ms = new MemoryStream();
        // leaveOpen lets ms be read after the deflate stream closes, and the inner block must end
        // first so the compressed tail is written.
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var writer = new BinaryWriter(deflate))
        {
            writer.Write(VertexCount);
            // Decode expects exactly this order: vertex count, 3 floats per vertex, triangle
            // count, 3 ints per triangle.
            foreach (float value in Vertices) writer.Write(value);

            writer.Write(TriangleCount);
            foreach (int value in Faces) writer.Write(value);
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    static readonly Dictionary<string, TriangleMesh> Cache =
        new(StringComparer.Ordinal);

    /// <summary>Picks the mesh up from the text again — the same instance every time the same
    /// text comes along, as long as it is among the recently decoded ones.</summary>
    public static TriangleMesh Decode(string data)
    {
        lock (Cache) { if (Cache.TryGetValue(data, out var hit)) return hit; }

        using var ms = new MemoryStream(Convert.FromBase64String(data));
        using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
        using var reader = new BinaryReader(deflate);

        // The counts come from the data itself: the arrays grow only as far as values are
        // actually there to read, and every face index must name an existing vertex.
        int vertexCount = reader.ReadInt32();
        // The bound keeps vertexCount * 3 within array size; a stream that ends early makes the
        // reader throw instead of returning a short mesh.
        if (vertexCount < 0 || vertexCount > Array.MaxLength / 3)
            throw new InvalidDataException("Mesh data: the vertex count is out of range.");
        var vertices = new List<float>();
        for (long i = 0; i < vertexCount * 3L; i++) vertices.Add(reader.ReadSingle());

        int faceCount = reader.ReadInt32();
        if (faceCount < 0 || faceCount > Array.MaxLength / 3)
            throw new InvalidDataException("Mesh data: the triangle count is out of range.");
        var faces = new List<int>();
        for (long i = 0; i < faceCount * 3L; i++)
        {
            int index = reader.ReadInt32();
            if (index < 0 || index >= vertexCount)
                throw new InvalidDataException("Mesh data: a face refers to a vertex that does not exist.");
            faces.Add(index);
        }

        var mesh = new TriangleMesh { Vertices = vertices.ToArray(), Faces = faces.ToArray() };
        // The cache is cleared before the insert, so it never holds more than nine meshes; all
        // callers share the returned arrays.
        lock (Cache) { if (Cache.Count > 8) Cache.Clear(); Cache[data] = mesh; }
        return mesh;
    }


    // Bin size for the face planes: five thousandths of a millimetre.
    const double MmBin = 0.005;

    // Corners of one flat face may differ by at most a ten-thousandth of a millimetre.
    const double PlaneTolerance = 0.0001;

    // One sheet between two flat faces is at least a tenth of a millimetre
    // thick, no more than 0.6 mm.
    const double MinSheet = 0.1;
    const double MaxSheet = 0.6;

    /// <summary>
    /// Invariant culture makes "1.5" parse the same in every locale.
    /// </summary>
    internal static float SF(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
