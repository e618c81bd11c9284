namespace AntennaDesigner.Tests;

public class WindowTests
{
    [Fact]
    public void PolygonPointsInsertsAHalfwayPointAndWritesThePoints() => Ui.Run(() =>
    {
        var w = new PolygonPointsWindow("Patch", "0, 0; 10, 0; W, 4");
        w.Show();
        w.Click("+");
        w.Click("OK");
        Assert.Equal("0, 0; 5, 0; 10, 0; W, 4", w.Result);
    });
}

public class DesignerWindowTests
{
    [Fact]
    public void ProjectPropertiesReturnChangedValuesAndCancelReturnsNothing() => Ui.Run(async () =>
    {
        var owner = new Avalonia.Controls.Window();
        owner.Show();
        var w = new ProjectPropertiesWindow("Old", "", AntennaCore.Model.LengthUnit.Millimeters, 0.5, 1, "", "");
        var shown = w.ShowDialog<bool?>(owner);
        w.First<Avalonia.Controls.TextBox>().Text = "New";
        w.First<Avalonia.Controls.TextBox>(b => b.Text == "0.5").Text = "0,25";
        w.First<Avalonia.Controls.ComboBox>().SelectedItem = AntennaCore.Model.LengthUnit.Mil;
        w.Click("OK");
        Assert.True(await shown);
        Assert.Equal(("New", AntennaCore.Model.LengthUnit.Mil, 0.25, 1.0), (w.ProjectName, w.Units, w.GridMm, w.EdgeMm));

        w = new ProjectPropertiesWindow("Old", "", AntennaCore.Model.LengthUnit.Millimeters, 0.5, 1, "", "");
        shown = w.ShowDialog<bool?>(owner);
        w.First<Avalonia.Controls.TextBox>().Text = "New";
        w.Click("Cancel");
        Assert.NotEqual(true, await shown);
        Assert.Equal("Old", w.ProjectName);
    });

    [Fact]
    public void SmithMatchShowsASentLoadAndMatchesItTo50Ohms() => Ui.Run(() =>
    {
        var w = new SmithMatch.MainForm();
        w.Show();
        var z = new System.Numerics.Complex(20, -35);
        w.AddLoad(z, 2.4e9, 50);
        Assert.Equal("Z = 20.0 − j35.0 Ω at 2.4 GHz", w.First<Avalonia.Controls.ListBox>().SelectedItem!.ToString());
        var nets = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(w).OfType<Avalonia.Controls.TextBox>()
            .Where(b => b.IsReadOnly).Select(b => AntennaCore.OpenEms.MatchingNetwork.Parse(b.Text!)).ToList();
        Assert.NotEmpty(nets);
        Assert.All(nets, n => Assert.True((n.Transform(z, 2.4e9) - 50).Magnitude < 0.5));
    });
}
