using System.Globalization;
using AntennaCore.Model;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>File > Project properties: name, description, units, grid size and edge clearance. OK closes with true; the caller reads the values back.</summary>
public sealed class ProjectPropertiesWindow : Window
{
    private readonly TextBox _name, _description, _grid, _edge;
    private readonly ComboBox _units;
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

    public string ProjectName { get; private set; }
    public string Description { get; private set; }
    public LengthUnit Units { get; private set; }
    public double GridMm { get; private set; }
    public double EdgeMm { get; private set; }

    public ProjectPropertiesWindow(string name, string description, LengthUnit units, double gridMm, double edgeMm,
        string nameTip, string descriptionTip)
    {
        (ProjectName, Description, Units, GridMm, EdgeMm) = (name, description, units, gridMm, edgeMm);
        DialogKit.Dialog(this, "Project properties", 460);
        CanResize = false;
        _name = new TextBox { Text = name };
        ToolTip.SetTip(_name, nameTip);
        _description = new TextBox { Text = description, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70 };
        ToolTip.SetTip(_description, descriptionTip);
        _units = new ComboBox { ItemsSource = Enum.GetValues<LengthUnit>(), SelectedItem = units, MinWidth = 140 };
        _grid = new TextBox { Text = gridMm.ToString("R", CultureInfo.InvariantCulture), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        _edge = new TextBox { Text = edgeMm.ToString("R", CultureInfo.InvariantCulture), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };

        var ok = new Button { Content = "OK", IsDefault = true, Padding = new Thickness(22, 3) };
        ok.Click += (_, _) => Ok();
        var panel = new StackPanel { Margin = new Thickness(14), Spacing = 3 };
        foreach (var (label, box) in new (string, Control)[]
            { ("Name", _name), ("Description", _description), ("Units", _units), ("Grid size (mm)", _grid), ("Edge clearance (mm)", _edge) })
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 0) });
            panel.Children.Add(box);
        }
        panel.Children.Add(_error);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { ok, DialogKit.CancelButton(this, "Cancel", new Thickness(14, 3), new Thickness(8, 0, 0, 0)) } });
        Content = panel;
    }

    private static double? Number(TextBox box)
        => TemplateWindow.ParseNumber(box, out var v) && double.IsFinite(v) ? v : null;

    private void Ok()
    {
        // The grid must be a positive step; the clearance may be zero.
        if (Number(_grid) is not { } grid || grid <= 0 || Number(_edge) is not { } edge || edge < 0)
        {
            _error.Text = "The grid size must be a number above 0 and the edge clearance a number of 0 or more.";
            return;
        }
        (ProjectName, Description, Units, GridMm, EdgeMm) = (_name.Text ?? "", _description.Text ?? "", (LengthUnit)_units.SelectedItem!, grid, edge);
        Close(true);
    }
}
