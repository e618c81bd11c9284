using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SP = ScottPlot;
using SkiaSharp;
using SpAvalonia = ScottPlot.Avalonia;
using Avalonia.Platform.Storage;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AntennaDesigner;

/// <summary>
/// The antenna screen: lets you draw an antenna, run a simulation and look at the
/// results, and save pictures and animations of what it shows.
/// </summary>
public partial class MainWindow : Window
{



    /// <summary>Shows the simulation settings' preset: the preset box follows it without counting as a change, its signature is kept, and the line below says what the preset does.</summary>
    private void ShowPreset()
    {
        SimulationSettings s = _project.Simulation;
        // The settings box follows the model's preset, marking it not changed.
        _showingPreset = true;
        PresetBox.SelectedIndex = (int)s.Preset;
        _showingPreset = false;
        _presetSignature = s.PresetSignature();
        // Custom wins over Fast and Quick. Anything not Custom, Fast or Quick is the final preset.
        PresetText.Text = s.Custom ? "Your own settings: choose a preset to put its values back."
            : s.IsFast ? "A first look, coarse mesh, no radiation pattern."
            : s.IsQuick ? "For tuning: mesh around the antenna."
            : "Final results: mesh over the whole board.";
    }
    private void LayerToggle_Click(object sender, RoutedEventArgs e) => ApplyLayerToggles();

    // Every layer at once, or none at all.
    private void LayersAll_Click(object sender, RoutedEventArgs e) => SetAllLayers(true);
    private void LayersNone_Click(object sender, RoutedEventArgs e) => SetAllLayers(false);

    private void SetAllLayers(bool on)
    {
        ShowBoardBox.IsChecked = on;
        ShowViasBox.IsChecked = on;
        ShowHolesBox.IsChecked = on;
        foreach (var cb in LayerToggles.Children.OfType<CheckBox>())
            cb.IsChecked = on;
        ApplyLayerToggles();
    }

    // The GIF button is only on while the 3D radiation pattern tab is showing.
    private void ViewTabs_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also comes up from lists and boxes inside the tabs, so only the tab
        // control's own event counts. GifButton is tested for null because the event can come
        // before the button is set.
        if (e.Source == ViewTabs && GifButton != null)
            GifButton.IsEnabled = ViewTabs.SelectedItem == Pattern3DTab;
    }

    /// <summary>
    /// Which 3D view is looking at the screen right now, told apart by its tab
    /// and, the pattern tab holds two of them, by which is showing. Null when
    /// the picture comes from a plot, or when no 3D view has something to show.
    /// </summary>
    private Orbit3DView? Shown3DView()
    {
        if (ViewTabs.SelectedItem == Pattern3DTab)
            return Wave3D.IsVisible ? Wave3D : Pattern3D;
        if (ViewTabs.SelectedItem == CurrentTab)
            return CurrentView3D;
        // On the Geometry tab only the 3D board view counts. The 2D picture gives null and is
        // taken from the tab's content.
        return ViewTabs.SelectedIndex == 0 && Board3D.IsVisible ? Board3D : null;
    }

    /// <summary>Puts the program's name and address in the bottom-right corner of a picture: on a white box when it is <paramref name="solid"/>, faint otherwise.</summary>
    internal static void Watermark(RenderTargetBitmap bitmap, bool solid = false)
    {
        var size = bitmap.Size;
        var text = new Avalonia.Media.FormattedText("RF Studio · rfstudio.example", System.Globalization.CultureInfo.InvariantCulture,
            Avalonia.Media.FlowDirection.LeftToRight, new Avalonia.Media.Typeface("Segoe UI, Inter, Arial", weight: Avalonia.Media.FontWeight.SemiBold),
            solid ? 13 : 12, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(solid ? Avalonia.Media.Color.FromRgb(0x50, 0x50, 0x50)
            : Avalonia.Media.Color.FromArgb(0x90, 0x60, 0x60, 0x60)));
        // False keeps what the bitmap already shows; the text is drawn over it.
        using var context = bitmap.CreateDrawingContext(false);
        // The text sits 10 units in from the right edge and 6 up from the bottom, measured in the
        // bitmap's own size.
        var origin = new Point(size.Width - text.Width - 10, size.Height - text.Height - 6);
        // The white box reaches 4 past the text at each side and 1 above and below.
        if (solid) context.FillRectangle(Avalonia.Media.Brushes.White, new Rect(origin.X - 4, origin.Y - 1, text.Width + 8, text.Height + 2));
        context.DrawText(text, origin);
    }

    /// <summary>A work-area button's face: a drawn symbol and its words, side by side. The words tell you what the button does, the symbol makes a line of it easy to take in while working. Each path of the symbol is drawn with its own fill and stroke.</summary>
    private static Avalonia.Controls.Control IconLabel((string Data, string Fill, string Stroke)[] icon, string label)
    {
        // The symbol's path data is in 24-unit coordinates; the Viewbox shrinks it to 18.
        var picture = new Canvas { Width = 24, Height = 24 };
        foreach (var (data, fill, stroke) in icon)
            picture.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse(data),
                Fill = fill == "" ? null : Avalonia.Media.Brush.Parse(fill),
                Stroke = Avalonia.Media.Brush.Parse(stroke),
                StrokeThickness = 1.4,
                StrokeLineCap = Avalonia.Media.PenLineCap.Round,
                StrokeJoin = Avalonia.Media.PenLineJoin.Round
            });
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new Viewbox { Width = 18, Height = 18, Child = picture, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }
            }
        };
    }

    private async void Picture_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewTabs.SelectedItem is not TabItem tab || tab.Content is not Control content)
            return;
        var view = Shown3DView();
        // A 3D view's own image name wins. Otherwise the project name and the lowercased tab
        // header are joined by "_".
        string name = view?.ImageName
            ?? SafeName(_project.Name) + "_" + SafeName(tab.Header?.ToString() ?? "view").ToLowerInvariant();
        var path = await ObnoTec.Dialogs.SaveFile(this, "Save picture", "PNG image (*.png)|*.png", name + ".png");
        if (path == null) return;
        // Only file and access errors are shown to the user; any other exception is not caught
        // here.
        try { SavePicture(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ObnoTec.Dialogs.Show(this, ex.Message, "Save picture", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error);
        }
    }

    /// <summary>Saves the animation of the 3-D view on show as a GIF.</summary>
    private async void Gif_Click(object? sender, RoutedEventArgs e)
    {
        if (Shown3DView() is not { } view) return;
        var path = await ObnoTec.Dialogs.SaveFile(this, "Save animation", "GIF animation (*.gif)|*.gif", view.ImageName + ".gif");
        if (path == null) return;
        try { await SaveGif(view, path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await ObnoTec.Dialogs.Show(this, ex.Message, "Export failed", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error, "Yes", "No"); }
    }

    /// <summary>
    /// Runs the simulation and waits up to an hour for it, then opens the room
    /// view of the radiation pattern and saves its animation to <paramref name="gif"/>.
    /// Any failure is written beside the GIF; in the end the application closes
    /// without asking to save.
    /// </summary>
    private async Task RoomGifMode(string gif)
    {
        try
        {
            // The completion source must exist before Run_Click starts the run, so that the end of
            // the run can complete it even if the run ends at once.
            _runDone = new TaskCompletionSource();
            Run_Click(null, new RoutedEventArgs());
            // WhenAny returns whichever task ends first. Anything other than the run's task means
            // the hour passed; the run itself is not stopped here.
            if (await Task.WhenAny(_runDone.Task, Task.Delay(TimeSpan.FromHours(1))) != _runDone.Task)
                throw new TimeoutException("the run did not end within an hour: " + StatusText.Text);
            var ff = _farField;
            if (ff == null)
                throw new InvalidOperationException("the run gave no radiation pattern: " + StatusText.Text);
            await Task.Delay(FeedEndHandle);
            // With no mismatch known at the pattern's frequency, 1.0 is used.
            var window = new RoomViewWindow(ff, MismatchAt(ff.FrequencyHz).GetValueOrDefault(1.0), _project.Name, _model, _project.RoomView);
            var opened = new TaskCompletionSource();
            window.Opened += (_, _) => opened.TrySetResult();
            window.Show(this);
            // The capture waits until the window has opened, then a further 1.5 s.
            await opened.Task;
            await Task.Delay(1500);
            await window.CaptureGif(gif);
            window.Close();
        }
        catch (Exception ex)
        {
            // The error goes beside the GIF under the same name plus ".error.txt", e.g. "room.gif"
            // gives "room.gif.error.txt".
            File.WriteAllText(gif + ".error.txt", ex.ToString());
        }
        finally
        {
            // Clearing the dirty flag lets Close go ahead without asking to save. Being in
            // finally, the window closes after a success, after a failure, and even if writing the
            // error file throws.
            _dirty = false;
            Close();
        }
    }

    /// <summary>Writes the animation of <paramref name="view"/> to a GIF at <paramref name="path"/>, showing the progress, then opens it in a viewer.</summary>
    private async Task SaveGif(Orbit3DView view, string path)
    {
        // The wave view gets 30 frames, 1.8 s in all; any other view gets 72 frames, 3.6 s.
        bool forward = view == Wave3D;
        int count = forward ? 30 : 72;
        int delayMs = forward ? 60 : 50; // frame times 60 and 50 ms
        // This list owns every frame it holds. The finally block disposes them, so the frames made
        // so far are freed if capture or writing fails.
        var frames = new List<Bitmap>();
        try
        {
            foreach (var picture in view.AnimationFrames(count, 1.0))
            {
                Watermark(picture);
                frames.Add(picture);
                StatusText.Text = $"GIF: frame {frames.Count} of {count}";
                // Let the window paint the progress before the next frame pauses it.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            }
            StatusText.Text = "GIF: writing the file...";
            // Encoding runs off the UI thread so the window keeps painting; the frames are not
            // touched in the meantime.
            await Task.Run(() => GifWriter.Write(path, frames, delayMs));
            // Length in seconds is count times delay, e.g. 72 × 50 ms = 3.6 s.
            StatusText.Text = $"Wrote {path} ({count} frames, {(count * delayMs) / 1000.0:0.#} s)";
            new GifViewerWindow(frames, delayMs, path).Show(this);
            // Replacing the list means the finally block disposes nothing the viewer now uses.
            frames = new List<Bitmap>(); // the window takes the frames over
        }
        finally
        {
            foreach (var f in frames)
                f.Dispose();
        }
    }

    /// <summary>Writes the shown view to a PNG at <paramref name="path"/>, watermark included.</summary>
    private void SavePicture(string path)
    {
        using var bitmap = CaptureTab(2.0);
        // With no picture, nothing is written and the status line stays as it was.
        if (bitmap == null)
            return;
        Watermark(bitmap);
        ObnoTec.Pictures.SavePng(bitmap, path);
        StatusText.Text = "Wrote " + path;
    }

    /// <summary>
    /// A picture of the shown tab at <paramref name="scale"/>: the 3D view when
    /// one is showing, else the tab's content. On the Geometry tab its tool bars
    /// are hidden while the picture is taken. Null when the tab has no content.
    /// </summary>
    private RenderTargetBitmap? CaptureTab(double scale)
    {
        if (ViewTabs.SelectedItem is not TabItem tab || tab.Content is not Control content)
            return null;
        var view = Shown3DView();
        // Only the bars showing now are kept, so the finally block brings back just those and a
        // bar that was hidden stays hidden.
        var toolBars = new Control?[] { GeometryTools, View2D.FindAncestorOfType<Border>() }
            .OfType<Control>().Where(c => c.IsVisible).ToList();
        // The bars are hidden on the Geometry tab only, but put back whatever the tab; setting a
        // visible bar visible changes nothing.
        if (ViewTabs.SelectedIndex == 0)
            foreach (var bar in toolBars)
                bar.IsVisible = false;
        try
        {
            return view != null ? view.Snapshot(scale) : ObnoTec.Pictures.Snapshot(content, scale);
        }
        finally
        {
            // Runs even when the snapshot throws, so the tool bars never stay hidden.
            foreach (var bar in toolBars)
                bar.IsVisible = true;
        }
    }

    /// <summary>Every layer switch at once: the 2D picture and the 3D view of the board.</summary>
    private void ApplyLayerToggles()
    {

        Geometry.ShowBoard = ShowBoardBox.IsChecked == true;
        Geometry.ShowMesh = ShowMeshBox.IsChecked == true;
        Geometry.ShowVolumes = Board3D.ShowVolumes = ShowVolumesBox.IsChecked == true;
        Geometry.ShowVias = Board3D.ShowVias = ShowViasBox.IsChecked == true;
        Geometry.ShowHoles = Board3D.ShowHoles = ShowHolesBox.IsChecked == true;
        Geometry.HiddenLayers.Clear();
        // Each layer box's content is the layer's name and must be a string.
        foreach (var cb in LayerToggles.Children.OfType<CheckBox>().Where(c => c.IsChecked != true))
            Geometry.HiddenLayers.Add((string)cb.Content!);
        // Hiding the host board hides its metal layers with it, one row stands for all.
        if (Geometry.HiddenLayers.Contains("Host board") && _model != null)
            foreach (var host in _model.MetalLayers.Where(l => l.Host))
                Geometry.HiddenLayers.Add(host.Name);
        Geometry.InvalidateVisual();
        // The 3D view gets the same hidden set, host layers included.
        Board3D.ShowBoard = Geometry.ShowBoard;
        Board3D.HiddenLayers.Clear();
        foreach (var name in Geometry.HiddenLayers)
            Board3D.HiddenLayers.Add(name);
        // A hidden 3D view is not refreshed; switching to it copies the layer choices again and
        // rebuilds it.
        if (Board3D.IsVisible)
            Board3D.Refresh();
    }

    /// <summary>Back to whole. On the Geometry tab this fits the 2D picture or frames the 3D view again; on the other tabs it resets their plots or 3D views.</summary>
    private void Fit_Click(object? sender, RoutedEventArgs e) => ResetCurrentView();

    /// <summary>Moves the current picture or view back to how it started: 2D to fit, 3D frames again, and the plots back to their full range.</summary>
    private void ResetCurrentView()
    {
        switch (ViewTabs.SelectedIndex)
        {
            case 0:
                if (Geometry.IsVisible) Geometry.Fit();
                if (Board3D.IsVisible) Board3D.ResetView();
                break;
            case 1: case 2: case 3:
                // Tabs 1 to 3 must stay in the order S11, impedance, VSWR to match this array.
                var chart = new[] { S11Plot, ZPlot, VswrPlot }[ViewTabs.SelectedIndex - 1];
                chart.Plot.Axes.AutoScale();
                chart.Refresh();
                break;
            case 4:
                // The Smith chart's unit circle with a 0.1 margin on each side.
                SmithPlot.Plot.Axes.SetLimits(-1.1, 1.1, -1.1, 1.1);
                SmithPlot.Refresh();
                break;
            case 6:
                if (Wave3D.IsVisible) Wave3D.ResetView(); else Pattern3D.ResetView();
                break;
            case 7: CurrentView3D.ResetView(); break;
            default:
                if (ViewTabs.SelectedIndex == 5)
                    foreach (var plot in new[] { PatternXY, PatternXZ, PatternYZ })
                    {
                        // The top limit is higher than the others, leaving more room above the
                        // pattern.
                        plot.Plot.Axes.SetLimits(-1.25, 1.25, -1.25, 1.45);
                        plot.Refresh();
                    }
                break;
        }
    }

    // --- Geometry: 2D picture or the 3D views ---

    /// <summary>
    /// Switches between the 2D picture, Board view and Realistic view. Both 3D
    /// views show the board with the 2D picture's layer choices; Realistic has
    /// no 3D tools.
    /// </summary>
    private void GeometryView_Checked(object? sender, RoutedEventArgs e)
    {
        if (Board3D == null || View3D == null || ViewRealistic == null || Geometry == null)
            return; // the control is being built
        // Only the button being turned on acts; the one turned off returns here.
        if (sender is RadioButton rb && rb.IsChecked != true)
            return;
        // Any other sender is the 3D Board view.
        bool flat = sender == View2D; // 2D plan
        bool realistic = sender == ViewRealistic;
        Geometry.IsVisible = flat;
        GeometryTools.IsVisible = flat;
        Tools3D.IsVisible = !flat && !realistic;
        Board3D.IsVisible = !flat;
        if (!flat)
        {
            Board3D.Realistic = realistic;
            // The slice tool works in the Board view only.
            Board3D.SliceTool = !realistic && Tool3DSlice.IsChecked == true;
            Board3D.ShowBoard = Geometry.ShowBoard;
            Board3D.HiddenLayers.Clear();
            foreach (var name in Geometry.HiddenLayers)
                Board3D.HiddenLayers.Add(name);
            Board3D.SetModel(_model, rebuild: true);
        }
    }

    /// <summary>Selects the named shape in the Shapes tab: snapped to the grid on a snap click, added to or taken from the selection with Shift, otherwise selected alone with its size in the status line.</summary>
    private void SelectShape(string name)
    {
        var shape = _project.Shapes.FirstOrDefault(s => s.Name == name);
        if (shape == null) return;
        EditorTabs.SelectedItem = ShapesTab;
        // A snap click comes before Shift: it selects and snaps the one shape.
        if (SnapClick)
        {
            ShapesGrid.SelectedItem = shape;
            SnapToGrid(shape);
            return;
        }
        if (ShiftHeld)
        {
            if (ShapesGrid.SelectedItems.Contains(shape)) ShapesGrid.SelectedItems.Remove(shape);
            else ShapesGrid.SelectedItems.Add(shape);
        }
        else
        {
            ShapesGrid.SelectedItem = shape;
            ShapesGrid.ScrollIntoView(shape, ShapesGrid.Columns[0]);
            // When no size can be given, the status line falls back to a plain note.
            StatusText.Text = ShapeInfo(shape) ?? "Selected shape " + name + ": edit it in the Shapes tab";
        }
    }

    /// <summary>The selected shape's size and edges in mm, a meander's end after them, and how to use it in a formula; for a module, where its 0, 0 sits on the host.
    /// Parts named after the shape with an index count too; a board shape leaves out its Board and Milling layers. Null when the model is not built or the shape has no points.</summary>
    private string? ShapeInfo(ShapeDef s)
    {
        if (_model == null)
            return null;
        bool board = s.Kind == ShapeKind.ImportedBoard;
        // A part counts when it has the shape's name or that name followed by "[". With the
        // bracket, "Patch" takes "Patch[1]" but not "Patch2".
        var points = _model.Shapes.Where(e => (e.Name == s.Name || e.Name.StartsWith(s.Name + "[", StringComparison.Ordinal))
                && (!board || e.Layer != "Board" && e.Layer != "Milling"))
            .SelectMany(e => e.Polygon).ToList();
        // Adding 0.0 turns a rounded -0 into 0, so -0.004 prints "0" rather than "-0". 3.14159
        // prints "3.14".
        string F(double v) => (Math.Round(v, 2) + 0.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        if (points.Count == 0)
            return null;
        var box = AntennaCore.Geometry.Bounds.Of(points);
        var text = $"{s.Name}: {F(box.MaxX - box.MinX)} × {F(box.MaxY - box.MinY)} mm"
            + $" · left {F(box.MinX)}, right {F(box.MaxX)}, bottom {F(box.MinY)}, top {F(box.MaxY)}";
        if (_model.MeanderEnds.TryGetValue(s.Name, out var end))
            text += $" · end {F(end.X)}, {F(end.Y)}";
        if (s.Kind == ShapeKind.HostBoard)
            return text + "   (X, Y: where the module's 0, 0 is on the host)";
        return text + $"   (in a formula: {s.Name}.Left, .SizeX{(s.Kind == ShapeKind.Meander ? ", .EndY" : "")}...)";
    }

    private void SelectVolume(string name)
    {
        var volume = _project.Volumes.FirstOrDefault(v => v.Name == name);
        // Names starting with "Host[" are parts of the host board, which is not in the Volumes
        // list.
        if (volume == null && name.StartsWith("Host[", StringComparison.Ordinal) && _project.HostRow is ShapeDef host)
        {
            // The host board is in the Shapes tab: its own row is what changes it.
            SelectShape(host.Name);
            return;
        }
        if (volume == null) return;
        EditorTabs.SelectedItem = VolumesTab;
        if (SnapClick)
        {
            VolumesGrid.SelectedItem = volume;
            SnapToGrid(volume);
            return;
        }
        if (ShiftHeld)
        {
            if (VolumesGrid.SelectedItems.Contains(volume)) VolumesGrid.SelectedItems.Remove(volume);
            else VolumesGrid.SelectedItems.Add(volume);
        }
        else
        {
            VolumesGrid.SelectedItem = volume;
            VolumesGrid.ScrollIntoView(volume, null);
            // The 3D view marks the volume only on a plain click, not with Shift.
            Board3D.SelectedVolume = name;
            StatusText.Text = "Selected volume " + name + ": drag it or use the arrow keys to move it";
        }
    }

    /// <summary>Remembers the order the selection in Shapes, Volumes, Feeds, Vias and Holes got, whatever the tab.</summary>
    private void TrackSelectionOrder(SelectionChangedEventArgs e)
    {
        // The oldest first, so the selection keeps the order it was made in.
        foreach (var gone in e.RemovedItems)
            _selectionOrder.Remove(gone);
        // Nulls and items already listed are skipped, so each item appears once, at its first
        // place.
        foreach (var added in e.AddedItems)
            if (added != null && !_selectionOrder.Contains(added))
                _selectionOrder.Add(added);
    }

    /// <summary>Every selected shape, volume, feed, via and hole, the oldest picked first.</summary>
    private List<object> SelectedInOrder()
    {
        var picked = ShapesGrid.SelectedItems.OfType<ShapeDef>().Cast<object>()
            .Concat(VolumesGrid.SelectedItems.OfType<VolumeDef>())
            .Concat(FeedsGrid.SelectedItems.OfType<FeedDef>())
            .Concat(ViasGrid.SelectedItems.OfType<ViaDef>())
            .Concat(HolesGrid.SelectedItems.OfType<HoleDef>()).ToList();
        // Listed items still selected come first. Selected items the list missed follow in grid
        // order: shapes, volumes, feeds, vias, holes. Listed items no longer selected drop out.
        return _selectionOrder.Where(picked.Contains).Concat(picked.Where(i => !_selectionOrder.Contains(i))).ToList();
    }
}
