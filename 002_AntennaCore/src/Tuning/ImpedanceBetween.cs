using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.Tuning;

/// <summary>A two-point measurement: the design with an inserted probe port between the
/// points, the points themselves, the metal layer and whether the second point was snapped
/// onto the axis.</summary>
/// <remarks>The probe port is inserted as the first feed and is the excited one.</remarks>
public sealed record ImpedanceProbe(
    AntennaProject Project,
    Point2 A,
    Point2 B,
    string Layer,
    bool Snapped)
{
    /// <summary>The gap from A to B in the board plane, mm.</summary>
    public double Width => Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));

    /// <summary>The impedance of the probe port that Prepare inserts, ohm.</summary>
    public double DriveOhms => 50;
}

/// <summary>Impedance between two picked points, measured with a 50 ohm probe port.</summary>
public static class ImpedanceBetween
{
    public const string ProbeName = "Probe A-B";

    /// <summary>Builds the probe: snaps the segment to the dragged axis, finds the metal layer
    /// the points sit on, and inserts the probe between the points.</summary>
    public static ImpedanceProbe Prepare(AntennaProject project, EvaluatedModel model,
        Point2 a, Point2 b, IReadOnlyCollection<string>? hiddenLayers = null)
    {
        // At exactly 45° the segment snaps horizontal.
        bool horizontal = Math.Abs(b.X - a.X) >= Math.Abs(b.Y - a.Y);
        var snappedB = horizontal ? new Point2(b.X, a.Y) : new Point2(a.X, b.Y);
        bool snapped = Math.Abs(snappedB.X - b.X) > 1e-9 || Math.Abs(snappedB.Y - b.Y) > 1e-9;
        // This check uses the snapped B, so points that coincide after snapping are rejected.
        if (Math.Abs(snappedB.X - a.X) < 1e-6 && Math.Abs(snappedB.Y - a.Y) < 1e-6)
            throw new ArgumentException("The two points are the same: drag from A to B.");

        // The first visible metal layer with a shape under either end of the segment.
        var visible = model.MetalLayers
            .Where(l => hiddenLayers is null || !hiddenLayers.Contains(l.Name))
            .OrderBy(l => l.MetalIndex)
            .ToList();
        // If there are no metal layers at all, First throws.
        string layer = visible.FirstOrDefault(l => model.On(l.Name)
                .Any(s => Inside(s.Polygon, a) || Inside(s.Polygon, snappedB)))?.Name
            // No hit: the first visible metal, else the first one.
            ?? visible.FirstOrDefault()?.Name ?? model.MetalLayers.First().Name;

        // Adding 0 turns -0 into 0, so "-0" is never written. Invariant culture keeps a dot as the
        // decimal point.
        static string N(double v) => (Math.Round(v, 4) + 0d).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        var p = project.Clone();
        p.Feeds.Insert(0, new FeedDef
        {
            Name = ProbeName,
            Mode = FeedMode.InPlane,
            Layer = layer,
            X = N(a.X),
            Y = N(a.Y),
            X2 = N(snappedB.X),
            Y2 = N(snappedB.Y),
            Impedance = "50",
        });
        // Only the port results are needed: no far field, current distribution or wave field.
        p.Simulation.ExcitedFeed = ProbeName;
        p.Simulation.FarField = false;
        p.Simulation.CurrentDistribution = false;
        p.Simulation.WaveField = false;
        return new ImpedanceProbe(p, a, snappedB, layer, snapped);
    }

    /// <summary>Runs the probe through the given simulator with the preset applied and the
    /// field outputs switched off.</summary>
    public static async Task<OpenEms.PortResults> RunAsync(ImpedanceProbe probe,
        TuneSimulator simulate, string dir, Action<SimulationSettings>? preset,
        IProgress<OpenEms.SimulationProgress>? progress, CancellationToken ct)
    {
        var p = probe.Project;
        // The preset goes first so it cannot switch the field outputs back on. It changes the
        // probe's own project in place.
        preset?.Invoke(p.Simulation);
        p.Simulation.FarField = false;
        p.Simulation.CurrentDistribution = false;
        p.Simulation.WaveField = false;
        var result = GeometryBuilder.Build(p);
        if (!result.Success) throw new InvalidOperationException(
            "The model with the probe port has errors: " + string.Join("; ", result.Errors.Take(3)));
        var run = await simulate(p, 1, result.Model, p.Simulation, dir, progress, ct);
        return run.Results;
    }

    /// <summary>What a reactance stands for at the given frequency. A positive 'X' is an
    /// inductive reactance, a negative one capacitive.</summary>
    public static string Equivalent(double xOhm, double hz)
    {
        double omega = 2.0 * Math.PI * hz;
        // A zero or negative frequency is also reported as resistive, which avoids dividing by
        // zero.
        if (Math.Abs(xOhm) < 1e-9 || hz <= 0) return "purely resistive";
        return xOhm > 0
            ? $"inductive, L = {xOhm / omega * 1e9:0.###} nH"
            : $"capacitive, C = {-1 / (omega * xOhm) * 1e12:0.###} pF";
    }

    /// <summary>The inductance of a round straight wire, nH, from its length and radius in mm.</summary>
    public static double WireInductanceNh(double lengthMm, double radiusMm = 0.1)
    {
        if (lengthMm <= 0) return 0;
        // 0.2 nH per mm times (ln(2l/r) - 0.75). A 10 mm wire of 0.1 mm radius gives 2 × (ln 200 -
        // 0.75) ≈ 9.1 nH.
        return 0.2 * lengthMm * (Math.Log(2 * lengthMm / radiusMm) - 0.75);
    }

    private static bool Inside(IReadOnlyList<Point2> poly, Point2 p)
    {
        bool inside = false;
        // Even-odd ray cast: each crossed edge toggles the result. A point lying exactly on an
        // edge may land either way.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        return inside;
    }
}
