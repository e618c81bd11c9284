using System.Globalization;
using System.Numerics;
using PureHDF;

namespace AntennaCore.OpenEms;

/// <summary>The near-field to far-field transformation of openEMS: the dump faces it reads and the
/// <c>nf2ff.h5</c> it writes.</summary>
public static class Nf2ff
{
    /// <summary>The six faces of the nf2ff box, indexed 2*axis + (0 low, 1 high).</summary>
    public static readonly string[] Faces = ["xmin", "xmax", "ymin", "ymax", "zmin", "zmax"];

    /// <summary>The transformation's output in a simulation folder.</summary>
    public const string ResultFile = "nf2ff.h5";

    /// <summary>A face's dump name, <c>field</c> E or H.</summary>
    public static string DumpName(string field, string face) => $"nf2ff_{field}_{face}";

    /// <summary>A face's dump file in a simulation folder.</summary>
    public static string DumpFile(string field, string face) => DumpName(field, face) + ".h5";

    /// <summary>The faces whose E and H dumps the folder holds.</summary>
    public static List<string> DumpedFaces(string folder) =>
        [.. Faces.Where(f => File.Exists(Path.Combine(folder, DumpFile("E", f))) && File.Exists(Path.Combine(folder, DumpFile("H", f))))];

    /// <summary>Whether the folder holds the E and H dumps of at least one face.</summary>
    public static bool HasDumps(string folder) => DumpedFaces(folder).Count > 0;

    /// <summary>
    /// The far field in <c>nf2ff.h5</c>: E_theta and E_phi ([phi][theta], at radius r), the
    /// radiated power and the peak directivity. The power entering the feed, from its voltage and
    /// current probes, scales the field to gain and gives the radiation efficiency.
    /// </summary>
    public static FarFieldResult Read(string folder, string voltageProbe, string currentProbe)
    {
        try
        {
            using var file = H5File.OpenRead(Path.Combine(folder, ResultFile));
            double[] Degrees(string axis) => [.. file.Dataset("/Mesh/" + axis).Read<float[]>().Select(v => Math.Round(v * 180 / Math.PI, 6))];
            var theta = Degrees("theta");
            var phi = Degrees("phi");
            var r = file.Dataset("/Mesh/r").Read<float[]>()[0];
            var group = file.Group("/nf2ff");
            // Written as a float: its shortest text gives back the frequency asked for.
            var hz = double.Parse(group.Attribute("Frequency").Read<float[]>()[0].ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            var radiated = group.Attribute("Prad").Read<double[]>()[0];
            var directivity = group.Attribute("Dmax").Read<double[]>()[0];

            // The probes are transformed as the FD dumps are: twice the DFT, a one-sided spectrum.
            Complex Spectrum(string probe)
            {
                var (t, v) = PortResults.ReadProbe(Path.Combine(folder, probe));
                return PortResults.Dft(t, v, [hz])[0] * 2;
            }
            var accepted = 0.5 * (Spectrum(voltageProbe) * Complex.Conjugate(Spectrum(currentProbe))).Real;
            if (!(accepted > 0))
                throw new InvalidDataException($"no power enters the feed at {hz / 1e9:0.###} GHz");

            // Gain is 4π r² |E|² / (2 η0 P_accepted), so this scale makes |E|² the linear gain.
            var scale = Math.Sqrt(4 * Math.PI * r * r / (2 * 376.730313668 * accepted));
            Complex[,] Field(string name)
            {
                var re = file.Dataset($"/nf2ff/{name}/FD/f0_real").Read<double[]>();
                var im = file.Dataset($"/nf2ff/{name}/FD/f0_imag").Read<double[]>();
                if (re.Length != theta.Length * phi.Length || im.Length != re.Length)
                    throw new InvalidDataException($"unexpected field layout in {ResultFile}");
                var e = new Complex[theta.Length, phi.Length];
                for (var pi = 0; pi < phi.Length; pi++)
                    for (var ti = 0; ti < theta.Length; ti++)
                        e[ti, pi] = new Complex(re[pi * theta.Length + ti], im[pi * theta.Length + ti]) * scale;
                return e;
            }
            return new FarFieldResult
            {
                FrequencyHz = hz, ThetaDeg = theta, PhiDeg = phi, ETheta = Field("E_theta"), EPhi = Field("E_phi"),
                DirectivityDbi = 10 * Math.Log10(directivity), Efficiency = radiated / accepted,
            };
        }
        catch (Exception e) when (e is not (IOException or InvalidDataException or OutOfMemoryException))
        {
            throw new InvalidDataException($"{ResultFile} could not be read ({e.Message}); compute the far field again.", e);
        }
    }
}
