/*
 * Describes a surface by name, kind and four fit coefficients, and turns it into a complex
 * relative permittivity at a frequency and into Fresnel reflection coefficients for TE and TM
 * polarisation. The frequency overload of Reflection computes the permittivity and passes it to
 * the permittivity overload. Both overloads return fixed values for metal and absorber kinds
 * before doing any arithmetic. The presets are immutable static instances, all gathered in All.
 */
using System.Numerics;

namespace AntennaCore.OpenEms;

/// Built-in material presets. Dielectrics follow ITU-R P.2040-3 Table 3
/// (ε' = a·f_GHz^b, σ = c·f_GHz^d over 1-100 GHz); the non-physical rows are
/// simulation idioms.
public sealed record RoomMaterial(
    string Name,
    MaterialKind Kind,
    double A = 1, double B = 0, double C = 0, double D = 0,
    string Source = "ITU-R P.2040")
{
    /// ε = a·f_GHz^b − j·c·f_GHz^d/(2π·f·ε0).
    public Complex Permittivity(double hz)
    {
        // The fit works in GHz, but the conductivity term needs Hz. For Concrete at 1 GHz, er =
        // 5.24 and si = 0.0462, so the imaginary part is −0.0462/(2π·1e9·ε0) ≈ −0.83.
        double g = hz / 1e9;
        // A negative B makes ε' fall as frequency rises. MediumGround at 10 GHz gives 15·10^−0.1 ≈
        // 11.9.
        double er = A * Math.Pow(g, B);
        double si = C * Math.Pow(g, D);
        return new Complex(er, -si / (2 * Math.PI * hz * 8.8541878128e-12));
    }

    /// <summary>Analytic plane-wave Fresnel reflection (TE, TM) at a flat
    /// material for a ray crossing at |cosine| <paramref name="cosIncidence"/>,
    /// evaluated at the given frequency. Metal gives (−1, 1), an absorber 0.</summary>
    public (Complex TE, Complex TM) Reflection(double hz, double cosIncidence)
    {
        if (Kind == MaterialKind.Absorber) return (Complex.Zero, Complex.Zero);
        // This is the perfect-conductor limit: the TE coefficient flips sign and TM keeps it.
        if (Kind == MaterialKind.Metal) return (-1, 1);
        return Reflection(Permittivity(hz), cosIncidence);
    }

    /// <summary>Fresnel reflection at a given complex ε_r.</summary>
    public (Complex TE, Complex TM) Reflection(Complex eps, double cosIncidence)
    {
        // The kind checks are repeated here so that a caller passing its own ε still gets the
        // fixed metal and absorber answers.
        if (Kind == MaterialKind.Absorber) return (Complex.Zero, Complex.Zero);
        if (Kind == MaterialKind.Metal) return (-1, 1);
        // Only the magnitude of the cosine matters, so a ray from either side gives the same
        // result. Clamping keeps values just past 1 from rounding out of range.
        double ci = Math.Clamp(Math.Abs(cosIncidence), 0, 1);
        double st2 = 1 - ci * ci;
        // With the return below, a real ε = 4 at normal incidence gives n = 2, TE = (1−2)/(1+2) =
        // −1/3 and TM = (4−2)/(4+2) = 1/3.
        Complex n = Complex.Sqrt(eps - st2);
        return ((ci - n) / (ci + n), (eps * ci - n) / (eps * ci + n));
    }

    public override string ToString() => Name;

    public static readonly RoomMaterial Absorber = new("Absorber (no reflection)", MaterialKind.Absorber, Source: "");
    /// <summary>
    /// It has the same kind as Absorber, so an open side reflects nothing. Only the name differs.
    /// </summary>
    public static readonly RoomMaterial Open = new("None (open)", MaterialKind.Absorber, Source: "");
    public static readonly RoomMaterial Metal = new("Metal", MaterialKind.Metal, Source: "");

    // ITU-R P.2040-3 Table 3.
    public static readonly RoomMaterial Concrete    = new("Concrete",         MaterialKind.Dielectric, 5.24, 0, 0.0462, 0.7822);
    public static readonly RoomMaterial Brick       = new("Brick",            MaterialKind.Dielectric, 3.91, 0, 0.0238, 0.16);
    public static readonly RoomMaterial Plasterboard = new("Plasterboard",    MaterialKind.Dielectric, 2.73, 0, 0.0085, 0.9395);
    public static readonly RoomMaterial Wood        = new("Wood",             MaterialKind.Dielectric, 1.99, 0, 0.0047, 1.0718);
    public static readonly RoomMaterial Glass       = new("Glass",            MaterialKind.Dielectric, 6.31, 0, 0.0036, 1.3394);
    public static readonly RoomMaterial CeilingBoard = new("Ceiling board",   MaterialKind.Dielectric, 1.48, 0, 0.0011, 1.075);
    public static readonly RoomMaterial Floorboard  = new("Floorboard",       MaterialKind.Dielectric, 3.66, 0, 0.0044, 1.3515);
    // Ground types.
    public static readonly RoomMaterial DryGround   = new("Very dry ground (sand)", MaterialKind.Dielectric, 3,  0,   0.00015, 2.52);
    public static readonly RoomMaterial MediumGround = new("Medium dry ground",     MaterialKind.Dielectric, 15, -0.1, 0.035,   1.63);
    public static readonly RoomMaterial WetGround   = new("Wet ground (grass on wet soil)", MaterialKind.Dielectric, 30, -0.4, 0.15, 1.3);
    /// <summary>
    /// D = 0 keeps conductivity constant at C for every frequency. These three rows set their own
    /// Source text.
    /// </summary>
    public static readonly RoomMaterial DrySnow     = new("Dry snow",         MaterialKind.Dielectric, 1.5, 0, 0.0001, 0, "typical value, 2-3 GHz");
    public static readonly RoomMaterial WetSnow     = new("Wet snow",         MaterialKind.Dielectric, 2, 0, 0.05, 0, "typical value, 2-3 GHz");
    public static readonly RoomMaterial SeaWater    = new("Sea water",        MaterialKind.Dielectric, 70, 0, 5, 0, "typical value, 2-3 GHz");

    /// <summary>
    /// Holds the non-physical presets first, then building materials, then ground types.
    /// </summary>
    public static IReadOnlyList<RoomMaterial> All { get; } =
    [
        Absorber, Open, Metal,
        Concrete, Brick, Plasterboard, Wood, Glass, CeilingBoard, Floorboard,
        DryGround, MediumGround, WetGround, DrySnow, WetSnow, SeaWater,
    ];
}
