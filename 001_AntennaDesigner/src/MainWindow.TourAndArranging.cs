/*
 * Runs a guided tour over the main window and handles the Spread, Rotate and Mirror commands on
 * the current selection, plus shared templates for item controls. The tour puts the window's
 * existing content into a new Grid and places a TourOverlay above it. Each step can point at a
 * control and run an action that switches editor or view tabs or starts and stops the wave
 * animation. The arranging handlers first commit pending edits, then read the selection in order.
 * Transform changes are made inside one history group, and the grids, handles and status line are
 * refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ObnoTec;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    // ---------- guided tour ----------

    private async Task StartTour(bool loadExample)
    {
        // The _tourOpen flag stops a second overlay from opening while one is shown, and it is set
        // before the first await. Content must be a Control because it is moved into the host grid
        // below.
        if (_tourOpen || Content is not Control content) return;
        _tourOpen = true;
        // The example project is loaded before the overlay is built, so the steps show that
        // project instead of the user's current one.
        if (loadExample)
            LoadTourProject();
        // Puts the geometry view on the Select tool for the tour.
        ToolSelect.IsChecked = true;
        // Each TourStep takes a title, the text, a function that returns the control to point at
        // (null points at nothing), an action run when the step is shown, and a flag that only the
        // last step sets. After the steps come EndTour and a callback that calls
        // NewFromTemplate_Click with a null sender.
        TourOverlay tour = new(
        [
            new TourStep("Welcome to SelroRen",
                "This tour takes about two minutes and shows where everything is: design a PCB antenna, simulate it, read the results and match it to 50 Ω. You can skip it at any time (Esc), and open it again from Help > Guided tour.",
                null, null, false),
            new TourStep("The menus",
                "File: a new project from a template, import a KiCad, Eagle, Fusion, Altium or Gerber board, export footprints and reports. Edit: undo and redo. Simulate: run (F5), Tune to frequency, Optimize, the results report. Tools: SmithMatch, the RF calculator, the GPU engine and the remote PC. Help: the user manual and this tour.",
                () => MainMenu, null, false),
            new TourStep("Parameters",
                "Named numbers and formulas: the arm length L, the trace width W... Shapes use them, so changing one moves the whole antenna. Select a parameter and drag the Tune slider under the table: the geometry follows. Min and Max set its range.",
                () => EditorTabs, () => SelectEditorTab(0), false),
            new TourStep("Shapes",
                "The copper and the board outline: rectangles, circles, polygons, meanders and milled slots on a layer. A Radius rounds the corners of a rectangle or a meander. Every number can be a formula of the parameters. Click a shape in the geometry to open its row.",
                () => EditorTabs, () => SelectEditorTab(1), false),
            new TourStep("Feeds, vias and volumes",
                "The feed is the port the simulation drives, usually 50 Ω across a small gap; vias join the copper layers and holes cut the board (you can drag them in the geometry view). The Volumes tab adds metal boxes and cylinders (a shield can, a battery, a crystal) and a plastic casing around the board, to see how they detune the antenna.",
                () => EditorTabs, () => SelectEditorTab(2), false),
            new TourStep("Board, simulation and matching",
                "Board & simulation: the stackup (thickness, εr and tanδ of your PCB), the frequency sweep, and the presets: Fast estimate to tune, Standard to check, Accurate for the final result; also the radiation pattern, the current distribution and the wave field to record. Matching: an L/C network between the radio and the antenna; Propose finds the values that give the best VSWR, with parts from the Würth kits. SmithMatch (Tools menu) designs the same on a Smith chart.",
                () => EditorTabs, () => SelectEditorTab(4), false),
            new TourStep("The geometry",
                "The 2D view of the antenna. Drag a shape to move it, use its handles to resize it, the wheel to zoom and the middle button to pan. The tools on the left: Select and Box select, the Ruler, the Z0 tool (the impedance of a trace, or between two points), Add shapes, Join, Align and Spread, Rotate and Mirror. The 2D, 3D and Realistic buttons are at the top right of the view.",
                () => GeometryTools, () => SelectViewTab(0), false),
            new TourStep("Run the simulation",
                "Run (F5) simulates the antenna with openEMS. Start with the Fast estimate preset, finish with Accurate. With an NVIDIA graphics card it is 10 to 15 times faster, and Simulate > Remote PC sends the run to another PC. When it ends, the line below shows the resonance, S11, the impedance and the bandwidth.",
                () => RunBar, null, false),
            new TourStep("S11, impedance, VSWR and the Smith chart",
                "The results of a run. Point at a curve to read its values; right-click a chart to save or copy it. Simulate > Load reference S11 overlays a measurement from your VNA, and the buttons at the right of the tabs save a picture or a GIF.",
                () => ViewTabs, () => SelectViewTab(1), false),
            new TourStep("Radiation pattern and 3D pattern",
                "The pattern in the XY, XZ and YZ planes on the Radiation pattern tab, with the directivity, gain and efficiency in its heading line. The 3D pattern tab draws the gain in every direction as a coloured surface with the antenna inside it: choose the Total, Vertical, Horizontal or Realized gain, drag to rotate, click the surface to read the gain.",
                () => ViewTabs, () => { SelectViewTab(6); Wave3D.Stop(); ShowPatternRadio.IsChecked = true; }, false),
            new TourStep("The wave view",
                "Wave shows where the RF goes: the electric field around the antenna in dB, animated over one period (Play, Pause, and the slider for the phase). It needs Wave field ticked on the Board & simulation tab before the run, and an Air margin of 1 to 1.5 wavelengths.",
                () => ViewTabs, () => { SelectViewTab(6); ShowWaveRadio.IsChecked = true; Wave3D.Start(); }, false),
            new TourStep("Current",
                "The surface current on the copper: which parts of the antenna carry the current and do the radiating, and where the current crowds.",
                () => ViewTabs, () => { Wave3D.Stop(); ShowPatternRadio.IsChecked = true; SelectViewTab(7); }, false),
            new TourStep("Tune, optimize and the report",
                "Simulate > Tune to frequency finds the length and the match that put the resonance where you want it, and Optimize changes up to six parameters at once. After an Accurate run the Results report gives the conclusions in words: what is good and what to change.",
                () => MainMenu, null, false),
            new TourStep("Start with a template",
                "The quickest way in is a template: about twenty antennas with their results, such as a printed IFA, a monopole, a patch, a Yagi, a helical or a log-periodic. Pick one, press F5 and look at the results. The user manual (Help, F1) describes every tab.",
                null, () => { SelectEditorTab(0); SelectViewTab(0); }, true),
        ],
        EndTour,
        () => NewFromTemplate_Click(null, new RoutedEventArgs()));
        // The overlay is kept in the _tour field so other members of the window can reach it.
        _tour = tour;
        Grid host = new();
        // Content is cleared first because an Avalonia control can have only one parent. Adding it
        // to the grid while it is still the window's content would fail.
        Content = null;
        // The tour is added after the content, so in the Grid it draws on top of the whole window.
        host.Children.Add(content);
        host.Children.Add(tour);
        Content = host;
        await tour.Start();
    }

    // ---------- arranging ----------

    private async void Spread_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag chooses the axis: "SpreadX" spreads horizontally and any other string
        // spreads vertically.
        if ((sender as Control)?.Tag is not string key) return;
        bool horizontal = key == "SpreadX";
        string title = horizontal ? "Spread horizontal" : "Spread vertical";
        // Pending grid edits are committed before the selection is counted and moved.
        CommitEdits();
        // Spread needs three or more items because the outer two stay fixed. With only two there
        // would be nothing to place between them.
        if (SelectedInOrder().Count < 3)
        {
            await Dialogs.Show(this,
                title + ": select three items or more (Shift+click, or a box around them). The outer two stay and the others are placed between them with equal gaps.",
                title, MsgButtons.OK, MsgIcon.Info, "Yes", "No");
            return;
        }
        // ArrangeSelection receives the title and a delegate that computes the new positions with
        // Arrange.Spread along the chosen axis. The delegate ignores its box argument.
        ArrangeSelection(title, (box, items) => AntennaCore.Geometry.Arrange.Spread(items, horizontal), false);
    }

    /// <summary>
    /// The button's Tag picks the operation: "RotateLeft", "RotateRight" or "MirrorX", and any
    /// other string mirrors up-down.
    /// </summary>
    private async void Transform_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not string sel) return;
        CommitEdits();
        // The model is rebuilt after edits are committed and before the drawn bounds are measured.
        Rebuild(false);
        List<object> rawSel = SelectedInOrder();
        // Only shapes and volumes are transformed. Other kinds of selected objects are dropped by
        // the OfType filters.
        List<ShapeDef> shapes = rawSel.OfType<ShapeDef>().ToList();
        List<VolumeDef> volumes = rawSel.OfType<VolumeDef>().ToList();
        string t = sel switch
        {
            "RotateLeft" => "Rotate left",
            "RotateRight" => "Rotate right",
            "MirrorX" => "Mirror left-right",
            _ => "Mirror up-down",
        };
        if (shapes.Count + volumes.Count == 0)
        {
            await Dialogs.Show(this, t + ": select one or more shapes or volumes first (click, Shift+click or a box).",
                t, MsgButtons.OK, MsgIcon.Info, "Yes", "No");
            return;
        }

        // Items with no drawn bounds are dropped by OfType<Bounds>, and the result is the box
        // around the rest. If Around returns null, nothing is changed. For example, items covering
        // X 0..10 and Y 2..6 give a centre of (5, 4), and every item turns or flips about that
        // point.
        var bounds = AntennaCore.Geometry.Arrange.Around(shapes.Cast<object>().Concat(volumes)
            .Select(x => DrawnBounds(x)).OfType<Bounds>());
        if (bounds is null) return;
        double centreX = (bounds.MinX + bounds.MaxX) / 2.0;
        double centreY = (bounds.MinY + bounds.MaxY) / 2.0;
        // inPlace is true only when exactly one item is selected, and it is passed on to
        // Transform.Rotate and Transform.Mirror.
        bool inPlace = shapes.Count + volumes.Count == 1;
        // Every change up to EndGroup, including the rebuild, is recorded as one history group, so
        // a single undo reverts all items together.
        _history.BeginGroup();
        List<string> leftFixed = [];
        foreach (ShapeDef shape in shapes)
        {
            // RotateLeft is +90 degrees and RotateRight is −90 degrees about the common centre.
            // MirrorX passes true with centreX, and the up-down case passes false with centreY.
            bool ok = sel switch
            {
                "RotateLeft" => Transform.Rotate(shape, 90.0, centreX, centreY, inPlace),
                "RotateRight" => Transform.Rotate(shape, -90.0, centreX, centreY, inPlace),
                "MirrorX" => Transform.Mirror(shape, true, centreX, inPlace),
                _ => Transform.Mirror(shape, false, centreY, inPlace),
            };
            // A false result leaves the shape unchanged. Its name is collected and reported in the
            // status line as locked by a formula.
            if (!ok)
                leftFixed.Add(shape.Name);
        }
        foreach (VolumeDef volume in volumes)
        {
            // Volumes use TransformVolume with the same tag and centre, and no inPlace flag is
            // passed.
            if (!TransformVolume(volume, sel, centreX, centreY))
                leftFixed.Add(volume.Name);
        }
        MarkDirty();
        Rebuild(false);
        _history.EndGroup();
        RefreshShapesGrid();
        // The volumes grid is refreshed only when volumes were part of the selection.
        if (volumes.Count > 0)
            RefreshGrid(VolumesGrid);
        UpdateHandles();
        // The count leaves out the items that could not change, and the noun depends on what was
        // selected. For example, three shapes and one volume with one failure give "Rotate left: 3
        // items; <name> locked by a formula". Two shapes and no failures give "Mirror left-right:
        // 2 shapes".
        int finished = shapes.Count + volumes.Count - leftFixed.Count;
        string noun = volumes.Count == 0 ? "shape" : shapes.Count == 0 ? "volume" : "item";
        StatusText.Text = $"{t}: {finished} {noun}{(finished == 1 ? "" : "s")}"
            + (leftFixed.Count > 0 ? "; " + string.Join(", ", leftFixed) + " locked by a formula" : "");
    }

    // ---------- item templates ----------

    private static readonly FuncControlTemplate<ContentControl> WideBoxTemplate = new((_, scope) => new Border
    {
        Name = "Box",
        MinWidth = 46,
        Padding = new Thickness(4, 2, 4, 2),
        CornerRadius = new CornerRadius(3),
        Background = Avalonia.Media.Brushes.Transparent,
        BorderBrush = Avalonia.Media.Brushes.Transparent,
        BorderThickness = new Thickness(1),
        Child = new ContentPresenter
        {
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            HorizontalAlignment = HorizontalAlignment.Center,
        },
    }.RegisterInNameScope(scope));

    /// <summary>
    /// This template is the same as WideBoxTemplate but without the 46-pixel MinWidth. The Border
    /// is named "Box" and registered in the template's name scope so it can be found by that name.
    /// Its transparent 1-pixel border keeps its space reserved, so if a style colours the border
    /// the size of the item does not change.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> BoxTemplate = new((_, scope) => new Border
    {
        Name = "Box",
        Padding = new Thickness(4, 2, 4, 2),
        CornerRadius = new CornerRadius(3),
        Background = Avalonia.Media.Brushes.Transparent,
        BorderBrush = Avalonia.Media.Brushes.Transparent,
        BorderThickness = new Thickness(1),
        Child = new ContentPresenter
        {
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            HorizontalAlignment = HorizontalAlignment.Center,
        },
    }.RegisterInNameScope(scope));

    /// <summary>
    /// Items panel that lays items out in one horizontal row instead of a vertical stack.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
    });
}
