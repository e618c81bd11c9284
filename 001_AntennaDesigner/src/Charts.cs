using AntennaCore.OpenEms;
using ScottPlot;
using ScottPlot.Plottables;

namespace AntennaDesigner;

/// <summary>Charts drawn on a ScottPlot plot.</summary>
internal static class Charts
{
    /// <summary>
    /// A radiation pattern cut on a polar dB grid: the radius runs from <see cref="RangeDb"/> below
    /// the top level (the centre) to the top level (radius 1).
    /// </summary>
    internal static class PolarChart
    {
        public const double RangeDb = 40, StepDb = 10;

        /// <summary>One top level for all three cuts: the peak gain, rounded up to 5 dB.</summary>
        public static double TopDb(FarFieldResult far) => Math.Ceiling(far.PeakGain().GainDbi / 5) * 5;

        /// <summary>
        /// Draws the grid and the vertical (θ), horizontal (φ) and total gain. The θ cuts have θ = 0 (up,
        /// +z) at the top; the horizon cut has φ = 0 (+x) on the right.
        /// </summary>
        public static (Scatter Vertical, Scatter Horizontal, Scatter Total) Draw(Plot plot, PatternCut cut, double top)
        {
            plot.Clear();
            plot.Axes.Frameless();
            plot.HideGrid();
            var grid = Colors.Gray.WithAlpha(0.5);
            for (var db = 0.0; db < RangeDb; db += StepDb)
            {
                var ring = plot.Add.Circle(0, 0, 1 - db / RangeDb);
                ring.LineColor = grid;
                ring.FillColor = Colors.Transparent;
                var label = plot.Add.Text($"{top - db:0} dBi", 0.02, 1 - db / RangeDb);
                label.LabelFontSize = 10;
                label.LabelFontColor = Colors.Gray;
            }
            for (var a = 0; a < 360; a += 30)
            {
                var (x, y) = Point(cut.Plane, a, 1);
                plot.Add.Line(0, 0, x, y).Color = grid;
                var angle = plot.Add.Text($"{a}°", 1.12 * x, 1.12 * y);
                angle.LabelFontSize = 10;
                angle.LabelAlignment = Alignment.MiddleCenter;
            }
            var vertical = Trace(plot, cut, cut.ThetaDbi, top, "Vertical (θ)", Colors.SteelBlue);
            var horizontal = Trace(plot, cut, cut.PhiDbi, top, "Horizontal (φ)", Colors.DarkOrange);
            var total = Trace(plot, cut, cut.TotalDbi, top, "Total", Colors.Black);
            total.LineWidth = 2;
            plot.ShowLegend(Alignment.UpperRight);
            plot.Axes.SetLimits(-1.25, 1.25, -1.25, 1.45);
            return (vertical, horizontal, total);
        }

        /// <summary>What the cut holds at one of its angles; the point that closes a trace is its first.</summary>
        public static string Tip(PatternCut cut, int index)
        {
            index %= cut.AngleDeg.Length;
            return $"{(cut.Plane == PatternPlane.Theta90 ? "φ" : "θ")} {cut.AngleDeg[index]:0}°\n"
               + $"Total {cut.TotalDbi[index]:0.0} dBi\n"
               + $"Vertical (θ) {cut.ThetaDbi[index]:0.0} dBi\n"
               + $"Horizontal (φ) {cut.PhiDbi[index]:0.0} dBi";
        }

        /// <summary>The gain on the radius scale: 1 at the top level, 0 at <see cref="RangeDb"/> below it and lower.</summary>
        public static double Radius(double db, double top) => Math.Clamp(1 - (top - db) / RangeDb, 0, 1);

        private static (double X, double Y) Point(PatternPlane plane, double angleDeg, double r)
        {
            var a = angleDeg * Math.PI / 180;
            return plane == PatternPlane.Theta90 ? (r * Math.Cos(a), r * Math.Sin(a)) : (r * Math.Sin(a), r * Math.Cos(a));
        }

        private static Scatter Trace(Plot plot, PatternCut cut, double[] db, double top, string name, Color colour)
        {
            var points = cut.AngleDeg.Select((a, i) => Point(cut.Plane, a, Radius(db[i], top))).ToList();
            // The cut closes on itself round the circle.
            if (points.Count > 0)
                points.Add(points[0]);
            var line = plot.Add.ScatterLine(points.Select(p => p.X).ToArray(), points.Select(p => p.Y).ToArray(), colour);
            line.LegendText = name;
            line.LineWidth = 1.5f;
            line.MarkerSize = 0;
            return line;
        }
    }
}
