using AntennaCore.Geometry;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>Shows the Z0 breakdown for a two-point trace section; refreshes as you re-pick points.</summary>
public sealed class TraceImpedanceWindow : Window
{
    private readonly StackPanel _body = new() { Spacing = 6 };
    private readonly ContentControl _ab = new();

    public TraceImpedanceWindow()
    {
        Width = 720;
        // The window grows with its content, but the scroll viewer's MaxHeight of 900 caps that
        // growth. Taller content scrolls instead.
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        ShowInTaskbar = false;
        Title = "Impedance";
        var panel = new StackPanel();
        panel.Margin = new Thickness(14, 10);
        panel.Spacing = 6;
        panel.Children.Add(_body);
        panel.Children.Add(_ab);
        var scroll = new ScrollViewer();
        scroll.Content = panel;
        scroll.MaxHeight = 900;
        Content = scroll;
    }

    public void ShowMessage(string text)
    {
        Reset();
        _body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>Put the simulation panel in the window. False if one is already running - the
    /// caller then opens a separate window instead of replacing the running one's controls.</summary>
    public bool SetSimulation(ImpedanceAbPanel panel)
    {
        // A running simulation keeps its panel. The caller gets false and must show the new panel
        // elsewhere.
        if (_ab.Content is ImpedanceAbPanel { Running: true })
            return false;
        _ab.Content = panel;
        // The simulation panel takes the place of the breakdown. Reset makes the breakdown visible
        // again.
        _body.IsVisible = false;
        return true;
    }

    private void Reset()
    {
        // Both ShowMessage and Show start from here, so earlier rows and buttons never accumulate.
        _body.Children.Clear();
        _body.IsVisible = true;
        // Don't pull a still-running simulation out from under it - but don't keep its controls
        // hanging over the next content either.
        if (_ab.Content is not ImpedanceAbPanel { Running: true })
            _ab.Content = null;
    }

    /// <summary>Run the in-place A-B simulation between two free points (in mm).</summary>
    public void AddSimulateButton(Point2 a, Point2 b, Action simulate)
    {
        var button = new Button { Content = "Simulate the impedance between A and B...", Padding = new Thickness(12, 3), Margin = new Thickness(0, 8, 0, 0) };
        ToolTip.SetTip(button,
            "Simulates the impedance a component placed between A and B would see, over the frequency sweep. " +
            $"A ({a.X:0.###}, {a.Y:0.###}), B ({b.X:0.###}, {b.Y:0.###}) mm.");
        button.Click += (_, _) => simulate();
        _body.Children.Add(button);
    }

    public void Show(TraceImpedanceResult r)
    {
        Reset();
        _body.Children.Add(new TextBlock { Text = $"Z0 ≈ {r.Z0:0.#} Ω", FontSize = 20, FontWeight = FontWeight.SemiBold });
        _body.Children.Add(new TextBlock { Text = $"{r.Shape} on {r.Layer}", Foreground = Brushes.Gray });
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,16,*"), Margin = new Thickness(0, 6, 0, 0) };
        int row = 0;
        foreach (var (label, value) in r.Steps)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, Foreground = Brushes.Gray, Margin = new Thickness(0, 3), MaxWidth = 220, TextWrapping = TextWrapping.Wrap };
            // The row labelled exactly "Z0" is shown in semibold so the result stands out among
            // the steps.
            var v = new TextBlock { Text = value, Margin = new Thickness(0, 3), TextWrapping = TextWrapping.Wrap, FontWeight = label == "Z0" ? FontWeight.SemiBold : FontWeight.Normal };
            Grid.SetRow(l, row);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 2);
            grid.Children.Add(l);
            grid.Children.Add(v);
            row++;
        }
        _body.Children.Add(grid);
        _body.Children.Add(new TextBlock { Text = "Quasi-static formulas, zero-thickness copper: within a few percent. Click another point to update this window.", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 12 });
    }
}
