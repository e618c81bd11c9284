/*
 * Builds the RF calculator window in code and keeps three separate sections up to date as the user
 * types. The mismatch section turns whichever of return loss, VSWR or |Γ| changed into a Mismatch
 * from RfConversions and fills in the other fields. The quarter-wave section converts between
 * length and frequency for a given εeff, and the scale section moves a known length to a new
 * frequency. TextChanging handlers drive every recalculation. The _updating flag, shared by
 * Mismatch and Quarter, keeps the text they write back from re-entering them. Read turns each box
 * into a double or NaN, and Show turns results back into invariant-culture text.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using AntennaCore.OpenEms;

namespace AntennaDesigner;

/// <summary>The RF calculator: conversions between return loss, VSWR and
/// |Γ|, the quarter-wave rule in either direction, and scaling a known
/// length to another frequency.</summary>
public sealed class RfCalculatorWindow : Window
{
    readonly TextBox _returnLoss, _vswr, _gamma;
    readonly TextBlock _reflected, _transmitted, _mismatch;
    readonly TextBox _length, _frequency, _eps;
    readonly TextBlock _wavelength;
    readonly TextBox _knownLength, _knownFrequency, _newFrequency;
    readonly TextBlock _newLength;
    /// <summary>
    /// Called each time From board is pressed, so the current project's εr is used; null means the
    /// project has none.
    /// </summary>
    readonly Func<double?> _projectEpsilonR;
    /// <summary>
    /// True while Mismatch or Quarter writes into other boxes, so the TextChanging handlers of
    /// those boxes return at once instead of recomputing from half-written text.
    /// </summary>
    bool _updating;

    public RfCalculatorWindow(Func<double?> projectEpsilonR)
    {
        _returnLoss = Input(); _vswr = Input(); _gamma = Input();
        _reflected = Output(); _transmitted = Output(); _mismatch = Output();
        _length = Input(); _frequency = Input(); _eps = Input("1");
        _wavelength = Output();
        // The scale boxes get their text here, before any handler is attached, which is why the
        // constructor ends by calling Scale directly.
        _knownLength = Input("20.98"); _knownFrequency = Input("2450"); _newFrequency = Input("2400");
        _newLength = Output();
        _projectEpsilonR = projectEpsilonR;

        DialogKit.Dialog(this, "RF calculator", 430, true);
        CanResize = false;

        var mismatch = Table(
            ("Return loss (dB)", _returnLoss, "−20·log₁₀|Γ|. The S11 in dB is accepted too: −10 and 10 are the same match."),
            ("VSWR (:1)", _vswr, "(1 + |Γ|) / (1 − |Γ|), at least 1."),
            ("Reflection coefficient |Γ|", _gamma, "Between 0 (matched) and 1 (all reflected)."),
            ("Reflected power", _reflected, "|Γ|²: the part of the power sent back to the source."),
            ("Transmitted power", _transmitted, "1 − |Γ|²: the part of the power that reaches the antenna."),
            ("Mismatch loss", _mismatch, "−10·log₁₀(1 − |Γ|²): what the mismatch costs, in dB."));

        // Each box passes Mismatch a factory that builds the result from its own value, and passes
        // itself as the source so its text is left as typed.
        _returnLoss.TextChanging += (_, __) => Mismatch(() => RfConversions.FromReturnLoss(Read(_returnLoss)), _returnLoss);
        _vswr.TextChanging += (_, __) => Mismatch(() => RfConversions.FromVswr(Read(_vswr)), _vswr);
        _gamma.TextChanging += (_, __) => Mismatch(() => RfConversions.FromReflection(Read(_gamma)), _gamma);

        var fillButton = new Button { Content = "From board", Padding = new Thickness(8, 1), Margin = new Thickness(6, 2, 0, 2),
            VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(fillButton, "Fills in (εr + 1) / 2 with the εr of the project's substrate: "
            + "(εr + 1) / 2 is the most a printed antenna sees; the real εeff is between 1 and this.");
        fillButton.Click += async (_, __) =>
        {
            double? eps = _projectEpsilonR();
            // The pattern is false for null and for NaN, so both lead to the dialog. An εr of 4.4
            // fills in 2.7, and the new text runs Quarter(true) through the εeff handler.
            if (eps is >= 1)
                _eps.Text = ((eps.Value + 1) / 2).ToString("0.##", CultureInfo.InvariantCulture);
            else
                await ObnoTec.Dialogs.Show(this, "The project has no dielectric layer with an εr.", Title);
        };
        _eps.MinWidth = 50;
        fillButton.Content = "From board";
        fillButton.Padding = new Thickness(6, 1);
        // DockPanel, not StackPanel: the εeff box has to take the width the
        // grid's column gives it (StackPanel measures its children unbounded).
        var epsrow = new DockPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The button is docked right and added first, so _eps, as the last child, takes the
        // remaining width under DockPanel's default LastChildFill.
        DockPanel.SetDock(fillButton, Avalonia.Controls.Dock.Right);
        epsrow.Children.Add(fillButton);
        epsrow.Children.Add(_eps);

        var quarter = Table(
            ("Length (mm)", _length, "Length of a quarter-wave element (monopole, IFA arm)."),
            ("Frequency (MHz)", _frequency, "The frequency at which the length is a quarter wavelength."),
            ("Effective permittivity εeff", epsrow, "1 in air. A printed antenna is between 1 and (εr + 1) / 2 (about 2.7 on FR-4), as part of its field is in the board: a higher εeff means a shorter length."),
            ("Wavelength λ", _wavelength, "The full wavelength in the medium."));
        var quarterNote = Note("Only a first guess: on a PCB the ground plane, the shape (shorting stub, meander) and nearby parts move the resonance, so the real length is often 15 to 30 % off. Scale a known design below, or use Simulate > Tune to frequency for the length on your board.");
        // A change of εeff recomputes from the length, so the length stays and the frequency
        // follows.
        _length.TextChanging += (_, __) => Quarter(true);
        _frequency.TextChanging += (_, __) => Quarter(false);
        _eps.TextChanging += (_, __) => Quarter(true);

        var scaled = Table(
            ("Known length (mm)", _knownLength, "The length of a design that resonates at the known frequency (a simulated or measured one)."),
            ("at frequency (MHz)", _knownFrequency, "The frequency the known length resonates at."),
            ("New frequency (MHz)", _newFrequency, "The frequency you want."),
            ("New length", _newLength, "Known length × known frequency / new frequency."));
        var scaledNote = Note("More reliable than the quarter-wave estimate: the board, the ground and the shape act about the same at both frequencies. Scale only the element that sets the resonance, and check the result by simulation.");
        foreach (var box in new[] { _knownLength, _knownFrequency, _newFrequency })
            box.TextChanging += (_, __) => Scale();

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(Heading("Mismatch", "Type a return loss, a VSWR or |Γ|: the others follow."));
        panel.Children.Add(mismatch);
        panel.Children.Add(Heading("Quarter-wave estimate", "Type a length or a frequency."));
        panel.Children.Add(quarter);
        panel.Children.Add(quarterNote);
        panel.Children.Add(Heading("Scale a design", "Move a known length to another frequency."));
        panel.Children.Add(scaled);
        panel.Children.Add(scaledNote);
        var close = new Button { Content = "Close", IsCancel = true, Padding = new Thickness(16, 3), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        close.Click += (_, __) => Close();
        panel.Children.Add(close);
        Content = panel;
        // Start values, so the tables show an example when the window opens.
        _vswr.Text = "2";
        _length.Text = "30.6";
        Scale();
    }

    static TextBlock Note(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 11.5,
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>
    /// Read gives NaN for blank or unparsable text, and NaN &gt; 0 is false, so any such box clears
    /// the result. The plus sign is added by hand only for growth, because a negative change
    /// already carries its minus: going from 20 mm to 21 mm shows "21 mm  (+5 %)".
    /// </summary>
    void Scale()
    {
        double from = Read(_knownLength), fromHz = Read(_knownFrequency), toHz = Read(_newFrequency);
        if (from > 0 && fromHz > 0 && toHz > 0)
        {
            double l = RfConversions.ScaleLength(from, fromHz, toHz);
            _newLength.Text = Show(l, "0.###") + " mm  ("
                + (l >= from ? "+" : "") + Show((l - from) / from * 100, "0.#") + " %)";
        }
        else _newLength.Text = "";
    }

    static TextBox Input(string text = "") => new()
    {
        Text = text,
        MinWidth = 110,
        Padding = new Thickness(2),
        Margin = new Thickness(0, 2),
    };

    static TextBlock Output() => new()
    {
        Margin = new Thickness(3, 4, 0, 4),
        FontWeight = Avalonia.Media.FontWeight.SemiBold,
    };

    /// <summary>A section title followed by a grey hint of what the section
    /// does.</summary>
    static TextBlock Heading(string title, string hint) => new()
    {
        Margin = new Thickness(0, 6, 0, 4),
        Inlines =
        {
            new Avalonia.Controls.Documents.Run(title)
            {
                FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 14,
            },
            new Avalonia.Controls.Documents.Run(("   " + hint))
            {
                Foreground = Brushes.Gray,
            },
        },
    };

    /// <summary>
    /// Lays the rows out in a fixed 220-wide label column and a star column that takes the rest of
    /// the width, with each row sized to its content. The second item can be any Control, which
    /// lets the εeff row hold its DockPanel.
    /// </summary>
    static Grid Table(params (string Label, Control Input, string Tip)[] rows)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < rows.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The same sentence answers a hover on the value and one on its
            // label.
            var label = new TextBlock { Text = rows[i].Label, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(label, rows[i].Tip);
            ToolTip.SetTip(rows[i].Input, rows[i].Tip);
            Grid.SetRow(label, i);
            Grid.SetRow(rows[i].Input, i);
            Grid.SetColumn(rows[i].Input, 1);
            g.Children.Add(label);
            g.Children.Add(rows[i].Input);
        }
        return g;
    }

    /// <summary>
    /// A comma is taken as a decimal point, so "2,5" and "2.5" both read as 2.5 whatever the system
    /// culture. Text that still fails to parse gives NaN, which every caller treats as no value.
    /// </summary>
    static double Read(TextBox box)
        => double.TryParse((box.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;

    /// <summary>
    /// NaN becomes an empty string, so a failed calculation clears its output. Positive infinity is
    /// written as ∞, and any other value uses the given format with a dot as the decimal separator.
    /// </summary>
    static string Show(double v, string format)
        => double.IsNaN(v) ? "" : double.IsPositiveInfinity(v) ? "∞" : v.ToString(format, CultureInfo.InvariantCulture);

    static bool IsBlank(TextBox box) => (box.Text ?? "").Trim().Length == 0;

    /// <summary>
    /// Clearing the local value, rather than setting a colour, lets the box fall back to its theme
    /// foreground.
    /// </summary>
    static void MarkError(TextBox box, bool error)
    {
        if (error) box.Foreground = Brushes.Firebrick;
        else box.ClearValue(TextBox.ForegroundProperty);
    }

    /// <summary>
    /// The factory runs only when the source parses. A value the conversion rejects with
    /// ArgumentOutOfRangeException also leaves m null. A null result clears every other field and
    /// colours the source red unless it is blank. The source is never rewritten, so partial input
    /// such as "1." stays as typed.
    /// </summary>
    void Mismatch(Func<Mismatch?> from, TextBox source)
    {
        if (_updating) return;
        _updating = true;
        try
        {
            Mismatch? m = null;
            try { if (!double.IsNaN(Read(source))) m = from(); }
            catch (ArgumentOutOfRangeException) { }
            MarkError(source, m is null && !IsBlank(source));

            if (source != _returnLoss) _returnLoss.Text = m is null ? "" : Show(m.ReturnLossDb, "0.###");
            if (source != _vswr) _vswr.Text = m is null ? "" : Show(m.Vswr, "0.###");
            if (source != _gamma) _gamma.Text = m is null ? "" : Show(m.Reflection, "0.####");
            // Power fractions are shown as percentages, so a reflected power of 0.25 reads "25 %".
            _reflected.Text = m is null ? "" : Show(m.ReflectedPower * 100, "0.##") + " %";
            _transmitted.Text = m is null ? "" : Show(m.TransmittedPower * 100, "0.##") + " %";
            _mismatch.Text = m is null ? "" : Show(m.MismatchLossDb, "0.###") + " dB";
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Frequency is in MHz on screen but in Hz for RfConversions, hence the factors of 1e6 in both
    /// directions.
    /// </summary>
    void Quarter(bool fromLength)
    {
        if (_updating) return;
        _updating = true;
        try
        {
            // A blank or unparsable εeff reads as NaN and fails eps >= 1. Unlike the other boxes,
            // an empty εeff box is therefore marked as an error.
            double eps = Read(_eps);
            bool epsOk = eps >= 1;
            MarkError(_eps, !epsOk);
            double length = Read(_length), frequency = Read(_frequency);
            if (fromLength)
            {
                // An εeff below 1 marks only the εeff box. A blank input is
                // no error, only a wrong one is.
                bool ok = epsOk && length > 0;
                MarkError(_length, !ok && !IsBlank(_length) && epsOk);
                double mhz = ok ? RfConversions.QuarterWaveFrequency(length, eps) / 1e6 : double.NaN;
                _frequency.Text = Show(mhz, "0.##");
            }
            else
            {
                bool ok = epsOk && frequency > 0;
                MarkError(_frequency, !ok && !IsBlank(_frequency) && epsOk);
                length = ok ? RfConversions.QuarterWaveLength(frequency * 1e6, eps) : double.NaN;
                _length.Text = Show(length, "0.###");
            }
            // In the frequency branch, length now holds the computed value, so both branches reach
            // this line with the element length. For example, 30.6 mm gives λ = 122.4 mm, four
            // quarter waves.
            _wavelength.Text = length > 0 && epsOk
                ? Show(4 * length, "0.##") + " mm" : "";
        }
        finally { _updating = false; }
    }
}
