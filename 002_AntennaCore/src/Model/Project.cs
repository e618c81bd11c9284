/*
 * Converts a surface-current result and an S11 reference trace to and from storage forms in which
 * every numeric array is one string made by the StoredResults pack helpers. From flattens each
 * two-dimensional current grid in row-major order into a float32 string, and ToResult rebuilds the
 * grid from the unpacked axes after checking that the value count equals the product of the axis
 * lengths. Empty face, via and body lists are stored as null so JSON leaves them out, and
 * restoring turns null back into an empty list.
 */
using AntennaCore.OpenEms;
using System.Text.Json.Serialization;

namespace AntennaCore.Model;

/// <summary>
/// A surface-current result packed for storage: every numeric array becomes one
/// string. Restoring it rebuilds the surface-current result.
/// </summary>
public sealed class StoredCurrents
{
    public double FrequencyHz { get; set; }

    public List<StoredCurrentLayer> Layers { get; set; } = new();

    /// <summary>
    /// With WhenWritingDefault a null list is skipped when writing, which is why From stores null
    /// rather than an empty list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<StoredCurrentFace>? Faces { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<CurrentVia>? Vias { get; set; }

    /// <summary>Currents on imported solid bodies only. Null = none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<StoredCurrentBody>? Bodies { get; set; }

    /// <summary>
    /// Layers are always stored, even when empty, while faces, vias and bodies become null when
    /// empty; current values go through Pack32, so they keep only float32 precision after a round
    /// trip.
    /// </summary>
    public static StoredCurrents From(SurfaceCurrentResult r) => new()
    {
        FrequencyHz = r.FrequencyHz,
        Vias = r.Vias.Count == 0 ? null : r.Vias.ToList(),
        Bodies = r.Bodies.Count == 0 ? null : r.Bodies.Select(b => new StoredCurrentBody
        {
            Volume = b.Volume,
            J = StoredResults.Pack32(b.J.Select(x => (double)x)),
        }).ToList(),
        Faces = r.Faces.Count == 0 ? null : r.Faces.Select(f => new StoredCurrentFace
        {
            Volume = f.Volume, Axis = f.Axis, Side = f.Side, At = f.At,
            U0 = f.U0, U1 = f.U1, V0 = f.V0, V1 = f.V1,
            U = StoredResults.Pack(f.U), V = StoredResults.Pack(f.V),
            J = StoredResults.Pack32(f.J.Cast<double>()),
        }).ToList(),
        Layers = r.Layers.Select(l => new StoredCurrentLayer
        {
            Layer = l.Layer, MetalIndex = l.MetalIndex, Z = l.Z,
            X = StoredResults.Pack(l.X), Y = StoredResults.Pack(l.Y),
            J = StoredResults.Pack32(l.J.Cast<double>()),
        }).ToList(),
    };

    public SurfaceCurrentResult ToResult() => new()
    {
        FrequencyHz = FrequencyHz,
        Layers = Layers.Select(l =>
        {
            double[] xs = StoredResults.Unpack(l.X), ys = StoredResults.Unpack(l.Y);
            float[] j = StoredResults.Unpack32(l.J);
            // A layer is rejected as damaged when an axis is empty or the value count differs from
            // the grid size, so 4 x-values and 5 y-values need exactly 20 current values.
            if (xs.Length == 0 || ys.Length == 0 || j.Length != xs.Length * ys.Length)
                throw StoredResults.Damaged("currents");
            var grid = new double[xs.Length, ys.Length];
            // k walks the flat array in the same row-major order that Cast produced in From, so
            // the nested loop restores each value to its original cell.
            for (int i = 0, k = 0; i < xs.Length; i++)
                for (int p = 0; p < ys.Length; p++, k++) grid[i, p] = j[k];
            return new CurrentLayer
            {
                Layer = l.Layer, MetalIndex = l.MetalIndex, Z = l.Z,
                X = xs, Y = ys, J = grid,
            };
        }).ToList(),
        Faces = (Faces ?? new()).Select(f =>
        {
            double[] us = StoredResults.Unpack(f.U), vs = StoredResults.Unpack(f.V);
            float[] j = StoredResults.Unpack32(f.J);
            // Faces get the same check as layers: a face with 3 u-values and 4 v-values needs
            // exactly 12 current values, or the whole restore throws.
            if (us.Length == 0 || vs.Length == 0 || j.Length != us.Length * vs.Length)
                throw StoredResults.Damaged("currents");
            var grid = new double[us.Length, vs.Length];
            for (int i = 0, k = 0; i < us.Length; i++)
                for (int p = 0; p < vs.Length; p++, k++) grid[i, p] = j[k];
            return new CurrentFace
            {
                Volume = f.Volume, Axis = f.Axis, Side = f.Side, At = f.At,
                U0 = f.U0, U1 = f.U1, V0 = f.V0, V1 = f.V1, U = us, V = vs, J = grid,
            };
        }).ToList(),
        Vias = Vias ?? new(),
        Bodies = (Bodies ?? new()).Select(b => new CurrentBody
        {
            Volume = b.Volume,
            J = StoredResults.Unpack32(b.J).Select(x => (float)x).ToArray(),
        }).ToList(),
    };
}

public sealed class StoredCurrentBody
{
    public string Volume { get; set; } = "";
    public string J { get; set; } = "";   // packed float32, per vertex
}

public sealed class StoredCurrentFace
{
    public string Volume { get; set; } = "";
    public int Axis { get; set; }
    public int Side { get; set; }
    public double At { get; set; }
    public double U0 { get; set; }
    public double U1 { get; set; }
    public double V0 { get; set; }
    public double V1 { get; set; }
    public string U { get; set; } = "";
    public string V { get; set; } = "";
    public string J { get; set; } = "";
}

public sealed class StoredCurrentLayer
{
    public string Layer { get; set; } = "";
    public int MetalIndex { get; set; }
    public double Z { get; set; }
    public string X { get; set; } = "";   // packed float64
    public string Y { get; set; } = "";
    public string J { get; set; } = "";   // packed float32, row-major i*ny+j
}

/// <summary>
/// One stored S11(f) reference trace. The frequencies, dB and complex vectors are
/// packed; when frequencies and dB disagree in length the trace is rejected as
/// damaged, and a complex vector of the wrong length is dropped.
/// </summary>
public sealed class StoredReference
{
    public string Name { get; set; } = "";
    public string FrequencyHz { get; set; } = "";
    public string S11dB { get; set; } = "";
    public string? S11Real { get; set; }       // complex vector, when attached
    public string? S11Imaginary { get; set; }

    /// <summary>
    /// A trace without a complex vector stores null for both the real and the imaginary part, so
    /// ToTrace later sees that nothing was attached.
    /// </summary>
    public static StoredReference From(ReferenceTrace r) => new()
    {
        Name = r.Name,
        FrequencyHz = StoredResults.Pack(r.FrequencyHz),
        S11dB = StoredResults.Pack(r.S11dB),
        S11Real = r.S11 == null ? null : StoredResults.Pack(r.S11.Select(s => s.Real).ToArray()),
        S11Imaginary = r.S11 == null ? null : StoredResults.Pack(r.S11.Select(s => s.Imaginary).ToArray()),
    };

    public ReferenceTrace ToTrace()
    {
        double[] freq = StoredResults.Unpack(FrequencyHz), db = StoredResults.Unpack(S11dB);
        // Only the frequency and dB vectors decide whether the trace is damaged: an empty
        // frequency list or a dB count that differs throws.
        if (freq.Length == 0 || db.Length != freq.Length)
            throw StoredResults.Damaged("reference trace");
        System.Numerics.Complex[]? s11 = null;
        // The complex vector is rebuilt only when both parts are present and each has one value
        // per frequency; otherwise it stays null and the trace is still returned without it.
        if (S11Real != null && S11Imaginary != null)
        {
            double[] re = StoredResults.Unpack(S11Real), im = StoredResults.Unpack(S11Imaginary);
            if (re.Length == freq.Length && im.Length == freq.Length)
                s11 = freq.Select((_, k) => new System.Numerics.Complex(re[k], im[k])).ToArray();
        }
        return new ReferenceTrace { Name = Name, FrequencyHz = freq, S11dB = db, S11 = s11 };
    }
}
