using System.Xml.Linq;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Tuning;
using Avalonia.Controls;

namespace AntennaDesigner.Tests;

/// <summary>Tuning, and the impedance across a gap, with the real solver (Debian's openEMS through stubs/openems) on small monopoles.</summary>
public class TuneTests
{
    [Fact]
    public void TuneRunsTheSolverAndOffersTheBestRun() => Ui.Run(async () =>
    {
        var p = new AntennaProject { Stackup = AntennaProject.TwoLayerStackup("0.8", "2.2", "0") };
        p.Parameters.Add(new Parameter { Name = "arm", Expression = "9" });
        p.Shapes.Add(new ShapeDef { Name = "Board", Layer = ShapeDef.BoardLayer, Length = "20", Width = "30" });
        p.Shapes.Add(new ShapeDef { Name = "Ground", Y = "-7.5", Length = "20", Width = "15" });
        p.Shapes.Add(new ShapeDef { Name = "Arm", Y = "1 + arm / 2", Length = "1", Width = "arm" });
        p.Feeds.Add(new FeedDef { Mode = FeedMode.InPlane, X2 = "0", Y2 = "1" });
        p.Simulation = new SimulationSettings
        {
            FStartGHz = 4, FStopGHz = 9, FrequencyPoints = 51, FineResolution = 2, MinResolution = 0.5, SubstrateCells = 1,
            GradingRatio = 1.5, MaxTimesteps = 1500, EndCriteriaDb = -30, Threads = 1,
        };
        var w = new TuneWindow(p, Samples.OpenEms, Samples.Temp("tune"), null);
        w.Show();
        w.First<TextBox>(t => t.Text == "9").Text = "6";
        w.First<TextBox>(t => t.Text == "8").Text = "2";
        var range = w.GetLogicalDescendants().OfType<TextBox>().Where(t => t.Text == "").ToList();
        (range[0].Text, range[1].Text) = ("6", "12");
        w.First<ComboBox>(c => c.SelectedItem as string == "Fast estimate").SelectedIndex = 3;
        var start = w.First<Button>(b => b.Content as string == "Start");
        w.Click("Start");
        // Running from the click on, while the board is checked too, so no second tuning can start.
        Assert.False(start.IsEnabled);
        await Ui.Until(() => start.IsEnabled, 300);
        var grid = w.First<DataGrid>();
        // The results stand below the form, across the window.
        Assert.Equal(0, grid.Bounds.X);
        // The last run's row is posted to the window and may arrive just after the tuner ends.
        await Ui.Until(() => grid.ItemsSource!.Cast<TuneWindow.Row>().Count() == 2, 10);
        var rows = grid.ItemsSource!.Cast<TuneWindow.Row>().ToList();
        Assert.Equal(2, rows.Count);
        Assert.Single(rows, r => r.Best);
        Assert.NotEmpty(grid.Columns);
        w.Click("Use these values");
        Assert.InRange(w.AppliedValues!["arm"], 6, 12);
    });

    [Fact]
    public void ImpedanceAcrossAGapMeshesTheWholeBoardWhenQuickDetailed() => Ui.Run(async () =>
    {
        var p = Samples.Monopole();
        // A pad over the ground, away from the antenna: only a mesh over the whole board makes it fine.
        p.Shapes.Add(new ShapeDef { Name = "Pad", Layer = "Top", X = "4", Y = "5", Length = "1", Width = "1" });
        var probe = ImpedanceBetween.Prepare(p, GeometryBuilder.Build(p).Model!, new Point2(15, 19), new Point2(15, 20));
        // The x lines of the model that the chosen speed writes; the run is stopped once it is written.
        async Task<int> XLines(string speed)
        {
            var folder = Samples.Temp("ab");
            var panel = new ImpedanceAbPanel(probe, Samples.OpenEms, null, folder, 3e9);
            var w = new Window { Content = panel };
            w.Show();
            panel.First<ComboBox>().SelectedItem = speed;
            w.Click("Run");
            var xml = Path.Combine(folder, "impedance_ab", OpenEmsModelWriter.ModelFileName);
            await Ui.Until(() => File.Exists(xml), 60);
            w.Click("Stop");
            await Ui.Until(() => !panel.Running, 60);
            w.Close();
            return XDocument.Load(xml).Descendants("XLines").Single().Value.Split(',').Length;
        }
        var (quick, detailed, asRunPage) = (await XLines("Quick (about 15 min)"), await XLines("Quick, detailed"), await XLines("Exactly as the Run page"));
        // Finer than Quick, over the whole board, yet coarser than the Run page's own settings.
        Assert.True(quick < detailed && detailed < asRunPage, $"{quick}, {detailed}, {asRunPage}");
    });
}
