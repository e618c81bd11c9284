/*
 * Holds the last run's results in the project file as Base64 strings, packed here and unpacked
 * again on load. Capture turns live results into the stored types. Each From method packs its
 * arrays with Pack, as doubles, or Pack32, as floats for the far-field components. ToResults and
 * ToResult unpack them, check that the lengths agree, and throw Damaged on any mismatch, so a
 * damaged file is reported and not loaded half-read.
 */
using System.Numerics;
using AntennaCore.OpenEms;

namespace AntennaCore.Model;

/// <summary>
/// The results of the last run packed into the project file: every numeric array is one
/// Base64 string of little-endian values. Reading damaged data back throws <see cref="Damaged"/>.
/// </summary>
public sealed class StoredResults
{
    public StoredPort? Port { get; set; }
    public StoredFarField? FarField { get; set; }
    public StoredCurrents? Currents { get; set; }
    public StoredReference? Reference { get; set; }
    /// <summary>The matching network's text (MatchingNetwork.ToString), if any.</summary>
    public string? Matching { get; set; }
    /// <summary>The design hash the results were simulated for.</summary>
    public string DesignHash { get; set; } = "";
    public DateTime SimulatedAt { get; set; }

    /// <summary>The results worth storing, or null when there are none.</summary>
    public static StoredResults? Capture(PortResults? port, FarFieldResult? farField, SurfaceCurrentResult? currents,
        ReferenceTrace? reference, string matching, string hash, DateTime time) =>
        port == null && farField == null && currents == null && reference == null ? null : new()
        {
            Port = port == null ? null : StoredPort.From(port),
            FarField = farField == null ? null : StoredFarField.From(farField),
            Currents = currents == null ? null : StoredCurrents.From(currents),
            Reference = reference == null ? null : StoredReference.From(reference),
            Matching = string.IsNullOrWhiteSpace(matching) ? null : matching,
            DesignHash = hash,
            SimulatedAt = time,
        };

    /// <summary>
    /// Each double takes 8 bytes in BitConverter's byte order, so 3 values give 24 bytes, or 32
    /// Base64 characters. The buffer is sized exactly, so every write fits.
    /// </summary>
    public static string Pack(double[] values)
    {
        var bytes = new byte[values.Length * 8];
        for (int i = 0; i < values.Length; i++) BitConverter.TryWriteBytes(bytes.AsSpan(i * 8), values[i]);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Casting to float halves the size and drops precision; the far-field components use this,
    /// while grid angles and frequencies stay double.
    /// </summary>
    public static string Pack32(IEnumerable<double> values)
    {
        var floats = values.Select(v => (float)v).ToArray();
        var bytes = new byte[floats.Length * 4];
        for (int i = 0; i < floats.Length; i++) BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), floats[i]);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The value count is the byte count over 8; an empty string yields an empty array, which the
    /// callers reject where data is required.
    /// </summary>
    public static double[] Unpack(string packed)
    {
        var bytes = Bytes(packed, 8);
        return Enumerable.Range(0, bytes.Length / 8).Select(i => BitConverter.ToDouble(bytes, i * 8)).ToArray();
    }

    public static float[] Unpack32(string packed)
    {
        var bytes = Bytes(packed, 4);
        return Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, i * 4)).ToArray();
    }

    /// <summary>
    /// A null string is read as empty. Bad Base64, or a length that is not a whole number of values
    /// (12 bytes with size 8, say), both become Damaged.
    /// </summary>
    private static byte[] Bytes(string packed, int size)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(packed ?? ""); }
        catch (FormatException) { throw Damaged("packed values"); }
        if (bytes.Length % size != 0) throw Damaged("packed values");
        return bytes;
    }

    /// <summary>The error for stored results that cannot be read back.</summary>
    public static Exception Damaged(string what) =>
        new InvalidDataException($"The stored {what} are damaged.");
}

/// <summary>The port results as stored in the project.</summary>
public sealed class StoredPort
{
    /// <summary>
    /// Packed doubles; the Zin arrays must have as many values as this one.
    /// </summary>
    public string FrequencyHz { get; set; } = "";
    public string ZinReal { get; set; } = "";
    public string ZinImaginary { get; set; } = "";
    /// <summary>
    /// Z0 is checked to be positive on load, so a missing or zero value marks the port results
    /// damaged.
    /// </summary>
    public double Z0 { get; set; }
    /// <summary>
    /// Null rather than empty when there is no coupling, and read back as no coupling.
    /// </summary>
    public List<StoredCoupling>? Coupling { get; set; }

    public static StoredPort From(PortResults r) => new()
    {
        FrequencyHz = StoredResults.Pack(r.FrequencyHz),
        ZinReal = StoredResults.Pack([.. r.Zin.Select(z => z.Real)]),
        ZinImaginary = StoredResults.Pack([.. r.Zin.Select(z => z.Imaginary)]),
        Z0 = r.Z0,
        Coupling = r.Coupling.Count == 0 ? null : [.. r.Coupling.Select(c => new StoredCoupling
        {
            Feed = c.Feed,
            Real = StoredResults.Pack([.. c.S.Select(s => s.Real)]),
            Imaginary = StoredResults.Pack([.. c.S.Select(s => s.Imaginary)]),
        })],
    };

    /// <summary>
    /// Rebuilds Zin pairwise from the real and imaginary arrays. It requires at least one frequency
    /// and real and imaginary arrays of the same length. Each coupling curve must also be exactly
    /// as long as the frequency list.
    /// </summary>
    public PortResults ToResults()
    {
        double[] f = StoredResults.Unpack(FrequencyHz), re = StoredResults.Unpack(ZinReal), im = StoredResults.Unpack(ZinImaginary);
        if (f.Length == 0 || re.Length != f.Length || im.Length != f.Length || Z0 <= 0)
            throw StoredResults.Damaged("port results");
        return new PortResults
        {
            FrequencyHz = f,
            Zin = [.. f.Select((_, k) => new Complex(re[k], im[k]))],
            Z0 = Z0,
            Coupling = [.. (Coupling ?? []).Select(c =>
            {
                double[] cr = StoredResults.Unpack(c.Real), ci = StoredResults.Unpack(c.Imaginary);
                if (cr.Length != f.Length || ci.Length != f.Length) throw StoredResults.Damaged("port results");
                return new PortCoupling(c.Feed, [.. cr.Select((r, k) => new Complex(r, ci[k]))]);
            })],
        };
    }
}

/// <summary>
/// One feed's coupling curve, packed the same way as Zin and checked against the port's frequency
/// count on load.
/// </summary>
public sealed class StoredCoupling
{
    public string Feed { get; set; } = "";
    public string Real { get; set; } = "";
    public string Imaginary { get; set; } = "";
}

/// <summary>The far field as stored in the project: the grid, and both components row-major (theta outer).</summary>
public sealed class StoredFarField
{
    public double FrequencyHz { get; set; }
    public string ThetaDeg { get; set; } = "";
    public string PhiDeg { get; set; } = "";
    public string EThetaReal { get; set; } = "";
    public string EThetaImaginary { get; set; } = "";
    public string EPhiReal { get; set; } = "";
    public string EPhiImaginary { get; set; } = "";
    public double DirectivityDbi { get; set; }
    public double Efficiency { get; set; }

    /// <summary>
    /// Cast&lt;Complex&gt;() walks a 2-D array row-major, theta outer and phi inner, which is the
    /// order Grid reads back.
    /// </summary>
    public static StoredFarField From(FarFieldResult r) => new()
    {
        FrequencyHz = r.FrequencyHz,
        ThetaDeg = StoredResults.Pack(r.ThetaDeg),
        PhiDeg = StoredResults.Pack(r.PhiDeg),
        EThetaReal = StoredResults.Pack32(r.ETheta.Cast<Complex>().Select(c => c.Real)),
        EThetaImaginary = StoredResults.Pack32(r.ETheta.Cast<Complex>().Select(c => c.Imaginary)),
        EPhiReal = StoredResults.Pack32(r.EPhi.Cast<Complex>().Select(c => c.Real)),
        EPhiImaginary = StoredResults.Pack32(r.EPhi.Cast<Complex>().Select(c => c.Imaginary)),
        DirectivityDbi = r.DirectivityDbi,
        Efficiency = r.Efficiency,
    };

    /// <summary>
    /// Both grids share the theta and phi axes, so each component must hold theta × phi values: 37
    /// thetas by 73 phis need 2701 real and 2701 imaginary floats.
    /// </summary>
    public FarFieldResult ToResult()
    {
        double[] theta = StoredResults.Unpack(ThetaDeg), phi = StoredResults.Unpack(PhiDeg);
        Complex[,] Grid(string re, string im)
        {
            float[] r = StoredResults.Unpack32(re), i = StoredResults.Unpack32(im);
            if (theta.Length == 0 || phi.Length == 0 || r.Length != theta.Length * phi.Length || i.Length != r.Length)
                throw StoredResults.Damaged("far field");
            var g = new Complex[theta.Length, phi.Length];
            // k runs on across rows, matching the row-major packing, so row t starts at t ×
            // phi.Length.
            for (int t = 0, k = 0; t < theta.Length; t++)
                for (int p = 0; p < phi.Length; p++, k++) g[t, p] = new Complex(r[k], i[k]);
            return g;
        }
        return new FarFieldResult
        {
            FrequencyHz = FrequencyHz, ThetaDeg = theta, PhiDeg = phi,
            ETheta = Grid(EThetaReal, EThetaImaginary), EPhi = Grid(EPhiReal, EPhiImaginary),
            DirectivityDbi = DirectivityDbi, Efficiency = Efficiency,
        };
    }
}
