using System.Globalization;
using AntennaCore.Analysis;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>
/// The design advisor: the verdict, the ranked advice with its actions, the measured facts and
/// what each parameter does, for a copy of the project and its last results.
/// </summary>
public sealed class DesignAdvisorWindow : Window
{
    private readonly AntennaProject _project;
    private readonly string? _projectPath;
    private readonly string _simFolder;
    private readonly CancellationTokenSource _cts = new();
    private readonly StackPanel _body = new() { Spacing = 8 };
    private readonly TextBlock _verdict = new() { FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Text = "Analysing..." };
    private readonly Button _copy, _save;
    private DesignAnalysis? _analysis;

    /// <summary>True once the analysis is shown.</summary>
    public bool Ready { get; private set; }

    /// <summary>The advice whose action was clicked; MainWindow applies it on <see cref="ActionChosen"/>.</summary>
    public Advice? Chosen { get; private set; }

    /// <summary>Raised when an advice's action is clicked, with <see cref="Chosen"/> set; the window then closes.</summary>
    public event EventHandler? ActionChosen;

    /// <summary>Set by "Run the simulation": MainWindow runs once the window has closed.</summary>
    public bool RunRequested { get; private set; }

    public DesignAdvisorWindow(AntennaProject clone, PortResults? results, bool resultsCurrent, string? projectPath, string simFolder)
    {
        _project = clone;
        _projectPath = projectPath;
        _simFolder = simFolder;
        DialogKit.Dialog(this, "Design advisor - " + clone.Name, 720, sizeToHeight: false);
        Height = 680;

        _copy = Button("Copy for AI...", CopyForAi);
        _save = Button("Save...", Save);
        _copy.IsEnabled = _save.IsEnabled = false;
        var run = Button("Run the simulation", () => { RunRequested = true; Close(); });
        var close = Button("Close", Close);
        close.IsCancel = true;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0), Children = { _copy, _save, run, close } };
        DockPanel.SetDock(_verdict, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        Content = new DockPanel { Margin = new Thickness(14), Children =
        {
            _verdict, buttons,
            new ScrollViewer { Margin = new Thickness(0, 10, 0, 0), Content = _body }
        } };

        var progress = new Progress<string>(step => { if (!Ready) _verdict.Text = step; });
        Opened += async (_, _) =>
        {
            try
            {
                _analysis = await Task.Run(() => DesignAdvisor.Analyse(_project, results, resultsCurrent, withEffects: true, progress, _cts.Token));
            }
            catch (OperationCanceledException) { return; }
            Fill(_analysis);
            _copy.IsEnabled = _save.IsEnabled = true;
            Ready = true;
        };
        Closed += (_, _) => _cts.Cancel();
    }

    private static Button Button(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 3) };
        b.Click += (_, _) => click();
        return b;
    }

    private static string Word(Rating r) => r switch { Rating.Good => "Good", Rating.Fair => "Check", Rating.Poor => "To fix", _ => "Info" };

    private static TextBlock Text(string text, double top = 0) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };

    private void Fill(DesignAnalysis a)
    {
        _verdict.Text = a.Verdict;
        _verdict.Foreground = ResultsReportWindow.Brush(a.VerdictRating);
        foreach (var advice in a.Items)
        {
            var card = new StackPanel { Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Inlines =
                {
                    new Avalonia.Controls.Documents.Run("[" + Word(advice.Rating) + "] ") { Foreground = ResultsReportWindow.Brush(advice.Rating) },
                    new Avalonia.Controls.Documents.Run(advice.Title),
                } },
            } };
            if (advice.Evidence != "") card.Children.Add(Text(advice.Evidence, 3));
            if (advice.ToDo != "") card.Children.Add(Text("What to do: " + advice.ToDo, 3));
            if (advice.Action != AdviceAction.None)
            {
                var act = Button(advice.ActionText, () =>
                {
                    Chosen = advice;
                    ActionChosen?.Invoke(this, EventArgs.Empty);
                    Close();
                });
                act.Margin = new Thickness(0, 6, 0, 0);
                card.Children.Add(act);
            }
            _body.Children.Add(new Border { BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 6), Child = card });
        }

        if (a.Facts.Count > 0)
        {
            var facts = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            foreach (var (label, value) in a.Facts)
            {
                facts.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var l = new TextBlock { Text = label, Foreground = Brushes.DimGray, Margin = new Thickness(0, 1, 12, 1) };
                var v = Text(value);
                Grid.SetRow(l, facts.RowDefinitions.Count - 1);
                Grid.SetRow(v, facts.RowDefinitions.Count - 1);
                Grid.SetColumn(v, 1);
                facts.Children.Add(l);
                facts.Children.Add(v);
            }
            _body.Children.Add(DialogKit.GroupBox("Measured", new Border { Padding = new Thickness(8, 4), Child = facts }, new Thickness(0, 6, 0, 0)));
        }

        // One line per parameter that moves the copper: what one unit of it does.
        var effects = a.Effects.Where(e => e.Usable && (e.ArmPerUnit ?? e.SpacingPerUnit ?? e.ClearancePerUnit) is not null)
            .Select(e => $"{e.Name} = {N(e.Value)}: per {(e.Turns ? "turn" : "mm")}, " + string.Join(", ", new[]
            {
                e.ArmPerUnit is { } arm ? $"arm {N(arm)} mm" : null,
                e.SpacingPerUnit is { } sp ? $"spacing {N(sp)} mm" : null,
                e.ClearancePerUnit is { } cl ? $"clearance {N(-cl)} mm" : null,
            }.OfType<string>())).ToList();
        if (effects.Count > 0)
            _body.Children.Add(DialogKit.GroupBox("What each parameter does", new Border { Padding = new Thickness(8, 4), Child = Text(string.Join("\n", effects)) },
                new Thickness(0, 6, 0, 0)));
    }

    private static string N(double v) => (Math.Round(v, 2) + 0).ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);

    private string ReportTitle => "Design advisor: " + _project.Name;

    /// <summary>Opens the analysis as a prompt to copy into an AI chat.</summary>
    public void CopyForAi()
    {
        if (_analysis is null) return;
        new AiPromptWindow(_analysis.ToText(ReportTitle)).Show(this);
    }

    private async void Save()
    {
        if (_analysis is null) return;
        var name = Path.GetFileNameWithoutExtension(_projectPath ?? _project.Name) + "_advice.txt";
        var path = await ObnoTec.Dialogs.SaveFile(this, "Save the advice", "Text (*.txt)|*.txt", name, Directory.Exists(_simFolder) ? _simFolder : null);
        if (path is null) return;
        try { File.WriteAllText(path, _analysis.ToText(ReportTitle)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ObnoTec.Dialogs.Show(this, ex.Message, "Save", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error);
        }
    }
}
