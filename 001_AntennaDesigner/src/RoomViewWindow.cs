/*
 * Shows where an antenna's radiated power lands inside a box-shaped room: a cutaway of the room, a
 * horizontal slice through it, and a colour legend with a summary. It also offers menus for the
 * room size, the surface materials, the reflections, the radio figures, the antenna orientation
 * and position, and the obstacles. Every input ends in Update, which rereads all the numeric boxes
 * in _inputs into a new RoomSetup, computes the slice grid and a colour scale, and redraws every
 * view. Guard flags (_batch, _settingScene, _syncing, _obsSyncing) let code set several controls
 * with one Update afterwards, or none. Settings come in through the constructor and go out through
 * SettingsClosed. The same picture grid is snapshotted for the PNG, for the 72-frame GIF with the
 * scale locked, and for the report picture.
 */
using AntennaCore.Geometry;
using AntennaCore.OpenEms;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ObnoTec;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AntennaDesigner;

/// <summary>A room view: set the room's size, the materials of the floor, the walls and
/// the ceiling, how many reflections to count, and where the antenna stands; the room
/// picture updates as you do, the slice the floor plan and the picture under it.
/// The values are parsed again before each draw, so typing in a box needs no click away
/// first.</summary>
public sealed partial class RoomViewWindow : Window
{
    /// <summary>
    /// The power model built from the far field; the cutaway, the slice view and ShowPoint all
    /// query this one instance.
    /// </summary>
    private readonly RoomCoverage _room;
    private readonly RoomCutaway _cutaway;
    private readonly OrientationCube _cube;
    private readonly RoomTopView _top;
    private readonly TextBlock _summary, _readout;
    /// <summary>
    /// While true, the Row boxes' ValueChanged handlers return at once, so code can write several
    /// boxes and then call Update a single time.
    /// </summary>
    private bool _batch;
    private readonly Slider _height;
    private readonly TextBlock _heightText;
    /// <summary>
    /// Set while Update writes the height slider, so the slider's handler does not write the value
    /// back into the Plane box.
    /// </summary>
    private bool _syncing;
    private readonly ComboBox _scene, _floor, _walls, _ceiling;
    /// <summary>
    /// Set while code fills the three material boxes together, so their SelectionChanged handlers
    /// skip Update; the caller runs it once afterwards.
    /// </summary>
    private bool _settingScene;
    private readonly ComboBox _rxPol, _bounces, _display;
    /// <summary>
    /// Non-null only while WriteGif runs; Update then redraws just the cutaway on this scale, so
    /// every frame uses the same colours.
    /// </summary>
    private PowerScale? _lockedScale;
    private readonly string _projectName;
    /// <summary>
    /// Assigned in the constructor; SavePicture and WriteGif snapshot it, and ReportPicture
    /// detaches it from its window.
    /// </summary>
    private Grid _pictures = null!;
    private TextBlock _gifLabel = null!;
    private readonly Button _picture, _gif, _gifStop;
    private const double ViewAzimuth = 0;
    /// <summary>
    /// Restarted on each change of the slice height; when no change comes for 1.5 s, its Tick hides
    /// the slice in the cutaway.
    /// </summary>
    private readonly DispatcherTimer _hideSlice = new() { Interval = TimeSpan.FromSeconds(1.5) };
    private readonly Canvas _legend = new() { Height = 34 };
    /// <summary>
    /// Every numeric box made by Row, under its key. With all rows built there are 16 (W, D, H, Pt,
    /// Grx, Sens, RotX, RotY, RotZ, Tilt, Yaw, Roll, X, Y, Z, Plane), and Update waits for that
    /// count.
    /// </summary>
    private readonly Dictionary<string, NumericUpDown> _inputs = new();
    /// <summary>
    /// Rebuilt by each Update; until the first one it holds the defaults or the restored values
    /// that the rows start from.
    /// </summary>
    private RoomSetup _setup = new() { TiltDeg = 0 };
    /// <summary>
    /// The slice height in metres; Update clamps it to the room height.
    /// </summary>
    private double _planeZ = 0.75;
    /// <summary>
    /// The last point read, with the surface it lies on; Update replays it so the readout follows
    /// changes to the setup.
    /// </summary>
    private (string Where, double X, double Y, double Z)? _clicked;
    /// <summary>
    /// Maximum 72 matches the frame count in WriteGif, so the bar is full after the last frame.
    /// </summary>
    private readonly ProgressBar _gifBar = new() { Width = 160, Minimum = 0, Maximum = 72, Height = 8, MinHeight = 8 };
    private readonly TextBlock _gifText = new() { FontSize = 11 };
    private readonly StackPanel _gifBusy = new()
    {
        Orientation = Orientation.Horizontal,
        IsVisible = false,
        Margin = new Thickness(4, 0, 6, 0),
    };
    /// <summary>
    /// Set by the Stop button; the GIF loop checks it before each frame and before writing the
    /// file.
    /// </summary>
    private bool _gifStopped;
    /// <summary>
    /// The working obstacle list; its indices are the list box's indices, and Update copies it into
    /// the setup.
    /// </summary>
    private readonly List<RoomObstacle> _obstacles = new();
    private readonly ListBox _obstacleList = new() { Height = 96, FontSize = 12 };
    private readonly ComboBox _obsPerson = new()
    {
        Width = 150,
        ItemsSource = new[] { "Man", "Woman", "Child", "Dog", "Cat" },
        SelectedIndex = 0,
    };
    /// <summary>
    /// The Open material is left out, so an obstacle always has a material that blocks or reflects
    /// something.
    /// </summary>
    private readonly ComboBox _obsMaterial = new()
    {
        Width = 150,
        ItemsSource = RoomMaterial.All.Where(m => m != RoomMaterial.Open).ToArray(),
    };
    /// <summary>
    /// The five editor boxes in the order x, y, size along x, size along y and height; EditObstacle
    /// and ShowObstacle index them the same way.
    /// </summary>
    private readonly NumericUpDown[] _obsBoxes = new NumericUpDown[5];
    private readonly StackPanel _obsEditor = new() { Spacing = 3, IsVisible = false };
    /// <summary>
    /// Set while code writes the obstacle list or editor, so their change handlers do not write
    /// back into the obstacle or reselect it.
    /// </summary>
    private bool _obsSyncing;
    /// <summary>
    /// The value last shown in each of RotX, RotY and RotZ. A typed value acts as a turn by the
    /// difference: going from 30 to 90 turns the board by 60°.
    /// </summary>
    private readonly Dictionary<string, double> _rotShown = new();
    /// <summary>
    /// The tilt, roll and yaw that the X, Y and Z boxes were last made to describe; ShowXyz skips
    /// its work while the angles still equal this.
    /// </summary>
    private (double, double, double)? _xyzOrientation;

    /// <summary>
    /// Each call makes a new box, so the floor, the walls and the ceiling keep separate selections
    /// over the shared material list.
    /// </summary>
    private static ComboBox Materials() => new()
    {
        ItemsSource = RoomMaterial.All,
        Width = 150,
    };

    /// <summary>
    /// Raised once on closing, with the settings at that moment, unless they equal the ones taken
    /// when the window opened.
    /// </summary>
    public event Action<AntennaCore.Model.RoomViewSettings>? SettingsClosed;

    public RoomViewWindow(FarFieldResult farField, double mismatchEfficiency, string projectName,
        AntennaCore.Geometry.EvaluatedModel? model = null, AntennaCore.Model.RoomViewSettings? saved = null)
    {
        // The cutaway and the slice view are given the same RoomCoverage, so they show one power
        // model.
        _room = new RoomCoverage(farField, mismatchEfficiency);
        _cutaway = new RoomCutaway(_room) { Model = model };
        _top = new RoomTopView(_room);
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _readout = new TextBlock
        {
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Text = "Click a wall, the floor or the slice for the power at a point.",
        };
        _height = new Slider { Orientation = Orientation.Vertical, Minimum = 0, Maximum = 2.7,
            Value = 0.75, SmallChange = 0.05, LargeChange = 0.25,
            Margin = new Thickness(4, 0, 4, 0), HorizontalAlignment = HorizontalAlignment.Center };
        _heightText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 };
        _scene = new ComboBox { Width = 150 };
        _floor = Materials();
        _walls = Materials();
        _ceiling = Materials();
        _rxPol = new ComboBox
        {
            Width = 150,
            ItemsSource = new[] { "Any (best case)", "Vertical", "Horizontal x", "Horizontal y" },
            SelectedIndex = 0,
        };
        _bounces = new ComboBox
        {
            Width = 150,
            ItemsSource = new[] { "None (direct ray only)", "1 bounce", "2 bounces" },
            SelectedIndex = 1,
        };
        _display = new ComboBox
        {
            Width = 150,
            ItemsSource = new[] { "Average (power)", "Interference (phase)" },
            SelectedIndex = 0,
        };
        _cube = new OrientationCube { HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4) };
        _gifStop = new Button { Content = "Stop", Padding = new Thickness(12, 3), VerticalAlignment = VerticalAlignment.Center };

        // What the tab was saved with is where it comes back, and what it is closed with
        // is what gets saved (Close alone, and losing the window some other way, too).
        (RoomSetup Setup, double SliceZ, int Scene)? restored =
            saved != null ? (saved.ToSetup(), saved.SliceZ, saved.Scene) : null;
        // The restored setup and slice height replace the defaults before any row is built, so
        // every box starts at the saved value.
        if (restored.HasValue)
        {
            _setup = restored.Value.Setup;
            _planeZ = restored.Value.SliceZ;
        }
        // The obstacles start from the setup, whether it holds the defaults or the restored
        // values.
        _obstacles.AddRange(_setup.Obstacles);
        AntennaCore.Model.RoomViewSettings? opened = null;
        // The snapshot to compare against is taken once the window has opened and the first Update
        // has built _setup.
        Opened += (_, _) => opened = AntennaCore.Model.RoomViewSettings.From(_setup, _planeZ, _scene.SelectedIndex);
        Closed += (_, _) =>
        {
            var closing = AntennaCore.Model.RoomViewSettings.From(_setup, _planeZ, _scene.SelectedIndex);
            // A window closed without having opened leaves opened null, so its settings are always
            // reported.
            if (opened == null || !opened.Same(closing)) SettingsClosed?.Invoke(closing);
        };

        // The timer stops itself, so one burst of slice changes hides the slice once.
        _hideSlice.Tick += (_, _) => { _hideSlice.Stop(); _cutaway.SliceVisible = false; };
        // A click on the slice view is at the slice height, so it goes through ShowPoint with
        // _planeZ as z.
        _top.PointClicked += (x, y) => ShowPoint("Slice", x, y, _planeZ);
        _cutaway.PointClicked += ShowPoint;
        _cutaway.Hint = "Drag with the left button: move the product. Right button: move the picture. Wheel: zoom. " +
            "Click: read the level. Point at a material's name for what it means.";
        ToolTip.SetTip(_cutaway, _cutaway.Hint);
        // The cutaway reports a drag by obstacle index and centre; an index outside the list is
        // ignored.
        _cutaway.ObstacleMoved += (i, x, y) =>
        {
            if (i < 0 || i >= _obstacles.Count) return;
            var ob = _obstacles[i];
            // Keep it inside the room (rounded to 0.01 m).
            double hx = Math.Min(ob.SizeX / 2, _setup.Width / 2), hy = Math.Min(ob.SizeY / 2, _setup.Depth / 2);
            // The half sizes are capped at half the room, so the clamp range never inverts. A 1 m
            // box in a 4 m wide room stays within x 0.5 to 3.5; a box wider than the room is held
            // at its centre, x = W/2.
            _obstacles[i] = ob with
            {
                X = Math.Round(Math.Clamp(x, hx, _setup.Width - hx), 2),
                Y = Math.Round(Math.Clamp(y, hy, _setup.Depth - hy), 2),
            };
            // Reselecting shows the moved obstacle's new centre in the editor boxes.
            SelectObstacle(i);
            Update();
        };
        // A drag of the product writes X and Y under _batch, then runs Update once for both.
        _cutaway.ProductMoved += (x, y) =>
        {
            // Without the batch flag, each of the two writes would run a full Update with half the
            // position changed.
            _batch = true;
            _inputs["X"].Value = (decimal)Math.Round(x, 2);
            _inputs["Y"].Value = (decimal)Math.Round(y, 2);
            _batch = false;
            Update();
        };

        // Each Row creates its box and registers it in _inputs under the key; the arguments are
        // the start value, minimum, maximum, step and display format.
        var room = Panel("Room (m)");
        room.Children.Add(Row("Width (x)", "W", _setup.Width, 1, 30, 0.5, "0.0"));
        room.Children.Add(Row("Depth (y)", "D", _setup.Depth, 1, 30, 0.5, "0.0"));
        room.Children.Add(Row("Height", "H", _setup.Height, 1.5, 10, 0.1, "0.0"));

        var surfaces = Panel("Surfaces (reflections)");
        // The scene names follow the order of Scenes, so the selected index picks the materials in
        // ApplyScene.
        _scene.ItemsSource = Scenes.Select(x => x.Name).ToArray();
        _scene.SelectionChanged += (_, _) => ApplyScene();
        surfaces.Children.Add(Pick("Scene", _scene));
        surfaces.Children.Add(Pick("Floor", _floor));
        surfaces.Children.Add(Pick("Walls", _walls));
        surfaces.Children.Add(Pick("Ceiling", _ceiling));
        foreach (var box in new[] { _floor, _walls, _ceiling })
        {
            // A material change runs Update unless ApplyScene or the restore is filling all three
            // boxes.
            box.SelectionChanged += (_, _) => { if (!_settingScene) Update(); };
        }
        surfaces.Children.Add(Pick("Reflections", _bounces));
        surfaces.Children.Add(Pick("Display", _display));
        // The reflection count and the display mode are read by index in Update (Bounces is the
        // index; Interference is index 1).
        _bounces.SelectionChanged += (_, _) => Update();
        _display.SelectionChanged += (_, _) => Update();
        ToolTip.SetTip(_bounces,
            "Rays reflected once by each surface (6), or also by every pair of surfaces (30 more): " +
            "more reflections, in corners and in rooms of concrete or metal");
        ToolTip.SetTip(_display,
            "Average: the rays added in power, the level over a few centimetres. " +
            "Interference: added in phase, the standing waves a receiver at one exact place sees " +
            "(dips of 10 to 20 dB every half wavelength, about 6 cm at 2.45 GHz); " +
            "slower, and finer than the picture can show far away: zoom in.");
        ToolTip.SetTip(_scene,
            "Room: concrete floor and ceiling, plasterboard walls. " +
            "Outdoor: only the ground reflects (wet ground, as grass; change it to snow, sand or sea water). " +
            "Anechoic chamber: nothing reflects, free space. Each surface can then be changed.");
        ToolTip.SetTip(_floor,
            "Materials of ITU-R P.2040 (permittivity and conductivity at the frequency); " +
            "snow and sea water: typical values");

        // Transmit power, receiver gain and sensitivity become Pt, Grx and Sens, read by Update
        // and by the coverage summary.
        var radio = Panel("Radio (dBm, dBi)");
        radio.Children.Add(Row("Transmit power", "Pt", _setup.TxPowerDbm, -40, 30, 1, "0"));
        radio.Children.Add(Row("Receiver antenna gain", "Grx", _setup.RxGainDbi, -20, 20, 1, "0"));
        radio.Children.Add(Row("Receiver sensitivity", "Sens", _setup.SensitivityDbm, -130, 0, 1, "0"));
        radio.Children.Add(Pick("Receiver polarisation", _rxPol));
        _rxPol.SelectionChanged += (_, _) => Update();
        ToolTip.SetTip(_rxPol,
            "Any: the receiver takes the whole field, the best case. Vertical, or horizontal along the " +
            "room's x or y: a linear receiving antenna (a whip, a dipole) takes only the field along it; " +
            "where the field arrives across it the level drops (polarisation mismatch). The " +
            "reflections change the polarisation, so this shows where they help.");

        // The X, Y and Z boxes show the board's orientation as angles about its own axes, derived
        // from the stored tilt, roll and yaw.
        var orient = Panel("Antenna orientation (°)");
        // The start angles come from the orientation matrix of the stored tilt, roll and yaw, so
        // X, Y and Z describe the same pose.
        var (xa, ya, za) = RoomOrientation.AnglesXyz(RoomOrientation.Matrix(_setup.TiltDeg, _setup.RollDeg, _setup.YawDeg));
        orient.Children.Add(Row("X", "RotX", xa, -180, 180, 15, "0.#"));
        orient.Children.Add(Row("Y", "RotY", ya, -180, 180, 15, "0.#"));
        orient.Children.Add(Row("Z", "RotZ", za, -360, 360, 15, "0.#"));
        // The baselines are set after the boxes exist, so the first typed X, Y or Z is measured
        // from the value shown.
        _rotShown["RotX"] = Value("RotX");
        _rotShown["RotY"] = Value("RotY");
        _rotShown["RotZ"] = Value("RotZ");
        // These three rows are built but placed in no panel. Their boxes hold the angles Update
        // reads, and X/Y/Z, the cube, Reset and the GIF write them.
        Row("Tilt", "Tilt", _setup.TiltDeg, -180, 180, 15, "0");
        Row("Turn", "Yaw", _setup.YawDeg, -360, 360, 15, "0");
        Row("Roll", "Roll", _setup.RollDeg, -180, 180, 15, "0");
        orient.Children.Add(Note(
            "A change of X, Y or Z turns the board from where it is, about its own axis as the cube shows it now: " +
            "X along its length (red), Y across it (green), Z its normal (blue). From the board lying flat with " +
            "TOP up, X 90 stands it up. Also with the cube in the cutaway's corner: drag it, or click a face to put it up."));

        // The position boxes range to 30 m and 10 m; Update clamps the values to the room, so the
        // boxes can hold a point outside it.
        var position = Panel("Antenna position (m)");
        position.Children.Add(Row("x", "X", _setup.X, 0, 30, 0.1, "0.00"));
        position.Children.Add(Row("y", "Y", _setup.Y, 0, 30, 0.1, "0.00"));
        position.Children.Add(Row("Height", "Z", _setup.Z, 0, 10, 0.05, "0.00"));
        // Centring reads the W and D boxes rather than _setup, so a width typed a moment ago
        // already counts.
        var centre = new Button { Content = "Center in the room", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        ToolTip.SetTip(centre, "Puts the product in the middle of the floor plan; its height stays.");
        // X and Y are written together under _batch, with one Update after; x = W/2 and y = D/2,
        // rounded to 0.01 m, and the height is left as it is.
        centre.Click += (_, _) =>
        {
            _batch = true;
            _inputs["X"].Value = (decimal)Math.Round(Value("W") / 2, 2);
            _inputs["Y"].Value = (decimal)Math.Round(Value("D") / 2, 2);
            _batch = false;
            Update();
        };
        position.Children.Add(centre);
        // The reset restores the default pose and height, with X and Y centred on the current
        // room.
        var reset = new Button { Content = "Reset to default", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        // The view as it opens: TOP up, lying flat.
        var start = new RoomSetup { TiltDeg = 0 };
        // The tooltip's height comes from the same default setup the reset uses, so the two agree.
        ToolTip.SetTip(reset, Inv($"Puts the antenna back as the room view starts: in the middle of the floor plan, {start.Z:0.00} m high, TOP up (X, Y and Z 0)."));
        // Six boxes are written under _batch, then one Update. Writing Tilt, Yaw and Roll changes
        // the pose, and that Update's ShowXyz rewrites X, Y and Z to match.
        reset.Click += (_, _) =>
        {
            _batch = true;
            _inputs["X"].Value = (decimal)Math.Round(Value("W") / 2, 2);
            _inputs["Y"].Value = (decimal)Math.Round(Value("D") / 2, 2);
            // The default height is capped at the room height in the H box, so a low room puts the
            // antenna at its ceiling, not above it.
            _inputs["Z"].Value = (decimal)Math.Min(start.Z, Value("H"));
            _inputs["Tilt"].Value = (decimal)start.TiltDeg;
            _inputs["Yaw"].Value = (decimal)start.YawDeg;
            _inputs["Roll"].Value = (decimal)start.RollDeg;
            _batch = false;
            Update();
        };
        orient.Children.Add(reset);
        // The Plane row is in no panel; the vertical slider beside the slice drives it.
        Row("Height of the slice", "Plane", _planeZ, 0, 10, 0.05, "0.00");

        // The project name is kept for the file names of the picture and the GIF.
        _projectName = projectName;
        // The picture: the cutaway, the orientation cube in its corner, the slice, its
        // legend under it: one picture.
        var pictures = new Grid
        {
            ColumnDefinitions = new("3*,8,2*"),
            RowDefinitions = new("*,Auto"),
        };
        _pictures = pictures;   // the report takes its snapshot from here
        // The cube is laid over the cutaway in one grid cell, aligned top right, so it sits in the
        // picture's corner.
        var cutawayCell = new Grid();
        cutawayCell.Children.Add(_cutaway);
        cutawayCell.Children.Add(_cube);
        // A turn of the cube writes tilt, roll and yaw under _batch; the single Update that
        // follows refreshes X, Y and Z through ShowXyz.
        _cube.Changed += (tilt, roll, yaw) =>
        {
            _batch = true;
            _inputs["Tilt"].Value = (decimal)tilt;
            _inputs["Roll"].Value = (decimal)roll;
            _inputs["Yaw"].Value = (decimal)yaw;
            _batch = false;
            Update();
        };
        // The cutaway takes the first, widest column of the picture grid (3* against 2*, with an 8
        // px gap).
        pictures.Children.Add(Framed(cutawayCell, "Cutaway"));

        // The readout is docked at the bottom of the right column, and the slice with its height
        // slider fills the rest.
        var level = new DockPanel();
        DockPanel.SetDock(_readout, Dock.Bottom);
        level.Children.Add(_readout);
        // The slider writes the Plane box, rounded to 0.01 m; that box's handler runs Update,
        // which sets the slider back under _syncing, so the loop ends there.
        _height.ValueChanged += (_, _) => { if (_syncing) return; _inputs["Plane"].Value = (decimal)Math.Round(_height.Value, 2); };
        ToolTip.SetTip(_height, "The height of the slice; it is drawn in the cutaway");
        // The 18 px bottom margin keeps the slider column clear of the slice's measures.
        var slice = new DockPanel { Margin = new Thickness(0, 0, 6, 18) };   // the bottom clears the slice's measures
        // The height of the slice beside it: its caption above the slider, the value
        // under it (the legend below the picture means the level's colours).
        DockPanel.SetDock(_heightText, Dock.Bottom);
        slice.Children.Add(_heightText);
        slice.Children.Add(new TextBlock { Text = "Height", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, [DockPanel.DockProperty] = Dock.Top });
        slice.Children.Add(_height);
        // The slider column is docked left of the framed slice, so the slice takes the remaining
        // width.
        var planColumn = new DockPanel();
        DockPanel.SetDock(slice, Dock.Left);
        planColumn.Children.Add(slice);
        planColumn.Children.Add(Framed(_top, "Slice"));
        level.Children.Add(planColumn);
        // The right column goes into grid column 2, after the gap column.
        Grid.SetColumn(level, 2);
        pictures.Children.Add(level);
        // The legend and the summary sit under both pictures, spanning all three columns, so a
        // snapshot of the grid includes them.
        var legendStack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        legendStack.Children.Add(_legend);
        legendStack.Children.Add(_summary);
        Grid.SetRow(legendStack, 1);
        Grid.SetColumnSpan(legendStack, 3);
        pictures.Children.Add(legendStack);

        // Every set of values in its own menu (flyout): the view has room for the
        // cutaway, the cube and the slice together.
        var flyoutBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        // Each panel opens as a flyout under its button, keeping the picture in view while values
        // are edited.
        flyoutBar.Children.Add(MenuButton("Room", RoomIcons.Room, room, "The room's size"));
        flyoutBar.Children.Add(MenuButton("Surfaces", RoomIcons.Surfaces, surfaces, "What the floor, the walls and the ceiling are made of, how many reflections, average or interference"));
        flyoutBar.Children.Add(MenuButton("Radio", RoomIcons.Radio, radio, "The transmit power, the receiver's antenna gain and sensitivity"));
        flyoutBar.Children.Add(MenuButton("Antenna", RoomIcons.Antenna, orient, "How the antenna's board is turned (also with the cube)"));
        flyoutBar.Children.Add(MenuButton("Position", RoomIcons.Position, position, "Where the antenna is in the room"));
        flyoutBar.Children.Add(MenuButton("Obstacles", RoomIcons.Obstacles, ObstaclesPanel(), "Inner walls, boxes (cabinets, desks) and people: the rays through them lose power"));
        // A thin grey rule separates the setting menus from the picture and GIF actions.
        flyoutBar.Children.Add(new Border { Width = 1, Background = Brushes.LightGray, Margin = new Thickness(6, 4, 12, 4) });
        (_picture, _) = IconButton("Picture", RoomIcons.Picture, "A PNG of the cutaway, the slice and the colour scale");
        // The GIF, and the bar and buttons to stop it (hidden until it starts: the same
        // progress bar as a calculation's, the Stop beside it).
        (_gif, _gifLabel) = IconButton("GIF", RoomIcons.Gif,
            "An animated GIF of the antenna turning a full 360° about the vertical, the room recoloured at each step");
        // Both handlers are async; the save dialogs and the GIF loop leave the window responsive
        // while they wait.
        _picture.Click += async (_, _) => await SavePicture();
        _gif.Click += async (_, _) => await SaveGif();
        flyoutBar.Children.Add(_picture);
        flyoutBar.Children.Add(_gif);
        // Stop only raises the flag; the loop ends at its next check, and the finally block in
        // WriteGif restores the window.
        _gifStop.Click += (_, _) => _gifStopped = true;
        ToolTip.SetTip(_gifStop, "Stops the GIF; nothing is saved");
        // The frame text stands above the progress bar, with the Stop button to their right, all
        // inside _gifBusy.
        var busyText = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        busyText.Children.Add(_gifText);
        busyText.Children.Add(_gifBar);
        _gifBusy.Children.Add(busyText);
        _gifBusy.Children.Add(_gifStop);
        flyoutBar.Children.Add(_gifBusy);

        // IsCancel makes the Escape key press this button, which closes the window and so leads to
        // the Closed handler above.
        var close = new Button
        {
            Content = "Close", IsCancel = true, Padding = new Thickness(14, 3),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0),
        };
        close.Click += (_, _) => Close();

        // The dialog is set up with a width of 1060; the height and the resize flag are set after
        // this call.
        DialogKit.Dialog(this, "Room view - " + projectName, width: 1060, resizable: false);
        Height = 700;
        // A second Opened handler shrinks the window to fit the screen.
        Opened += (_, _) =>
        {
            // Without a screen for the window, the size stays as set.
            var screen = Screens.ScreenFromWindow(this);
            if (screen == null) return;
            // The working area is in device pixels; dividing by the scaling gives the window's
            // units. With 1366×728 at scaling 1, the width stays 1060 and the height becomes
            // min(700, 691.6) = 691.6.
            var work = screen.WorkingArea.Size.ToSize(screen.Scaling);
            Width = Math.Min(Width, work.Width * 0.95);
            Height = Math.Min(Height, work.Height * 0.95);
        };
        // Resizing is turned on after the dialog setup, so the window ends up resizable.
        CanResize = true;

        // The Close button is docked at the bottom and the menu bar at the top, so the pictures
        // fill the middle.
        var chrome = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(close, Dock.Bottom);
        chrome.Children.Add(close);
        DockPanel.SetDock(flyoutBar, Dock.Top);
        chrome.Children.Add(flyoutBar);
        chrome.Children.Add(pictures);
        Content = chrome;

        // The restore runs after all 16 inputs exist, so each selection below can already run a
        // full Update.
        if (restored.HasValue)
        {
            var back = restored.Value;
            // The scene is selected first; its ApplyScene fills the scene's materials, and the
            // saved materials then overwrite them. A saved scene of -1 becomes scene 0.
            _scene.SelectedIndex = Math.Max(back.Scene, 0);
            // The flag keeps the three material writes from running three Updates.
            _settingScene = true;
            _floor.SelectedItem = back.Setup.Floor;
            _walls.SelectedItem = back.Setup.Walls;
            _ceiling.SelectedItem = back.Setup.Ceiling;
            _settingScene = false;
            // The saved bounce count, display mode and receiver polarisation are indices into
            // their boxes' item lists.
            _bounces.SelectedIndex = back.Setup.Bounces;
            _display.SelectedIndex = back.Setup.Interference ? 1 : 0;
            _rxPol.SelectedIndex = (int)back.Setup.RxPolarisation;
            // The explicit Update covers a restore in which no selection changed, so the pictures
            // are still drawn.
            Update();
        }
        else
        {
            // Selecting the first scene changes the box from no selection, so ApplyScene runs and
            // performs the first Update.
            _scene.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Formats every number in the string with the invariant culture, so decimals use a point
    /// whatever the user's locale.
    /// </summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A 280 px wide column of values with its heading; one per flyout menu.
    /// </summary>
    private static StackPanel Panel(string heading)
    {
        var panel = new StackPanel { Width = 280, Spacing = 3, Margin = new Thickness(4) };
        panel.Children.Add(Heading(heading));
        return panel;
    }

    /// <summary>
    /// A small grey wrapping explanation placed under a panel's values.
    /// </summary>
    private static TextBlock Note(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Brushes.DimGray,
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>An icon over a caption, the button they all are across the dialogs: a
    /// per-document vector icon, nothing raster.</summary>
    private static (Button Button, TextBlock Caption) IconButton(
        string label, (string Data, string Fill, string Stroke)[] icon, string tip)
    {
        // Each tuple of the icon is one path on a 24×24 canvas. An empty fill draws the outline
        // only; the stroke is always drawn.
        var art = new Canvas { Width = 24, Height = 24 };
        foreach (var (data, fill, stroke) in icon)
        {
            art.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse(data),
                Fill = fill == "" ? null : Brush.Parse(fill),
                Stroke = Brush.Parse(stroke),
                StrokeThickness = 1.4,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
            });
        }
        var caption = new TextBlock
        {
            Text = label,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var stack = new StackPanel();
        // The Viewbox scales the 24 px icon to 26 px.
        stack.Children.Add(new Viewbox { Width = 26, Height = 26, Child = art });
        stack.Children.Add(caption);
        var button = new Button { Content = stack, Padding = new Thickness(6, 3, 6, 2),
            MinWidth = 58, Margin = new Thickness(0, 0, 6, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(button, tip);
        // The label doubles as the automation name, so screen readers name the button even though
        // its content is a picture.
        AutomationProperties.SetName(button, label);
        return (button, caption);
    }

    /// <summary>A captioned icon that opens its panel as a menu: one set of values away,
    /// the picture and the cube never out of sight.</summary>
    private static Button MenuButton(string label,
        (string Data, string Fill, string Stroke)[] icon, Control panel, string tip)
    {
        // The caption is dropped; the button's flyout holds the panel and opens below the button,
        // aligned left.
        var (button, _) = IconButton(label, icon, tip);
        button.Flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };
        return button;
    }

    /// <summary>One picture for a report: the cutaway, the slice, and what they mean.</summary>
    public static Control ReportPicture(FarFieldResult farField, double mismatchEfficiency,
        string projectName, AntennaCore.Geometry.EvaluatedModel? model)
    {
        // A complete window is built with no saved settings, so the defaults, scene 0, one bounce
        // and the average display are used; it is drawn without ever being shown.
        var view = new RoomViewWindow(farField, mismatchEfficiency, projectName, model);
        // A control can have only one parent, so the picture grid is removed from the window
        // before it goes into the page.
        var pictures = view._pictures;   // detach for the document (its window never opens)
        ((Panel)pictures.Parent!).Children.Remove(pictures);
        // A fixed height and a white background give the picture a definite size and colour
        // outside the window.
        pictures.Height = 620;
        pictures.Background = Brushes.White;
        var page = new StackPanel { Background = Brushes.White, Spacing = 6 };
        // The wording describes the defaults the window was built with: the materials of scene 0,
        // bounce index 1 and the average display.
        page.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Text = Inv($"Power received in a {view._setup.Width:0.#} × {view._setup.Depth:0.#} × {view._setup.Height:0.#} m room (concrete floor and ceiling, ") +
                Inv($"plasterboard walls, one reflection per surface, averaged), the antenna standing at {view._setup.Z:0.##} m, ") +
                Inv($"{view._setup.TxPowerDbm:0} dBm transmitted, receiver {view._setup.RxGainDbi:0} dBi. ") +
                    Inv($"Pattern at {farField.FrequencyHz / 1e9:0.###} GHz."),
        });
        // The page is the descriptive text above the picture grid.
        page.Children.Add(pictures);
        return page;
    }
    /// <summary>
    /// Every character that is invalid in a file name becomes '_': "Patch/v2" gives
    /// "Patch_v2_room".
    /// </summary>
    private string FileStem => new string(_projectName.Select(c =>
        System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + "_room";

    /// <summary>
    /// Saves a snapshot of the picture grid at twice its size, watermarked, as a PNG.
    /// </summary>
    private async Task SavePicture()
    {
        // A cancelled dialog returns null and nothing is written.
        var path = await Dialogs.SaveFile(this, "Save picture", "PNG image (*.png)|*.png", FileStem + ".png");
        if (path == null) return;
        try
        {
            // The image is disposed at the end of the try, whether or not the save succeeds.
            using var image = Pictures.Snapshot(_pictures, 2);
            MainWindow.Watermark(image, false);
            Pictures.SavePng(image, path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file-system and permission errors are caught and shown; any other exception
            // leaves this method.
            await Dialogs.Show(this, e.Message, "Save picture", icon: MsgIcon.Error);
        }
    }

    /// <summary>
    /// Asks for a path, then writes the 360° GIF there; a cancelled dialog writes nothing.
    /// </summary>
    private async Task SaveGif()
    {
        var path = await Dialogs.SaveFile(this, "Save GIF", "GIF animation (*.gif)|*.gif", FileStem + ".gif");
        if (path == null) return;
        await WriteGif(path);
    }

    /// <summary>The same animation, without the save dialog. Adds a person first if the
    /// room has none.</summary>
    public async Task CaptureGif(string path)
    {
        // A person is added only when none is present, so an existing one is not doubled.
        if (!_obstacles.Any(o => o.Kind == ObstacleKind.Person))
        {
            // Update puts the new person into the setup and redraws before the frames are taken.
            _obstacles.Add(RoomObstacle.NewPerson(_setup));
            Update();
        }
        // Let the pictures be drawn before the first is taken.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        // After the render-priority pass, a half-second wait gives the new picture time to paint
        // before the first snapshot.
        await Task.Delay(500);
        await WriteGif(path);
    }

    /// <summary>
    /// The antenna turned a full 360° about the vertical in 72 steps, the cutaway recoloured at each
    /// step on the scale it has now, written as a GIF. Stop ends it without writing.
    /// </summary>
    private async Task WriteGif(string path)
    {
        // 72 frames of 5° each make the full turn; each frame lasts 50 ms, about 3.6 s for the
        // loop.
        const int count = 72, delayMs = 50;
        // The starting yaw is kept to be written back in the finally block.
        double yaw = Value("Yaw");
        var frames = new List<Bitmap>();
        _gifStopped = false;
        // Both save buttons are disabled for the duration, so a second capture cannot start over
        // this one.
        _gif.IsEnabled = _picture.IsEnabled = false;
        _gifBusy.IsVisible = true;
        // Locking the current scale sends each Update down its short path (cutaway only), with the
        // colours fixed across the frames.
        _lockedScale = _cutaway.Scale;
        try
        {
            // The stop flag is checked before each frame, so a stop keeps the frames taken so far,
            // and they are discarded.
            for (int i = 0; i < count && !_gifStopped; i++)
            {
                // Each step adds 5° to the start, wrapped once. With a yaw of 300, frame 24 gives
                // 420, written as 60. With a start within the box's ±360 range, one subtraction
                // keeps the value inside it.
                double turn = yaw + 360.0 * i / count;
                // Writing the Yaw box fires its Row handler, which runs Update on the locked scale
                // before the snapshot.
                _inputs["Yaw"].Value = (decimal)(turn > 360 ? turn - 360 : turn);
                // The frame is taken at scale 1, half the size of the PNG snapshot.
                var frame = Pictures.Snapshot(_pictures, 1);
                MainWindow.Watermark(frame);
                frames.Add(frame);
                // The bar counts frames from 1 to 72, matching its Maximum.
                _gifBar.Value = i + 1;
                _gifText.Text = $"GIF: frame {i + 1} of {count}";
                // Lets the window paint the progress and take a click on Stop.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            }
            // A stopped run writes nothing; the finally block still cleans up.
            if (!_gifStopped)
            {
                _gifText.Text = "GIF: writing the file...";
                // The encoding runs on the thread pool, so the window keeps painting; the frames
                // stay alive until it finishes, because the finally waits for the await.
                await Task.Run(() => GifWriter.Write(path, frames, delayMs));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Dialogs.Show(this, e.Message, "Save GIF", icon: MsgIcon.Error);
        }
        finally
        {
            // The bitmaps are released on every path: written, stopped or failed.
            foreach (var f in frames) f.Dispose();
            // The lock is cleared before the yaw is restored, so the Update this triggers is a
            // full redraw with a fresh scale, slice and legend.
            _lockedScale = null;
            // Restoring the yaw runs the Yaw box handler and its Update.
            _inputs["Yaw"].Value = (decimal)yaw;
            _gifBusy.IsVisible = false;
            _gif.IsEnabled = _picture.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the power at one point, writes the readout, and marks the point in the cutaway and,
    /// when it lies at the slice height, in the slice.
    /// </summary>
    private void ShowPoint(string where, double x, double y, double z)
    {
        // The point is kept so Update can recompute it after any change.
        _clicked = (where, x, y, z);
        double level = _room.PowerDbm(_setup, x, y, z);
        // The straight-line distance from the antenna, as in the example of a point 2 m away.
        double dist = Math.Sqrt(Math.Pow(x - _setup.X, 2) + Math.Pow(y - _setup.Y, 2) + Math.Pow(z - _setup.Z, 2));
        // Free-space path loss is 20·log10(4π·d·f/c). For 2 m at 2.45 GHz this is 20·log10(205.4)
        // ≈ 46.3 dB. The distance is floored at 0.1 m, so a click at the antenna still gives a
        // finite figure.
        double freeSpace = 20 * Math.Log10(4 * Math.PI * Math.Max(dist, 0.1) * _room.FrequencyHz / 299_792_458.0);
        // The margin is the difference from the sensitivity: −72 dBm against −90 dBm reads as 18.0
        // dB above; −95 dBm reads as 5.0 dB below, no link.
        _readout.Text = Inv($"{where} at x {x:0.00} m, y {y:0.00} m, height {z:0.00} m\n{dist:0.00} m from the antenna through the air (free-space loss {freeSpace:0.0} dB)") +
            Inv($"\nRSSI {level:0.0} dBm, ") +
            (level >= _setup.SensitivityDbm
                ? Inv($"{level - _setup.SensitivityDbm:0.0} dB above the sensitivity.")
                : Inv($"{_setup.SensitivityDbm - level:0.0} dB below the sensitivity: no link."));
        string text = Inv($"{level:0.0} dBm");
        _cutaway.Mark(x, y, z, text);
        // Only a point at the slice height, within 1e-6 m, is marked in the slice; any other point
        // clears that mark.
        _top.Mark(Math.Abs(z - _planeZ) < 1e-6 ? (x, y) : null, text);
    }

    /// <summary>
    /// The bold heading that opens each panel.
    /// </summary>
    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 8, 0, 2),
    };

    /// <summary>
    /// Puts a picture in a thin grey frame with its caption underneath.
    /// </summary>
    private static Control Framed(Control picture, string caption)
    {
        var stack = new DockPanel();
        var label = new TextBlock
        {
            Text = caption,
            Foreground = Brushes.DimGray,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
            // A long caption wraps within its own picture instead of stretching the window.
            TextWrapping = TextWrapping.Wrap,
        };
        // The caption is docked at the bottom, so the framed picture takes the rest of the space.
        DockPanel.SetDock(label, Dock.Bottom);
        stack.Children.Add(label);
        // The shared tooltip is set here, so the cutaway's own hint, set earlier, is replaced by
        // this text.
        ToolTip.SetTip(picture, "Click: the power at a point. Wheel: zoom. Drag: move. Double-click: fit.");
        // ClipToBounds keeps a zoomed or dragged picture inside its frame.
        stack.Children.Add(new Border
        {
            Child = picture,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            ClipToBounds = true,
        });
        return stack;
    }

    /// <summary>
    /// Builds the obstacle menu: add buttons, the list, and an editor for the selected entry.
    /// </summary>
    private Control ObstaclesPanel()
    {
        var panel = Panel("Obstacles (m)");
        var add = new WrapPanel();
        // Each button pairs a label with a factory that makes a default obstacle for the current
        // room, and a tooltip.
        foreach (var (label, make, tip) in new (string, Func<RoomSetup, RoomObstacle>, string)[]
        {
            ("+ Wall", RoomObstacle.NewWall, "An inner wall or a partition (plasterboard by default), across the room"),
            ("+ Box", RoomObstacle.NewBox, "A cabinet, a shelf or a desk (metal by default)"),
            ("+ Person or pet", RoomObstacle.NewPerson, "A person standing, or a pet (a man, a woman, a child, a dog or a cat: choose below): the body absorbs, the signal bends round it; at least 6 dB, more near either radio"),
        })
        {
            var button = new Button { Content = label, Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 4, 4) };
            ToolTip.SetTip(button, tip);
            // A new obstacle goes at the end of the list, is selected for editing, and is drawn.
            button.Click += (_, _) =>
            {
                _obstacles.Add(make(_setup));
                SelectObstacle(_obstacles.Count - 1);
                Update();
            };
            add.Children.Add(button);
        }
        panel.Children.Add(add);
        panel.Children.Add(_obstacleList);
        // A user's selection shows that obstacle; code that changes the selection under
        // _obsSyncing calls ShowObstacle itself.
        _obstacleList.SelectionChanged += (_, _) => { if (!_obsSyncing) ShowObstacle(); };
        _obsEditor.Children.Add(Pick("Material", _obsMaterial));
        // A material change goes through the same path as the size boxes, so it is written only
        // when an obstacle is selected and no sync is in progress.
        _obsMaterial.SelectionChanged += (_, _) => EditObstacle();
        _obsEditor.Children.Add(Pick("Who", _obsPerson));
        ToolTip.SetTip(_obsPerson, "A man (1.75 m), a woman (1.65 m), a child (1.20 m), a dog (0.60 m, 0.90 m long) or a cat (0.30 m, 0.45 m long): the figure and its usual size, which you can change below");
        // Changing who a person is replaces the entry with the figure of that type, sized for the
        // room height; other kinds of obstacle ignore the box.
        _obsPerson.SelectionChanged += (_, _) =>
        {
            int i = _obstacleList.SelectedIndex;
            // The handler returns during a sync, without a selection, or when the selected
            // obstacle is not a person.
            if (_obsSyncing || i < 0 || i >= _obstacles.Count || _obstacles[i].Kind != ObstacleKind.Person) return;
            // A missing selection counts as the first type, index 0.
            _obstacles[i] = _obstacles[i].AsPerson((PersonType)Math.Max(_obsPerson.SelectedIndex, 0), _setup.Height);
            SelectObstacle(i);
            Update();
        };
        // The five labels follow the order of _obsBoxes.
        string[] labels = { "x (middle)", "y (middle)", "Size along x", "Size along y", "Height" };
        for (int i = 0; i < 5; i++)
        {
            // The centre boxes start at 0; the size and height boxes have a minimum of 0.01 m, so
            // an obstacle keeps some extent.
            var box = new NumericUpDown
            {
                Width = 118,
                Minimum = i < 2 ? 0 : 0.01m, Maximum = 30, Increment = i < 2 ? 0.1m : 0.05m,
                FormatString = "0.00",
            };
            // The invariant format makes the boxes read and write a decimal point, whatever the
            // locale.
            box.NumberFormat = CultureInfo.InvariantCulture.NumberFormat;
            // Every box change writes the whole editor back into the selected obstacle.
            box.ValueChanged += (_, _) => EditObstacle();
            _obsBoxes[i] = box;
            var line = new DockPanel();
            DockPanel.SetDock(box, Dock.Right);
            line.Children.Add(box);
            line.Children.Add(new TextBlock { Text = labels[i], VerticalAlignment = VerticalAlignment.Center });
            _obsEditor.Children.Add(line);
        }
        // Removes the selected obstacle and keeps a neighbour selected.
        var remove = new Button { Content = "Remove", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        remove.Click += (_, _) =>
        {
            // Without a valid selection, there is nothing to remove.
            int i = _obstacleList.SelectedIndex;
            if (i < 0 || i >= _obstacles.Count) return;
            _obstacles.RemoveAt(i);
            // The selection moves to the same index, or to the new last one: removing index 2 of 3
            // selects 1, and removing the only entry leaves none and hides the editor.
            SelectObstacle(Math.Min(i, _obstacles.Count - 1));
            Update();
        };
        _obsEditor.Children.Add(remove);
        panel.Children.Add(_obsEditor);
        // Explains how obstacles act on the rays; the dragging it mentions is handled by
        // ObstacleMoved in the constructor.
        panel.Children.Add(Note(
            Inv($"A person: the body absorbs what goes into it, the signal bends round the head or a shoulder; ") +
            "at least 6 dB, more near the antenna or the receiver. " +
            "A ray through a wall or a box loses power at its two faces and in its thickness (ITU-R P.2040 " +
            "materials; metal stops it). Part of the field also bends around a wall or a box: over its top or " +
            "round a side, the easiest edge (knife edge, ITU-R P.526); a wall from wall to wall and up to the " +
            "ceiling has no edge to go round. Walls and boxes also reflect, once (Fresnel, like the room's " +
            "surfaces; not with Reflections: none); people do not. " +
            "Drag one in the cutaway to move it."));
        // The list is filled once here, while the panel is built.
        RefreshObstacles();
        return panel;
    }

    /// <summary>Shows the obstacles in the list, the selection kept where it still fits.</summary>
    private void RefreshObstacles()
    {
        // The list is rebuilt under the flag so the change of items does not open the editor.
        _obsSyncing = true;
        // The old index is read before the items are replaced.
        int i = _obstacleList.SelectedIndex;
        // Each entry is numbered from 1 in list order, followed by the obstacle's label.
        _obstacleList.ItemsSource = _obstacles.Select((o, n) => $"{n + 1}. {o.Label}").ToArray();
        // An index past the end moves to the last entry; an empty list gives -1, no selection.
        _obstacleList.SelectedIndex = Math.Min(i, _obstacles.Count - 1);
        _obsSyncing = false;
    }

    /// <summary>A new obstacle, or the one clicked in the cutaway, in the list and
    /// shown to be edited.</summary>
    private void SelectObstacle(int i)
    {
        // The list is rebuilt first, so an obstacle that was just added is there to select.
        RefreshObstacles();
        // Selecting under the flag stops the list handler, and ShowObstacle below runs once.
        _obsSyncing = true;
        _obstacleList.SelectedIndex = i;
        _obsSyncing = false;
        ShowObstacle();
    }

    /// <summary>The selected obstacle's values in the editor, if one is selected.</summary>
    private void ShowObstacle()
    {
        // An index out of range, including -1, hides the editor.
        int i = _obstacleList.SelectedIndex;
        _obsEditor.IsVisible = i >= 0 && i < _obstacles.Count;
        if (!_obsEditor.IsVisible) return;
        var o = _obstacles[i];
        _obsSyncing = true;
        // Writing the editor under _obsSyncing keeps EditObstacle from writing half-shown values
        // back.
        _obsMaterial.SelectedItem = o.Material;
        // Children 0 and 1 are the Material and Who rows, in the order ObstaclesPanel added them;
        // a person shows Who, anything else shows Material.
        _obsEditor.Children[0].IsVisible = o.Kind != ObstacleKind.Person;   // who a person is, the rest a material and a box
        _obsEditor.Children[1].IsVisible = o.Kind == ObstacleKind.Person;
        _obsPerson.SelectedIndex = (int)o.Person;
        // The values go into the boxes in the same order EditObstacle reads them back.
        double[] values = { o.X, o.Y, o.SizeX, o.SizeY, o.Height };
        for (int n = 0; n < 5; n++) _obsBoxes[n].Value = (decimal)values[n];
        _obsSyncing = false;
    }

    /// <summary>The editor's values into the selected obstacle, and the picture.</summary>
    private void EditObstacle()
    {
        // Writes the editor into the selected obstacle and redraws.
        int i = _obstacleList.SelectedIndex;
        // A sync in progress, or no valid selection, leaves the list untouched.
        if (_obsSyncing || i < 0 || i >= _obstacles.Count) return;
        // The record is replaced with a copy. An empty box reads 0; sizes and height are floored
        // at 0.01 m; a missing material keeps the old one.
        _obstacles[i] = _obstacles[i] with
        {
            Material = _obsMaterial.SelectedItem as RoomMaterial ?? _obstacles[i].Material,
            X = Value(0), Y = Value(1), SizeX = Math.Max(Value(2), 0.01), SizeY = Math.Max(Value(3), 0.01), Height = Math.Max(Value(4), 0.01),
        };
        // The label in the list is refreshed, because it can depend on the new values.
        RefreshObstacles();
        Update();
        // The local function reads box k, with an empty box as 0.
        double Value(int k) => (double)(_obsBoxes[k].Value ?? 0);
    }

    /// <summary>
    /// A label on the left and its combo box docked right, the same layout Row uses for numbers.
    /// </summary>
    private static Control Pick(string label, ComboBox box)
    {
        var line = new DockPanel();
        DockPanel.SetDock(box, Dock.Right);
        line.Children.Add(box);
        line.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return line;
    }

    /// <summary>
    /// Fills the floor, wall and ceiling boxes from the chosen scene, with one Update.
    /// </summary>
    private void ApplyScene()
    {
        // A cleared selection (-1) changes nothing.
        if (_scene.SelectedIndex < 0) return;
        var (_, floor, walls, ceiling) = Scenes[_scene.SelectedIndex];
        // The flag keeps the three material boxes from each running Update.
        _settingScene = true;
        _floor.SelectedItem = floor;
        _walls.SelectedItem = walls;
        _ceiling.SelectedItem = ceiling;
        _settingScene = false;
        Update();
    }

    /// <summary>
    /// The scene list's items and the saved Scene index both follow this order.
    /// </summary>
    private static readonly (string Name, RoomMaterial Floor, RoomMaterial Walls, RoomMaterial Ceiling)[] Scenes =
    {
        // A room: concrete floor and ceiling, plasterboard walls.
        ("Room", RoomMaterial.Concrete, RoomMaterial.Plasterboard, RoomMaterial.Concrete),
        // Outdoors: only the ground reflects.
        ("Outdoor (ground only)", RoomMaterial.WetGround, RoomMaterial.Open, RoomMaterial.Open),
        // Anechoic chamber: nothing reflects; the field is the direct ray.
        ("Anechoic chamber", RoomMaterial.Absorber, RoomMaterial.Absorber, RoomMaterial.Absorber),
    };
    /// <summary>
    /// Builds a labelled numeric box, registers it under key in _inputs, and wires its changes to
    /// Update.
    /// </summary>
    private Control Row(string label, string key, double value, double min, double max, double step, string format)
    {
        // The start value is set in the initializer, before the handler is attached, so building a
        // row runs no Update.
        var box = new NumericUpDown
        {
            Value = (decimal)value,
            Minimum = (decimal)min,
            Maximum = (decimal)max,
            Increment = (decimal)step,
            FormatString = format,
            Width = 118,
        };
        // The invariant number format makes typed decimals use a point.
        box.NumberFormat = CultureInfo.InvariantCulture.NumberFormat;
        // Every box shares this handler; its key picks the path.
        box.ValueChanged += (_, _) =>
        {
            // Under _batch, the writer runs Update itself afterwards.
            if (_batch) return;
            // An X, Y or Z turns about the board's axis, whatever angles were there
            // before.
            if (key is "RotX" or "RotY" or "RotZ" && _inputs.ContainsKey("Roll"))
            {
                // Only the change since the last shown value is applied: going from 0 to 90 on X
                // turns the board 90° about its own first axis.
                double shown = Value(key);
                // A key with no baseline yet counts from 0.
                double change = shown - _rotShown.GetValueOrDefault(key);
                _rotShown[key] = shown;
                // The axis index is 0 for X, 1 for Y and 2 for Z.
                int axis = key == "RotX" ? 0 : key == "RotY" ? 1 : 2;
                // The current pose is turned about the board axis and converted back to tilt, roll
                // and yaw; the current yaw is passed to that conversion as well.
                var (tilt, roll, yaw) = RoomOrientation.Angles(
                    RoomOrientation.TurnAboutBoardAxis(
                        RoomOrientation.Matrix(Value("Tilt"), Value("Roll"), Value("Yaw")),
                        axis, change),
                    Value("Yaw"));
                // The three angles are written under _batch, with the single Update below.
                _batch = true;
                _inputs["Tilt"].Value = (decimal)Math.Round(tilt, 4);
                _inputs["Roll"].Value = (decimal)Math.Round(roll, 4);
                _inputs["Yaw"].Value = (decimal)Math.Round(yaw, 4);
                _batch = false;
                // Recorded after rounding, so it equals what ShowXyz reads next and X, Y and Z
                // keep the values just typed.
                _xyzOrientation = (Value("Tilt"), Value("Roll"), Value("Yaw"));
                Update();
                return;
            }
            // A change of the slice height shows the slice in the cutaway and restarts the 1.5 s
            // hide timer; this is skipped while the rows are still being built.
            if (key == "Plane" && _inputs.Count >= 16) { _cutaway.SliceVisible = true; _hideSlice.Stop(); _hideSlice.Start(); }
            Update();
        };
        // A later Row with the same key would replace this box in the dictionary.
        _inputs[key] = box;
        var line = new DockPanel();
        DockPanel.SetDock(box, Dock.Right);
        line.Children.Add(box);
        line.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return line;
    }
    /// <summary>
    /// An empty box counts as 0.
    /// </summary>
    private double Value(string key) => (double)(_inputs[key].Value ?? 0);

    /// <summary>Writes the angles the board's own axes (the cube's) are at into X, Y and
    /// Z: one triple per board orientation, whatever way it was typed in. A hand-edited
    /// Tilt, Roll or Yaw is kept; what it changes is shown when X, Y or Z take hold of
    /// the board.</summary>
    private void ShowXyz()
    {
        // The X, Y and Z rows are built after the others, so early calls find no RotZ and return.
        if (!_inputs.ContainsKey("RotZ")) return;
        var now = (Value("Tilt"), Value("Roll"), Value("Yaw"));
        // If the angles still match what X, Y and Z last described, the boxes are left as they
        // are.
        if (_xyzOrientation == now) return;
        // The X, Y and Z angles come from the orientation matrix of the current tilt, roll and
        // yaw.
        var (xa, ya, za) = RoomOrientation.AnglesXyz(RoomOrientation.Matrix(now.Item1, now.Item2, now.Item3));
        // The boxes are written under _batch, so these writes do not count as turns of the board.
        _batch = true;
        _inputs["RotX"].Value = (decimal)Math.Round(xa, 1);
        _inputs["RotY"].Value = (decimal)Math.Round(ya, 1);
        _inputs["RotZ"].Value = (decimal)Math.Round(za, 1);
        _batch = false;
        // The new values become the baselines, so the next typed X, Y or Z turns by its difference
        // from them.
        foreach (var key in new[] { "RotX", "RotY", "RotZ" }) _rotShown[key] = Value(key);
        _xyzOrientation = now;
    }

    /// <summary>
    /// Rebuilds the setup from every input and redraws the cutaway, cube, slice, legend, readout
    /// and summary.
    /// </summary>
    private void Update()
    {
        // Every change made while the constructor builds the rows ends here, until all 16 boxes
        // exist.
        if (_inputs.Count < 16) return;   // still being built
        // X, Y and Z are brought up to date first, from the tilt, roll and yaw the setup is about
        // to use.
        ShowXyz();
        double w = Value("W"), d = Value("D"), h = Value("H");
        // Positions are clamped into the room, but the boxes keep what was typed: an X of 4 in a
        // room 3 m wide places the antenna at x 3.
        _setup = new RoomSetup
        {
            Width = w,
            Depth = d,
            Height = h,
            X = Math.Clamp(Value("X"), 0, w),
            Y = Math.Clamp(Value("Y"), 0, d),
            Z = Math.Clamp(Value("Z"), 0, h),
            TiltDeg = Value("Tilt"),
            YawDeg = Value("Yaw"),
            RollDeg = Value("Roll"),
            TxPowerDbm = Value("Pt"),
            RxGainDbi = Value("Grx"),
            SensitivityDbm = Value("Sens"),
            Floor = _floor.SelectedItem as RoomMaterial ?? RoomMaterial.Absorber,
            Walls = _walls.SelectedItem as RoomMaterial ?? RoomMaterial.Absorber,
            Ceiling = _ceiling.SelectedItem as RoomMaterial ?? RoomMaterial.Absorber,
            Bounces = Math.Max(_bounces.SelectedIndex, 0),
            Interference = _display.SelectedIndex == 1,
            RxPolarisation = (RxPolarisation)Math.Max(_rxPol.SelectedIndex, 0),
            Obstacles = _obstacles.Count == 0 ? Array.Empty<RoomObstacle>() : _obstacles.ToArray(),
        };
        // The slice stays within the room, so a height of 3 m in a 2.7 m room draws the slice at
        // 2.7 m.
        _planeZ = Math.Clamp(Value("Plane"), 0, h);

        // The slice grid is 80×64 cells for the average display; interference uses 240×192, three
        // times finer each way.
        const int ni = 80, nj = 64;
        // A fixed scale: only the cutaway is redrawn, in its colours.
        var locked = _lockedScale;
        // During the GIF only the cutaway changes; the slice, legend and summary keep the values
        // they had at the start.
        if (locked != null)
        {
            _cutaway.Fine = _setup.Interference;
            _cutaway.Show(_setup, locked, _planeZ);
            return;
        }
        // Interference gets the finer grid, so the standing-wave dips are resolved in the slice.
        var grid = _setup.Interference ? _room.Plane(_setup, _planeZ, 240, 192) : _room.Plane(_setup, _planeZ, ni, nj);
        _cutaway.Fine = _setup.Interference;
        // The slice grid gives the covered fraction against the sensitivity, and the weakest and
        // strongest levels.
        var (covered, weakest, strongest) = RoomCoverage.Summary(grid, _setup.SensitivityDbm);
        // The colours are stretched over the levels in the room: the picture's
        // contrast, whatever the absolute power. The levels are sampled on the six
        // surfaces (24 × 16 points each); bottom and top are their 2nd and 98th
        // percentiles, the bottom no lower than the sensitivity, at least 3 dB apart.
        const int ceilN = 24, ceilNj = 16;
        // 24×16 = 384 points per surface on six surfaces, 2304 levels in all.
        var shown = new double[ceilN * ceilNj * 6];
        // Each iteration writes only its own six slots, 6n to 6n+5, so the iterations share no
        // element of the array.
        Parallel.For(0, ceilN * ceilNj, n =>
        {
            // n splits into column i and row j; the +0.5 puts each sample at the middle of its
            // cell, from 1/48 to 47/48 of the span.
            int i = n / ceilNj, j = n % ceilNj;
            double fx = (i + 0.5) / ceilN, fy = (j + 0.5) / ceilNj;
            // The six slots hold the floor, the ceiling, the walls at y = 0 and y = D, and the
            // walls at x = 0 and x = W.
            shown[6 * n] = _room.PowerDbm(_setup, fx * _setup.Width, fy * _setup.Depth, 0);
            shown[6 * n + 1] = _room.PowerDbm(_setup, fx * _setup.Width, fy * _setup.Depth, _setup.Height);
            shown[6 * n + 2] = _room.PowerDbm(_setup, fx * _setup.Width, 0, fy * _setup.Height);
            shown[6 * n + 3] = _room.PowerDbm(_setup, fx * _setup.Width, _setup.Depth, fy * _setup.Height);
            shown[6 * n + 4] = _room.PowerDbm(_setup, 0, fx * _setup.Depth, fy * _setup.Height);
            shown[6 * n + 5] = _room.PowerDbm(_setup, _setup.Width, fx * _setup.Depth, fy * _setup.Height);
        });
        // Sorting makes the percentiles plain index lookups.
        Array.Sort(shown);
        // The 2nd percentile is index (int)(0.02·2303) = 46, raised to the sensitivity if lower: a
        // −95 dBm level with −90 dBm sensitivity gives a bottom of −90.
        double low = Math.Max(shown[(int)(0.02 * (shown.Length - 1))], _setup.SensitivityDbm);
        // The 98th percentile is index (int)(0.98·2303) = 2256.
        double high = shown[(int)(0.98 * (shown.Length - 1))];
        // A span under 3 dB is widened: a bottom of −90 and a top of −88 become −90 and −87.
        if (high < low + 3) high = low + 3;
        var scale = _lockedScale ?? new PowerScale(low, high, _setup.SensitivityDbm);

        // The cutaway is given the setup, the scale and the slice height for this redraw.
        _cutaway.Show(_setup, scale, _planeZ);
        // The cube follows the pose in the setup.
        _cube.Show(_setup, 0);
        // Under _syncing, the slider's handler does not write back into the Plane box.
        _syncing = true;
        // The maximum is set before the value, so a slice height up to the new room height fits
        // the slider.
        _height.Maximum = h;
        _height.Value = _planeZ;
        _syncing = false;
        // The height under the slider, to 0.01 m.
        _heightText.Text = Inv($"{_planeZ:0.00} m");
        // The slice view draws the same grid that the summary is computed from, on the shared
        // scale.
        _top.Show(_setup, _planeZ, grid, scale);
        // The legend is redrawn on every full Update, because the scale changes with the room.
        DrawLegend(scale);
        // A clicked point is recomputed against the new setup, moved inside the room if the room
        // shrank.
        if (_clicked is (var where, var x, var y, var z))
        {
            // The readout of a clicked point, recomputed for the new setup; a point on a
            // wall or the floor stays on it.
            double px = Math.Clamp(x, 0, w), py = Math.Clamp(y, 0, d);
            // A point on the slice follows the slice height; other points are clamped to the room
            // height.
            double pz = where == "Slice" ? _planeZ : Math.Clamp(z, 0, h);
            // Points on a wall are pinned to it: a point on "Wall x = W" at x 5 moves to x 6 when
            // the room is widened to 6 m.
            if (where == "Wall y = 0") py = 0;
            if (where == "Wall y = D") py = d;
            if (where == "Wall x = 0") px = 0;
            if (where == "Wall x = W") px = w;
            // A floor point stays at height 0.
            if (where == "Floor") pz = 0;
            // ShowPoint redraws the readout and the marks for the recomputed point.
            ShowPoint(where, px, py, pz);
        }
        // The covered fraction is printed as a percentage, and the margin is the weakest level
        // minus the sensitivity.
        _summary.Text = Inv($"Slice at {_planeZ:0.00} m: {covered:P0} of the room above the sensitivity ") +
            Inv($"({_setup.SensitivityDbm:0} dBm); ") +
            Inv($"weakest {weakest:0.0} dBm, strongest {strongest:0.0} dBm. Margin at the weakest point: ") +
            Inv($"{weakest - _setup.SensitivityDbm:0.0} dB.");
        // In interference mode, the summary adds how deep the phase makes the dips below the
        // average.
        if (_setup.Interference)
        {
            // What the phase adds over the average: the dips of the standing waves.
            var average = _room.Plane(_setup with { Interference = false }, _planeZ, grid.GetLength(0), grid.GetLength(1));
            // The average plane is computed on the same grid size, so the two arrays match cell
            // for cell.
            var dips = new List<double>();
            // Cast flattens both 2-D arrays in the same row-major order, so Zip pairs the same
            // cells.
            foreach (var (a, i) in average.Cast<double>().Zip(grid.Cast<double>()))
                dips.Add(a - i);
            // Sorted, the last entry is the deepest dip, and index (int)(0.9·(n−1)) is the 90th
            // percentile.
            dips.Sort();
            // d10 is the depth that 10 % of the slice exceeds.
            double dip = dips[^1], d10 = dips[(int)(0.9 * (dips.Count - 1))];
            // A deepest dip under 0.5 dB is reported as no fading, the direct ray alone.
            _summary.Text += dip < 0.5
                ? " Fading: none, nothing reflects (only the direct ray reaches each point)."
                : Inv($" Fading: dips down to {dip:0.0} dB below the average; 10 % of the slice more than {d10:0.0} dB below.");
        }
    }

    /// <summary>The colour scale, redrawn with the picture: a square of the weak colour
    /// for below the sensitivity, then the colours from the lowest to the highest level,
    /// with five levels written under them.</summary>
    private void DrawLegend(PowerScale scale)
    {
        // The legend is cleared and rebuilt from scratch for each scale.
        _legend.Children.Clear();
        // The first square shows the colour used below the sensitivity.
        _legend.Children.Add(new Border { Width = 14, Height = 14, Background = PowerScale.WeakBrush, [Canvas.LeftProperty] = 0.0, [Canvas.TopProperty] = 0.0 });
        _legend.Children.Add(new TextBlock { Text = "below sensitivity", FontSize = 12, [Canvas.LeftProperty] = 18.0, [Canvas.TopProperty] = -1.0 });
        // The colour bar starts 150 px in, after the "below sensitivity" caption, and is 360 px
        // long.
        const double x0 = 150, width = 360;
        // 60 strips of 6 px each make up the bar.
        const int n = 60;
        // Each strip adds 0.5 px of width, overlapping the next, so no gaps show between the
        // strips.
        for (int i = 0; i < n; i++)
        {
            // Each strip is coloured at its midpoint: with a bottom of −90 and a top of −50, strip
            // 0 is −89.67 dBm and strip 59 is −50.33 dBm.
            double level = scale.Low + (scale.High - scale.Low) * (i + 0.5) / n;
            // Each strip sits at x0 + i·6 px on the canvas.
            _legend.Children.Add(new Border
            {
                Width = width / n + 0.5,
                Height = 14,
                Background = scale.Brush(level),
                [Canvas.LeftProperty] = x0 + i * width / n,
                [Canvas.TopProperty] = 0.0,
            });
        }
        // Five labels at the quarter points of the range: −90, −80, −70, −60 and −50 dBm for a
        // range of −90 to −50.
        for (int i = 0; i <= 4; i++)
        {
            // The labels mark the exact scale ends and quarter points, not strip midpoints.
            double level = scale.Low + (scale.High - scale.Low) * i / 4;
            // Each label is shifted 16 px left, so it sits roughly centred under its point of the
            // bar.
            _legend.Children.Add(new TextBlock
            {
                Text = Inv($"{level:0} dBm"),
                FontSize = 11,
                Foreground = Brushes.DimGray,
                [Canvas.LeftProperty] = x0 + width * i / 4 - 16,
                [Canvas.TopProperty] = 16.0,
            });
        }
    }
}
