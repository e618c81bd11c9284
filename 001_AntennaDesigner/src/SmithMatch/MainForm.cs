using System.Globalization;
using System.Numerics;
using AntennaCore.OpenEms;
using AntennaDesigner;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ScottPlot.Avalonia;

namespace SmithMatch;

/// <summary>
/// SmithMatch: loads (an impedance at a frequency, sent from the designer or typed in) on a Smith
/// chart, and the L networks that match the active one to the reference impedance. Each network
/// is written as the designer's Matching panel reads it, from the antenna outwards.
/// </summary>
public sealed class MainForm : Window
{
    private sealed record Load(Complex Z, double Hz, double Z0)
    {
        public override string ToString() => $"Z = {Ohms(Z)} at {(Hz / 1e9).ToString("0.###", CultureInfo.InvariantCulture)} GHz";
    }

    private readonly List<Load> _loads = [];
    private readonly ListBox _list = new() { Height = 120 };
    private readonly StackPanel _matches = new() { Spacing = 4 };
    private readonly AvaPlot _chart = new();
    private readonly TextBox _r = Box("50"), _x = Box("0"), _f = Box("2.45");

    /// <summary>True once the window has closed.</summary>
    public bool IsClosed { get; private set; }

    public MainForm()
    {
        Title = "SmithMatch";
        Width = 980;
        Height = 640;
        var add = new Button { Content = "Add", Padding = new Thickness(12, 3), VerticalAlignment = VerticalAlignment.Bottom };
        add.Click += (_, _) =>
        {
            if (Number(_r) is { } r && Number(_x) is { } x && Number(_f) is { } f && f > 0)
                AddLoad(new Complex(r, x), f * 1e9, 50);
        };
        _list.SelectionChanged += (_, _) => ShowActive();
        var side = new StackPanel { Width = 330, Margin = new Thickness(12), Spacing = 4, Children =
        {
            new TextBlock { Text = "Loads", FontWeight = FontWeight.SemiBold },
            _list,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
                { Labelled("R (Ω)", _r), Labelled("X (Ω)", _x), Labelled("f (GHz)", _f), add } },
            new TextBlock { Text = "L networks, from the antenna outwards", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 0) },
            _matches,
        } };
        DockPanel.SetDock(side, Dock.Right);
        Content = new DockPanel { Children = { side, _chart } };
        Closed += (_, _) => IsClosed = true;
        Draw();
    }

    private static TextBox Box(string text) => new() { Text = text, Width = 70 };

    private static StackPanel Labelled(string label, Control box) => new() { Children = { new TextBlock { Text = label, FontSize = 11 }, box } };

    private static double? Number(TextBox box)
        => TemplateWindow.ParseNumber(box, out var v) && double.IsFinite(v) ? v : null;

    private static string Ohms(Complex z)
        => $"{z.Real.ToString("0.0", CultureInfo.InvariantCulture)} {(z.Imaginary < 0 ? "−" : "+")} j{Math.Abs(z.Imaginary).ToString("0.0", CultureInfo.InvariantCulture)} Ω";

    /// <summary>Adds a load and makes it the active one.</summary>
    public void AddLoad(Complex z, double frequencyHz, double z0)
    {
        _loads.Add(new Load(z, frequencyHz, z0));
        _list.ItemsSource = _loads.ToList();
        _list.SelectedIndex = _loads.Count - 1;
    }

    /// <summary>Closes the tool; it holds no unsaved work, so the exit always goes on.</summary>
    public Task<bool> CloseAsync()
    {
        Close();
        return Task.FromResult(true);
    }

    /// <summary>
    /// The lossless L networks that bring <paramref name="z"/> to <paramref name="z0"/> at
    /// <paramref name="hz"/>: a shunt element at the antenna then a series one, and a series element
    /// at the antenna then a shunt one, each with both signs of the root.
    /// </summary>
    internal static List<MatchingNetwork> Match(Complex z, double hz, double z0)
    {
        double r = z.Real, x = z.Imaginary, w = 2 * Math.PI * hz;
        var found = new List<MatchingNetwork>();
        if (r <= 0) return found;
        void Add(params (bool Shunt, double Reactance)[] parts)
        {
            // A reactance X in series, or a susceptance B in shunt, becomes an L or a C; a zero part is left out.
            var elements = parts.Where(p => Math.Abs(p.Reactance) > 1e-9 && double.IsFinite(p.Reactance)).Select(p => p.Shunt
                ? p.Reactance > 0 ? new MatchingNetwork.Element(true, 'C', p.Reactance / w) : new MatchingNetwork.Element(true, 'L', -1 / (w * p.Reactance))
                : p.Reactance > 0 ? new MatchingNetwork.Element(false, 'L', p.Reactance / w) : new MatchingNetwork.Element(false, 'C', -1 / (w * p.Reactance)));
            var net = new MatchingNetwork(elements);
            if ((net.Transform(z, hz) - z0).Magnitude < 1e-6 * z0 && !found.Any(n => n.ToString() == net.ToString()))
                found.Add(net);
        }
        foreach (var sign in new[] { 1.0, -1.0 })
        {
            // Shunt susceptance B across the antenna, then series reactance X (needs |z|² ≥ z0·R).
            double d = r * r + x * x - z0 * r;
            if (d >= 0)
            {
                double b = (x + sign * Math.Sqrt(r / z0) * Math.Sqrt(d)) / (r * r + x * x);
                if (b != 0) Add((true, b), (false, 1 / b + x * z0 / r - z0 / (b * r)));
                else Add((false, -x));
            }
            // Series reactance X at the antenna, then shunt susceptance B (needs R ≤ z0).
            if (r <= z0)
                Add((false, sign * Math.Sqrt(r * (z0 - r)) - x), (true, sign * Math.Sqrt((z0 - r) / r) / z0));
        }
        return found;
    }

    private void ShowActive()
    {
        _matches.Children.Clear();
        if (_list.SelectedItem is Load load)
        {
            var nets = Match(load.Z, load.Hz, load.Z0);
            if (nets.Count == 0)
                _matches.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "No lossless L network matches a load without resistance." });
            foreach (var net in nets)
            {
                // The text box lets the network be copied into the Matching panel.
                _matches.Children.Add(new TextBox { Text = net.Elements.Count == 0 ? "" : net.ToString(), IsReadOnly = true });
                _matches.Children.Add(new TextBlock { FontSize = 11, Foreground = Brushes.DimGray,
                    Text = net.Elements.Count == 0 ? "Already matched." : $"gives {Ohms(net.Transform(load.Z, load.Hz))} at the source ({load.Z0:0.#} Ω)" });
            }
        }
        Draw();
    }

    /// <summary>The chart: the impedance grid normalised to the active load's reference, and every load as Γ.</summary>
    private void Draw()
    {
        var plot = _chart.Plot;
        plot.Clear();
        MainWindow.DrawSmithGrid(plot);
        double z0 = (_list.SelectedItem as Load)?.Z0 ?? 50;
        foreach (var load in _loads)
        {
            var g = (load.Z / z0 - 1) / (load.Z / z0 + 1);
            var active = ReferenceEquals(load, _list.SelectedItem);
            var m = plot.Add.Marker(g.Real, g.Imaginary);
            m.Size = active ? 12 : 7;
            m.LegendText = active ? load.ToString() : "";
        }
        plot.ShowLegend();
        plot.Axes.SquareUnits();
        plot.Axes.SetLimits(-1.1, 1.1, -1.1, 1.1);
        _chart.Refresh();
    }
}
