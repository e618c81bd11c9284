namespace AntennaCore.Propagation;

using System.Numerics;

/// <summary>
/// <para>Hoe ver een signaal reikt op basis van padverlies: vrije ruimte,
/// twee-stralenmodel, gekromde aarde en Okumura-Hata.</para>
/// </summary>
public static class LinkRange
{
    public const double C = 299792458.0;
    /// <summary>
    /// The 4/3 effective earth radius for standard refraction is about 8495 km.
    /// </summary>
    public const double EarthRadius = 6371e3 * 4.0 / 3.0;

    public static double Wavelength(double fHz) => C / fHz;

    /// <summary>
    /// For example, 1 km at 868 MHz gives about 91.2 dB.
    /// </summary>
    public static double FreeSpaceDb(double dM, double fHz) => 20 * Math.Log10(4 * Math.PI * dM * fHz / C);

    /// <summary>Radiohorizon: hoe ver twee antennes elkaar nog zien bij gewone
    /// straalkromming (4/3-aardstraal). Buiten deze afstand geldt het twee-stralenmodel
    /// niet meer.</summary>
    public static double RadioHorizon(double h1, double h2) =>
        Math.Sqrt(2 * EarthRadius * h1) + Math.Sqrt(2 * EarthRadius * h2);

    /// <summary>
    /// Straal van de eerste Fresnelzone, in het midden.
    /// </summary>
    public static double FresnelRadiusMid(double dM, double fHz) => Math.Sqrt(Wavelength(fHz) * dM / 4);

    /// <summary>
    /// Breekpuntafstand van het twee-stralenmodel: 4·h1·h2/λ.
    /// </summary>
    public static double TwoRayBreakpoint(double h1, double h2, double fHz) =>
        4 * h1 * h2 / Wavelength(fHz);

    /// <summary>
    /// Padverlies over de gekromde aarde: binnen de radiohorizon het
    /// twee-stralenmodel met effectieve hoogten, daarbuiten vrije ruimte plus
    /// smooth-earth diffractie.
    /// </summary>
    public static double CurvedEarthDb(double dM, double fHz, double h1, double h2, Ground ground, bool vertical)
    {
        // For example, h1 = h2 = 10 m gives about 13 km each, so the horizon is about 26 km. A
        // distance exactly at the horizon takes the diffraction path.
        var dLos = RadioHorizon(h1, h2);
        if (dM < dLos)
        {
            return TwoRayDb(dM, fHz, h1, h2, ground, vertical, curved: true);
        }

        return FreeSpaceDb(dM, fHz) + SmoothEarthDiffractionDb(dM, fHz, h1, h2, ground, vertical);
    }

    /// <summary>
    /// Twee-stralenmodel (directe straal plus grondreflectie), met de complexe
    /// Fresnel-reflectiecoëfficient van de grond. Met <paramref name="curved"/>
    /// worden de antennehoogten verlaagd voor de kromming van de aarde.
    /// </summary>
    public static double TwoRayDb(double dM, double fHz, double h1, double h2, Ground ground, bool vertical, bool curved = false)
    {
        var h1e = h1;
        var h2e = h2;
        if (curved)
        {
            // Effectieve hoogten boven het raakvlak in het reflectiepunt: elke
            // antenne zakt met dist^2/(2*a), met dist de afstand tot dat punt
            var dist1 = dM * h1 / (h1 + h2);
            var dist2 = dM - dist1;
            // The 1 mm floor keeps both heights positive, so the reflected path has a nonzero
            // grazing angle.
            h1e = Math.Max(h1 - dist1 * dist1 / (2 * EarthRadius), 0.001);
            h2e = Math.Max(h2 - dist2 * dist2 / (2 * EarthRadius), 0.001);
        }

        var k = 2 * Math.PI / Wavelength(fHz);
        var lDirect = Math.Sqrt(dM * dM + (h1e - h2e) * (h1e - h2e));
        var lReflect = Math.Sqrt(dM * dM + (h1e + h2e) * (h1e + h2e));
        // This is the sine of the grazing angle above ground, which is what ReflectionCoefficient
        // expects.
        var sinGrazing = (h1e + h2e) / lReflect;
        var r = ReflectionCoefficient(sinGrazing, fHz, ground, vertical);

        // The reflected ray is scaled by the path-length ratio and phase-shifted by the extra path
        // length.
        var correction = Complex.One
                          + r * (lDirect / lReflect) * Complex.FromPolarCoordinates(1, -k * (lReflect - lDirect));

        // The floor caps a deep null at 120 dB extra loss instead of log10(0).
        var corrDb = 20 * Math.Log10(Math.Max(correction.Magnitude, 1e-6));
        // |correction| can reach 2, so the loss can be up to 6 dB below free space.
        return FreeSpaceDb(lDirect, fHz) - corrDb;
    }

    /// <summary>
    /// Complexe Fresnel-reflectiecoëfficient bij scherende inval onder de hoek psi
    /// boven het grondvlak, voor verticale of horizontale polarisatie.
    /// </summary>
    public static Complex ReflectionCoefficient(double sinPsi, double fHz, Ground ground, bool vertical)
    {
        // Complex permittivity εr − j60λσ. For average ground at 868 MHz this is about 15 −
        // j0.104.
        var epsilon = new Complex(ground.EpsilonR, -60 * Wavelength(fHz) * ground.Sigma);
        var cosIsq = 1 - sinPsi * sinPsi;
        var root = Complex.Sqrt(epsilon - cosIsq);
        if (!vertical)
        {
            return (sinPsi - root) / (sinPsi + root);
        }

        return (epsilon * sinPsi - root) / (epsilon * sinPsi + root);
    }

    /// <summary>
    /// Smooth-earth diffractieverlies (ITU-R P.526), als extra verlies bovenop
    /// de vrije ruimte, in dB (≥ 0).
    /// </summary>
    public static double SmoothEarthDiffractionDb(double dM, double fHz, double h1, double h2, Ground ground, bool vertical)
    {
        var fMHz = fHz / 1e6;
        const double aKm = EarthRadius / 1000;
        var dKm = dM / 1000;

        // |K| voor horizontale en verticale polarisatie
        var kBase = 0.36 * Math.Pow(aKm * fMHz, -1.0 / 3)
            * Math.Pow(Math.Pow(ground.EpsilonR - 1, 2) + Math.Pow(18000 * ground.Sigma / fMHz, 2), -0.25);
        var k = vertical
            ? kBase * Math.Sqrt(ground.EpsilonR * ground.EpsilonR + Math.Pow(18000 * ground.Sigma / fMHz, 2))
            : kBase;
        var beta = (1 + 1.6 * k * k + 0.67 * Math.Pow(k, 4)) / (1 + 4.5 * k * k + 1.53 * Math.Pow(k, 4));

        // Hoogtewinst per antenne
        double coupling(double h)
        {
            var zGround = 0.009575 * beta * Math.Pow(fMHz, 2.0 / 3) * Math.Pow(aKm, -1.0 / 3) * h;
            var created = beta * zGround;
            if (created > 2)
            {
                // The branches are tested top-down; the first threshold exceeded gives the height
                // gain.
                return 17.6 * Math.Sqrt(created - 1.1) - 5 * Math.Log10(created - 1.1) - 8;
            }

            if (created > 10 * k)
            {
                return 20 * Math.Log10(created + 0.1 * created * created * created);
            }

            if (created > k / 10)
            {
                var l = Math.Log10(created / k);
                return 2 + 20 * Math.Log10(k) + 9 * l * (l + 1);
            }

            return 2 + 20 * Math.Log10(k);
        }

        // Genormaliseerde afstand X
        var x = 2.188 * beta * Math.Pow(fMHz, 1.0 / 3) * Math.Pow(aKm, -2.0 / 3) * dKm;

        // Afstandsterm F(X)
        var diffraction = x switch
        {
            >= 1.6 => 11 + 10 * Math.Log10(x) - 17.6 * x,
            _ => -20 * Math.Log10(x) - 5.6488 * Math.Pow(x, 1.425)
        };

        var totalCorrection = diffraction + coupling(h1) + coupling(h2);

        // A positive total would be a gain; it is clamped so the loss is never below 0.
        return Math.Max(0, -totalCorrection);
    }

    /// <summary>
    /// Okumura-Hata padverlies in dB. hHigh is de hoogte van het basisstation,
    /// hLow die van het mobiele station.
    /// </summary>
    public static double HataDb(double dM, double fHz, double hHigh, double hLow, HataArea area)
    {
        var f = fHz / 1e6;
        // Distance is floored at 1 m and base height at 1 m to keep the logarithms finite.
        var d = dM / 1000;
        var logF = Math.Log10(f);
        var logHHigh = Math.Log10(Math.Max(hHigh, 1));
        // A large city splits its mobile-height correction at 300 MHz. Open and Suburban reuse the
        // small/medium-city correction before their own offset.
        var aHm = area == HataArea.LargeCity
            ? (f < 300
                ? 8.29 * Math.Pow(Math.Log10(1.54 * hLow), 2) - 1.1
                : 3.2 * Math.Pow(Math.Log10(11.75 * hLow), 2) - 4.97)
            : (1.1 * logF - 0.7) * hLow - (1.56 * logF - 0.8);

        var urban = 69.55 + 26.16 * logF - 13.82 * logHHigh - aHm
                    + (44.9 - 6.55 * logHHigh) * Math.Log10(Math.Max(d, 0.001));

        return area switch
        {
            HataArea.Open => urban - 4.78 * logF * logF + 18.33 * logF - 40.94,
            HataArea.Suburban => urban - 2 * Math.Pow(Math.Log10(f / 28), 2) - 5.4,
            _ => urban
        };
    }

    /// <summary>
    /// Of (dM, f, hoogtes) in het geldigheidsbereik van Hata valt: 150-1500 MHz,
    /// 1-20 km, basisstation 30-200 m en mobiel 1-10 m.
    /// </summary>
    public static bool HataValid(double dM, double fHz, double hHigh, double hLow) =>
        fHz >= 150e6 && fHz <= 1500e6 && dM >= 1000 && dM <= 20000
        && hHigh >= 30 && hHigh <= 200 && hLow >= 1 && hLow <= 10;

    /// <summary>
    /// Het grootste bereik waarbij het verlies hoogstens maxLossDb is: eerst op een
    /// geometrisch raster gezocht en dan met bisectie verfijnd. 0 als zelfs minM het
    /// niet haalt, maxM als het niet ophoudt. Het verlies hoeft niet monotoon te zijn.
    /// </summary>
    public static double MaxRange(Func<double, double> lossDb, double maxLossDb,
        double minM = 1, double maxM = 200e3)
    {
        const int stepsPerDecade = 400;
        // With the defaults, 400 × log10(200000) gives n = 2120 grid points.
        var n = (int)(stepsPerDecade * Math.Log10(maxM / minM));

        var passing = 0.0;
        for (var i = 0; i <= n; i++)
        {
            var d = minM * Math.Pow(maxM / minM, (double)i / n);
            // Every point is tested and the last passing one is kept, so gaps in a non-monotone
            // loss curve are skipped over.
            if (lossDb(d) <= maxLossDb)
            {
                passing = d;
            }
        }

        // passing stays 0 only if no grid point passes, because every grid distance is at least
        // minM.
        if (passing == 0 || passing >= maxM)
        {
            return passing;
        }

        var lo = passing;
        // hi is the next grid point, which failed because passing is the last pass. Bisecting on
        // the geometric mean keeps lo passing.
        var hi = passing * Math.Pow(maxM / minM, 1.0 / n);
        for (var iter = 0; iter < 40; iter++)
        {
            var mid = Math.Sqrt(lo * hi);
            if (lossDb(mid) <= maxLossDb)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    /// <summary>
    /// Gangbare ontvangergevoeligheden in dBm (hoe lager, hoe beter); bandbreedte
    /// en ontvangerruis zijn hierin al verrekend.
    /// </summary>
    public static readonly (string Name, double SensitivityDbm)[] LoRaSensitivities =
    [
        ("LoRa SF7, 125 kHz", -123),
        ("LoRa SF8, 125 kHz", -126),
        ("LoRa SF9, 125 kHz", -129),
        ("LoRa SF10, 125 kHz", -132),
        ("LoRa SF11, 125 kHz", -134.5),
        ("LoRa SF12, 125 kHz", -137),
        ("Sigfox, 100 bit/s", -142),
        ("LTE-M (Cat-M1)", -133),
        ("NB-IoT, with repetitions", -141),
        ("mioty standard", -137),
        ("mioty extended range", -144),
    ];

    /// <summary>
    /// Index 5 here. FindIndex gives -1 if no name starts with "LoRa SF12".
    /// </summary>
    public static readonly int DefaultReceiver =
        Array.FindIndex(LoRaSensitivities, s => s.Name.StartsWith("LoRa SF12", StringComparison.Ordinal));
}
