using AntennaCore.Analysis;
using AntennaCore.OpenEms;

namespace AntennaCore.Tuning;

/// <summary>
/// The antenna tuning loop. The resonant frequency is shifted with the length parameter and
/// the match with the match parameter, starting from the given parameter values. The outcome
/// is the run with the least return loss at the target when there is a match parameter, else
/// the run whose resonance lies nearest the target. The loop reports each finished run and
/// stops between runs when cancelled. At a design limit it stops with the outcome reached and
/// a message explaining why.
/// </summary>
public sealed class AntennaTuner
{
    /// <summary>The frequency factor around the target within which return-loss minima are
    /// preferred as the resonance, and the number of frequency steps within which a resonance
    /// counts as being at the target.</summary>
    public const double TargetWindow = 1.5;
    private TuneSettings _settings;
    private TuneEvaluator _evaluate;
    private readonly List<TuneSample> _samples;
    private readonly Dictionary<string, double> _values;
    private readonly HashSet<int> _belowSweep;
    private string _lengthNote;

    /// <summary>
    /// The settings (which parameter carries which goal, the target and its limits) and the
    /// evaluator invoked for every run with the parameter values to simulate and the run's
    /// number.
    /// </summary>
    public AntennaTuner(TuneSettings settings, TuneEvaluator evaluate)
    {
        _settings = settings;
        _evaluate = evaluate;
        _samples = new List<TuneSample>();
        _values = new Dictionary<string, double>(StringComparer.Ordinal);
        _belowSweep = new HashSet<int>();
        _lengthNote = "";
    }

    /// <summary>
    /// The runs so far, in order.
    /// </summary>
    public IReadOnlyList<TuneSample> Samples => _samples;

    /// <summary>
    /// Runs the tuning loop from the starting parameter values, alternating length and match
    /// rounds until the resonance is at the target and a round improves the match by less than
    /// the set amount (length alone when there is no match parameter), or a limit is reached;
    /// progress reports each finished run, cancel stops between runs.
    /// </summary>
    /// <returns>The best run and how the tuning stopped.</returns>
    public async Task<TuneOutcome> RunAsync(IReadOnlyDictionary<string, double> start,
        IProgress<TuneSample> progress = null, CancellationToken ct = default)
    {
        // _values and _samples persist across calls, so an earlier call's values stay unless
        // overwritten and its runs count towards the run limit.
        foreach (var (key, value) in start)
        {
            this._values[key] = value;
        }

        if (!this._values.ContainsKey(this._settings.LengthParameter))
        {
            throw new ArgumentException("no start value for " + this._settings.LengthParameter);
        }

        if (this._settings.MatchParameter != null && !this._values.ContainsKey(this._settings.MatchParameter))
        {
            throw new ArgumentException("no start value for " + this._settings.MatchParameter);
        }

        string message = "";
        try
        {
            TuneSample current = await Run("Start", progress, ct);
            double? lastMatchDb = null;
            // The match step starts at 15 % of the range and halves each round. With a range of 0
            // to 10 it goes 1.5, then 0.75, and so on. TuneMatch floors it at 1 % of the range.
            double matchStep = 0.15 * (_settings.MatchMax - _settings.MatchMin);
            for (int round = 0; round < _settings.MaxRounds && HasRunsLeft; round++)
            {
                current = await TuneLength(current, progress, ct);
                if (_settings.MatchParameter == null)
                {
                    // An untuned result leaves the message empty so that it becomes "Done." or the
                    // run-limit message below.
                    message = Tuned(current) ? "Tuned to the target." : message;
                    break;
                }

                if (!HasRunsLeft)
                {
                    break;
                }

                current = await TuneMatch(current, matchStep, progress, ct);
                matchStep /= 2.0;
                // This is the previous round's dB minus this round's, so a gain means a lower
                // value. The first round has no previous value and never counts as stalled.
                bool matchStalled = lastMatchDb.HasValue && lastMatchDb.GetValueOrDefault() -
                    current.S11DbAtTarget < this._settings.MatchImprovementDb;
                lastMatchDb = current.S11DbAtTarget;
                // Stopping needs both a stalled match and a tuned resonance.
                if (matchStalled && Tuned(current))
                {
                    message = "Tuned and matched: the last round improved the match by less than " +
                        Inv($"{this._settings.MatchImprovementDb:0.#}") + " dB.";
                    break;
                }
            }

            // A match round can pull the resonance off the target, so one more length round
            // follows while runs remain.
            if (this._settings.MatchParameter != null && HasRunsLeft && !Tuned(current))
            {
                current = await TuneLength(current, progress, ct);
            }

            if (message == "")
            {
                message = HasRunsLeft ? "Done." :
                    $"Stopped after {this._settings.MaxRuns} runs (the run limit).";
            }

            // The bound note is shown only when the final run is not tuned.
            if (this._lengthNote != "" && !Tuned(current))
            {
                message = this._lengthNote + " " + message;
            }
        }
        catch (OperationCanceledException)
        {
            message = "Stopped.";
        }
        catch (TunerLimitException ex)
        {
            message = ex.Message;
        }

        return new TuneOutcome(this._samples, Best(), message);
    }

    private bool HasRunsLeft => this._samples.Count < this._settings.MaxRuns;

    private static string Inv(FormattableString text)
    {
        return FormattableString.Invariant(text);
    }

    private bool Tuned(TuneSample s)
    {
        if (!s.ResonanceInSweep)
        {
            return false;
        }

        double offset = Math.Abs(s.ResonanceHz - this._settings.TargetHz);
        if (offset > this._settings.Tolerance * this._settings.TargetHz)
        {
            return false;
        }

        // When a band is found, the resonance must also lie within the larger of BandShare of the
        // bandwidth and 1.5 frequency steps. With a 100 MHz band, a share of 0.1 and 5 MHz steps,
        // the limit is 10 MHz. Without a band, the tolerance alone decides.
        return double.IsNaN(s.BandwidthHz) || offset <=
            Math.Max(this._settings.BandShare * s.BandwidthHz, 1.5 * s.FrequencyStepHz);
    }

    /// <summary>
    /// The run the tuning stops at: the run with the least return loss at the target when
    /// there is a match parameter, else the run nearest the target (a run without a resonance
    /// in the sweep ranks after those with one).
    /// </summary>
    /// <returns>The best run, or <c>null</c> when there is no run.</returns>
    public TuneSample Best()
    {
        if (this._settings.MatchParameter == null)
        {
            // Runs with a resonance in the sweep rank first. OrderBy is stable, so among equal
            // offsets the earliest run wins.
            return Enumerable.FirstOrDefault(Enumerable.ThenBy(
                Enumerable.OrderBy(this._samples, delegate(TuneSample s) { return s.ResonanceInSweep ? 0 : 1; }),
                delegate(TuneSample s) { return Math.Abs(s.Offset(this._settings.TargetHz)); }));
        }

        // With no runs, Best returns null. This happens when a cancel comes before the first run.
        return Enumerable.FirstOrDefault(Enumerable.OrderBy(this._samples,
            delegate(TuneSample s) { return s.S11DbAtTarget; }));
    }

    /// <summary>
    /// Shifts the resonant frequency towards the target by the length parameter: halfway back
    /// to the last run with a resonance in the sweep when the current resonance is outside it,
    /// else the current value plus the distance to the target divided by the measured slope,
    /// else the value scaled by the ratio of the resonance to the target (pushed at least 5 %
    /// towards the sweep for a resonance outside it). Each step changes the value by at most
    /// 40 % and stays within the bounds. Stops when the value cannot move any more, recording
    /// a note on the value that would be needed.
    /// </summary>
    private async Task<TuneSample> TuneLength(TuneSample current, IProgress<TuneSample> progress,
        CancellationToken ct)
    {
        string p = this._settings.LengthParameter;
        // With a match parameter, a length round may use at most a third of the run limit, and at
        // least 3 runs, so runs remain for the match. A limit of 20 allows 6.
        int budget = this._settings.MatchParameter == null ? int.MaxValue : Math.Max(3, this._settings.MaxRuns / 3);
        int used = 0;
        while (!Tuned(current) && this.HasRunsLeft && used < budget)
        {
            double currentValue = current.Values[p];
            double resonance = current.ResonanceHz;
            double newValue;
            double? slope = Slope(current);
            TuneSample lastInSweep = this._samples.LastOrDefault(delegate(TuneSample s)
            {
                return s.ResonanceInSweep;
            });
            // The resonance has left the sweep, so the value is bisected back towards the last
            // value that kept it inside.
            if (!current.ResonanceInSweep && lastInSweep != null &&
                Math.Abs(lastInSweep.Values[p] - currentValue) > 1e-9)
            {
                newValue = (currentValue + lastInSweep.Values[p]) / 2.0;
            }
            else if (current.ResonanceInSweep && slope.HasValue)
            {
                double slopeValue = slope.GetValueOrDefault();
                // A Newton step along the negative slope, so a resonance below the target lowers
                // the value.
                newValue = currentValue + (this._settings.TargetHz - resonance) / slopeValue;
            }
            else
            {
                double ratio = Math.Clamp(resonance / this._settings.TargetHz, 0.7, 1.3);
                if (!current.ResonanceInSweep)
                {
                    // For a resonance outside the sweep, the value is forced to move by at least 5
                    // %: down for a resonance below the sweep, so the resonance rises, and up
                    // otherwise.
                    ratio = this._belowSweep.Contains(current.Run) ? Math.Min(ratio, 0.95) : Math.Max(ratio, 1.05);
                }

                newValue = currentValue * ratio;
            }

            // Limits a step to 40 % of the value, so 10 may move only to between 6 and 14. At a
            // value of 0 the window is empty and the value cannot move.
            newValue = Math.Clamp(newValue, currentValue - 0.4 * Math.Abs(currentValue), currentValue +
                0.4 * Math.Abs(currentValue));
            newValue = Math.Clamp(newValue, this._settings.LengthMin, this._settings.LengthMax);
            // Reached at a bound or with a zero value. The note keeps the unclamped estimate so
            // the message can say how far the bound must widen.
            if (Math.Abs(newValue - currentValue) < 1E-06)
            {
                double needed = (slope.HasValue && current.ResonanceInSweep) ? (currentValue + (this._settings.TargetHz -
                    resonance) / slope.GetValueOrDefault()) : (currentValue * resonance / this._settings.TargetHz);
                this._lengthNote = Inv($"The resonance cannot reach {this._settings.TargetHz / 1000000000.0:0.###} GHz: ") +
                    $"{p} is at its " + ((newValue <= this._settings.LengthMin) ? "minimum" : "maximum") + Inv(
                        $" ({currentValue:0.###}) with the resonance {(current.ResonanceInSweep ? "at" : "beyond")} {resonance / 1000000000.0:0.###} GHz; about {needed:0.#} is needed: widen the bounds of {p}.");
                break;
            }

            this._values[p] = Math.Round(newValue, 4);
            current = await this.Run("Frequency", progress, ct);
            used++;
        }

        return current;
    }

    /// <summary>
    /// The resonance's frequency slope along the length parameter in Hz per unit (negative),
    /// measured between the current run and the latest other run with a resonance in the
    /// sweep; <c>null</c> while there is none or while the slope's size lies outside 0.15 to
    /// 2.5 times the ratio of the mean resonance to the mean value (a jump between branches).
    /// </summary>
    private double? Slope(TuneSample current)
    {
        if (!current.ResonanceInSweep)
        {
            return null;
        }

        string parameter = this._settings.LengthParameter;
        double value = current.Values[parameter];
        double resonanceHz = current.ResonanceHz;
        for (int index = this._samples.Count - 1; index >= 0; index--)
        {
            TuneSample other = this._samples[index];
            if (other != current && other.ResonanceInSweep)
            {
                double valueDelta = value - other.Values[parameter];
                double resonanceDelta = resonanceHz - other.ResonanceHz;
                if (!(Math.Abs(valueDelta) < 1E-09) && !(Math.Abs(resonanceDelta) < 1.0))
                {
                    double slope = resonanceDelta / valueDelta;
                    // scale is the mean resonance over the mean value; at 2.4 GHz and a value of
                    // 30 it is 80 MHz per unit, so only slopes from -12 to -200 MHz per unit are
                    // accepted. A slope outside that range sends the search on to older runs.
                    double scale = (resonanceHz + other.ResonanceHz) / 2.0 / Math.Max(Math.Abs((value +
                        other.Values[parameter]) / 2.0), 1E-09);
                    if (slope < 0.0 && -slope >= 0.15 * scale && -slope <= 2.5 * scale)
                    {
                        return slope;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the match parameter's range for the run with the least return loss at the
    /// target: one step up, then a further step up when that improved or one step down when
    /// it did not, then a run at the vertex of a parabola through the best point and its
    /// neighbours (a step beyond the better side when the parabola opens downwards), unless
    /// that point was tried already. Stops at the run limit. Applies the best run's parameter
    /// values and returns the run itself.
    /// </summary>
    private async Task<TuneSample> TuneMatch(TuneSample current, double step, IProgress<TuneSample> progress,
        CancellationToken ct)
    {
        string p = this._settings.MatchParameter;
        double x0 = current.Values[p];
        double lo = this._settings.MatchMin;
        double hi = this._settings.MatchMax;
        step = Math.Max(step, (hi - lo) * 0.01);
        // The starting run joins the candidates, so the parabola and the final choice can use it
        // without another run.
        List<TuneSample> tried = new List<TuneSample> { current };
        TuneSample first = await run(x0 + step);
        if (first != null)
        {
            if (first.S11DbAtTarget < current.S11DbAtTarget)
            {
                await run(x0 + 2.0 * step);
            }
            else
            {
                await run(x0 - step);
            }
        }

        List<TuneSample> sorted = tried.OrderBy((TuneSample s) => s.Values[p]).ToList();
        if (sorted.Count >= 3 && HasRunsLeft)
        {
            // The index is clamped so both neighbours exist. A best point at the edge uses the
            // three outermost points on that side.
            int middle = Math.Clamp(sorted.IndexOf(sorted.MinBy((TuneSample q) => q.S11DbAtTarget)), 1, sorted.Count - 2);
            double lowerX = sorted[middle - 1].Values[p];
            double middleX = sorted[middle].Values[p];
            double upperX = sorted[middle + 1].Values[p];
            double lowerDb = sorted[middle - 1].S11DbAtTarget;
            double middleDb = sorted[middle].S11DbAtTarget;
            double upperDb = sorted[middle + 1].S11DbAtTarget;
            double denominator = (lowerX - middleX) * (lowerX - upperX) * (middleX - upperX);
            if (Math.Abs(denominator) > 1E-12)
            {
                double curvature = (upperX * (middleDb - lowerDb) + middleX * (lowerDb - upperDb) + lowerX * (upperDb - middleDb)) / denominator;
                double linear = (upperX * upperX * (lowerDb - middleDb) + middleX * middleX * (upperDb - lowerDb) + lowerX * lowerX * (middleDb -
                    upperDb)) / denominator;
                // Vertex at -b/(2a). When the parabola is not convex, the target moves one step
                // beyond the lower-dB end instead.
                double target = ((!(curvature > 0.0)) ? ((!(lowerDb < upperDb)) ? (upperX + step) : (lowerX - step)) : (-linear / (2.0 *
                    curvature)));
                target = Math.Clamp(target, lowerX - step, upperX + step);
                // Skips a target within 0.5 % of the range of a point already tried, after
                // clamping to the bounds.
                if (tried.All((TuneSample s) => Math.Abs(s.Values[p] - Math.Clamp(target, lo, hi)) >
                    (hi - lo) * 0.005))
                {
                    await run(target);
                }
            }
        }

        TuneSample best = tried.MinBy((TuneSample s) => s.S11DbAtTarget);
        this._values[p] = best.Values[p];
        // Applies every value of the best run, so the next length round starts from the state of
        // that run.
        foreach (var (key, value) in best.Values)
        {
            this._values[key] = value;
        }

        return best;

        async Task<TuneSample> run(double x)
        {
            // Rounding and the 1e-6 lookup let a repeated position reuse its run instead of
            // spending another. The result is null only when the run limit stops a new run.
            x = Math.Round(Math.Clamp(x, lo, hi), 4);
            TuneSample existing = tried.FirstOrDefault((TuneSample s) => Math.Abs(s.Values[p] - x) < 1E-06);
            if (existing != null)
            {
                return existing;
            }

            if (!this.HasRunsLeft)
            {
                return null;
            }

            this._values[p] = x;
            TuneSample sample = await this.Run("Match", progress, ct);
            tried.Add(sample);
            return sample;
        }
    }

    /// <summary>
    /// One run: asks the evaluator for the antenna's port curves, finds the resonance and
    /// reads the return loss at the target, records the sample, reports the progress and
    /// remembers a run whose resonance lies below the sweep.
    /// </summary>
    private async Task<TuneSample> Run(string step, IProgress<TuneSample> progress, CancellationToken ct)
    {
        // Cancellation is checked only before a run starts, which is why the loop stops between
        // runs.
        ct.ThrowIfCancellationRequested();
        // Copied so that later changes to _values do not alter the values recorded with this run.
        Dictionary<string, double> values = new Dictionary<string, double>(this._values, StringComparer.Ordinal);
        int run = this._samples.Count + 1;
        PortResults results = await this._evaluate(values, run, ct);
        (double resonanceHz, bool inSweep) = AntennaTuner.Resonance(results, this._settings.TargetHz);
        // A resonance at the first sweep point lies below the sweep. TuneLength uses this set to
        // choose the direction of the next step.
        if (!inSweep && resonanceHz <= results.FrequencyHz[0])
        {
            this._belowSweep.Add(run);
        }

        double s11Db = AntennaTuner.S11DbAt(results, this._settings.TargetHz);
        // Converts dB to reflection magnitude, capped below 1 so the VSWR stays finite. -10 dB
        // gives 0.316 and a VSWR of about 1.92.
        double reflection = Math.Min(Math.Pow(10.0, s11Db / 20.0), 0.999999);
        (double, double)? band = (inSweep ? DesignAdvisor.BandAround(results, resonanceHz) : null);
        double bandwidthHz = ((band.HasValue) ? (band.GetValueOrDefault().Item2 -
            band.GetValueOrDefault().Item1) : double.NaN);
        // The mean spacing of the sweep, or 0 when the sweep has a single point.
        double frequencyStepHz = (results.FrequencyHz.Length <= 1) ? 0.0 : ((results.FrequencyHz[results.FrequencyHz.Length - 1] -
            results.FrequencyHz[0]) / (results.FrequencyHz.Length - 1));
        TuneSample sample = new TuneSample(run, step, values, resonanceHz, inSweep, s11Db, (1.0 + reflection) / (1.0 -
            reflection), bandwidthHz, frequencyStepHz);
        this._samples.Add(sample);
        progress?.Report(sample);
        return sample;
    }

    /// <summary>
    /// The antenna's resonance from its port's return-loss curve: with no target the sweep's
    /// minimum; with one the interior minimum nearest it, taken from those within the
    /// <see cref="TargetWindow"/> factor of the target or, failing any, from all interior
    /// minima, and no more than 6 dB above the deepest minimum in the window (or the sweep's
    /// minimum). The frequency is refined by a parabola through the minimum and its
    /// neighbours; the boolean marks whether the resonance is in the sweep (a minimum at the
    /// sweep's end is one outside).
    /// </summary>
    /// <param name="r">The antenna's port curves.</param>
    /// <param name="targetHz">The target frequency in hertz or <c>null</c> for the sweep's minimum.</param>
    /// <returns>The resonance's frequency and whether it is in the sweep.</returns>
    public static (double resonanceHz, bool inSweep) Resonance(PortResults r, double? targetHz = null)
    {
        double[] s11dB = r.S11dB;
        double[] frequencyHz = r.FrequencyHz;
        int candidate = Array.IndexOf(s11dB, s11dB.Min());
        if (targetHz.HasValue)
        {
            double t = targetHz.GetValueOrDefault();
            // Interior minima only. On a flat bottom, the last point of the plateau qualifies.
            List<int> minima = (from k in Enumerable.Range(1, s11dB.Length - 2)
                              where s11dB[k] <= s11dB[k - 1] && s11dB[k] < s11dB[k + 1]
                              select k).ToList();
            // The window is a factor of 1.5 each way, so 2.4 GHz covers 1.6 to 3.6 GHz.
            List<int> nearTarget = minima.Where((int k) => frequencyHz[k] >= t / TargetWindow && frequencyHz[k] <= t * TargetWindow).ToList();
            List<int> pool = ((nearTarget.Count > 0) ? nearTarget : minima);
            // Minima more than 6 dB above the deepest one in the window are ignored. Without any
            // in the window, the sweep's minimum sets the limit.
            double limit = (nearTarget.Count > 0 ? nearTarget.Min((int k) => s11dB[k]) : s11dB[candidate]) + 6.0;
            List<int> deepEnough = pool.Where((int k) => s11dB[k] <= limit).ToList();
            if (deepEnough.Count > 0)
            {
                candidate = deepEnough.MinBy((int k) => Math.Abs(frequencyHz[k] - t));
            }
        }

        // A minimum at either end cannot be refined and counts as outside the sweep.
        if (candidate == 0 || candidate == s11dB.Length - 1)
        {
            return (resonanceHz: frequencyHz[candidate], inSweep: false);
        }

        double before = s11dB[candidate - 1];
        double at = s11dB[candidate];
        double after = s11dB[candidate + 1];
        double curvature = before - 2.0 * at + after;
        // This is the vertex offset in grid steps, limited to half a step. For -10, -20 and -16 dB
        // it is 0.5·6/14 ≈ 0.21 steps towards the higher frequency.
        double shift = ((curvature > 0.0) ? (0.5 * (before - after) / curvature) : 0.0);
        double spacing = frequencyHz[candidate + 1] - frequencyHz[candidate];
        return (resonanceHz: frequencyHz[candidate] + Math.Clamp(shift, -0.5, 0.5) * spacing, inSweep: true);
    }

    /// <summary>
    /// The antenna's return loss in dB at a frequency, linearly interpolated in the port's own
    /// (frequency, dB) sample grid (clamped beyond it).
    /// </summary>
    public static double S11DbAt(PortResults r, double hz)
    {
        double[] frequencyHz = r.FrequencyHz;
        double[] s11dB = r.S11dB;
        if (hz <= frequencyHz[0])
        {
            return s11dB[0];
        }

        if (hz >= frequencyHz[frequencyHz.Length - 1])
        {
            return s11dB[s11dB.Length - 1];
        }

        // The target lies strictly inside the grid here, so index is at least 1. Frequencies must
        // be ascending.
        int index = Array.FindIndex(frequencyHz, (double x) => x >= hz);
        double value = (hz - frequencyHz[index - 1]) / (frequencyHz[index] - frequencyHz[index - 1]);
        return s11dB[index - 1] + value * (s11dB[index] - s11dB[index - 1]);
    }
}
