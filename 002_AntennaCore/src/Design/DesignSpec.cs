/*
 * Holds a table of designable antenna families and maps between 0-1 search coordinates, concrete
 * design values and a configured project. FromFractions turns coordinates into values one input at
 * a time, so each input's range, via RangeOf and the optional Limit callback, can depend on values
 * already chosen for earlier inputs. ValuesOf reads the current values back out of a project, and
 * Apply writes a set of values into it. Apply then hands off to FitSimulation, which moves the
 * simulation frequency window onto a target resonance and rescales grid resolution, air margin and
 * time-step budget by the frequency ratio.
 */
using System.Globalization;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.Tuning;

namespace AntennaCore.Design;

/// <summary>What a design input controls: geometry, or a board property.</summary>
public enum DesignInputKind
{
    /// <summary>A geometry parameter, matched by its parameter name.</summary>
    Parameter,

    /// <summary>The relative permittivity of every dielectric layer.</summary>
    EpsilonR,

    /// <summary>The dielectric thickness, split evenly across the dielectric layers.</summary>
    Thickness
}

/// <summary>
/// Lo and Hi bound the value. For Parameter inputs, Name is the geometry parameter written to; for
/// EpsilonR and Thickness it is only the dictionary key. In the entries of All, Board is true for
/// board-size and substrate inputs and false for radiator dimensions.
/// </summary>
public sealed record DesignInput(
    string Name,

    string Label,

    DesignInputKind Kind,

    double Lo,

    double Hi,

    bool Board);

/// <summary>
/// A designable antenna family: the inputs a specification coordinate drives (other
/// geometry is simply untouched), and how a tuned design is set up to simulate.
/// </summary>
public sealed class DesignSpec
{
    /// <summary>
    /// Matches the key this spec is stored under in All.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Order matters: FromFractions fills values in this order, so a Limit may only depend on
    /// inputs listed earlier.
    /// </summary>
    public required IReadOnlyList<DesignInput> Inputs { get; init; }

    /// <summary>Optional legality: given an input and the already-known values, an allowed range.</summary>
    public Func<string, IReadOnlyDictionary<string, double>, (double Lo, double Hi)?>? Limit { get; init; }

    public required double SweepLoGHz { get; init; }

    public required double SweepHiGHz { get; init; }

    public double DipDb { get; init; } = -5;

    /// <summary>
    /// > 0 when the antenna is two resonators covering two bands, with this frequency between
    /// them: a band then reports the modes below (low band) or above (high band) the split.
    /// </summary>
    public double SplitGHz { get; init; }

    /// <summary>Where the low band's search starts, when that is above the sweep's start.</summary>
    public double LowBandFromGHz { get; init; }

    /// <summary>Where the high band's search starts, when that is above the split.</summary>
    public double HighBandFromGHz { get; init; }

    /// <summary>
    /// SplitGHz defaults to 0, so a spec that never sets it is single-band.
    /// </summary>
    public bool DualBand => SplitGHz > 0;

    /// <summary>
    /// Example, dualband_ifa_wifi (sweep 1.4-7.5, split 3.8, high band from 4.4): the high band is
    /// (4.4e9, 7.5e9) and the low band is (1.4e9, 3.8e9). For double_t_wifi, LowBandFromGHz 2.0
    /// raises the low band to (2.0e9, 3.8e9).
    /// </summary>
    public (double LoHz, double HighHz) BandHz(bool high)
        => DualBand
            ? high ? (Math.Max(SplitGHz, HighBandFromGHz) * 1e9, SweepHiGHz * 1e9)
                   : (Math.Max(SweepLoGHz, LowBandFromGHz) * 1e9, SplitGHz * 1e9)
            : (SweepLoGHz * 1e9, SweepHiGHz * 1e9);

    /// <summary>
    /// An input's range given the known values of the inputs before it, clamped to its legal
    /// range - or the input's whole range where the two leave nothing between them.
    /// </summary>
    public (double Lo, double Hi) RangeOf(DesignInput input, IReadOnlyDictionary<string, double> before)
    {
        // Limit returns null when the spec has none, or when the input is unconstrained or its
        // dependency is not in before yet.
        var limit = Limit?.Invoke(input.Name, before);

        if (limit is not null)
        {
            // The result is the intersection with the input's own range. Example,
            // dualband_ifa_wifi L with BW = 30: the limit is (12, 30/2 + 6.44 - 2 = 19.44), which
            // intersects (12, 30) as (12, 19.44).
            var lo = Math.Max(input.Lo, limit.Value.Lo);

            var hi = Math.Min(input.Hi, limit.Value.Hi);

            // An empty or inverted intersection, such as a limit of (12, 10), falls through to the
            // whole declared range rather than returning an impossible interval.
            if (hi > lo)
            {
                return (lo, hi);
            }
        }

        return (input.Lo, input.Hi);
    }

    /// <summary>Design values from 0-1 coordinates, the inputs box by box.</summary>
    public Dictionary<string, double> FromFractions(IReadOnlyList<double> u)
    {
        // Ordinal keys match the exact-case input names used throughout.
        var values = new Dictionary<string, double>(StringComparer.Ordinal);

        // u must have at least Inputs.Count entries, one per input in the same order.
        for (var i = 0; i < Inputs.Count; i++)
        {
            // values holds only the inputs before i, which is what a Limit may consult.
            var (lo, hi) = RangeOf(Inputs[i], values);

            // Out-of-range coordinates are clamped, and values are rounded to 4 decimals. Example,
            // printed_ifa with u = [0.2, …, 0.5, …]: BW = 20 + 0.2·25 = 25, so L's range becomes
            // (8, 21) and L = 8 + 0.5·13 = 14.5.
            values[Inputs[i].Name] = Math.Round(lo + Math.Clamp(u[i], 0, 1) * (hi - lo), 4);
        }

        return values;
    }

    /// <summary>
    /// The current value of every input - the geometry parameter, or the board's εr and total
    /// thickness read back out of its layers (the starting point the probes search from).
    /// </summary>
    public Dictionary<string, double> ValuesOf(AntennaProject project)
    {
        // The built model is needed only for the board inputs, whose values live in the evaluated
        // dielectric layers. A null model falls back to the defaults below.
        var evaluated = GeometryBuilder.Build(project).Model;

        var values = new Dictionary<string, double>(StringComparer.Ordinal);

        foreach (var input in Inputs)
        {
            values[input.Name] = input.Kind switch
            {
                DesignInputKind.Parameter => ProjectTuning.ConstantValue(project, input.Name) ?? (input.Lo + input.Hi) / 2,

                DesignInputKind.EpsilonR => evaluated?.DielectricLayers.FirstOrDefault()?.EpsilonR ?? 4.4,

                _ => evaluated?.DielectricLayers.Sum(l => l.Thickness) ?? 1.6
            };
        }

        return values;
    }

    /// <summary>
    /// Sets a project up at the given design values, with the simulation settings fitted
    /// around the target resonance when one is given.
    /// </summary>
    /// <param name="targetGHz">When set, simulation timing is fitted around this resonance.</param>
    public void Apply(AntennaProject project, IReadOnlyDictionary<string, double> values, double? targetGHz = null, double? highGHz = null)
    {
        // All geometry parameters present in values go in one call. Inputs missing from values are
        // left as they are.
        ProjectTuning.Apply(project, Inputs.Where(i => i.Kind == DesignInputKind.Parameter && values.ContainsKey(i.Name))
            .ToDictionary(i => i.Name, i => values[i.Name]));

        // Every dielectric layer in the stackup receives the board values.
        var dielectrics = project.Stackup.Where(l => l.Kind == StackKind.Dielectric).ToList();

        // Applies an input only when values contains its name, so a partial dictionary changes
        // only those inputs.
        foreach (var input in Inputs.Where(i => i.Kind != DesignInputKind.Parameter && values.ContainsKey(i.Name)))
        {
            foreach (var layer in dielectrics)
            {
                if (input.Kind == DesignInputKind.EpsilonR)
                {
                    layer.EpsilonR = N(values[input.Name]);
                }
                else
                {
                    // The total thickness is split evenly: T = 1.6 over two dielectric layers
                    // writes "0.8" to each. With no dielectric layers the inner loop does not run.
                    layer.Thickness = N(values[input.Name] / dielectrics.Count);
                }
            }
        }

        // Without a target, the simulation settings are left unchanged.
        if (targetGHz is { } f0)
        {
            FitSimulation(project.Simulation, f0, highGHz);
        }

        // The explicit return separates the method body from the local function declared after it.
        return;

        // Layer values are stored as strings. Adding 0d turns a rounded -0 into +0, so "-0" is
        // never written. "0.####" drops trailing zeros (1.23456 → "1.2346", 4 → "4"), and the
        // invariant culture keeps '.' as the decimal separator.
        string N(double d) => (Math.Round(d, 4) + 0d).ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>Fits the simulation timing around a resonance - see <see cref="Apply"/>.</summary>
    public static void FitSimulation(SimulationSettings s, double f0, double? highGHz = null)
    {
        // The old window is read before it is overwritten below: the existing far-field frequency
        // if set, otherwise the midpoint of the current sweep.
        var reference = s.FarFieldGHz > 0 ? s.FarFieldGHz : 0.5 * (s.FStartGHz + s.FStopGHz);

        // With no usable reference, scale is 1, and only the window is reset.
        var scale = reference > 0 ? f0 / reference : 1;

        // A dual-band matching works two far-apart resonances at once - the window only
        // brackets them, and rescaling by the lower one would leave the other outside of it.

        if (highGHz is > 0)
        {
            // Dual-band window: from 25% below the low resonance to 20% above the high one, e.g.
            // f0 = 2.45, high = 5.5 → 1.8375-6.6 GHz. Resolution, margin and time steps are left
            // untouched.
            s.FStartGHz = Math.Round(f0 * 0.75, 4);

            s.FStopGHz = Math.Round(highGHz.Value * 1.2, 4);

            s.FarFieldGHz = Math.Round(f0, 4);

            return;
        }

        // Single-band window runs from 0.75·f0 to 1.3·f0, centred on the far-field frequency.
        s.FStartGHz = Math.Round(f0 * 0.75, 4);

        s.FStopGHz = Math.Round(f0 * 1.3, 4);

        s.FarFieldGHz = Math.Round(f0, 4);

        // A frequency shift under 1% leaves the grid and timing as they are.
        if (Math.Abs(scale - 1) < 0.01)
        {
            return;
        }

        // Example: old window 2-3 GHz with no far-field value gives reference 2.5. For f0 = 5,
        // scale = 2, so the resolutions and the air margin are halved and the time-step budget is
        // unchanged.
        if (scale > 1)
        {
            // grid cells and settling are electrical lengths - they scale with f

            s.FineResolution = Math.Round(s.FineResolution / scale, 4);

            s.MinResolution = Math.Round(s.MinResolution / scale, 4);

            // The accurate-mode resolutions, when present, are refined by the same factor.
            if (s.AccurateSettings is { } acc)
            {
                acc.FineResolution = Math.Round(acc.FineResolution / scale, 4);
                acc.MinResolution = Math.Round(acc.MinResolution / scale, 4);
            }
        }

        // The air margin scales both ways; a zero or negative margin is not touched.
        if (s.AirMargin > 0)
        {
            s.AirMargin = Math.Round(s.AirMargin / scale, 2);
        }

        // Example: f0 = 1.25 against reference 2.5 gives scale 0.5, so MaxTimesteps doubles,
        // rounded up. The resolutions are not coarsened for lower frequencies.
        if (scale < 1)
        {
            s.MaxTimesteps = (int)Math.Ceiling(s.MaxTimesteps / scale);
        }
    }

    /// <summary>
    /// Registry of every family, keyed by the same string as its Key. In each entry, every Limit
    /// reads only inputs listed before the one it bounds, as FromFractions requires. Example,
    /// patch_2450 with F0 = 2.45 and ER = 4.4: XF is limited to about (5.83, 11.08), inside its
    /// declared (1, 14).
    /// </summary>
    public static IReadOnlyDictionary<string, DesignSpec> All { get; } =
        new Dictionary<string, DesignSpec>(StringComparer.Ordinal)
        {
            ["dualband_ifa_wifi"] = new()
            {
                Key = "dualband_ifa_wifi",
                SweepLoGHz = 1.4,
                SweepHiGHz = 7.5,
                SplitGHz = 3.8,
                HighBandFromGHz = 4.4,

                Limit = (name, v) => name == "L" && v.TryGetValue("BW", out var bw)
                    ? (12, bw / 2 + 6.44 - 2)
                    : null,
                Inputs =
                [
                    new("BW", "Board width (mm)", DesignInputKind.Parameter, 25, 45, true),

                    new("GL", "Ground length (mm)", DesignInputKind.Parameter, 25, 60, true),

                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("L", "2.4 GHz arm length", DesignInputKind.Parameter, 12, 30, false),
                    new("S", "Short-to-feed spacing", DesignInputKind.Parameter, 2, 7, false),
                    new("LB", "5 GHz branch length", DesignInputKind.Parameter, 5.5, 10, false),
                    new("HB", "5 GHz branch height", DesignInputKind.Parameter, 2.5, 4.8, false)
                ]
            },

            ["double_t_wifi"] = new()
            {
                Key = "double_t_wifi",
                SweepLoGHz = 1.2,
                SweepHiGHz = 7.5,
                SplitGHz = 3.8,

                LowBandFromGHz = 2.0,
                Limit = (name, v) => name == "H2" && v.TryGetValue("H1", out var h1)
                    ? (4, h1 - 7)
                    : null,
                Inputs =
                [
                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),

                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("H1", "Top arm height", DesignInputKind.Parameter, 14, 26, false),
                    new("I1", "Top arm half-length", DesignInputKind.Parameter, 4, 14, false),
                    new("H2", "Lower arm height", DesignInputKind.Parameter, 4, 12, false),
                    new("I21", "Lower arm length", DesignInputKind.Parameter, 3, 12, false)
                ]
            },

            ["monopole_2450"] = new()
            {
                Key = "monopole_2450",
                SweepLoGHz = 1.0,
                SweepHiGHz = 6.0,
                DipDb = -10,
                Inputs =
                [
                    new("BW", "Board width (mm)", DesignInputKind.Parameter, 20, 50, true),
                    new("GL", "Ground length (mm)", DesignInputKind.Parameter, 46, 60, true),

                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("L", "Monopole length", DesignInputKind.Parameter, 10, 45, false),
                    new("W", "Trace width", DesignInputKind.Parameter, 0.8, 3, false)
                ]
            },

            ["printed_ifa"] = new()
            {
                Key = "printed_ifa",
                SweepLoGHz = 0.9,
                SweepHiGHz = 5.5,

                Limit = (name, v) => name == "L" && v.TryGetValue("BW", out var bw)
                    ? (8, bw - 4)
                    : null,
                Inputs =
                [
                    new("BW", "Board width (mm)", DesignInputKind.Parameter, 20, 45, true),

                    new("GL", "Ground length (mm)", DesignInputKind.Parameter, 20, 60, true),

                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("L", "Arm length", DesignInputKind.Parameter, 8, 41, false),
                    new("H", "Arm height", DesignInputKind.Parameter, 2.5, 7, false),
                    new("S", "Short-to-feed spacing", DesignInputKind.Parameter, 1.5, 6, false)
                ]
            },

            ["pifa_2450"] = new()
            {
                Key = "pifa_2450",
                SweepLoGHz = 0.9,
                SweepHiGHz = 5.0,

                Limit = (name, v) => name == "L" && v.TryGetValue("GW", out var gw)
                    ? (10, gw - 4)
                    : null,
                Inputs =
                [
                    new("GW", "Board width (mm)", DesignInputKind.Parameter, 30, 60, true),
                    new("GL", "Board length (mm)", DesignInputKind.Parameter, 30, 90, true),

                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("TB", "Board thickness (mm)", DesignInputKind.Parameter, 0.4, 1.6, true),
                    new("L", "Plate length", DesignInputKind.Parameter, 10, 50, false),
                    new("H", "Plate height", DesignInputKind.Parameter, 3, 9, false),
                    new("D", "Feed leg distance", DesignInputKind.Parameter, 1.5, 6, false)
                ]
            },

            ["meander_monopole_868"] = new()
            {
                Key = "meander_monopole_868",
                SweepLoGHz = 0.4,
                SweepHiGHz = 2.4,

                Limit = (name, v) => name == "D" && v.TryGetValue("BW", out var bw)
                    ? (1, bw - 26)
                    : null,
                Inputs =
                [
                    new("BW", "Board width (mm)", DesignInputKind.Parameter, 30, 60, true),
                    new("GL", "Ground length (mm)", DesignInputKind.Parameter, 40, 100, true),
                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("LM", "Meander leg length", DesignInputKind.Parameter, 4, 20, false),
                    new("HS", "Feed stub height", DesignInputKind.Parameter, 3, 10, false),
                    new("D", "Short-to-feed distance", DesignInputKind.Parameter, 1, 8, false)
                ]
            },

            ["patch_2450"] = new()
            {
                Key = "patch_2450",
                SweepLoGHz = 1.2,
                SweepHiGHz = 5.0,

                Limit = (name, v) => name == "XF" && v.TryGetValue("F0", out var f0) && v.TryGetValue("ER", out var er)
                    ? (0.2 * 299.79 / (2 * f0 * Math.Sqrt(er)), 0.38 * 299.79 / (2 * f0 * Math.Sqrt(er)))
                    : null,
                Inputs =
                [
                    new("ER", "Substrate εr", DesignInputKind.Parameter, 2.2, 4.8, true),
                    new("H", "Board thickness (mm)", DesignInputKind.Parameter, 0.8, 3.2, true),
                    new("F0", "Equation frequency (GHz)", DesignInputKind.Parameter, 1.5, 4, false),
                    new("XF", "Probe offset", DesignInputKind.Parameter, 1, 14, false)
                ]
            },

            ["reference_mifa"] = new()
            {
                Key = "reference_mifa",
                SweepLoGHz = 1.0,
                SweepHiGHz = 5.0,
                Inputs =
                [
                    new("GL", "Ground length (mm)", DesignInputKind.Parameter, 15, 50, true),

                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("LM", "Meander leg length", DesignInputKind.Parameter, 1.5, 7, false),
                    new("D", "Short-to-feed distance", DesignInputKind.Parameter, 0.6, 3.5, false)
                ]
            },

            ["ti_dn023_ifa_868"] = new()
            {
                Key = "ti_dn023_ifa_868",
                SweepLoGHz = 0.5,
                SweepHiGHz = 1.6,
                Inputs =
                [
                    new("GW", "Ground width (mm)", DesignInputKind.Parameter, 30, 60, true),
                    new("GL", "Ground length (mm)", DesignInputKind.Parameter, 20, 60, true),
                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("L6", "Last leg length", DesignInputKind.Parameter, 4, 18, false),
                    new("L4", "Meander depth", DesignInputKind.Parameter, 5, 16, false),
                    new("L2", "Short-to-feed spacing", DesignInputKind.Parameter, 2, 6, false)
                ]
            },

            ["ti_an043_mifa"] = new()
            {
                Key = "ti_an043_mifa",
                SweepLoGHz = 1.5,
                SweepHiGHz = 4.0,
                Inputs =
                [
                    new("GL", "Ground length (mm)", DesignInputKind.Parameter, 15, 50, true),
                    new("ER", "Substrate εr", DesignInputKind.EpsilonR, 3.0, 4.8, true),
                    new("T", "Board thickness (mm)", DesignInputKind.Thickness, 0.4, 1.6, true),
                    new("L1", "Last leg (tip) length", DesignInputKind.Parameter, 1, 4.6, false),
                    new("L7", "End arm length", DesignInputKind.Parameter, 0.5, 4, false),
                    new("D5", "Short-to-feed gap", DesignInputKind.Parameter, 0.6, 2.5, false)
                ]
            }
        };
}
