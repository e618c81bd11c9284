/*
 * Runs slow work in the main window while keeping the user informed, and drives an unattended
 * capture of the analysis views. AskHeavyLastProject and RunBusy share the busy indicators: status
 * text, progress bar and wait cursor. Each resets the bar and cursor in a finally block.
 * CaptureAll starts a run and waits for _runDone with a one-hour limit. It then steps through the
 * view tabs, saving pictures, GIFs, a PDF report and results text. Finally it closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AntennaCore.Analysis;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ScottPlot;

namespace AntennaDesigner;

public partial class MainWindow : Window
{
    private async Task AskHeavyLastProject()
    {
        // _heavyLast is cleared before the dialog, so a later call does not ask again.
        if (this._heavyLast != null)
        {
            (AntennaProject, string) last = this._heavyLast.Value;
            this._heavyLast = null;
            string name = System.IO.Path.GetFileName(last.Item2);
            if (await ObnoTec.Dialogs.Show(this, $"The last project, {name}, has a very large drawing ({last.Item1.Shapes.Count:N0} shapes, {last.Item1.Vias.Count:N0} vias, {Corners(last.Item1):N0} polygon corners): it takes a while to open.\n\n" + "Open it now, or start with a new empty project? You can open it later with File > Open recent.", "Open the last project?", ObnoTec.MsgButtons.YesNo, ObnoTec.MsgIcon.Question, "Open it", "New empty project") == ObnoTec.MsgResult.Yes)
            {
                this.StatusText.Text = "Opening " + name + "...";
                this.BusyProgress.IsVisible = true;
                this.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Wait);
                // Awaiting an empty delegate at Background priority lets the status text, progress
                // bar and wait cursor render before LoadProject holds the UI thread.
                await Dispatcher.UIThread.InvokeAsync(delegate
                {
                }, DispatcherPriority.Background);
                try
                {
                    this.LoadProject(last.Item1, last.Item2);
                }
                finally
                {
                    this.BusyProgress.IsVisible = false;
                    this.Cursor = null;
                }
            }
            else
            {
                this.StatusText.Text = $"New project. {name} is in File > Open recent";
            }
        }
    }
    /// <summary>
    /// Runs work on a thread-pool thread and returns its result. A DispatcherTimer on the UI thread
    /// rewrites the status text once a second, for example "Saving... 12 s". Any exception from
    /// work reaches the caller after the indicators are reset.
    /// </summary>
    private async Task<T> RunBusy<T>(string what, Func<T> work)
    {
        Stopwatch clock = Stopwatch.StartNew();
        this.StatusText.Text = what + "...";
        this.BusyProgress.IsVisible = true;
        this.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Wait);
        DispatcherTimer ticker = new DispatcherTimer();
        ticker.Interval = TimeSpan.FromSeconds(1.0);
        ticker.Tick += delegate(object? _, EventArgs _)
        {
        this.StatusText.Text = $"{what}... {clock.Elapsed.TotalSeconds:0} s";
        };
        ticker.Start();
        try
        {
            // Because work runs off the UI thread, it must not touch Avalonia controls.
            return await Task.Run(work);
        }
        finally
        {
            ticker.Stop();
            this.BusyProgress.IsVisible = false;
            this.Cursor = null;
        }
    }
    private async Task CaptureAll(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        try
        {
            // A fresh TaskCompletionSource is created before Run_Click, so the wait below ends
            // only with this run.
            this._runDone = new TaskCompletionSource();
            this.Run_Click(null, new RoutedEventArgs());
            // WhenAny returns whichever task ends first. If the one-hour delay wins, the capture
            // fails with the current status text.
            if (await Task.WhenAny(this._runDone.Task, Task.Delay(TimeSpan.FromHours(1.0))) != this._runDone.Task)
            {
                throw new TimeoutException("the run did not end within an hour: " + this.StatusText.Text);
            }
            if (this._results == null)
            {
                throw new InvalidOperationException("the run gave no results: " + this.StatusText.Text);
            }
            await Task.Delay(1500);
            // The order of these names must match the tab order, because index i both selects the
            // tab and names its PNG.
            string[] tabs = new string[]
            {
                "geometry", "s11", "impedance", "vswr", "smith", "pattern", "pattern3d", "current"
            };
            for (int i = 0; i < tabs.Length; i++)
            {
                this.ViewTabs.SelectedIndex = i;
                // On the 3D pattern tab, the pattern is shown instead of the wave, and the still
                // is taken see-through.
                if (tabs[i] == "pattern3d")
                {
                    this.ShowPatternRadio.IsChecked = true;
                    this.Pattern3D.SeeThrough = true;
                }
                await MainWindow.LetRenderSettleAsync();
                this.SavePicture(System.IO.Path.Combine(dir, tabs[i] + ".png"));
            }
            // See-through is turned off again before the animated GIF of the same tab.
            this.Pattern3D.SeeThrough = false;
            this.ViewTabs.SelectedItem = this.Pattern3DTab;
            await MainWindow.LetRenderSettleAsync();
            if (this.Pattern3D.HasScene)
            {
                await this.SaveGif(this.Pattern3D, System.IO.Path.Combine(dir, "pattern3d.gif"));
            }
            this.ShowWaveRadio.IsChecked = true;
            await MainWindow.LetRenderSettleAsync();
            if (this.Wave3D.HasScene)
            {
                // Hiding the box and zooming to 0.43 apply to both the wave PNG and the GIF that
                // follows.
                this.Wave3D.ShowBox = false;
                this.Wave3D.Zoom = 0.43;
                await MainWindow.LetRenderSettleAsync();
                this.SavePicture(System.IO.Path.Combine(dir, "wave.png"));
                await this.SaveGif(this.Wave3D, System.IO.Path.Combine(dir, "wave.gif"));
            }
            this.ShowPatternRadio.IsChecked = true;
            await MainWindow.LetRenderSettleAsync();
            // The report includes every page index except 1.
            await this.WriteReport(Enumerable.Range(0, MainWindow.ReportPages.Length).Where(k => k != 1).ToList(), System.IO.Path.Combine(dir, "report.pdf"));
            File.WriteAllText(System.IO.Path.Combine(dir, "results.txt"), this.ResonanceText.Text + Environment.NewLine + this.PatternText.Text + Environment.NewLine);
        }
        catch (Exception ex)
        {
            // Any failure is written to capture-error.txt instead of being rethrown, and the
            // finally block still closes the window.
            File.WriteAllText(System.IO.Path.Combine(dir, "capture-error.txt"), ex.ToString());
        }
        finally
        {
            this._dirty = false;
            this.Close();
        }
    }
}
