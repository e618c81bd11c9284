using System.IO.Compression;
using PureHDF;

namespace AntennaCore.OpenEms;

/// <summary>One dump's field, read in full. Layout: <c>Re</c>/<c>Im</c> are
/// <c>[3][Nx][Ny][Nz]</c> flattened row-major — component slowest, Z fastest,
/// matching the simulation mesh.</summary>
public sealed class WaveFieldResult {
    public required double FrequencyHz { get; init; }
    public required double[] X { get; init; }
    public required double[] Y { get; init; }
    public required double[] Z { get; init; }
    public required float[] Re { get; init; }
    public required float[] Im { get; init; }

    /// <summary>The renderer's colour-range ceiling: the 99.5th percentile of the finite
    /// amplitudes, 0 when there are none.</summary>
    public double MaxAmplitude { get; init; }

    public int Nx => X.Length;
    public int Ny => Y.Length;
    public int Nz => Z.Length;

    /// <summary>|E(φ)| per cell, into a caller-owned buffer when one is given.</summary>
    public float[] Instant(double phaseRad, float[]? into = null) {
        int n = Nx * Ny * Nz;
        // The buffer is reused only when its length matches exactly, so callers must use the
        // returned array.
        float[] o = into is not null && into.Length == n ? into : new float[n];
        float c = (float)Math.Cos(phaseRad), s = (float)Math.Sin(phaseRad);
        for (int k = 0; k < n; k++) {
            // Each term is Re(E·e^{iφ}) = Re·cos φ − Im·sin φ for Ex, Ey, Ez, which sit at offsets
            // 0, n and 2n.
            float a = Re[k] * c - Im[k] * s, b = Re[n + k] * c - Im[n + k] * s, d = Re[2 * n + k] * c - Im[2 * n + k] * s;
            o[k] = MathF.Sqrt(a * a + b * b + d * d);
        }
        return o;
    }

    /// <summary>|E| per cell independent of φ: the square root of Re² + Im² summed over
    /// the three components.</summary>
    public float[] Amplitude() {
        int n = Nx * Ny * Nz;
        var o = new float[n];
        for (int k = 0; k < n; k++) {
            double m = 0;
            // Squares are summed in double before narrowing to float.
            for (int p = 0; p < 3; p++) m += (double)Re[p * n + k] * Re[p * n + k] + (double)Im[p * n + k] * Im[p * n + k];
            o[k] = (float)Math.Sqrt(m);
        }
        return o;
    }
}

/// <summary>The volumetric field dump the solver records per design: <c>wavefield.h5</c>
/// holds frequency-domain <c>E = (Ex, Ey, Ez)</c> samples, with <c>Re</c> and <c>Im</c>.</summary>
public static class WaveField {
    /// <summary>The dump's name: <c>wavefield.h5</c> in a simulation folder.</summary>
    public const string DumpName = "wavefield";

    /// <summary>
    /// Load rejects any stream whose first int differs from this tag.
    /// </summary>
    private const int Magic = 0x57465631;

    /// <summary>Sample step in mm: a sixtieth of the free-space wavelength, clamped to 0.3–10 mm.</summary>
    public static double SampleStepMm(double hz) => Math.Clamp(299792458.0 / hz * 1000 / 60, 0.3, 10);

    public static bool HasDump(string simDir) => File.Exists(PathIn(simDir));

    /// <summary>Read the field back out of <c>wavefield.h5</c>. Coordinates come back in mm.</summary>
    public static WaveFieldResult Read(string simDir) {
        try {
            using var file = H5File.OpenRead(PathIn(simDir));
            // openEMS writes SI metres; the renderer's unit bookkeeping is mm.
            double[] Axis(string name) => file.Dataset($"/Mesh/{name}").Read<double[]>().Select(m => Math.Round(m * 1000, 9)).ToArray();
            double[] x = Axis("x"), y = Axis("y"), z = Axis("z");

            var data = file.Dataset("/FieldData/FD/f0");
            // Only the first frequency, dataset f0, is read.
            double frequency = data.Attribute("frequency").Read<double[]>()[0];

            var dims = data.Space.Dimensions;
            // The shape is checked before reading, so a mismatch surfaces as InvalidDataException
            // instead of an index error.
            if (dims.Length != 4 || (int)dims[0] != 3 || (int)dims[1] != x.Length || (int)dims[2] != y.Length || (int)dims[3] != z.Length)
                throw new InvalidDataException($"unexpected field layout in {DumpName}.h5 ({string.Join("×", dims)})");

            int n = 3 * x.Length * y.Length * z.Length;
            var Re = new float[n];
            var Im = new float[n];
            // A 16-byte element is taken as double real/imag pairs; any other size is read as
            // float pairs.
            if (data.Type.Size == sizeof(double) * 2) {
                var c = data.Read<Complex64[]>();
                for (int k = 0; k < n; k++) { Re[k] = (float)c[k].real; Im[k] = (float)c[k].imag; }
            } else {
                var c = data.Read<Complex32[]>();
                for (int k = 0; k < n; k++) { Re[k] = c[k].real; Im[k] = c[k].imag; }
            }

            // This instance exists only to compute amplitudes; MaxAmplitude is init-only, so the
            // result is rebuilt below.
            var drawn = new WaveFieldResult { FrequencyHz = frequency, X = x, Y = y, Z = z, Re = Re, Im = Im };
            float[] amplitude = drawn.Amplitude();
            float[] sorted = [.. amplitude.Where(float.IsFinite)];
            Array.Sort(sorted);
            // Non-finite values are excluded first. Example: 1000 finite amplitudes give index
            // 995.
            float max = sorted.Length == 0 ? 0 : sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.995))];
            return new WaveFieldResult { FrequencyHz = frequency, X = x, Y = y, Z = z, Re = Re, Im = Im, MaxAmplitude = max };
        } catch (Exception e) when (e is not (IOException or InvalidDataException or OutOfMemoryException)) {
            throw new InvalidDataException($"{DumpName}.h5 could not be read ({e.Message}); run the simulation again.", e);
        }
    }

    public static string PathIn(string simDir) => Path.Combine(simDir, DumpName + ".h5");

    /// <summary>Write a field to a stream as deflate-compressed binary.</summary>
    public static void Save(WaveFieldResult f, Stream to) {
        // leaveOpen keeps the caller's stream usable. The writer and deflate stream must be
        // disposed before the stream is read back, or the compressed tail is missing.
        using var z = new DeflateStream(to, CompressionLevel.Optimal, leaveOpen: true);
        using var b = new BinaryWriter(z);
        // Field order must match Load: tag, frequency, ceiling, three length-prefixed axes, then
        // all Re and all Im.
        b.Write(Magic);
        b.Write(f.FrequencyHz);
        b.Write(f.MaxAmplitude);
        foreach (var axis in new[] { f.X, f.Y, f.Z }) {
            b.Write(axis.Length);
            foreach (double v in axis) b.Write(v);
        }
        foreach (var plane in new[] { f.Re, f.Im }) foreach (float v in plane) b.Write(v);
    }

    public static WaveFieldResult Load(Stream from) {
        using var z = new DeflateStream(from, CompressionMode.Decompress, leaveOpen: true);
        using var b = new BinaryReader(z);
        if (b.ReadInt32() != Magic) throw new InvalidDataException("not a wave field file");
        double freq = b.ReadDouble(), max = b.ReadDouble();
        var axes = new double[3][];
        for (int i = 0; i < 3; i++) {
            axes[i] = new double[b.ReadInt32()];
            for (int k = 0; k < axes[i].Length; k++) axes[i][k] = b.ReadDouble();
        }
        // The plane length follows from the axis lengths; no separate count is stored.
        int n = 3 * axes[0].Length * axes[1].Length * axes[2].Length;
        var Re = new float[n];
        var Im = new float[n];
        foreach (var plane in new[] { Re, Im }) for (int k = 0; k < n; k++) plane[k] = b.ReadSingle();
        return new WaveFieldResult { FrequencyHz = freq, X = axes[0], Y = axes[1], Z = axes[2], Re = Re, Im = Im, MaxAmplitude = max };
    }

    /// <summary>The decimated wave-field: every <paramref name="factor"/>-th sample along each
    /// axis, starting at the first. The amplitude ceiling is carried over unchanged.</summary>
    public static WaveFieldResult Downsample(WaveFieldResult f, int factor) {
        // Example: ceil(n/factor) indices, so n=10 and factor=3 gives 0, 3, 6, 9. factor must be
        // at least 1.
        int[] Pick(int n) => [.. Enumerable.Range(0, (n + factor - 1) / factor).Select(i => i * factor)];
        int[] ix = Pick(f.Nx), iy = Pick(f.Ny), iz = Pick(f.Nz);
        int nx = ix.Length, ny = iy.Length, nz = iz.Length;
        int full = f.Nx * f.Ny * f.Nz, n = nx * ny * nz;
        var Re = new float[3 * n];
        var Im = new float[3 * n];
        for (int c = 0; c < 3; c++)
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                    for (int k = 0; k < nz; k++) {
                        // Source and target use the same component-slowest, Z-fastest layout, with
                        // component strides full and n.
                        int from = c * full + (ix[i] * f.Ny + iy[j]) * f.Nz + iz[k];
                        int to = c * n + (i * ny + j) * nz + k;
                        Re[to] = f.Re[from];
                        Im[to] = f.Im[from];
                    }
        return new WaveFieldResult {
            FrequencyHz = f.FrequencyHz, X = [.. ix.Select(i => f.X[i])], Y = [.. iy.Select(i => f.Y[i])], Z = [.. iz.Select(i => f.Z[i])],
            Re = Re, Im = Im, MaxAmplitude = f.MaxAmplitude,
        };
    }

    private struct Complex32 {
        public float real;
        public float imag;
    }

    private struct Complex64 {
        public double real;
        public double imag;
    }
}
