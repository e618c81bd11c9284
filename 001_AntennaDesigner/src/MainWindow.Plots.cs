/*
 * Draws the simulation sweep, an optional matching-network overlay and an imported reference
 * measurement on four plots (S11, impedance, VSWR, Smith chart), and writes a resonance summary
 * line. PlotResults clears every plot and tooltip set, then adds traces in layers, registering
 * each with a tooltip set that turns a hovered sample index into text. It reads the shared fields
 * _results, _match, _reference and _project, and hands its summary to the Matching panel.
 * DrawSmith and DrawSmithGrid build the Smith chart. RefreshExcitedFeeds raises a flag while it
 * rebuilds the feed dropdown, so the selection handler ignores changes it makes itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using SmithMatch;

namespace AntennaDesigner
{
    public partial class MainWindow : Window
    {
        private void PlotResults()
        {
            // Clearing first lets the method run again without stacking traces from the previous
            // call.
            foreach (var plot in new[] { S11Plot, ZPlot, VswrPlot, SmithPlot })
            { plot.Plot.Clear(); }
            // Tooltip registrations point at traces, so they are dropped along with the cleared
            // traces.
            foreach (var tips in AllTips) tips.Reset();
            ResonanceText.Text = "";
            // The solver's own frequency grid - never interpolated for display.
            var shown = _results;
            var match = _match;

            if (shown != null)
            {
                // Hz to GHz for the x axis, e.g. 2.45e9 becomes 2.45; every trace from this sweep
                // shares this array.
                var f = shown.FrequencyHz.Select(v => v / 1e9).ToArray();
                // One index-to-text function serves the S11, impedance and Smith traces because
                // they all index the same frequency grid.
                Func<int, string> tip = ResultTip(shown, "Simulation");

                var s11 = S11Plot.Plot.Add.ScatterLine(f, shown.S11dB);
                s11.LegendText = "S11 (Simulation)";
                s11.LineWidth = 2;
                _s11Tips.Register(s11, tip);

                // Mutual-coupling (S21) traces on the S11 plot, one per other feed.
                foreach (var coupling in shown.Coupling)
                {
                    var trace = S11Plot.Plot.Add.ScatterLine(f, coupling.dB);
                    trace.LegendText = $"S21 to {coupling.Feed}";
                    trace.LineWidth = 1.5f;
                    trace.LinePattern = ScottPlot.LinePattern.Dashed;
                    var cdb = coupling.dB;
                    var feed = coupling.Feed;
                    _s11Tips.Register(trace, i =>
                    {
                        // Converts dB to a percentage of power: −10 dB gives 10^−1 = 0.1, i.e. 10
                        // %; −40 dB gives 0.01 %.
                        var frac = Math.Pow(10, cdb[i] / 10.0) * 100;   // S21 = power coupled (passive ports)
                        // Below 0.1 % the one-decimal format would print 0, so up to five decimals
                        // are kept, e.g. 0.01 % instead of 0 %.
                        var pct = frac >= 0.1 ? $"{frac:0.#} %" : $"{frac:0.#####} %";
                        return $"S21 to {feed}\n{shown.FrequencyHz[i] / 1e9:F4} GHz\nS21 {cdb[i]:F2} dB\n{pct} of the power reaches {feed}";
                    });
                }

                var rel = ZPlot.Plot.Add.ScatterLine(f, shown.Zin.Select(z => z.Real).ToArray());
                rel.LegendText = "Re(Zin)";
                rel.LineWidth = 2;
                var imz = ZPlot.Plot.Add.ScatterLine(f, shown.Zin.Select(z => z.Imaginary).ToArray());
                imz.LegendText = "Im(Zin)";
                imz.LineWidth = 2;
                _zTips.Register(rel, tip);
                _zTips.Register(imz, tip);
                // Dotted guides at the reference impedance Z0 for the real part and at zero for
                // the reactance.
                ZPlot.Plot.Add.HorizontalLine(shown.Z0).LinePattern = ScottPlot.LinePattern.Dotted;
                ZPlot.Plot.Add.HorizontalLine(0).LinePattern = ScottPlot.LinePattern.Dotted;

                // Auto-pick the resonance: strongest dip in the swept range.
                var (resF, resDb, bwLo, bwHi) = shown.Resonance();
                // Marks the dip returned by Resonance; its band edges are not used on this plot.
                S11Plot.Plot.Add.Marker(resF / 1e9, resDb, ScottPlot.MarkerShape.FilledCircle, 10)
                    .Size = 8;
                S11Plot.Plot.Add.Text($" {resF / 1e9:F4} GHz, {resDb:F2} dB", resF / 1e9, resDb)
                    .LabelFontSize = 12;
                _smithTips.Register(DrawSmith(shown.S11.Select(c => (c.Real, c.Imaginary)).ToArray(),
                    "S11 (Simulation)"), tip);

                // Impedance at the chosen design frequency: marked and
                // labelled on the Smith chart, not merely read near the cursor.
                double target = _project.Simulation.FarFieldFrequencyHz;
                // The target marker is drawn only when the grid is non-empty and the far-field
                // frequency lies within the swept range; otherwise nothing is added.
                if (shown.FrequencyHz.Length > 0 && target >= shown.FrequencyHz[0]
                    && target <= shown.FrequencyHz[^1])
                {
                    // Picks the sample nearest the target: on a grid of 2.40, 2.45 and 2.50 GHz a
                    // target of 2.44 GHz selects index 1; on a tie MinBy keeps the first.
                    int ti = Array.IndexOf(shown.FrequencyHz,
                        shown.FrequencyHz.MinBy(v => Math.Abs(v - target)));
                    var tg = shown.S11[ti];
                    var tz = shown.Zin[ti];
                    var td = SmithPlot.Plot.Add.Marker(tg.Real, tg.Imaginary,
                        ScottPlot.MarkerShape.FilledCircle, 10);
                    td.Size = 10;
                    td.Shape = ScottPlot.MarkerShape.OpenCircle;
                    td.LineWidth = 2;
                    td.LegendText = $"Target {target / 1e9:0.###} GHz";
                    // Shows the impedance with an explicit sign, e.g. 48.2 − j3.1 Ω, using the
                    // absolute value after the sign.
                    SmithPlot.Plot.Add.Text(
                        $" {target / 1e9:0.###} GHz: {tz.Real:F1} {(tz.Imaginary < 0 ? "−" : "+")} j{Math.Abs(tz.Imaginary):F1} Ω",
                        tg.Real, tg.Imaginary).LabelFontSize = 12;
                }

                // Matched overlay: chains + junction parasitics, recomputed live.
                if (match != null)
                {
                    // The matched result is plotted against the unmatched sweep's frequency array
                    // f, so Apply is expected to keep that grid.
                    var applied = match.Apply(shown);
                    Func<int, string> atip = ResultTip(applied, "with matching");
                    var s11m = S11Plot.Plot.Add.ScatterLine(f, applied.S11dB);
                    s11m.LegendText = "S11 with matching";
                    s11m.LineWidth = 2;
                    _s11Tips.Register(s11m, atip);
                    var rem = ZPlot.Plot.Add.ScatterLine(f,
                        applied.Zin.Select(c => c.Real).ToArray());
                    rem.LegendText = "Re(Zin) with matching";
                    rem.LinePattern = ScottPlot.LinePattern.Dashed;
                    var imm = ZPlot.Plot.Add.ScatterLine(f,
                        applied.Zin.Select(c => c.Imaginary).ToArray());
                    imm.LegendText = "Im(Zin) with matching";
                    imm.LinePattern = ScottPlot.LinePattern.Dashed;
                    _zTips.Register(rem, atip);
                    _zTips.Register(imm, atip);
                    _smithTips.Register(DrawSmith(applied.S11.Select(c => (c.Real, c.Imaginary)).ToArray(),
                        "S11 with matching"), atip);
                }
            }

            // _results is the same object as shown, so this block runs under the same condition
            // and adds the VSWR plot and the summary text.
            if (_results != null)
            {
                var f = _results.FrequencyHz.Select(v => v / 1e9).ToArray();
                // VSWR is clipped at 20 so a near-total reflection does not stretch the autoscaled
                // axis.
                var vswr = VswrPlot.Plot.Add.ScatterLine(f, _results.Vswr.Select(v => Math.Min(v, 20)).ToArray());
                vswr.LegendText = "VSWR";
                vswr.LineWidth = 2;
                _vswrTips.Register(vswr, ResultTip(_results, "Simulation"));
                // VSWR 2 corresponds to |Γ| = 1/3, about −9.5 dB.
                VswrPlot.Plot.Add.HorizontalLine(2).LinePattern = ScottPlot.LinePattern.Dotted;

                var (resF, resDb, bwLo, bwHi) = _results.Resonance();
                // resF is looked up by exact value, so Resonance is expected to return one of the
                // grid frequencies.
                int ri = Array.IndexOf(_results.FrequencyHz, resF);
                var z = _results.Zin[ri];
                // Bandwidth is the span between the −10 dB edges, e.g. 2.40 to 2.50 GHz gives 100
                // MHz; a null lower edge prints the no-band note instead.
                ResonanceText.Text = $"f₀ = {resF / 1e9:F4} GHz   S11 = {resDb:F2} dB   Zin = {z.Real:F1} {(z.Imaginary < 0 ? "−" : "+")} j{Math.Abs(z.Imaginary):F1} Ω" +
                    (bwLo == null ? "   (no −10 dB band)" : $"   BW(−10 dB) = {(bwHi - bwLo) / 1e6:F0} MHz ({bwLo / 1e9:F3}–{bwHi / 1e9:F3})");
                if (match != null)
                {
                    // Apply runs again here, separately from the overlay above.
                    var applied = match.Apply(_results);
                    var mv = VswrPlot.Plot.Add.ScatterLine(f, applied.Vswr.Select(v => Math.Min(v, 20)).ToArray());
                    mv.LegendText = "VSWR with matching";
                    mv.LineWidth = 2;
                    _vswrTips.Register(mv, ResultTip(applied, "with matching"));
                    var (mF, mDb, mLo, mHi) = applied.Resonance();
                    ResonanceText.Text += $"   |   matched: {mF / 1e9:F4} GHz, {mDb:F2} dB" +
                        (mLo == null ? "" : $", BW {(mHi - mLo) / 1e6:F0} MHz");
                }
            }

            // The imported reference measurement - the target.
            if (_reference != null)
            {
                // Without a simulation result the reference tooltip falls back to 50 Ω.
                Func<int, string> rtip = ReferenceTip(_reference, _results?.Z0 ?? 50);
                var f = _reference.FrequencyHz.Select(v => v / 1e9).ToArray();
                var refS11 = S11Plot.Plot.Add.ScatterLine(f, _reference.S11dB);
                refS11.LegendText = "Reference: " + _reference.Name;
                refS11.LinePattern = ScottPlot.LinePattern.Dashed;
                refS11.LineWidth = 2;
                _s11Tips.Register(refS11, rtip);
                // A reference may carry only magnitudes; without complex S11 no Smith trace is
                // drawn for it.
                if (_reference.S11 != null)
                {
                    _smithTips.Register(DrawSmith(_reference.S11.Select(c => (c.Real, c.Imaginary)).ToArray(),
                        "Reference: " + _reference.Name, dashed: true), rtip);
                }

                var refVswr = VswrPlot.Plot.Add.ScatterLine(f,
                    _reference.S11dB.Select(db =>
                    {
                        // Passive antenna: reflection magnitude can't exceed 1.
                        double rho = Math.Min(Math.Pow(10, db / 20), 0.999999);
                        // VSWR = (1+ρ)/(1−ρ): −10 dB gives ρ ≈ 0.316 and VSWR ≈ 1.92; at 0 dB or
                        // above ρ is held at 0.999999, avoiding division by zero, and the result
                        // is clipped to 20.
                        return Math.Min((1 + rho) / (1 - rho), 20);
                    }).ToArray());
                refVswr.LegendText = "Reference: " + _reference.Name;
                refVswr.LinePattern = ScottPlot.LinePattern.Dashed;
                refVswr.LineWidth = 2;
                _vswrTips.Register(refVswr, rtip);
            }

            // The −10 dB guide is added even when there is no data.
            S11Plot.Plot.Add.HorizontalLine(-10).LinePattern = ScottPlot.LinePattern.Dotted;
            S11Plot.Plot.XLabel("Frequency (GHz)");
            S11Plot.Plot.YLabel("|S11| (dB)");
            ZPlot.Plot.XLabel("Frequency (GHz)");
            ZPlot.Plot.YLabel("Impedance (Ω)");
            VswrPlot.Plot.XLabel("Frequency (GHz)");
            VswrPlot.Plot.YLabel("VSWR");
            foreach (var plot in new[] { S11Plot, ZPlot, VswrPlot })
            {
                plot.Plot.ShowLegend();
                plot.Plot.Axes.AutoScale(); plot.Refresh();
            }
            DrawSmithGrid(SmithPlot.Plot);
            SmithPlot.Plot.ShowLegend();
            // Square units keep the Smith circles round; ±1.1 fits the unit circle with a margin.
            SmithPlot.Plot.Axes.SquareUnits();
            SmithPlot.Plot.Axes.SetLimits(-1.1, 1.1, -1.1, 1.1);
            SmithPlot.Refresh();

            // The Matching panel's "Frequency of interest" defaults to the far-field
            // frequency, shows S11 at it, and plots its matched response.
            MatchPanel.SetResults(_results, _project.Simulation.FarFieldFrequencyHz);
            // When there are no results the summary text is empty, because it was cleared at the
            // start.
            MatchPanel.ShowSummary(ResonanceText.Text);
        }

        /// <summary>Γ (S11) trace on the Smith chart.</summary>
        private ScottPlot.Plottables.Scatter DrawSmith(
            (double Re, double Im)[] gamma, string label, bool dashed = false)
        {
            // Γ is plotted directly, real part on x and imaginary part on y.
            var curve = SmithPlot.Plot.Add.ScatterLine(gamma.Select(g => g.Re).ToArray(),
                gamma.Select(g => g.Im).ToArray());
            curve.LegendText = label;
            curve.LineWidth = 2;
            if (dashed) curve.LinePattern = ScottPlot.LinePattern.Dashed;
            return curve;
        }

        /// <summary>Normalised impedance grid: constant-resistance circles and
        /// constant-reactance arcs, drawn behind the S11 trace.</summary>
        internal static void DrawSmithGrid(ScottPlot.Plot plot)
        {
            var grey = ScottPlot.Color.FromHex("#C8C8C8");
            // Maps normalised impedance to Γ = (z−1)/(z+1): z = 1 lands at the centre, z = 0 at
            // −1, and large z approaches +1.
            void Curve(IEnumerable<Complex> zs)
            {
                var gamma = zs.Select(z => (z - 1) / (z + 1)).ToArray();
                var gr = plot.Add.ScatterLine(gamma.Select(g => g.Real).ToArray(),
                    gamma.Select(g => g.Imaginary).ToArray());
                gr.Color = grey;
                gr.LineWidth = 1;
            }
            // Resistance circles (plus the outer boundary), reactance arcs.
            var x = Enumerable.Range(-400, 801).Select(i => Math.Sinh(i / 40.0) * 2.0).ToArray();
            // Reactance values are 2·sinh(i/40) for i from −400 to 400, dense near zero and
            // reaching about ±2.2·10^4, so each circle nearly closes at Γ = 1; r = 0 traces the
            // outer boundary.
            foreach (double r in new[] { 0, 0.2, 0.5, 1, 2, 5 })
                Curve(x.Select(xv => new Complex(r, xv)));
            // Resistance runs from 0 up to about 2·10^4 with the same sinh spacing, giving the
            // constant-reactance arcs.
            var r3 = Enumerable.Range(0, 400).Select(i => Math.Sinh(i / 40.0) * 2.0).ToArray();
            foreach (double xc in new[] { 0.2, 0.5, 1, 2, 5, -0.2, -0.5, -1, -2, -5 })
                Curve(r3.Select(rv => new Complex(rv, xc)));
            // Zero reactance traces the real axis from Γ = −1 toward +1.
            Curve(r3.Select(rv => new Complex(rv, 0))); // axis
        }

        /// <summary>Rebuilds the excited-feed dropdown from the project's named
        /// feeds, keeping the current selection when it still exists.</summary>
        private void RefreshExcitedFeeds()
        {
            // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag keeps the
            // handler from writing that back to the project.
            _refreshingExcited = true;
            // Feeds with no name are left out of the list.
            var names = _project.Feeds.Select(f => f.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
            ExcitedFeedCombo.ItemsSource = names;
            // Keeps the stored feed if it is still listed, otherwise the first name, or null when
            // there are none.
            ExcitedFeedCombo.SelectedItem = names.Contains(_project.Simulation.ExcitedFeed)
                ? _project.Simulation.ExcitedFeed
                : names.FirstOrDefault();
            _refreshingExcited = false;
        }

        /// <summary>
        /// Rebuilding on every open picks up feeds added or renamed since the last rebuild.
        /// </summary>
        private void ExcitedFeedCombo_DropDownOpened(object? sender, EventArgs e) => RefreshExcitedFeeds();

        private void ExcitedFeedCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_refreshingExcited) return;
            // Ignores null selections and the already-stored feed, so only a real change marks the
            // project dirty.
            if (ExcitedFeedCombo.SelectedItem is not string name || name == _project.Simulation.ExcitedFeed) return;
            _project.Simulation.ExcitedFeed = name;
            MarkDirty();
        }
    }
}
