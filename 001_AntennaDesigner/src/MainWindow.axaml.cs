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
    bool Ctrl => (_modifiers & KeyModifiers.Shift) != 0;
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
    readonly List<(double f, double energy)> _energy = new();
    double _energyTarget;

    /// <summary>
    /// Non-printing control characters mark where a link starts and ends in the log, since typed
    /// log text is unlikely to contain them.
    /// </summary>
    const char LinkStart = '\u0001';
    const char LinkEnd = '\u0002';
    int _logLength;
    bool _refreshingExcited;
}
