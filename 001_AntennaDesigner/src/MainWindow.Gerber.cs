/*
 * Grounds a metal volume to the board's copper with posts, and imports Gerber and drill files as a
 * board. AddGrounds first brings the model up to date with the grid. It then compares the selected
 * volume's box extents with the highest and lowest metal layer heights and lets a GroundWindow
 * choose post positions. Each post, and any tab the dialog gives for it, goes into the project
 * list right after the host volume. When the host name is a plain identifier and the host is not a
 * mesh, positions and heights are written as expressions on the host, so the grounds follow it
 * when it moves. ImportGerber_Click reads the chosen files under a busy indicator, confirms the
 * layers in a dialog, and hands the result to Import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using ObnoTec;
using ScottPlot;
using ScottPlot.Avalonia;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    private async Task AddGrounds()
    {
        if (VolumesGrid.SelectedItem is not VolumeDef host)
            return;
        // Edits are committed and the model rebuilt before any reading, so the boxes and layers
        // below match what the grid shows now.
        CommitEdits();
        Rebuild(false);
        var name = string.IsNullOrEmpty(host.Name) ? "Volume" : host.Name;
        var body = _model?.Volumes.FirstOrDefault(x => x.Name == name);
        var layers = _model?.MetalLayers.ToList() ?? new List<EvaluatedLayer>();
        if (!host.Enabled || body is null || layers.Count == 0)
        {
            await ObnoTec.Dialogs.Show(this, "The volume must be on, and the design without errors, to add grounds.",
                $"Add grounds", ObnoTec.MsgButtons.OK);
            return;
        }
        if (host.Material != VolumeMaterial.Metal)
        {
            await ObnoTec.Dialogs.Show(this, $"{name} is a dielectric: only a metal volume can be grounded.", $"Add grounds", ObnoTec.MsgButtons.OK);
            return;
        }
        var minX = body.Boxes.Min(b => b.MinX);
        var maxX = body.Boxes.Max(b => b.MaxX);
        var minY = body.Boxes.Min(b => b.MinY);
        var maxY = body.Boxes.Max(b => b.MaxY);
        var minZ = body.Boxes.Min(b => b.MinZ);
        var maxZ = body.Boxes.Max(b => b.MaxZ);
        var top = layers.Max(m => m.Z);
        var bottom = layers.Min(m => m.Z);
        // Expressions such as "Ant.Z" only work for an identifier-like name, so any other name, or
        // a mesh volume, gets plain numbers instead.
        var named = Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") && host.Shape != VolumeShape.Mesh;
        EvaluatedLayer copper;
        bool below;
        string baseZ, topZ;
        // On top of the upper copper the gap is to the copper under the body; under the lower copper, to the
        // copper over it; through the board there is nothing to bridge and no gap is offered.
        if (minZ >= top - 1e-9)
        {
            // The 1e-9 slack lets a body resting exactly on the top copper count as above it. A
            // gap under 1e-6 then counts as touching: with top 1.6 and minZ 1.6000001 the dialog
            // reports it already stands there.
            if (minZ - top < 1e-6)
            {
                await ObnoTec.Dialogs.Show(this, $"{name} already stands on the top copper: it needs no ground.", $"Add grounds", ObnoTec.MsgButtons.OK);
                return;
            }
            copper = layers.First(m => m.Z == top);
            below = false;
            baseZ = FormatLength(top);
            // The post rises from the copper to the body's underside: with top 1.6 and minZ 2.6
            // its height is 1.
            topZ = named ? $"{name}.Z - {FormatLength(top)}" : FormatLength(minZ - top);
        }
        else if (maxZ <= bottom + 1e-9)
        {
            if (bottom - maxZ < 1e-6)
            {
                await ObnoTec.Dialogs.Show(this, $"{name} already touches the bottom copper: it needs no ground.", $"Add grounds", ObnoTec.MsgButtons.OK);
                return;
            }
            copper = layers.First(m => m.Z == bottom);
            below = true;
            // Under the board the post starts at the body's top face and reaches up to the bottom
            // copper.
            baseZ = named ? $"{name}.Z + {name}.Height" : FormatLength(maxZ);
            topZ = named ? $"{FormatLength(bottom)} - ({name}.Z + {name}.Height)" : FormatLength(bottom - maxZ);
        }
        else
        {
            await ObnoTec.Dialogs.Show(this, $"{name} goes through the board: there is no gap to bridge with a ground.", $"Add grounds", ObnoTec.MsgButtons.OK);
            return;
        }
        var onTop = _model!.On(copper.Name).Select(s => s.Polygon).ToList();
        var dlg = new GroundWindow(name, new Bounds(minX, minY, maxX, maxY), onTop, copper.Name, below,
                                    _model!.On("Board").Select(b => b.Polygon),
                                    _model!.On("Milling").Select(b => b.Polygon),
                                    GeometryView.LayerStyle(copper.MetalIndex, layers.Count));
        await dlg.ShowDialog(this);
        if (!dlg.Applied || dlg.Posts.Count == 0)
            return;
        // The footprint centre is the reference for the offsets written on a named body.
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        // Where a post goes: written on the body when it is named (the delta rounded to 3
        // decimals), else as a plain number.
        string Coordinate(string axis, double value, double centre) => named
            ? OffsetExpression($"{name}.{axis}", Math.Round(value - centre, 3))
            : FormatLength(value);
        // A post or a tab: a box placed through Coordinate, its size rounded to 3 decimals.
        VolumeDef MakeGround(string gn, double x, double y, double length, double width, string bz, string bh) => new()
        {
            Name = gn, Shape = VolumeShape.Box, Material = VolumeMaterial.Metal,
            X = Coordinate("X", x, cx), Y = Coordinate("Y", y, cy),
            Length = FormatLength(Math.Round(length, 3)), Width = FormatLength(Math.Round(width, 3)),
            Z = bz, Height = bh, Wall = "",
        };
        // Overlap depth is a quarter of the body height, capped at 0.3: a body 0.8 high gives 0.2.
        // A tab is this thick, and a post with a tab is lengthened by it so the two overlap.
        var extra = Math.Round(Math.Min(0.3, (maxZ - minZ) / 4), 3);
        // Above the board a tab starts at the body's underside; below it, a tab sits extra under
        // the body's top face, inside the body.
        var tabBase = below
            ? (named ? $"{name}.Z + {name}.Height - {FormatLength(extra)}" : FormatLength(maxZ - extra))
            : (named ? $"{name}.Z" : FormatLength(minZ));
        // Below the board a post with a tab starts at the tab's base. Above it, the post still
        // starts on the copper, and only its height grows by extra.
        var postBase = below ? tabBase : baseZ;
        var postTop = below
            ? (named ? $"{FormatLength(bottom)} - ({name}.Z + {name}.Height) + {FormatLength(extra)}" : FormatLength(bottom - maxZ + extra))
            : (named ? $"{name}.Z - {FormatLength(top)} + {FormatLength(extra)}" : FormatLength(minZ - top + extra));
		// Inserting at ++idx keeps the new volumes right after the host, in the order post, its
		// tab, next post.
		int idx = _project.Volumes.IndexOf(host);
		var made = new List<VolumeDef>();
		int gi = 0;
		foreach (var p in dlg.Posts)
		{
			string gn;
			// A suffix is skipped while the post name or its tab name is taken, so existing
			// Ant_gnd1 makes the next one Ant_gnd2. Volumes inserted earlier in this loop are
			// already in the list, so they are skipped too.
			do { gn = $"{name}_gnd{++gi}"; }
			while (_project.Volumes.Any(x => x.Name == gn || x.Name == gn + "_tab"));
			// A null tab means a plain post spanning the gap; otherwise the post uses the
			// lengthened base and top.
			var pin = dlg.Tab(p);
			var def = pin is null
				? MakeGround(gn, p.X, p.Y, dlg.Size, dlg.Size, baseZ, topZ)
				: MakeGround(gn, p.X, p.Y, dlg.Size, dlg.Size, postBase, postTop);
			_project.Volumes.Insert(++idx, def);
			made.Add(def);
			if (pin is not null)
			{
				// A tab is a thin bar from the post to the feedline, in the same metal layer as it.
				var t = pin.Value;
				// The tab is the axis-aligned box around the segment, widened by half the post
				// size. From (0,0) to (2,0) with size 0.4 gives x -0.2..2.2 and y -0.2..0.2, so
				// length 2.4 and width 0.4 centred on (1,0).
				double h = dlg.Size / 2;
				double x0 = Math.Min(t.From.X, t.To.X) - h, x1 = Math.Max(t.From.X, t.To.X) + h;
				double y0 = Math.Min(t.From.Y, t.To.Y) - h, y1 = Math.Max(t.From.Y, t.To.Y) + h;
				var bar = MakeGround(gn + "_tab", (x0 + x1) / 2, (y0 + y1) / 2, x1 - x0, y1 - y0, tabBase, FormatLength(extra));
				_project.Volumes.Insert(++idx, bar);
				made.Add(bar);
			}
		}
        // The new volumes become the selection so they are visible at once; the rebuild is
        // scheduled rather than run here.
        VolumesGrid.SelectedItems.Clear();
        foreach (var d in made)
            VolumesGrid.SelectedItems.Add(d);
        MarkDirty();
        ScheduleRebuild(); StatusText.Text = $@"{dlg.Posts.Count} ground(s) added between {name} and {copper.Name}: {string.Join(", ", made.Select(a => a.Name))}.";
    }

    private async void ImportGerber_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var files = await ObnoTec.Dialogs.OpenFiles(this,
            "Gerber and drill files: select them all, any one file of their folder, or a zip",
            "Gerber, drill, job or zip files|*.*|Zip archive (*.zip)|*.zip|Gerber job file (*.gbrjob)|*.gbrjob",
            multiple: true);
        if (files.Length == 0)
            return;
        // Any single gerber asks for its own folder.
        List<string> paths;
        // One file that is not a zip stands for its whole folder; a zip or several files are read
        // as given.
        if (files.Length == 1 && !files[0].EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            paths = new List<string> { System.IO.Path.GetDirectoryName(files[0])! };
        }
        else
        {
            paths = files.ToList();
        }
        {
            GerberSet set;
            try
            {
                // The wait cursor is reset in the catch before the error dialog and again in the
                // finally, so a failed or cancelled read never leaves it showing.
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.Wait);
                set = await RunBusy($@"Reading {paths.Count} file{(paths.Count == 1 ? "" : "s")}", () => GerberBoardImporter.Read(paths));
            }
            catch (Exception ex)
            {
                Cursor = null;
                await ObnoTec.Dialogs.Show(this, ex.Message, "Import failed", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Error);
                return;
            }
            finally
            {
                Cursor = null;
            }
            // Anything but an explicit true, including closing the window, cancels the import.
            if (await new GerberLayersWindow(set).ShowDialog<bool?>(this) != true)
                return;
            var name = GerberBoardImporter.SuggestedName(paths);
            // The paths joined by commas describe the source to Import. The set is applied with
            // the project's current frequency range, and the closing message asks the user to
            // check the stackup, board shape, feed and range.
            await Import(string.Join(", ", paths), () => GerberBoardImporter.Apply(set, name, _project.Simulation.FStartGHz, _project.Simulation.FStopGHz),
                true, "Imported. Check the stackup, the board shape, the feed and the frequency range before simulating.");
        }
    }
}
