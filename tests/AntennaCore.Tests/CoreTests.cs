/*
 * Tests of the core library: one builds the sample monopole, meshes it and writes its openEMS
 * model, and the rest check single rules, namely expression evaluation, saving and reloading
 * stored results, the design validator, link-range figures, trace impedance, polygon triangulation
 * and rounded meanders. Each test starts from a fresh Samples.Monopole() project and changes only
 * what it needs, so tests share no state.
 */
using System.Numerics;
using AntennaCore.Analysis;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Propagation;

namespace AntennaCore.Tests;

public class CoreTests
{
    [Fact]
    public void ProjectBuildsMeshesAndWritesItsModel()
    {
        // The joined build errors become the assertion message, so a failed build shows its
        // reasons.
        var built = GeometryBuilder.Build(Samples.Monopole());
        Assert.True(built.Success, string.Join("; ", built.Errors));
        var model = built.Model!;
        var mesh = MeshGenerator.Generate(model, new AntennaProject().Simulation);
        Assert.True(mesh.CellCount > 1000);
        // Each mesh axis must be strictly increasing: zipping the array with itself shifted by one
        // compares every neighbouring pair.
        Assert.All(new[] { mesh.X, mesh.Y, mesh.Z }, a => Assert.True(a.Zip(a.Skip(1)).All(q => q.Second > q.First)));
        var xml = OpenEmsModelWriter.Build(model, mesh, new AntennaProject().Simulation).ToString();
        Assert.Contains("port_ut_1", xml);
        Assert.Contains("port_it_1", xml);
        Assert.Contains("nf2ff_E_xmin", xml);
    }
}

public class RuleTests
{
    [Fact]
    public void ExpressionsEvaluateAndRefuseUnknownNames()
    {
        // With a = 2, b evaluates to 2 * 3 + 1 = 7; c and d refer only to each other, which is
        // what makes Get("c") throw.
        var scope = new ParameterScope(new Dictionary<string, string> { ["a"] = "2", ["b"] = "a * 3 + 1", ["c"] = "d", ["d"] = "c" });
        Assert.Equal(7, scope.Eval("b"));
        Assert.Throws<ExpressionException>(() => scope.Eval("nope + 1"));
        Assert.Throws<ExpressionException>(() => scope.Eval("atan2(1)"));
        Assert.Throws<ExpressionException>(() => scope.Get("c"));
        var broken = Samples.Monopole();
        // The width now names an unknown parameter, and the build must report that name among its
        // errors.
        broken.Shapes[2].Width = "arm + missing";
        Assert.Contains(GeometryBuilder.Build(broken).Errors, e => e.Contains("missing"));
    }

    [Fact]
    public void StoredResultsRoundTripAndDamagedOnesAreRefused()
    {
        var port = new PortResults { FrequencyHz = [2e9, 3e9], Zin = [new(40, 5), new(55, -8)], Z0 = 50,
            Coupling = [new PortCoupling("Feed2", [new(0.1, 0), new(0.2, 0.1)])] };
        var far = new FarFieldResult { FrequencyHz = 2.4e9, ThetaDeg = [0, 90, 180], PhiDeg = [0, 180],
            ETheta = new Complex[3, 2] { { 1, 1 }, { 2, new(0, 2) }, { 1, 1 } }, EPhi = new Complex[3, 2], DirectivityDbi = 3, Efficiency = 0.8 };
        var p = Samples.Monopole();
        // The design hash stored here is compared after reloading and must differ once a hole is
        // added.
        p.Results = StoredResults.Capture(port, far, null, null, "series L 4.7 nH; shunt C 1.2 pF", p.DesignHash(), new DateTime(2026, 1, 2));
        var path = Path.GetTempFileName();
        p.Save(path);
        var back = AntennaProject.Load(path).Results!;
        File.Delete(path);
        var r = back.Port!.ToResults();
        Assert.Equal(port.FrequencyHz, r.FrequencyHz);
        Assert.Equal(port.Zin, r.Zin);
        Assert.Equal(port.Coupling[0].S, r.Coupling[0].S);
        Assert.Equal(6.0206, back.FarField!.ToResult().PeakGain().GainDbi, 3);
        Assert.Equal(p.DesignHash(), back.DesignHash);
        p.Holes.Add(new HoleDef { X = "5", Y = "5" });
        Assert.NotEqual(back.DesignHash, p.DesignHash());
        Assert.Equal("series L 4.7 nH; shunt C 1.2 pF", MatchingNetwork.Parse(back.Matching!).ToString());
        // With nothing to store, Capture returns null rather than an empty record.
        Assert.Null(StoredResults.Capture(null, null, null, null, "", "", default));

        // One packed value against two frequencies must be refused as damaged data, not read
        // short.
        back.Port.ZinReal = StoredResults.Pack([1.0]);
        Assert.Throws<InvalidDataException>(() => back.Port.ToResults());
        back.FarField!.EPhiReal = "not base64!";
        Assert.Throws<InvalidDataException>(() => back.FarField.ToResult());
        Assert.Throws<FormatException>(() => MatchingNetwork.Parse("series R 5 ohm"));
    }

    [Fact]
    public void ValidatorFlagsAFeedOffTheCopper()
    {
        var good = DesignValidator.Check(Samples.Monopole());
        Assert.DoesNotContain(good, c => c.Status == CheckStatus.Fail);
        var p = Samples.Monopole();
        p.Shapes.RemoveAt(0);
        Assert.Contains(DesignValidator.Check(p), c => c.Test == "Check Board Shape" && c.Status == CheckStatus.Fail);
    }

    [Fact]
    public void LinkRangeFigures()
    {
        // Free-space loss is 20·log10(1000) + 20·log10(2.4e9) − 147.55 = 60 + 187.60 − 147.55 =
        // 100.05 dB.
        Assert.Equal(100.05, LinkRange.FreeSpaceDb(1000, 2.4e9), 2);
        // 120 dB of free-space loss at 2.4 GHz is reached at 10 km.
        Assert.InRange(LinkRange.MaxRange(d => LinkRange.FreeSpaceDb(d, 2.4e9), 120), 9.9e3, 10.0e3);
        // At the same distance, frequency and antenna heights, the open-area Hata loss must be
        // below the large-city one.
        Assert.True(LinkRange.HataDb(5e3, 868e6, 30, 1.5, HataArea.Open) < LinkRange.HataDb(5e3, 868e6, 30, 1.5, HataArea.LargeCity));
    }

    [Fact]
    public void TraceImpedanceOfAMicrostrip()
    {
        var p = Samples.Monopole();
        p.Shapes.Add(new ShapeDef { Name = "Line", Kind = ShapeKind.Rectangle, Layer = "Top", X = "5.75", Y = "9", Length = "1.5", Width = "12" });
        // A point inside the added rectangle must be found as a microstrip whose impedance agrees,
        // to one decimal, with TraceImpedance.Microstrip called with those figures.
        var (result, error) = TraceImpedance.At(GeometryBuilder.Build(p).Model!, new Point2(5.75, 9));
        Assert.Null(error);
        Assert.Equal(LineKind.Microstrip, result!.Kind);
        Assert.Equal(TraceImpedance.Microstrip(1.5, 0.8, 4.5).Z0, result.Z0, 1);
        Assert.InRange(result.Z0, 45, 60);
    }

    [Fact]
    public void PolygonWithAHoleTriangulatesToItsArea()
    {
        // Vertices 0 to 3 are the 10 by 10 outline and vertices 4 to 7, starting at the hole index
        // 4, a 4 by 4 hole, so the triangles must cover 100 − 16 = 84.
        double[] xy = [0, 0, 10, 0, 10, 10, 0, 10, 3, 3, 3, 7, 7, 7, 7, 3];
        var t = Earcut.Triangulate(xy, [4]);
        double area = 0;
        for (int k = 0; k < t.Count; k += 3)
        {
            int a = t[k], b = t[k + 1], c = t[k + 2];
            // Each triangle's area is half the absolute cross product of two of its edges.
            area += Math.Abs((xy[2 * b] - xy[2 * a]) * (xy[2 * c + 1] - xy[2 * a + 1]) - (xy[2 * b + 1] - xy[2 * a + 1]) * (xy[2 * c] - xy[2 * a])) / 2;
        }
        Assert.Equal(84, area, 6);
        // A simple polygon of six vertices yields 6 − 2 = 4 triangles, of three indices each.
        Assert.Equal(4 * 3, Earcut.Triangulate([0, 0, 4, 0, 4, 4, 2, 1, 0, 4, 0, 2], []).Count);
    }

    [Fact]
    public void RoundedMeanderKeepsTheStraightOnesExtent()
    {
        // Builds the sample with a three-fold meander of the given corner radius and returns the
        // bounds of its pieces, those named "M[…", with their total area from Clipper.
        Bounds Built(string radius, out double area)
        {
            var p = Samples.Monopole();
            p.Shapes.Add(new ShapeDef { Name = "M", Kind = ShapeKind.Meander, Layer = "Top", X = "2", Y = "25", Pitch = "3", Length = "8", Width = "1", Folds = "3", Radius = radius });
            var built = GeometryBuilder.Build(p);
            Assert.True(built.Success, string.Join("; ", built.Errors));
            var pieces = built.Model!.Shapes.Where(s => s.Name.StartsWith("M[")).ToList();
            area = pieces.Sum(s => Math.Abs(Clipper2Lib.Clipper.Area(new Clipper2Lib.PathD(s.Polygon.Select(q => new Clipper2Lib.PointD(q.X, q.Y))))));
            return Bounds.Of(pieces.SelectMany(s => s.Polygon).ToList());
        }
        var square = Built("0", out _);
        var round = Built("1", out double roundArea);
        // Rounding the corners must leave the meander's left edge and top edge where the
        // square-cornered one has them.
        Assert.Equal(square.MinX, round.MinX, 3);
        Assert.Equal(square.MaxY, round.MaxY, 3);
        // Three runs of 3 mm and three legs of 8 mm, 1 mm wide, less a little at the rounded corners.
        Assert.InRange(roundArea, 30, 34);
    }
}
