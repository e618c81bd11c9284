using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Rendering;
using AntennaCore.Export;
using AntennaCore.Geometry;
using AntennaCore.Model;
using ScottPlot;
using ScottPlot.AxisRules;
using SkiaSharp;
using Application = Avalonia.Application;
using Point = Avalonia.Point;
using Window = Avalonia.Controls.Window;

namespace AntennaDesigner;

public partial class MainWindow
{
    // values for the editor's combo boxes
    public static readonly ShapeKind[] ShapeKinds =
        Enum.GetValues<ShapeKind>().Where(k => k != ShapeKind.Polygon).ToArray();
    public static readonly StackKind[] StackKinds = Enum.GetValues<StackKind>();
    public static readonly VolumeMaterial[] VolumeMaterials = Enum.GetValues<VolumeMaterial>();
    public static readonly VolumeShape[] VolumeShapes = Enum.GetValues<VolumeShape>();
    public static readonly BoundaryType[] Boundaries = Enum.GetValues<BoundaryType>();
    public static readonly FeedMode[] FeedModes = { FeedMode.InPlane, FeedMode.Vertical };

    // section names of the simulation report
    private static readonly string[] ReportPages =
    {
        "Geometry", "Parameters and settings", "Results and conclusions",
        "S11", "Impedance", "VSWR", "Smith chart",
        "Radiation pattern", "3D pattern", "Current distribution",
        "Wave view", "Room view"
    };

    private void OnTabScrollLoaded(object? sender, Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        var scroll = e.NameScope.Find<ScrollViewer>("TabScroll");
        // Without a DockPanel parent the tools are never arranged.
        if (scroll?.Parent is not DockPanel row)
        {
            return;
        }
        // Tabs are rearranged whenever the tool strip changes size, not only once on load.
        TabTools.SizeChanged += (_, _) => ArrangeTabTools(row);
        ArrangeTabTools(row);
    }

    /// <summary>Puts the tab tools (picture, GIF, fit) at the right end of the tab header row.</summary>
    private void ArrangeTabTools(DockPanel row) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        // Posted: the template is applied while its panel is measured, which must not change.
        if (TabTools.Parent == row) return;
        (TabTools.Parent as Panel)?.Children.Remove(TabTools);
        DockPanel.SetDock(TabTools, Dock.Right);
        // Before the scroll viewer, the row's last child, which fills what is left.
        row.Children.Insert(row.Children.Count - 1, TabTools);
    });

    private void OnSelectToolClick() => ToolSelect.IsChecked = true;

    // Geometry view events.
    private void OnGeometryClicked(Point2 p)
    {
        ProbeTraceImpedance(p);
    }

    private void OnTraceClicked(Point2 a, Point2 b)
    {
        // Probes the impedance at the middle of the clicked trace
        ProbeTraceImpedance(new Point2((a.X + b.X) / 2, (a.Y + b.Y) / 2), (a, b));
    }

    // True when snapping is off or there is no grid
    private bool AtGrid()
    {
        return SnapBox.IsChecked != true || _project.GridSize <= 0;
    }

    // A point moved onto a grid line crossing when snapping is on; other points pass through untouched
    private Point2 OnGrid(Point2 w)
    {
        // The negated comparison also treats a NaN grid size as no grid.
        if (SnapBox.IsChecked != true || !(_project.GridSize > 0))
        {
            return w;
        }
        // Math.Round rounds halves to even: with grid 0.5, x 1.25 gives 2.5 cells, which rounds to
        // 2, so x becomes 1.0.
        return new Point2(Math.Round(w.X / _project.GridSize) * _project.GridSize,
                          Math.Round(w.Y / _project.GridSize) * _project.GridSize);
    }

    // A click on empty space clears the selection unless Shift is held
    private void OnVolumeClicked(string? name)
    {
        if (name == null)
        {
            if (!ShiftHeld)
            {
                ClearSelection();
            }
            return;
        }
        SelectVolume(name);
    }

    // Snaps a 3D coordinate to the nearest mesh line, or rounds it to 0.01 mm when there is none
    private double SnapAxis(char axis, double mm)
    {
        // Any axis other than 'Y' reads the X lines.
        double[]? lines = axis == 'Y' ? _mesh?.Y : _mesh?.X;
        if (SnapBox.IsChecked != true || lines is not { Length: > 0 })
        {
            // Math.Round also rounds halves to even here.
            return Math.Round(mm, 2);
        }
        // The length check above guarantees at least one line. On equal distances the first line
        // in the array wins.
        return lines.MinBy(l => Math.Abs(l - mm));
    }

    // Switches to the slice tool on the given axis
    private void OpenSlice(char axis)
    {
        Tool3DSlice.IsChecked = true;
        (axis == 'Y' ? SliceY : SliceX).IsChecked = true;
    }

    private void SliceTo(char axis, double at)
    {
        // A NaN position is ignored.
        if (double.IsNaN(at))
        {
            return;
        }
        // The first cut opens the slice view, and later cuts only move the existing one.
        if (_meshSlice == null)
        {
            OpenMeshSlice(axis, at);
            return;
        }
        _meshSlice.SetCut(axis, at);
    }

    private void OnGeometryEmpty()
    {
        if (!ShiftHeld)
        {
            ClearSelection();
        }
    }

    private void OnCursorMoved(Point2 p)
    {
        double x = p.X;
        double y = p.Y;
        double g = _project.GridSize;
        if (SnapBox.IsChecked == true && g > 0)
        {
            // Adding 0d turns a negative zero from rounding, such as -0.1 on a 1 mm grid, into +0,
            // so the readout never shows "-0".
            x = Math.Round(x / g) * g + 0d;
            y = Math.Round(y / g) * g + 0d;
        }
        CursorText.Text = $"x {LengthUnits.Format(_project.Units, x, false)}  y {LengthUnits.Format(_project.Units, y, false)} {LengthUnits.Symbol(_project.Units)}";
    }

    private async void OnGroundVolumeClick(object? sender, RoutedEventArgs e)
    {
        await AddGrounds();
    }

    // Remembers the parameter under a right-click for its context menu
    private void OnParameterRowRightPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(ParametersGrid).Properties.IsRightButtonPressed)
        {
            // A click on a row without a parameter stores null, so an earlier remembered parameter
            // is dropped.
            _rightClickedParameter = (e.Source as Control)?.DataContext as Parameter;
        }
    }

    // Remembers the shape under a right-click so the menu acts on that shape
    private void OnShapeRowRightPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(ShapesGrid).Properties.IsRightButtonPressed)
        {
            // A click on a row without a shape stores null, so an earlier remembered shape is
            // dropped.
            _rightClickedShape = (e.Source as Control)?.DataContext as ShapeDef;
        }
    }
}
