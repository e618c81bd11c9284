/*
 * Reads an antenna design and, if present, its S11 sweep, and turns them into rated advice items,
 * a verdict line and a list of facts on a DesignAnalysis. Analyse builds the geometry first. It
 * then measures what one step of each parameter does by rebuilding changed clones of the project
 * in parallel, and finds the S11 dips, the fundamental, the working dip and its −10 dB band. A
 * fixed sequence of rule methods then appends Advice to the shared analysis object. Several rules
 * read Effects, Working and Band, so those must be set before the rules run. OptionFor, Limits and
 * OnBoard turn a wanted change in mm into a parameter value to type, clamped to the parameter's
 * own limits and to where the board or the build stops it.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Tuning;

namespace AntennaCore.Analysis;

/// <summary>The advisor: reads the design, the matrix of results, and says what is wrong and what to do.</summary>
/// <remarks>
/// For each parameter, what one step does to the arm length, the feed-to-short spacing and the clearance
/// to the ground is measured on a rebuilt copy of the model, and from that comes the value to type and
/// whether the parameter's range or the board allows it.
/// </remarks>
public static class DesignAdvisor
{
    /// <summary>
    /// Speed of light in m/s; dividing it by a frequency in Hz and multiplying by 1000 gives a
    /// wavelength in mm.
    /// </summary>
    private const double C0 = 299_792_458.0;

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in every message, whatever the
    /// machine's locale.
    /// </summary>
    private static string F(double v, string format)
        => v.ToString(format, CultureInfo.InvariantCulture);

    private static string Ghz(double hz) => PerformanceReport.Ghz(hz);

    /// <summary>
    /// Values of 10 mm or more print with no decimals, smaller ones with one: 12.34 gives "12 mm",
    /// 3.46 gives "3.5 mm".
    /// </summary>
    private static string Mm(double mm) => F(mm, mm >= 10 ? "0" : "0.0") + " mm";

    /// <summary>
    /// Formats an impedance as "R ± jX Ω", with the sign of X moved before the j and a typographic
    /// minus; 42.3 − 7.81i prints as "42.3 − j7.8 Ω".
    /// </summary>
    private static string Z(Complex z)
        => $"{F(z.Real, "0.0")} {(z.Imaginary >= 0 ? "+" : "−")} j{F(Math.Abs(z.Imaginary), "0.0")} Ω";

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros, so 2.50 prints "2.5". Adding 0 turns a
    /// negative zero into positive zero, so a value like −0.001 prints "0" instead of "-0".
    /// </summary>
    private static string Num(double v) => (Math.Round(v, 2) + 0).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unknown, and any rating not listed, falls through to "info".
    /// </summary>
    internal static string Word(Rating r) => r switch
    {
        Rating.Good => "good",
        Rating.Fair => "check",
        Rating.Poor => "to fix",
        _ => "info",
    };

    /// <summary>The whole analysis.</summary>
    /// <param name="withEffects">What each parameter does (one rebuild per parameter).</param>
    public static DesignAnalysis Analyse(AntennaProject project, PortResults? results, bool resultsCurrent,
        bool withEffects = true, System.IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The far-field frequency is the target every rule measures against.
        var s = project.Simulation;
        var target = s.FarFieldFrequencyHz;
        var a = new DesignAnalysis { TargetHz = target };

        // Every later step needs the evaluated model, so a design that does not build ends the
        // analysis with only its first four errors reported.
        var built = GeometryBuilder.Build(project);
        if (!built.Success || built.Model is null)
        {
            a.Items.Add(new Advice(Rating.Poor, "The design has errors",
                string.Join("; ", built.Errors.Take(4)),
                "Fix them first: the advisor needs a design that builds."));
            a.Verdict = "The design does not build: fix its errors first.";
            a.VerdictRating = Rating.Poor;
            return a;
        }

        progress?.Report("Analysing the copper...");
        // The geometry is measured around the excited feed at the target frequency; a null result
        // is handled as a design with no feed.
        var geo = AntennaGeometry.Of(built.Model, s.ExcitedFeed, target);
        a.Geometry = geo;
        if (geo is null)
        {
            a.Items.Add(new Advice(Rating.Poor, "No feed", "The design has no feed (Feeds & vias tab), so there is no antenna to analyse.",
                "Add a feed where the antenna is fed."));
            a.Verdict = "No feed: add one first.";
            a.VerdictRating = Rating.Poor;
            return a;
        }

        // The per-parameter sensitivity: one rebuild per parameter, spread over the cores. Only worth
        // doing on copper the feed reaches.
        if (withEffects && geo.FeedProblem is null)
            a.Effects = Effects(project, geo, target, progress, ct);

        // Checked after the parallel rebuilds, which can be the slow part, and before any rule
        // runs.
        ct.ThrowIfCancellationRequested();

        // The results, if there are any for this design.
        if (results is { FrequencyHz.Length: >= 5 })
        {
            a.Dips = Dips(results);
            a.Fundamental = Fundamental(a.Dips, geo.EstimateHz);
            // The working dip is the deepest dip within ±15 % of the target that stands at least 2
            // dB above its surroundings, else the fundamental. At 2.45 GHz the window is
            // 2.0825–2.8175 GHz.
            a.Working = a.Dips.Where(d => d.Hz >= target * 0.85 && d.Hz <= target * 1.15 && d.ProminenceDb >= 2)
                              .MinBy(d => d.Db) ?? a.Fundamental;
            // TargetDb is S11 interpolated at the target itself, which may lie between dips.
            a.TargetDb = S11At(results, target);
            if (a.Working is { } work) // the band around the matched frequency, where that is the band
                a.Band = BandAround(results, work.Hz);
        }
        else results = null;

        // With no working dip this is false. With a −10 dB band it is true when the target lies
        // inside the band. With no band, the dip must be within 1 % of the target.
        a.OnFrequency = a.Working is not { } wk
            ? false
            : a.Band is { } band
                ? target >= band.LowHz && target <= band.HighHz
                : Math.Abs(wk.Hz / target - 1) <= 0.01;

        // The rules run in this order and each appends to a.Items. Frequency and Match use the
        // Effects and the working dip set above. The run order also breaks ties in the sort below.
        Feed(a, geo);
        Status(a, project, results, resultsCurrent);
        Frequency(a, project, results, geo);
        Match(a, project, geo);
        Ground(a, project, geo);
        Mesh(a, project, geo, built.Model);
        Sweep(a, project, results, geo);
        Others(a, geo, target);

        // The worst first: poor, then fair, then unknown, then the rest. Stable: the order inside each
        // group is the order the rules run in.
        var ordered = a.Items.Select((x, i) => (x, i))
            .OrderBy(t => t.x.Rating switch { Rating.Poor => 0, Rating.Fair => 1, Rating.Unknown => 2, _ => 3 })
            .ThenBy(t => t.i).Select(t => t.x).ToList();
        // The sorted items replace the contents of the same list, not the list object.
        a.Items.Clear();
        a.Items.AddRange(ordered);

        // Verdict takes the first Poor or Fair item, so it must run after the sort, where that
        // item is the earliest-run among the worst.
        Verdict(a, geo);
        // Facts is independent of the items and only adds the key–value summary.
        Facts(a, project, results, geo);
        return a;
    }

    // ------------------------------------------------------------------------------------------------
    // The resonances in the results: every dip of S11, with its depth against the bumps around it.

    /// <summary>
    /// The resonances of a sweep: the interior minima of S11, with the impedance at each and how many
    /// dB the dip stands below the bumps around it.
    /// </summary>
    public static List<Dip> Dips(PortResults r)
    {
        // FrequencyHz, S11dB and Zin are read with the same index, so they are taken to be the
        // same length.
        var f = r.FrequencyHz;
        var db = r.S11dB;
        var dips = new List<Dip>();
        // Only interior samples are tested, so the first and last points of a sweep are never
        // dips.
        for (int i = 1; i < f.Length - 1; i++)
        {
            // A candidate is ≤ its left neighbour, strictly below its right one and at or below
            // −1.5 dB. On a flat bottom only the rightmost equal sample qualifies. Written as
            // negations, so a NaN sample fails and is skipped.
            if (!(db[i] <= db[i - 1]) || !(db[i] < db[i + 1]) || db[i] > -1.5)
                continue;
            // The highest point either side, up to the first lower sample — or the end of the sweep.
            double left = db[i], right = db[i];
            // Walks outward while samples stay at or above the dip, keeping the highest; the walk
            // stops at the first lower sample, which belongs to another dip.
            for (int k = i - 1; k >= 0 && db[k] >= db[i]; k--) left = Math.Max(left, db[k]);
            for (int k = i + 1; k < f.Length && db[k] >= db[i]; k++) right = Math.Max(right, db[k]);
            // The prominence is the lower of the two side peaks minus the dip: left peak −3, right
            // peak −6, dip −12 gives 6 dB.
            double depth = Math.Min(left, right) - db[i];
            if (depth < 1.0)
                continue; // a ripple, not a resonance
            // A parabola through the three points places the dip between samples; clamp into the bracket.
            double y0 = db[i - 1], y1 = db[i], y2 = db[i + 1];
            // The second difference; positive means the three points curve upward and have a real
            // minimum.
            double den = y0 - 2 * y1 + y2;
            // The vertex offset 0.5(y0 − y2)/den is in units of the step to the right, clamped to
            // half a step. For y0 = −8, y1 = −12, y2 = −10: den = 6 and the offset is +0.167, a
            // sixth of a step above f[i].
            double hz = f[i] + (den > 0 ? Math.Clamp(0.5 * (y0 - y2) / den, -0.5, 0.5) : 0) * (f[i + 1] - f[i]);
            // Only the frequency is interpolated; dB and impedance are those of sample i.
            dips.Add(new Dip(hz, y1, r.Zin[i], depth));
        }
        return dips;
    }

    /// <summary>The fundamental: the lowest dip within a factor 1.8 of the arm's own estimate, else the lowest that stands out.</summary>
    public static Dip? Fundamental(List<Dip> dips, double? estimateHz)
    {
        // Sorted by frequency so that "first" below means the lowest.
        var byHz = dips.OrderBy(d => d.Hz).ToList();
        if (estimateHz is { } est)
        {
            // The band around the estimate spans a factor 1.8 each way. An estimate of 2.4 GHz
            // accepts dips from 1.333 to 4.32 GHz.
            var near = byHz.FirstOrDefault(d => d.Hz >= est / 1.8 && d.Hz <= est * 1.8);
            if (near is not null) return near;
        }
        // Dips already have a prominence of at least 1 dB. Here 1.5 dB is preferred, then any dip,
        // and null when the list is empty.
        return byHz.FirstOrDefault(d => d.ProminenceDb >= 1.5) ?? byHz.FirstOrDefault();
    }

    // ------------------------------------------------------------------------------------------------
    // What each parameter does.

    /// <summary>
    /// What one step of each parameter does to the arm length, the feed-to-short spacing and the
    /// clearance to the ground, measured on a rebuilt copy of the project.
    /// </summary>
    public static List<ParameterEffect> Effects(AntennaProject project, AntennaGeometry baseGeo, double targetHz,
        System.IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The fold expressions of meanders; a parameter named in one is stepped in whole turns.
        var meanders = project.AllShapes.Where(s => s.Kind == ShapeKind.Meander).Select(s => s.Folds).ToList();
        // With copper off the board, the board limits of the parameters are not searched.
        bool board = baseGeo.OffBoard is null;
        // Parameters without a constant value are skipped.
        var parameters = project.Parameters
            .Select(p => (p.Name, Value: ProjectTuning.ConstantValue(project, p.Name)))
            .Where(p => p.Value is not null).ToList();
        // One slot per parameter, written by index from the parallel body, so no locking is
        // needed. Empty slots, for rejected parameters, are dropped by OfType at the end.
        var found = new ParameterEffect?[parameters.Count];
        // Shared across threads, and only touched through Interlocked for the progress count.
        int done = 0;
        // Each parameter is rebuilt on its own copy of the project, spread over the cores. Each writes
        // only its own slot.
        System.Threading.Tasks.Parallel.For(0, parameters.Count, new System.Threading.Tasks.ParallelOptions
        {
            CancellationToken = ct,
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
        }, i =>
        {
            // The parallel loop leaves one core free but uses at least one, and stops at the
            // cancellation token.
            var (name, value) = parameters[i];
            var v = value!.Value;
            // Matches the name as a whole word that is not preceded by a word character or a dot
            // and not followed by a word character, so "L" does not match "L2" or "a.L".
            var word = new Regex(@"(?<![\w.])" + Regex.Escape(name) + @"(?![\w])");
            // A parameter counts in turns only when its value is a whole number from 1 to 200 and
            // its name appears in a meander's folds.
            bool turns = v == Math.Round(v) && v >= 1 && v <= 200
                         && meanders.Any(f => word.IsMatch(f ?? ""));
            // One turn of a meander, else 5 % of the value.
            double step = turns ? 1 : v != 0 ? 0.05 * Math.Abs(v) : 0.1;

            // The change per unit of the parameter, e.g. an arm going 30 → 31.2 mm for a step of
            // 0.6 gives 2 mm per unit. It is null when either side is unmeasured or the change is
            // at most 0.001 mm.
            double? Ratio(double? before, double? after)
                => before is { } b0 && after is { } b1 && Math.Abs(b1 - b0) > 0.001 ? (b1 - b0) / step : null;

            // Each iteration applies v + step to its own Clone and builds that, rather than
            // changing the project it was given.
            var probe = project.Clone();
            ProjectTuning.Apply(probe, new Dictionary<string, double> { [name] = v + step });
            var built = GeometryBuilder.Build(probe);
            // Reported before the build result is checked, so failed builds still count towards "n
            // of N".
            progress?.Report($"What each parameter does ({Interlocked.Increment(ref done)} of {parameters.Count})...");
            if (!built.Success || built.Model is null) return;
            // The base geometry's feed is used, so that the same port is measured on the changed
            // copy.
            var geo = AntennaGeometry.Of(built.Model, baseGeo.Feed, targetHz, estimateEffective: false);
            if (geo is null || geo.FeedProblem is not null)
                return; // off the copper, or no copper: not a usable parameter for this advice

            // Width: a trace width changed by more than 2 %; MovesFeed: the feed point moved.
            bool width = geo.Widths.Any(kv =>
                baseGeo.Widths.TryGetValue(kv.Key, out var was) && Math.Abs(kv.Value - was) > 0.02 * was);
            // The feed point counts as moved when |dx| + |dy| exceeds 0.01.
            bool feed = Math.Abs(geo.FeedPoint.X - baseGeo.FeedPoint.X)
                        + Math.Abs(geo.FeedPoint.Y - baseGeo.FeedPoint.Y) > 0.01;
            var fx = new ParameterEffect(name, v, step, turns,
                    ArmPerUnit: Ratio(baseGeo.ArmLengthMm, geo.ArmLengthMm),
                    SpacingPerUnit: Ratio(baseGeo.FeedToShortMm, geo.FeedToShortMm),
                    ClearancePerUnit: Ratio(baseGeo.ClearanceMm, geo.ClearanceMm))
                { Width = width, MovesFeed = feed,
                  OffBoardUp = baseGeo.OffBoard is null
                      && BoardFit.OffBoard(built.Model, 0, null) is not null };
            // A parameter that moves none of the three measures gives no advice and is dropped.
            if (fx.ArmPerUnit is null && fx.SpacingPerUnit is null && fx.ClearancePerUnit is null) return;
            // The board-range search is costly and only runs when the base design is on the board
            // and the effect is usable.
            found[i] = board && fx.Usable ? OnBoard(project, fx) : fx;
        });
        return found.OfType<ParameterEffect>().ToList();
    }

    /// <summary>How far one parameter can go before the board or the build stops it.</summary>
    private static ParameterEffect OnBoard(AntennaProject project, ParameterEffect e)
    {
        // The parameter's own Min/Max, with defaults for missing limits, bound the search.
        var (own, ownHi) = OwnLimits(project, e);
        // An unlimited side is searched as far as twice the value (at least 5) from it.
        double cap = Math.Max(5, 2 * Math.Abs(e.Value));
        double lo = double.IsNegativeInfinity(own) ? e.Value - cap : own;
        double hi = double.IsPositiveInfinity(ownHi) ? e.Value + cap : ownHi;
        // A positive parameter with a floor of zero is searched down to 2 % of its value.
        bool closes = own == 0 && e.Value > 0 && !e.Turns;
        if (closes)
            lo = 0.02 * e.Value;
        // BoardFit.Range returns how far the parameter went each way within lo..hi, and what
        // stopped each side.
        var (min, max) = BoardFit.Range(project, e.Name, lo, hi, out _, out var stopLo, out var stopHi, 0);
        // The tolerance is 1e-4 of the searched width, and never below 1e-4.
        var tol = 1e-4 * Math.Max(1, hi - lo);
        // A side that reached the end of the searched span was stopped by the search bound, not by
        // the board or the build, so no stop is reported.
        if (min <= lo + tol) stopLo = RangeStop.None;
        if (max >= hi - tol) stopHi = RangeStop.None;
        // Even when the search reached 2 %, zero itself may not build or may put copper off the
        // board.
        if (closes && stopLo == RangeStop.None)
        {
            // With the parameter at zero the geometry builds or it does not: probed separately.
            var cut = project.Clone();
            var zero = 0d;
            ProjectTuning.Apply(cut, new Dictionary<string, double> { [e.Name] = zero });
            var built = GeometryBuilder.Build(cut);
            if (!built.Success || built.Model is null)
            {
                // The stop then sits at the lowest searched value, 2 % of the original.
                stopLo = RangeStop.Build;
                min = lo;
            }
            else if (BoardFit.OffBoard(built.Model, 0, null) is not null)
            {
                stopLo = RangeStop.Board;
                min = lo;
            }
        }
        // A side with no stop reports infinity, which Limits and Facts read as "no board limit".
        double loOut = stopLo != RangeStop.None ? min : double.NegativeInfinity;
        double hiOut = stopHi != RangeStop.None ? max : double.PositiveInfinity;
        if (e.Turns) // a meander has whole turns: the stop is the nearest thinkable count
        {
            // Rounds inward with a 1e-9 margin, so a range 2.3–7.8 becomes 3–7 turns, while
            // 3.0000000001 stays 3.
            double lo2 = Math.Ceiling(loOut - 1e-9);
            hiOut = Math.Floor(hiOut + 1e-9);
            loOut = lo2;
        }
        return e with { BoardLo = loOut, BoardHi = hiOut, LoStop = stopLo, HiStop = stopHi };
    }

    private static (double Lo, double Hi) OwnLimits(AntennaProject project, ParameterEffect e)
    {
        // First is safe in the sense that the effect's name comes from this project's Parameters
        // list.
        var p = project.Parameters.First(x => x.Name == e.Name);
        double own;
        // When Min does not parse, the floor is 1 turn for a meander, 0 for a positive value, and
        // unbounded for a zero or negative one.
        if (double.TryParse(p.Min, NumberStyles.Float, CultureInfo.InvariantCulture, out double lo))
            own = lo;
        else
            own = e.Turns ? 1 : e.Value > 0 ? 0 : double.NegativeInfinity;
        double ownHi;
        // A positive value of 4 without a Max is capped at 12; turns and zero or negative values
        // stay unbounded.
        if (double.TryParse(p.Max, NumberStyles.Float, CultureInfo.InvariantCulture, out double hi))
            ownHi = hi;
        else // unlimited: three times a positive starting value
            ownHi = e.Value > 0 && !e.Turns ? 3 * e.Value : double.PositiveInfinity;
        // Min/Max put an inverted pair of limits back in order.
        return (Math.Min(own, ownHi), Math.Max(own, ownHi));
    }

    private static (double Lo, double Hi) Limits(AntennaProject project, ParameterEffect e)
    {
        // Starts from the parameter's own limits and narrows them with what OnBoard found.
        var (lo, hi) = OwnLimits(project, e);
        // A parameter whose increase takes copper off the board may only go down.
        if (e.OffBoardUp)
            hi = Math.Min(hi, e.Value);
        // The board range may be narrower than the parameter's own.
        lo = Math.Max(lo, Math.Min(e.BoardLo, e.Value));
        // With own limits 0–36, BoardHi 15 and a value of 12, hi becomes 15.
        hi = Math.Min(hi, Math.Max(e.BoardHi, e.Value));
        return (Math.Min(lo, hi), Math.Max(lo, hi));
    }

    private static Option? OptionFor(AntennaProject project, ParameterEffect e, double perUnit, double change)
    {
        // A parameter that moves the measure by less than 0.05 mm per unit is not offered.
        if (Math.Abs(perUnit) < 0.05) return null;
        var (lo, hi) = Limits(project, e);
        // The move in parameter units: a change of −3 mm at 2 mm per unit wants −1.5.
        double want = change / perUnit;
        // A meander moves in whole turns, so a small step rounds up instead of to zero.
        if (e.Turns) want = Math.Abs(want) < 0.5 ? Math.Sign(want) : Math.Round(want);
        double value = e.Value + want;
        // Inside the limits the full change is reached, with 1e-9 of slack at each end.
        if (value >= lo - 1e-9 && value <= hi + 1e-9)
            return new Option(e, value, want * perUnit, Full: true);
        // Otherwise the value stops at the limit on the side it overshot.
        double top = value < lo ? lo : hi;
        if (double.IsInfinity(top)) return null; // no limit either way: a by-hand list, not an edit
        double gives = (top - e.Value) * perUnit;
        var (ownLo, ownHi) = OwnLimits(project, e);
        // The stop is the board or build only when the range used is tighter than the parameter's
        // own limit on that side. At its own limit, the stop is None.
        bool narrowed = value < lo ? lo > ownLo + 1e-9 : hi < ownHi - 1e-9;
        var stop = !narrowed ? RangeStop.None : value < lo ? e.LoStop : e.HiStop;
        // A narrowing with no recorded stop comes from OffBoardUp, so it is reported as the board.
        if (stop == RangeStop.None && narrowed)
            stop = RangeStop.Board;
        // Partial options giving less than 0.05 mm are dropped.
        return !(Math.Abs(gives) < 0.05) ? new Option(e, top, gives, Full: false, stop) : null;
    }

    /// <summary>
    /// Prints e.g. "L 12 → 10.5 (−3.0 mm)", adding the stop reason for a partial option; the unit
    /// can be replaced, as Match does.
    /// </summary>
    private static string Describe(Option o, string unit = "mm")
        => $"{o.Effect.Name} {Num(o.Effect.Value)} → {Num(o.NewValue)} "
           + $"({(o.Gives >= 0 ? "+" : "−")}{F(Math.Abs(o.Gives), Math.Abs(o.Gives) >= 10 ? "0" : "0.0")} {unit}"
           + (o.Full ? "" : o.Stop == RangeStop.Board ? ", to the board edge" : o.Stop == RangeStop.Build ? ", as far as the design builds" : "")
           + ")";

    /// <summary>One parameter, then a combination of two: how to change the arm by the given length.</summary>
    private static (string Text, Option? Top) LengthOptions(
        AntennaProject project, List<ParameterEffect> effects, double change)
    {
        // Only usable effects with a measured arm slope take part.
        var usable = effects.Where(e => e.Usable && e.ArmPerUnit is not null).ToList();
        var cands = usable.Select(e => OptionFor(project, e, e.ArmPerUnit!.Value, change))
            .OfType<Option>().ToList();
        // The move relative to the current value, or to one step when the value is smaller than
        // the step: 12 → 10.5 gives 0.125.
        static double Rel(Option o) =>
            Math.Abs(o.NewValue - o.Effect.Value) / Math.Max(Math.Abs(o.Effect.Value), o.Effect.Step);
        if (cands.Count == 0) return ("", null);

        // The most natural: the full change each, smallest relative move first.
        var fulls = cands.Where(o => o.Full).OrderBy(Rel).Take(2).ToList();
        // The option handed to the tuner: never a turn count; full first, then the largest gain,
        // then the smallest move.
        var top = cands.Where(o => !o.Effect.Turns)
            .OrderByDescending(o => o.Full).ThenByDescending(o => Math.Abs(o.Gives)).ThenBy(Rel)
            .FirstOrDefault();

        var parts = new List<string>();
        if (fulls.Count > 0)
            parts.Add((fulls.Count == 1 ? "With one parameter: " : "With one parameter, either ")
                      + string.Join(" or ", fulls.Select(o => Describe(o)))
                      + ".");
        // A combination is added when nothing reaches the full change, or when the best full
        // option moves its parameter by more than 40 %.
        if (fulls.Count == 0 || Rel(fulls[0]) > 0.4)
        {
            // No single parameter carries all of it comfortably: a combination.
            var first = cands.Where(o => !o.Full).MaxBy(o => Math.Abs(o.Gives));
            // For a change of −8 mm, where the first gives −5, the rest is −3.
            double rest = change - (first?.Gives ?? 0);
            // The second parameter excludes the first and is measured against the remaining change
            // only.
            var firstTop = first is null ? null
                : usable.Where(e => e.Name != first.Effect.Name)
                    .Select(e => OptionFor(project, e, e.ArmPerUnit!.Value, rest))
                    .OfType<Option>().OrderByDescending(o => o.Full).ThenBy(Rel).FirstOrDefault();
            if (first is not null)
            {
                string bigger = (fulls.Count > 0 ? "Or, with smaller changes: " : "") + Describe(first)
                    + (firstTop is not null ? ", then " + Describe(firstTop) : "");
                if (firstTop is null || !firstTop.Full)
                {
                    // The shortfall left after both parameters, shown in whole mm.
                    double gap = Math.Abs(rest - (firstTop?.Gives ?? 0));
                    bigger += "; that is still " + F(gap, "0") + " mm short: "
                              + (first.Stop == RangeStop.Board || (firstTop is { } ft && ft.Stop == RangeStop.Board)
                                ? "make the board bigger, widen the parameter limits or change the shape"
                                : "widen the parameter limits or change the shape");
                }
                parts.Add(bigger + ".");
            }
        }
        // The text may be empty when there are no candidates; top is null then.
        return (string.Join(" ", parts), top);
    }

    /// <summary>The parameter that changes the feed-to-short spacing by the given amount.</summary>
    private static Option? SpacingOption(AntennaProject project, List<ParameterEffect> effects, double change,
        string? notThis)
        => effects.Where(e => e.Usable && e.SpacingPerUnit is { } s && Math.Abs(s) >= 0.2
                              && e.Name != notThis && !e.Turns)
            .Select(e => OptionFor(project, e, e.SpacingPerUnit!.Value, change)).OfType<Option>()
            // The full change first, then the one that moves the spacing most and the arm least.
            .OrderByDescending(o => o.Full)
            .ThenByDescending(o => Math.Abs(o.Effect.SpacingPerUnit!.Value)
                                   - 0.5 * Math.Abs(o.Effect.ArmPerUnit ?? 0))
            .FirstOrDefault();

    /// <summary>The range of the parameter the tuner should use: its own limits where they enclose the new value.</summary>
    private static (double Min, double Max) TuneRange(AntennaProject project, Option o)
    {
        // The tuner range starts as the span from the current to the new value, widened by 30 % of
        // that span on each side.
        var p = project.Parameters.First(x => x.Name == o.Effect.Name);
        bool lo = double.TryParse(p.Min, NumberStyles.Float, CultureInfo.InvariantCulture, out double pLo);
        bool hi = double.TryParse(p.Max, NumberStyles.Float, CultureInfo.InvariantCulture, out double pHi);
        var (limLo, limHi) = Limits(project, o.Effect);
        double from = o.Effect.Value, to = o.NewValue;
        double far = Math.Abs(to - from);
        // From 10 to 12, far is 2 and the range is 9.4–12.6.
        double min = Math.Min(from, to) - 0.3 * far;
        double max = Math.Max(from, to) + 0.3 * far;
        // Both own limits must parse and enclose both values; only then do they replace the margin
        // range.
        if (lo && hi && pLo <= Math.Min(from, to) && pHi >= Math.Max(from, to))
            (min, max) = (pLo, pHi);
        // But never past the stop the design itself sets (the board, the range or the build).
        min = Math.Max(min, limLo);
        max = Math.Min(max, limHi);
        // Rounded to three decimals for display and entry.
        return (Math.Round(min, 3), Math.Round(max, 3));
    }

    // ------------------------------------------------------------------------------------------------
    // Analysis rules

    private static void Feed(DesignAnalysis a, AntennaGeometry geo)
    {
        // The feed position and signal layer, repeated in both feed messages.
        var at = $"({F(geo.FeedPoint.X, "0.##")}, {F(geo.FeedPoint.Y, "0.##")}) on {geo.SignalLayer}";
        // FeedProblem is compared to the strings "nothing" and "plane". Any other value, or none,
        // falls to the spacing check.
        if (geo.FeedProblem == "nothing")
            a.Items.Add(new Advice(Rating.Poor, "No copper at the feed",
                $"The signal end of {geo.Feed}, at {at}, touches no copper: the port excites nothing.",
                "Move the feed onto the end of the antenna trace (or the trace onto the feed)."));
        else if (geo.FeedProblem == "plane")
            a.Items.Add(new Advice(Rating.Poor, "The feed is on the ground copper",
                $"The signal end of {geo.Feed}, at {at}, is on a ground plane: the port is shorted and S11 stays near 0 dB.",
                "Leave a gap between the antenna and the ground copper at the feed (a keep-out around the feed pad)."));
        else if (geo.FeedToShortMm is { } gap && gap < 0.3)
            a.Items.Add(new Advice(Rating.Poor, "The feed touches the ground",
                $"The copper at the feed touches {geo.ShortTo} {Mm(gap)} from the feed point: the port sees a short circuit.",
                "Clear the copper between the feed and the ground: an IFA needs its short a few mm away from the feed."));

        // An open ground end and a feed passing through copper are exclusive here. When both
        // apply, the crossed layer is named as the one to connect to.
        if (geo.GroundEndOpen)
            a.Items.Add(new Advice(Rating.Poor, "The feed ends on no copper",
                $"The ground end of {geo.Feed} is on {geo.GroundEndLayer}, where there is no copper under the feed point: the port sees an open circuit "
                + "(Zin of a few ohms plus a large negative reactance) and S11 stays near 0 dB."
                + (geo.FeedCrosses is { } crossed ? $" On its way it passes through the copper of {crossed}." : ""),
                geo.FeedCrosses is { } crossed2
                    ? $"In Feeds & vias, set the To layer of {geo.Feed} to {crossed2}: the ground under the feed."
                    : $"In Feeds & vias, set the To layer of {geo.Feed} to the layer with the ground under the feed, or put ground copper on {geo.GroundEndLayer} there."));
        else if (geo.FeedCrosses is { } crossed3)
            a.Items.Add(new Advice(Rating.Poor, "The feed passes through copper",
                $"{geo.Feed} goes from {geo.SignalLayer} to {geo.GroundEndLayer} through the copper of {crossed3} at the feed point: that copper shorts the port.",
                $"In Feeds & vias, set the To layer of {geo.Feed} to {crossed3}, or clear the copper of {crossed3} around the feed."));

        // OffBoard holds the name of the copper that leaves the board.
        if (geo.OffBoard is { } off)
            a.Items.Add(new Advice(Rating.Poor, "Copper off the board",
                $"{off} goes past the board outline or over a milling slot: that copper cannot be made, and the simulation is not the real board.",
                "Bring it back on the board, or make the board bigger."));
    }

    private static void Status(DesignAnalysis a, AntennaProject project, PortResults? results, bool current)
    {
        var s = project.Simulation;
        // Without results there is nothing to check for negative resistance, so the rule adds only
        // the Unknown item.
        if (results is null)
        {
            a.Items.Add(new Advice(Rating.Unknown, "No simulation result yet",
                "Without a run, the frequency below is an estimate from the length of the trace (a straight quarter wave): a meander, the ground and the board move it.",
                "Run the simulation (F5), then open the advisor again for the full analysis."));
            return;
        }
        if (!current)
            a.Items.Add(new Advice(Rating.Fair, "The results are of an earlier design",
                "The design changed after the last run: the S11 below is of the old design.",
                "Run the simulation again for advice on this design."));

        // R below 0 is impossible for a passive antenna: the run ended before the energy died out.
        var imin = Array.IndexOf(results.Zin, results.Zin.MinBy(z => z.Real));
        double rmin = results.Zin[imin].Real;
        // The −0.5 Ω threshold leaves small numerical negatives unreported.
        if (rmin < -0.5)
        {
            // The Fast preset is pointed to Standard; any other preset gets the −40 dB end
            // criteria.
            bool fast = s.IsFast;
            a.Items.Add(new Advice(Rating.Poor, "The simulation stopped too early",
                $"R = {F(rmin, "0.0")} Ω at {Ghz(results.FrequencyHz[imin])}: a passive antenna cannot have a negative resistance. The run ended (End criteria {F(s.EndCriteriaDb, "0")} dB) before the energy "
                + "in the antenna had died out, so narrow resonances are smeared or missing.",
                fast ? "Run with the Standard preset (End criteria −30 dB), and check the final result with Accurate (−40 dB)."
                     : "Set End criteria to −40 dB (Board & simulation tab) and run again.")
            { Action = fast ? AdviceAction.UseStandard : AdviceAction.SetEndCriteriaAccurate,
              ActionText = fast ? "Use Standard" : "Set −40 dB" });
        }
    }

    private static void Frequency(DesignAnalysis a, AntennaProject project, PortResults? results, AntennaGeometry geo)
    {
        // With a feed problem the frequency says nothing, so the feed rule stands alone.
        if (geo.FeedProblem is not null) return;
        var s = project.Simulation;
        var target = a.TargetHz;
        var work = a.Working;
        // The working dip's frequency when there is one. The arm estimate is used only when there
        // is no run; a run with no working dip gives null.
        double? est = work is not null ? work.Hz : results is null ? geo.EstimateHz : null;
        string about = geo.ArmLengthMm is { } len0
            ? $"The arm is about {Mm(len0)} long from the feed or the short to its open end"
            : "";

        if (est is null)
        {
            // Nothing to report without both a run and a frequency.
            if (results is null) return;
            // The estimate is "below the sweep" when under 1.05 × the start frequency.
            bool belowSweep = geo.EstimateHz is { } armAt0 && armAt0 < s.FStartGHz * 1e9 * 1.05;
            string estimate = geo.EstimateHz is { } armAt
                ? $" {about}: as a straight quarter wave it would resonate near {Ghz(armAt)}{(belowSweep ? ", below the start of the sweep" : "")}."
                : "";
            a.Items.Add(new Advice(Rating.Poor, "No clear resonance in the sweep",
                "S11 has no dip that stands out." + estimate,
                belowSweep ? "Start the sweep lower to see the resonance, then shorten the arm."
                           : "Check that the arm is connected to the feed and not shorted along its length; a run with the Standard preset shows narrow dips that Fast misses.")
            { Action = belowSweep ? AdviceAction.WidenSweep : AdviceAction.None,
              ActionText = belowSweep ? "Widen the sweep" : "",
              SweepStartGHz = belowSweep ? Math.Max(0.05, Math.Round(geo.EstimateHz!.Value * 0.6 / 1e9, 2)) : 0,
              SweepStopGHz = s.FStopGHz });
            return;
        }

        // A resonance at 2.31 GHz against 2.45 gives a ratio of 0.943 and a change of −5.7 %.
        double ratio = est.Value / target;
        double change = 100 * (ratio - 1);
        // The fundamental is recognised by reference, as Working may be the same Dip object.
        bool estimated = work is null, isFund = work is not null && ReferenceEquals(work, a.Fundamental);
        string place = estimated
            ? $"The trace length suggests a resonance near {Ghz(est.Value)}"
            : $"The {(isFund ? "fundamental " : "")}resonance is at {Ghz(est.Value)} (S11 {F(work!.Db, "0.0")} dB, Z = {Z(work.Z)})";

        string note = "";
        if (results is not null)
        {
            var deepest = a.Dips.MinBy(d => d.Db);
            // The deepest dip is mentioned only when it lies more than 10 % from the working one.
            if (deepest is not null && work is not null && Math.Abs(deepest.Hz - work.Hz) > 0.1 * work.Hz)
                note = $" The deepest dip, at {Ghz(deepest.Hz)} ({F(deepest.Db, "0.0")} dB), is {F(deepest.Hz / work.Hz, "0.0")} × this one: "
                       + (deepest.Hz > work.Hz
                           ? "a higher mode of the arm (or another part of the copper), not the band you want; the f₀ of the result banner is that dip."
                           : "another resonance.");
        }
        if (work is not null && !isFund && a.Fundamental is { } fund && Math.Abs(fund.Hz - work.Hz) > 0.1 * work.Hz)
            note += " The fundamental of the arm is at " + Ghz(fund.Hz) + "; the dip near the target is a second branch or a higher mode.";

        string band = a.Band is { } b
            ? " The −10 dB band is " + Ghz(b.LowHz) + " – " + Ghz(b.HighHz)
              + (a.TargetDb is { } tdb ? $"; at {Ghz(target)} S11 is {F(tdb, "0.0")} dB." : ".")
            : "";

        // An estimate counts as on target within 2 %; a measured dip uses OnFrequency.
        if (estimated ? Math.Abs(change) <= 2 : a.OnFrequency)
        {
            a.Items.Add(new Advice(Rating.Good, estimated ? "The trace length fits the target" : "Resonates on frequency",
                $"{place}, {F(Math.Abs(change), "0.0")} % from {Ghz(target)}{(a.Band is not null ? ", which is inside its −10 dB band" : "")}.{band}{note}"));
            return;
        }

        // Estimates and measured offsets up to 5 % are Fair; larger measured offsets are Poor.
        var rating = estimated || Math.Abs(change) <= 5 ? Rating.Fair : Rating.Poor;
        string dir = change < 0 ? "low" : "high";
        // One decimal below 3 %, whole numbers above.
        string mag = F(Math.Abs(change), Math.Abs(change) < 3 ? "0.0" : "0");
        string title = estimated
            ? $"The trace looks {mag} % too {(change < 0 ? "long" : "short")}"
            : a.Band is not null ? $"Resonates {mag} % too {dir}: {Ghz(target)} is outside the band"
                                 : $"Resonates {mag} % too {dir}";
        string detail = $"{place} instead of {Ghz(target)}.{band}{note}";

        Option? withMatch = null;
        string advice;
        // The arm-length advice applies only to the fundamental or an estimate; a higher mode gets
        // a percentage instead.
        if ((isFund || estimated) && geo.ArmLengthMm is { } arm)
        {
            // Frequency goes as 1 / length, so the new length is arm × ratio. An arm of 30 mm at a
            // ratio of 0.943 must be about 1.7 mm shorter.
            double delta = arm * (ratio - 1);
            detail += $" {about}; the resonance goes roughly as 1 / length, so it should be about {Mm(Math.Abs(delta))} {(delta < 0 ? "shorter" : "longer")} ({Mm(arm)} → {Mm(arm + delta)}).";
            var (set, top) = LengthOptions(project, a.Effects, delta);
            // The option the tuner uses; null when no parameter can change the arm.
            withMatch = top;
            advice = (set != "" ? set + " " : (delta < 0 ? "Shorten" : "Lengthen") + " the arm by about " + Mm(Math.Abs(delta)) + ". ")
                     + "Then Simulate > Tune to frequency finds the exact value (a meander, the ground and the board make the 1 / length rule approximate).";
        }
        else
            advice = $"{(change < 0 ? "Shorten" : "Lengthen")} the element that makes this resonance by about {F(Math.Abs(change), "0")} %, then Simulate > Tune to frequency finds the exact value.";

        // The match parameter is chosen only once a length parameter exists, and never the same
        // one.
        var matched = withMatch is null ? null : MatchFor(a, project, geo, withMatch.Effect.Name);
        a.Items.Add(new Advice(rating, title, detail, advice)
        {
            Action = withMatch is null ? AdviceAction.None : AdviceAction.TuneParameter,
            ActionText = withMatch is null ? "" : "Tune with " + withMatch.Effect.Name + (matched is null ? "" : " and " + matched.Effect.Name),
            Tune = withMatch is null ? null : Suggest(project, withMatch, matched, target),
        });
    }

    /// <summary>The second parameter once the length is set: the one that brings R to 50 Ω.</summary>
    private static Option? MatchFor(DesignAnalysis a, AntennaProject project, AntennaGeometry geo,
        string lengthName)
    {
        if (geo.FeedToShortMm is not { } gap) return null;
        // A resistance of 1 Ω or less is treated as unknown (0).
        double r = a.Working is { Z.Real: > 1 } w ? w.Z.Real : 0;
        // R grows roughly as the square of the spacing, so the spacing that brings 50 Ω is a ratio,
        // clamped between a third and triple.
        double want = r <= 0 ? gap : Math.Clamp(gap * Math.Sqrt(50 / r), gap / 3, 3 * gap);
        // With R unknown or the wanted spacing within 0.05 mm, a 30 % change is asked instead, so
        // the tuner still gets a match parameter. A gap of 4 at R 20 wants 4·√2.5 = 6.32 mm,
        // clamped to gap/3–3·gap.
        return SpacingOption(project, a.Effects, Math.Abs(want - gap) < 0.05 ? 0.3 * gap : want - gap, lengthName);
    }

    /// <summary>The tuner's parameters, with the range each parameter should search.</summary>
    private static TuneSuggestion Suggest(AntennaProject project, Option length, Option? match, double targetHz)
    {
        var (lMin, lMax) = TuneRange(project, length);
        // Without a match parameter its range is NaN–NaN.
        var (m1, m2) = match is null ? (double.NaN, double.NaN) : TuneRange(project, match);
        return new TuneSuggestion(length.Effect.Name, lMin, lMax, match?.Effect.Name, m1, m2,
            Math.Round(targetHz / 1e9, 4));
    }

    private static void Match(DesignAnalysis a, AntennaProject project, AntennaGeometry geo)
    {
        // Needs a working dip and a feed without problems.
        if (a.Working is not { } w || geo.FeedProblem is not null) return;
        double r = w.Z.Real;
        // −10 dB or better counts as matched.
        if (w.Db <= -10)
        {
            a.Items.Add(new Advice(Rating.Good, "Matched at the resonance", $"S11 {F(w.Db, "0.0")} dB at {Ghz(w.Hz)}, Z = {Z(w.Z)}."));
            return;
        }
        // −6 dB or better is Fair, worse is Poor.
        var level = w.Db <= -6 ? Rating.Fair : Rating.Poor;
        string notOn = a.OnFrequency ? "" : " Fix the frequency first: R changes with the length, so check the match again after.";
        // R below 35 Ω or above 70 Ω is a resistance problem; in between, the reactance is named.
        string issue = r < 35 ? $"The resistance at the resonance is too low ({F(r, "0")} Ω)" :
                       r > 70 ? $"The resistance at the resonance is too high ({F(r, "0")} Ω)" :
                       "The reactance at the resonance is not cancelled";
        string how = $"At {Ghz(w.Hz)}: Z = {Z(w.Z)}, S11 {F(w.Db, "0.0")} dB. 50 Ω needs R near 50 Ω and X near 0.";
        string fix;
        Option? spacing = null;

        // The spacing advice needs a short, an R outside 35–70 Ω, and an R above 0.5 Ω for the
        // square-root rule.
        if (geo.FeedToShortMm is { } gap && (r < 35 || r > 70) && r > 0.5)
        {
            // R grows roughly as the square of the spacing, so the spacing that brings R to 50 Ω is a ratio.
            double wanted = Math.Clamp(gap * Math.Sqrt(50 / r), gap / 3, 3 * gap);
            fix = $"In an IFA the feed-to-short spacing sets R: it is {Mm(gap)} (to {geo.ShortTo}); R grows roughly as its square, so try about {Mm(wanted)}.";
            spacing = SpacingOption(project, a.Effects, wanted - gap, null);
            if (spacing is not null)
            {
                fix += " " + Describe(spacing, "mm of spacing");
                if (!spacing.Full)
                {
                    // The R at the spacing the range allows, by the same square rule.
                    double atLimit = Math.Max(gap + spacing.Gives, 0.1);
                    // R scales with the square of the spacing: 3 → 4 mm takes 18 Ω to 18·16/9 = 32
                    // Ω.
                    double got = r * (atLimit / gap) * (atLimit / gap);
                    fix += (spacing.Stop == RangeStop.None ? ", at its limit" : "")
                          + ": about " + F(got, "0") + " Ω there. A matching network (Matching tab: Propose) does the rest"
                          + (spacing.Stop == RangeStop.Board ? ", or make the board bigger"
                             : spacing.Stop == RangeStop.Build ? ", or change the shape" : ", or widen its limits");
                }
                fix += ".";
            }
            // NearShare above 25 % adds a pointer to the ground item.
            if (r < 35 && geo.NearShare > 0.25)
                fix += " The arm running close to the ground keeps R low too (see below).";
        }
        else if (geo.FeedToShortMm is null && r < 35)
            fix = "There is no short to the ground: this is a monopole. A short or close-to-ground monopole has a low R: add a short to the ground a few mm from the feed (an IFA), or use a matching network (Matching tab: Propose).";
        else if (geo.FeedToShortMm is null)
            fix = "There is no short to the ground: the feed is at a high-impedance point. Move the feed, or match it with a network (Matching tab: Propose).";
        else
            fix = "Tuning the length cancels X; a match parameter (the feed-to-short spacing) then sets R.";

        // The tune action is offered only when on frequency, since the length comes first.
        a.Items.Add(new Advice(level, issue, how, fix + notOn)
        {
            Action = spacing is not null && a.OnFrequency ? AdviceAction.TuneParameter : AdviceAction.None,
            ActionText = spacing is not null && a.OnFrequency ? $"Tune with {spacing.Effect.Name}" : "",
            Tune = spacing is not null && a.OnFrequency
                ? new TuneSuggestion(spacing.Effect.Name, TuneRange(project, spacing).Min,
                    TuneRange(project, spacing).Max, null, double.NaN, double.NaN,
                    Math.Round(a.TargetHz / 1e9, 4))
                : null,
        });
    }

    private static void Ground(DesignAnalysis a, AntennaProject project, AntennaGeometry geo)
    {
        // Without a measured clearance to the ground there is no rule.
        if (geo.FeedProblem is not null || geo.ClearanceMm is not { } gap) return;
        // The parameter that moves the arm away from the ground most.
        string arm = "";
        // The parameter that moves the clearance most, at least 0.2 mm per unit, excluding turns.
        var pick = a.Effects
            .Where(p => p.Usable && !p.Turns && p.ClearancePerUnit is { } z && Math.Abs(z) > 0.2)
            .Select(p => (Effect: p, Up: p.ClearancePerUnit!.Value > 0))
            // Up only if that keeps the copper on the board, down only from a positive value.
            .Where(t => t.Up ? !t.Effect.OffBoardUp : t.Effect.Value > 0)
            .OrderByDescending(t => Math.Abs(t.Effect.ClearancePerUnit!.Value))
            .FirstOrDefault();
        if (pick.Effect is { } mover)
        {
            bool up = pick.Up;
            // The arm change per unit, signed for the chosen direction, and named only from 0.05
            // mm up.
            string about = mover.ArmPerUnit is { } arm0 && Math.Abs(arm0) >= 0.05
                ? $", and the arm {F(Math.Abs(arm0), "0.0")} mm {((up ? arm0 : -arm0) > 0 ? "longer" : "shorter")}"
                : "";
            arm = $" {mover.Name} moves it most: {(up ? "+1" : "−1")} → {F(Math.Abs(mover.ClearancePerUnit!.Value), "0.0")} mm further{about}.";
            // Only a direction the board search stopped at.
            if (up && geo.OffBoard is null && !double.IsPositiveInfinity(mover.BoardHi))
            {
                double limit = mover.BoardHi;
                double spare = limit - mover.Value;
                bool poles = mover.HiStop == RangeStop.Build;
                // Under 1 unit of room a note is added. Under 0.05 the parameter cannot go up at
                // all, and the note names the build or the board.
                if (spare < 1)
                    arm += spare >= 0.05 ? poles
                            ? $" The design builds only up to {Num(limit)} (+{F(spare, "0.0")})."
                            : $" The board edge allows only {Num(mover.Value)} → {Num(limit)} (+{F(spare, "0.0")})."
                        : poles ? " But the design does not build when it goes up: change the shape first."
                                 : " But the board edge stops it: make the board bigger first.";
            }
        }

        // More than 15 % of the arm over copper is Poor, and takes the place of the near-ground
        // item.
        if (geo.OverShare > 0.15)
            a.Items.Add(new Advice(Rating.Poor, "The arm runs over the ground",
                $"{F(100 * geo.OverShare, "0")} % of the arm is over copper of {geo.OverLayer}: there it is a transmission line, which does not radiate.",
                "Remove the ground and the other copper under the antenna, on every layer (a keep-out area)."));
        else if (geo.NearShare > 0.3 || gap < geo.NearDistanceMm / 2)
            a.Items.Add(new Advice(geo.NearShare > 0.5 ? Rating.Poor : Rating.Fair, "The arm is close to the ground",
                $"{F(100 * geo.NearShare, "0")} % of the arm is within {Mm(geo.NearDistanceMm)} (λ/100) of the ground copper; the closest point is {Mm(gap)} away.",
                "An arm close to the ground radiates little: low R, a narrow band and a low efficiency. Move it away from the ground edge, or remove the parts that run along it." + arm));
        else
            a.Items.Add(new Advice(Rating.Good, "The arm is clear of the ground", $"The closest point of the arm is {Mm(gap)} from the ground copper."));
    }

    /// <summary>Why a parameter's range stopped where it did: the board, or what the design builds as.</summary>
    private static string Why(RangeStop stop) => stop == RangeStop.Build ? "does not build beyond" : "board edge";

    private static void Mesh(DesignAnalysis a, AntennaProject project, AntennaGeometry geo, EvaluatedModel model)
    {
        var s = project.Simulation;
        double res = s.FineResolution;
        // A fine mesh wider than the smallest gap is Poor, and takes the place of the trace-width
        // check.
        if (geo.MinGapMm is { } gap && res > gap)
            a.Items.Add(new Advice(Rating.Poor, "The mesh is coarser than the gaps",
                $"The fine mesh ({F(res, "0.##")} mm) is wider than the smallest gap between parts of the antenna ({F(gap, "0.##")} mm): in the simulation they can touch, and a meander becomes shorter.",
                $"Fine mesh at most {F(gap / 2, "0.##")} mm (Board & simulation tab), or the Standard or Accurate preset."));
        else if (geo.MinWidthMm is { } w && res > 1.5 * w)
            a.Items.Add(new Advice(s.IsFast ? Rating.Unknown : Rating.Fair, "The mesh is coarse for the narrowest trace",
                $"The fine mesh ({F(res, "0.##")} mm) is {F(res / w, "0.0")} × the narrowest trace ({F(w, "0.##")} mm){(s.IsFast ? ", as expected with the Fast preset" : "")}: its width and the frequency are approximate.",
                "Use the Standard or Accurate preset before trusting the frequency to a few %."));

        // The highest εr among the dielectric layers, or 1 when there are none, gives the shortest
        // wavelength.
        var eps = model.DielectricLayers.Select(d => d.EpsilonR).DefaultIfEmpty(1).Max();
        // At 6 GHz and εr 4.4, λ = 299792458 / (6e9 · 2.098) ≈ 23.8 mm, so λ/20 ≈ 1.19 mm.
        double lambda = C0 / (s.FStopGHz * 1e9 * Math.Sqrt(eps)) * 1000; // mm
        if (res > lambda / 20)
            a.Items.Add(new Advice(Rating.Fair, "The mesh is coarse for the top of the sweep",
                $"The fine mesh ({F(res, "0.##")} mm) is more than λ/20 ({F(lambda / 20, "0.##")} mm) at {F(s.FStopGHz, "0.###")} GHz in the board.",
                "Lower the stop frequency, or use a finer mesh."));
    }

    private static void Sweep(DesignAnalysis a, AntennaProject project, PortResults? results, AntennaGeometry geo)
    {
        var s = project.Simulation;
        double f1 = s.FStartGHz * 1e9, f2 = s.FStopGHz * 1e9;
        // The sweep limits are in GHz in the settings and converted to Hz here.
        if (a.TargetHz < f1 || a.TargetHz > f2)
            a.Items.Add(new Advice(Rating.Poor, "The target is outside the sweep",
                $"The target frequency {Ghz(a.TargetHz)} is not between {Ghz(f1)} and {Ghz(f2)}.",
                "Change the sweep or the target frequency."));
        // Max guards against a single frequency point dividing by zero.
        double step = (f2 - f1) / Math.Max(1, s.FrequencyPoints - 1);
        // Flagged when the fundamental lies within four steps of the start and the arm estimate is
        // below 85 % of it.
        if (results is not null && a.Fundamental is { } fund && fund.Hz < f1 + 4 * step
            && geo.EstimateHz is { } est && est < 0.85 * fund.Hz)
            a.Items.Add(new Advice(Rating.Fair, "The fundamental is at the start of the sweep",
                $"The lowest resonance, {Ghz(fund.Hz)}, is at the very start of the sweep ({Ghz(f1)}): the real fundamental may be lower, outside the sweep.",
                "Start the sweep lower to see it whole.")
            { Action = AdviceAction.WidenSweep, ActionText = "Widen the sweep", SweepStartGHz = Math.Max(0.05, Math.Round(fund.Hz * 0.6 / 1e9, 2)), SweepStopGHz = s.FStopGHz });
    }

    private static void Others(DesignAnalysis a, AntennaGeometry geo, double target)
    {
        // The quarter wave in air in mm: 2.45 GHz gives 30.6 mm, and the λ/8 threshold is 15.3 mm.
        double quarter = C0 / target * 1000 / 4; // mm
        if (geo.GroundSizeMm is { } ground && ground < 0.5 * quarter)
            a.Items.Add(new Advice(Rating.Fair, "The ground plane is small",
                $"The ground is {Mm(ground)} at most, under λ/8 ({Mm(quarter / 2)}) at {Ghz(target)}. An IFA or a monopole uses the ground as its other half.",
                "A small ground lowers the efficiency, narrows the band and moves the resonance: simulate with the real board size, or plan for a lower efficiency."));
        // Each floating strip is listed by name.
        if (geo.FloatingStrips.Count > 0)
            a.Items.Add(new Advice(Rating.Unknown, "Copper near the antenna is not connected",
                string.Join(", ", geo.FloatingStrips) + " " + (geo.FloatingStrips.Count == 1 ? "touches" : "touch") + " no other copper.",
                "If it is not a parasitic element on purpose, connect it or remove it: floating copper near the antenna detunes it."));
    }

    // ------------------------------------------------------------------------------------------------
    // What the matrix says at given frequencies, and where the band around a dip ends.

    /// <summary>S11 (dB) at a frequency, by interpolation between sweep steps; null if beyond the sweep.</summary>
    internal static double? S11At(PortResults r, double hz)
    {
        var f = r.FrequencyHz;
        // A frequency more than 1 Hz outside the sweep gives null.
        if (f.Length == 0 || hz < f[0] - 1 || hz > f[^1] + 1) return null;
        var db = r.S11dB;
        // BinarySearch relies on FrequencyHz being in ascending order.
        int i = Array.BinarySearch(f, hz);
        if (i >= 0) return db[i];
        // The complement of a negative result is the index of the first larger element.
        i = ~i; // the first step above hz
        // These two cases are reached only through the 1 Hz slack at either end and return the end
        // sample.
        if (i == 0) return db[0];
        if (i == f.Length) return db[^1];
        // Linear in dB: halfway between −8 and −12 dB gives −10.
        double t = (hz - f[i - 1]) / (f[i] - f[i - 1]);
        return db[i - 1] + t * (db[i] - db[i - 1]);
    }

    /// <summary>The −10 dB band around a resonance: the crossings the two sides make with −10 dB.</summary>
    internal static (double LowHz, double HighHz)? BandAround(PortResults r, double hz)
    {
        var f = r.FrequencyHz;
        var db = r.S11dB;
        int arg = 0;
        // The sample nearest to the resonance; on a tie the earlier sample wins.
        for (int i = 1; i < f.Length; i++)
            if (Math.Abs(f[i] - hz) < Math.Abs(f[arg] - hz)) arg = i;
        // If that sample is above −10 dB there is no band.
        if (db[arg] > -10)
            return null;
        int a = arg;
        while (a > 0 && db[a - 1] <= -10) a--;
        int b = arg;
        while (b + 1 < f.Length && db[b + 1] <= -10) b++;
        // The crossing between a sample above the line and one below it, linear between the two.
        double Cross(int lo, int hi) => f[lo] + (f[hi] - f[lo]) * (-10 - db[lo]) / (db[hi] - db[lo]);
        // A band that reaches either end of the sweep is cut there.
        double low = a == 0 ? f[0] : Cross(a - 1, a);
        double high = b == f.Length - 1 ? f[^1] : Cross(b, b + 1);
        return (low, high);
    }

    private static void Verdict(DesignAnalysis a, AntennaGeometry geo)
    {
        // The items are already sorted worst first, so this is the first item of the worst rating.
        var worst = a.Items.FirstOrDefault(i => i.Rating == Rating.Poor)
                    ?? a.Items.FirstOrDefault(i => i.Rating == Rating.Fair);
        a.VerdictRating = worst?.Rating ?? Rating.Good;
        // A feed problem or a short under 0.3 mm always adds a Poor item, and that item's title is
        // the verdict.
        if (geo.FeedProblem is not null || geo.FeedToShortMm is < 0.3)
        {
            a.Verdict = worst.Title + ": fix this first.";
            return;
        }
        var w = a.Working;
        if (w is null)
        {
            // With no working dip, the verdict is the worst title, or a prompt to run.
            a.Verdict = worst?.Title is { } title ? title + "." : "Run the simulation for the full analysis.";
            // With no run, the arm estimate becomes the verdict; the "+0;−0" format always shows
            // the sign.
            if (a.Fundamental is null && geo.EstimateHz is { } est
                && a.Items.Any(i => i.Title.StartsWith("No simulation")))
                a.Verdict = $"No simulation yet. The arm ({Mm(geo.ArmLengthMm ?? 0)}) suggests a resonance near {Ghz(est)}, {F(100 * (est / a.TargetHz - 1), "+0;−0")} % from {Ghz(a.TargetHz)}.";
            return;
        }
        // The offset in percent, as in Frequency.
        double change = 100 * (w.Hz / a.TargetHz - 1);
        string where = a.OnFrequency
            ? "On frequency (" + Ghz(w.Hz) + ")"
            : $"Resonates at {Ghz(w.Hz)}, {F(Math.Abs(change), Math.Abs(change) < 3 ? "0.0" : "0")} % {(change < 0 ? "below" : "above")} {Ghz(a.TargetHz)}" + (a.TargetDb is { } t0 ? $" (S11 {F(t0, "0.0")} dB at {Ghz(a.TargetHz)})" : "");
        // The length excess is added only for the fundamental: arm × (f / target − 1).
        if (!a.OnFrequency && ReferenceEquals(w, a.Fundamental) && geo.ArmLengthMm is { } armLen)
            where += $": the arm is about {Mm(Math.Abs(armLen * (w.Hz / a.TargetHz - 1)))} too {(change < 0 ? "long" : "short")}";
        string match = w.Db <= -10 ? $"matched (S11 {F(w.Db, "0.0")} dB)"
                       : $"the match is {(w.Db <= -6 ? "fair" : "poor")} (S11 {F(w.Db, "0.0")} dB, R = {F(w.Z.Real, "0")} Ω)";
        a.Verdict = $"{where}; {match}.";
        // An all-good analysis on frequency and matched gets the short summary instead.
        if (a.OnFrequency && w.Db <= -10 && a.VerdictRating == Rating.Good)
            a.Verdict = $"On frequency and matched: S11 {F(w.Db, "0.0")} dB at {Ghz(w.Hz)}.";
    }

    // ------------------------------------------------------------------------------------------------

    private static void Facts(DesignAnalysis a, AntennaProject project, PortResults? results, AntennaGeometry geo)
    {
        var s = project.Simulation;
        // The quarter wave in air in mm, as in Others.
        double quarter = C0 / a.TargetHz * 1000 / 4;
        a.Facts.Add(("Target frequency", Ghz(a.TargetHz) + " (λ/4 in air = " + Mm(quarter) + ")"));
        if (results is not null)
        {
            a.Facts.Add(("Fundamental resonance", a.Fundamental is { } f
                ? $"{Ghz(f.Hz)}, S11 {F(f.Db, "0.0")} dB, Z = {Z(f.Z)}" : "none found"));
            // Other dips of −3 dB or deeper, up to five, in sweep order.
            var others = a.Dips.Where(d => !ReferenceEquals(d, a.Fundamental) && d.Db <= -3).Take(5).ToList();
            if (others.Count > 0)
                a.Facts.Add(("Other dips", string.Join(", ", others.Select(d => $"{Ghz(d.Hz)} ({F(d.Db, "0.0")} dB)"))));
        }

        if (geo.ArmLengthMm is { } len)
            a.Facts.Add(("Arm length", $"{Mm(len)} from the feed or the short to the open end; " +
                $"εeff ≈ {F(geo.EpsilonEff, "0.00")}" + (geo.EstimateHz is { } e ? $", about {Ghz(e)} as a straight quarter wave (rough)" : "")));
        // A dash when the feed has a problem; otherwise no short means a monopole.
        a.Facts.Add(("Feed-to-short spacing", geo.FeedToShortMm is { } f2 ? Mm(f2) + " (to " + geo.ShortTo + ")" :
            geo.FeedProblem is not null ? "—" : "no short to the ground: a monopole"));
        if (geo.ClearanceMm is { } gap)
            a.Facts.Add(("Clearance to the ground", $"{Mm(gap)} at the closest; {F(100 * geo.NearShare, "0")} % of the arm within {Mm(geo.NearDistanceMm)}" +
                (geo.OverShare > 0.01 ? ", " + F(100 * geo.OverShare, "0") + " % over copper of " + geo.OverLayer : "")));
        if (geo.MinWidthMm is { } tw)
            a.Facts.Add(("Narrowest trace / gap", $"{F(tw, "0.##")} mm / {(geo.MinGapMm is { } g ? F(g, "0.##") + " mm" : "—")}; fine mesh {F(s.FineResolution, "0.##")} mm"));
        if (geo.GroundSizeMm is { } gnd)
            a.Facts.Add(("Ground plane", Mm(gnd) + " at most"));

        // How far each parameter can go before the design stops: the board, or the build.
        var limits = new List<string>();
        // The board limits of each usable parameter, listed only where they are tighter than its
        // own.
        foreach (var e in a.Effects.Where(e => e.Usable))
        {
            var (lo, hi) = OwnLimits(project, e);
            // The tolerance is 2.5 % of the value, at least 0.05, so tiny differences from the own
            // limit are not listed.
            double tol = Math.Max(0.05, 0.025 * Math.Abs(e.Value));
            if (!double.IsInfinity(e.BoardLo) && e.BoardLo - lo > tol)
                limits.Add($"{e.Name} ≥ {Num(e.BoardLo)} ({Why(e.LoStop)})");
            // An increase that goes off the board with no found upper stop lists the current value
            // as the ceiling.
            if (e.OffBoardUp && double.IsInfinity(e.BoardHi))
                limits.Add(e.Name + " ≤ " + Num(e.Value) + " (board edge)");
            else if (!double.IsInfinity(e.BoardHi) && hi - e.BoardHi > tol)
                limits.Add($"{e.Name} ≤ {Num(e.BoardHi)} ({Why(e.HiStop)})");
        }
        if (limits.Count > 0)
            a.Facts.Add(("How far each can go (one parameter at a time)", string.Join(", ", limits)));
    }

    /// <summary>One value to type, with the limit that stops it.</summary>
    private sealed record Option(ParameterEffect Effect, double NewValue, double Gives, bool Full,
        RangeStop Stop = RangeStop.None);
}
