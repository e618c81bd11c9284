using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.TickGenerators;
using AntennaCore.OpenEms;
using AntennaCore.Propagation;
using AntennaCore.Terrain;
using Color = Avalonia.Media.Color;
using Colors = ScottPlot.Colors;
using FontWeight = Avalonia.Media.FontWeight;
using Image = Avalonia.Controls.Image;
using Orientation = Avalonia.Layout.Orientation;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace AntennaDesigner;

/// <summary>
/// The range of a link: the received power against the distance, from the antenna gain the simulation computed
/// (realized, best toward the horizon or averaged over it, the antenna turned as in the room view), over smooth
/// ground: two rays over a curved Earth, against free space and the empirical Okumura-Hata curve (from
/// measurements, so it includes the buildings). Also a gateway's gain and height, the receiver's sensitivity, the
/// fade margin, and the ranges they give. As the map coverage tool, the same link over the real terrain.
/// </summary>
public sealed partial class RangeWindow : Window
{
    /// <summary>
    /// Range draws the smooth-ground plot; Coverage swaps it for the map tab, and Update then skips
    /// the plot entirely.
    /// </summary>
    private readonly RangeTool _tool;
    private readonly TextBlock _rangeReadout = new()
    {
        Text = "Click the graph to read the received power at a distance.", Foreground = Brushes.Gray,
        Margin = new Thickness(0, 0, 0, 4), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };
    /// <summary>
    /// The three loss curves of the last Update, kept so a click can read them without recomputing.
    /// Null in Coverage mode, where the plot is never drawn.
    /// </summary>
    private (Func<double, double> Free, Func<double, double> Curved, Func<double, double> Hata)? _loss;
    /// <summary>
    /// The clicked distance as log10 of metres, between 1 and 5. It survives redraws, so the mark
    /// comes back after the form changes.
    /// </summary>
    private double? _clickLog;
    private IPlottable? _rangeMark;
    private readonly Border _rangeBanner = new()
    {
        CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8), Margin = new Thickness(0, 8, 0, 0),
        Background = new SolidColorBrush(Color.FromRgb(31, 111, 209)),
    };
    private readonly TextBlock _rangeText = new() { FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly WrapPanel _rangeTiles = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly AvaPlot _plot = new() { MinHeight = 380 };
    /// <summary>
    /// Deg holds the best gain toward the horizon and Gain the average, both in dBi; Update reads
    /// them by these names.
    /// </summary>
    private readonly (double Deg, double Gain)? _simulated;
    private readonly Dictionary<string, NumericUpDown> _in = new();
    private Control? _gainTypedRow;
    private readonly ComboBox _gainMode = new() { MinWidth = 150 }, _sens = new() { MinWidth = 150 }, _ground = new() { MinWidth = 150 }, _pol = new() { MinWidth = 150 }, _area = new() { MinWidth = 150 };
    private readonly TextBlock _gainNote = new()
    {
        TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 0, 0, 6),
    };
    private readonly AppSettings _settings;
    /// <summary>
    /// Update returns until the constructor has built every box it reads; the handlers wired during
    /// construction can fire before that.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The last budget figures from Update. The click readout, the coverage and the terrain link
    /// read these instead of the boxes.
    /// </summary>
    private double _eirp;
    private double _gr;
    private double _needed;
    private double _fHz;

    public RangeWindow(FarFieldResult? farField, double mismatch, RoomSetup? orientation, string projectName, AppSettings settings, RangeTool tool = RangeTool.Range)
    {
        _settings = settings;
        _tool = tool;
        DialogKit.Dialog(this, $"{(tool == RangeTool.Coverage ? "Map coverage" : "Range")} (beta) - {projectName}", 1180, false);
        Height = 760;
        CanResize = true;
        ShowInTaskbar = true;

        // Rounded to 0.1 MHz to match the box's "0.#" format; 868 MHz when there is no simulation.
        var frequency = farField is not null ? Math.Round(farField.FrequencyHz / 1e6, 1) : 868;
        if (farField is not null)
        {
            // The radiator's gain from the simulation, as the antenna sits in the room: realized (with the mismatch),
            // best toward the horizon and averaged over it, turned the way the room view turns it.
            var simulated = HorizonGain.Of(farField, orientation, mismatch);
            _simulated = (simulated.PeakDbi, simulated.MeanDbi);
        }

        var form = new StackPanel { Width = 360, Margin = new Thickness(12) };

        Section("Radio");
        Row("Frequency (MHz)", Num("F", frequency, 1, 100000, 1, "0.#"),
            "The carrier frequency: 868 MHz is the European LoRa band, 2450 MHz Wi-Fi and Bluetooth. A higher frequency " +
            "loses more over the same distance.");
        Row("Transmit power (dBm)", Num("Pt", 14, -30, 36, 1, "0.#"),
            "14 dBm is the usual limit of 868 MHz LoRa in Europe (25 mW ERP)");
        Row("Losses: cable, casing (dB)", Num("Loss", 0, 0, 40, 0.5, "0.#"),
            "What is lost between the radio and the antenna (cable, connector, the casing around it). Subtracted from " +
            "the transmit power.");

        Section("This antenna");
        // Update reads index 0 as "best" and any other simulated index as "average", and tests for
        // the exact text "Typed in". The order and that text must stay as they are.
        _gainMode.ItemsSource = farField is not null
            ? new[] { "Simulated, best toward the horizon", "Simulated, average over the horizon", "Typed in" }
            : new[] { "Typed in" };
        _gainMode.SelectedIndex = 0;
        _gainMode.SelectionChanged += (_, _) => Update();
        Row("Gain", _gainMode,
            "Where this antenna's gain comes from: the simulation (realized gain, with the mismatch, toward the " +
            "horizon, the antenna turned as in the room view), or a number you type.");
        // Update hides this row whenever the gain comes from the simulation.
        _gainTypedRow = Row("Gain typed in (dBi)", Num("Gt", 2.15, -30, 20, 0.5, "0.##"), "2.15 dBi: a half-wave dipole");
        form.Children.Add(_gainNote);
        Row("Height above the ground (m)", Num("H1", 1.5, 0.1, 500, 0.5, "0.#"),
            "How high this antenna is above the ground: a hand-held device 1.5 m, a mast more. Higher antennas see farther.");

        Section("The other end (a gateway)");
        Row("Antenna gain (dBi)", Num("Gr", 3, -10, 20, 0.5, "0.##"), "A gateway's whip or collinear: 2 to 6 dBi");
        // The receivers come first and "Typed in" comes last, at index LoRaSensitivities.Length.
        // Update moves the selection there when the box no longer matches a preset.
        _sens.ItemsSource = LinkRange.LoRaSensitivities.Select(s => $"{s.Name}: {s.SensitivityDbm} dBm").Append("Typed in").ToArray();
        _sens.SelectedIndex = LinkRange.DefaultReceiver;
        _sens.SelectionChanged += (_, _) =>
        {
            // Choosing "Typed in" keeps whatever is in the box. Setting Value also fires the box's
            // ValueChanged, so Update runs twice here.
            if (_sens.SelectedIndex < LinkRange.LoRaSensitivities.Length)
                _in["Sens"].Value = (decimal)LinkRange.LoRaSensitivities[_sens.SelectedIndex].SensitivityDbm;
            Update();
        };
        Row("Receiver", _sens,
            "The receiver: LoRa (a higher spreading factor hears weaker signals but sends slower), Sigfox, LTE-M or " +
            "NB-IoT. Fills the sensitivity below; set the frequency and the transmit power of the radio too (868 MHz " +
            "and 14 dBm for LoRa and Sigfox in Europe; a cellular device sends 23 dBm in its band, 700-900 MHz).");
        Row("Sensitivity (dBm)", Num("Sens", -137, -160, 0, 0.5, "0.#"),
            "The weakest signal the receiver still decodes. The lower, the farther the range.");
        Row("Height above the ground (m)", Num("H2", 15, 0.1, 500, 1, "0.#"),
            "How high the gateway's antenna is above the ground: on a roof or a mast, 10 to 30 m.");

        Section("Path");
        Row("Fade margin (dB)", Num("Margin", 10, 0, 40, 1, "0"),
            "Kept above the sensitivity for fading and the unknowns: 10 to 20 dB outdoors");
        _ground.ItemsSource = Ground.All;
        _ground.SelectedIndex = 0;
        _ground.SelectionChanged += (_, _) => Update();
        // The polarisation is a choice between two things: offering an ellipse here too would pretend that the
        // simulation was run for it, and it was not.
        _pol.ItemsSource = new[] { "Vertical (upright whip)", "Horizontal" };
        _pol.SelectedIndex = 0;
        _pol.SelectionChanged += (_, _) => Update();
        _area.ItemsSource = new[] { "Open country", "Suburban", "Small or medium city", "Large city" };
        _area.SelectedIndex = 1;
        _area.SelectionChanged += (_, _) => Update();
        // In Coverage mode these three combos stay off the form at their defaults; Update returns
        // before reading them.
        if (tool == RangeTool.Range)
        {
            Row("Ground", _ground, "What the ground is: it sets how much of the signal it reflects towards the receiver (two-ray model). Wet ground and sea reflect more than dry ground.");
            // The polarisation of both antennas: the ground reflects horizontal and vertical signals differently at a grazing angle.
            Row("Polarisation", _pol, "The polarisation of both antennas: vertical for an upright whip, horizontal for a lying dipole. The ground reflects them differently.");
            Row("Area (Okumura-Hata)", _area, "The kind of surroundings for the Okumura-Hata curve (from measurements): it includes the loss of the buildings of that kind of area.");
        }

        var panel = new DockPanel();
        var formScroll = new ScrollViewer { Content = form, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        DockPanel.SetDock(formScroll, Dock.Left);
        panel.Children.Add(formScroll);

        // The coverage tool has no distance plot, so _plot stays out of the window and _loss stays
        // null.
        if (tool == RangeTool.Coverage)
        {
            panel.Children.Add(BuildTerrainTab());
        }
        else
        {
        var right = new DockPanel { Margin = new Thickness(0, 12, 12, 12) };

        var banner = new StackPanel();
        banner.Children.Add(_rangeText);
        banner.Children.Add(_rangeTiles);
        _rangeBanner.Child = banner;
        var checks = new StackPanel();
        checks.Children.Add(_rangeBanner);
        checks.Children.Add(new TextBlock
        {
            Text = "Smooth ground: no hills, buildings or trees on the path. Tools > Map coverage shows the link over the real terrain.",
            Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        DockPanel.SetDock(checks, Dock.Bottom);
        right.Children.Add(checks);

        // The reading at a distance you clicked, over the plot.
        DockPanel.SetDock(_rangeReadout, Dock.Top);
        right.Children.Add(_rangeReadout);
        right.Children.Add(_plot);
        // Click the curve and read the link at that distance. Click rather than drag: dragging moves the plot.
        ToolTip.SetTip(_plot, "Click to read the received power at a distance. Wheel: zoom, drag: move, double-click: show everything.");
        // The plot's x axis is log10 of metres, and the clamp keeps a click off the edges inside
        // 10 m to 100 km. For example x = 3.3 reads as about 1995 m.
        OnPlotClick(_plot, x =>
        {
            // The plot spans 10 m to 100 km.
            _clickLog = Math.Clamp(x, 1, 5);
            ShowRangeMark();
        });
        panel.Children.Add(right);
        }
        Content = panel;

        ((IAxis)_plot.Plot.Axes.Bottom).Label.Text = "Distance";
        ((IAxis)_plot.Plot.Axes.Left).Label.Text = "Received power (dBm)";

        // Set only now, after every box and combo exists, so this first Update draws the whole
        // window once.
        _ready = true;
        Update();

        // Registers the box under its key for V. A repeated key would replace the earlier box.
        NumericUpDown Num(string key, double value, double min, double max, double step, string format)
        {
            var box = new NumericUpDown
            {
                Value = (decimal)value, Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)step,
                FormatString = format, Width = 150, NumberFormat = CultureInfo.InvariantCulture.NumberFormat,
            };
            box.ValueChanged += (_, _) => Update();
            _in[key] = box;
            return box;
        }

        void Section(string text) =>
            form.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 4) });

        // Returns the row so the caller can hide it later, as with the typed gain.
        Control Row(string label, Control control, string tip = "")
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            DockPanel.SetDock(control, Dock.Right);
            row.Children.Add(control);
            var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            if (tip != "")
            {
                ToolTip.SetTip(caption, tip);
                ToolTip.SetTip(control, tip);
            }
            row.Children.Add(caption);
            form.Children.Add(row);
            return row;
        }
    }

    /// <summary>Where the clicked distance is on the plot, with the three curves' powers there.</summary>
    private void ShowRangeMark()
    {
        var plot = _plot.Plot;
        // The old mark is removed before anything else: each click or redraw leaves at most one
        // line.
        if (_rangeMark is not null) plot.Remove(_rangeMark);
        _rangeMark = null;
        // No click yet, or no curves (Coverage mode): only refresh.
        if (_clickLog is not { } log || _loss is not { } loss) { _plot.Refresh(); return; }

        var distance = Math.Pow(10, log);
        // The powers are EIRP plus the gateway's gain minus each path loss.
        var q = _eirp + _gr;
        var free = q - loss.Free(distance);
        var curved = q - loss.Curved(distance);
        var hata = q - loss.Hata(distance);
        var line = plot.Add.VerticalLine(log, 2);
        line.Color = Colors.Black;
        line.LinePattern = LinePattern.Dashed;
        _rangeMark = line;
        // Measured against the two-ray curve only, the same model the banner's range uses.
        var above = curved - _needed;
        _rangeReadout.Foreground = Brushes.Black;
        _rangeReadout.Text = $"At {Km(distance)}: two rays {curved:0.0} dBm ({(above >= 0 ? $"{above:0.0} dB above" : $"{-above:0.0} dB below")} the sensitivity + margin) · free space {free:0.0} dBm · Okumura-Hata {hata:0.0} dBm";
        _plot.Refresh();
    }

    /// <summary>Left click on a plot: its x reading at the end of a click that did not move (so a drag does not).</summary>
    private static void OnPlotClick(AvaPlot plot, Action<double> use)
    {
        // Each plot gets its own press position, captured by both handlers below.
        Avalonia.Point? down = null;
        // The handlers run with handledEventsToo, so the plot's own pan and zoom handling cannot
        // hide the press or the release from them.
        plot.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(plot).Properties.IsLeftButtonPressed) down = e.GetPosition(plot);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        plot.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, e) =>
        {
            // The handler can run in both the tunnel and the bubble phase. Clearing down on the
            // first run keeps use from being called twice for one release.
            if (down is not { } start) return;
            down = null;
            var end = e.GetPosition(plot);
            // A move of more than 4 device-independent pixels is a drag, not a click.
            if (Math.Abs(end.X - start.X) > 4 || Math.Abs(end.Y - start.Y) > 4) return;
            // GetCoordinates works in the plot's physical pixels, so the position is multiplied by
            // the display scale first.
            var scale = plot.DisplayScale;
            use(plot.Plot.GetCoordinates(new Pixel((float)(end.X * scale), (float)(end.Y * scale))).X);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// An emptied box reads as 0.
    /// </summary>
    private double V(string key) => (double)(_in[key].Value ?? 0);

    /// <summary>
    /// For example 850 becomes "850 m", 2345 becomes "2.35 km" and 23456 becomes "23.5 km". Zero or
    /// less gives "-".
    /// </summary>
    private static string Km(double m) => m <= 0 ? "-" : m < 1000 ? $"{m:0} m" : m < 10000 ? $"{m / 1000:0.0#} km" : $"{m / 1000:0.#} km";

    /// <summary>
    /// A range as the tiles and the banner show it: "over 100 km" rather than the search bound, and "none" rather
    /// than a zero.
    /// </summary>
    private static string Reach(double m) => m >= 99900 ? "over 100 km" : m <= 0 ? "none (not even at the shortest distance)" : Km(m);

    /// <summary>The distances of a logarithmic axis: 10 to the power of each value.</summary>
    internal static double[] Distances(double[] logs) => logs.Select(x => Math.Pow(10, x)).ToArray();

    private void Update()
    {
        if (!_ready) return;
        var fHz = V("F") * 1e6;
        var h1 = V("H1");
        var h2 = V("H2");
        // The gain under the analysis: the simulated one (realized, the antenna as the room view turns it), toward
        // the horizon or averaged over it, or the one typed in.
        var typed = (_gainMode.SelectedItem as string) == "Typed in" || _simulated is null;
        // When no simulation exists, typed is always true, so the null-forgiving reads below only
        // run with _simulated set.
        var gr = typed ? V("Gt") : _gainMode.SelectedIndex == 0 ? _simulated!.Value.Deg : _simulated!.Value.Gain;
        _in["Gt"].IsEnabled = typed;
        if (_gainTypedRow is not null) _gainTypedRow.IsVisible = typed;
        _gainNote.Text = _simulated is null
            ? "No radiation pattern yet: run the simulation with the Standard or Accurate preset to use the antenna's own gain."
            : $"From the simulation, realized (with the mismatch), the antenna turned as in the room view: best {_simulated.Value.Deg:0.0} dBi, average {_simulated.Value.Gain:0.0} dBi toward the horizon.";
        // A sensitivity that no longer equals the chosen receiver's preset moves the combo to
        // "Typed in". That fires SelectionChanged and a nested Update; at the "Typed in" index the
        // handler leaves the value alone, so the cycle ends there.
        if (_sens.SelectedIndex >= 0 && _sens.SelectedIndex < LinkRange.LoRaSensitivities.Length
            && Math.Abs(V("Sens") - LinkRange.LoRaSensitivities[_sens.SelectedIndex].SensitivityDbm) > 1e-9)
            _sens.SelectedIndex = LinkRange.LoRaSensitivities.Length;

        // Worked example with the defaults and a typed 2.15 dBi: EIRP = 14 − 0 + 2.15 = 16.15 dBm,
        // needed = −137 + 10 = −127 dBm, budget = 16.15 + 3 + 127 = 146.15 dB.
        var eirp = V("Pt") - V("Loss") + gr;                   // dBm after the losses of our radio and what it feeds
        var needed = V("Sens") + V("Margin");                  // dBm the receiver must get
        var budget = eirp + V("Gr") - needed;                  // dB the path may lose

        // Stored before the Coverage branch, so the coverage and the terrain link use the values
        // just computed.
        _eirp = eirp;
        _gr = V("Gr");
        _needed = needed;
        _fHz = fHz;

        if (_tool == RangeTool.Coverage)
        {
            UpdateTerrain();
            return;
        }
        // The ground curve: the selected ground, and the polarisation chosen against it.
        var ground = (_ground.SelectedItem as Ground) ?? Ground.All[0];
        var vertical = _pol.SelectedIndex == 0;
        // The area items must stay in the same order as HataArea. No selection (−1) reads as its
        // first value.
        var area = (HataArea)Math.Max(0, _area.SelectedIndex);
        // Hata takes the higher antenna as the base station, whichever end it is.
        var hHigh = Math.Max(h1, h2);
        var hLow = Math.Min(h1, h2);
        Func<double, double> free = d => LinkRange.FreeSpaceDb(d, fHz);
        Func<double, double> curved = d => LinkRange.CurvedEarthDb(d, fHz, h1, h2, ground, vertical);
        Func<double, double> hata = d => LinkRange.HataDb(d, fHz, hHigh, hLow, area);

        var plot = _plot.Plot;
        plot.Clear();
        // Clear also removed the click mark, so the reference is dropped before ShowRangeMark
        // tries to remove it.
        _rangeMark = null;
        _loss = (free, curved, hata);
        // 801 points from log 1 to 5 in steps of 0.005, which is 10 m to 100 km.
        double[] logs = Enumerable.Range(0, 801).Select(i => 1.0 + 4.0 * i / 800).ToArray();
        double[] Powers(Func<double, double> loss, double[] lx) => Distances(lx).Select(d => eirp + V("Gr") - loss(d)).ToArray();

        var hFree = plot.Add.ScatterLine(logs, Powers(free, logs));
        hFree.LegendText = "Free space";
        hFree.Color = ScottPlot.Color.FromHex("#9AA0A6");
        hFree.LineWidth = 1.5f;
        var hCurved = plot.Add.ScatterLine(logs, Powers(curved, logs));
        hCurved.LegendText = "Two rays, curved Earth";
        hCurved.Color = ScottPlot.Color.FromHex("#1F6FD1");
        hCurved.LineWidth = 2f;

        // Okumura-Hata: from measurements, so it includes the buildings of its kind of area. From 1 km on; dashed
        // where it leaves its range, solid over the part inside it.
        var hataLogs = logs.Where(x => x >= 3).ToArray();
        // The points whose distance, frequency and heights are inside Hata's validity.
        var hataIn = hataLogs.Where(x => LinkRange.HataValid(Math.Pow(10, x), fHz, hHigh, hLow)).ToArray();
        var hHata = plot.Add.ScatterLine(hataLogs, Powers(hata, hataLogs));
        hHata.LegendText = $"Okumura-Hata, {((_area.SelectedItem as string) ?? "").ToLowerInvariant()}" + (hataIn.Length == 0 ? " (outside its range)" : "");
        hHata.Color = ScottPlot.Color.FromHex("#E07A1F");
        hHata.LineWidth = 2f;
        // If any point is outside the valid range, the whole curve is dashed. A solid copy is then
        // laid over the valid part. That copy needs at least two points to draw a line, and when
        // every point is valid the curve stays solid with no copy.
        if (hataIn.Length < hataLogs.Length) hHata.LinePattern = LinePattern.Dashed;
        if (hataIn.Length > 1 && hataIn.Length < hataLogs.Length)
        {
            var inside = plot.Add.ScatterLine(hataIn, Powers(hata, hataIn));
            inside.Color = hHata.Color;
            inside.LineWidth = 2f;
        }

        var limit = plot.Add.HorizontalLine(needed, 2);
        limit.Color = ScottPlot.Color.FromHex("#D03A30");
        limit.LinePattern = LinePattern.Dashed;
        limit.LegendText = $"Sensitivity + margin ({needed:0.#} dBm)";
        var sensLine = plot.Add.HorizontalLine(V("Sens"), 2);
        sensLine.Color = ScottPlot.Color.FromHex("#D03A30");
        sensLine.LinePattern = LinePattern.Dotted;

        var horizon = LinkRange.RadioHorizon(h1, h2);
        // The horizon is only drawn when it falls inside the plot, below 100 km.
        if (horizon < 100000)
        {
            var hLine = plot.Add.VerticalLine(Math.Log10(horizon), 2);
            hLine.Color = Colors.Gray;
            hLine.LinePattern = LinePattern.Dotted;
            hLine.LegendText = $"Radio horizon ({Km(horizon)})";
        }

        var ticks = new NumericManual();
        foreach (var (p, label) in new[] { (1.0, "10 m"), (2.0, "100 m"), (3.0, "1 km"), (4.0, "10 km"), (5.0, "100 km") })
            ticks.AddMajor(p, label);
        // Minor ticks at 2 to 9 times each decade, for example 3 + log10(2) ≈ 3.30 for 2 km.
        for (int d = 1; d < 5; d++) for (int k = 2; k <= 9; k++) ticks.AddMinor(d + Math.Log10(k));
        plot.Axes.Bottom.TickGenerator = ticks;
        plot.ShowLegend(Alignment.UpperCenter);
        // The y range runs from 25 dB under the lower of the two red lines up to 5 dB over the
        // free-space power at 10 m.
        plot.Axes.SetLimits(1, 5, Math.Min(needed, V("Sens")) - 25, eirp + V("Gr") - free(10) + 5);
        _plot.Refresh();
        // This redraws the kept click mark on the cleared plot.
        ShowRangeMark();

        var range = LinkRange.MaxRange(curved, budget, 10, 100000);
        var rangeFree = LinkRange.MaxRange(free, budget, 10, 100000);
        // Hata is searched from 1 km only, where its curve starts.
        var rangeHata = LinkRange.MaxRange(hata, budget, 1000, 100000);
        // Clamped to 1–20 km, so the distance alone never raises the caveat; only the frequency
        // and the heights can.
        var hataValid = LinkRange.HataValid(Math.Clamp(rangeHata, 1000, 20000), fHz, hHigh, hLow);
        var caveat = hataValid ? "" : " (outside the range Hata was measured for: 150-1500 MHz, 1-20 km, the higher antenna 30-200 m, the lower 1-10 m)";
        // There is no Fresnel tile when there is no range.
        var fresnelMid = range > 0 ? LinkRange.FresnelRadiusMid(range, fHz) : 0;

        _rangeText.Text = range <= 0
            ? "No range: the link does not reach even at 10 m"
            : $"Range over smooth ground: {Reach(range)}";
        _rangeBanner.Background = new SolidColorBrush(range <= 0 ? Color.FromRgb(208, 58, 48) : Color.FromRgb(31, 111, 209));

        _rangeTiles.Children.Clear();
        // Two-ray: the direct ray and the one reflected by the ground, over a curved Earth, with the
        // diffraction of the radio horizon: the model the banner's range comes from.
        Tile("Two rays, curved Earth", Reach(range), "The direct ray and the one reflected by the ground, over a curved Earth, with the diffraction beyond the radio horizon: the range of the banner.");
        Tile(caveat == "" ? "Okumura-Hata" : "Okumura-Hata (outside its range)", Reach(rangeHata), $"From measurements in a {((_area.SelectedItem as string) ?? "").ToLowerInvariant()} area: it includes the buildings of that kind of area." + (caveat == "" ? "" : " Outside the range it was measured for: 150-1500 MHz, 1-20 km, the higher antenna 30-200 m, the lower 1-10 m."));
        Tile("Free space", Reach(rangeFree), "No ground at all: the upper limit.");
        Tile("Radio horizon", Km(horizon), $"Where the Earth hides one antenna from the other, at {h1:0.#} m and {h2:0.#} m (4/3 Earth radius).");
        Tile("Path may lose", $"{budget:0.0} dB", $"EIRP {eirp:0.0} dBm (antenna {gr:0.0} dBi), and {V("Margin"):0} dB kept above the sensitivity {V("Sens"):0.#} dBm.");
        // The first Fresnel zone at mid-path, at the banner's range.
        if (fresnelMid > 0) Tile("Keep clear", $"{0.6 * fresnelMid:0.#} m", $"At {Km(range)}, the first Fresnel zone is {fresnelMid:0.#} m wide at mid-path: keep 60 % of it clear of hills, buildings and trees. " +
            $"Two-ray breakpoint {Km(LinkRange.TwoRayBreakpoint(h1, h2, fHz))}: beyond it the loss grows 40 dB per decade.");
    }

    /// <summary>One number under the range banner, its caption over it.</summary>
    private void Tile(string label, string value, string? tip = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)) });
        stack.Children.Add(new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        if (tip is not null) ToolTip.SetTip(stack, tip);
        _rangeTiles.Children.Add(stack);
    }

    // --- Coverage over the map ---

    /// <summary>The map is sampled every this many pixels for the coverage.</summary>
    private const int CoverStep = 5;

    /// <summary>Heat colours of the link margin on the coverage map: green well above, red no link.</summary>
    private static readonly (double DbMargin, Color Color, string Label)[] MarginColors =
    {
        (10, Color.FromRgb(46, 160, 67), "≥ 10"),
        (0, Color.FromRgb(168, 208, 58), "0–10"),
        (-10, Color.FromRgb(240, 154, 34), "−10–0"),
        (double.NegativeInfinity, Color.FromRgb(208, 58, 48), "no link"),
    };

    /// <summary>A margin's colour on the coverage map: each band's colour 5 dB inside it, blended in between.</summary>
    private static Color MarginColor(double m)
    {
        // Each stop sits 5 dB inside its band of MarginColors, so a band's own colour shows at its
        // middle. For example m = 0 falls halfway between orange (−5) and yellow-green (5). Below
        // −15 everything is red and above 15 everything is green.
        var stops = new[]
        {
            (Db: -15.0, Color: MarginColors[3].Color),
            (Db: -5.0, Color: MarginColors[2].Color),
            (Db: 5.0, Color: MarginColors[1].Color),
            (Db: 15.0, Color: MarginColors[0].Color),
        };
        // NaN fails every comparison and ends up green, so callers must drop NaN margins first.
        if (m <= stops[0].Db) return stops[0].Color;
        for (int i = 1; i < stops.Length; i++)
        {
            if (m <= stops[i].Db)
            {
                double t = (m - stops[i - 1].Db) / (stops[i].Db - stops[i - 1].Db);
                var a = stops[i - 1].Color;
                var b = stops[i].Color;
                return Color.FromRgb(
                    (byte)(a.R + (b.R - a.R) * t),
                    (byte)(a.G + (b.G - a.G) * t),
                    (byte)(a.B + (b.B - a.B) * t));
            }
        }
        return stops[^1].Color;
    }

    /// <summary>The verdict of the link between A and B: a banner with its numbers in tiles.</summary>
    private readonly TextBlock _verdictText = new() { FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White };
    private readonly Border _verdict = new() { CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8), Margin = new Thickness(0, 8, 0, 0) };
    private readonly WrapPanel _tiles = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly Image _coverImage = new() { Width = 560, Height = 420, Stretch = Avalonia.Media.Stretch.Fill, Opacity = 0.6, IsHitTestVisible = false };
    private readonly TextBlock _coverNote = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, FontSize = 12 };
    private readonly ComboBox _coverage = new() { MinWidth = 170 };
    /// <summary>
    /// Bumped by every coverage request. Background work compares against it and drops its result
    /// once a newer request exists.
    /// </summary>
    private int _coverStamp;
    /// <summary>
    /// BGRA bytes of the last coverage. Alpha is 0 where no sample had a margin.
    /// </summary>
    private byte[]? _coverPixels;
    /// <summary>
    /// The view the coverage was computed for. Update3D blends it in only when it matches the drawn
    /// map exactly.
    /// </summary>
    private (double lat, double lon, double mpp) _coverView;
    /// <summary>
    /// Debounces coverage: a burst of changes, such as a wheel zoom, computes once, 400 ms after
    /// the last change.
    /// </summary>
    private readonly DispatcherTimer _coverTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    /// <summary>The coverage bar over the map: what to colour the map with, and the legend of the colours.</summary>
    private Control CoverageBar()
    {
        _coverage.ItemsSource = new[] { "No coverage", "Coverage from A (antenna)", "Coverage from B (gateway)" };
        _coverage.SelectedIndex = 0;
        _coverage.SelectionChanged += (_, _) => ScheduleCoverage();
        // The tick stops the timer, so it fires once per schedule. These handlers must be wired
        // only once.
        _coverTimer.Tick += (_, _) => { _coverTimer.Stop(); RenderCoverage(); };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 4) };
        bar.Children.Add(_coverage);
        bar.Children.Add(new TextBlock { Text = "margin (dB):", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
        foreach (var (_, color, label) in MarginColors)
        {
            bar.Children.Add(new Border { Width = 14, Height = 14, Background = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            bar.Children.Add(new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        }
        ToolTip.SetTip(_verdict, "The link between A and B: green, with 10 dB or more above what the receiver needs (its sensitivity plus the fade margin); orange when uncertain; red when there is no link.");
        ToolTip.SetTip(_coverage, "Colours every point of the map with the margin of a link between it and A (or B): the other end's antenna height, the budget of the form, the loss over the terrain (Bullington).");
        return bar;
    }

    private void ScheduleCoverage()
    {
        _coverTimer.Stop();
        // "No coverage" clears the picture and the 3D colours at once, with no delay.
        if (_coverage.SelectedIndex <= 0) { _coverImage.Source = null; _coverNote.Text = ""; Update3D(); return; }
        _coverTimer.Start();
    }

    /// <summary>
    /// The link over the terrain: for each sample of the map, the path from the chosen end and its loss as the
    /// profile tab computes them, and the margin (the budget of the form minus that loss). Computed on a coarse grid
    /// on the thread pool, then blended to every pixel and drawn over the map.
    /// </summary>
    private void RenderCoverage()
    {
        // While the tiles are still being read there is no coverage; OpenDem calls back here
        // through PointsChanged and RenderMap when they are ready.
        if (_coverage.SelectedIndex <= 0 || !_haveView || _demLoading)
        {
            _coverImage.Source = null;
            return;
        }
        // Half the map in degrees, at 111195 m per degree of latitude. For example at 10 m/px, 420
        // × 10 / 2 = 2100 m, about 0.0189°. Longitude is further divided by the cosine of the
        // latitude.
        double halfHeight = MapH * _mPerPx / 2 / 111195;
        double halfWidth = MapW * _mPerPx / 2 / (111195 * Math.Cos(_viewLat * Math.PI / 180));
        // Over more tiles than are read at once, the ground is taken flat.
        bool regional = _dem is not null && _dem.TilesIn(_viewLat - halfHeight, _viewLon - halfWidth, _viewLat + halfHeight, _viewLon + halfWidth) > 6;
        var ground = GroundOf(regional ? null : _dem);

        // The side that does not move: where its antenna is and how high.
        var anchor = _coverage.SelectedIndex == 1 ? Parse(_aBox.Text) : Parse(_bBox.Text);
        if (anchor is not { } tx)
        {
            _coverNote.Text = $"Place {(_coverage.SelectedIndex == 1 ? "A" : "B")} first.";
            _coverImage.Source = null;
            return;
        }
        // The stamp is taken on the UI thread before the work starts.
        int stamp = ++_coverStamp;
        // The fixed end transmits from its own height. Every sample carries the other end's
        // antenna height.
        double hTx = _coverage.SelectedIndex == 1 ? V("H1") : V("H2");
        double hRx = _coverage.SelectedIndex == 1 ? V("H2") : V("H1");
        double budget = _eirp + _gr - _needed;
        // Copied into locals, so the thread pool never reads fields the UI thread may change
        // meanwhile.
        double fHz = _fHz, vLat = _viewLat, vLon = _viewLon, mpp = _mPerPx;
        bool wantBuildings = _buildings.IsChecked == true;
        // 560 px × mpp ≤ 3000 m means at most about 5.36 m per pixel.
        bool small = MapW * mpp <= 3000;
        // A 112 × 84 grid, one sample per 5 × 5 pixels: 9408 paths.
        const int nx = MapW / CoverStep, ny = MapH / CoverStep;

        _coverNote.Text = "Computing the coverage...";
        _ = Task.Run(() =>
        {
            double mLat = 111195, mLon = 111195 * Math.Cos(vLat * Math.PI / 180);
            // The buildings only on a map at most 3 km across.
            BuildingSet? set = null;
            if (wantBuildings & small)
            {
                double halfH = MapH * mpp / 2 / mLat, halfW = MapW * mpp / 2 / mLon;
                set = OsmBuildings.InBox(vLat - halfH, vLon - halfW, vLat + halfH, vLon + halfW);
                if (stamp != _coverStamp) return;   // a newer request has superseded this one
            }
            // Only the fixed end's building is left out; the samples move.
            var withBuildings = WithBuildings(ground, set, (tx.lat, tx.lon));
            double[] margin = new double[nx * ny];
            Parallel.For(0, ny, j =>
            {
                for (int i = 0; i < nx; i++)
                {
                    // A return inside the row's body ends that row only, so every row checks the
                    // stamp on its own.
                    if (stamp != _coverStamp) return;   // the view changed: give the thread back
                    double sx = (i + 0.5) * CoverStep, sy = (j + 0.5) * CoverStep;
                    double lat = vLat - (sy - MapH / 2.0) * mpp / mLat;
                    double lon = vLon + (sx - MapW / 2.0) * mpp / mLon;
                    double d = TerrainPath.DistanceM(tx.lat, tx.lon, lat, lon);
                    // Samples closer than 30 m get NaN; they are left out of both the colouring
                    // and the percentage.
                    if (d < 30) { margin[j * nx + i] = double.NaN; continue; }   // the antenna is on the sample
                    // The step grows with the distance. At 10 km it is 25 m with buildings and 50
                    // m without; it never drops below 15 m and 30 m respectively.
                    var profile = set is not null
                        ? TerrainPath.Profile(withBuildings, tx.lat, tx.lon, lat, lon, Math.Max(15, d / 400), 400)
                        : TerrainPath.Profile(ground, tx.lat, tx.lon, lat, lon, Math.Max(30, d / 200), 200);
                    // Analyse throws InvalidOperationException on a path it cannot use; that
                    // sample is left without a margin.
                    try { margin[j * nx + i] = budget - TerrainPath.Analyse(profile, hTx, hRx, fHz).TotalDb; }
                    catch (InvalidOperationException) { margin[j * nx + i] = double.NaN; }
                }
            });
            if (stamp != _coverStamp) return;   // a newer request has superseded this one

            // Colour every pixel from the four samples around it, weighted by nearness; samples without a margin
            // are left out.
            var px = new byte[MapW * MapH * 4];
            // The percentage counts only samples with a margin.
            int covered = 0, known = 0;
            foreach (double m in margin)
            {
                if (double.IsNaN(m)) continue;
                known++;
                if (m >= 0) covered++;
            }
            Parallel.For(0, MapH, y =>
            {
                // Sample j is centred at pixel (j + 0.5) × 5, so pixel y sits at (y + 0.5) / 5 −
                // 0.5 in sample units. For example y = 12 lands exactly on sample 2. Outside the
                // outermost centres the value is clamped to the edge samples.
                double fy = Math.Clamp((y + 0.5) / CoverStep - 0.5, 0, ny - 1);
                // j0 stops at ny − 2 so that j1 = j0 + 1 exists. At the last row this gives fracY
                // = 1.
                int j0 = Math.Min((int)fy, Math.Max(0, ny - 2));
                int j1 = Math.Min(j0 + 1, ny - 1);
                double fracY = fy - j0;
                for (int x = 0; x < MapW; x++)
                {
                    double fx = Math.Clamp((x + 0.5) / CoverStep - 0.5, 0, nx - 1);
                    int i0 = Math.Min((int)fx, Math.Max(0, nx - 2));
                    int i1 = Math.Min(i0 + 1, nx - 1);
                    double fracX = fx - i0;
                    double sum = 0, weight = 0;
                    // NaN neighbours drop out, and dividing by the remaining weight renormalises
                    // the others.
                    void Add(int i, int j, double w) { var v = margin[j * nx + i]; if (double.IsNaN(v) || w <= 0) return; sum += v * w; weight += w; }
                    Add(i0, j0, (1 - fracX) * (1 - fracY));
                    Add(i1, j0, fracX * (1 - fracY));
                    Add(i0, j1, (1 - fracX) * fracY);
                    Add(i1, j1, fracX * fracY);
                    if (weight < 1e-9) continue;   // no sample with a margin near: transparent
                    var c = MarginColor(sum / weight);
                    int o = (y * MapW + x) * 4;
                    // BGRA byte order, fully opaque.
                    px[o] = c.B; px[o + 1] = c.G; px[o + 2] = c.R; px[o + 3] = 0xFF;
                }
            });

            // The bitmap is made on the UI thread. The stamp is checked again there, since a new
            // request can start while this post waits.
            Dispatcher.UIThread.Post(() =>
            {
                if (stamp != _coverStamp) return;   // a newer request has superseded this one
                // Unpremultiplied, so the zero-alpha pixels stay transparent whatever their colour
                // bytes.
                var bitmap = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(MapW, MapH), new Avalonia.Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul);
                using (var fb = bitmap.Lock())
                    System.Runtime.InteropServices.Marshal.Copy(px, 0, fb.Address, px.Length);
                _coverImage.Source = bitmap;
                _coverPixels = px;
                // _coverView is what Update3D compares against; _coverImageView is what FitImages
                // uses to move this picture when the view changes.
                _coverView = (vLat, vLon, mpp);
                _coverImageView = _coverView;
                FitImages();
                Update3D();   // paint the coverage over the drawn surface too
                // When known is 0, every sample was NaN.
                _coverNote.Text = known == 0
                    ? "No height under the map: no coverage."
                    : $"{(100.0 * covered / known):0} % of the map within reach from {(_coverage.SelectedIndex == 1 ? "A" : "B")} (the other end {hRx:0.#} m high)" + (set is not null ? $" · {set.Items.Count} buildings counted (OpenStreetMap)" : wantBuildings ? (small ? " · buildings not loaded" : " · buildings: zoom in to under 3 km") : "");
            });
        });
    }

    /// <summary>Shows the current verdict in the banner and the tiles next to it.</summary>
    private void ShowVerdict(PathResult? r, double margin, double rx, string message)
    {
        _tiles.Children.Clear();
        // A and B at the same point: no path to show.
        if (r is not null && (r.DistanceM < 1 || !double.IsFinite(margin))) { r = null; message = "A and B are at the same place: click the map to put B somewhere else."; }
        if (r is null)
        {
            _verdict.Background = new SolidColorBrush(Color.FromRgb(138, 144, 154));
            _verdictText.Text = message;
            return;
        }
        // The same bands as the painted areas, so the banner names what the map shows.
        (Color color, string word) band = margin >= 10 ? (Color.FromRgb(46, 160, 67), "Link OK")
            : margin >= 0 ? (Color.FromRgb(124, 168, 30), "Link OK, little margin")
            : margin >= -10 ? (Color.FromRgb(224, 138, 16), "Link uncertain")
            : (Color.FromRgb(208, 58, 48), "No link");
        _verdict.Background = new SolidColorBrush(band.color);
        _verdictText.Text = $"{band.word}: {(margin >= 0 ? "+" : "−")}{Math.Abs(margin):0.0} dB {(margin >= 0 ? "above" : "below")} the sensitivity + margin";
        VerdictTile("Distance", r.DistanceM < 1000 ? $"{r.DistanceM:0} m" : $"{r.DistanceM / 1000:0.00} km", "The distance between A and B along the ground");
        // MinClearance is read as a fraction of the first Fresnel zone: 0.6 or more counts as
        // clear, and a negative value is shown as 0 %.
        VerdictTile("Line of sight", r.LineOfSight ? (r.MinClearance >= 0.6 ? "clear" : $"yes, Fresnel {Math.Max(0, r.MinClearance) * 100:0} %") : "blocked", $"The worst point is {r.MinClearanceAtM / 1000:0.##} km from A");
        VerdictTile("Path loss", $"{r.TotalDb:0.0} dB", $"Free space {r.FreeSpaceDb:0.0} dB + terrain {r.DiffractionDb:0.0} dB");
        VerdictTile("Terrain", $"{r.DiffractionDb:0.0} dB", "What the hills add to the loss (diffraction over the ground, Bullington). 0 dB when nothing is in the way.");
        VerdictTile("Received", $"{rx:0.0} dBm", "The power at the receiver: EIRP plus the gateway's gain minus the path loss");
        VerdictTile("Needed", $"{_needed:0.#} dBm", "The sensitivity plus the fade margin of the form");
        if (_buildingsValue != "") VerdictTile("Buildings", _buildingsValue, _buildingsTip);
        // _pathFlat is the share of profile points no tile covers. The tile appears from 0.5 % on,
        // and reads "none" above 99.5 %.
        if (_pathFlat > 0.005) VerdictTile("Heights", _pathFlat > 0.995 ? "none: flat 0 m" : $"{_pathFlat * 100:0} % at 0 m", "No elevation tile covers this part of the path: its ground is taken flat at 0 m. Add the tiles of the area (Elevation tiles...) for the real terrain.");
    }
}
