/*
 * Opens designer dialogs and tool windows headlessly, fills their controls as a user would, and
 * checks both what they display and what they hand back. Dialogs opened with ShowDialog need an
 * owner that is already shown. Their result arrives through the awaited task: true after OK or
 * Import, anything but true after Cancel. Expected values are often computed with the same core
 * routines the windows use, such as DesignValidator, MeshSlice and TraceImpedance, so the display
 * is checked against that computation rather than fixed numbers. The report and advisor cases
 * build port results shaped to force one rating or piece of advice.
 */
using System.Numerics;
using AntennaCore.Analysis;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace AntennaDesigner.Tests;

public class WindowTests
{
    [Fact]
    public void PolygonPointsInsertsAHalfwayPointAndWritesThePoints() => Ui.Run(() =>
    {
        // The third point has an expression coordinate and must pass through unchanged. With
        // nothing else chosen, + puts the halfway point 5, 0 between the first two points.
        var w = new PolygonPointsWindow("Patch", "0, 0; 10, 0; W, 4");
        w.Show();
        w.Click("+");
        w.Click("OK");
        Assert.Equal("0, 0; 5, 0; 10, 0; W, 4", w.Result);
    });

    [Fact]
    public void ValidateListsTheChecksAndSumsThemUp() => Ui.Run(async () =>
    {
        var project = Samples.Monopole();
        // The window gets a factory for a check routine that takes a step callback and a found
        // callback; here it is wired to DesignValidator.Check on the sample project.
        var w = new ValidateWindow(() => (step, found) => DesignValidator.Check(project, step, found));
        w.Show();
        var again = w.First<Button>(b => b.Content as string == "Check again");
        // Check again becoming enabled is taken as the sign that the checks have finished.
        await Ui.Until(() => again.IsEnabled);
        var expected = DesignValidator.Check(project);
        // Every check the validator returns when run directly must appear as a text block with its
        // Test text.
        Assert.All(expected, c => w.First<TextBlock>(t => t.Text == c.Test));
        // The summary line, found by containing "test", must mention tests or passes.
        Assert.Matches("test|pass", w.First<TextBlock>(t => t.Text?.Contains("test") == true).Text!);
    });

    [Fact]
    public void MeshSliceCutsTheMesh() => Ui.Run(() =>
    {
        var model = Fixtures.Model();
        var mesh = MeshGenerator.Generate(model, new AntennaProject().Simulation);
        // The window gets a function for the model and mesh, not fixed values; the slice is across
        // X at 15.
        var w = new MeshSliceWindow(() => (model, mesh), 'X', 15);
        w.Show();
        var slice = MeshSlice.Cut(model, mesh, 'X', 15);
        // A cut across X leaves y and z, so the header counts the slice's U lines as y lines.
        w.First<TextBlock>(t => t.Text?.StartsWith($"{slice.U.Length} y lines × {slice.Z.Length} z lines") == true);
    });

    [Fact]
    public void TraceImpedanceShowsTheLinesZ0() => Ui.Run(() =>
    {
        var (result, _) = TraceImpedance.At(Fixtures.Model(), new Point2(15, 30));
        var w = new TraceImpedanceWindow();
        w.Show();
        w.Show(result!);
        // Z0 is shown with at most one decimal, so 49.96 would read 50.
        w.First<TextBlock>(t => t.Text == $"Z0 ≈ {result!.Z0:0.#} Ω");
    });

    [Fact]
    public void RfCalculatorConvertsReturnLossAndFillsTheBoardPermittivity() => Ui.Run(() =>
    {
        var w = new RfCalculatorWindow(() => 4.4);
        w.Show();
        var boxes = w.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "20";
        // Return loss 20 dB gives |Γ| = 10^(-20/20) = 0.1, and VSWR = 1.1 / 0.9 = 1.222.
        Assert.Equal("1.222", boxes[1].Text);
        w.Click("From board");
        // After From board pulls 4.4 from the supplied function, some box must read 2.7.
        Assert.Contains(boxes, b => b.Text == "2.7");
    });

    [Fact]
    public void LayerMapPutsTheImportedCopperOnTheDesignsLayers() => Ui.Run(async () =>
    {
        var imported = new AntennaProject();
        imported.Stackup.Clear();
        imported.Shapes.Add(new ShapeDef { Name = "a", Layer = "F.Cu" });
        imported.Shapes.Add(new ShapeDef { Name = "b", Layer = "B.Cu" });
        var w = new LayerMapWindow(imported, Samples.Monopole(), "board.kicad_pcb");
        var owner = new Window();
        owner.Show();
        // The dialog task is awaited only after the clicks, so the test can drive the window while
        // it is open.
        var shown = w.ShowDialog<bool?>(owner);
        // The last combo belongs to the last imported layer, B.Cu. Leaving it out means Apply
        // keeps only shape a, which must land on Top.
        w.GetLogicalDescendants().OfType<ComboBox>().Last().SelectedItem = LayerMapWindow.LeaveOut;
        w.Click("Import");
        Assert.True(await shown);
        LayerMapWindow.Apply(imported, w.Map);
        Assert.Equal("Top", Assert.Single(imported.Shapes).Layer);
    });
}

public class DesignerWindowTests
{
    [Fact]
    public void ProjectPropertiesReturnChangedValuesAndCancelReturnsNothing() => Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var w = new ProjectPropertiesWindow("Old", "", LengthUnit.Millimeters, 0.5, 1, "", "");
        var shown = w.ShowDialog<bool?>(owner);
        w.First<TextBox>().Text = "New";
        // The comma typed here must still read back as 0.25 in GridMm, while EdgeMm keeps its 1.
        w.First<TextBox>(b => b.Text == "0.5").Text = "0,25";
        w.First<ComboBox>().SelectedItem = LengthUnit.Mil;
        w.Click("OK");
        Assert.True(await shown);
        Assert.Equal(("New", LengthUnit.Mil, 0.25, 1.0), (w.ProjectName, w.Units, w.GridMm, w.EdgeMm));

        w = new ProjectPropertiesWindow("Old", "", LengthUnit.Millimeters, 0.5, 1, "", "");
        shown = w.ShowDialog<bool?>(owner);
        w.First<TextBox>().Text = "New";
        w.Click("Cancel");
        // Cancel yields false or null, and the name typed before it is not kept.
        Assert.NotEqual(true, await shown);
        Assert.Equal("Old", w.ProjectName);
    });

    [Fact]
    public void SmithMatchShowsASentLoadAndMatchesItTo50Ohms() => Ui.Run(() =>
    {
        var w = new SmithMatch.MainForm();
        w.Show();
        var z = new Complex(20, -35);
        w.AddLoad(z, 2.4e9, 50);
        // The text uses a true minus sign before j35.0.
        Assert.Equal("Z = 20.0 − j35.0 Ω at 2.4 GHz", w.First<ListBox>().SelectedItem!.ToString());
        var nets = w.GetLogicalDescendants().OfType<TextBox>()
            .Where(b => b.IsReadOnly).Select(b => MatchingNetwork.Parse(b.Text!)).ToList();
        Assert.NotEmpty(nets);
        // Each network must turn 20 − j35 Ω at 2.4 GHz into something within 0.5 Ω of 50.
        Assert.All(nets, n => Assert.True((n.Transform(z, 2.4e9) - 50).Magnitude < 0.5));
    });

    [Fact]
    public void ResultsReportShowsTheRatingsOfKnownResults() => Ui.Run(() =>
    {
        // A −20 dB dip at the 2.4 GHz target and no far field.
        var f = Enumerable.Range(0, 21).Select(i => 2e9 + i * 0.04e9).ToArray();
        // Zin is 61.1 + j(f − 2.4 GHz)/2 MHz, so the reactance is zero at 2.4 GHz. There Γ = 11.1
        // / 111.1 ≈ 0.1, a return loss of about 20 dB.
        var results = new PortResults { FrequencyHz = f, Zin = f.Select(x => new Complex(61.1, (x - 2.4e9) / 2e6)).ToArray(), Z0 = 50 };
        bool analyzed = false;
        var w = new ResultsReportWindow(PerformanceReport.Compute(results, null, 2.4e9, true), results, "Monopole", "", false, _ => { }, () => analyzed = true);
        w.Show();
        var texts = w.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // Labels and values are consecutive text blocks: Match is followed by its value, then its
        // rating.
        Assert.Equal(("-20.0 dB", "Good"), (texts[texts.IndexOf("Match") + 1], texts[texts.IndexOf("Match") + 2]));
        // No far field was passed to Compute, so efficiency has no rating.
        Assert.Equal("not rated", texts[texts.IndexOf("Efficiency") + 2]);
        w.Click("Analyze...");
        Assert.True(analyzed);
    });

    [Fact]
    public void GerberLayersMapASet() => Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var set = new GerberSet();
        set.Files.Add(new GerberFile { Name = "b-F_Cu.gbr", Role = GerberRole.Copper, Order = 1 });
        set.Files.Add(new GerberFile { Name = "b-B.gbr" });
        var w = new GerberLayersWindow(set);
        var shown = w.ShowDialog<bool?>(owner);
        var combo = w.GetLogicalDescendants().OfType<ComboBox>().Last();
        combo.SelectedItem = combo.Items.First(c => c!.ToString() == "Copper bottom");
        w.Click("Import");
        Assert.True(await shown);
        // The first file keeps its role and order 1. The second, choosing Copper bottom, becomes
        // copper with the bottom order.
        Assert.Equal((GerberRole.Copper, 1, GerberRole.Copper, GerberBoardImporter.BottomOrder), (set.Files[0].Role, set.Files[0].Order, set.Files[1].Role, set.Files[1].Order));
    });

    [Fact]
    public void AdvisorListsAdviceAndHandsBackTheChosenAction() => Ui.Run(async () =>
    {
        var p = Samples.Monopole();
        var f = Enumerable.Range(0, 11).Select(i => 2e9 + i * 0.2e9).ToArray();
        // A negative resistance: the run stopped too early, which the advisor offers to mend.
        var results = new PortResults { FrequencyHz = f, Zin = f.Select((_, i) => new Complex(i == 5 ? -3 : 30 + i, 10)).ToArray(), Z0 = 50 };
        var w = new DesignAdvisorWindow(p, results, true, null, Path.GetTempPath());
        Advice? handed = null;
        w.ActionChosen += (_, _) => handed = w.Chosen;
        w.Show();
        await Ui.Until(() => w.Ready);
        var fast = p.Simulation.IsFast;
        // The offered button depends on the project's preset: fast projects get Use Standard, the
        // others Set −40 dB.
        w.Click(fast ? "Use Standard" : "Set −40 dB");
        Assert.Equal("The simulation stopped too early", handed?.Title);
        Assert.Equal(fast ? AdviceAction.UseStandard : AdviceAction.SetEndCriteriaAccurate, handed!.Action);
    });

    [Fact]
    public void RemoteWindowReturnsItsSettings() => Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var w = new RemoteGpuWindow(false, "", "", false);
        var shown = w.ShowDialog<bool?>(owner);
        // ImportKey reads a pasted text block; its Server and Key lines fill the window's server
        // and key fields.
        w.ImportKey("SelroRen user key: ...\r\n\r\nServer: http://127.0.0.1:5080\r\nKey: lwu_123\r\n");
        w.GetLogicalDescendants().OfType<CheckBox>().Last().IsChecked = true;
        w.Click("OK");
        Assert.True(await shown);
        // After the import and ticking the last check box, RemoteEnabled and ShareGpu both read
        // true, though the window opened with both false.
        Assert.Equal((true, "http://127.0.0.1:5080", "lwu_123", true), (w.RemoteEnabled, w.Server, w.Key, w.ShareGpu));
    });
}
