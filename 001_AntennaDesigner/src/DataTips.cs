using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;

namespace AntennaDesigner;

/// <summary>
/// Click-to-inspect values on charts. Left-clicking a registered trace pins a marker and a small
/// label to the nearest point. Only a click that is released within a few pixels of the press
/// point counts, so pans leave the existing tips untouched. Ctrl+click (or Meta+click) keeps
/// earlier tips. Runs on Avalonia.
/// </summary>
internal sealed class DataTips
{
    private readonly AvaPlot _plot;
    private readonly Dictionary<IPlottable, Func<int, string>> _sources = new();   // scatter -> label text (point index)
    private readonly List<IPlottable> _tips = new();
    private const float PickRadius = 20f;                       // px within which a click picks a trace

    public DataTips(AvaPlot plot)
    {
        _plot = plot;
        // Tunnel routing with handledEventsToo lets these handlers see presses and releases even
        // after the plot's own pan and zoom handling marks them handled.
        plot.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(_plot).Properties.IsLeftButtonPressed) _down = e.GetPosition(_plot);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        plot.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    public void Reset() { _sources.Clear(); _tips.Clear(); }
    /// <summary>
    /// Registering the same curve again replaces its label function.
    /// </summary>
    public void Register(Scatter curve, Func<int, string> text) { _sources[curve] = text; }

    public void Clear()
    {
        foreach (var tip in _tips) _plot.Plot.Remove(tip);
        _tips.Clear();
        _plot.Refresh();
    }

    private Point? _down;
    private void OnPointerReleased(object? _, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        var p = e.GetPosition(_plot);
        if (_down is not { } d) return;
        // Clearing the press point means one press yields at most one pick.
        _down = null;
        // Distance is in device-independent units, so a press at (10,10) and a release at (13,14)
        // moves 5 and counts as a pan.
        if (Math.Sqrt((p.X - d.X) * (p.X - d.X) + (p.Y - d.Y) * (p.Y - d.Y)) > 4) return; // a pan, not a click

        // ScottPlot works in physical pixels, so at DisplayScale 1.5 a pointer at (100,40) becomes
        // pixel (150,60).
        double scale = _plot.DisplayScale;
        var pt = new Pixel((float)(p.X * scale), (float)(p.Y * scale));
        var coords = _plot.Plot.GetCoordinates(pt);                                       // uses the last rendered limits

        Scatter? best = null;
        DataPoint bestPt = DataPoint.None;
        double bestD = double.MaxValue;
        foreach (var (plottable, text) in _sources)
        {
            if (plottable is not Scatter s || !s.IsVisible) continue;
            var near = s.Data.GetNearest(coords, _plot.Plot.LastRender, PickRadius);
            if (!near.IsReal) continue;
            var px = _plot.Plot.GetPixel(new Coordinates(near.X, near.Y));
            double dist = Math.Sqrt(Math.Pow(px.X - pt.X, 2) + Math.Pow(px.Y - pt.Y, 2));
            // On a tie, the curve found first is kept.
            if (dist >= bestD) continue;
            bestD = dist; best = s; bestPt = near;
        }

        bool keep = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // Without Ctrl or Meta, old tips are removed even when the click hits no curve.
        if (!keep) foreach (var tip in _tips) _plot.Plot.Remove(tip);
        if (!keep) _tips.Clear();

        if (best is not null)
        {
            var marker = _plot.Plot.Add.Marker(bestPt.X, bestPt.Y, MarkerShape.OpenCircle, 9, best.Color);
            // The label function gets the point's index in the curve's data.
            var label = _plot.Plot.Add.Text(_sources[best](bestPt.Index), bestPt.X, bestPt.Y);
            label.LabelFontSize = 12;
            label.LabelFontColor = Colors.Black;
            label.LabelBackgroundColor = Colors.White.WithAlpha(0.92);
            label.LabelBorderColor = best.Color;
            label.LabelBorderWidth = 1;
            label.LabelPadding = 4;
            label.LabelAlignment = Alignment.LowerLeft;
            label.OffsetX = 8; label.OffsetY = -8;
            _tips.Add(marker);
            _tips.Add(label);
        }
        _plot.Refresh();
    }
}
