using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using AntennaCore.OpenEms;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>
/// The Matching tab: an L/C network between the radio and the antenna, written as text
/// ("series L 4.7 nH; shunt C 1.2 pF") and applied to the simulated results. Propose finds the
/// networks that match at the frequency of interest, and SmithMatch takes the antenna's
/// impedance there.
/// </summary>
public sealed class MatchPanel : UserControl
{
    private readonly TextBox _network = new() { AcceptsReturn = true, Height = 70, TextWrapping = TextWrapping.Wrap, Watermark = "series L 4.7 nH; shunt C 1.2 pF" };
    private readonly TextBox _frequency = new() { Width = 90 };
    private readonly TextBlock _at = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly ListBox _proposals = new() { MaxHeight = 220 };
    private PortResults? _results;

    /// <summary>Applies a network text to the results: null when it is taken, else the reason it is not.</summary>
    public Func<string, string?>? ApplyMatch { get; set; }

    /// <summary>Sends the antenna impedance at a frequency (Hz) to SmithMatch: null when sent, else the reason.</summary>
    public Func<double, string?>? SendToSmithMatch { get; set; }

    /// <summary>The network as written in the panel.</summary>
    public string Text => _network.Text ?? "";

    public MatchPanel()
    {
        Button Action(string text, Action click)
        {
            var button = new Button { Content = text };
            button.Click += (_, _) => click();
            return button;
        }
        _frequency.LostFocus += (_, _) => ShowAt();
        _proposals.SelectionChanged += (_, _) =>
        {
            // A chosen proposal becomes the network and is applied at once.
            if (_proposals.SelectedItem is ListBoxItem { Tag: MatchProposal p })
            {
                _network.Text = p.Network.ToString();
                Apply();
            }
        };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(4),
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "Matching network, from the antenna to the radio, one part per line or separated by ';'", TextWrapping = TextWrapping.Wrap },
                    _network,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        Children =
                        {
                            Action("Apply", Apply),
                            new TextBlock { Text = "Frequency of interest (GHz)", VerticalAlignment = VerticalAlignment.Center },
                            _frequency,
                            Action("Propose", Propose),
                            Action("SmithMatch", () => _note.Text = Frequency() is { } f ? SendToSmithMatch?.Invoke(f) ?? "" : "Enter the frequency of interest in GHz."),
                        },
                    },
                    _note, _at, _proposals, _summary,
                },
            },
        };
    }

    /// <summary>Shows the network stored with a project (or none), forgetting earlier proposals.</summary>
    public void Load(string text)
    {
        _network.Text = text;
        _note.Text = "";
        _proposals.ItemsSource = null;
    }

    /// <summary>The results the network works on. The frequency of interest starts at
    /// <paramref name="frequencyHz"/> for new results and stays where the user put it otherwise.</summary>
    public void SetResults(PortResults? results, double frequencyHz)
    {
        if (results != _results || Frequency() == null)
            _frequency.Text = (frequencyHz / 1e9).ToString("0.####", CultureInfo.InvariantCulture);
        _results = results;
        ShowAt();
    }

    /// <summary>The resonance line of the results, under the panel.</summary>
    public void ShowSummary(string text) => _summary.Text = text;

    private double? Frequency() =>
        double.TryParse(_frequency.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var ghz) && ghz > 0 ? ghz * 1e9 : null;

    private void Apply() => _note.Text = ApplyMatch?.Invoke(Text) ?? "";

    /// <summary>The antenna at the frequency of interest, with the network when it reads.</summary>
    private void ShowAt()
    {
        if (_results is not { } r || Frequency() is not { } f || f < r.FrequencyHz[0] || f > r.FrequencyHz[^1])
        {
            _at.Text = _results == null ? "Run a simulation to match the antenna." : "The frequency of interest is outside the simulated band.";
            return;
        }
        var z = AutoMatch.ImpedanceAt(r, f);
        string Describe(Complex zin) =>
            $"Zin {zin.Real:F1} {(zin.Imaginary < 0 ? "−" : "+")} j{Math.Abs(zin.Imaginary):F1} Ω, S11 {20 * Math.Log10(Math.Max(((zin - r.Z0) / (zin + r.Z0)).Magnitude, 1e-12)):F2} dB";
        string text = $"At {f / 1e9:0.####} GHz: the antenna {Describe(z)}";
        try
        {
            if (Text.Trim().Length > 0)
                text += $"; with the network {Describe(MatchingNetwork.Parse(Text).Transform(z, f))}";
        }
        catch (FormatException) { }
        _at.Text = text;
    }

    /// <summary>Lists the L networks that match at the frequency of interest, best first, and applies the best.</summary>
    private void Propose()
    {
        if (_results == null || Frequency() is not { } f)
        {
            _note.Text = _results == null ? "Run a simulation first: the network is found for the simulated antenna." : "Enter the frequency of interest in GHz.";
            return;
        }
        var found = AutoMatch.Propose(_results, f);
        _note.Text = found.Count == 0 ? "No two-part network matches the antenna at this frequency." : "";
        _proposals.ItemsSource = found.Select(p => new ListBoxItem
        {
            Tag = p,
            Content = $"{p.Network}   S11 {p.S11dB:F1} dB"
                + (p.BandwidthHz is { } bw ? $", −10 dB band {p.BandLowHz / 1e9:0.###}–{p.BandHighHz / 1e9:0.###} GHz ({bw / 1e6:F0} MHz)" : ""),
        }).ToList();
        if (found.Count > 0)
            _proposals.SelectedIndex = 0;
    }
}
