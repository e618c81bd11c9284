using AntennaCore.Import;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>
/// What an import read, its warnings and its choices: the pad the feed goes on and whether the
/// board is kept as one locked entity. Import closes with true.
/// </summary>
public sealed class ImportOptionsWindow : Window
{
    private readonly ImportResult _result;
    private readonly CheckBox _keep = new() { Content = "Keep the board as one locked entity (it moves as a whole)", Margin = new Thickness(0, 10, 0, 0) };
    private readonly ComboBox _feed = new() { MinWidth = 220 };
    private readonly TextBlock _warnings = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkGoldenrod };

    /// <summary>True when the board is to be grouped as one locked entity.</summary>
    public bool KeepAsOne => _keep.IsChecked == true;

    public ImportOptionsWindow(ImportResult result)
    {
        _result = result;
        DialogKit.Dialog(this, "Import", 520);
        CanResize = false;
        var p = result.Project;
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap,
            Text = $"Read {p.Shapes.Count} shapes, {p.Vias.Count} vias and {p.Feeds.Count} feed(s) on {p.MetalLayerNames.Count()} copper layers." });
        // The feed pads: the candidates first, then the other pads, in the order PlaceFeed counts them.
        var pads = result.FeedChoices.Concat(result.OtherPads.Select(n => n + " (other pad)")).ToList();
        if (result.PlaceFeed is not null && pads.Count > 0)
        {
            _feed.ItemsSource = pads;
            _feed.PlaceholderText = p.Feeds.Count > 0 ? "as imported" : "choose a pad";
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
                Children = { new TextBlock { Text = "Feed at pad", VerticalAlignment = VerticalAlignment.Center }, _feed } });
        }
        panel.Children.Add(_keep);
        panel.Children.Add(new ScrollViewer { MaxHeight = 220, Margin = new Thickness(0, 10, 0, 0), Content = _warnings });
        ShowWarnings();
        var import = new Button { Content = "Import", IsDefault = true, Padding = new Thickness(18, 3) };
        import.Click += (_, _) => Import();
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { import, DialogKit.CancelButton(this, "Cancel", new Thickness(14, 3), new Thickness(8, 0, 0, 0)) } });
        Content = panel;
    }

    private void ShowWarnings() => _warnings.Text = string.Join("\n", _result.Warnings.Select(w => "⚠ " + w));

    private void Import()
    {
        // A chosen pad is handed to the importer; when the feed does not take there, its warning shows and the window stays.
        if (_feed.SelectedIndex >= 0 && !_result.PlaceFeed!(_feed.SelectedIndex, _result.Warnings))
        {
            ShowWarnings();
            return;
        }
        Close(true);
    }
}
