/*
 * Small nested classes of MainWindow. Each one holds, in public fields, the values that one
 * callback, event handler or LINQ predicate needs, and exposes that callback as a method. A caller
 * fills the fields first and then passes a method such as IsWantedShape or OnOpen where a delegate
 * is expected; nothing here checks that the fields were set. Many classes only compare names.
 * Others act on the owning window: they switch tabs and rebuild selection highlights, commit drags
 * through Rebuild, apply design advice to the simulation settings, route simulation progress into
 * the log, and keep the log text and the owner's length counter in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AntennaCore.Analysis;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Licensing;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.OpenEms.Compare;
using AntennaCore.OpenEms.Historic;
using AntennaCore.Import;
using AntennaCore.SmithMatch;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    private sealed partial class ArrangeSpreadScope
    {
        /// <summary>
        /// Builds the list of bounds in the same order as moving and passes it, with the horizontal
        /// flag, to Arrange.Spread.
        /// </summary>
        internal List<ValueTuple<double, double>> Spread(AntennaCore.Geometry.Bounds all,
                System.Collections.Generic.List<ValueTuple<object, AntennaCore.Geometry.Bounds>> moving)
            => AntennaCore.Geometry.Arrange.Spread(horizontal, moving.Select(m => m.Item2).ToList());
    }
    private sealed class GridTypingScope
    {
        public Avalonia.Controls.DataGrid grid;
        public string typed;

        internal void StartEditing()
        {
            // Takes the first TextBox found under the grid. If the cell editor has no TextBox yet,
            // the call returns and the typed text is dropped.
            var box = grid.GetVisualDescendants().OfType<Avalonia.Controls.TextBox>().FirstOrDefault();
            if (box == null) return;
            box.Focus();
            // Replaces the editor's text with what was typed and moves the caret past it, so
            // further keys append. For example, typed "12" leaves the caret at index 2.
            box.Text = typed;
            box.CaretIndex = typed.Length;
        }
    }
    private sealed class ExpressionScope
    {
        public System.Collections.Generic.IReadOnlyDictionary<string, double> values;

        /// <summary>
        /// Unknown names throw instead of defaulting to zero, so a typo fails the whole expression
        /// rather than producing a wrong length.
        /// </summary>
        internal double Lookup(string name)
        {
            if (!values.TryGetValue(name, out var v)) throw new ExpressionException($"Unknown '{name}'");
            return v;
        }
        /// <summary>
        /// Splits on commas, trims each part and evaluates it. "w/2, h" becomes "(" plus both
        /// results formatted by FormatLength plus ")". An unknown name in any part fails the whole point.
        /// </summary>
        internal string EvaluatePoint(string p)
            => "(" + string.Join(", ", p.Split(',', StringSplitOptions.TrimEntries).Select(EvaluateComponent)) + ")";
        /// <summary>
        /// Evaluates one expression, resolving names through Lookup, and formats the number with
        /// FormatLength.
        /// </summary>
        internal string EvaluateComponent(string c)
            => FormatLength(ExpressionEvaluator.Evaluate(c, Lookup));
    }
    private sealed class SelectionScope
    {
        public System.Collections.Generic.List<string> shapes;
        public System.Collections.Generic.List<string> volumes;
        public System.Collections.Generic.List<string> feeds;
        public System.Collections.Generic.List<string> vias;
        public System.Collections.Generic.List<string> holes;
        public MainWindow owner;
        public (Avalonia.Controls.DataGrid grid, System.Collections.Generic.List<object> items)[] wanted;

        /// <summary>
        /// Matches by Name with List.Contains, so every item sharing a wanted name is selected.
        /// </summary>
        internal bool IsWantedShape(AntennaCore.Model.ShapeDef s) => shapes.Contains(s.Name);
        internal bool IsWantedVolume(AntennaCore.Model.VolumeDef v) => volumes.Contains(v.Name);
        internal bool IsWantedFeed(AntennaCore.Model.FeedDef f) => feeds.Contains(f.Name);
        internal bool IsWantedVia(AntennaCore.Model.ViaDef v) => vias.Contains(v.Name);
        internal bool IsWantedHole(AntennaCore.Model.HoleDef h) => holes.Contains(h.Name);
        internal void ApplySelection()
        {
            // The flag stays raised for all grid changes below, and the finally block lowers it
            // even if a change throws.
            owner._syncingSelection = true;
            // Remembers the current tab so that the tab switches made below are undone before
            // returning.
            var was = owner.EditorTabs.SelectedItem;
            try
            {
                foreach (var (grid, items) in wanted)
                {
                    // Any grid other than the shapes or volumes grid maps to the feeds tab,
                    // including the vias and holes grids.
                    var tab = grid == owner.ShapesGrid ? owner.ShapesTab
                        : grid == owner.VolumesGrid ? owner.VolumesTab : owner.FeedsTab;
                    // Switches only when this grid has something to select, so an empty entry
                    // never changes tabs.
                    if (items.Count > 0 && owner.EditorTabs.SelectedItem != tab) owner.EditorTabs.SelectedItem = tab;
                    // Replaces the selection instead of adding to it.
                    grid.SelectedItems.Clear();
                    foreach (var item in items) grid.SelectedItems.Add(item);
                }
            }
            finally
            {
                // Puts the user back on the tab they were viewing.
                if (owner.EditorTabs.SelectedItem != was) owner.EditorTabs.SelectedItem = was;
                owner._syncingSelection = false;
            }
            // Highlights are read back from what the grids hold after the change, not from the
            // wanted lists, so items missing from a grid are not highlighted.
            owner.Geometry.HighlightShapes = owner.ShapesGrid.SelectedItems.OfType<AntennaCore.Model.ShapeDef>()
                .Select(s => s.Name).ToList();
            owner.Geometry.HighlightVolumes = owner.VolumesGrid.SelectedItems.OfType<AntennaCore.Model.VolumeDef>()
                .Select(v => v.Name).ToList();
            owner.Geometry.HighlightFeeds = owner.FeedsGrid.SelectedItems.OfType<AntennaCore.Model.FeedDef>()
                .Select(f => f.Name).ToList();
            owner.Geometry.HighlightVias = owner.ViasGrid.SelectedItems.OfType<AntennaCore.Model.ViaDef>()
                .Select(v => v.Name).ToList();
            owner.Geometry.HighlightHoles = owner.HolesGrid.SelectedItems.OfType<AntennaCore.Model.HoleDef>()
                .Select(h => h.Name).ToList();
            // Handles and the redraw run last, after every highlight list has been replaced.
            owner.UpdateHandles();
            owner.Geometry.InvalidateVisual();
        }
    }
    private sealed class BoardRegionScope
    {
        public double x0;
        public double x1;
        public double y0;
        public double y1;
        public System.Collections.Generic.HashSet<string> boards;

        /// <summary>
        /// A via counts only if ImportedBoard.IsPart accepts its name and it lies inside the
        /// rectangle, edges included. With x0 = 0 and x1 = 10, a via at X = 10 is inside.
        /// </summary>
        internal bool IsBoardViaInside(AntennaCore.Geometry.EvaluatedVia v)
            => ImportedBoard.IsPart(v.Name) && v.Position.X >= x0 && v.Position.X <= x1
                && v.Position.Y >= y0 && v.Position.Y <= y1;
        /// <summary>
        /// Keeps only the groups whose key is in the chosen board set.
        /// </summary>
        internal bool IsChosenBoard(System.Linq.IGrouping<string, AntennaCore.Geometry.EvaluatedVia> g)
            => boards.Contains(g.Key);
    }
    private sealed class ShapeArrayScope
    {
        public AntennaCore.Model.ShapeDef sh;

        /// <summary>
        /// Matches the shape itself and its bracketed copies. With the name "Patch", it matches
        /// "Patch" and "Patch[2]" but not "Patch2".
        /// </summary>
        internal bool BelongsToShape(AntennaCore.Geometry.EvaluatedShape e)
            => e.Name == sh.Name || e.Name.StartsWith(sh.Name + "[", StringComparison.Ordinal);
    }
    private sealed class ShapeMatchScope
    {
        public AntennaCore.Model.ShapeDef s;

        /// <summary>
        /// Exact ordinal name equality, and the three match classes below behave the same way for
        /// their own types.
        /// </summary>
        internal bool IsShape(AntennaCore.Geometry.EvaluatedShape x) => x.Name == s.Name;
    }
    private sealed class FeedMatchScope
    {
        public AntennaCore.Model.FeedDef f;

        internal bool IsFeed(AntennaCore.Geometry.EvaluatedFeed x) => x.Name == f.Name;
    }
    private sealed class VolumeMatchScope
    {
        public AntennaCore.Model.VolumeDef v;

        internal bool IsVolume(AntennaCore.Geometry.EvaluatedVolume x) => x.Name == v.Name;
    }
    private sealed class FeedLookupScope
    {
        public AntennaCore.Model.FeedDef f;

        internal bool IsFeed(AntennaCore.Geometry.EvaluatedFeed x) => x.Name == f.Name;
    }
    private sealed class DistanceScope
    {
        public Point2 m;

        /// <summary>
        /// Plain Euclidean distance. For m at (0,0) and p at (3,4), the result is 5.
        /// </summary>
        internal double DistanceTo(Point2 p)
            => Math.Sqrt((p.X - m.X) * (p.X - m.X) + (p.Y - m.Y) * (p.Y - m.Y));
    }
    private sealed class DragScope
    {
        public bool snap;
        public double g;
        public MainWindow owner;

        /// <summary>
        /// Rounds to the nearest multiple of g, and g must be nonzero when snap is set. With g 0.5,
        /// v 1.3 becomes 1.5; Math.Round sends ties to even, so 1.25 becomes 1.0.
        /// </summary>
        internal double Snap(double v) => snap ? Math.Round(v / g) * g : v;
        internal void CommitMove()
        {
            // Clears the pending flag before the rebuild, and the resize and drag commits below do
            // the same two steps.
            owner._movePending = false;
            owner.Rebuild(true);
        }
        internal void CommitResize()
        {
            owner._movePending = false;
            owner.Rebuild(true);
        }
        /// <summary>
        /// Adds the stored resize origin. An origin of (5,2) and a point of (1,1) give (6,3).
        /// </summary>
        internal Point2 ToAbsolute(Point2 p) => new(owner._resizeOrigin[0] + p.X, owner._resizeOrigin[1] + p.Y);
        internal void CommitDrag()
        {
            owner._movePending = false;
            owner.Rebuild(true);
        }
    }
    private sealed class RelativePointScope
    {
        public Point2[] abs;

        /// <summary>
        /// Gives the offset from the first absolute point, so abs must not be empty. With abs[0] at
        /// (10,5) and p at (12,4), the result is FormatLength(2), ", ", FormatLength(-1).
        /// </summary>
        internal string FormatRelative(Point2 p)
            => FormatLength(p.X - abs[0].X) + ", " + FormatLength(p.Y - abs[0].Y);
    }
    private sealed class TabScrollScope
    {
        public ScrollViewer scroll;
        public TabControl tabs;
        public Control left;
        public Control right;

        internal void UpdateArrows()
        {
            // A half-pixel tolerance keeps rounding near either end from leaving an arrow visible.
            left.IsVisible = scroll.Offset.X > 0.5;
            // With offset 100, viewport 300 and extent 400.2, the view ends at 400, which is not
            // below 399.7, so the right arrow hides.
            right.IsVisible = scroll.Offset.X + scroll.Viewport.Width < scroll.Extent.Width - 0.5;
        }
        internal void OnScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateArrows();
        internal void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateArrows();
        internal void ScrollTabs(int direction)
        {
            var tabs2 = tabs.Items.OfType<TabItem>().Where(t => t.IsVisible).ToList();
            // Here left and right are numbers for the visible span and shadow the arrow controls.
            double left = scroll.Offset.X, right = left + scroll.Viewport.Width;
            // Forward picks the first visible tab whose right edge extends past the view; backward
            // picks the last tab whose left edge starts before it. With offset 0, viewport 300 and
            // right edges 120, 250 and 380, the third tab is chosen.
            var next = direction > 0
                ? tabs2.FirstOrDefault(t => t.Bounds.Right > right + 0.5)
                : tabs2.LastOrDefault(t => t.Bounds.Left < left - 0.5);
            if (next != null)
                scroll.Offset = new Vector(direction > 0 ? next.Bounds.Right - scroll.Viewport.Width : next.Bounds.Left, 0);
        }
        internal void OnScrollLeft(object sender, RoutedEventArgs e) => ScrollTabs(-1);
        internal void OnScrollRight(object sender, RoutedEventArgs e) => ScrollTabs(1);
        internal void OnTabSelected(object sender, SelectionChangedEventArgs e)
        {
            if (tabs.SelectedItem is TabItem tab) tab.BringIntoView();
        }
    }
    private sealed class NumberedNameScope
    {
        public string baseName;
        public int i;

        /// <summary>
        /// With baseName "Patch" and i 3, only the exact name "Patch3" matches.
        /// </summary>
        internal bool HasName(AntennaCore.Model.ShapeDef x) => x.Name == $"{baseName}{i}";
    }
    private sealed class ShapeFieldScope
    {
        public AntennaCore.Model.ShapeDef s;

        /// <summary>
        /// EndX and EndY apply only to Line shapes, and every other field applies to any kind.
        /// </summary>
        internal bool AppliesTo(string f) => (f != "EndX" && f != "EndY") || s.Kind == ShapeKind.Line;
    }
    private sealed class ShapeMenuScope
    {
        public string name;
        public MainWindow owner;
        public AntennaCore.Model.ShapeDef shape;

        /// <summary>
        /// Matches by the stored name string, which is kept separately from shape.
        /// </summary>
        internal bool IsNamed(AntennaCore.Model.ShapeDef s) => s.Name == name;
        /// <summary>
        /// Async void lets the method serve as a menu handler, so the handler returns at the first
        /// await of EditPoints.
        /// </summary>
        internal async void OnEditPoints(object sender, RoutedEventArgs e)
        {
            await owner.EditPoints(shape);
        }
        internal void OnRotate(object sender, RoutedEventArgs e) => owner.RotateShape(name);
    }
    private sealed class VolumeSplitScope
    {
        public string n;
        public double top;
        public double bottom;
        public bool named;
        public double cx;
        public double cy;

        internal bool IsVolume(AntennaCore.Geometry.EvaluatedVolume x) => x.Name == n;
        internal bool IsTopLayer(AntennaCore.Geometry.EvaluatedLayer m) => m.Z == top;
        internal bool IsBottomLayer(AntennaCore.Geometry.EvaluatedLayer m) => m.Z == bottom;
        /// <summary>
        /// When named, a coordinate is written as an expression on the volume; otherwise it is a
        /// plain number. The delta is rounded to 3 decimals first, so a difference below 0.0005
        /// yields the bare "n.X". Example: n "Sub", value 12.5 and centre 11 give "Sub.X + "
        /// followed by FormatLength(1.5).
        /// </summary>
        internal string Coordinate(string axis, double value, double centre)
        {
            // Rounding first means a difference smaller than 0.0005 counts as zero.
            var delta = Math.Round(value - centre, 3);
            return named
                ? delta == 0 ? n + "." + axis
                    : $"{n}.{axis} {(delta < 0 ? "-" : "+")} {MainWindow.FormatLength(Math.Abs(delta))}"
                : MainWindow.FormatLength(value);
        }
        /// <summary>
        /// Centres go through Coordinate relative to cx and cy, and length and width are rounded to
        /// 3 decimals. The Z and Height strings are used unchanged, and the wall is left empty.
        /// </summary>
        internal VolumeDef MakeBox(string name, double x, double y, double length, double width, string bz, string bh)
            => new VolumeDef
            {
                Name = name, Shape = VolumeShape.Box, Material = VolumeMaterial.Dielectric,
                X = Coordinate("X", x, cx), Y = Coordinate("Y", y, cy),
                Length = FormatLength(Math.Round(length, 3)), Width = FormatLength(Math.Round(width, 3)),
                Z = bz, Height = bh, Wall = "",
            };
    }
    private sealed class VolumeTabScope
    {
        public string name;

        /// <summary>
        /// With the name "Sub", this matches "Sub" and "Sub_tab".
        /// </summary>
        internal bool IsVolumeOrTab(AntennaCore.Model.VolumeDef x)
            => x.Name == name || x.Name == name + "_tab";
    }
    private sealed class HoleNameScope
    {
        public int i;

        /// <summary>
        /// With i 2, this matches only "Hole2".
        /// </summary>
        internal bool IsHole(AntennaCore.Model.HoleDef h) => h.Name == $"Hole{i}";
    }
    private sealed class RecentFileScope
    {
        public string path;
        public MainWindow owner;

        internal void OnOpen(object sender, RoutedEventArgs e) => owner.OpenRecent(path);
    }
    private sealed class BoardFileScope
    {
        public string @file;
        /// <summary>
        /// Loads the file as a project and builds the host board from it, passing the path along as
        /// well.
        /// </summary>
        internal AntennaCore.Model.HostBoard LoadHostBoard()
            => AntennaCore.Model.HostBoard.FromProject(AntennaCore.Model.AntennaProject.Load(@file), @file);
        internal ImportResult ImportPcb() => PcbImporter.ImportFile(@file);
    }
    private sealed class GerberScope
    {
        public List<string> paths;
        public AntennaCore.Import.GerberSet @set;
        public string name;

        internal AntennaCore.Import.GerberSet LoadSet() => AntennaCore.Import.GerberSet.Load(paths);
        /// <summary>
        /// Uses the stored set, so it must be assigned, for example from LoadSet, before this runs.
        /// </summary>
        internal ImportResult ImportBoard() => GerberBoardImporter.Import(@set, name);
    }
    private sealed class ElapsedScope<T>
    {
        public MainWindow owner;
        public string what;
        public System.Diagnostics.Stopwatch clock;

        internal void OnTick(object sender, System.EventArgs e)
        {
            // The format rounds to whole seconds. With what set to "Simulating" and 2.6 s elapsed,
            // the text is "Simulating... 3 s".
            owner.StatusText.Text = $"{what}... {clock.Elapsed.TotalSeconds:0} s";
        }
    }
    private sealed class FocusScope
    {
        public Visual focus;
        public MainWindow owner;

        /// <summary>
        /// True when the focus is the grid itself or inside it, and a null focus is never inside.
        /// </summary>
        internal bool HasFocus(Visual grid) => focus != null && (focus == grid || grid.IsVisualAncestorOf(focus));
        internal void ClearSelection()
        {
            // Clears all five grids, then only redraws.
            foreach (var grid in new[] { owner.ShapesGrid, owner.VolumesGrid, owner.FeedsGrid, owner.ViasGrid, owner.HolesGrid })
                grid.SelectedItems.Clear();
            owner.Geometry.InvalidateVisual();
        }
    }
    private sealed class AdvisorScope
    {
        public DesignAdvisorWindow w;
        public MainWindow owner;

        internal void OnChosen(object sender, System.EventArgs e)
        {
            var advice = w.Chosen;
            // A null choice means nothing was picked, and nothing changes.
            if (advice is null) return;
            Apply(advice);
        }
        internal async void Apply(AntennaCore.Analysis.Advice advice)
        {
            var sim = owner._project.Simulation;
            switch (advice.Action)
            {
                case AdviceAction.LoadStandardPreset:
                    owner.PresetBox.SelectedIndex = 1;   // the standard settings to start from
                    owner.StatusText.Text = "Standard preset selected: run the simulation (F5), then open the design advisor again.";
                    return;
                case AdviceAction.SetEndCriteria:
                    // The same three steps follow each settings change: refresh the form, schedule
                    // a rebuild, and mark the project changed.
                    sim.EndCriteriaDb = -40;
                    owner.BindSimulationForm();
                    owner.ScheduleRebuild();
                    owner.MarkDirty();
                    owner.StatusText.Text = "End criteria set to -40 dB: run the simulation (F5), then open the design advisor again.";
                    return;
                case AdviceAction.WidenBand:
                    sim.FStartGHz = advice.SweepStartGHz;
                    // The stop frequency changes only when it is above the new start. With start 2
                    // and stop 1.5, only the start changes.
                    if (advice.SweepStopGHz > advice.SweepStartGHz) sim.FStopGHz = advice.SweepStopGHz;
                    owner.BindSimulationForm();
                    owner.ScheduleRebuild();
                    owner.MarkDirty();
                    owner.StatusText.Text =
                        $"The sweep now starts at {advice.SweepStartGHz.ToString("0.###", CultureInfo.InvariantCulture)} GHz: " +
                        "run the simulation (F5), then open the design advisor again.";
                    return;
                case AdviceAction.ApplyTuning:
                    // ApplyTuning advice is expected to carry a Tune. Actions not listed in the
                    // switch do nothing.
                    await owner.OpenTune(advice.Tune!);
                    return;
            }
        }
    }
    private sealed class SimulationScope
    {
        public MainWindow owner;
        public AntennaCore.Model.SimulationSettings sim;
        public string preset;

        internal void OnProgress(AntennaCore.OpenEms.SimulationProgress p)
        {
            // Appends under a lock on the log builder, so concurrent appends are serialized.
            if (p.LogLine != null) lock (owner._log) owner._log.AppendLine(p.LogLine);
            (string name, string filter)? flagged = p.LogLine == null ? null
                : AntennaCore.OpenEms.MeshCoverage.ParseWarning(p.LogLine);
            if (flagged is { } hit)
                owner.ExplainUnusedAsync(hit.name, hit.filter, sim);
            var state = p.State;
            // The second argument tells ShowProgress whether an energy value came with this
            // update.
            if (state != null) owner.ShowProgress(state, p.EnergyDb != null);
            if (p.Load != null) owner.ProgressLoad.Text = p.Load;
        }
        internal void ReportRun() => Edition.ReportRun("app " + preset);
    }
    private sealed class GridMenuScope
    {
        public Avalonia.Controls.DataGrid grid;
        public object clicked;
        public EventHandler<RoutedEventArgs> duplicate;
        public EventHandler<RoutedEventArgs> remove;

        internal void OnPointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Records the row's DataContext only on a right-button press, so a later menu opening
            // knows which row was clicked.
            if (e.GetCurrentPoint(grid).Properties.IsRightButtonPressed)
                clicked = (e.Source as Control)?.DataContext;
        }
        internal void OnDuplicate(object s, RoutedEventArgs e) => duplicate(s, e);
        internal void OnRemove(object s, RoutedEventArgs e) => remove(s, e);
        internal void OnMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The right-clicked row is the target.
            if (clicked == null || clicked == grid.DataContext
                || !grid.ItemsSource.Cast<object>().Contains(clicked))
            {
                e.Cancel = true;
                return;
            }
            if (grid.SelectedItems.Contains(clicked)) return;   // keep a multi-selection
            // A right-click outside the current selection selects just that row.
            grid.SelectedItems.Clear();
            grid.SelectedItems.Add(clicked);
        }
    }
    private sealed class GifScope
    {
        public string path;
        public List<Avalonia.Media.Imaging.Bitmap> frames;
        public SweepGifWindow.Settings @set;

        /// <summary>
        /// The delay between frames comes from the settings' FrameMs.
        /// </summary>
        internal void WriteGif() => GifWriter.Write(path, frames, @set.FrameMs);
    }
    private sealed class UnusedShapeScope
    {
        public UnusedShape u;

        internal bool IsUnused(ShapeDef r) => r.Name == u.Name;
    }
    private sealed class LogScope
    {
        public Avalonia.Controls.Documents.InlineCollection inlines;
        public MainWindow owner;

        internal void Append(string t)
        {
            // An empty string adds nothing and leaves the counter unchanged.
            if (t.Length == 0) return;
            // One run, not one per line.
            if (inlines.Count > 0 && inlines[inlines.Count - 1] is Avalonia.Controls.Documents.Run last)
                last.Text += t;
            else
                inlines.Add(new Avalonia.Controls.Documents.Run(t));
            // Counts appended characters. Appending "ok\n" to a 10-character log brings the count
            // to 13.
            owner._logLength += t.Length;
        }
        internal void ScrollToEnd() => owner.LogScroll.ScrollToEnd();
    }
    private sealed class UnusedMenuScope
    {
        public MainWindow owner;
        public UnusedShape u;

        internal void OnShow(object sender, RoutedEventArgs e)
        {
            // Hands the captured unused-shape entry to the owner.
            owner.ShowUnused(u);
        }
    }
    private sealed partial class StartupScope
    {
        /// <summary>
        /// Like the fields of the other scopes, these are plain public fields with no checks, so
        /// the creator must set both.
        /// </summary>
        public string[] cmdArgs;
        public MainWindow owner;
    }
}
