/*
 * A modal dialog for choosing a template. Each template is shown as a card in a wrapping list,
 * with its picture, its name, the first sentence of its description and, where the template has a
 * design spec and a trained model, an AI badge. Selecting a card fills the detail line and calls
 * ShowDesign, which rebuilds the AI design grid for that template or hides the AI button. Propose
 * reads the frequency and board boxes and runs TemplateDesigner.Design on a background task behind
 * a progress window that cannot be closed early, then stores a reached proposal with its
 * frequencies. Accept then sets Chosen to either the plain factory or a wrapper that applies the
 * stored proposal. ShowDesign clears _spec, _model and _proposal on every selection change, so a
 * proposal only lasts while its template stays selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AntennaCore.Design;
using AntennaCore.Model;

namespace AntennaDesigner;

/// <summary>
/// New from template, with a picture of each antenna.
/// </summary>
public sealed class TemplateWindow : Window
{
    /// <summary>
    /// The index of each entry matches the card at the same index in _cards and the text in
    /// _descriptions, because all three are filled in the same loop. Create is called each time a
    /// fresh project is needed.
    /// </summary>
    private readonly IReadOnlyList<(string Name, string Key, Func<AntennaProject> Create)> _templates;
    /// <summary>
    /// The full description of each template, in _templates order; the cards show only its first
    /// sentence, while the detail line shows all of it.
    /// </summary>
    private readonly List<string> _descriptions = new();
    private readonly ListBox _cards = new()
    {
        BorderThickness = new global::Avalonia.Thickness(0),
        Background = Brushes.Transparent,
    };
    private readonly TextBlock _detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new global::Avalonia.Thickness(4, 8, 4, 0), MinHeight = 48 };
    private readonly Button _create = new()
    {
        Content = "Create",
        Padding = new global::Avalonia.Thickness(18, 3),
        IsDefault = true,
        FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
        IsEnabled = false
    };

    // The AI designer: the frequency, and the boxes of what the user has fixed (the board).
    private readonly Border _designBox = new()
    {
        BorderBrush = Brushes.LightGray,
        BorderThickness = new global::Avalonia.Thickness(1),
        Padding = new global::Avalonia.Thickness(8),
        Margin = new global::Avalonia.Thickness(0, 8, 0, 0),
        IsVisible = false
    };

    /// <summary>
    /// Four columns: parameter, set by, trained range and value. ShowDesign rebuilds the grid for
    /// each selection, with the header in row 0.
    /// </summary>
    private readonly Grid _designFields = new()
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
        Margin = new global::Avalonia.Thickness(0, 6, 0, 0)
    };
    /// <summary>
    /// Value cells of the inputs the AI sets, keyed by input name; Propose overwrites them with
    /// "...", the proposed values or "not possible".
    /// </summary>
    private readonly Dictionary<string, TextBlock> _proposedCells = new(StringComparer.Ordinal);

    private readonly Button _propose = new()
    {
        Content = "Propose", Padding = new global::Avalonia.Thickness(12, 2), Margin = new global::Avalonia.Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    private readonly Button _aiButton = new()
    {
        Content = ButtonIcons.With(ButtonIcons.Ai(), "AI design..."), Padding = new global::Avalonia.Thickness(12, 3), IsVisible = false
    };

    private readonly TextBlock _modelInfo = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new global::Avalonia.Thickness(0, 4, 0, 0) };
    private readonly TextBox _frequency = new() { Width = 70, Padding = new global::Avalonia.Thickness(2) };
    private readonly TextBox _frequencyHigh = new() { Width = 70, Padding = new global::Avalonia.Thickness(2), IsVisible = false };
    private readonly TextBlock _frequencyLabel = new() { Text = "Frequency (GHz) ", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _highLabel = new() { Text = "   High band (GHz) ", VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    private readonly TextBlock _proposalText = new() { TextWrapping = TextWrapping.Wrap, Margin = new global::Avalonia.Thickness(0, 6, 0, 0) };
    /// <summary>
    /// The high band of the stored proposal in GHz, or 0 for a single-band model; Accept passes it
    /// to Apply only when it is above 0.
    /// </summary>
    private double _proposalHighGHz;
    /// <summary>
    /// Board input boxes keyed by input name; Propose parses each one into the board dictionary.
    /// </summary>
    private readonly Dictionary<string, TextBox> _boardBoxes = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by ShowDesign only when the selected template has both a spec and a model; otherwise
    /// null, which makes Propose return at once.
    /// </summary>
    private DesignSpec? _spec;
    private TemplateModel? _model;
    /// <summary>
    /// The last proposal that reached its target; only this one is turned into a project by Accept.
    /// </summary>
    private DesignProposal? _proposal;
    private double _proposalGHz;
    /// <summary>
    /// Read by the caller after the dialog closes; it stays null unless Accept ran.
    /// </summary>
    public Func<AntennaProject>? Chosen { get; private set; }

    public TemplateWindow(IReadOnlyList<(string Name, string Key, Func<AntennaProject> Create)> templates)
    {
        _templates = templates;
        DialogKit.Dialog(this, "New from template", 940, resizable: false);
        Height = 720;
        MinWidth = 520;
        MinHeight = 420;
        // A WrapPanel lays the cards out in rows. Disabling the horizontal scrollbar makes the
        // rows wrap at the window width instead of growing sideways.
        _cards.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        ScrollViewer.SetHorizontalScrollBarVisibility(_cards, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        foreach (var (name, key, create) in templates)
        {
            // Each factory is called once here just to read its description, so opening the window
            // builds one project per template.
            var summary = create().Description;
            _descriptions.Add(summary);
            // The badge uses the same test that ShowDesign uses to show the AI button: a spec for
            // the key and a model for the template.
            _cards.Items.Add(Card(name, key, FirstSentence(summary), ai: DesignSpec.All.ContainsKey(key) && TemplateModel.ForTemplate(key) != null));
        }

        _cards.SelectionChanged += (_, _) =>
        {
            var i = _cards.SelectedIndex;
            _create.IsEnabled = i >= 0;
            // The templates argument is the same list as _templates, so i indexes both it and
            // _descriptions.
            _detail.Text = i >= 0 ? $"{templates[i].Name}: {_descriptions[i]}" : "";
            ShowDesign(i);
        };
        _cards.DoubleTapped += (_, e) =>
        {
            // The double tap accepts only when it landed inside a ListBoxItem (includeSelf is
            // true), so a double click on empty space between cards does nothing.
            if (_cards.SelectedIndex >= 0 && ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)) != null) Accept();
        };
        _create.Click += (_, _) => Accept();
        var cancel = DialogKit.CancelButton(this, "Cancel",
            padding: new global::Avalonia.Thickness(14, 3), margin: new global::Avalonia.Thickness(6, 0, 0, 0));
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _create, cancel }
        };
        ToolTip.SetTip(_aiButton, "Design this template for a frequency with its AI model: the dimensions of the antenna proposed at once, with no simulation.");
        // The button only toggles the design box; ShowDesign hides the box again on each new
        // selection.
        _aiButton.Click += (_, _) => _designBox.IsVisible = !_designBox.IsVisible;
        var bottom = new DockPanel
        {
            Margin = new global::Avalonia.Thickness(0, 10, 0, 0),
            Children = { _aiButton, buttons }
        };
        DockPanel.SetDock(_aiButton, Dock.Left);
        _propose.Click += async (_, _) => await Propose();

        var designControls = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "AI design: give the frequency and the board, and the model proposes the dimensions of the antenna at once, with no simulation (it learnt from simulations of this template). Then check it with Run.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.DimGray,
                    Margin = new global::Avalonia.Thickness(0, 0, 0, 6)
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { _frequencyLabel, _frequency, _highLabel, _frequencyHigh, _propose }
                },
                _designFields,
                _proposalText
            }
        };
        _designBox.Child = designControls;
        var main = new DockPanel { Margin = new global::Avalonia.Thickness(10) };
        // A DockPanel docks its children in the order they are added. The buttons row goes to the
        // very bottom, the design box sits above it, the detail line above that, and _cards, added
        // last, fills the rest.
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(_designBox, Dock.Bottom);
        DockPanel.SetDock(_detail, Dock.Bottom);
        main.Children.Add(bottom);
        main.Children.Add(_designBox);
        main.Children.Add(_detail);
        main.Children.Add(_cards);
        Content = main;
        // Setting the index fires SelectionChanged, so the detail text, the Create button and the
        // design fields are ready for the first template before the window shows.
        _cards.SelectedIndex = 0;
        Opened += (_, _) => _cards.Focus();
    }

    private void Accept()
    {
        // A guard, because the Create button and the double tap may both reach this point.
        if (_cards.SelectedIndex < 0) return;
        var create = _templates[_cards.SelectedIndex].Create;
        // The fields are copied into locals so the closure keeps the current proposal; a later
        // Propose or a change of selection cannot alter Chosen.
        var proposal = _proposal;
        var spec = _spec;
        var f0 = _proposalGHz;
        var fh = _proposalHighGHz;
        // With a stored proposal and spec, Chosen builds a fresh project, applies the proposed
        // values at f0 (and at fh when there is a high band) and renames it. Otherwise Chosen is
        // the template's own factory.
        Chosen = proposal != null && spec != null ? (Func<AntennaProject>)(() =>
        {
            var p = create();
            spec.Apply(p, proposal.Values, f0, fh > 0 ? fh : null);
            // Split(" (")[0] keeps the text before the first " (". For example, "Patch (2.4 GHz)"
            // at f0 = 5.8 becomes "Patch (5.8 GHz, AI design)". The format 0.### gives at most
            // three decimals.
            p.Name = fh > 0 ? string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.###} / {2:0.###} GHz, AI design)", p.Name.Split(" (")[0], f0, fh) : string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.###} GHz, AI design)", p.Name.Split(" (")[0], f0);
            // PredictedHz is in Hz, so dividing by 1e9 gives GHz. The AI note is put in front of
            // the template's own description.
            p.Description = string.Format(CultureInfo.InvariantCulture, "Designed by the AI model of the template for {0:0.###} GHz (predicted {1:0.###} GHz, R {2:0} Ω). ", f0, proposal.PredictedHz / 1e9, proposal.R) + p.Description;
            return p;
        }) : create;
        Close(true);
    }

    // The board inputs of the selected template, and the AI designer.
    private void ShowDesign(int i)
    {
        // All design state is reset and the box hidden first, so a template without a model keeps
        // nothing from the one selected before it.
        _proposal = null;
        _proposalText.Text = "";
        _modelInfo.Text = "";
        _create.Content = "Create";
        _designFields.Children.Clear();
        _designFields.RowDefinitions.Clear();
        _boardBoxes.Clear();
        _proposedCells.Clear();
        _spec = null;
        _model = null;
        _designBox.IsVisible = false;
        // The AI part needs both a spec for the template key and a trained model for that spec; if
        // either is missing, or nothing is selected, the AI button is hidden.
        if (i < 0 || !DesignSpec.All.TryGetValue(_templates[i].Key, out var spec)
                  || TemplateModel.ForTemplate(spec.Key) is not { } model)
        {
            _aiButton.IsVisible = false;
            return;
        }
        _aiButton.IsVisible = true;
        _spec = spec;
        _model = model;
        // A fresh project of the template supplies the default input values (prefer) that the grid
        // shows.
        var template = _templates[i].Create();
        var prefer = spec.ValuesOf(template);
        // The default frequency is the middle of the template's simulation sweep; for example, a
        // sweep of 2 to 3 GHz gives 2.5.
        _frequency.Text = ((template.Simulation.FStartGHz + template.Simulation.FStopGHz) / 2).ToString("0.###", CultureInfo.InvariantCulture);
        // A non-null High model marks a dual-band template with two frequency boxes.
        var multi = model.High != null;
        _frequencyLabel.Text = multi ? "Low band (GHz) " : "Frequency (GHz) ";
        _highLabel.IsVisible = _frequencyHigh.IsVisible = multi;
        if (multi)
        {
            // For dual band, the defaults are replaced by the model's own predictions for the
            // template's values, in GHz to two decimals.
            _frequency.Text = (model.Predict(prefer).Hz / 1e9).ToString("0.##", CultureInfo.InvariantCulture);
            _frequencyHigh.Text  = (model.High!.Predict(prefer).Hz / 1e9).ToString("0.##", CultureInfo.InvariantCulture);
        }
        // The local function Place reads row when it is called; row is 0 for the header and is
        // incremented before each input row.
        var row = 0;
        _designFields.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Place(new TextBlock { Text = "Parameter" }, 0, header: true);
        Place(new TextBlock { Text = "Set by" }, 1, header: true);
        Place(new TextBlock { Text = "Trained from ... to" }, 2, header: true);
        Place(new TextBlock { Text = "Value" }, 3, header: true);
        // OrderBy(x => !x.Board) sorts false before true, so board inputs come first. OrderBy is
        // stable, so each group keeps its spec order.
        foreach (var input in spec.Inputs.OrderBy(x => !x.Board))
        {
            row++;
            _designFields.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Place(new TextBlock { Text = $"{input.Label} ({input.Name})" }, 0);
            var who = new TextBlock
            {
                Text = input.Board ? "you (the board)" : "the AI (the antenna)",
                Foreground = input.Board
                    ? Brushes.Black
                    : new SolidColorBrush(Color.FromRgb(123, 79, 214))
            };
            Place(who, 1);
            Place(new TextBlock { Text = FormattableString.Invariant($"{input.Lo:0.##} ... {input.Hi:0.##}") }, 2);
            if (input.Board)
            {
                // This requires ValuesOf to hold a value for every input name; the indexer throws
                // otherwise.
                var box = new TextBox { Width = 70, Padding = new global::Avalonia.Thickness(2), Text = prefer[input.Name].ToString("0.###", CultureInfo.InvariantCulture) };
                Place(box, 3);
                _boardBoxes[input.Name] = box;
            }
            else
            {
                // The value the AI proposes, under Propose.
                var proposed = new TextBlock { Text = FormattableString.Invariant($"({prefer[input.Name]:0.##} in the template)"), Foreground = Brushes.Gray };
                Place(proposed, 3);
                _proposedCells[input.Name] = proposed;
            }
        }
        // The error figures are shown only when ErrorMedianPct is above 0.
        _modelInfo.Text = model.ErrorMedianPct > 0
            ? FormattableString.Invariant($"The model: trained on {model.X.Count} simulations ({model.Trained}). On simulations it never saw, the resonance within {model.ErrorMedianPct:0.#} % (median), {model.Error90Pct:0.#} % for 9 in 10.")
            : $"The model: trained on {model.X.Count} simulations ({model.Trained}).";
        // The tooltip is rebuilt here so that it includes the model text for this template.
        ToolTip.SetTip(_aiButton, "Design this template for a frequency with its AI model, with no simulation. " + _modelInfo.Text);

        void Place(Control c, int col, bool header = false)
        {
            // Every cell gets the same margin; the 16 on the right keeps the columns apart.
            c.Margin = new global::Avalonia.Thickness(0, 2, 16, 2);
            c.VerticalAlignment = VerticalAlignment.Center;
            if (header && c is TextBlock hd)
            {
                hd.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                hd.Foreground = Brushes.DimGray;
            }
            Grid.SetRow(c, row);
            Grid.SetColumn(c, col);
            _designFields.Children.Add(c);
        }
    }

    // Selects a template, puts the frequency to design at, and proposes the dimensions.
    internal async Task ShowDesignFor(string key, double ghz)
    {
        // FindIndex gives -1 for an unknown key, which clears the selection. ShowDesign then hides
        // the design part, and Propose returns because _spec is null.
        _cards.SelectedIndex = _templates.ToList().FindIndex(t => t.Key == key);
        _cards.ScrollIntoView(_cards.SelectedIndex);
        // Setting the selection has just run ShowDesign, which hid the box and reset the
        // frequency. That is why both are set again after it.
        _designBox.IsVisible = true;
        _frequency.Text = ghz.ToString("0.###", CultureInfo.InvariantCulture);
        await Propose();
    }

    private async Task Propose()
    {
        // Locals are taken so the background work uses the spec and model of this call even if the
        // selection changes.
        var spec = _spec;
        var model = _model;
        // _propose is disabled while a design runs, so a second click or a ShowDesignFor call
        // returns here.
        if (!_propose.IsEnabled || spec == null || model == null || _cards.SelectedIndex < 0) return;
        if (!ParseNumber(_frequency, out var f0) || f0 <= 0) { _proposalText.Text = "Give the frequency in GHz."; return; }
        var fh = 0.0;
        // Dual band needs a high frequency strictly above the low one.
        if (model.High != null && (!ParseNumber(_frequencyHigh, out fh) || fh <= f0)) { _proposalText.Text = "Give the high band in GHz, above the low one."; return; }
        var board = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (name, box) in _boardBoxes)
        {
            // The first board box that does not parse stops the proposal, and the message names
            // that input's label.
            if (!ParseNumber(box, out var v)) { _proposalText.Text = $"Check {spec.Inputs.First(i => i.Name == name).Label}."; return; }
            board[name] = v;
        }
        var prefer = spec.ValuesOf(_templates[_cards.SelectedIndex].Create());
        _propose.IsEnabled = false;
        _create.IsEnabled = false;
        foreach (var cell in _proposedCells.Values) { cell.Text = "..."; cell.FontWeight = FontWeight.Normal; }

        // The design runs in the background, under a window of its steps that cannot be
        // closed before the design ends.
        var work = Task.Run(() => TemplateDesigner.Design(spec, model, f0 * 1e9, board, prefer,
            targetHighHz: fh > 0 ? fh * 1e9 : null));
        _proposalText.Text = "";
        var stepsText = new TextBlock { FontSize = 13, LineHeight = 22, MinWidth = 460 };
        var dlg = new Window
        {
            Title = FormattableString.Invariant($"AI design at {f0:0.###} GHz"),
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Icon = Icon,
            Content = new StackPanel
            {
                Margin = new global::Avalonia.Thickness(18),
                Children =
                {
                    new TextBlock { Text = "Designing your antenna", FontSize = 15, FontWeight = global::Avalonia.Media.FontWeight.SemiBold, Margin = new global::Avalonia.Thickness(0, 0, 0, 8) },
                    stepsText,
                    new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new global::Avalonia.Thickness(0, 12, 0, 0) }
                }
            }
        };
        // Closing is cancelled while the work is unfinished, so the user cannot close the window
        // before the design ends.
        dlg.Closing += (_, e) => { if (!work.IsCompleted) e.Cancel = true; };
        // ShowDialog is not awaited, so the steps below run while the window is open.
        dlg.ShowDialog(this);
        var done = new List<string>();
        // The steps run on a fixed timer, not on real progress: seven steps at 350 ms each take
        // about 2.45 s, even when the design finishes sooner.
        foreach (var step in Steps)
        {
            Refresh(step);
            await Task.Delay(350);
            done.Add(step);
        }
        // If the design is still running after the last listed step, one more running line is
        // shown while it is awaited.
        if (!work.IsCompleted) Refresh("Searching a board size that reaches the frequency...");
        DesignProposal? proposal = null;
        Exception? error = null;
        // The exception is held instead of thrown here, so the window closes and the buttons are
        // re-enabled before it is rethrown.
        try { proposal = await work; } catch (Exception ex) { error = ex; }
        // With null, Refresh shows every completed step and no running line, so the extra line
        // from above disappears.
        Refresh(null);
        await Task.Delay(250);
        dlg.Close();
        _propose.IsEnabled = true;
        _create.IsEnabled = _cards.SelectedIndex >= 0;
        // Capture and Throw rethrow the error with its original stack trace.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        // A null proposal or one with Reached false counts as not possible; its Note, if any,
        // explains why.
        if (proposal is not { Reached: true } p)
        {
            _proposal = null;
            foreach (var cell in _proposedCells.Values)
                { cell.Text = "not possible"; cell.Foreground = Brushes.Firebrick; cell.FontWeight = FontWeight.Normal; }
            _proposalText.Text = proposal?.Note ?? "Not possible on this board.";
            _create.Content = "Create";
            return;
        }
        // The proposal is stored together with its frequencies so that Accept can apply them.
        _proposal = p;
        _proposalGHz = f0;
        _proposalHighGHz = fh;
        foreach (var (name, cell) in _proposedCells)
        {
            // The unit comes from the label: an input whose label contains "(GHz)" is shown in
            // GHz, any other in mm.
            cell.Text = FormattableString.Invariant($"{p.Values[name]:0.##}")
                + (spec.Inputs.First(x => x.Name == name).Label.Contains("(GHz)") ? " GHz" : " mm");
            cell.Foreground = new SolidColorBrush(Color.FromRgb(123, 79, 214));
            cell.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
        }
        // The two-band text is used when PredictedHighHz is above 0; SdRel is a fraction, so it is
        // multiplied by 100 for percent.
        _proposalText.Text = (p.PredictedHighHz > 0
                ? FormattableString.Invariant($"Predicted resonances {p.PredictedHz / 1e9:0.###} GHz (± {p.SdRel * 100:0.#} %, about {p.R:0} Ω) and {p.PredictedHighHz / 1e9:0.###} GHz (± {p.SdHighRel * 100:0.#} %, about {p.RHigh:0} Ω).")
                : FormattableString.Invariant($"Predicted resonance {p.PredictedHz / 1e9:0.###} GHz (± {p.SdRel * 100:0.#} %), resistance there about {p.R:0} Ω."))
            + (p.Note != null ? " " + p.Note : "") + " Create opens the template with these values; Run checks it.";
        _create.Content = "Create with these values";

        void Refresh(string? current)
        {
            // Completed steps get a check mark and lose their trailing dots; the current step, if
            // any, gets an hourglass.
            stepsText.Text = string.Join(Environment.NewLine,
                done.Select(d => "✓  " + d.TrimEnd('.'))
                    .Concat(current == null ? Array.Empty<string>() : new[] { "⏳  " + current }));
        }
    }

    // The steps the designer does, shown while it works.
    private static readonly string[] Steps =
    {
        "Reading your board: width, ground, substrate εr and thickness...",
        "Loading the AI model of the template...",
        "Synthesising your antenna: thousands of candidate dimensions...",
        "Playing the models: predicting the resonance of each candidate...",
        "Matching to 50 Ω: keeping the candidates near the target...",
        "Refining the best ones (Nelder-Mead on the model)...",
        "Checking the trained ranges and the uncertainty..."
    };

    /// <summary>
    /// Text is trimmed and a comma becomes a dot before an invariant parse, so "2,4" gives 2.4;
    /// null text parses as empty and gives false.
    /// </summary>
    internal static bool ParseNumber(TextBox b, out double v) => double.TryParse((b.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private static Control Card(string name, string key, string summary, bool ai = false)
    {
        var card = new StackPanel { Width = 200, Margin = new global::Avalonia.Thickness(6) };
        if (ai)
        {
            // The model can put the antenna on this template for any frequency, with no simulation.
            var badge = ButtonIcons.With(ButtonIcons.Ai(Brushes.White), "AI design for any frequency") as StackPanel;
            card.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(123, 79, 214)),
                CornerRadius = new global::Avalonia.CornerRadius(3),
                Padding = new global::Avalonia.Thickness(5, 1),
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new global::Avalonia.Thickness(0, 0, 0, 3),
                Child = badge != null && badge.Children[1] is TextBlock label ? Set(badge, label) : null
            });
        }
        // When no picture asset exists for the key, a grey block of the same 160 height keeps the
        // cards aligned.
        var picture = DialogKit.Asset($"templates/{key}.png");
        if (picture != null)
        {
            card.Children.Add(new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new global::Avalonia.Thickness(1),
                Child = new Image { Source = picture, Width = 198, Height = 158, Stretch = Stretch.Uniform }
            });
        }
        else
        {
            card.Children.Add(new Border { Height = 160, Background = Brushes.WhiteSmoke });
        }
        card.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new global::Avalonia.Thickness(0, 6, 0, 2)
        });
        card.Children.Add(new TextBlock
        {
            Text = summary,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            FontSize = 11,
            MaxHeight = 60,
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis
        });
        return card;
    }

    /// <summary>
    /// The badge is returned so it can be used inside the Border initializer.
    /// </summary>
    private static StackPanel Set(StackPanel badge, TextBlock label)
    {
        label.Foreground = Brushes.White;
        label.FontSize = 11;
        badge.Spacing = 4;
        return badge;
    }

    private static string FirstSentence(string text)
    {
        // For "Patch antenna. Fed by a line." the result is "Patch antenna." When ". " is missing
        // or at index 0, the whole text is returned.
        var i = text.IndexOf(". ", StringComparison.Ordinal);
        return i > 0 ? text.Substring(0, i + 1) : text;
    }
}
