using System.Globalization;

namespace AntennaCore.Design;

/// <summary>Proposes the parameter values of a design from the target frequency, to start from. The PCB outline, the
/// origin and any board constant stay where they are: they are the placement's geometry, not the antenna's.</summary>
public static class TemplateDesigner
{
    /// <param name="targetHighHz">0 or null for one band: the high-band model decides whether the band is reached <i>together</i>.</param>
    public static DesignProposal Design(DesignSpec spec, TemplateModel model, double targetHz,
        IReadOnlyDictionary<string, double> board, IReadOnlyDictionary<string, double> prefer,
        int seed = 1, bool suggestBoard = true, bool quick = false, double? targetHighHz = null)
    {
        // A null, zero or negative high target means a single band.
        var high = targetHighHz is > 0 ? model.High : null;
        var lnT2 = high != null ? Math.Log(targetHighHz!.Value) : 0;
        var free = spec.Inputs.Where(i => !i.Board).ToList();
        var ci = CultureInfo.InvariantCulture;
        var outside = spec.Inputs.Where(i => i.Board && board.TryGetValue(i.Name, out var v) && (v < i.Lo - 1e-9 || v > i.Hi + 1e-9))
            .Select(i => string.Format(ci, "{0} {1:0.##} (trained from {2:0.##} to {3:0.##})", i.Label, board[i.Name], i.Lo, i.Hi)).ToList();
        var fLo = model.LogF.Count > 0 ? Math.Exp(model.LogF.Min()) * model.Calibration : 0;
        var fHi = model.LogF.Count > 0 ? Math.Exp(model.LogF.Max()) * model.Calibration : double.MaxValue;
        var hLo = high?.LogF.Count > 0 ? Math.Exp(high.LogF.Min()) * high.Calibration : 0;
        var hHi = high?.LogF.Count > 0 ? Math.Exp(high.LogF.Max()) * high.Calibration : double.MaxValue;
        var hOut = high != null && (targetHighHz < hLo * .98 || targetHighHz > hHi * 1.02);
        // A 2 % margin beyond the trained frequencies is allowed. With no trained frequencies the
        // bounds are 0 and double.MaxValue, so only the board check can fail.
        if (outside.Count > 0 || targetHz < fLo * .98 || targetHz > fHi * 1.02 || hOut)
        {
            var reasons = new List<string>();
            if (targetHz < fLo * .98 || targetHz > fHi * 1.02)
                reasons.Add(string.Format(ci, "this model knows this antenna{3} from {0:0.###} to {1:0.###} GHz only, not {2:0.###} GHz",
                    fLo / 1e9, fHi / 1e9, targetHz / 1e9, high != null ? "'s low band" : ""));
            if (hOut) reasons.Add(string.Format(ci, "its high band from {0:0.###} to {1:0.###} GHz only, not {2:0.###} GHz", hLo / 1e9, hHi / 1e9, targetHighHz!.Value / 1e9));
            if (outside.Count > 0) reasons.Add("the board is outside what it was trained on: " + string.Join(", ", outside));
            return new DesignProposal(spec.Inputs.ToDictionary(i => i.Name, i =>
                i.Board && board.TryGetValue(i.Name, out var v) ? v : prefer[i.Name]),
                0, 0, 0, false, "Not possible: " + string.Join("; ", reasons) +
                ". Use another template or start from this one and tune it with a simulation.", false);
        }

        // The same seed always gives the same proposal.
        var rng = new Random(seed);

        // Everything reaching f0 to within 1 %, the most economical of them
        var lnT = Math.Log(targetHz);
        if (quick)
        {
            // Interactive design: a coarse random sample, a millisecond, enough to reposition a shape while it is edited
            var predictedHz = Enumerable.Range(0, 120).Select(_ => free.Select(_ => rng.NextDouble()).ToArray())
                .Select(u => model.Predict(Values(u)).Hz).MinBy(hz => Math.Abs(Math.Log(hz) - lnT));
            // Returns no values, only the predicted frequency and whether it is within 1 %.
            return new DesignProposal(new Dictionary<string, double>(), predictedHz, 0, 0, true, null,
                Math.Abs(predictedHz / targetHz - 1) <= .01);
        }
        // Enough so that nothing more cheaply reaching f0 is hidden on the way
        var cands = Enumerable.Range(0, 3000).Select(_ => free.Select(_ => rng.NextDouble()).ToArray())
            .OrderBy(Err).Take(6).ToList();
        var best = cands[0]; var bestE = Err(best);
        foreach (var c in cands)
        {
            var r = Simplex(Err, c);
            var eR = Err(r);
            if (eR < bestE) { bestE = eR; best = r; }
        }

        Dictionary<string, double> Values(double[] u)
        {
            var d = new Dictionary<string, double>(StringComparer.Ordinal);
            int k = 0;
            foreach (var i in spec.Inputs)
            {
                if (i.Board) { d[i.Name] = board.TryGetValue(i.Name, out var v) ? v : prefer[i.Name]; continue; }
                // The range of a free input may depend on values already placed in d, so the order
                // of spec.Inputs matters, and board inputs are written first.
                var (lo, hi) = spec.RangeOf(i, d);
                // k advances only on free inputs, so u holds exactly one entry per free input.
                d[i.Name] = lo + Math.Clamp(u[k++], 0, 1) * (hi - lo);
            }
            return d;
        }
        // The low band makes the error; on a dual band the high band is taken into account too
        double Err(double[] u)
        {
            var d = Values(u);
            var (f, sd, r) = model.Predict(d);
            // Dividing the log error by 0.004 makes a 0.4 % frequency miss cost 1, and a 1 % miss
            // cost about 6.25 once squared, so frequency dominates the other terms.
            var er = (Math.Log(f) - lnT) / 0.004;                  // log space: frequency relative error
            var erR = (r - 50) / 25;                               // resistance near 50 Ω
            var erSd = sd / 0.010;                                 // 1 % of uncertainty
            // Each distance from the preferred value is a fraction of the trained range: 2 away in
            // a range of 20 adds 0.01.
            var g = free.Sum(i => Math.Pow((d[i.Name] - prefer[i.Name]) / (i.Hi - i.Lo), 2));
            var e = er * er + .3 * erR * erR + .3 * erSd * erSd + .5 * g;
            if (high != null)
            {
                var (fh, sdh, rh) = high.Predict(d);
                var erH = (Math.Log(fh) - lnT2) / 0.004;
                var erHR = (rh - 50) / 25;
                var erHS = sdh / 0.010;
                e += erH * erH + .3 * erHR * erHR + .3 * erHS * erHS;
            }
            return e;
        }

        var values = Values(best);
        var (fRes, sdRes, rRes) = model.Predict(values);
        var (fHigh, sdHigh, rHigh) = high == null ? (0.0, 0.0, 0.0) : high.Predict(values);

        // Within the range the model was trained on?
        var okIn = spec.Inputs.All(i => values[i.Name] >= i.Lo - 1e-9 && values[i.Name] <= i.Hi + 1e-9);
        // Reaching f0 to within 1 %, with little uncertainty
        var ok = Math.Abs(fRes / targetHz - 1) <= 0.01 && sdRes <= 0.05;

        // Does the high band reach its target too? The cost function only weighs it, it does not require it
        var okHigh = high == null || (Math.Abs(fHigh / targetHighHz!.Value - 1) <= 0.015 && sdHigh <= 0.05);
        // The high-band message appears only when the low band is met. A low-band miss always goes
        // to Unreachable.
        var why = ok && !okHigh
            ? string.Format(ci, "Not possible on this board: with the low band on {0:0.###} GHz the high band reaches {1:0.###} GHz at best, not {2:0.###} GHz.",
                targetHz / 1e9, fHigh / 1e9, targetHighHz!.Value / 1e9)
            : !ok ? Unreachable(spec, model, targetHz, board, prefer, seed, fRes, suggestBoard)
            : !okIn ? "The board is outside what the model was trained on: check the proposal with a simulation." : null;

        // Rounding happens after prediction, so the reported frequencies belong to the unrounded
        // values.
        values = values.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 3));
        return new DesignProposal(values, fRes, sdRes, rRes, okIn, why, ok && okHigh) { PredictedHighHz = fHigh, SdHighRel = sdHigh, RHigh = rHigh };
    }

    /// <summary>The target cannot be reached on this board: find out what size of board the template would need instead.</summary>
    static string Unreachable(DesignSpec spec, TemplateModel model, double targetHz, IReadOnlyDictionary<string, double> board,
        IReadOnlyDictionary<string, double> prefer, int seed, double reachedHz, bool suggestBoard)
    {
        var ci = CultureInfo.InvariantCulture;
        var why = string.Format(ci, "Not possible on this board: the antenna reaches {0:0.###} GHz at best, not {1:0.###} GHz.",
            reachedHz / 1e9, targetHz / 1e9);
        if (!suggestBoard) return why;

        // For each board constant, the nearest size that would reach the target (roughly)
        (DesignInput param, double size)? best = null;
        foreach (var input in spec.Inputs.Where(i => i.Board && i.Kind == DesignInputKind.Parameter))
        {
            var now = board.TryGetValue(input.Name, out var x) ? x : prefer[input.Name];
            // The 25 sizes are spaced evenly across the trained range and tried nearest to the
            // current size first. With Lo 10 and Hi 34 the step is 1.
            foreach (var size in Enumerable.Range(0, 25).Select(k => input.Lo + k * (input.Hi - input.Lo) / 24).OrderBy(v => Math.Abs(v - now)))
            {
                if (Math.Abs(size - now) < 1e-9) continue;
                var b = new Dictionary<string, double>(board, StringComparer.Ordinal) { [input.Name] = size };
                // The quick path with suggestBoard off does not recurse. The high band is not
                // passed, so a suggested size is checked on the low band only.
                var p = Design(spec, model, targetHz, b, prefer, seed, suggestBoard: false, quick: true);
                if (Math.Abs(p.PredictedHz / targetHz - 1) > .01) continue;
                var d = Math.Abs(size - now) / (input.Hi - input.Lo);
                // Distances are compared as fractions of each constant's range, so constants with
                // different units can be compared.
                if (best == null || d < Math.Abs(best.Value.size - (board.TryGetValue(best.Value.param.Name, out var v) ? v : prefer[best.Value.param.Name])) / (best.Value.param.Hi - best.Value.param.Lo)) best = (input, size);
                break;       // This size already works: going further on this constant does not help
            }
        }
        if (best == null) return why + " No board size the model was trained on reaches it.";
        // Rounds up to the next half, so 12.3 becomes 12.5.
        return why + string.Format(ci, " Change {0} to {1:0.#} and propose again.", best.Value.param.Label, Math.Ceiling(best.Value.size * 2) / 2);
    }

    // Minimisation by simplex: does not need derivatives
    static double[] Simplex(Func<double[], double> f, double[] x0)
    {
        double[] Clamp(double[] x) => x.Select(v => Math.Clamp(v, 0, 1)).ToArray();
        int n = x0.Length;
        var pts = new List<(double[] x, double v)> { (x0, f(x0)) };
        for (int i = 0; i < n; i++)
        {
            // Each extra vertex moves 0.1 away from the nearer edge, so the starting simplex stays
            // inside [0, 1]: 0.7 becomes 0.6, 0.3 becomes 0.4.
            var p = (double[])x0.Clone(); p[i] = p[i] > .5 ? p[i] - .1 : p[i] + .1; pts.Add((p, f(p)));
        }

        for (int iter = 0; iter < 300; iter++)
        {
            pts.Sort((a, b) => a.v.CompareTo(b.v));
            if (pts[^1].v - pts[0].v < 1e-6) break;
            var c = new double[n];
            // After sorting, the first n of the n + 1 points are all but the worst, so c is their
            // centroid.
            for (int k = 0; k < n; k++) for (int i = 0; i < n; i++) c[i] += pts[k].x[i] / n;
            var worst = pts[^1];
            // Clamping keeps every trial point in the unit cube that Values maps onto the input
            // ranges.
            double[] x1 = Clamp(c.Select((v, i) => v + (v - worst.x[i])).ToArray());
            double v1 = f(x1);
            if (v1 < pts[0].v)
            {
                var x2 = Clamp(c.Select((v, i) => v + 2 * (v - worst.x[i])).ToArray());
                double v2 = f(x2);
                pts[^1] = v2 < v1 ? (x2, v2) : (x1, v1);
            }
            else if (v1 < pts[^2].v) pts[^1] = (x1, v1);
            else
            {
                var x2 = Clamp(c.Select((v, i) => v + .5 * (worst.x[i] - v)).ToArray());
                double v2 = f(x2);
                if (v2 < worst.v) pts[^1] = (x2, v2);
                else for (int k = 1; k < pts.Count; k++)
                    {
                        // Shrinks every point halfway towards the best one, which stays fixed.
                        var x = Clamp(pts[k].x.Select((v, i) => pts[0].x[i] + .5 * (v - pts[0].x[i])).ToArray());
                        pts[k] = (x, f(x));
                    }
            }
        }
        pts.Sort((a, b) => a.v.CompareTo(b.v));
        return pts[0].x;
    }

    /// <summary>Latin hypercube over all the inputs of the design.</summary>
    public static List<double[]> Samples(DesignSpec spec, int n, int seed)
    {
        var rng = new Random(seed);
        int d = spec.Inputs.Count;
        // Each dimension gets a random permutation of the n strata, so every stratum is used
        // exactly once per dimension; with n = 4, stratum 2 gives a value in [0.5, 0.75).
        var slices = Enumerable.Range(0, d).Select(_ => Enumerable.Range(0, n).OrderBy(_ => rng.Next()).ToArray()).ToArray();
        return Enumerable.Range(0, n).Select(i =>
            Enumerable.Range(0, d).Select(k => (slices[k][i] + rng.NextDouble()) / n).ToArray()).ToList();
    }
}
