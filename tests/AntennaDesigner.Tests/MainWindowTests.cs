/*
 * Exercises the main window end to end on the headless platform. Menu items and buttons are
 * clicked by caption or Tag. File dialogs are answered from a queue of paths by the Picker proxy,
 * and App's desktop lifetime is replaced by the recording Lifetime proxy. The static constructor
 * points the window at a local services instance and a private settings folder before any window
 * exists. Tests that need results share one window, created through Simulated, that ran the tiny
 * project once; the others open a fresh window on a saved project. Most steps wait with Ui.Until
 * because commands finish asynchronously.
 */
using System.Reflection;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace AntennaDesigner.Tests;

/// <summary>Stands in for the user at the window's file pickers: each picker answers the next path queued.</summary>
public class Picker : DispatchProxy
{
    /// <summary>
    /// This queue is shared by all proxies. Each picker call dequeues the next path, so a test must
    /// enqueue one path per dialog, in the order the dialogs open; a dialog with nothing queued
    /// throws in Dequeue.
    /// </summary>
    public static readonly Queue<string> Paths = new();
    /// <summary>
    /// The path this instance reports when it plays a picked file or folder rather than the storage
    /// provider.
    /// </summary>
    private string? _path;

    /// <summary>
    /// One proxy class plays both the storage provider and the items it returns. Path and Name
    /// answer from _path, Can* getters answer true, and each *PickerAsync call builds a new proxy
    /// of the item type.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? args)
    {
        if (m!.Name == "get_Path") return new Uri(_path!);
        if (m.Name == "get_Name") return Path.GetFileName(_path);
        if (m.Name.StartsWith("get_Can")) return true;
        // Any other member is treated as returning Task<T>, and T is read from its return type.
        var type = m.ReturnType.GetGenericArguments()[0];
        object? answer = null;
        if (m.Name.EndsWith("PickerAsync"))
        {
            // A generic T is taken to be a list of items and a plain T a single item. Either way,
            // the proxy is created for the item type.
            var item = type.IsGenericType ? type.GetGenericArguments()[0] : type;
            var proxy = (Picker)Create(item, typeof(Picker));
            proxy._path = Paths.Dequeue();
            answer = proxy;
            // A one-element array of the item type serves as the returned list.
            if (type.IsGenericType) { var list = Array.CreateInstance(item, 1); list.SetValue(proxy, 0); answer = list; }
        }
        // Task.FromResult<T> is built by reflection because T is only known at run time. Members
        // that are not pickers get a completed task of null.
        return typeof(Task).GetMethod("FromResult")!.MakeGenericMethod(type).Invoke(null, [answer]);
    }
}

/// <summary>Stands in for the desktop lifetime, and notes what App asks of it.</summary>
public class Lifetime : DispatchProxy
{
    /// <summary>
    /// The name of every member App calls, in call order.
    /// </summary>
    public readonly List<string> Calls = [];

    protected override object? Invoke(MethodInfo? m, object?[]? args)
    {
        Calls.Add(m!.Name);
        // Value-type results get their default (false, 0), so the caller gets a value back instead
        // of the proxy throwing on a null; void and reference results return null.
        return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
    }
}

public class MainWindowTests
{
    /// <summary>
    /// Runs once before the class's first test, so every window created here sees the same services
    /// URL and settings.
    /// </summary>
    static MainWindowTests()
    {
        // The maker's services are the stand-in, here on a free port.
        var services = Samples.StartServices("--data", Samples.Temp("services"));
        // The first URL the started services listen on becomes the address the window uses.
        Environment.SetEnvironmentVariable("SELROREN_SERVICES", services.Urls.First());
        // The window's settings in a folder of their own: the tour is done, no report after a run.
        var config = Directory.CreateTempSubdirectory("config").FullName;
        // On Linux, .NET resolves the application-data folder from XDG_CONFIG_HOME, so the
        // settings file written below sits in the folder the window reads.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Directory.CreateDirectory(Path.Combine(config, "LW RF Studio"));
        // In a $$ raw string, single braces are literal JSON and {{ }} interpolate. The settings
        // also name the openEMS executable the runs use.
        File.WriteAllText(Path.Combine(config, "LW RF Studio", "settings.json"), $$"""{ "TourDone": true, "ShowReportAfterRun": false, "OpenEmsPath": "{{Samples.OpenEms}}" }""");
    }

    /// <summary>A shown main window on the monopole, opened as the command line opens a project; its pickers answer from Picker.Paths.</summary>
    static async Task<MainWindow> Open(AntennaProject? project = null, string? file = null)
    {
        // The project is always saved to a file first, and the window starts on that path.
        file ??= Samples.Temp("monopole.json");
        // Clearing the queue drops any paths an earlier test queued but never used.
        Picker.Paths.Clear();
        (project ?? Samples.Monopole()).Save(file);
        var w = new MainWindow();
        // TopLevel keeps its storage provider in a private field. Replacing it before Show and
        // Start routes every file dialog of this window to Picker.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(w, DispatchProxy.Create<IStorageProvider, Picker>());
        w.Show();
        await w.Start([file]);
        await MainWindow.LetRenderSettleAsync();
        return w;
    }

    /// <summary>Clicks the nth menu item or button with this caption (or Tag) under root.</summary>
    static void Click(ILogical root, string text, int n = 0)
    {
        // Logical and visual descendants are merged and de-duplicated, because a control can
        // appear in either tree or in both.
        var all = root.GetLogicalDescendants().Concat(((Visual)root).GetVisualDescendants()).OfType<Control>().Distinct().ToList();
        // Items of button flyouts are added as well, since they are not in the window's trees. A
        // control matches by header, content or Tag, and n picks among the matches in collection
        // order.
        var c = all.Concat(all.OfType<Button>().Select(b => b.Flyout).OfType<MenuFlyout>().SelectMany(f => f.Items.OfType<Control>())).Where(c => c is MenuItem m && (m.Header as string == text || m.Tag as string == text)
            || c is Button b && (b.Content as string == text || b.Tag as string == text)).ElementAt(n);
        // Raising the routed Click event runs the control's handler directly, without mouse input.
        c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
    }

    /// <summary>A file of the repository, from the test's output folder.</summary>
    static string Data(string path) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../", path));

    /// <summary>The tiny project simulated once, by Run in a window, for the tests that need results.</summary>
    static readonly string SimFile = Samples.Temp("tiny.json");
    /// <summary>
    /// Lazy makes the simulation run once, on first use by whichever test asks first; later callers
    /// await the same task and get the same window.
    /// </summary>
    static readonly Lazy<Task<MainWindow>> Simulated = new(async () =>
    {
        var w = await Open(Samples.Tiny(), SimFile);
        Click(w, "_Run");
        // Waiting for the Run button to disable and then re-enable shows the run both started and
        // finished; the finish wait gets the longer limit of 300.
        await Ui.Until(() => !w.RunButton.IsEnabled);
        await Ui.Until(() => w.RunButton.IsEnabled, 300);
        await MainWindow.LetRenderSettleAsync();
        // The run's last progress reports leave the S11 tab, the finished status and the mode line as the run's end set them.
        Assert.Equal((1, true, ""), (w.ViewTabs.SelectedIndex, w.StatusText.Text!.StartsWith("Simulation finished"), w.ModeText.Text));
        return w;
    });

    /// <summary>
    /// Every caller gets the same shared window, so changes a test makes to it are seen by later
    /// tests.
    /// </summary>
    static async Task<MainWindow> Results()
    {
        Picker.Paths.Clear();
        return await Simulated.Value;
    }

    /// <summary>
    /// Counts the rows the grid's ItemsSource yields.
    /// </summary>
    static int Rows(DataGrid grid) => grid.ItemsSource!.Cast<object>().Count();

    [Fact]
    public void NewProjectEmptiesTheDesign() => Ui.Run(async () =>
    {
        var w = await Open();
        Click(w, "_New");
        await Ui.Until(() => Rows(w.ShapesGrid) == 0);
        Assert.DoesNotContain("Monopole", w.Title);
    });

    [Fact]
    public void NewFromATemplateLoadsTheChosenTemplate() => Ui.Run(async () =>
    {
        var w = await Open();
        Click(w, "New from _template...");
        await Ui.Until(() => w.OwnedWindows.OfType<TemplateWindow>().Any());
        var templates = w.OwnedWindows.OfType<TemplateWindow>().Single();
        // Index 0 must be the printed IFA, whose name and shape count the checks compare against.
        templates.First<ListBox>().SelectedIndex = 0;
        templates.Click("Create");
        var ifa = Templates.PrintedIfa();
        await Ui.Until(() => w.Title.Contains(ifa.Name));
        Assert.Equal(ifa.Shapes.Count, Rows(w.ShapesGrid));
    });

    [Fact]
    public void OpenAndSaveReloadsEqual() => Ui.Run(async () =>
    {
        var w = await Open();
        var saved = Samples.Temp("saved.json");
        // The path is queued before the click because the picker is asked while the command runs.
        Picker.Paths.Enqueue(saved);
        Click(w, "Save _as...");
        await Ui.Until(() => File.Exists(saved));
        Click(w, "_New");
        Picker.Paths.Enqueue(saved);
        Click(w, "_Open...");
        await Ui.Until(() => w.Title.Contains("saved.json"));
        // The reloaded file must serialise identically to a fresh monopole, and its 3 rows are the
        // monopole's shapes.
        Assert.Equal(Samples.Monopole().ToJson(), AntennaProject.Load(saved).ToJson());
        Assert.Equal(3, Rows(w.ShapesGrid));
    });

    [Fact]
    public void UndoAndRedoAnAddedParameterAndProjectProperties() => Ui.Run(async () =>
    {
        var w = await Open();
        // The monopole starts with one parameter, so Add makes two.
        Click(w.ParametersTab, "Add");
        Assert.Equal(2, Rows(w.ParametersGrid));
        w.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Equal(1, Rows(w.ParametersGrid));
        w.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        Assert.Equal(2, Rows(w.ParametersGrid));
        // Project properties: the grid and the edge clearance are undone and redone together.
        var project = (AntennaProject)typeof(MainWindow).GetField("_project", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
        Click(w, "Project _properties...");
        await Ui.Until(() => w.OwnedWindows.OfType<ProjectPropertiesWindow>().Any());
        var properties = w.OwnedWindows.OfType<ProjectPropertiesWindow>().Single();
        (properties.First<TextBox>(t => t.Text == "1").Text, properties.First<TextBox>(t => t.Text == "0.25").Text) = ("0.5", "0.5");
        properties.Click("OK");
        await Ui.Until(() => project.EdgeClearance == 0.5);
        w.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Equal((1, 0.25), (project.GridSize, project.EdgeClearance));
        w.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        Assert.Equal((0.5, 0.5), (project.GridSize, project.EdgeClearance));
    });

    [Fact]
    public void AddDuplicateAndRemoveEachKindOfRow() => Ui.Run(async () =>
    {
        var w = await Open();
        // Each tuple gives the tab to show, the button caption, which match to take among buttons
        // with that caption, and the grid that must grow. On the Feeds tab, the three Add buttons
        // feed the feeds, vias and holes grids in that order.
        foreach (var (tab, add, n, grid) in new (TabItem, string, int, DataGrid)[] { (w.ShapesTab, "Rectangle", 0, w.ShapesGrid), (w.FeedsTab, "Add", 0, w.FeedsGrid),
                     (w.FeedsTab, "Add", 1, w.ViasGrid), (w.FeedsTab, "Add", 2, w.HolesGrid), (w.VolumesTab, "Metal box", 0, w.VolumesGrid) })
        {
            w.EditorTabs.SelectedItem = tab;
            int before = Rows(grid);
            Click(tab, add, n);
            await MainWindow.LetRenderSettleAsync();
            Assert.Equal(before + 1, Rows(grid));
            // Only the new last row is selected, so Duplicate and Remove act on it alone.
            grid.SelectedItems.Clear();
            grid.SelectedItems.Add(grid.ItemsSource!.Cast<object>().Last());
            Click(w, "_Duplicate");
            Assert.Equal(before + 2, Rows(grid));
            Click(w, "Re_move");
            Assert.Equal(before + 1, Rows(grid));
        }
        int layers = Rows(w.StackupGrid);
        Click(w, "Metal layer");
        Assert.Equal(layers + 1, Rows(w.StackupGrid));
        // Delete is searched for under the stackup grid's parent, so the click reaches that grid's
        // button rather than another Delete.
        Click((ILogical)w.StackupGrid.Parent!, "Delete");
        Assert.Equal(layers, Rows(w.StackupGrid));
    });

    [Fact]
    public void RunFillsTheResultViews() => Ui.Run(async () =>
    {
        var w = await Results();
        Assert.StartsWith("f₀ = ", w.ResonanceText.Text);
        Assert.All(new[] { w.S11Plot, w.ZPlot, w.VswrPlot, w.SmithPlot, w.PatternXY }, p => Assert.NotEmpty(p.Plot.GetPlottables()));
        Assert.Contains("Directivity", w.PatternText.Text);
        // The XY chart is the horizontal cut, whose 90° mark stands on +y.
        Assert.True(w.PatternXY.Plot.GetPlottables().OfType<ScottPlot.Plottables.Text>().Single(t => t.LabelText == "90°").Location.Y > 1);
        Assert.True(w.Pattern3D.HasScene && w.Wave3D.HasScene);
        // The gain surface and the current density are drawn in their colour scales, whose warm end the toolbars lack.
        foreach (var (tab, view) in new (TabItem, Orbit3DView)[] { (w.Pattern3DTab, w.Pattern3D), (w.CurrentTab, w.CurrentView3D) })
        {
            w.ViewTabs.SelectedItem = tab;
            await MainWindow.LetRenderSettleAsync();
            using var shot = view.Snapshot(1);
            // A pixel counts as warm when its red byte (bits 16–23) exceeds its blue byte (bits
            // 0–7) by more than 120. For example, 0xFFE04020 has red 224 and blue 32, and 224 >
            // 152, so it counts. More than 500 such pixels means the colour scale was drawn.
            Assert.True(Texture3D.FromBitmap(shot).Pixels.Count(p => ((p >> 16) & 255) > (p & 255) + 120) > 500, $"{tab.Header} has no colours");
        }
    });

    [Fact]
    public void ExportsWriteTheirFiles() => Ui.Run(async () =>
    {
        var w = await Results();
        var dir = Directory.CreateTempSubdirectory("export").FullName;
        // The openEMS export is given the folder itself, since an empty name makes Path.Combine
        // return dir, and it must write antenna.xml there. The other three exports get their file
        // names.
        foreach (var (menu, file) in new[] { ("3D model (_STL)...", "a.stl"), ("_openEMS model...", ""), ("_Results (Touchstone, CSV)...", "a.s1p"), ("Radiation _pattern (CSV)...", "a.csv") })
        {
            // Paths are queued in menu order because each export's picker takes the next one.
            Picker.Paths.Enqueue(Path.Combine(dir, file));
            Click(w, menu);
        }
        await Ui.Until(() => new[] { "a.stl", "antenna.xml", "a.s1p", "a.csv" }.All(f => File.Exists(Path.Combine(dir, f))));
    });

    [Fact]
    public void ParameterEditRebuildsTheGeometry() => Ui.Run(async () =>
    {
        var w = await Open();
        // The box 14..16 × 18..40 mm contains the arm at the starting parameter value; after the
        // slider sets the first parameter to 25, the arm no longer lies inside it.
        Point2 a = new(14, 18), b = new(16, 40);
        Assert.Contains("Arm", w.Geometry.Inside(a, b).shapes);
        w.ParametersGrid.SelectedIndex = 0;
        w.TuneSlider.Value = 25;
        Assert.Equal("25", ((Parameter)w.ParametersGrid.SelectedItem!).Value);
        Assert.DoesNotContain("Arm", w.Geometry.Inside(a, b).shapes);
    });

    /// <summary>Where a point of the design is in the window, in the 2-D view as it is framed.</summary>
    static Point At(MainWindow w, double x, double y)
    {
        var (cx, cy) = w.Geometry.ViewCenter()!.Value;
        // The scale uses the view's shorter side over its visible span. Design points are placed
        // relative to the view centre with y flipped, then translated into window coordinates.
        double scale = Math.Min(w.Geometry.Bounds.Width, w.Geometry.Bounds.Height) / w.Geometry.VisibleSpanMm()!.Value;
        return w.Geometry.TranslatePoint(new Point(w.Geometry.Bounds.Width / 2 + (x - cx) * scale, w.Geometry.Bounds.Height / 2 - (y - cy) * scale), w)!.Value;
    }

    [Fact]
    public void SelectAndMoveInThe2DView() => Ui.Run(async () =>
    {
        var w = await Open();
        var ground = w.ShapesGrid.ItemsSource!.Cast<ShapeDef>().Single(s => s.Name == "Ground");
        var from = At(w, 15, 5);
        w.MouseDown(from, MouseButton.Left);
        Assert.Same(ground, w.ShapesGrid.SelectedItem);
        // A 40 px drag to the right must move the ground, whose X is stored as text, past 16 mm.
        w.MouseMove(from + new Point(40, 0));
        w.MouseUp(from + new Point(40, 0), MouseButton.Left);
        Assert.True(double.Parse(ground.X) > 16, ground.X);
    });

    [Fact]
    public void JoinAlignSpreadRotateAndMirror() => Ui.Run(async () =>
    {
        var w = await Open(Samples.Tiny());
        var shapes = w.ShapesGrid.ItemsSource!.Cast<ShapeDef>().ToList();
        var arm = shapes[2];
        string Where() => string.Join(";", shapes.Select(s => $"{s.X} {s.Y} {s.Rotation}"));
        foreach (var tool in new[] { "Join", "Left", "SpreadX", "RotateLeft", "MirrorY" })
        {
            await MainWindow.LetRenderSettleAsync();
            // The item that stays first, then the ones to move.
            w.ShapesGrid.SelectedItem = shapes[1];
            // SpreadX also gets shapes[0], so three shapes are selected; the other tools act on
            // shapes[1] and the arm.
            foreach (var s in tool == "SpreadX" ? new[] { arm, shapes[0] } : [arm]) w.ShapesGrid.SelectedItems.Add(s);
            var before = Where();
            Click(w, tool);
            // The Where string joins X, Y and Rotation of all shapes, so any change made by a tool
            // shows up as a different string.
            Assert.NotEqual(before, Where());
        }
    });

    [Fact]
    public void BoardIn3D() => Ui.Run(async () =>
    {
        var w = await Open();
        w.View3D.IsChecked = true;
        Assert.True(w.Board3D.IsVisible && !w.Geometry.IsVisible);
        Assert.True(w.Board3D.HasScene);
    });

    [Fact]
    public void ImportABoardAndMountAHost() => Ui.Run(async () =>
    {
        var w = await Open();
        // The board file comes from the core tests' data. Opening it shows an import dialog, and
        // only its Import button adds the board's shapes, leaving 4 rows.
        Picker.Paths.Enqueue(Data("AntennaCore.Tests/data/board.kicad_pcb"));
        Click(w, "PCB _board...");
        await Ui.Until(() => w.OwnedWindows.Any());
        Click(w.OwnedWindows.Single(), "Import");
        await Ui.Until(() => Rows(w.ShapesGrid) == 4);
        var host = Samples.Temp("host.json");
        Samples.Monopole().Save(host);
        Picker.Paths.Enqueue(host);
        // The host is the monopole saved to its own file, and mounting must add a shape of kind
        // HostBoard.
        Click(w, "Mount on a _host board...");
        await Ui.Until(() => w.OwnedWindows.OfType<HostBoardWindow>().Any());
        Click(w.OwnedWindows.OfType<HostBoardWindow>().Single(), "OK");
        await Ui.Until(() => w.ShapesGrid.ItemsSource!.Cast<ShapeDef>().Any(s => s.Kind == ShapeKind.HostBoard));
    });

    [Fact]
    public void LoadResultsFromAFolder() => Ui.Run(async () =>
    {
        // Awaiting Results first ensures the shared run has written its Tiny_sim folder beside
        // SimFile before this window loads it.
        await Results();
        var w = await Open(Samples.Tiny());
        Picker.Paths.Enqueue(Path.Combine(Path.GetDirectoryName(SimFile)!, "Tiny_sim"));
        Click(w, "_Load results...");
        await Ui.Until(() => w.ResonanceText.Text != "" && w.PatternText.Text!.Contains("Directivity"));
    });

    [Fact]
    public void TuneAndOptimizeStartAndStop() => Ui.Run(async () =>
    {
        var p = Samples.Tiny();
        // An arm parameter drives the third shape's width, giving the tuning and optimisation
        // windows something to vary.
        p.Parameters.Add(new Parameter { Name = "arm", Expression = "9", Description = "arm length" });
        p.Shapes[2].Width = "arm";
        var w = await Open(p);
        foreach (var menu in new[] { "_Tune to frequency...", "_Optimize..." })
        {
            Click(w, menu);
            await Ui.Until(() => w.OwnedWindows.Any());
            var tool = w.OwnedWindows.Single();
            var start = tool.First<Button>(b => b.Content as string == "Start");
            // The arm and its range, which the windows leave for the user.
            foreach (var box in tool.GetLogicalDescendants().OfType<CheckBox>().Where(c => c.Content as string == "arm")) box.IsChecked = true;
            // Empty, enabled text boxes are taken as the parameter's range, and they are filled
            // with 6 and 12 only when at least two exist. The arm starts at 9, inside that range.
            var range = tool.GetLogicalDescendants().OfType<TextBox>().Where(t => t.Text == "" && t.IsEnabled).ToList();
            if (range.Count > 1) (range[0].Text, range[1].Text) = ("6", "12");
            Click(tool, "Start");
            // Start must first disable, which shows the job is running, and then Stop must bring
            // it back within the longer limit.
            await Ui.Until(() => !start.IsEnabled);
            Click(tool, "Stop");
            await Ui.Until(() => start.IsEnabled, 300);
            Click(tool, "Close");
            await Ui.Until(() => !w.OwnedWindows.Any());
        }
    });

    [Fact]
    public void AnalysisWindowsOpenFromTheirMenus() => Ui.Run(async () =>
    {
        var w = await Results();
        foreach (var menu in new[] { "Design _advisor...", "_Validate the design...", "RF _calculator", "R_ange...", "_Map coverage...", "_Room view..." })
            Click(w, menu);
        // Six menu clicks must leave six owned windows of the listed types.
        await Ui.Until(() => w.OwnedWindows.Count(o => o is DesignAdvisorWindow or ValidateWindow or RfCalculatorWindow or RangeWindow or RoomViewWindow) == 6);
        w = await Open(Samples.Tiny());
        // With each tool checked, a click at x = 0 and the given y in design millimetres must act;
        // the checks after the loop look for a trace impedance window and a length mark.
        foreach (var (tool, y) in new[] { (w.ToolZ0, 4.0), (w.ToolLength, 9.7) })
        {
            tool.IsChecked = true;
            w.MouseDown(At(w, 0, y), MouseButton.Left);
            w.MouseUp(At(w, 0, y), MouseButton.Left);
        }
        Assert.Contains(w.OwnedWindows, o => o is TraceImpedanceWindow);
        Assert.NotNull(w.Geometry.LengthMark);
    });

    [Fact]
    public void ReportPictureAndGifAreWritten() => Ui.Run(async () =>
    {
        var w = await Results();
        var dir = Directory.CreateTempSubdirectory("report").FullName;
        Picker.Paths.Enqueue(Path.Combine(dir, "r.pdf"));
        Click(w, "Report as P_DF...");
        await Ui.Until(() => w.OwnedWindows.OfType<ReportWindow>().Any());
        Click(w.OwnedWindows.OfType<ReportWindow>().Single(), "Save PDF...");
        await Ui.Until(() => File.Exists(Path.Combine(dir, "r.pdf")), 60);
        // The Results page, drawn off screen as the report draws it, holds the report's figures.
        var panel = (Control)typeof(MainWindow).GetMethod("ResultsReportPanel", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, null)!;
        using (var results = Report.Offscreen(panel, Report.ContentWidth))
            Assert.True(Texture3D.FromBitmap(results).Pixels.Count(p => p >> 24 == 255 && p != 0xFFFFFFFF) > 5000);
        // Index 1 is the S11 tab, as the shared run's check shows, so Picture saves that plot.
        w.ViewTabs.SelectedIndex = 1;
        Picker.Paths.Enqueue(Path.Combine(dir, "s11.png"));
        Click(w, "Picture");
        w.ViewTabs.SelectedItem = w.Pattern3DTab;
        Picker.Paths.Enqueue(Path.Combine(dir, "p.gif"));
        Click(w, "GIF");
        await Ui.Until(() => File.Exists(Path.Combine(dir, "s11.png")) && w.OwnedWindows.OfType<GifViewerWindow>().Any(), 60);
        // A GIF89a file begins with these six ASCII bytes, which read back unchanged as text.
        Assert.StartsWith("GIF89a", File.ReadAllText(Path.Combine(dir, "p.gif"))[..6]);
    });

    [Fact]
    public void ShotModeWritesItsPicture() => Ui.Run(async () =>
    {
        var png = Samples.Temp("shot.png");
        var w = new MainWindow();
        w.Show();
        // With --shot and a path and no project, the window must write the picture and end up
        // hidden.
        await w.Start(["--shot", png]);
        Assert.True(File.Exists(png));
        Assert.False(w.IsVisible);
    });

    [Fact]
    public void StartWithTheStandInEndsAfterTheLicenceWindow() => Ui.Run(async () =>
    {
        LicenseWindow? licence = null;
        // A class handler on WindowOpened keeps the first LicenseWindow that opens, and disposing
        // it at the end removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => licence ??= w as LicenseWindow);
        var desktop = DispatchProxy.Create<IClassicDesktopStyleApplicationLifetime, Lifetime>();
        // StartAsync is private and static, so it is invoked by reflection with the recording
        // lifetime.
        var start = (Task)typeof(App).GetMethod("StartAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [desktop])!;
        await Ui.Until(() => licence != null, 60);
        licence!.Close();
        await start;
        Assert.Contains("Shutdown", ((Lifetime)desktop).Calls);
        // Closing the licence window must end start-up: Shutdown is called and no main window is
        // ever assigned.
        Assert.DoesNotContain("set_MainWindow", ((Lifetime)desktop).Calls);
    });

    [Fact]
    public void GuidedTourReachesTheResultTabsAndEscEndsIt() => Ui.Run(async () =>
    {
        var w = await Open();
        Click(w, "_New");
        Click(w, "Guided _tour");
        // While the tour runs, the window content is a Grid whose second child is the TourOverlay.
        await Ui.Until(() => w.Content is Grid { Children: [_, TourOverlay] });
        // Eight steps forward must reach the results tabs, index 1.
        for (int k = 0; k < 8; k++) w.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        await Ui.Until(() => w.ViewTabs.SelectedIndex == 1);
        w.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await Ui.Until(() => w.Content is not Grid { Children: [_, TourOverlay] });
    });

    /// <summary>
    /// Checks the build output rather than behaviour: the agent's three files must sit in the test
    /// output folder.
    /// </summary>
    [Fact]
    public void TheAgentThatSharingStartsStandsInTheDesignersFolder()
    {
        // GpuAgentLauncher starts it from the folder of the running program; the designer's build puts it there, and so beside these tests.
        Assert.All(new[] { "RenlaTix", "RenlaTix.dll", "RenlaTix.runtimeconfig.json" }, f => Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, f)), f));
    }

    [Fact]
    public void RemotePcExportsAUserKeyThatItsImportFillsIn() => Ui.Run(async () =>
    {
        var w = await Open();
        // This PC's agent settings name the relay of the services' stand-in.
        var agent = Samples.Temp("agent.json");
        // The agent settings name the same services URL that the static constructor set.
        File.WriteAllText(agent, $$"""{ "Server": "{{Environment.GetEnvironmentVariable("SELROREN_SERVICES")}}" }""");
        Environment.SetEnvironmentVariable("SELROREN_AGENT_SETTINGS", agent);
        Click(w, "Remote _PC...");
        await Ui.Until(() => w.OwnedWindows.OfType<RemoteGpuWindow>().Any());
        var remote = w.OwnedWindows.OfType<RemoteGpuWindow>().Single();
        // The remote window is its own TopLevel with its own storage provider, so it needs its own
        // Picker.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(remote, DispatchProxy.Create<IStorageProvider, Picker>());
        var file = Samples.Temp("user key.txt");
        Picker.Paths.Enqueue(file);
        // Two paths are queued: the export writes the file and the import reads the same file
        // back.
        Picker.Paths.Enqueue(file);
        remote.Click("Export user key...");
        await Ui.Until(() => File.Exists(file));
        // The key is the text after "Key: " on its line, and Single requires exactly one such
        // line.
        var key = File.ReadAllLines(file).Single(l => l.StartsWith("Key: "))[5..];
        remote.Click("Import user key...");
        await Ui.Until(() => remote.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == key));
        remote.Click("OK");
        // After OK, the window must report remote use enabled, with the server and key that were
        // imported.
        Assert.Equal((true, Environment.GetEnvironmentVariable("SELROREN_SERVICES"), key), (remote.RemoteEnabled, remote.Server, remote.Key));
    });
}
