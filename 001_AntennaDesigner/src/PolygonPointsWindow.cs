/*
 * Edits a polygon's points as a table of X and Y text boxes and returns them as one text line. The
 * constructor parses the incoming text into the _points list, which is the only model; Redraw
 * rebuilds every visible row from that list, and each row tool changes the list and then calls
 * Redraw. OK checks that there are at least three points and writes the boxes back as "x, y; x, y"
 * into Result before closing with true.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>
/// Editor for a shape's own coordinates, a table a person can
/// read rather than a line of text.
/// </summary>
public sealed class PolygonPointsWindow : Window
{
    /// <summary>
    /// Stays null unless OK passed its three-point check.
    /// </summary>
    public string? Result { get; private set; }

    private readonly StackPanel _rows = new() { Spacing = 2 };
    /// <summary>
    /// One pair of boxes per point, in polygon order; the boxes keep their typed text across
    /// redraws because rows reuse these same controls.
    /// </summary>
    private readonly List<(TextBox X, TextBox Y)> _points = [];
    /// <summary>
    /// Shows the point count, and is turned red to carry the OK error until the next Redraw sets it
    /// back to gray.
    /// </summary>
    private readonly TextBlock _count = new() { Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };

    public PolygonPointsWindow(string shapeName, string points)
    {
        DialogKit.Dialog(this, "Points of " + shapeName, 460);
        Height = 560;
        MinHeight = 260;

        // Blank pieces between semicolons are dropped, so "1,2;;3,4;" gives two points.
        foreach (string pair in AntennaCore.Geometry.GeometryBuilder.SplitTopLevel(points, ';').Where(v => !string.IsNullOrWhiteSpace(v)))
        {
            List<string> xy = AntennaCore.Geometry.GeometryBuilder.SplitTopLevel(pair, ',');
            // Everything after the first comma is joined back as Y, so a piece with no comma gets
            // an empty Y.
            _points.Add(Row(xy.Count > 0 ? xy[0].Trim() : "", xy.Count > 1 ? string.Join(",", xy.Skip(1)).Trim() : ""));
        }
        // An empty or blank input starts with three points at 0, 0, the smallest polygon OK
        // accepts.
        if (_points.Count == 0)
            for (int i = 0; i < 3; i++) _points.Add(Row("0", "0"));
        Redraw();

        Button add = new() { Content = "Add a point", Padding = new Thickness(10, 3) }; add.Click += (_, _) =>
        {
            // The list is never empty here, because delete stops at three points and a list starts
            // with at least one point or with three.
            var last = _points[_points.Count - 1];
            _points.Add(Row(last.X.Text ?? "0", last.Y.Text ?? "0")); Redraw();
        };
        Button ok = new() { Content = "OK", IsDefault = true, Padding = new Thickness(18, 3), Margin = new Thickness(0, 0, 6, 0) };
        ok.Click += (_, _) =>
        {
            // Input with only one or two points can reach this check, since delete is also blocked
            // below three points.
            if (_points.Count < 3) { _count.Text = "A polygon needs at least 3 points."; _count.Foreground = Brushes.IndianRed; return; }
            // Empty boxes are written as "0" through Clean.
            Result = string.Join("; ", _points.Select(p => Clean(p.X.Text) + ", " + Clean(p.Y.Text)));
            Close(true);
        };


        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,*,120"), Margin = new Thickness(0, 0, 0, 4) };
        head.Children.Add(new TextBlock { Text = "#", FontWeight = FontWeight.SemiBold });
        head.Children.Add(new TextBlock { Text = "X (mm)", FontWeight = FontWeight.SemiBold, [Grid.ColumnProperty] = 1 });
        head.Children.Add(new TextBlock { Text = "Y (mm)", FontWeight = FontWeight.SemiBold, [Grid.ColumnProperty] = 2 });

        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var right = new StackPanel { Orientation = Orientation.Horizontal, [DockPanel.DockProperty] = Dock.Right };
        right.Children.Add(ok);
        right.Children.Add(DialogKit.CancelButton(this, "Cancel", new Thickness(12, 3), new Thickness(0)));
        bottom.Children.Add(right);
        var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        hint.Children.Add(add); hint.Children.Add(_count);
        bottom.Children.Add(hint);

        var note = new TextBlock { Text = "Each point is measured from the shape's X, Y. A value can be a number or a formula of the parameters (W/2, L-XT, ...).", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6), [DockPanel.DockProperty] = Dock.Top };

        var shell = new DockPanel { Margin = new Thickness(12) };
        shell.Children.Add(note);
        DockPanel.SetDock(head, Dock.Top);
        shell.Children.Add(head);
        DockPanel.SetDock(bottom, Dock.Bottom);
        shell.Children.Add(bottom);
        shell.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        Content = shell;
    }

    private static string Clean(string? s) => string.IsNullOrWhiteSpace(s) ? "0" : s.Trim();

    private static (TextBox X, TextBox Y) Row(string x, string y)
    {
        TextBox tx = new() { Text = x, Padding = new Thickness(3, 1), Margin = new Thickness(0, 0, 4, 0) };
        TextBox ty = new() { Text = y, Padding = new Thickness(3, 1), Margin = new Thickness(0, 0, 4, 0) };
        return (tx, ty);
    }
    /// <summary>Rebuild the rows, each with its point number and insert/up/down/delete.</summary>
    private void Redraw()
    {
        // Boxes are reused, so they are detached from the old grids before those grids are
        // dropped.
        foreach ((TextBox X, TextBox Y) r in _points)
        {
            (r.X.Parent as Panel)?.Children.Remove(r.X);       // a TextBox must leave its row before it can live in another
            (r.Y.Parent as Panel)?.Children.Remove(r.Y);
        }
        _rows.Children.Clear();
        for (int i = 0; i < _points.Count; i++)
        {
            // k is a copy of i for each row, so every closure keeps its own index. Those closures
            // are rebuilt on each Redraw, so k stays correct after a move.
            int k = i;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,*,120") };
            row.Children.Add(new TextBlock { Text = (i + 1).ToString(), VerticalAlignment = VerticalAlignment.Center });
            (TextBox X, TextBox Y) = _points[i];
            Grid.SetColumn(X, 1);
            Grid.SetColumn(Y, 2);
            row.Children.Add(X);
            row.Children.Add(Y);

            var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, [Grid.ColumnProperty] = 3 };
            tools.Children.Add(Tool("+", "Insert a point after this one (halfway to the next)", () =>
            {
                // The modulo wraps the last row to the first, so inserting after the last point
                // splits the closing edge.
                var next = _points[(k + 1) % _points.Count];
                _points.Insert(k + 1, Row(Half(_points[k].X.Text, next.X.Text), Half(_points[k].Y.Text, next.Y.Text)));
            }));
            // On the first row the swap is skipped, but the Redraw still runs.
            tools.Children.Add(Tool("↑", "Move up", () => { if (k > 0) (_points[k], _points[k - 1]) = (_points[k - 1], _points[k]); }));
            tools.Children.Add(Tool("↓", "Move down", () => { if (k < _points.Count - 1) (_points[k], _points[k + 1]) = (_points[k + 1], _points[k]); }));
            // Below four points the click does nothing.
            tools.Children.Add(Tool("✕", "Delete this point", () => { if (_points.Count > 3) _points.RemoveAt(k); }));
            row.Children.Add(tools);
            _rows.Children.Add(row);
        }
        _count.Text = $"{_points.Count} points";
        _count.Foreground = Brushes.Gray;
    }

    private Button Tool(string text, string tip, Action act)
    {
        var b = new Button { Content = text, Width = 26, Padding = new Thickness(0, 1), HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(b, tip);
        // Every tool click rebuilds all rows, which refreshes the numbering and the count.
        b.Click += (_, _) => { act(); Redraw(); };
        return b;
    }

    /// <summary>Midpoint of two coordinates, kept as a number when both are numbers, otherwise a formula.</summary>
    private static string Half(string? a, string? b)
    {
        string x = Clean(a), y = Clean(b);
        // Invariant culture is used, so "2.5" parses on any system locale. For "10" and "25" the
        // result is "17.5".
        if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double dx)
            && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out double dy))
            return Math.Round((dx + dy) / 2, 4).ToString("0.####", CultureInfo.InvariantCulture);
        // Equal formulas such as "W" and "W" stay as "W". For "W" and "4" the result is
        // "((W)+(4))/2".
        return x == y ? x : $"(({x})+({y}))/2";
    }
}
