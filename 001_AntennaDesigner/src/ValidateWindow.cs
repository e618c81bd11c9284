/*
 * Shows a validation results table and runs a design-check battery in the background, adding one
 * row per check as each completes. Opening the window or pressing "Check again" calls Fill, which
 * rebuilds the header, gets a runner from the supplied factory on the UI thread, then runs it on
 * the thread pool. Progress text and each finished check are posted back to the UI thread, where
 * AddRow places them through Cell, with Status drawing the badge. Once the run returns, a summary
 * is built from the counts of failures and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AntennaCore.Analysis;

namespace AntennaDesigner;

/// <summary>
/// Design validation shown as a results table: a status badge, the test and
/// a message per row.
/// </summary>
public sealed partial class ValidateWindow : Window
{
    // Off-thread: runs the whole battery, reporting each step and each row as it completes.
    private readonly Func<Func<Action<string>, Action<DesignCheck>, List<DesignCheck>>> _check;
    /// <summary>
    /// Next grid row to fill: row 0 holds the header, so Fill resets this to 1, and only posted
    /// UI-thread work advances it.
    /// </summary>
    private int _row;
    /// <summary>
    /// Three columns: 150 px for the test name, 100 px for the status badge, and the rest for the
    /// message.
    /// </summary>
    private readonly Grid _table = new()
        { ColumnDefinitions = new ColumnDefinitions("150,100,*") };
    private readonly Button _again;
    private readonly TextBlock _summary = new() { Margin = new Thickness(0, 8, 0, 0),
        TextWrapping = TextWrapping.Wrap };

    /// <summary>Opens the validation window over a background check.</summary>
    public ValidateWindow(Func<Func<Action<string>, Action<DesignCheck>, List<DesignCheck>>> check)
    {
        _check = check;
        Title = "Validate Design";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        Icon = DialogKit.AppIcon;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _again = new Button { Content = "Check again", Padding = new Thickness(12, 3), };
        // Re-runs the whole battery; Fill disables this button until the run ends, so two runs
        // cannot interleave their rows.
        _again.Click += (_, _) => Fill();
        var close = new Button { Content = "Close", Padding = new Thickness(18, 3),
            Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        close.Click += (_, _) => Close();

        Content = new StackPanel { Margin = new Thickness(14), Children =
        {
            new TextBlock { Text = "Validation Results", FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 8) },
            new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
                Child = _table },
            _summary,
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0), Children = { _again, close } }
        } };
        Opened += (_, _) => Fill();
    }

    // The checks run in the background so the window stays responsive.
    private async void Fill()
    {
        _again.IsEnabled = false;
        _table.Children.Clear();
        _table.RowDefinitions.Clear();
        _table.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // header row
        foreach (var (h, c) in new[] { ("TEST", 0), ("STATUS", 1), ("MESSAGE", 2) })
            Cell(new TextBlock { Text = h, FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.DimGray }, 0, c, header: true);
        _row = 1;
        _summary.Text = "Checking...";

        // Only the factory call happens here; the delegate it returns is what Task.Run executes
        // off the UI thread.
        var run = _check();                        // clone tables on this thread
        // Both callbacks post to the UI thread because the run executes on a pool thread and
        // controls may only be touched on the UI thread; rows appear in the order they are posted.
        var list = await Task.Run(() => run(
            step => Avalonia.Threading.Dispatcher.UIThread.Post(() => _summary.Text = step + "..."),
            c => Avalonia.Threading.Dispatcher.UIThread.Post(() => AddRow(c))));

        // Let the queued rows land before the summary is written.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);

        // The counts come from the returned list, not from the table, so they do not depend on how
        // many posted rows have rendered.
        int fails = list.Count(c => c.Status == CheckStatus.Fail);
        int warns = list.Count(c => c.Status == CheckStatus.Warning);
        // Failures take precedence over warnings: fails=1 gives "1 test failed: fix it before a
        // run."; fails=0, warns=2 gives "All tests pass, with 2 warnings: the design can run,
        // check them first."
        _summary.Text = fails > 0 ? $"{fails} test{(fails == 1 ? "" : "s")} failed: fix {(fails == 1 ? "it" : "them")} before a run."
            : warns > 0 ? $"All tests pass, with {warns} warning{(warns == 1 ? "" : "s")}: the design can run, check {(warns == 1 ? "it" : "them")} first."
            : "All tests passed: the design is ready to run.";
        _again.IsEnabled = true;
    }

    private void AddRow(DesignCheck c)
    {
        // Auto height lets a wrapped message make its row taller.
        _table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Cell(new TextBlock { Text = c.Test, VerticalAlignment = VerticalAlignment.Center }, _row, 0);
        Cell(Status(c.Status), _row, 1);
        Cell(new TextBlock { Text = c.Message, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center }, _row, 2);
        _row++;
    }

    private void Cell(Control c, int row, int col, bool header = false)
    {
        // Only columns 0 and 1 draw a right edge, so the last column does not double the outer
        // Border; every cell's bottom edge forms the row lines, and only the header is shaded.
        var b = new Border { Child = c, Padding = new Thickness(8, 5),
            BorderBrush = Brushes.Gainsboro,
            BorderThickness = new Thickness(0, 0, col < 2 ? 1 : 0, 1),
            Background = header ? new SolidColorBrush(Color.FromRgb(244, 244, 242)) : null };
        Grid.SetRow(b, row);
        Grid.SetColumn(b, col);
        _table.Children.Add(b);
    }

    // A circled check/warning/cross.
    private static Control Status(CheckStatus s)
    {
        // Any status other than Pass or Warning falls through to the red Fail style.
        var (color, text, mark) = s switch
        {
            CheckStatus.Pass => (Color.FromRgb(46, 158, 68), "Pass", "M 4.5,8.2 L 7,10.7 L 11.6,5.6"),
            CheckStatus.Warning => (Color.FromRgb(224, 138, 0), "Warning", "M 8,4 L 8,9 M 8,11.3 L 8,11.6"),
            _ => (Color.FromRgb(211, 47, 47), "Fail", "M 5.5,5.5 L 10.5,10.5 M 10.5,5.5 L 5.5,10.5"),
        };
        var fill = new SolidColorBrush(color);
        var icon = new Canvas { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        icon.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            { Width = 16, Height = 16, Fill = fill });
        // The mark's coordinates are in the 16×16 canvas space, so the white stroke sits centred
        // on the filled circle.
        icon.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(mark), Stroke = Brushes.White,
            StrokeThickness = 1.8, StrokeLineCap = PenLineCap.Round
        });
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { icon, new TextBlock { Text = text, Foreground = fill,
                VerticalAlignment = VerticalAlignment.Center } } };
    }
}
