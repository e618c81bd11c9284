using Clipper2Lib;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Analysis;

/// <summary>One row of the pre flight report. <paramref name="Message"/> is plain text; on a fail it tells a new user what to look at first</summary>
public sealed record DesignCheck(string Test, CheckStatus Status, string Message);

/// <summary>
/// Checks a design before a run: that the parameters resolve, the board exists and holds the copper, that any feed lands on copper, and that a mesh can be made.
/// It reuses the geometry and meshing code, so it fails here rather than minutes into a simulation.
/// </summary>
public static class DesignValidator
{
    /// <summary>Runs every check and returns one line each, in order. <paramref name="found"/> is called as each line is decided, so the caller can show it before the slower checks have run</summary>
    public static List<DesignCheck> Check(AntennaProject project, Action<string>? step = null, Action<DesignCheck>? found = null)
    {
        var results = new List<DesignCheck>();
        // Every line goes both into results and to found, in the same order.
        var report = new Reporter(results, found);

        step?.Invoke("Building the geometry");

        // the parameter checks reuse the message GeometryBuilder already makes, so the wording and the test stay in one place
        var built = GeometryBuilder.Build(project);
        // A copy, because each check below takes its own messages out of this list with Mine. The
        // order of the checks decides which check claims a message that two tests would match, and
        // whatever no check claims is reported at the end as Check Model.
        var errors = built.Errors.ToList();
        var m = built.Model;

        // 1. the board outline exists and every piece of copper sits on or over it
        var boardProblems = Mine(errors, e => e.Contains("'Board'") || e.Contains("board outline"));
        if (m is null)
        {
            report.Add(new("Check Board Shape", CheckStatus.Fail, "The design cannot be drawn"));
        }
        else if (boardProblems.Count > 0)
        {
            report.Add(new("Check Board Shape", CheckStatus.Fail, Any(boardProblems)));
        }
        else if (!m.On("Board").Any())
        {
            report.Add(new("Check Board Shape", CheckStatus.Fail, "No board outline: add a shape on the Board layer"));
        }
        else if (Tuning.BoardFit.OffBoard(m) is { } off)
        {
            report.Add(new("Check Board Shape", CheckStatus.Warning, $"Copper off the board: {off}"));
        }
        else
        {
            var area = Bounds.Of(m.On("Board").SelectMany(s => s.Polygon).ToList());
            report.Add(new("Check Board Shape", CheckStatus.Pass, $"Board {area.Width:0.##} × {area.Height:0.##} mm, all the copper on it"));
        }

        // 2. the stack: every layer resolves and every shape sits on a metal layer
        var stackProblems = Mine(errors, e => e.StartsWith("Stackup") || e.Contains("thickness")
            || project.Stackup.Any(l => e.StartsWith(l.Name + " ", StringComparison.Ordinal)));
        var metals = project.Stackup.Count(l => l.Kind == StackKind.Metal);
        if (stackProblems.Count > 0)
            {
            report.Add(new("Check Layers", CheckStatus.Fail, Any(stackProblems)));
            }
        else if (m != null)
        {
            // Each distinct name counts once, and at most three names are shown.
            var dangling = project.AllShapes.Where(s => s.Enabled && s.Kind != ShapeKind.Milling && s.Layer != "Board"
                    && m.Layer(s.Layer) is not { Kind: StackKind.Metal }).Select(s => s.Name).Distinct().ToList();
            report.Add(dangling.Count == 0
                ? new DesignCheck("Check Layers", CheckStatus.Pass, $"{metals} copper layer{(metals == 1 ? "" : "s")}, {m.TotalThickness:0.###} mm thick")
                : new DesignCheck("Check Layers", CheckStatus.Fail, $"{dangling.Count} shape(s) on no metal layer: {string.Join(", ", dangling.Take(3))}"));
        }

        // 3. the feed: the plus end on copper, the ground end on copper, and not through another layer
        step?.Invoke("Checking the feeds");
        var feedProblems = Mine(errors, e => e.StartsWith("No feed") || AnyName(e, project.Feeds.Select(f => f.Name)));
        if (feedProblems.Count > 0)
            {
            report.Add(new("Check Feed", CheckStatus.Fail, Any(feedProblems)));
            }
        else if (m != null && m.Feeds.Count > 0)
        {
            // The midpoint of the sweep in Hz. For example, 2 to 3 GHz gives 2.5e9.
            var centreHz = (project.Simulation.FStartGHz + project.Simulation.FStopGHz) / 2 * 1e9;
            var bad = new List<(CheckStatus, string)>();
            foreach (var ft in m.Feeds)
            {
                // A feed whose geometry cannot be made is skipped and not counted as bad.
                if (AntennaGeometry.Of(m, ft.Name, centreHz, false) is not { } geometry) continue;
                if (geometry.FeedProblem is { } problem)
                    {
                    bad.Add((CheckStatus.Fail, $"{ft.Name}: {problem}"));
                    }
                else if (geometry.GroundEndOpen)
                    {
                    bad.Add((CheckStatus.Fail, $"{ft.Name}: its ground end on {geometry.GroundEndLayer} touches no copper (the port is open)"));
                    }
                else if (geometry.FeedCrosses is { } crossed)
                    {
                    bad.Add((CheckStatus.Fail, $"{ft.Name}: passes through the copper of {crossed}"));
                    }
            }
            report.Add(bad.Count == 0
                ? new DesignCheck("Check Feed", CheckStatus.Pass, m.Feeds.Count == 1 ? $"{m.Feeds[0].Name}: both ends on copper" : $"{m.Feeds.Count} feeds, all on copper")
                : new DesignCheck("Check Feed", bad[0].Item1, bad[0].Item2 + (bad.Count > 1 ? $" (and {bad.Count - 1} more)" : "")));
        }

        // 4. the vias: the end names resolve, and each end is on copper so the via joins something
        step?.Invoke("Checking the vias");
        var viaProblems = Mine(errors, e => AnyName(e, project.AllVias.Select(v => v.Name)));
        if (viaProblems.Count > 0)
            {
            report.Add(new("Check Via", CheckStatus.Fail, Any(viaProblems)));
            }
        else if (m != null)
        {
            // Vias whose lower end sits below z = 0 are left out of both the count and the
            // loose-end test. The 1e-9 slack keeps a via that starts at 0 with rounding error.
            var vias = m.Vias.Where(v => v.Z1 >= -1e-9).ToList();
            var loose = vias.Where(v => !OnCopper(m, v.Position, v.Z1) || !OnCopper(m, v.Position, v.Z2)).Select(v => v.Name).ToList();
            report.Add(vias.Count == 0
                ? new DesignCheck("Check Via", CheckStatus.Pass, "No via")
                : loose.Count == 0
                    ? new DesignCheck("Check Via", CheckStatus.Pass, $"{vias.Count} via{(vias.Count == 1 ? "" : "s")}, each joining copper at both ends")
                    : new DesignCheck("Check Via", CheckStatus.Warning, $"{loose.Count} via(s) with an end on no copper: {string.Join(", ", loose.Take(3))}"));
        }

        // 5. the volumes
        var volumeProblems = Mine(errors, e => AnyName(e, project.Volumes.Select(v => v.Name)));
        if (volumeProblems.Count > 0)
            {
            report.Add(new("Check Volumes", CheckStatus.Fail, Any(volumeProblems)));
            }
        else if (project.Volumes.Count(v => v.Enabled) is var n and > 0)
            {
            report.Add(new("Check Volumes", CheckStatus.Pass, $"{n} volume{(n == 1 ? "" : "s")}"));
            }

        step?.Invoke("Checking the host board");

        // 5b. the host board
        if (project.Host is { Enabled: true } && m != null)
            {
            var hostProblems = Mine(errors, e => e.StartsWith("Host"));
            // This is the lowest non-host metal layer by Z. The host layer is the first host metal
            // layer in list order, and the two must sit at the same Z within 1e-9 and overlap to
            // count as soldered.
            var top = m.MetalLayers.Where(l => !l.Host).OrderBy(l => l.Z).FirstOrDefault();
            var under = m.MetalLayers.FirstOrDefault(l => l.Host);
            // soldered: the bottom copper of the design meets the top copper of the host, on the same face
            var soldered = top is not null && under is not null && Math.Abs(top.Z - under.Z) < 1e-9
                && Clipper.Intersect(Paths(m, top.Name), Paths(m, under.Name), FillRule.NonZero).Count > 0;
            report.Add(hostProblems.Count > 0 ? new DesignCheck("Check Host Board", CheckStatus.Fail, Any(hostProblems))
                : soldered ? new DesignCheck("Check Host Board", CheckStatus.Pass, "Soldered: the bottom copper of the design touches the top copper of the host")
                : new DesignCheck("Check Host Board", CheckStatus.Warning, "Not soldered: no copper of the host touches the bottom copper of the design (check X, Y of the Host row)"));
            }

        // anything left over is reported as it stands
        if (errors.Count > 0)
            {
            // Anything no earlier check claimed lands here, even when the model could not be
            // built.
            report.Add(new("Check Model", CheckStatus.Fail, Any(errors)));
            }

        // 6. a mesh can be made, and roughly how heavy it is
        if (m != null && built.Success)
        {
            // The mesh is tried only when the build reported success, since meshing a failed model
            // would only repeat its errors.
            step?.Invoke("Making the mesh");
            try
            {
                var mesh = MeshGenerator.Generate(m, project.Simulation);
                var cells = mesh.CellCount / 1e6;
                // Above 50 million cells gives a warning. For example, 62,000,000 cells shows as
                // 62 M.
                report.Add(cells > 50
                    ? new("Check Mesh", CheckStatus.Warning, $"{cells:0.#} M cells: a long run; the Fast or Standard preset first")
                    : new("Check Mesh", CheckStatus.Pass, $"{mesh.X.Length} × {mesh.Y.Length} × {mesh.Z.Length} = {cells:0.##} M cells, smallest {mesh.MinCell:0.###} mm"));
            }
            catch (Exception ex)
            {
                // A meshing exception becomes a failed line rather than ending the whole check.
                report.Add(new("Check Mesh", CheckStatus.Fail, ex.Message));
            }
        }

        return results;
    }

    private sealed class Reporter
    {
        private readonly List<DesignCheck> list;
        private readonly Action<DesignCheck>? found;

        /// <summary>Collects the report and notifies the caller as each line is decided</summary>
        public Reporter(List<DesignCheck> list, Action<DesignCheck>? found) { this.list = list; this.found = found; }

        /// <summary>Adds one line</summary>
        public void Add(DesignCheck check) { list.Add(check); found?.Invoke(check); }
    }

    /// <summary>
    /// The union merges overlapping shapes on one layer, so the intersect below sees a single
    /// outline per layer.
    /// </summary>
    private static PathsD Paths(EvaluatedModel m, string layer) =>
        Clipper.Union(new PathsD(m.On(layer).Select(s => new PathD(s.Polygon.Select(p => new PointD(p.X, p.Y))))), FillRule.NonZero);

    /// <summary>Whether a point at height <paramref name="z"/> lies inside copper on a metal layer at that height, a small rim of slack leaving a point exactly on an edge inside it</summary>
    private static bool OnCopper(EvaluatedModel m, Point2 p, double z)
    {
        // Only metal layers at the point's height, within 1e-9, are searched.
        foreach (var l in m.MetalLayers.Where(l => Math.Abs(l.Z - z) < 1e-9))
        {
            foreach (var s in m.On(l.Name))
            {
                var b = s.Bounds;
                // The box test uses the same 0.01 slack as the inflate, so a point on an edge is
                // not dropped before the exact test.
                if (p.X < b.MinX - 0.01 || p.X > b.MaxX + 0.01 || p.Y < b.MinY - 0.01 || p.Y > b.MaxY + 0.01) continue;
                var ring = new PathsD { new PathD(s.Polygon.Select(q => new PointD(q.X, q.Y))) };
                // The 0.01 grow lets a point exactly on the outline count as inside; 2 is the
                // miter limit, which caps how far sharp corners spike.
                var grown = Clipper.InflatePaths(ring, 0.01, JoinType.Miter, EndType.Polygon, 2);
                // A point on the grown edge counts as on copper.
                if (grown.Any(pp => Clipper.PointInPolygon(new PointD(p.X, p.Y), pp) != PointInPolygonResult.IsOutside)) return true;
            }
        }
        return false;
    }

    /// <summary>Returns the messages the given test claims and removes them from the list</summary>
    private static List<string> Mine(List<string> errors, Func<string, bool> belongs)
    {
        var mine = errors.Where(belongs).ToList();
        // Removes every copy of a claimed message, so a message that appears twice is claimed once
        // per copy and is never reported again by a later check.
        errors.RemoveAll(mine.Contains);
        return mine;
    }

    /// <summary>The message a failing check reports, with the count kept short if several were found</summary>
    internal static string Any(List<string> e) => e.Count == 1 ? e[0] : $"{e[0]} (and {e.Count - 1} more)";

    /// <summary>True when the message starts with one of the given names</summary>
    internal static bool AnyName(string e, IEnumerable<string> names) =>
        names.Any(n => !string.IsNullOrWhiteSpace(n) && e.StartsWith(n.Trim(), StringComparison.Ordinal));
}
