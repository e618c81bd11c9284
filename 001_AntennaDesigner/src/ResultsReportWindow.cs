/*
 * Shows a run's figures either in a window or as a bare panel. The constructor wraps the control
 * from Build in a scroll viewer and docks a footer with a checkbox and two buttons beneath it.
 * Build turns the report's figures into a grid and a radar chart of scores, and adds a sweep line
 * taken from the port results. Brush gives one colour per rating, used by both the traffic lights
 * and the rating words. Radar draws at fixed coordinates on a canvas of fixed size.
 */
using AntennaCore.Analysis;
using AntennaCore.OpenEms;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>
/// The results report of a run: a traffic light per figure with its measured value and what it
/// means, and a radar chart of the figures' scores. The same panel fills the Report pane.
/// </summary>
public sealed class ResultsReportWindow : Window
{
    /// <param name="showNextTime">The state of the window's "don't show after each run" box.</param>
    /// <param name="setShowNextTime">Called with the box's new state.</param>
    /// <param name="analyze">Opens the design advisor.</param>
    public ResultsReportWindow(PerformanceReport report, PortResults results, string projectName, string context,
        bool showNextTime, Action<bool> setShowNextTime, Action analyze)
    {
        DialogKit.Dialog(this, "Results report - " + projectName, 680);
        var dontShow = new CheckBox { Content = "Don't show this after each run", IsChecked = showNextTime, VerticalAlignment = VerticalAlignment.Center };
        // Every change to the box is passed straight back through the callback; the window keeps
        // no copy of the setting.
        dontShow.IsCheckedChanged += (_, _) => setShowNextTime(dontShow.IsChecked == true);
        var advisor = new Button { Content = "Analyze...", Padding = new Thickness(14, 3) };
        ToolTip.SetTip(advisor, "Open the design advisor: what the results say and what to change");
        advisor.Click += (_, _) => analyze();
        // IsCancel lets the Escape key press this button, so Escape also closes the window.
        var close = new Button { Content = "Close", IsCancel = true, Padding = new Thickness(18, 3), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { advisor, close } };
        // Docked right, the buttons sit at the footer's right edge, and the checkbox, added last,
        // fills the rest.
        DockPanel.SetDock(buttons, Dock.Right);
        var footer = new DockPanel { Margin = new Thickness(14, 0, 14, 14), Children = { buttons, dontShow } };
        DockPanel.SetDock(footer, Dock.Bottom);
        // The footer comes before the scroll viewer, so it claims the bottom strip first and the
        // report, as the last child, fills what is left.
        Content = new DockPanel { Children = { footer, new ScrollViewer { Content = Build(report, results, projectName, context) } } };
    }

    /// <summary>The report as a panel: heading, overall light, one row per figure, the radar chart and the sweep.</summary>
    public static Control Build(PerformanceReport report, PortResults results, string projectName, string context)
    {
        var panel = new StackPanel { Margin = new Thickness(14), Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = projectName, FontSize = 16, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = context, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 6), Children =
        {
            Light(report.Overall, 18),
            new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Text = "Overall at " + PerformanceReport.Ghz(report.TargetHz) + ": " + Word(report.Overall) },
        } });

        var table = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*") };
        foreach (var f in report.Figures)
        {
            // The index is read before the row is added, so the first figure lands in row 0 and
            // each later one in the next free row.
            int row = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Control[] cells =
            [
                Light(f.Rating, 14),
                new TextBlock { Text = f.Name, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = f.Value },
                new TextBlock { Text = Word(f.Rating), Foreground = Brush(f.Rating) },
                new TextBlock { Text = f.Note, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray },
            ];
            // Each cell's position in the array is its column: light, name, value, rating word,
            // note. The note column is star-sized, so long notes wrap instead of widening the
            // grid.
            for (int c = 0; c < cells.Length; c++)
            {
                cells[c].Margin = new Thickness(0, 3, 12, 3);
                cells[c].VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(cells[c], row);
                Grid.SetColumn(cells[c], c);
                table.Children.Add(cells[c]);
            }
        }
        panel.Children.Add(table);
        // With fewer than three figures the score polygon would enclose no area, so the chart is
        // left out.
        if (report.Figures.Count >= 3) panel.Children.Add(Radar(report.Figures));
        panel.Children.Add(new TextBlock { Foreground = Brushes.DimGray, Text =
            $"Sweep {PerformanceReport.Ghz(results.FrequencyHz[0])} – {PerformanceReport.Ghz(results.FrequencyHz[^1])}, {results.FrequencyHz.Length} points, Z0 = {results.Z0:0.#} Ω" });
        return panel;
    }

    /// <summary>The traffic-light colour of a rating; grey when unrated.</summary>
    internal static IBrush Brush(Rating r) => new SolidColorBrush(r switch
    {
        Rating.Good => Color.FromRgb(46, 158, 68),
        Rating.Fair => Color.FromRgb(224, 138, 0),
        Rating.Poor => Color.FromRgb(211, 47, 47),
        _ => Color.FromRgb(110, 110, 110),
    });

    /// <summary>
    /// Any rated value shows as its enum name, so Rating.Fair reads "Fair".
    /// </summary>
    private static string Word(Rating r) => r == Rating.Unknown ? "not rated" : r.ToString();

    private static Ellipse Light(Rating r, double size) => new() { Width = size, Height = size, Fill = Brush(r) };

    /// <summary>The scores (0 at the centre, 1 at the rim) on one spoke per figure, over rings at a half and at the full score.</summary>
    private static Control Radar(List<PerformanceReport.Figure> figures)
    {
        // R is the full-score radius and C the canvas centre, so the canvas is 260 px square.
        // Labels placed at R + 18 = 108 from the centre still leave 22 px to the edge.
        const double R = 90, C = 130;
        var canvas = new Canvas { Width = 2 * C, Height = 2 * C, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        // Spoke i points at angle 2πi/n, clockwise from straight up; y is subtracted because
        // canvas y grows downward. With four figures, spoke 1 lies at (C + r, C), to the right of
        // the centre.
        Point At(int i, double r) => new(C + r * Math.Sin(2 * Math.PI * i / figures.Count), C - r * Math.Cos(2 * Math.PI * i / figures.Count));
        List<Point> Ring(Func<int, double> r) => [.. figures.Select((_, i) => At(i, r(i)))];
        foreach (var ring in new[] { 0.5, 1.0 })
            canvas.Children.Add(new Polygon { Points = Ring(_ => ring * R), Stroke = Brushes.LightGray, StrokeThickness = 1 });
        // Clamping keeps a score outside 0..1 on the chart: 1.3 is drawn at the rim and −0.2 at
        // the centre.
        canvas.Children.Add(new Polygon { Points = Ring(i => Math.Clamp(figures[i].Score, 0, 1) * R), Stroke = DialogKit.LinkBrush, StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(50, 0x06, 0x5F, 0xD4)) });
        for (int i = 0; i < figures.Count; i++)
        {
            var end = At(i, R);
            canvas.Children.Add(new Line { StartPoint = new Point(C, C), EndPoint = end, Stroke = Brushes.LightGray, StrokeThickness = 1 });
            var label = new TextBlock { Text = figures[i].Name, FontSize = 11, Width = 80, TextAlignment = TextAlignment.Center };
            var at = At(i, R + 18);
            // Shifting the 80-wide label left by half its width and up 8 px puts its centre
            // roughly on the point 18 px beyond the spoke's end.
            Canvas.SetLeft(label, at.X - 40);
            Canvas.SetTop(label, at.Y - 8);
            canvas.Children.Add(label);
        }
        return canvas;
    }
}
