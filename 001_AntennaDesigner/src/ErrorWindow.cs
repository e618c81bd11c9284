using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AntennaCore.Licensing;

namespace AntennaDesigner;

/// <summary>
/// Shown when the program meets an error: the one line goes to the developer from this PC, which
/// needs no account. "Continue" resumes (for an error that did not stop the program); "Close
/// LW RF Studio" ends it - withheld for an error found at start-up, for which there is nothing to
/// carry on with.
/// </summary>
public sealed class ErrorWindow : Window
{
    /// <summary>
    /// _send always exists. _sendProject and _project are set only when an open project was
    /// obtained.
    /// </summary>
    private readonly CheckBox _send;
    private readonly CheckBox? _sendProject;
    private readonly (string Name, string Content)? _project;

    /// <summary>The open project (content of its .json and a name, or null when there is none) to send with the report.</summary>
    public static Func<(string Name, string Content)?>? OpenProject { get; set; }

    /// <summary>True when the user chose to close the program.</summary>
    public bool CloseProgram { get; private set; }

    /// <summary>
    /// When fromLastRun is true, the report comes from an earlier run: no project is fetched and
    /// only OK is offered.
    /// </summary>
    public ErrorWindow(ErrorReport report, bool fromLastRun)
    {
        DialogKit.Dialog(this, "LW RF Studio - error", 560);
        CanResize = false;

        StackPanel sp = new() { Margin = new Thickness(18) };
        sp.Children.Add(new TextBlock
        {
            Text = fromLastRun
                ? "LW RF Studio stopped because of an error the last time"
                : "LW RF Studio met an error",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        sp.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = fromLastRun
                ? $"On {report.Time:yyyy-MM-dd HH:mm} the program stopped with this error. Your last " +
                  "saved project is safe; changes not saved then are lost."
                : "What you were doing did not finish. You can continue, but save your project under a " +
                  "new name first if something looks wrong; or close the program and start it again.",
        });
        sp.Children.Add(new SelectableTextBlock
        {
            Text = report.Message,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 10, 0, 6),
        });
        TextBox details = new()
        {
            Text = report.Details,
            IsReadOnly = true,
            FontSize = 11,
            FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace"),
            Background = Brushes.WhiteSmoke,
            TextWrapping = TextWrapping.NoWrap,
            Height = 170,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(details, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(details, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        sp.Children.Add(new Expander { Header = "Details", Content = details, HorizontalAlignment = HorizontalAlignment.Stretch });
        _send = new CheckBox
        {
            IsChecked = true,
            Margin = new Thickness(0, 12, 0, 0),
            Content = "Send this report to midarex",
        };
        // A failing project callback is swallowed so the error dialog still opens. _project then
        // stays null and no project box is shown.
        if (!fromLastRun)
            try
            {
                _project = OpenProject?.Invoke();
            }
            catch (Exception) { }
        // The tooltip depends on _project, so it must be set after the fetch above.
        ToolTip.SetTip(_send, "One line of 255 bytes at most: " +
            $"\"{report.Summary}\", with the program version, the system and this PC's ID. " +
            (_project != null ? "Your project is sent only if you also tick the box below." :
             "Your projects and boards are not sent."));
        sp.Children.Add(_send);
        if (_project is { } p)
        {
            // The box starts unticked, so sending the project is always opt-in.
            _sendProject = new CheckBox
            {
                IsChecked = false,
                Margin = new Thickness(0, 4, 0, 0),
                Content = new TextBlock
                {
                    Text = $"Also send the open project ({p.Name}) to reports@rfstudio.example, to reproduce the error",
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            ToolTip.SetTip(_sendProject, "The project file (.json): the parameters, shapes, stackup, " +
                "feeds and settings of the design, with the changes not saved yet. It is e-mailed to " +
                "reports@rfstudio.example and not kept on the server. Leave it unticked if the design is confidential.");
            // Unticking the report also disables and clears the project box, so a project is never
            // sent without the report.
            _send.IsCheckedChanged += (_, _) =>
            {
                _sendProject.IsEnabled = _send.IsChecked == true;
                if (_send.IsChecked != true)
                    _sendProject.IsChecked = false;
            };
            sp.Children.Add(_sendProject);
        }

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
            Spacing = 8,
        };
        if (fromLastRun)
        {
            // the program already stopped: there is nothing to close, only to acknowledge
            Button ok = new()
            {
                Content = "OK",
                IsDefault = true,
                Padding = new Thickness(22, 5),
            };
            // Closing without setting CloseProgram leaves it false, so the program carries on.
            ok.Click += (_, _) => Close();
            buttons.Children.Add(ok);
        }
        else
        {
            Button cont = new()
            {
                Content = "Continue",
                IsDefault = true,
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(18, 5),
            };
            cont.Click += (_, _) => Close();
            Button close = new() { Content = "Close LW RF Studio", Padding = new Thickness(14, 5) };
            // The flag is set before Close, because ShowAsync reads it once the window has closed.
            close.Click += (_, _) => { CloseProgram = true; Close(); };
            buttons.Children.Add(cont);
            buttons.Children.Add(close);
        }
        sp.Children.Add(buttons);
        Content = sp;
    }

    /// <summary>
    /// Show the report dialog (owned by the program's window) and send it to the developer
    /// from this PC; the project is sent too when ticked. Returns true when the program should
    /// close itself.
    /// </summary>
    public static async Task<bool> ShowAsync(Window? owner, ErrorReport report, bool fromLastRun)
    {
        ErrorWindow win = new(report, fromLastRun);
        // ShowDialog needs a visible owner. Otherwise the window is shown on its own and awaited
        // through its Closed event.
        if (owner != null && owner.IsVisible)
            await win.ShowDialog(owner);
        else
        {
            // no program window to own the dialog (start-up died): show it on its own
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no owner, the taskbar entry is the only way to find the window again.
            win.ShowInTaskbar = true;
            TaskCompletionSource closed = new();
            win.Closed += (_, _) => closed.TrySetResult();
            win.Show();
            await closed.Task;
        }
        // Sending runs after the dialog has closed and on the thread pool, so the UI does not wait
        // on the network. The report goes before the project.
        if (win._send.IsChecked == true)
            await Task.Run(report.Send);
        // The var pattern always matches the nullable tuple; the null check is what decides.
        if (win._sendProject is { IsChecked: true } && win._project is var p && p != null)
            await Task.Run(() => report.SendProject(p.Value.Name, p.Value.Content));
        return win.CloseProgram;
    }
}
