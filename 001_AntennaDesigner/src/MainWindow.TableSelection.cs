using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.Tuning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AntennaDesigner
{
    public partial class MainWindow : Window
    {
        /// <summary>The trace-impedance probe under the cursor: the line there is described (type, widths, electrical length,
        /// impedance at the simulation frequency) without building a simulation.</summary>
        private void ProbeTraceImpedance(Point2 at, (Point2 A, Point2 B)? across = null)
        {
            // One window: a second probe refreshes it rather than stacking another.
            void EnsureWindow()
            {
                // A window that is still visible is reused; a closed one is replaced by a new one.
                if (_z0Window != null && _z0Window.IsVisible) return;
                _z0Window = new TraceImpedanceWindow();
                _z0Window.Show(this);
            }
            // What a point touches: the first copper shape under it, front to back.
            string What(Point2 q) => _model.MetalLayers.Where(c => !Geometry.HiddenLayers.Contains(c.Name))
                .OrderBy(g => g.MetalIndex).Select(h => { var n = _model.On(h.Name).FirstOrDefault(sh => TraceImpedance.Contains(sh.Polygon, q));
                    // Visible layers are searched in MetalIndex order, and the first shape
                    // containing the point wins. "no copper" means no visible layer has a shape
                    // there.
                    return n == null ? null : n.Name + " (" + h.Name + ")"; }).FirstOrDefault(o => o != null) ?? "no copper";

            // What reads _model, but it is only called after this check.
            if (_model == null) return;
            var (res, reason) = TraceImpedance.At(_model, at, Geometry.HiddenLayers, across, _project.Simulation.FarFieldFrequencyHz);
            if (res == null)
            {   // nothing two-edged here: say why
                StatusText.Text = reason ?? "";
                // With an A–B drag, the mark shows the dragged segment even when there is no line.
                // Without one, any earlier mark is cleared.
                Geometry.ProbeMark = across.HasValue ? (across.Value.A, across.Value.B, "A – B") : null;
                if (across.HasValue)
                {   // A–B has no line there: Z0 is undefined, the A→B impedance is still on offer
                    var ab = across.Value;
                    EnsureWindow();
                    // Straight distance between the two points, for example A (0, 0) and B (3, 4)
                    // give 5 mm.
                    double gap = Math.Sqrt(Math.Pow(ab.B.X - ab.A.X, 2) + Math.Pow(ab.B.Y - ab.A.Y, 2));
                    _z0Window.ShowMessage($"A is on {What(ab.A)}, B on {What(ab.B)}, {gap:0.##} mm apart; the middle of A–B is not on copper, so there is " +
                        "no line impedance to read (for Z0, drag across one trace, edge to edge). The impedance between A and B can be found by simulation:");
                    // hands the window the same simulation the 'between two points' actions would build
                    _z0Window.AddSimulateButton(ab.A, ab.B, () => OpenImpedanceAb(ab.A, ab.B));
                }
                return;
            }
            // A tag for the line type and its geometry, then the impedance and electrical length at the simulation frequency.
            string kindTag = res.Kind == LineKind.Microstrip ? "microstrip"
                : res.Kind == LineKind.AntennaArm ? "monopole arm" : res.Kind == LineKind.GroundedCoplanar ? "grounded CPW" : "CPW";
            string geom = res.Kind == LineKind.Microstrip ? $", w {res.WidthMm:0.##} mm"
                : res.Kind == LineKind.AntennaArm ? $", w {res.WidthMm:0.##} mm, L {res.LengthMm:0.#} mm" : $", w {res.WidthMm:0.##} mm, gap {res.GapMm:0.##} mm";
            // Monopole arms show their length in quarter waves, for example 180° / 90 = 2 × λ/4.
            // Other lines show Z0 and length in degrees at the frequency. With no frequency set,
            // nothing is added.
            string here = res.FrequencyHz > 0 && res.Kind != LineKind.AntennaArm
                ? $"; {res.Z0AtF:0.#} Ω at {res.FrequencyHz / 1e9:0.##} GHz" + (res.ElectricalDeg > 0 ? $", {res.ElectricalDeg:0}° long" : "")
                : res.FrequencyHz > 0 && res.ElectricalDeg > 0
                    ? $"; {res.ElectricalDeg / 90:0.##} × λ/4 at {res.FrequencyHz / 1e9:0.##} GHz" : "";
            Geometry.ProbeMark = (res.EdgeA, res.EdgeB, $"Z0 ≈ {res.Z0:0.#} Ω  ({kindTag}{geom}{here})");
            StatusText.Text = res.Describe();
            EnsureWindow();
            _z0Window.Show(res);
            // the same simulation the 'impedance between two points' actions would build, one click away: A → B start to end
            if (across.HasValue)
            {
                var ab = across.Value;
                _z0Window.AddSimulateButton(ab.A, ab.B, () => OpenImpedanceAb(ab.A, ab.B));
            }
            Geometry.InvalidateVisual();
        }

        /// <summary>Impedance between two arbitrary points of the board, by simulation: prepares the A–B probe and puts its
        /// simulation panel into the Impedance window.</summary>
        private async void OpenImpedanceAb(Point2 a, Point2 b)
        {
            // Only one simulation at a time: _cts is set while one runs.
            if (_cts != null) { StatusText.Text = "A simulation is running: wait for it, or stop it first."; return; }
            // Pending table edits are committed and the model rebuilt, so the probe is prepared
            // from the current values. Any build error stops here.
            CommitEdits();
            Rebuild(live: false);
            if (HasErrors || _model == null) { await ShowErrors(); return; }
            ImpedanceProbe probe;
            // Prepare reports unusable points as ArgumentException, and its message goes to the
            // status bar.
            try { probe = ImpedanceBetween.Prepare(_project, _model, a, b, Geometry.HiddenLayers); }
            catch (ArgumentException ex) { StatusText.Text = ex.Message; return; }
            bool remote = RemoteGpuOn;
            // A local run needs the openEMS template. A null result stops the action. A remote run
            // skips this step.
            string? template = remote ? null : await OpenEmsForRun();   // remote needs no local openEMS
            if (!remote && template == null) return;
            // An empty server setting falls back to the built-in default server.
            var panel = new ImpedanceAbPanel(probe, template,
                remote ? (_settings.RemoteGpuServer == "" ? "https://gpu-server.example" : _settings.RemoteGpuServer, _settings.RemoteGpuKey) : null,
                SimulationFolder(), _project.Simulation.FarFieldFrequencyHz)
            { UseGpu = _settings.UseGpu };
            if (_z0Window == null || !_z0Window.IsVisible) { _z0Window = new TraceImpedanceWindow(); _z0Window.Show(this); }
            // False while the window's previous A–B simulation is still running. The new panel is
            // then dropped.
            if (!_z0Window.SetSimulation(panel))
                StatusText.Text = "The A–B simulation is still running in the Impedance window: stop it first.";
            _z0Window.Activate();
        }


        /// <summary>Rubber-band selection: everything wholly inside the rectangle (shapes, feeds, vias, holes) moves together (Shift adds).</summary>
        private void BoxSelect(Point2 min, Point2 max)
        {
            var (shapes, volumes, feeds, vias, holes) = Geometry.Inside(min, max);
            // The tab follows the first kind that has any hits: shapes, then volumes, then feeds,
            // vias and holes.
            if (shapes.Count > 0) EditorTabs.SelectedItem = ShapesTab;
            else if (volumes.Count > 0) EditorTabs.SelectedItem = VolumesTab;
            else if (feeds.Count > 0 || vias.Count > 0 || holes.Count > 0) EditorTabs.SelectedItem = FeedsTab;
            var wanted = new[]
            {
                (ShapesGrid, _project.Shapes.Where(s => shapes.Contains(s.Name)).Cast<object>().ToList()),
                (VolumesGrid, _project.Volumes.Where(v => volumes.Contains(v.Name)).Cast<object>().ToList()),
                (FeedsGrid, _project.Feeds.Where(f => feeds.Contains(f.Name)).Cast<object>().ToList()),
                (ViasGrid, _project.Vias.Where(v => vias.Contains(v.Name)).Cast<object>().ToList()),
                (HolesGrid, _project.Holes.Where(h => holes.Contains(h.Name)).Cast<object>().ToList()),
            };
            // With Shift, each grid's current selection comes first and the rectangle's items are
            // appended. Distinct drops items that were already selected, so a second box over the
            // same items adds nothing.
            if (ShiftHeld)
                for (int i = 0; i < wanted.Length; i++)
                    wanted[i].Item2 = wanted[i].Item1.SelectedItems.Cast<object>().Concat(wanted[i].Item2).Distinct().ToList();
            void Apply()     // building the grids' SelectedItems while the tabs/layout are just made selects nothing: retry once those are up
            {
                foreach (var (grid, items) in wanted)
                {
                    grid.SelectedItems.Clear();
                    foreach (var child in items) grid.SelectedItems.Add(child);
                    if (items.Count > 0) grid.ScrollIntoView(items.Last(), null);
                }
            }
            Apply();
            // Apply runs once now and again at Loaded priority, after the tab switch and layout.
            // It clears each grid before adding, so the second run only repeats the first. The
            // The Shift merge is done once, beforehand, so it is never applied twice.
            Dispatcher.UIThread.Post(Apply, DispatcherPriority.Loaded);     // once the tabs and the layout are in place
            Geometry.InvalidateVisual();
            int total = shapes.Count + volumes.Count + feeds.Count + vias.Count + holes.Count;
            // The select tool is switched on only when something was picked.
            if (total > 0) ToolSelect.IsChecked = true;
            StatusText.Text = total == 0 ? "Nothing lies wholly inside the rectangle"
                : $"Selected {CountOf(shapes.Count, "shape")}{(volumes.Count > 0 ? ", " + CountOf(volumes.Count, "volume") : "")}{(feeds.Count > 0 ? ", " + CountOf(feeds.Count, "feed") : "")}{(vias.Count > 0 ? ", " + CountOf(vias.Count, "via") : "")}{(holes.Count > 0 ? ", " + CountOf(holes.Count, "hole") : "")}: drag them to move them, or use the arrow keys";
            if (_model != null)
            {   // say if vias of an imported board lie inside the rectangle
                // Normalised because min and max may arrive as any two opposite corners, whichever
                // way the rectangle was dragged.
                double x0 = Math.Min(min.X, max.X), x1 = Math.Max(min.X, max.X), y0 = Math.Min(min.Y, max.Y), y1 = Math.Max(min.Y, max.Y);
                var boards = _project.BoardRows.Select(b => b.Name).ToHashSet();
                // Names that pass IsPart are grouped by the text before their first '['. This
                // relies on each such name containing '['; otherwise IndexOf gives -1 and the
                // range throws. Only groups whose key is a board row's name are reported.
                var parts = _model.Vias.Where(v => ImportedBoard.IsPart(v.Name)
                    && v.Position.X >= x0 && v.Position.X <= x1 && v.Position.Y >= y0 && v.Position.Y <= y1)
                    .GroupBy(v => v.Name[..v.Name.IndexOf('[')])
                    .Where(g => boards.Contains(g.Key)).ToList();
                // When the rectangle caught nothing, the "Nothing lies wholly inside" text is
                // replaced instead of having this appended to it.
                if (parts.Count > 0)
                    StatusText.Text = (total == 0 ? "" : StatusText.Text + ". ")
                        + string.Join("; ", parts.Select(g => $"{CountOf(g.Count(), "via")} of the imported board {g.Key} {(g.Count() == 1 ? "is" : "are")} part of its row: right click it in the Shapes tab > Ungroup the imported board to select them one by one"));
            }
        }

        private void SelectFeed(string name)
        {
            var feed = _project.Feeds.FirstOrDefault(f => f.Name == name);
            if (feed == null) return;
            EditorTabs.SelectedItem = FeedsTab;
            // A snap click selects this feed alone and snaps it; it does not toggle the selection.
            if (SnapClick) { FeedsGrid.SelectedItem = feed; SnapToGrid(feed); }       // snap it to the grid
            else if (ShiftHeld)
            {   // Shift+click a feed: add it to (or drop it from) the selection, like with shapes in the Shapes tab
                if (FeedsGrid.SelectedItems.Contains(feed)) FeedsGrid.SelectedItems.Remove(feed);
                else FeedsGrid.SelectedItems.Add(feed);
            }
            else
            {
                FeedsGrid.SelectedItem = feed;
                // scroll the feed into view in its table
                FeedsGrid.ScrollIntoView(feed, null);
                StatusText.Text = "Selected feed " + name + ": drag it or use the arrow keys to move it";
            }
        }
        private void SelectVia(string name)
        {
            var via = _project.Vias.FirstOrDefault(v => v.Name == name);
            if (via == null) return;
            EditorTabs.SelectedItem = FeedsTab;
            if (SnapClick) { ViasGrid.SelectedItem = via; SnapToGrid(via); }          // snap it to the grid
            else if (ShiftHeld)
            {   // Shift+click a via: add it to (or drop it from) the selection, like with shapes in the Shapes tab
                if (ViasGrid.SelectedItems.Contains(via)) ViasGrid.SelectedItems.Remove(via);
                else ViasGrid.SelectedItems.Add(via);
            }
            else
            {
                ViasGrid.SelectedItem = via;
                ViasGrid.ScrollIntoView(via, null);
                StatusText.Text = "Selected via " + name + ": drag it or use the arrow keys to move it";
            }
        }
        private void ViasGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            TrackSelectionOrder(e);
            Geometry.HighlightVias = ViasGrid.SelectedItems.OfType<ViaDef>().Select(v => v.Name).ToList();
            // a plain click replaces the selection in the other grids too: one kind at a time, Shift adds
            if (!_syncingSelection && ViasGrid.SelectedItems.Count > 0 && !ShiftHeld)
            {
                // The flag keeps the SelectionChanged handlers fired by these Clear calls from
                // starting their own round of clearing, which would wipe the grid being handled
                // here.
                _syncingSelection = true;
                ShapesGrid.SelectedItems.Clear();
                VolumesGrid.SelectedItems.Clear();
                FeedsGrid.SelectedItems.Clear();
                HolesGrid.SelectedItems.Clear();
                _syncingSelection = false;
            }
            Geometry.InvalidateVisual();
        }
        private void SelectHole(string name)
        {
            var hole = _project.Holes.FirstOrDefault(h => h.Name == name);
            if (hole == null) return;
            EditorTabs.SelectedItem = FeedsTab;
            if (SnapClick) { HolesGrid.SelectedItem = hole; SnapToGrid(hole); }       // snap it to the grid
            else if (ShiftHeld)
            {   // Shift+click a hole / slot: add it to the selection, like with feeds and vias in the other grids
                if (HolesGrid.SelectedItems.Contains(hole)) HolesGrid.SelectedItems.Remove(hole);
                else HolesGrid.SelectedItems.Add(hole);
            }
            else
            {
                HolesGrid.SelectedItem = hole;
                HolesGrid.ScrollIntoView(hole, null);
                StatusText.Text = "Selected hole " + name + ": drag it or use the arrow keys to move it";
            }
        }
        private void HolesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            TrackSelectionOrder(e);
            Geometry.HighlightHoles = HolesGrid.SelectedItems.OfType<HoleDef>().Select(h => h.Name).ToList();
            if (!_syncingSelection && HolesGrid.SelectedItems.Count > 0 && !ShiftHeld)
            {
                _syncingSelection = true;
                ShapesGrid.SelectedItems.Clear();
                VolumesGrid.SelectedItems.Clear();
                FeedsGrid.SelectedItems.Clear();
                ViasGrid.SelectedItems.Clear();
                _syncingSelection = false;
            }
            Geometry.InvalidateVisual();
        }
        private void FeedsGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            TrackSelectionOrder(e);
            Geometry.HighlightFeeds = FeedsGrid.SelectedItems.OfType<FeedDef>().Select(f => f.Name).ToList();
            if (!_syncingSelection && FeedsGrid.SelectedItems.Count > 0 && !ShiftHeld)
            {
                _syncingSelection = true;
                ShapesGrid.SelectedItems.Clear();
                VolumesGrid.SelectedItems.Clear();
                ViasGrid.SelectedItems.Clear();
                HolesGrid.SelectedItems.Clear();
                _syncingSelection = false;
            }
            UpdateHandles();
            Geometry.InvalidateVisual();
        }
        private void VolumesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            TrackSelectionOrder(e);
            Geometry.HighlightVolumes = VolumesGrid.SelectedItems.OfType<VolumeDef>().Select(v => v.Name).ToList();
            // The 3D view marks a volume only when exactly one is selected. Several selected, or
            // none, gives null.
            Board3D.SelectedVolume = VolumesGrid.SelectedItems.Count == 1 ? (VolumesGrid.SelectedItem as VolumeDef)?.Name : null;
            // Unlike the feed, via and hole grids, this clears the others only when one of them
            // still holds something. A selection change among volumes alone touches nothing else.
            if (!_syncingSelection && VolumesGrid.SelectedItems.Count > 0 &&
                (ShapesGrid.SelectedItems.Count > 0 || FeedsGrid.SelectedItems.Count > 0 || ViasGrid.SelectedItems.Count > 0 || HolesGrid.SelectedItems.Count > 0) && !ShiftHeld)
            {
                _syncingSelection = true;
                ShapesGrid.SelectedItems.Clear(); FeedsGrid.SelectedItems.Clear(); ViasGrid.SelectedItems.Clear(); HolesGrid.SelectedItems.Clear();
                _syncingSelection = false;
            }
            UpdateHandles();
            Geometry.InvalidateVisual();
        }
        private void ShapesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            TrackSelectionOrder(e);
            // a plain click replaces the selection in the other grids too: one kind at a time, Shift adds
            if (!_syncingSelection && ShapesGrid.SelectedItems.Count > 0 &&
                (VolumesGrid.SelectedItems.Count > 0 || FeedsGrid.SelectedItems.Count > 0 || ViasGrid.SelectedItems.Count > 0 || HolesGrid.SelectedItems.Count > 0) && !ShiftHeld)
            {
                _syncingSelection = true;
                VolumesGrid.SelectedItems.Clear(); FeedsGrid.SelectedItems.Clear(); ViasGrid.SelectedItems.Clear(); HolesGrid.SelectedItems.Clear();
                _syncingSelection = false;
            }
            Geometry.HighlightShapes = ShapesGrid.SelectedItems.OfType<ShapeDef>().Select(s => s.Name).ToList();
            // Information shows only for a single selection. A null from ShapeInfo leaves the
            // status text as it was.
            if (ShapesGrid.SelectedItems.Count == 1 && ShapesGrid.SelectedItem is ShapeDef one)
            {   // the click that selects a single shape shows its information
                string? info = ShapeInfo(one);
                if (info != null) StatusText.Text = info;
            }
            UpdateHandles();
            Geometry.InvalidateVisual();
        }

        private void Mesh_Click(object? sender, RoutedEventArgs e)
        {
            // Mesh and grid are exclusive: checking one unchecks the other. Unchecking one leaves
            // the other as it is.
            if (ShowMeshBox.IsChecked == true) ShowGridBox.IsChecked = false;   // one or the other
            ApplyGridSettings();
            LayerToggle_Click(sender, e);
        }
        private void Grid_Click(object? sender, RoutedEventArgs e)
        {
            if (ShowGridBox.IsChecked == true) ShowMeshBox.IsChecked = false;
            ApplyGridSettings();
            LayerToggle_Click(sender, e);
        }
        private void GridOptions_Click(object? sender, RoutedEventArgs e)
        {
            ApplyGridSettings();
            Geometry.InvalidateVisual();
        }
        private void ApplyGridSettings()
        {
            Geometry.Unit = _project.Units;
            Geometry.GridMm = _project.GridSize;
            Geometry.ShowGrid = ShowGridBox.IsChecked == true;
        }

        /// <summary>A shape's position as a constant point, or null (with the offending formula) if X or Y is not a constant.</summary>
        private static Point2[]? ConstantPoints(ShapeDef s, out string? formula)
        {
            formula = null;
            // A value counts as constant only if it names no variables and TryConst reads a
            // number: "12.5" gives 12.5, while "w/2" gives null.
            double? Const(string expr) =>
                AntennaCore.Expressions.ExpressionEvaluator.GetVariables(expr).Count == 0 && TryConst(expr, out double v)
                    ? v : null;
            double x, y;
            // X is tested first, so when both are formulas only X's is reported back.
            if (Const(s.X) is double a) x = a; else { formula = "X = " + s.X; return null; }
            if (Const(s.Y) is double b) y = b; else { formula = "Y = " + s.Y; return null; }
            // A single point: the shape's position.
            return new[] { new Point2(x, y) };
        }
    }
}
