/*
 * Checks designer-only core logic on small made-up inputs: shapes turned into named parameters and
 * back, box arrangement offsets, matching and ratings on a synthetic series RLC sweep, building
 * lookup through a locally hosted map service, and terrain diffraction. Outlines fingerprints the
 * built geometry so a rewritten project can be compared with its original.
 */
using System.Numerics;
using AntennaCore.Analysis;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Terrain;

namespace AntennaCore.Tests;

/// <summary>The core classes that only the designer calls.</summary>
public class DesignerCoreTests
{
    /// <summary>
    /// Builds the project, failing on any error, and joins every polygon vertex at three decimals;
    /// equal strings mean equal outlines to that rounding.
    /// </summary>
    static string Outlines(AntennaProject p)
    {
        var r = GeometryBuilder.Build(p);
        Assert.Empty(r.Errors);
        return string.Join(" ", r.Model!.Shapes.SelectMany(s => s.Polygon).Select(q => $"{q.X:0.###},{q.Y:0.###}"));
    }

    [Fact]
    public void ParametersFromShapesRebuildTheSameGeometry()
    {
        var p = AntennaProject.CreateDefault();
        Assert.Single(GeometryBuilder.Build(p).Model!.Feeds);
        var (ground, arm) = (p.Shapes[1], p.Shapes[2]);
        string before = Outlines(p);
        List<ShapeLink> links = [new(arm, ground, false, 1, 1)];
        var made = ShapeParameters.Propose(p, [ground, arm], Enum.GetValues<ShapeDimension>().ToHashSet(), links);
        Assert.DoesNotContain(made, m => m.Shape == arm && m.Field == "Y");
        // Two parameters sharing one name must make Check report a problem; giving one a distinct
        // name clears it.
        made[1].Name = made[0].Name;
        Assert.NotNull(ShapeParameters.Check(p, made));
        made[1].Name = "gy";
        Assert.Null(ShapeParameters.Check(p, made));
        ShapeParameters.Apply(p, made, links);
        // The arm, linked to the ground, gets no Y parameter of its own but an expression on
        // Ground.Top and its own size and rotation; the outlines still match the original.
        Assert.Equal(("gy", "Ground.Top + (abs(Arm_Length/2*sind(Arm_Rotation)) + abs(Arm_Width/2*cosd(Arm_Rotation))) + 1"), (ground.Y, arm.Y));
        Assert.Equal(before, Outlines(p));
    }

    [Fact]
    public void AlignJoinAndSpreadMoveBoxes()
    {
        Bounds a = new(0, 0, 10, 10), b = new(12, 2, 14, 6), c = new(30, 0, 40, 4);
        // Box a spans x 0–10 and b spans 12–14, so Join moves b by -2 to close the gap; Align Top
        // moves b by +4 so its top at 6 meets a's top at 10.
        Assert.Equal((-2.0, 0.0), Arrange.Join(a, b));
        Assert.Equal((0.0, 4.0), Arrange.Align(AlignKind.Top, a, b));
        // Sorted by x, the boxes are a, b and c spanning 0–40 with 18 free; two equal gaps of 9
        // put b at 19, a move of 7, and the results keep the input order c, b, a.
        Assert.Equal([(0.0, 0.0), (7.0, 0.0), (0.0, 0.0)], Arrange.Spread([(c, c), (b, b), (a, a)], true));
    }

    /// <summary>
    /// Builds 101 points from 2 to 3 GHz in 10 MHz steps, so index 50 is 2.5 GHz; c = 0 leaves the
    /// capacitor out.
    /// </summary>
    static PortResults Series(double r, double l, double c) => new()
    {
        FrequencyHz = [.. Enumerable.Range(0, 101).Select(k => 2e9 + 1e7 * k)],
        Zin = [.. Enumerable.Range(0, 101).Select(k => 2 * Math.PI * (2e9 + 1e7 * k)).Select(w => new Complex(r, w * l - (c > 0 ? 1 / (w * c) : 0)))],
        Z0 = 50,
    };

    [Fact]
    public void ImpedanceAtAFrequencyAndAMatchThatLowersS11()
    {
        var r = Series(15, 2e-9, 0);
        Assert.Equal(2 * Math.PI * 2.455e9 * 2e-9, AutoMatch.ImpedanceAt(r, 2.455e9).Imaginary, 9);
        var best = AutoMatch.Propose(r, 2.5e9)[0];
        Assert.True(best.S11dB < -10 && r.S11dB[50] > -4);
        Assert.Equal(best.S11dB, best.Network.Apply(r).S11dB[50], 6);
    }

    [Fact]
    public void PerformanceReportRatesKnownResults()
    {
        var far = new FarFieldResult { ThetaDeg = [90], PhiDeg = [0], ETheta = new Complex[,] { { 1 } }, EPhi = new Complex[1, 1], Efficiency = 0.5 };
        // C = 1/(ω²L) at 2.45 GHz cancels the 10 nH there, leaving 50 Ω on a 50 Ω line.
        var report = PerformanceReport.Compute(Series(50, 10e-9, 1 / (Math.Pow(2 * Math.PI * 2.45e9, 2) * 10e-9)), far, 2.45e9, true);
        Assert.Equal([Rating.Good, Rating.Good, Rating.Good, Rating.Fair, Rating.Good], report.Figures.Select(f => f.Rating));
        Assert.Equal(Rating.Fair, report.Overall);
        Assert.InRange(report.Band!.Value.HighHz - report.Band.Value.LowHz, 5e8, 5.5e8);
    }

    [Fact]
    public void BuildingsInABoxFromTheStandInAndNoneWithoutIt()
    {
        var server = Samples.StartServices();
        Environment.SetEnvironmentVariable("SELROREN_OSM", server.Urls.First());
        var set = OsmBuildings.InBox(51.9999, 4.9999, 52.0003, 5.0012)!;
        Assert.Equal((3, 1, 12.0), (set.Items.Count, set.Assumed, set.HeightAt(52.0001, 5.0001, [])));
        server.StopAsync().Wait();
        // With the service stopped, the lookup gives null rather than throwing.
        Assert.Null(OsmBuildings.InBox(51.9999, 4.9999, 52.0003, 5.0012));
    }

    [Fact]
    public void APathOverAHillHasAFiniteDiffractionLoss()
    {
        // A 20 m hill a third of the way along a 342 m path whose ground rises 15 m, both antennas 2 m up.
        var profile = TerrainPath.Profile((lat, lon) => 20 * Math.Exp(-Math.Pow((lon - 5.0015) / 0.0008, 2)) + 3000 * (lon - 5), 52, 5, 52, 5.005, 10);
        var r = TerrainPath.Analyse(profile, 2, 2, 868e6);
        Assert.False(r.LineOfSight);
        Assert.InRange(r.DiffractionDb, 30, 45);
    }
}
