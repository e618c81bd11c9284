/*
 * Drives tool windows headlessly on the UI thread through Ui.Run and checks what they show or hand
 * back. The cases cover the polar chart's dB-to-radius mapping and tooltip, the range banner's
 * link to transmit power, and ground contacts placed on copper. They also cover shape parameters
 * and links between touching shapes, and the room view's receiver polarisation surviving a close
 * and reopen. Controls are found by type, caption or starting value through First and Click, so
 * changing a caption or a default value breaks these lookups.
 */
using System.Numerics;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using ScottPlot;

namespace AntennaDesigner.Tests;

public class ToolWindowTests
{
    [Fact]
    public void PolarChartPlacesAKnownCutOnTheDbRings() => Ui.Run(() =>
    {
        // The three series per angle are total, vertical (θ) and horizontal (φ), as the tip for
        // index 1 reads back: -10, -20 and -10 dBi.
        var cut = new PatternCut(PatternPlane.ZeroPhi, [0, 90, 180, 270], [0, -10, -40, -50], [-3, -20, -45, -50], [-6, -10, -60, -60]);
        var (_, horizontal, total) = Charts.PolarChart.Draw(new Plot(), cut, 0);
        // θ 0 at the top at the top level, θ 90 a quarter in from the rim, 40 dB down at the centre.
        var points = total.Data.GetScatterPoints().Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))).ToList();
        // Radius is 1 + dB/40, clamped at zero. 0 dB gives 1 at the top, -10 gives 0.75 to the
        // right at θ 90, and -40 and -50 both land on the centre. The fifth point repeats the
        // first to close the curve.
        Assert.Equal([(0, 1), (0.75, 0), (0, 0), (0, 0), (0, 1)], points);
        // The horizontal series starts at -6 dB, so its θ 0 point sits at 1 - 6/40 = 0.85 on the
        // upward axis.
        Assert.Equal(0.85, horizontal.Data.GetScatterPoints()[0].Y, 6);
        Assert.Equal("θ 90°\nTotal -10.0 dBi\nVertical (θ) -20.0 dBi\nHorizontal (φ) -10.0 dBi", Charts.PolarChart.Tip(cut, 1));
    });

    [Fact]
    public void RangeFollowsTheTransmitPower() => Ui.Run(() =>
    {
        var w = new RangeWindow(null, 1, null, "Monopole", new AppSettings(), RangeTool.Range);
        w.Show();
        var banner = w.First<TextBlock>(t => t.Text?.StartsWith("Range over smooth ground: ") == true);
        var before = banner.Text;
        // The box that starts at 14 is taken as the transmit power; dropping it to -30 must
        // rewrite the banner while keeping its prefix.
        w.First<NumericUpDown>(n => n.Value == 14).Value = -30;
        Assert.StartsWith("Range over smooth ground: ", banner.Text);
        Assert.NotEqual(before, banner.Text);
    });

    [Fact]
    public void GroundFindsContactsOnTheCopperAroundAVolume() => Ui.Run(() =>
    {
        IReadOnlyList<Point2> pour = [new(0, 0), new(20, 0), new(20, 20), new(0, 20)];
        // The pour covers 0 to 20 on both axes and the volume 5 to 15, so contacts around the
        // volume can all fall on copper; four are expected.
        var w = new GroundWindow("Can", new Bounds(5, 5, 15, 15), [pour], "Top", false, [], [], GeometryView.LayerStyle(0, 2));
        w.Show();
        Assert.Equal(4, w.Posts.Count);
        Assert.All(w.Posts, p => Assert.True(w.OnCopper(p)));
        w.Click("Add the grounds");
        Assert.True(w.Applied);
    });

    [Fact]
    public void ShapeParametersNameTheFieldsAndLinkTouchingShapes() => Ui.Run(() =>
    {
        var project = Samples.Monopole();
        var arm = project.Shapes.First(s => s.Name == "Arm");
        // The arm runs from y 19 to 37; the cap sits on its end.
        var cap = new ShapeDef { Name = "Cap", Kind = ShapeKind.Rectangle, Layer = "Top", X = "15", Y = "38", Length = "6", Width = "2" };
        project.Shapes.Add(cap);
        // The cap spans y 37 to 39, so its lower edge meets the arm's end at 37. The single link
        // expected ties the cap to the arm along y (AlongX false) with sign 1.
        var w = new ShapeParametersWindow(project, [arm, cap]);
        w.Show();
        w.Click("OK");
        // Parameters are named after the shape and field joined by an underscore, and take the
        // field's current text as their value.
        Assert.Contains(w.Result, p => p.Name == "Cap_Length" && p.Value == "6");
        var link = Assert.Single(w.Links);
        Assert.Equal((cap, arm, false, 1), (link.Shape, link.To, link.AlongX, link.Sign));
    });

    [Fact]
    public void RoomViewComputesAndKeepsTheChosenReceiverPolarisation() => Ui.Run(() =>
    {
        // An upright dipole's pattern with a horizontal part as strong as 0.7 of its vertical one.
        double[] theta = [.. Enumerable.Range(0, 19).Select(i => i * 10.0)], phi = [.. Enumerable.Range(0, 36).Select(i => i * 10.0)];
        var (eTheta, ePhi) = (new Complex[19, 36], new Complex[19, 36]);
        for (int i = 0; i < 19; i++)
            for (int j = 0; j < 36; j++) (eTheta[i, j], ePhi[i, j]) = (Math.Sin(theta[i] * Math.PI / 180), 0.7 * Math.Sin(theta[i] * Math.PI / 180));
        var far = new FarFieldResult { FrequencyHz = 2.4e9, ThetaDeg = theta, PhiDeg = phi, ETheta = eTheta, EPhi = ePhi, Efficiency = 1 };
        RoomViewSettings? saved = null;
        var w = new RoomViewWindow(far, 1, "Dipole");
        // The settings delivered on close are passed to a second window below, to check that the
        // choice is restored.
        w.SettingsClosed += s => saved = s;
        w.Show();
        string? Summary(Window v) => v.First<TextBlock>(t => t.Text?.StartsWith("Slice at") == true).Text;
        // The list sits in the Radio button's flyout.
        ComboBox Polarisation(Window v) => v.GetLogicalDescendants().OfType<Button>().Select(b => b.Flyout).OfType<Flyout>().Select(f => f.Content).OfType<ILogical>()
            .SelectMany(p => p.GetLogicalDescendants()).OfType<ComboBox>().First(c => c.ItemsSource is string[] items && items.Contains("Vertical"));
        var any = Summary(w);
        Polarisation(w).SelectedItem = "Vertical";
        var vertical = Summary(w);
        Assert.NotEqual(any, vertical);
        w.Close();
        // This relies on SettingsClosed having fired by the time Close returns.
        Assert.Equal(RxPolarisation.Vertical, saved!.RxPolarisation);
        var again = new RoomViewWindow(far, 1, "Dipole", saved: saved);
        again.Show();
        // A window built from the saved settings must show the same choice and the same summary
        // text as the first window after the change.
        Assert.Equal(("Vertical", vertical), (Polarisation(again).SelectedItem, Summary(again)));
    });
}
