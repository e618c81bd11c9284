/*
 * Drives the main window from command-line arguments to produce one snapshot image and then close.
 * AutoRunAsync sizes the window and can run the simulation first. It then applies optional setup
 * steps in a fixed order: mounting a host board, box selection, a shape property edit, tab and
 * view choices, zooms, and volume moves. Each step is followed by waits so the UI can render. A
 * single if/else chain then picks one capture (a dialog, a 3D thumbnail or the whole window) and
 * saves it to the --shot path. Failures go to an error file, and the window is closed in every
 * case the try block covers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Styling;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml;
using AntennaCore.Analysis;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using System.Reflection;
using ObnoTec;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Expects --shot to be present. Its path is resolved before the try block, so only the steps
    /// after it are covered by the error file and the closing finally block. Every later flag is
    /// optional, and a step runs only when its flag and any value it needs are found.
    /// </summary>
    private async Task AutoRunAsync(string[] a)
    {
        // The resolved absolute path is used for each capture save and, with ".error.txt"
        // appended, for the failure report.
        string shot = Path.GetFullPath(Arg("--shot")!);
        try
        {
            WindowState = WindowState.Normal;
            // A fixed 1500 by 930 size keeps snapshots framed the same way on every run.
            Width = 1500; Height = 930;            // fixed 1.6:1 window → identical snapshot framing
            await LetRenderSettleAsync();    // let the window open and render
            if (a.Contains("--run"))
            {
                // A fresh TaskCompletionSource is stored before the click, so the await below
                // returns only once something completes this field's task.
                _runDone = new TaskCompletionSource();
                Run_Click(null!, new RoutedEventArgs());
                await _runDone.Task;              // wait for simulation to finish
                await Task.Delay(1500);       // let the post-processing results render
                StatusText.Text = "Simulation finished";
            }
            // --mount-on <project.json | pcb file> --mount-at X,Y,R — mount onto a host board at that placement.
            if (Arg("--mount-on") is { } onArg && Arg("--mount-at") is { } atArg)
            {
                // The host source is chosen by file extension, ignoring case. "board.JSON" is
                // loaded as a project, and any other extension goes through the PCB importer.
                var host = onArg.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? HostBoard.FromProject(AntennaProject.Load(onArg), onArg)
                    : HostBoard.FromImport(PcbImporter.ImportFile(onArg), onArg);
                // "10,20,90" assigns X="10", Y="20" and Rotation="90" as strings without parsing.
                // Fewer than three parts throws, which ends up in the error file.
                var p = atArg.Split(',');
                host.X = p[0]; host.Y = p[1]; host.Rotation = p[2];
                _project.Host = host;
                // The host is attached first, then the model is rebuilt, the undo step is recorded
                // and the grids, layers and view are refreshed, so the snapshot shows the mounted
                // board.
                MarkDirty();
                Rebuild(false);
                RecordUndo();
                RefreshGrid(ShapesGrid);
                RefreshLayerChoices();
                ApplyLayerToggles();
                Geometry.Fit();
                await LetRenderSettleAsync();
            }
            // --box x1,y1,x2,y2 [--box-from tab,...] — open the listed tabs, then box-select that region.
            if (Arg("--box") is { } boxA)
            {
                // Parsing uses the invariant culture, so a '.' decimal point is expected; any
                // non-numeric part throws.
                var bp = boxA.Split(',').Select(q => double.Parse(q, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // Any count other than four values skips box selection without an error.
                if (bp.Length == 4)
                {
                    double x1 = bp[0], y1 = bp[1], x2 = bp[2], y2 = bp[3];
                    // Each comma-separated prefix selects the first tab whose header starts with
                    // it, ignoring case. Tabs are opened in the order given, so the last one is
                    // active during the box select; a prefix matching no tab makes First throw.
                    foreach (var first in (Arg("--box-from") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        EditorTabs.SelectedItem = EditorTabs.Items.OfType<TabItem>().First(
                            t => (t.Header as string ?? "").StartsWith(first, StringComparison.OrdinalIgnoreCase));
                        await LetRenderSettleAsync();
                    }
                    BoxSelect(new Point2(x1, y1), new Point2(x2, y2));
                    await LetRenderSettleAsync();
                    await LetRenderSettleAsync();
                }
            }
            // --set-shape Thing.Prop=Value — select that shape, set the property and rebuild.
            if (Arg("--set-shape") is { } ss && ss.Split('=', 2) is { Length: 2 } ssa &&
                ssa[0].Split('.', 2) is { Length: 2 } sp &&
                _project.Shapes.FirstOrDefault(s => s.Name == sp[0]) is { } ssh &&
                typeof(ShapeDef).GetProperty(sp[1]) is { } ssp)
            {
                // The value is split at the first '=' only, so it may itself contain '='. The
                // shape is matched by exact Name and the property by public name on ShapeDef. If
                // any part is missing, the whole step is skipped silently.
                EditorTabs.SelectedItem = ShapesTab;
                ShapesGrid.SelectedItem = ssh;
                await LetRenderSettleAsync();
                // Only bool properties are converted. "Patch.Visible=true" stores true, but any
                // other property type gets the raw string, and reflection throws unless that
                // property is a string.
                ssp.SetValue(ssh, ssp.PropertyType == typeof(bool) ? bool.Parse(ssa[1]) : ssa[1]);
                RefreshGrid(ShapesGrid);
                // A rebuild is scheduled rather than run here; the two waits below give it time to
                // show up before later steps.
                ScheduleRebuild();
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
            }
            // --left <tab name> — open a specific left-panel tab (e.g. "Simulation").
            if (Arg("--left") is { } leftTab)
                EditorTabs.SelectedItem = EditorTabs.Items.OfType<TabItem>().First(t => (t.Header as string ?? "").StartsWith(leftTab, StringComparison.Ordinal));
            // --view is a zero-based index into the view tabs, and --heights is passed unchanged
            // to the current 3D view.
            if (Arg("--view") is { } viewIdx)
                ViewTabs.SelectedIndex = int.Parse(viewIdx, System.Globalization.CultureInfo.InvariantCulture);
            if (Arg("--heights") is { } heightsIdx)
                CurrentView3D.HeightsIndex = int.Parse(heightsIdx, System.Globalization.CultureInfo.InvariantCulture);
            await LetRenderSettleAsync();
            // --zoom-current x,y,endScale — zoom the current 3D view at a world point in steps down
            // from 1 toward endScale (a zoom sequence capturable in one process).
            if (Arg("--zoom-current") is { } zc)
            {
                // Needs three values, x, y and endScale; fewer makes the zv[2] lookup throw.
                var zv = zc.Split(',').Select(q => double.Parse(q, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // Each pass zooms by 0.85 until the running scale reaches endScale. With endScale
                // 0.5 the scale goes 1, 0.85, 0.72, 0.61, 0.52, and five zooms run before it
                // reaches 0.44 and stops. The 1.0001 factor prevents an extra step when endScale
                // is an exact power of 0.85.
                for (double z = 1.0; z > zv[2] * 1.0001; z *= 0.85)
                    CurrentView3D.ZoomAtPoint(new Avalonia.Point(zv[0], zv[1]), 0.85);
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
            }
            // Acts only when some unused items are listed; the value picks which log link to
            // click.
            if (Arg("--show-unused") is { } showUnused && _unusedShown.Count > 0)
            {
                if (a.Contains("--from-3d"))       // open the 3D view tab first
                {
                    ViewTabs.SelectedIndex = 0;
                    View3D.IsChecked = true;
                    await LetRenderSettleAsync();
                }
                // The clickable links are buttons embedded in the log text. They are gathered in
                // document order.
                var shapeLink = LogText.Inlines!.OfType<InlineUIContainer>()
                    .Select(c => c.Child).OfType<Button>().ToList();
                // The index is clamped to the last link, so "7" with three links clicks the third.
                // With no links the index becomes -1 and the list access throws.
                shapeLink[Math.Min(int.Parse(showUnused, System.Globalization.CultureInfo.InvariantCulture),
                                   shapeLink.Count - 1)]
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await LetRenderSettleAsync();
            }
            // --length x,y — switch to Trace Length and measure the net at a point.
            if (Arg("--length") is { } lenA)
            {
                // The length tool is checked and rendered before measuring, so the measurement
                // runs in that tool's mode.
                ToolLength.IsChecked = true;
                string[] lp = lenA.Split(',');
                await LetRenderSettleAsync();
                MeasureTraceLength(new Point2(double.Parse(lp[0], System.Globalization.CultureInfo.InvariantCulture),
                                              double.Parse(lp[1], System.Globalization.CultureInfo.InvariantCulture)));
            }
            await LetRenderSettleAsync();
            // Only "realistic" selects the realistic style; any other value selects the plain 3D
            // view. The volume and zoom steps below run only inside this block.
            if (Arg("--geo") is { } geoA)                         // switch the 3D view style for the snapshot
            {
                ViewTabs.SelectedIndex = 0;
                (geoA == "realistic" ? ViewRealistic : View3D).IsChecked = true;
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
                // --select-volume name — select a volume.
                if (Arg("--select-volume") is { } sv)
                {
                    SelectVolume(sv);
                    await LetRenderSettleAsync();
                }
                // --turn-volume axis,angle — turn the selected volume.
                if (Arg("--turn-volume") is { } tv && Board3D.SelectedVolume is { } tvn)
                {
                    string[] tp = tv.Split(",");
                    // "z,90" turns the selected volume about axis 'z' by 90, using the first
                    // character of the first part and zero offsets.
                    ApplyVolumeMove(new Board3DView.VolumeMove(tvn, 0, 0, 0, tp[0][0], double.Parse(tp[1], System.Globalization.CultureInfo.InvariantCulture)));
                    await LetRenderSettleAsync();
                }
                // --move-volume dX,dY,dZ — nudge the selected volume.
                if (Arg("--move-volume") is { } mv && Board3D.SelectedVolume is { } mvn)
                {
                    double[] mp = mv.Split(",").Select(q => double.Parse(q, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    // Passes the three offsets with '\0' and 0 for axis and angle, the reverse of
                    // the turn call above.
                    ApplyVolumeMove(new Board3DView.VolumeMove(mvn, mp[0], mp[1], mp[2], '\0', 0));
                    await LetRenderSettleAsync();
                }
                // Uses the same 0.85 step loop as --zoom-current, but always on Board3D rather
                // than the current view.
                if (Arg("--zoom-at") is { } za)                       // zoom the 3D view in at a world point
                {
                    double[] zp = za.Split(',').Select(q => double.Parse(q, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    for (double z = 1.0; z > zp[2] * 1.0001; z *= 0.85)
                        Board3D.ZoomAtPoint(new Avalonia.Point(zp[0], zp[1]), 0.85);
                    await LetRenderSettleAsync();
                    await LetRenderSettleAsync();
                }
            }
            // Only the first matching mode in this chain captures. When none matches, the whole
            // main window is saved.
            if (a.Contains("--properties"))
            {
                ProjectProperties_Click(null!, new RoutedEventArgs());
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
                // The dialog opened by the click handler is found among the owned windows; if none
                // opened, First throws.
                ProjectPropertiesWindow pw = OwnedWindows.OfType<ProjectPropertiesWindow>().First();
                using (RenderTargetBitmap pbmp = pw.Snapshot(1))
                    pbmp.Save(shot);
                pw.Close();
            }
            else if (Arg("--template") is { } tpl)
            {
                // --ghz defaults to 2.45 when absent and is parsed with the invariant culture.
                var tw = new TemplateWindow(Templates.All);
                tw.Show(this);
                await LetRenderSettleAsync();
                await tw.ShowDesignFor(tpl, double.Parse(Arg("--ghz") ?? "2.45", System.Globalization.CultureInfo.InvariantCulture));
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
                using (RenderTargetBitmap tbmp = tw.Snapshot(1))
                    tbmp.Save(shot);
                tw.Close();
            }
            else if (a.Contains("--validate"))
            {
                Validate_Click(null!, new RoutedEventArgs());
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
                ValidateWindow vw = OwnedWindows.OfType<ValidateWindow>().First();
                using (RenderTargetBitmap vbmp = vw.Snapshot(1))
                    vbmp.Save(shot);
                vw.Close();
            }
            else if (a.Contains("--mount") && _project.Host is not null)
            {
                MountHost_Click(null!, new RoutedEventArgs());
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
                HostBoardWindow hw = OwnedWindows.OfType<HostBoardWindow>().First();
                using (RenderTargetBitmap hmB = hw.Snapshot(1))
                    hmB.Save(shot);
                hw.Close();
            }
            else if (Arg("--optimize") is { } goal)
            {
                // The goal value is "index" or "index:a;b". "2:a;b" calls ShowGoal(2, ["a","b"]),
                // and "2" passes an empty array.
                string[] gp = goal.Split(':');
                var oClone = _project.Clone();
                // The optimize window gets the result of Clone and a folder named "optimize" under
                // the simulation folder.
                string oFolder = Path.Combine(SimulationFolder(), "optimize");
                OptimizeWindow ow = new OptimizeWindow(oClone, null, oFolder);
                ow.Show(this);
                await LetRenderSettleAsync();
                ow.ShowGoal(int.Parse(gp[0], System.Globalization.CultureInfo.InvariantCulture),
                            gp.Length > 1 ? gp[1].Split(';') : Array.Empty<string>());
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
                using (RenderTargetBitmap oC = ow.Snapshot(1))
                    oC.Save(shot);
                ow.Close();
            }
            else if (Arg("--advisor") is { } adv)
            {
                DesignAdvisorWindow? aw = null;
                DesignAdvisor_Click(null!, new RoutedEventArgs());
                // Polls every 500 ms up to 120 times, about 60 seconds, then continues whether
                // ready or not. If no advisor window appeared, the later aw! use throws and the
                // error file is written.
                for (int t = 0; t < 120; t++) // wait up to 60s for the advisor to become ready
                {
                    aw = OwnedWindows.OfType<DesignAdvisorWindow>().FirstOrDefault();
                    if (aw is not null && aw.Ready) break;
                    await Task.Delay(500);
                }
                await LetRenderSettleAsync();
                // "ai" captures the prompt window owned by the advisor. Any other value captures
                // the advisor itself.
                if (adv == "ai")
                {
                    aw!.CopyForAi();             // open the AI window onto the auto-generated prompt
                    await LetRenderSettleAsync();
                    await LetRenderSettleAsync();
                    AiPromptWindow ai = aw.OwnedWindows.OfType<AiPromptWindow>().First();
                    using (RenderTargetBitmap aB = ai.Snapshot(1))
                        aB.Save(shot);
                    ai.Close();
                }
                else
                {
                    using (RenderTargetBitmap aB = aw!.Snapshot(1))
                        aB.Save(shot);
                }
                aw!.Close();
            }
            else if (Arg("--ground") is { } gname)   // open the grounding dialog for a volume
            {
                // Opens the Volumes tab and selects the volume whose Name matches exactly; First
                // throws if none matches.
                EditorTabs.SelectedItem = EditorTabs.Items.OfType<TabItem>().First(t => (t.Header as string ?? "").StartsWith("Volumes", StringComparison.Ordinal));
                VolumesGrid.SelectedItem = _project.Volumes.First(v => v.Name == gname);
                // AddGrounds is started without awaiting; the following waits give its
                // GroundWindow time to open before it is looked up.
                _ = AddGrounds();
                await LetRenderSettleAsync();
                await LetRenderSettleAsync();
                var ad = OwnedWindows.OfType<GroundWindow>().First();
                if (Arg("--ground-click") is { } gClicks)       // toggle contacts at x,y;x,y;...
                {
                    // Points are separated by ';' and coordinates by ','. For example, "1,2;3.5,4"
                    // toggles contacts at (1,2) and (3.5,4).
                    foreach (var pt in gClicks.Split(';'))
                    {
                        string[] xy = pt.Split(','); ad.Toggle(new Point2(double.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture)), 0.6);
                    }
                }
                if (a.Contains("--ground-find")) ad.FindContacts();              // direct find-contacts call
                if (Arg("--ground-zoom") is { } az) ad.ZoomMap(double.Parse(az, System.Globalization.CultureInfo.InvariantCulture));
                await LetRenderSettleAsync();
                using (RenderTargetBitmap aB = ad.Snapshot(1))
                    aB.Save(shot);
                // With --ground-apply the dialog's changes are applied and the project is saved to
                // that path. Without it, the dialog is only closed.
                if (Arg("--ground-apply") is { } gOut) { ad.Apply(); await LetRenderSettleAsync(); _project.Save(Path.GetFullPath(gOut)); }
                else ad.Close();
            }
            else if (a.Contains("--thumb3d") && Shown3DView() is { } boardView)
            {
                // 3D thumbnail mode: fit the camera to the design so it fills the frame.
                EvaluatedModel? fitModel = GeometryBuilder.Build(_project).Model;
                // The fit model is built from the current project. If it is null, nothing is
                // framed and the view is captured as it stands.
                if (fitModel is not null)
                {
                    // WholeBoardMesh is turned off only while the fine region is computed, then
                    // restored, so the project setting is unchanged afterwards.
                    bool fineGrid0 = _project.Simulation.WholeBoardMesh;
                    _project.Simulation.WholeBoardMesh = false;
                    Bounds? fineB = MeshGenerator.DescribeFineRegion(fitModel, _project.Simulation).Item1;
                    _project.Simulation.WholeBoardMesh = fineGrid0;
                    // frame the footprint of the non-host volumes when there are any
                    if (fitModel.Volumes.Any(v => !v.Host)) fineB = null;
                    // Merges the XY footprint of every box in the non-host volumes into one
                    // bounding rectangle.
                    foreach (var vol in fitModel.Volumes.Where(v => !v.Host))
                        foreach (var bx in vol.Boxes)
                            fineB = fineB == null ? new Bounds(bx.MinX, bx.MinY, bx.MaxX, bx.MaxY) : fineB.Union(new Bounds(bx.MinX, bx.MinY, bx.MaxX, bx.MaxY));
                    // Reads --focus directly from the array; a value with other than four parts is
                    // ignored.
                    int fi = Array.IndexOf(a, "--focus");                // --focus minX,minY,maxX,maxY overrides the framed region
                    if (fi >= 0 && fi + 1 < a.Length)
                    {
                        string[] fp = a[fi + 1].Split(',');
                        if (fp is { Length: 4 })
                        { var fv = fp.Select(t => double.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); fineB = new Bounds(fv[0], fv[1], fv[2], fv[3]); }
                    }
                    // The top is the highest box MaxZ among non-host volumes, or TotalThickness
                    // when there are none.
                    double footTop = fitModel.Volumes.Where(v => !v.Host).SelectMany(v => v.Boxes).Select(bx => bx.MaxZ).DefaultIfEmpty(fitModel.TotalThickness).Max();
                    // Framing happens only when the shown view is Board3D and a region was found.
                    if (fineB != null && boardView == Board3D)
                    {
                        // The margin is 15% of the larger side. A 40 by 20 region gives 6, so a 52
                        // by 32 area is framed from Z 0 up to the taller of footTop and
                        // TotalThickness.
                        double fm = 0.15 * Math.Max(fineB.Width, fineB.Height);
                        Board3D.FocusOnBox(fineB.MinX - fm, fineB.MinY - fm, 0, fineB.MaxX + fm, fineB.MaxY + fm, Math.Max(footTop, fitModel.TotalThickness));
                        await LetRenderSettleAsync();
                        await LetRenderSettleAsync();
                    }
                }
                // Captured at scale 2, while the other modes use scale 1.
                using (RenderTargetBitmap rb = boardView.Snapshot(2))
                    rb.Save(shot);
            }
            else
            {
                using (RenderTargetBitmap rb = this.Snapshot(1.0))
                    rb.Save(shot);
            }
        }
        catch (Exception ex)
        {
            // The full exception text is written next to the intended image.
            File.WriteAllText(shot + ".error.txt", ex.ToString());
        }
        finally
        {
            _dirty = false;  // automation may have mutated the (empty) project — never prompt to save
            // Closing runs after both success and failure.
            Close();
        }

        // The local helper binds the argument array so each lookup needs only the flag name.
        string? Arg(string name) => MainWindow.Arg(a, name);
    }

    /// <summary>
    /// Returns the token after the first occurrence of the flag, or null if the flag is absent or
    /// last. ["--view","2"] gives "2", and ["--view"] gives null. The next token is not checked, so
    /// ["--left","--view"] returns "--view".
    /// </summary>
    internal static string? Arg(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
}
