using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    KeyModifiers _modifiers;
    /// <summary>
    /// macOS uses the Command key (Meta) for shortcuts; other platforms use Control.
    /// </summary>
    static KeyModifiers CommandKey => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
    bool ShiftHeld => (_modifiers & KeyModifiers.Shift) != 0;
    // Snap: Control or Meta held, Shift not.
    bool SnapClick => (_modifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0 && (_modifiers & KeyModifiers.Shift) == 0;

    readonly AppSettings _settings;
    AntennaProject _project = AntennaProject.CreateDefault();
    string? _projectPath;
    bool _dirty;
    readonly string _captureDir;
    TaskCompletionSource? _runDone;

    EvaluatedModel? _model;
    Mesh? _mesh;

    // the model of the last run, for comparing reruns while it is in flight
    EvaluatedModel? _runModel;
    Mesh? _runMesh;

    // small but disconnected leftovers, found off the UI thread after the initial draw
    Task<List<UnusedShape>>? _unusedFound;
    readonly List<UnusedShape> _unusedShown = new();
    readonly HashSet<string> _unusedWarnings = new();

    PortResults? _results;

    // the unloaded single-shape run against the finished mesh, per feed port, computed
    // on demand and dropped with the results
    ReferenceTrace? _reference;

    // the matching network chosen for that feed: one search shared between the Matching
    // tab and the impedance window, dropped and re-searched whenever the results change
    MatchingNetwork? _match;
    /// <summary>
    /// Kept with the results time so a later comparison can tell whether the shown results still
    /// belong to the current run.
    /// </summary>
    string? _resultsHash;
    DateTime _resultsTime;

    DataTips? _s11Tips, _zTips, _vswrTips, _smithTips;
    DataTips[] _patternTips = Array.Empty<DataTips>();
    FarFieldResult? _farField;
    SurfaceCurrentResult? _currents;
    WaveFieldResult? _wave;
    CancellationTokenSource? _cts;
    OpenEmsRunner? _runner;

    readonly UndoHistory _history = new();
    Parameter? _tuneParameter;
    bool _tuneUpdating;

    readonly StringBuilder _log = new();
    readonly DispatcherTimer _logTimer;

    readonly ObservableCollection<string> _layerChoices = new();
    readonly ObservableCollection<string> _metalChoices = new();
    string? _layerSignature;

    public ObservableCollection<string> LayerChoices => _layerChoices;
    public ObservableCollection<string> MetalChoices => _metalChoices;

    /// <summary>
    /// Falls back to "Top" when the project has no metal layers, so callers always get a name.
    /// </summary>
    string TopMetal => _project.MetalLayerNames.FirstOrDefault() ?? "Top";

    // marker on the change currently behind the heavy-project caution; lives with the
    // window so reopening a file asks again even if the same name comes back
    (AntennaProject Project, string Path)? _heavyLast;

    // caution thresholds: past these a plain run takes a while, so it is worth a stop
    const int HeavyItems = 10000;   // shapes and vias together
    const int HeavyCorners = 1000000;

    /// <summary>
    /// Counts corners as semicolon separators plus one, so "0,0;1,0;1,1" gives 3; a null, empty or
    /// whitespace-only point list counts 0.
    /// </summary>
    static int Corners(AntennaProject project)
        => project.Shapes.Sum(s => string.IsNullOrWhiteSpace(s.Points) ? 0 : s.Points.Count(c => c == ';') + 1);

    /// <summary>
    /// Either limit alone makes a project heavy, and reaching it counts: 9,999 shapes plus 1 via
    /// already meets HeavyItems.
    /// </summary>
    static bool IsHeavy(AntennaProject project)
        => project.Shapes.Count + project.Vias.Count >= HeavyItems || Corners(project) >= HeavyCorners;

    Dictionary<string, string>? _tuneBackup;
    string? _presetSignature;
    bool _bindingForm;
    bool _showingPreset;
    bool _syncingSelection;

    // selection order of the geometry (shape rows and excited feeds), restored over grid
    // syncs that shuffle it: a feed selected in both the grid and the list toggles instead
    // of landing once at the top of the order
    readonly List<object> _selectionOrder = new();

    TraceImpedanceWindow? _z0Window;
    List<(object Item, Point2[] Points)>? _moveOrigin;
    bool _movePending;

    const int HandleStride = 3;
    VolumeDef? _resizeVolume;
    ShapeDef? _resizeShape;
    double[]? _resizeOrigin;
    Point2[]? _resizePoints;
    const int FeedEndHandle = 1000;
    FeedDef? _resizeFeed;
    Point2 _resizeFeedStart;
    ShapeDef? _rightClickedShape;
    bool _tourOpen;
    TourOverlay? _tour;
    MeshSliceWindow? _meshSlice;
    RfCalculatorWindow? _rfCalculator;
    Parameter? _rightClickedParameter;
    bool _sweepStop;
    string? _lastRunInfo;
    SmithMatch.MainForm? _smith;
    bool _closeConfirmed;
    readonly List<(double Time, double Db)> _energy = new();
    double _energyTarget;

    /// <summary>
    /// Non-printing control characters mark where a link starts and ends in the log, since typed
    /// log text is unlikely to contain them.
    /// </summary>
    const char LinkStart = '\u0001';
    const char LinkEnd = '\u0002';
    int _logLength;
    bool _refreshingExcited;

    public MainWindow()
    {
        InitializeComponent();
        _settings = AppSettings.Load();
        string[] args = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args ?? [];
        _captureDir = Arg(args, "--capture");
        _logTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _logTimer.Tick += LogTimer_Tick;
        _s11Tips = new DataTips(S11Plot);
        _zTips = new DataTips(ZPlot);
        _vswrTips = new DataTips(VswrPlot);
        _smithTips = new DataTips(SmithPlot);
        _patternTips = [new DataTips(PatternXY), new DataTips(PatternXZ), new DataTips(PatternYZ)];

        // The template columns of the tables, in the order the XAML gives them.
        void Cells(DataGrid grid, int column, IDataTemplate cell, IDataTemplate edit)
            => (((DataGridTemplateColumn)grid.Columns[column]).CellTemplate, ((DataGridTemplateColumn)grid.Columns[column]).CellEditingTemplate) = (cell, edit);
        Cells(ShapesGrid, 1, CreateKindCellTemplate(), CreateKindEditTemplate());
        Cells(ShapesGrid, 2, CreateShapeLayerCellTemplate(), CreateShapeLayerEditTemplate());
        Cells(FeedsGrid, 1, CreateModeCellTemplate(), CreateModeEditTemplate());
        Cells(FeedsGrid, 2, CreateFeedLayerCellTemplate(), CreateFeedLayerEditTemplate());
        Cells(FeedsGrid, 3, ToLayerCell, ToLayerEditCell);
        Cells(ViasGrid, 1, FromLayerCell, FromLayerEditCell);
        Cells(ViasGrid, 2, ToLayerCell, ToLayerEditCell);
        Cells(VolumesGrid, 2, ShapeCell, ShapeEditCell);
        Cells(VolumesGrid, 3, MaterialCell, MaterialEditCell);
        Cells(StackupGrid, 1, KindCell, KindEditCell);
        foreach (var grid in new[] { ParametersGrid, ShapesGrid, FeedsGrid, ViasGrid, HolesGrid, VolumesGrid, StackupGrid })
        {
            SortByValue(grid);
            grid.AddHandler(TextInputEvent, GridTextInput, RoutingStrategies.Tunnel);
            grid.AddHandler(KeyDownEvent, GridCopyPaste, RoutingStrategies.Tunnel);
        }
        ParametersGrid.AddHandler(PointerPressedEvent, OnParameterRowRightPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        ShapesGrid.AddHandler(PointerPressedEvent, OnShapeRowRightPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        RowMenu(FeedsGrid, DuplicateFeed_Click, RemoveFeed_Click);
        RowMenu(ViasGrid, DuplicateVia_Click, RemoveVia_Click);
        RowMenu(HolesGrid, DuplicateHole_Click, RemoveHole_Click);
        RowMenu(VolumesGrid, DuplicateVolume_Click, RemoveVolume_Click);

        // The 2-D view reports what is done in it; the window edits the project.
        Geometry.ShapeClicked += SelectShape;
        Geometry.VolumeClicked += OnVolumeClicked;
        Geometry.FeedClicked += SelectFeed;
        Geometry.ViaClicked += SelectVia;
        Geometry.HoleClicked += SelectHole;
        Geometry.EmptyClicked += OnGeometryEmpty;
        Geometry.ShapeRightClicked += ShapeRightClicked;
        Geometry.MoveStarted += MoveStarted;
        Geometry.MoveDelta += MoveDelta;
        Geometry.MoveEnded += MoveEnded;
        Geometry.ResizeStarted += ResizeStarted;
        Geometry.ResizeTo += ResizeTo;
        Geometry.ResizeEnded += ResizeEnded;
        Geometry.CornerAdded += AddPolygonCorner;
        Geometry.CornerRemoved += RemovePolygonCorner;
        Geometry.BoxSelected += BoxSelect;
        Geometry.ProbeClicked += OnGeometryClicked;
        Geometry.ProbeDragged += OnTraceClicked;
        Geometry.LengthClicked += MeasureTraceLength;
        Geometry.CursorMoved += OnCursorMoved;
        Geometry.Nudge += Nudge;
        Geometry.SelectToolRequested += OnSelectToolClick;
        Geometry.MoveBlocked = MoveBlockedReason;
        Geometry.Snap = OnGrid;
        Board3D.VolumeClicked += OnVolumeClicked;
        Board3D.VolumeMoved += ApplyVolumeMove;
        Board3D.SliceChanged += SliceTo;
        Board3D.SnapSlice = SnapAxis;
        Board3D.SliceAxisShown += OpenSlice;
        MatchPanel.ApplyMatch = ApplyMatch;
        MatchPanel.SendToSmithMatch = SendToSmithMatch;
        // An error report may take the open project along.
        ErrorWindow.OpenProject = ProjectSnapshot;

        ViewTabs.TemplateApplied += TabArrows;
        ViewTabs.TemplateApplied += OnTabScrollLoaded;
        ViewTabs.Template = CreateScrollingTabControlTemplate();
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, TrackKeyModifiers, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, TrackPointerModifiers, RoutingStrategies.Tunnel, handledEventsToo: true);

        ShowReportMenu.IsChecked = _settings.ShowReportAfterRun;
        UseGpuMenu.IsChecked = _settings.UseGpu;
        ShowRunTarget();
        LoadProject(_project);
        Opened += async (_, _) => await Start(args);
    }

    /// <summary>What the window does once it is open: a command-line mode (the project named first
    /// on the command line, --shot, --capture or --room-gif), or the last project, the licence notes
    /// and, at the first start, the tour.</summary>
    internal async Task Start(string[] a)
    {
        if (a is [var file, ..] && !file.StartsWith('-'))
            LoadProject(AntennaProject.Load(file), file);
        if (a.Contains("--shot")) { await AutoRunAsync(a); return; }
        if (_captureDir != null) { await CaptureAll(_captureDir); return; }
        if (Arg(a, "--room-gif") is { } gif) { await RoomGifMode(gif); return; }
        if (a.Length == 0 && File.Exists(_settings.LastProject))
        {
            try
            {
                var project = AntennaProject.Load(_settings.LastProject);
                if (IsHeavy(project)) { _heavyLast = (project, _settings.LastProject); await AskHeavyLastProject(); }
                else LoadProject(project, _settings.LastProject);
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException)
            {
                StatusText.Text = "The last project could not be opened: " + ex.Message;
            }
        }
        ShowTrialNotice();
        await ShowTrialWindow();
        await ShowNewVersionWindow();
        if (!_settings.TourDone)
            await StartTour(_projectPath == null);
    }
}
