using System.Globalization;

namespace AntennaCore.Tuning;

/// <summary>
/// Searches the geometry parameters of an antenna for the best match. Three methods are available: Nelder-Mead with restarts, a Gaussian-process search, and a surrogate-assisted differential evolution. Every point is simulated through the caller's evaluator, and the score is taken at the target frequency, at several targets, or across a band.
/// </summary>
public sealed class AntennaOptimizer
{
    /// <summary>
    /// Only the model's copy is floored. Runs and their reported values keep the full depth.
    /// </summary>
    private const double ModelFloorDb = -35.0;
    /// <summary>
    /// A restart is skipped once any run has reached this value.
    /// </summary>
    private const double RestartAboveDb = -10.0;

    /// <summary>Start width of the adaptive box of <see cref="BayesianSearch"/>, in units of the ranges, and its width again after a restart.</summary>
    private const double BoxStart = 0.4;
    /// <summary>Gaussian-process search. It begins with a Latin hypercube spread. After that it simulates the point of highest expected improvement inside an adaptive box around the best run. When the box has shrunk and the result is still poor, it restarts with a fresh spread.</summary>
    private async Task<string> BayesianSearch(IReadOnlyDictionary<string, double> start, IProgress<OptimizeSample>? progress, CancellationToken ct)
    {
        var rng = new Random(_settings.Seed);
        var xs = new List<double[]>(); var ys = new List<double>();
        // Together with the start run, this makes N + 2 points, between 4 and a third of the run
        // limit. For example, N = 3 and MaxRuns = 30 give 4 spread runs plus the start.
        var spread = Math.Clamp(N + 2, 4, Math.Max(4, _settings.MaxRuns / 3)) - 1;

        // One run: the model sees its search value, floored so that a very deep dip does not dominate the fit.
        async Task<double> Observe(double[] x, string step)
        {
            var s = await Eval(x, step, progress, ct);
            xs.Add(x); ys.Add(Math.Max(s.SearchDb, ModelFloorDb)); return s.SearchDb;
        }
        // A Latin hypercube spread: each run takes its own slice of every range and is jittered inside it.
        async Task<double> Spread(string step)
        {
            double best = double.MaxValue;
            // Each parameter gets its own shuffle of the slice indices, so every slice of every
            // range is used exactly once across the spread.
            var picks = Enumerable.Range(0, N).Select(_ => Enumerable.Range(0, spread).OrderBy(_ => rng.Next()).ToArray()).ToArray();
            for (int i = 0; i < spread && HasRunsLeft; i++)
            {
                var x = new double[N];
                // NextDouble is below 1, so each value stays inside its slice and below 1.
                for (int k = 0; k < N; k++) x[k] = (picks[k][i] + rng.NextDouble()) / spread;          // one slice at a time, jittered inside it
                best = Math.Min(best, await Observe(x, step));
            }
            return best;
        }

        var x0s = Scaled(start);
        var overall = await Observe(x0s, "Start");
        overall = Math.Min(overall, await Spread("Explore"));
        var best = overall;
        var from = 0;                               // the model only picks its centre among the points since the last restart
        var restarts = 0;
        var box = BoxStart;
        var wins = 0; var losses = 0;               // consecutive model runs that improved / did not improve the best

        while (HasRunsLeft)
        {
            var fit = GaussianProcess.Fit(xs, ys);
            var x = MostPromising(fit, xs, from, box, rng);
            var search = await Observe(x, restarts == 0 ? "Model" : "Model R");
            // A run counts as a win only when it beats the best by a margin. For example, a
            // tolerance of 0.5 dB needs 0.05 dB, and the margin is never below 0.001 dB.
            if (search < best - Math.Max(_settings.ToleranceDb / 10.0, 0.001)) { wins++; losses = 0; }
            else { losses++; wins = 0; }
            best = Math.Min(best, search);
            overall = Math.Min(overall, search);

            // A widening re-scales the saved points, so the box starts again at least at its start width.
            if (Widen(xs, xs[Enumerable.Range(0, xs.Count).MinBy(i => ys[i])])) { box = Math.Max(box, BoxStart); wins = 0; losses = 0; }
            if (wins >= 3) { box = Math.Min(2 * box, 0.8); wins = 0; }              // the model is onto something: look a bit wider (capped below a full range)
            var lossLimit = Math.Max(3, N);
            if (losses >= lossLimit) { box /= 2; losses = 0; }                      // it is not: look closer

            // Starting at 0.4 with no wins, five halvings (0.4, 0.2, 0.1, 0.05, 0.025, 0.0125)
            // take the box below 1/64.
            if (box < 1.0 / 64.0)
            {
                // A restart happens only when no run has reached -10 dB and enough runs remain for
                // a full spread plus 3 model runs.
                if (overall <= RestartAboveDb || _settings.MaxRuns - _samples.Count < spread + 3)
                    return Inv($"Converged: no better run within 1/64 of the ranges around the best one") + (restarts > 0 ? Inv($" ({restarts} restart{(restarts > 1 ? "s" : "")}).") : ".");
                // Points before the restart still train the model, but the box is centred only on
                // the new ones.
                restarts++; from = xs.Count;
                // Improvements are counted against the restart's own best, not the overall one.
                best = await Spread("Restart");                       // a fresh spread: the box restarts around its best point
                box = BoxStart; wins = losses = 0;
            }
        }
        return Inv($"Stopped after {_settings.MaxRuns} runs (the run limit)") + (restarts > 0 ? Inv($" ({restarts} restart{(restarts > 1 ? "s" : "")}).") : ".");
    }

    /// <summary>Picks the next point to simulate. It is the candidate with the highest <b>expected improvement</b> over the best run since <paramref name="from"/>, taken from a random cloud inside a box around that run. The box is sized per parameter by the model's length scales (<see cref="GaussianProcess.LengthScales"/>), so each parameter is searched at the scale where it matters. A candidate close to a point already tried is skipped.</summary>
    private double[] MostPromising(GaussianProcess model, List<double[]> xs, int from, double box, Random rng)
    {
        var k = Enumerable.Range(from, xs.Count - from).MinBy(i => model.Y[i]);
        var zero = xs[k];

        // Within a box of the asked width, per parameter in units of how much the response changes along it (a geometric mean, so one wandering knob does not collapse the others).
        var scales = model.LengthScales;
        // Length scales are divided by their geometric mean. For example, scales 0.1 and 0.4 have
        // a mean of 0.2, and with box 0.4 the half-widths are 0.1 and 0.4. Each half-width is
        // capped at 0.5.
        var geo = Math.Exp(scales.Average(Math.Log));
        var half = scales.Select(v => Math.Min(0.5 * box * v / geo, 0.5)).ToArray();
        // The box is clipped at the cube's edges rather than shifted, so near an edge it only
        // extends to one side.
        var lo = zero.Select((c, i) => Math.Max(c - half[i], 0.0)).ToArray();
        var hi = zero.Select((c, i) => Math.Min(c + half[i], 1.0)).ToArray();
        var best0 = model.Y[k];

        double[]? best = null; var bestScore = double.NegativeInfinity;
        for (int t = 0; t < 3000; t++)
        {
            var x = (double[])zero.Clone();
            // This equals min(1, 5/N + 0.2), so only N ≥ 7 changes fewer than all coordinates. For
            // example, N = 20 gives 0.45, about 9 coordinates per candidate.
            var prob = Math.Min(1.0, 20.0 / N / 4 + 0.2);
            bool changed = false;
            for (int i = 0; i < N; i++) if (N <= 3 || rng.NextDouble() < prob) { x[i] = lo[i] + rng.NextDouble() * (hi[i] - lo[i]); changed = true; }
            // At least one coordinate always moves, so a candidate never equals the centre.
            if (!changed) { var i = rng.Next(N); x[i] = lo[i] + rng.NextDouble() * (hi[i] - lo[i]); }
            if (xs.Any(p => Distance(p, x) < 1e-3)) continue;
            var (mean, sd) = model.Predict(x);
            var ei = ExpectedImprovement(best0, mean, sd);
            if (ei > bestScore) { bestScore = ei; best = x; }
        }
        if (best is null)   // every candidate was too close to a tried point: wander to a neighbour rather than stop
            return zero.Select(v => Math.Clamp(v + PullDeadZone * Gauss(rng), 0, 1)).ToArray();
        return best;
    }

    /// <summary>Expected improvement of a normal prediction (mean, sd) over the best value so far, for a score to be minimised.</summary>
    internal static double ExpectedImprovement(double best, double mean, double sd)
    {
        if (sd < 1e-12) return Math.Max(best - mean, 0);        // the model has nothing to add: only an outright improvement counts
        var z = (best - mean) / sd;
        return (best - mean) * NormalCdf(z) + sd * Math.Exp(-0.5 * z * z) / Math.Sqrt(2 * Math.PI);
    }
    /// <summary>
    /// Φ(z) = erfc(-z/√2) / 2.
    /// </summary>
    private static double NormalCdf(double z) => 0.5 * Erfc(-z / Math.Sqrt(2));
    /// <summary>erfc with a 1e-7 error (Numerical Recipes), for the expected-improvement weights.</summary>
    private static double Erfc(double x)
    {
        var a = Math.Abs(x);
        var t = 1 / (1 + 0.5 * a);
        var r = t * Math.Exp(-a * a - 1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 + t * (-0.18628806 + t * (0.27886807 + t * (-1.13520398 + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277)))))))));
        // The series is evaluated for |x|, and a negative x follows from erfc(-x) = 2 - erfc(x).
        return x >= 0 ? r : 2 - r;
    }
    /// <summary>
    /// Box-Muller transform. 1 - NextDouble lies in (0, 1], so the logarithm never sees zero.
    /// </summary>
    private static double Gauss(Random rng) => Math.Sqrt(-2 * Math.Log(1 - rng.NextDouble())) * Math.Cos(2 * Math.PI * rng.NextDouble());
    private static double Distance(double[] a, double[] b) { double d = 0; for (int i = 0; i < a.Length; i++) d += (a[i] - b[i]) * (a[i] - b[i]); return Math.Sqrt(d); }
    public AntennaOptimizer(OptimizeSettings settings, TuneEvaluator evaluate)
    {
        _settings = settings; _evaluate = evaluate;
        _samples = new List<OptimizeSample>();
        _cache = new Dictionary<string, OptimizeSample>();
        _fixed = new Dictionary<string, double>(StringComparer.Ordinal);
        _lo = Array.Empty<double>(); _hi = Array.Empty<double>();
        _widenedLo = Array.Empty<int>(); _widenedHi = Array.Empty<int>();
        _widenNotes = new List<string>();
    }

    /// <summary>The caller's values, scaled onto the search cube (0..1 per parameter, over the current ranges).</summary>
    private double[] Scaled(IReadOnlyDictionary<string, double> values) =>
        _settings.Parameters.Select((p, k) => Math.Clamp((values[p.Name] - _lo[k]) / (_hi[k] - _lo[k]), 0, 1)).ToArray();

    /// <summary>Widens a range when the best point sits within 3% of an edge that the settings leave open (<see cref="OptimizeParameter.SoftMin"/>/<see cref="OptimizeParameter.SoftMax"/>). The range grows by half its width at that edge, up to <see cref="MaxWidenings"/> times per edge. A positive minimum is not pushed below a quarter of its value. The points already tried, and the best one, are rescaled in place, so no run is lost. Returns true when a range moved.</summary>
    private bool Widen(IReadOnlyList<double[]> points, double[] best)
    {
        var any = false;
        var done = new HashSet<double[]>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < N; i++)
        {
            var p = _settings.Parameters[i];
            var lo = _lo[i]; var hi = _hi[i]; var w = hi - lo;
            double newLo = lo, newHi = hi;
            // A positive minimum is floored at a quarter of its value. When that floor leaves the
            // edge where it was, nothing moves and no widening is counted. For example, Min 2 on
            // 2..6 widens to 0.5..6, and a second attempt stops at 0.5 and is not counted.
            if (p.SoftMin && best[i] < 0.03 && _widenedLo[i] < MaxWidenings) { newLo = lo - w / 2; if (p.Min > 0.0) newLo = Math.Max(newLo, p.Min / 4); if (newLo < lo - 1e-9) _widenedLo[i]++; else newLo = lo; }
            if (p.SoftMax && best[i] > 0.97 && _widenedHi[i] < MaxWidenings) { newHi = hi + w / 2; _widenedHi[i]++; }
            if (newLo == lo && newHi == hi) continue;
            done.Clear();
            // The same array may appear more than once in the list, so the reference set keeps it
            // from being rescaled twice. Each value keeps its real position. For example, 0.01 on
            // a range of 2..6 is 2.04, and on the widened range 0.5..6 it becomes (2.04 - 0.5) /
            // 5.5 = 0.28.
            foreach (var xs in points) if (done.Add(xs)) xs[i] = (lo + xs[i] * w - newLo) / (newHi - newLo);
            // The best point is usually one of the listed arrays. It is rescaled here only when it
            // was not among them.
            if (!done.Contains(best)) best[i] = (lo + best[i] * w - newLo) / (newHi - newLo);
            _lo[i] = newLo; _hi[i] = newHi;
            _widenNotes.RemoveAll(n => n.StartsWith(p.Name + " ", StringComparison.Ordinal));   // one note per parameter (a later, wider range replaces an earlier one)
            _widenNotes.Add(Inv($"{p.Name} {Math.Round(newLo, 4)}..{Math.Round(newHi, 4)}"));
            any = true;
        }
        return any;
    }

    /// <summary>Every value tried, in the order tried.</summary>
    public IReadOnlyList<OptimizeSample> Samples => _samples;

    /// <summary>Parameters to search.</summary>
    private int N => _settings.Parameters.Count;
    /// <summary>Whether runs are left before the run limit.</summary>
    private bool HasRunsLeft => _samples.Count < _settings.MaxRuns;

    /// <summary>The reported value, as the settings ask for it: the return loss at the target frequency, the worst return loss at the target frequencies, or the worst return loss across the band.</summary>
    public static double Goal(OptimizeSettings s, OpenEms.PortResults r)
    {
        if (s.Goal == OptimizeGoal.S11AtFrequency) return AntennaTuner.S11DbAt(r, s.TargetHz);
        if (s.Goal == OptimizeGoal.WorstAtTargets) return Targets(s).Max(t => AntennaTuner.S11DbAt(r, t));
        // The band edges are read at their exact frequencies, and only samples strictly inside the
        // band are added. The highest dB, the poorest match, is kept.
        double worst = Math.Max(AntennaTuner.S11DbAt(r, s.BandLowHz), AntennaTuner.S11DbAt(r, s.BandHighHz));
        var freq = r.FrequencyHz; var db = r.S11dB;
        for (int i = 0; i < freq.Length; i++) if (freq[i] > s.BandLowHz && freq[i] < s.BandHighHz) worst = Math.Max(worst, db[i]);
        return worst;
    }

    /// <summary>What the searches minimise: <see cref="Goal"/> plus a pull towards the match centre. The pull keeps the dip at the target while the goal alone gives no gradient.</summary>
    public static double SearchValue(OptimizeSettings s, OpenEms.PortResults r)
    {
        if (s.Goal == OptimizeGoal.WorstAtTargets)
            // Each target answers for itself: the worst response, with the dip of each one pulled to its own frequency.
            return Goal(s, r) + Targets(s).Sum(t => Pull(r, t, t * 0.99, t * 1.01));
        var inBand = s.Goal == OptimizeGoal.WorstInBand;
        var centre = inBand ? (s.BandLowHz + s.BandHighHz) / 2.0 : s.TargetHz;
        var lo = inBand ? s.BandLowHz : centre * 0.99;
        var hi = inBand ? s.BandHighHz : centre * 1.01;
        return Goal(s, r) + Pull(r, centre, lo, hi);
    }

    private static double Pull(OpenEms.PortResults r, double centre, double lo, double hi)
    {
        // The pull is the distance of the match centre outside the accepted window, as a
        // percentage of the centre. With no dip at all, it is half the centre, so 0.5 × 100 × 0.5
        // = 25 dB is added. For example, with a centre of 2.4 GHz the window is 2.376 to 2.424
        // GHz, and a dip at 2.3 GHz lies 0.076 GHz outside it: that is 3.17 %, which adds 1.58 dB.
        var pull = MatchCentre(r, centre) is double c ? (c < lo ? lo - c : c > hi ? c - hi : 0) : centre * 0.5;
        return PullDbPerPercent * 100 * pull / centre;
    }

    /// <summary>The frequencies a search answers for: the list where the goal names more than one, the asked frequency otherwise.</summary>
    private static IReadOnlyList<double> Targets(OptimizeSettings s) => s.TargetsHz.Count > 0 ? s.TargetsHz : [s.TargetHz];

    /// <summary>Where the return loss dips, as a weighted mean of the local dips within <c>[centreHz*2/3, centreHz*4/3]</c>. Each dip is weighted by its depth, and the weight falls off with its distance from <paramref name="centreHz"/>. The pull therefore acts on the dip that is wanted, rather than on the deepest point of the run. Returns null where no dip is found.</summary>
    public static double? MatchCentre(OpenEms.PortResults r, double centreHz)
    {
        var f = r.FrequencyHz; var db = r.S11dB;
        // The half-width is a third of the centre, so the window runs from 2/3 to 4/3 of it. For
        // example, a centre of 900 MHz gives 600 to 1200 MHz.
        var half = centreHz * (1 - 2.0 / 3);
        int first = Array.FindIndex(f, x => x >= centreHz - half);
        int last = Array.FindLastIndex(f, x => x <= centreHz + half);
        // A dip needs at least three samples inside the window.
        if (first < 0 || last - first < 2) return null;
        double weight = 0, sum = 0;
        // The bounds keep i - 1 and i + 1 inside the arrays.
        for (int i = Math.Max(first, 1); i <= Math.Min(last, f.Length - 2); i++)
        {
            // A dip is no higher than its left neighbour and strictly lower than its right one, so
            // a flat bottom is counted once, at its last point.
            if (db[i] > db[i - 1] || db[i] >= db[i + 1]) continue;      // a local dip only
            // The highest point on either side before the response drops below the dip again; the lower of the two gives the dip's depth.
            double leftHi = db[i], rightHi = db[i];
            for (int j = i - 1; j >= first && db[j] >= db[i]; j--) leftHi = Math.Max(leftHi, db[j]);
            for (int j = i + 1; j <= last && db[j] >= db[i]; j++) rightHi = Math.Max(rightHi, db[j]);
            double depth = Math.Min(leftHi, rightHi) - db[i];
            // Interpolate the dip between the points around it (parabola through them): a narrow match rarely sits on a sample.
            double xb = db[i - 1], xc = db[i], xd = db[i + 1];
            double denom = xb - 2 * xc + xd;
            // The vertex offset is in sample steps, clamped to half a step either side, and scaled
            // by the spacing to the right.
            double fc = f[i] + (denom > 0 ? Math.Clamp(0.5 * (xb - xd) / denom, -0.5, 0.5) : 0) * (f[i + 1] - f[i]);
            // A dip 2 % of the centre away weighs e^-1 ≈ 0.37 as much as an equal dip at the
            // centre.
            double w = depth * Math.Exp(-Math.Abs(fc - centreHz) / (MatchCentreScale * centreHz));
            weight += w; sum += w * fc;
        }
        return weight > 1e-9 ? sum / weight : null;
    }
    /// <summary>The tried value with the smallest response, whatever its <see cref="OptimizeSample.SearchDb"/> (the one the run ends up applying).</summary>
    public OptimizeSample? Best() => _samples.MinBy(s => s.GoalDb);
    /// <summary>Minimises the goal over the parameters, each one searched between its min and max, with the method the settings name. Returns every run, the best one, and the reason the search stopped.</summary>
    public async Task<OptimizeOutcome> RunAsync(IReadOnlyDictionary<string, double> start, IProgress<OptimizeSample>? progress = null, CancellationToken ct = default)
    {
        if (N < 1) throw new ArgumentException("no parameter to optimise");
        foreach (var p in _settings.Parameters)
        {
            // This form also rejects a NaN bound.
            if (!(p.Max > p.Min)) throw new ArgumentException($"{p.Name}: the range must go from a smaller to a larger value");
            if (!start.ContainsKey(p.Name)) throw new ArgumentException("no start value for " + p.Name);
        }
        // Every start value is kept, including those not searched. Eval overwrites the searched
        // ones on each run.
        foreach (var kv in start) _fixed[kv.Key] = kv.Value;
        _lo = _settings.Parameters.Select(p => p.Min).ToArray();
        _hi = _settings.Parameters.Select(p => p.Max).ToArray();
        _widenedLo = new int[N]; _widenedHi = new int[N];
        string stop;
        try
        {
            // Each method returns the reason it stopped.
            stop = _settings.Method switch
            {
                OptimizeMethod.Bayesian => await BayesianSearch(start, progress, ct),
                OptimizeMethod.Sadea => await SadeaSearch(start, progress, ct),
                _ => await Search(start, progress, ct),
            };
        }
        catch (OperationCanceledException) { stop = "Stopped."; }
        catch (TunerLimitException e) { stop = e.Message; }
        if (_widenNotes.Count > 0)
            stop += " Ranges widened, the best run at their edge: " + string.Join("; ", _widenNotes) + ".";
        return new OptimizeOutcome(_samples, Best(), stop);
    }

    /// <summary>Nelder-Mead over the scaled parameters (0..1 each). Every restart begins at the best point with a shorter first step, down to 0.05. The search stops when a restart improves the best point by less than the tolerance, or when the run limit is reached.</summary>
    private async Task<string> Search(IReadOnlyDictionary<string, double> start, IProgress<OptimizeSample>? progress, CancellationToken ct)
    {
        var x0 = Scaled(start);

        var step = 0.15;   // offset of the first simplex's vertices, in units of the ranges
        double best = double.MaxValue;
        int round = 0;
        while (HasRunsLeft)
        {
            var (x, value, ran) = await NelderMead(x0, step, round == 0 ? "Start" : "Restart", progress, ct);
            if (!ran) return Inv($"Stopped after {_settings.MaxRuns} runs (the run limit).");
            // In the first round best is double.MaxValue, so at least one restart always follows a
            // completed run.
            if (value > best - _settings.ToleranceDb) return Inv($"Converged: a new start from the best point improved it by less than {_settings.ToleranceDb:0.##} dB.");
            best = value;
            x0 = x;
            // The first steps are 0.15, 0.105, 0.0735 and 0.051, then 0.05 from then on.
            step = Math.Max(0.05, step * 0.7);
            round++;
        }
        return Inv($"Stopped after {_settings.MaxRuns} runs (the run limit).");
    }

    /// <summary>One Nelder-Mead run from <paramref name="x0"/>, in parameter space scaled to [0,1]. The first simplex holds the start and one vertex per parameter, moved by <paramref name="step"/> towards the middle of that parameter's range. Reflection, expansion, contraction and shrink then follow until the simplex is small in both value and size. The flag is false when the run limit ended the search first.</summary>
    private async Task<(double[], double, bool)> NelderMead(double[] x0, double step, string first, IProgress<OptimizeSample>? progress, CancellationToken ct)
    {
        var simplex = new List<(double[] X, double Value)>();
        var s0 = await Eval(x0, first, progress, ct);
        simplex.Add((x0, s0.SearchDb));
        // One vertex per parameter: the start moved by the step in that coordinate, towards the middle of the range.
        for (int i = 0; i < N && HasRunsLeft; i++)
        {
            var x = (double[])x0.Clone();
            // Moving towards the middle keeps the vertex inside the cube. The clamp catches a step
            // larger than the room left.
            x[i] = Math.Clamp(x0[i] < 0.5 ? x0[i] + step : x0[i] - step, 0, 1);
            var s = await Eval(x, first, progress, ct);
            simplex.Add((x, s.SearchDb));
        }
        // The run limit ended the search before the simplex was complete.
        if (simplex.Count < N + 1) return (simplex.MinBy(p => p.Value).X, simplex.Min(p => p.Value), false);

        while (HasRunsLeft)
        {
            ct.ThrowIfCancellationRequested();
            simplex.Sort((a, b) => a.Value.CompareTo(b.Value));
            // Convergence: the values differ by less than the tolerance and the simplex spans less than 0.03 of the ranges from the best vertex, or it has collapsed.
            var size = simplex.Skip(1).Max(p => simplex[0].X.Zip(p.X).Max(pq => Math.Abs(pq.First - pq.Second)));
            // && binds tighter than ||, so a collapsed simplex converges whatever its values.
            if (simplex[^1].Value - simplex[0].Value < _settings.ToleranceDb && size < 0.03 || size < 1e-4)
                return (simplex[0].X, simplex[0].Value, true);

            // Centroid of all vertices but the worst.
            var worst = simplex[^1];
            var centroid = new double[N];
            // With N + 1 vertices sorted by value, the first N leave out only the worst.
            for (int i = 0; i < N; i++) centroid[i] = simplex.Take(N).Average(p => p.X[i]);
            // t = -1 reflects, -2 expands, -0.5 contracts outside and 0.5 contracts inside. Every
            // result is clamped to the cube.
            double[] MoveSearch(double t) => centroid.Select((c, i) => Math.Clamp(c + t * (worst.X[i] - c), 0, 1)).ToArray();

            // Reflection, expansion, contraction: each run is evaluated as it is made, because the ranking after reflection decides whether an expansion or a contraction is worth a run.
            var xr = MoveSearch(-1.0);
            var sr = (await Eval(xr, "Reflect", progress, ct)).SearchDb;
            if (sr < simplex[0].Value && HasRunsLeft)
            {
                var xe = MoveSearch(-2.0);
                var se = (await Eval(xe, "Expand", progress, ct)).SearchDb;
                simplex[^1] = se < sr ? (xe, se) : (xr, sr);
                continue;
            }
            if (sr < simplex[^2].Value) { simplex[^1] = (xr, sr); continue; }
            if (!HasRunsLeft) continue;                      // no runs left for a contraction
            // Contraction: outside the simplex when the reflected point beat the worst vertex, inside it otherwise. If that fails too, shrink towards the best vertex.
            var xc = sr < worst.Value ? MoveSearch(-0.5) : MoveSearch(0.5);
            var sc = (await Eval(xc, "Contract", progress, ct)).SearchDb;
            if (sc < Math.Min(sr, worst.Value)) { simplex[^1] = (xc, sc); continue; }
            // Shrinking halves each vertex's distance to the best one. It may stop partway when
            // the run limit is reached.
            for (int i = 1; i < simplex.Count && HasRunsLeft; i++)
            {
                double[] vs = simplex[i].X.Select((v, k) => simplex[0].X[k] + 0.5 * (v - simplex[0].X[k])).ToArray();
                simplex[i] = (vs, (await Eval(vs, "Shrink", progress, ct)).SearchDb);
            }
        }
        // A partial shrink can leave the simplex unsorted.
        simplex.Sort((a, b) => a.Value.CompareTo(b.Value));
        return (simplex[0].X, simplex[0].Value, false);
    }

    /// <summary>Simulates one point of the search, keeping the caller's other values as they are. A run already made for the same rounded values is reused. When the layout check (<see cref="OptimizeSettings.OffBoard"/>) puts a point off the board, that point is answered with <see cref="OffBoardDb"/> and not simulated. Too many such points in all, or in a row, stop the search.</summary>
    private async Task<OptimizeSample> Eval(double[] x, string step, IProgress<OptimizeSample>? progress, CancellationToken ct)
    {
        var values = new Dictionary<string, double>(_fixed, StringComparer.Ordinal);
        // Values are rounded to 4 decimals in real units. Nearby scaled points therefore share a
        // key and reuse one run. Keys and samples hold real values, so they stay valid after a
        // widening rescales the scaled points.
        for (int i = 0; i < N; i++) { var p = _settings.Parameters[i]; values[p.Name] = Math.Round(_lo[i] + Math.Clamp(x[i], 0, 1) * (_hi[i] - _lo[i]), 4); }
        var key = string.Join(";", _settings.Parameters.Select(p => values[p.Name].ToString("R", CultureInfo.InvariantCulture)));
        // A cache hit adds no sample, does not report progress and does not count toward the run
        // limit.
        if (_cache.TryGetValue(key, out var cached)) return cached;
        ct.ThrowIfCancellationRequested();
        if (_settings.OffBoard is { } offBoard && await Task.Run(() => offBoard(values), ct) is { } breach)
        {
            // The limits are more than 10 × MaxRuns off-board points in total, or more than
            // max(30, 5N) in a row.
            if (++_offBoard > 10 * _settings.MaxRuns || ++_offBoardInARow > Math.Max(30, 5 * N))
                throw new TunerLimitException($"Stopped: the search keeps pushing {breach} off the board (or closer than the edge clearance to it). Narrow the ranges of the parameters, or lower the edge clearance in File > Project properties.");
            // An off-board point has run number 0 and is never added to the samples, so it costs
            // no run. It is cached like a simulated one.
            var offSample = new OptimizeSample(0, "Off board", values, OffBoardDb, 0, false, OffBoardDb, double.PositiveInfinity, OffBoardDb);
            _cache[key] = offSample;
            return offSample;
        }
        // Only a real simulation ends a streak of off-board points; cache hits return before
        // reaching this point.
        _offBoardInARow = 0;
        var run = _samples.Count + 1;
        var r = await _evaluate(values, run, ct);
        var (resonance, deep) = AntennaTuner.Resonance(r, _settings.TargetHz);
        var atTarget = AntennaTuner.S11DbAt(r, _settings.TargetHz);
        // The reflection coefficient is capped below 1 so the VSWR stays finite. For example, -10
        // dB gives rho 0.316 and a VSWR of 1.92.
        var rho = Math.Min(Math.Pow(10, atTarget / 20), 0.999999);
        var sample = new OptimizeSample(run, step, values, Goal(_settings, r), resonance, deep, atTarget, (1 + rho) / (1 - rho), SearchValue(_settings, r));
        _samples.Add(sample);
        _cache[key] = sample;
        progress?.Report(sample);
        return sample;
    }

    /// <summary>Surrogate-assisted differential evolution. It begins with the start and a Latin hypercube spread. In each generation it breeds one child from each of the best runs, and it simulates only the child whose lower confidence bound, predicted by a Gaussian process fitted to the best runs, is lowest.</summary>
    private async Task<string> SadeaSearch(IReadOnlyDictionary<string, double> start, IProgress<OptimizeSample>? progress, CancellationToken ct)
    {
        var rng = new Random(_settings.Seed);
        var xs = new List<double[]>(); var ys = new List<double>();

        async Task<double> Observe(double[] x, string step)
        {
            var s = await Eval(x, step, progress, ct);
            xs.Add(x); ys.Add(Math.Max(s.SearchDb, ModelFloorDb)); return s.SearchDb;
        }

        await Observe(Scaled(start), "Start");
        // The start plus 2N + 3 points, capped at a third of the run limit. For example, N = 4 and
        // MaxRuns = 60 give 10 spread runs plus the start.
        var initial = Math.Clamp(2 * N + 3, 5, Math.Max(5, _settings.MaxRuns / 3)) - 1;
        var slices = Enumerable.Range(0, N).Select(_ => Enumerable.Range(0, initial).OrderBy(_ => rng.Next()).ToArray()).ToArray();
        for (int i = 0; i < initial && HasRunsLeft; i++)
        {
            var x = new double[N];
            for (int k = 0; k < N; k++) x[k] = (slices[k][i] + rng.NextDouble()) / initial;
            await Observe(x, "Explore");
        }

        var lambda = Math.Max(6, 2 * N + 4);       // population size
        var stale = 0;                             // generations without a better run
        var best = ys.Min();
        while (HasRunsLeft)
        {
            ct.ThrowIfCancellationRequested();
            var order = Enumerable.Range(0, xs.Count).OrderBy(i => ys[i]).ToList();
            var pop = order.Take(Math.Min(lambda, xs.Count)).Select(i => xs[i]).ToList();
            var leader = pop[0];
            // Convergence needs both: every coordinate of the population within 1/64, and at least
            // max(3, N) generations without a better run.
            if (Enumerable.Range(0, N).All(k => pop.Max(p => p[k]) - pop.Min(p => p[k]) < 1.0 / 64.0) && stale >= Math.Max(3, N))
                return Inv($"Converged: the population of the best runs within 1/64 of the ranges, no better run in {stale} generations.");

            // The model is fitted to the best runs only, which keeps it local and cheap.
            var near = order.Take(Math.Min(80, xs.Count)).ToList();
            var model = GaussianProcess.Fit(near.Select(i => xs[i]).ToList(), near.Select(i => ys[i]).ToList());

            double[]? next = null; var nextScore = double.PositiveInfinity;
            for (int r = 0; r < pop.Count; r++)
            {
                var parent = pop[r];
                int partner;
                // The partner differs from the parent unless the population has a single member.
                do partner = rng.Next(pop.Count); while (partner == r && pop.Count > 1);
                int other;
                do
                {
                    other = rng.Next(pop.Count);
                    if (other != r && other != partner) break;
                } while (pop.Count > 2);

                // current-to-best mutation
                var mutant = new double[N];
                for (int k = 0; k < N; k++) mutant[k] = parent[k] + SadeaF * (leader[k] - parent[k]) + SadeaF * (pop[partner][k] - pop[other][k]);
                // binomial crossover; a coordinate outside the cube lands half-way between the parent and the edge
                var forced = rng.Next(N);
                var child = new double[N];
                for (int k = 0; k < N; k++)
                {
                    var v = rng.NextDouble() < SadeaCr || k == forced ? mutant[k] : parent[k];
                    // For example, parent 0.3 with v = -0.2 gives 0.15, and parent 0.6 with v =
                    // 1.3 gives 0.8.
                    child[k] = v < 0 ? parent[k] / 2 : v > 1 ? (parent[k] + 1) / 2 : v;
                }
                if (xs.Any(p => Distance(p, child) < 1e-3)) continue;
                var (mean, sd) = model.Predict(child);
                // The lower confidence bound favours children whose prediction is uncertain, not
                // only those predicted low.
                var lcb = mean - SadeaOmega * sd;
                if (lcb < nextScore) { nextScore = lcb; next = child; }
            }
            next ??= leader.Select(v => Math.Clamp(v + 0.02 * Gauss(rng), 0, 1)).ToArray();   // every child was a point already tried: wander near the leader

            var value = await Observe(next, "Model");
            // Rescaled points can now sit away from the edge, so the stale count restarts.
            if (Widen(xs, xs[Enumerable.Range(0, xs.Count).MinBy(i => ys[i])])) stale = 0;
            if (value < best - Math.Max(_settings.ToleranceDb / 10.0, 0.001)) { best = value; stale = 0; }
            else stale++;
        }
        return Inv($"Stopped after {_settings.MaxRuns} runs (the run limit).");
    }

    private static string Inv(FormattableString text) => FormattableString.Invariant(text);
    private OptimizeSettings _settings;
    private TuneEvaluator _evaluate;
    private readonly List<OptimizeSample> _samples;
    private readonly Dictionary<string, OptimizeSample> _cache;
    private readonly Dictionary<string, double> _fixed;
    private int _offBoard;                      // points answered as off the board, in all
    private int _offBoardInARow;               // points answered as off the board since the last simulation

    // The ranges. Kept as fields because BayesianSearch and SadeaSearch may widen a parameter's range when the best point leans against an edge (Widen), and every point already tried is rescaled in place for the new range.
    private double[] _lo = Array.Empty<double>();
    private double[] _hi = Array.Empty<double>();
    private int[] _widenedLo = Array.Empty<int>();
    private int[] _widenedHi = Array.Empty<int>();

    /// <summary>Each widened range, "Name lo..hi", so the stopping reason can name it.</summary>
    private readonly List<string> _widenNotes;

    /// <summary>How often a range may be widened at each edge.</summary>
    private const int MaxWidenings = 4;

    /// <summary>The score of a point that cannot be laid out on the board: worse than any matched run, so the search steps away from it.</summary>
    private const double OffBoardDb = 3.0;

    /// <summary>Mutation weight, crossover rate and the confidence weight of the model's error in <see cref="SadeaSearch"/>.</summary>
    private const double SadeaF = 0.8;
    private const double SadeaCr = 0.8;
    private const double SadeaOmega = 2.0;
    /// <summary>The pull of the search value, in dB per percent of the centre frequency that the match centre lies outside the accepted window.</summary>
    public const double PullDbPerPercent = 0.5;
    /// <summary>Size, in units of the ranges, of the random step that <see cref="MostPromising"/> takes when no candidate is left.</summary>
    public const double PullDeadZone = 0.01;
    /// <summary>How fast a dip's weight in <see cref="MatchCentre"/> falls off with its distance from the centre, as a fraction of the centre frequency.</summary>
    public const double MatchCentreScale = 0.02;
}
