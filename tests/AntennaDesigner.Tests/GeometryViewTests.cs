/*
 * Drives a GeometryView in a 200 px headless window on a hand-built two-layer model. Shown builds
 * the model, shows it and fits the view. Click maps design millimetres to window pixels through
 * the view's centre and visible span, then presses and releases the left button there. The tests
 * check click selection per shown layer, box selection, corner snapping and Fit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaDesigner.Tests;

public class GeometryViewTests
{
    // A 20 mm board, a patch on the top copper (2..8 mm) and a square on the bottom (12..18 mm), in 200 px.
    static (Window, GeometryView) Shown()
    {
        var m = new EvaluatedModel();
        m.Layers.Add(new EvaluatedLayer { Name = "Top", Kind = StackKind.Metal, ZBottom = 1.6, ZTop = 1.6, MetalIndex = 0 });
        m.Layers.Add(new EvaluatedLayer { Name = "Bottom", Kind = StackKind.Metal, ZBottom = 0, ZTop = 0, MetalIndex = 1 });
        void Square(string name, string layer, double a, double b) => m.Shapes.Add(new EvaluatedShape
            { Name = name, Layer = layer, Kind = ShapeKind.Rectangle, Polygon = [new(a, a), new(b, a), new(b, b), new(a, b)] });
        // The board outline sits on a layer named Board, which is not one of the two metal layers
        // added above.
        Square("board", "Board", 0, 20);
        Square("patch", "Top", 2, 8);
        Square("gnd", "Bottom", 12, 18);
        var view = new GeometryView();
        var window = new Window { Width = 200, Height = 200, Content = view };
        window.Show();
        view.SetModel(m, null);
        view.Fit();
        return (window, view);
    }

    /// <summary>
    /// Window y grows downward while design y grows upward, hence the minus below. For example,
    /// with centre (10,10) and a span of 20, the point (5,5) lands at x = 100 + (5−10)·10 = 50 and
    /// y = 100 − (5−10)·10 = 150.
    /// </summary>
    static void Click(Window w, GeometryView v, double x, double y)
    {
        var (cx, cy) = v.ViewCenter()!.Value;
        double k = 200 / v.VisibleSpanMm()!.Value;
        var at = new Point(100 + (x - cx) * k, 100 - (y - cy) * k);
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
    }

    [Fact]
    public void AClickSelectsTheShapeUnderItOnAShownLayer() => Ui.Run(() =>
    {
        var (w, v) = Shown();
        var hits = new List<string>();
        v.ShapeClicked += hits.Add;
        Click(w, v, 5, 5);
        Click(w, v, 15, 15);
        Click(w, v, 15, 5);
        v.HiddenLayers.Add("Bottom");
        Click(w, v, 15, 15);
        // The click at (15,5) hits only the board and adds nothing. After Bottom is hidden,
        // (15,15) no longer yields gnd, so exactly two names are recorded.
        Assert.Equal(["patch", "gnd"], hits);
    });

    [Fact]
    public void InsideCornerNearAndFit() => Ui.Run(() =>
    {
        var (_, v) = Shown();
        // The box is given in both corner orders. Only the patch (2..8 mm) lies within 1..9 mm.
        Assert.Equal(["patch"], v.Inside(new(1, 1), new(9, 9)).shapes);
        Assert.Equal(["patch"], v.Inside(new(9, 9), new(1, 1)).shapes);
        // Each call returns a corner of a shape other than the named one. Naming gnd leaves the
        // patch's (8,8), while naming patch leaves no corner close enough.
        Assert.Equal(new Point2(8, 8), v.CornerNear(new(8.1, 8.1), "gnd"));
        Assert.Null(v.CornerNear(new(8.1, 8.1), "patch"));
        // Zooming elsewhere first shows that Fit resets both the centre, to the board's middle
        // (10,10), and the span, to the 20 mm board plus a margin.
        v.FocusOn(0, 0, 1);
        v.Fit();
        Assert.Equal((10, 10), v.ViewCenter());
        Assert.InRange(v.VisibleSpanMm()!.Value, 20, 30);
    });
}
