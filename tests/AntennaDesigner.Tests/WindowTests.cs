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
