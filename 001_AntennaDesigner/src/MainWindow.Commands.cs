using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using AntennaCore.Export;
using AntennaCore.Import;
using AntennaCore.Model;
using ObnoTec;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    private void AddFeed_Click(object sender, RoutedEventArgs e)
    {
        ToolSelect.IsChecked = true;
        var (cx, cy) = NewShapeCenter();
        // Both ends start at the same point, so the feed has zero length until its ends are
        // edited.
        _project.Feeds.Add(new FeedDef { Name = $"Feed{_project.Feeds.Count + 1}", X = Num(cx), Y = Num(cy), X2 = Num(cx), Y2 = Num(cy) });
        ScheduleRebuild();
    }

    private void RemoveFeed_Click(object sender, RoutedEventArgs e)
        => RemoveRows(FeedsGrid, _project.Feeds);

    private void AddHole_Click(object sender, RoutedEventArgs e)
    {
        ToolSelect.IsChecked = true;
        // The name starts at Count + 1 and skips names already taken. For example, with Hole1 and
        // Hole3 the count is 2, so Hole3 is tried, then Hole4 is used.
        int k = _project.Holes.Count + 1;
        while (_project.Holes.Any(h => h.Name == $"Hole{k}")) k++;
        var (cx, cy) = NewShapeCenter();
        var h = new HoleDef { Name = $"Hole{k}", X = Num(cx), Y = Num(cy), Diameter = "1" };
        _project.Holes.Add(h);
        // Shows the new hole in its list, so it can be found and sized right away.
        EditorTabs.SelectedItem = FeedsTab;
        HolesGrid.SelectedItem = h;
        HolesGrid.ScrollIntoView(h, null);
        ScheduleRebuild();
    }

    private void DuplicateHole_Click(object sender, RoutedEventArgs e)
        => DuplicateRows(HolesGrid, _project.Holes, r => r.Name, (r, n) => r.Name = n);

    private void RemoveHole_Click(object sender, RoutedEventArgs e)
        => RemoveRows(HolesGrid, _project.Holes);

    private void AddVia_Click(object sender, RoutedEventArgs e)
    {
        ToolSelect.IsChecked = true;
        var (cx, cy) = NewShapeCenter();
        _project.Vias.Add(new ViaDef { Name = $"Via{_project.Vias.Count + 1}", X = Num(cx), Y = Num(cy) });
        ScheduleRebuild();
    }

    private void RemoveVia_Click(object sender, RoutedEventArgs e)
        => RemoveRows(ViasGrid, _project.Vias);

    private void AddStackLayer(StackLayer layer)
    {
        int i = StackupGrid.SelectedIndex >= 0 ? StackupGrid.SelectedIndex + 1 : _project.Stackup.Count;
        _project.Stackup.Insert(i, layer);
        // Selecting the new layer makes the next add land below it, so repeated adds keep their
        // order.
        StackupGrid.SelectedItem = layer;
        ScheduleRebuild();
    }

    private string UniqueLayerName(string prefix)
    {
        // Takes the lowest free number from 1 and fills gaps. For example, with Inner1 and Inner3
        // the new layer is Inner2.
        int k = 1;
        while (_project.Stackup.Any(l => l.Name == prefix + k)) k++;
        return prefix + k;
    }

    // A new layer is inserted below the selected one, or at the bottom when none is selected.
    // Conductors are added as Inner. Materials get commonly used values. Names stay unique,
    // they key shapes, vias and feeds.
    private void AddMetalLayer_Click(object sender, RoutedEventArgs e)
        => AddStackLayer(new StackLayer { Name = UniqueLayerName("Inner"), Kind = StackKind.Metal });

    private void AddDielectricLayer_Click(object sender, RoutedEventArgs e)
        => AddStackLayer(new StackLayer { Name = UniqueLayerName("Prepreg"), Kind = StackKind.Dielectric, Thickness = "0.2", EpsilonR = "4.4", LossTangent = "0.02" });

    private void MoveLayer(int delta)
    {
        int i = StackupGrid.SelectedIndex, j = i + delta;
        // A no-op when nothing is selected (i is -1) or the layer is already at the end it is
        // moving toward. For example, the top layer moved up gives j = -1.
        if (i < 0 || j < 0 || j >= _project.Stackup.Count) return;
        _project.Stackup.Move(i, j);
        // The moved row stays selected, so repeated clicks keep moving the same layer.
        StackupGrid.SelectedIndex = j;
        ScheduleRebuild();
    }

    private void MoveLayerUp_Click(object sender, RoutedEventArgs e) => MoveLayer(-1);

    private void MoveLayerDown_Click(object sender, RoutedEventArgs e) => MoveLayer(1);

    // Removing a conductor leaves its shapes in place but pointing at a layer that no longer
    // exists. Warn first and list how many shapes are affected; the shapes themselves are kept
    // since they can be moved to another layer.
    private async void RemoveLayer_Click(object sender, RoutedEventArgs e)
    {
        if (StackupGrid.SelectedItem is not StackLayer layer) return;
        // Only shapes are counted. With none on the layer, it is removed without asking.
        int shapes = _project.Shapes.Count(s => s.Layer == layer.Name);
        if (shapes > 0 && await Dialogs.Show(this, $"{shapes} shape(s) are on '{layer.Name}'. Remove the layer anyway? The shapes stay and show an error until moved.", "Remove layer", MsgButtons.OKCancel, MsgIcon.Warning) != MsgResult.OK) return;
        _project.Stackup.Remove(layer);
        ScheduleRebuild();
    }

    private async void GuidedTour_Click(object sender, RoutedEventArgs e)
    {
        if (_tourOpen) return; // a second start would wreck the overlay that is already in place

        // Committed first, so an edit still open in a grid is part of the project the checks below
        // look at.
        CommitEdits();
        // With no project worth keeping the tour starts on the example at once, the same as if
        // the offer had been answered Yes: there is nothing to discard and nothing to ask about.
        bool open = false;
        // Asking is skipped only when there are no shapes, no unsaved changes and no file behind
        // the project.
        if (_project.Shapes.Count == 0 && !_dirty && _projectPath == null) open = true;
        else
        {
            // If the offer is declined the tour points at the project already open.
            var answer = await Dialogs.Show(this, "Open the example project for the tour? It is the Printed IFA with the results of a simulation, " +
                "so every tab has something to show. Your current project is closed first (you are asked to save its changes)." +
                Environment.NewLine + Environment.NewLine + "No: the tour points at your current project.",
                "Guided tour", MsgButtons.YesNoCancel, MsgIcon.Question);
            if (answer == MsgResult.Cancel) return;
            // ConfirmDiscard runs only for Yes; with No, open stays false and the current project
            // is kept.
            open = answer == MsgResult.Yes && await ConfirmDiscard();
            if (answer == MsgResult.Yes && !open) return; // there were changes, and they chose not to drop them
        }
        await StartTour(open);
    }

    // The example comes with the results of a run, so the result tabs have something to show.
    private void LoadTourProject()
    {
        try
        {
            LoadProject(Templates.TourProject());
            _wave = Templates.TourWave();
            PlotCurrents();
            // Loading and plotting the example are not user changes, so the example does not start
            // out marked unsaved.
            _dirty = false;
            UpdateTitle();
            StatusText.Text = "The Printed IFA with the results of an Accurate run, to look at during the tour.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Unreadable or the wrong format: the plain Printed IFA stands in, without results.
            LoadProject(Templates.PrintedIfa());
        }
    }

    private void EndTour()
    {
        if (_tour == null) return;

        // The page goes back to being the window's content, out of the overlay grid.
        var host = Content as Grid;
        // The page is child 0 of the overlay grid. Without such a grid there is nothing to
        // restore.
        if (host != null && host.Children.Count > 0 && host.Children[0] is Control page)
        {
            host.Children.Clear();
            // Assigning the same control back can be refused as it still has a visual parent.
            Content = null;
            Content = page;
        }

        Wave3D.Stop();
        _tour = null;
        _tourOpen = false;
        // Settings are written only the first time a tour ends.
        if (!_settings.TourDone) { _settings.TourDone = true; _settings.Save(); }
        // Without this the tour button keeps the keyboard focus and the next Enter starts the
        // walk again.
        Focus();
    }

    private async void NewFromTemplate_Click(object sender, RoutedEventArgs e)
    {
        var w = new TemplateWindow(Templates.All);
        // A dialog closed without a choice returns null, which == true treats like false. The
        // template is built only after ConfirmDiscard agrees, so a refused discard creates
        // nothing.
        var create = await w.ShowDialog<bool?>(this) == true ? w.Chosen : null;
        if (create != null && await ConfirmDiscard()) LoadProject(create());
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmDiscard()) LoadProject(new AntennaProject());
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmDiscard()) return;
        // The picker starts in the folder of the current project, or in its default place when the
        // project has no file.
        string? path = await Dialogs.OpenFile(this, "Open project", "Antenna project (*.json)|*.json|All files|*.*", _projectPath != null ? Path.GetDirectoryName(_projectPath) : null);
        if (path == null) return;
        // A failed load leaves the current project in place, because LoadProject is never reached.
        try { LoadProject(AntennaProject.Load(path), path); }
        catch (Exception ex) { await Dialogs.Show(this, ex.Message, "Open failed", MsgButtons.OK, MsgIcon.Error); }
    }

    // Rebuilt on each opening: the menu keeps drawing from the list as it stood, so removals
    // (files gone, or the clear item below) would otherwise stay in the menu until restart.
    private void RecentMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The handler also fires for the sub-menus a click opens below this one; redoing the
        // list then would do it once for the click and once for itself.
        if (e.Source != RecentMenu) return;

        RecentMenu.Items.Clear();
        // Rebuilt with the disabled note when nothing is left, so the menu shows it instead of
        // opening empty and disappearing.
        var list = _settings.RecentProjects.Where(File.Exists).ToList();
        // Settings are written only when missing files were dropped, so opening the menu does not
        // save on every opening.
        if (list.Count != _settings.RecentProjects.Count) { _settings.RecentProjects = list; _settings.Save(); }
        if (list.Count == 0)
        {
            RecentMenu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
            return;
        }
        // The entries are numbered _1 ... _9, then 0, so the number keys pick them.
        int key = 0;
        foreach (string path in list)
        {
            // The prefix ++ numbers from 1, and % 10 turns the tenth entry into _0; an eleventh
            // entry would show _1 again. The underscore marks the digit as the access key.
            var item = new MenuItem { Header = $"_{++key % 10} {Path.GetFileName(path)}" };
            ToolTip.SetTip(item, path);
            // foreach gives each pass its own path variable, so every item opens its own file and
            // not the last one in the list.
            item.Click += (_, _) => OpenRecent(path);
            RecentMenu.Items.Add(item);
        }
        RecentMenu.Items.Add(new Separator());
        var clear = new MenuItem { Header = "Clear the list" };
        clear.Click += (_, _) => { _settings.RecentProjects.Clear(); _settings.Save(); };
        RecentMenu.Items.Add(clear);
    }

    private async void OpenRecent(string path)
    {
        if (!await ConfirmDiscard()) return;
        try { LoadProject(AntennaProject.Load(path), path); }
        catch (Exception ex) { await Dialogs.Show(this, ex.Message, "Open failed", MsgButtons.OK, MsgIcon.Error); }
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveProject(false);

    private async void SaveAs_Click(object sender, RoutedEventArgs e) => await SaveProject(true);

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void PrintReport_Click(object sender, RoutedEventArgs e) => MakeReport(false);

    private void PdfReport_Click(object sender, RoutedEventArgs e) => MakeReport(true);

    private async void MakeReport(bool pdf)
    {
        CommitEdits();
        // Rebuild so the report shows the current state.
        Rebuild(false);

        var choose = new ReportWindow(ReportPages, pdf);
        // Closing the window without a choice returns null, which counts as cancel.
        if (!(await choose.ShowDialog<bool?>(this) ?? false)) return;

        string? pdfPath = null;
        if (pdf)
        {
            pdfPath = await Dialogs.SaveFile(this, "Export report as PDF", "PDF (*.pdf)|*.pdf", SafeName(_project.Name) + "_report.pdf", _projectPath != null ? Path.GetDirectoryName(_projectPath) : null);
            if (pdfPath == null) return;
        }

        // pdfPath stays null when printing.
        try { await WriteReport(choose.Selected.ToList(), pdfPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Dialogs.Show(this, ex.Message, "Export failed", MsgButtons.OK, MsgIcon.Error, "Yes", "No"); }
    }

    /// <summary>The chosen pages of <see cref="ReportPages"/>, printed or written to
    /// <paramref name="pdfPath"/>: the summary, the results report and the room view drawn off
    /// screen, the others shot from their view tabs.</summary>
    private async Task WriteReport(IList<int> pages, string? pdfPath)
    {
        var shown = ViewTabs.SelectedIndex;
        var list = new List<ReportPage>();
        foreach (int page in pages)
        {
            Control? drawn = page switch
            {
                1 => ProjectSummary(),
                2 => ResultsReportPanel(),
                11 => _farField is { } far ? RoomViewWindow.ReportPicture(far, MismatchAt(far.FrequencyHz) ?? 1, _project.Name, _model) : null,
                _ => null,
            };
            if (drawn != null)
            {
                list.AddRange(Report.SplitPages(Report.Offscreen(drawn, Report.ContentWidth)).Select(p => new ReportPage(ReportPages[page], p)));
                continue;
            }
            // The other pages follow the view tabs: Geometry, then S11 to Current, then the wave view.
            int tab = page switch { 0 => 0, >= 3 and <= 9 => page - 2, 10 => 6, _ => -1 };
            if (tab < 0) continue;
            ViewTabs.SelectedIndex = tab;
            if (tab == 6) (page == 10 ? ShowWaveRadio : ShowPatternRadio).IsChecked = true;
            var content = (Control)((TabItem)ViewTabs.SelectedItem!).Content!;
            list.Add(new ReportPage(ReportPages[page], await ReportSnapshot(content, page == 10 ? null : (Control?)Shown3DView() ?? (tab == 0 ? Geometry : content))));
        }
        ShowPatternRadio.IsChecked = true;
        ViewTabs.SelectedIndex = shown;
        if (pdfPath != null)
        {
            Report.SavePdf(list, _project.Name, pdfPath);
            StatusText.Text = "Wrote " + pdfPath;
        }
        else if (!Report.Print(list, _project.Name))
            StatusText.Text = "No page to print";
    }

    // A tab is shot at a fixed size of 1000 by 760, then given back its own size.
    private async Task<Bitmap> ReportSnapshot(Control tab, Control? shot, int delayMs = 120)
    {
        const int WindowWidth = 1000;
        tab.Width = WindowWidth;
        tab.Height = 760;
        try
        {
            // Lets layout and rendering run at the new size before the shot is taken.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            // The view is reset after the first render pass at the new size, then rendered again
            // before the wait.
            ResetCurrentView();
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            // Dispatcher.Post with a timespan would delay and then queue again, behind anything
            // queued in the meantime: a Task.Delay is what actually waits.
            await Task.Delay(delayMs);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            // Without a control to shoot, the 3D wave view is captured instead.
            return shot != null ? Report.Snapshot(shot, 2) : Wave3D.Snapshot(2);
        }
        finally
        {
            // NaN gives the tab back its automatic size.
            tab.Width = double.NaN;
            tab.Height = double.NaN;
            // The geometry canvas has been drawn wide; when the user moves back to that tab
            // without a resize there would be no Fit at its own size.
            if (ViewTabs.SelectedIndex == 0 && Geometry.IsVisible)
                Dispatcher.UIThread.Post(Geometry.Fit, DispatcherPriority.Loaded);
        }
    }

    // The report's cover page: description, stackup, parameters, shapes, feeds, vias and
    // simulation settings.
    private Control ProjectSummary(bool lists = true)
    {
        var panel = new StackPanel { Background = Brushes.White };
        void Heading(string t) => panel.Children.Add(new TextBlock { Text = t, Margin = new Thickness(0, 10, 0, 4), FontSize = 14, FontWeight = FontWeight.SemiBold });
        // Columns are as wide as their widest cell, so the table starts where the table
        // above it starts; a fixed-width grid put every column in a different place.
        void Table(string[] head, IEnumerable<string[]> rows)
        {
            var grid = new Grid();
            foreach (string _ in head) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // The header is prepended as row 0, which alone is drawn semi-bold.
            var all = new[] { head }.Concat(rows).ToList();
            for (int r = 0; r < all.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Cells are made only for header columns. Shorter rows get empty cells, and extra
                // cells in longer rows are left out.
                for (int c = 0; c < head.Length; c++)
                {
                    // MaxWidth keeps an Auto column from growing past 260 plus its margin; longer
                    // text wraps instead.
                    var cell = new TextBlock
                    {
                        Text = c < all[r].Length ? all[r][c] : "",
                        Margin = new Thickness(0, 1, 14, 1),
                        FontSize = 10.5,
                        FontWeight = r == 0 ? FontWeight.SemiBold : FontWeight.Normal,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        MaxWidth = 260
                    };
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
            panel.Children.Add(grid);
        }

        panel.Children.Add(new TextBlock { Text = _project.Name, FontSize = 16, FontWeight = FontWeight.SemiBold });
        if (!string.IsNullOrWhiteSpace(_project.Description))
            panel.Children.Add(new TextBlock { Text = _project.Description, Margin = new Thickness(0, 2, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(ResonanceText.Text))
            panel.Children.Add(new TextBlock { Text = ResonanceText.Text, Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        Heading("Stackup (top to bottom)");
        Table(["Layer", "Kind", "Thickness (mm)", "εr", "tanδ"],
            _project.Stackup.Select(l => new[] { l.Name, l.Kind.ToString(), l.Thickness, l.EpsilonR, l.LossTangent }));

        // With the lists turned off, the long lists are only counted.
        static void Note(StackPanel panel, string t)
            => panel.Children.Add(new TextBlock { Text = t, Margin = new Thickness(0, 1, 0, 1), FontSize = 10.5 });

        Heading("Parameters (mm)");
        // The Parameters heading always appears, with "None." when empty. Shapes and vias lose
        // their heading entirely when empty, while Feeds always shows at least its header row.
        if (_project.Parameters.Count == 0) Note(panel, "None.");
        else if (!lists) Note(panel, $"{_project.Parameters.Count} parameters (the list is left out of the report).");
        else Table(["Name", "Expression", "Value", "Description"],
            _project.Parameters.Select(p => new[] { p.Name, p.Expression, p.Value ?? "", p.Description }));

        if (_project.Shapes.Count > 0)
        {
            Heading("Shapes (mm)");
            if (!lists) Note(panel, $"{_project.Shapes.Count} shapes (the list is left out of the report).");
            else Table(["Name", "Kind", "Layer", "X", "Y", "Length", "Width", "Rotation", "On"],
                _project.Shapes.Select(s => new[] { s.Name,
                    s.Parts != null ? "Imported board" : s.Kind == ShapeKind.HostBoard ? "Host board" : s.Kind.ToString(), s.Layer, s.X, s.Y,
                    s.Kind is ShapeKind.Circle or ShapeKind.Polygon or ShapeKind.HostBoard ? "" : s.Length,
                    s.Kind is ShapeKind.Circle or ShapeKind.Polygon or ShapeKind.HostBoard ? "" : s.Width, s.Rotation, s.Enabled ? "yes" : "no" }));
        }

        Heading("Feeds");
        Table(["Name", "Mode", "Layer", "To", "X", "Y", "Z0 (Ω)"],
            _project.Feeds.Select(f => new[] { f.Name, f.Mode.ToString(), f.Layer, f.ToLayer, f.X, f.Y, f.Impedance }));

        if (_project.Vias.Count > 0)
        {
            Heading("Vias");
            if (!lists) Note(panel, $"{_project.Vias.Count} vias (the list is left out of the report).");
            else Table(["Name", "From", "To", "Ø (mm)", "X", "Y"],
                _project.Vias.Select(v => new[] { v.Name, v.FromLayer, v.ToLayer, v.Diameter, v.X, v.Y }));
        }

        var sim = _project.Simulation;
        Heading("Simulation");
        Table(["Setting", "Value"],
        [
            ["Sweep", $"{sim.FStartGHz:G4}–{sim.FStopGHz:G4} GHz, {sim.FrequencyPoints} points"],
            ["Preset", sim.IsFast ? "Fast" : sim.IsQuick ? "Standard" : "Accurate"],
            ["Fine mesh / merge", $"{sim.FineResolution:G4} mm / {sim.MinResolution:G4} mm"],
            ["Cells across substrate / grading", $"{sim.SubstrateCells} / {sim.GradingRatio:G3}"],
            ["Air margin / boundary", $"{(sim.AirMargin > 0 ? $"{sim.AirMargin:G4} mm" : "automatic (λ/2)")} / {sim.Boundary}"],
            ["End criteria / max timesteps", $"{sim.EndCriteriaDb:G3} dB / {sim.MaxTimesteps:N0}"],
            ["Target frequency", $"{sim.FarFieldFrequencyHz / 1e9:G4} GHz, step {sim.FarFieldStepDeg:G3}°"],
            ["Mesh", MeshText.Text ?? ""]
        ]);
        return panel;
    }

    // Turns a lost or refused connection to the remote server into advice for the user:
    // names the server and says what to do. Null for any other error.
    private static string? Offline(Exception ex)
    {
        // The whole InnerException chain is searched, so a socket error wrapped in other
        // exceptions is still recognised. An HttpRequestException counts only when StatusCode is
        // null, meaning no HTTP answer came back; a server that answered with an error status was
        // reached.
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is System.Net.Sockets.SocketException or System.Net.Http.HttpRequestException { StatusCode: null } or TimeoutException)
                return "The server (sim.example) cannot be reached: check the internet connection of this PC. To simulate on this PC instead, untick \"Run the simulations on the remote PC\" in Simulate > Remote PC and run again.";
        return null;
    }

    // The importers all go through the same open / import / report shell.
    private void ImportMatlab_Click(object sender, RoutedEventArgs e)
        => Import("MATLAB script (*.m)|*.m|All files|*.*", MatlabPcbImporter.ImportFile, "Imported. Check the frequency range on the Board & simulation tab.", false);

    private void ImportPcb_Click(object sender, RoutedEventArgs e)
        => Import("PCB boards (*.brd;*.fbrd;*.kicad_pcb;*.PcbDoc;*.zip;*.gbrjob;*.f3z)|*.brd;*.fbrd;*.kicad_pcb;*.PcbDoc;*.zip;*.gbrjob;*.f3z|Eagle board (*.brd)|*.brd|Fusion Electronics board (*.fbrd;*.f3z)|*.fbrd;*.f3z|KiCad board (*.kicad_pcb)|*.kicad_pcb|Altium board (*.PcbDoc)|*.PcbDoc|Gerber set (zip, or the job file of a folder) (*.zip;*.gbrjob)|*.zip;*.gbrjob|All files|*.*",
            PcbImporter.ImportFile, "Imported. Check the stackup, the feed and the frequency range before simulating.", true);
}
