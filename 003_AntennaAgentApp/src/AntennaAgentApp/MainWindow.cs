using System.Text;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using AntennaDesigner;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace AntennaAgentApp;

/// <summary>
/// The window of the agent: the settings, whether it works, and the last simulations. It only shows; the work is
/// RemoteGpuAgent and is running even with this window closed (it hides in the notification area).
/// </summary>
public sealed class MainWindow : Window
{
    readonly IClassicDesktopStyleApplicationLifetime _desktop;
    readonly AgentSettings _settings;

    /// <summary>True when no settings file exists yet: the agent has not run with this user on this PC before.</summary>
    readonly bool _firstUse;
    readonly TextBox _server, _key, _name, _openEms;
    readonly Button _browse, _startStop;
    readonly CheckBox _autostart;
    readonly Avalonia.Controls.Shapes.Ellipse _dot;
    readonly TextBlock _status, _engine, _jobTitle, _jobDetails, _phase;
    readonly ProgressBar _progress;
    readonly ListBox _history;
    readonly GeometryView _geometry;
    readonly TextBlock _noPicture;
    readonly TextBox _log;

    CancellationTokenSource? _stop;
    Task? _running;
    bool _exiting, _hiddenNoteShown;

    /// <summary>What the agent prints is stored and shown at most each 300 ms: a long simulation writes one line
    /// a second, and shown each time the window would cost its work.</summary>
    readonly StringBuilder _pendingLog = new();

    readonly DispatcherTimer _logTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    /// <summary>Characters kept in the log box before the oldest ones are cut off.</summary>
    const int MaxLogChars = 400_000;

    bool _jobRunning;
    DateTime _jobStarted;

    /// <summary>
    /// The received project, already saved to disk: the simulation's picture in the history and the file that
    /// can be opened in GARRETEC RF Studio.
    /// </summary>
    string? _jobFile;

    /// <summary>Told with the status of the agent, so the notification icon's tooltip can show it.</summary>
    public event Action<string>? StatusChanged;

    public MainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _settings = AgentSettings.Load();
        _firstUse = !File.Exists(AgentSettings.FilePath);

        _server = new TextBox { Watermark = "https://midarex.example" };
        _key = new TextBox { Watermark = "lwg_... (made by itself when GARRETEC RF Studio shares this PC)", FontFamily = new FontFamily("Consolas,Courier New,monospace") };
        _name = new TextBox { Watermark = Environment.MachineName };
        _openEms = new TextBox { Watermark = "found where GARRETEC RF Studio finds it (C:\\openEMS)" };
        _browse = new Button { Content = "...", Padding = new Thickness(10, 4) };
        _startStop = new Button { Content = "Start", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        _autostart = new CheckBox { Content = "Start with Windows" };
        _dot = new Avalonia.Controls.Shapes.Ellipse { Width = 12, Height = 12, Fill = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _engine = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };

        _jobTitle = new TextBlock { Text = "No simulation yet", FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _jobDetails = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8 };
        _phase = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _history = new ListBox { MinHeight = 120 };
        _geometry = new GeometryView { ShowGrid = true };
        _noPicture = new TextBlock
        {
            Text = "The project of the next simulation is drawn here.",
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
        };

        _log = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Courier New, monospace"),
            FontSize = 12,
        };

        _desktop = desktop;

        Title = "GARRETEC RF Studio Agent";
        Width = 1100;
        Height = 760;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The default server is shown as an empty field so its watermark shows through. Start maps
        // an empty field back to the same default, so saving never stores "" as the server.
        _server.Text = _settings.Server == "https://midarex.example" ? "" : _settings.Server;
        _key.Text = _settings.Key;
        _name.Text = _settings.Name;
        _openEms.Text = _settings.OpenEms;
        _autostart.IsChecked = Autostart.IsOn;
        if (Autostart.IsOn) Autostart.Refresh();   // the entry that runs now is the one of this installation

        _browse.Click += async (_, _) => await BrowseOpenEms();
        // Whether _running is null decides between Start and Stop. StopAsync and OnAgentEnded set
        // it back to null, which turns the button into Start again.
        _startStop.Click += async (_, _) => { if (_running == null) Start(); else await StopAsync(); };
        _autostart.IsCheckedChanged += (_, _) => ApplyAutostart();
        _logTimer.Tick += (_, _) => FlushLog();

        Content = BuildLayout();
        SetStatus("Stopped", Brushes.Gray);
    }

    /// <summary>
    /// The settings on top, the simulations and the project's picture in the middle taking the rest of the
    /// height, and the log at the bottom. A GridSplitter between the middle and the log moves their border.
    /// </summary>
    Control BuildLayout()
    {
        // The fields: name on the left, its field on the right.
        Grid settings = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,16,Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,6,Auto"),
        };

        void Label(string text, int row, int col) => Place(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        }, row, col);

        void Place(Control c, int row, int col)
        {
            Grid.SetRow(c, row);
            Grid.SetColumn(c, col);
            settings.Children.Add(c);
        }

        Label("Agent key", 0, 0);
        Place(_key, 0, 1);

        Label("Name", 0, 3);
        Place(_name, 0, 4);

        DockPanel openEmsBox = new();
        _browse.Margin = new Thickness(4, 0, 0, 0);
        DockPanel.SetDock(_browse, Dock.Right);
        openEmsBox.Children.Add(_browse);
        openEmsBox.Children.Add(_openEms);
        Label("openEMS", 2, 0);
        Place(openEmsBox, 2, 1);

        Label("Server", 2, 3);
        Place(_server, 2, 4);

        // The button and the autostart both span the two rows of the fields.
        StackPanel buttonBox = new() { Orientation = Orientation.Vertical, Spacing = 6, Margin = new Thickness(16, 0, 0, 0) };
        buttonBox.Children.Add(_startStop);
        buttonBox.Children.Add(_autostart);
        Grid.SetRowSpan(buttonBox, 3);
        Place(buttonBox, 0, 5);
        ToolTip.SetTip(_autostart, "When you log on to Windows, the agent starts by itself, hidden in the notification area (the icon near the clock).");
        ToolTip.SetTip(_name, "The name GARRETEC RF Studio shows for this PC (Simulate > Remote PC > Test).");

        // Status and engine below.
        DockPanel statusRow = new() { Margin = new Thickness(0, 10, 0, 0) };
        StackPanel statusText = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        statusText.Children.Add(_dot);
        statusText.Children.Add(_status);
        DockPanel.SetDock(_engine, Dock.Right);
        statusRow.Children.Add(_engine);
        statusRow.Children.Add(statusText);

        // The top part: the settings and the status.
        StackPanel top = new() { Margin = new Thickness(12, 12, 12, 8) };
        top.Children.Add(settings);
        top.Children.Add(statusRow);

        // The agent's current simulation.
        StackPanel job = new() { Spacing = 8, Margin = new Thickness(12) };
        job.Children.Add(_jobTitle);
        job.Children.Add(_jobDetails);
        job.Children.Add(_progress);
        job.Children.Add(_phase);
        // The list's header: a label and, on the right, the way to open the folder where the received projects
        // are saved (for checking them in GARRETEC RF Studio by hand).
        DockPanel jobHeader = new() { Margin = new Thickness(0, 12, 0, 0) };
        Button folderButton = new() { Content = "Open folder", Padding = new Thickness(8, 2), FontSize = 12 };
        folderButton.Click += (_, _) => OpenReceivedFolder(null);
        ToolTip.SetTip(folderButton, $"The projects received are saved in {ReceivedFolder}: open one in GARRETEC RF Studio with File > Open.");
        DockPanel.SetDock(folderButton, Dock.Right);
        jobHeader.Children.Add(folderButton);
        jobHeader.Children.Add(new TextBlock { Text = "Simulations", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        job.Children.Add(jobHeader);

        // The current simulation on top, the list of the last ones filling the rest of the column.
        DockPanel bottom = new();
        DockPanel.SetDock(job, Dock.Top);
        bottom.Children.Add(job);
        _history.Margin = new Thickness(12, 0, 12, 12);
        _history.SelectionChanged += (_, _) =>
        {
            if (_history.SelectedItem is HistoryEntry { File: { } file }) ShowProject(file);
        };
        // Double-click shows the simulation's project selected in its folder.
        _history.DoubleTapped += (_, _) =>
        {
            if (_history.SelectedItem is HistoryEntry { File: { } file }) OpenReceivedFolder(file);
        };
        ToolTip.SetTip(_history, "Double-click: show the project of a simulation in its folder.");
        bottom.Children.Add(_history);

        // The project of the current simulation, taking the rest of the width of the row.
        Border picture = new()
        {
            Margin = new Thickness(0, 12, 12, 12),
            ClipToBounds = true,
            BorderBrush = new SolidColorBrush(Color.FromRgb(208, 208, 208), 1),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Child = new Panel { Children = { _geometry, _noPicture } },
        };
        ToolTip.SetTip(picture, "Mouse wheel: zoom. Middle button: move. Double-click: the whole board.");

        // The simulations on a column of 320 px, a handle of 4 px and the rest for the project's picture; the
        // handle can be dragged.
        Grid bottomRow = new() { ColumnDefinitions = new ColumnDefinitions("320,4,*") };
        Grid.SetColumn(bottom, 0);
        GridSplitter columnHandle = new() { Background = Brushes.Transparent };
        Grid.SetColumn(columnHandle, 1);
        Grid.SetColumn(picture, 2);
        bottomRow.Children.Add(bottom);
        bottomRow.Children.Add(columnHandle);
        bottomRow.Children.Add(picture);

        // The simulations take the rest of the height, the agent's log 170 px; the handle between the two
        // moves their border.
        Border logBox = new() { Margin = new Thickness(12, 0, 12, 12), Child = _log };
        Grid sheet = new() { RowDefinitions = new RowDefinitions("Auto,*,4,170") };
        Grid.SetRow(top, 0);
        Grid.SetRow(bottomRow, 1);
        GridSplitter sheetHandle = new() { Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(sheetHandle, 2);
        Grid.SetRow(logBox, 3);
        sheet.Children.Add(top);
        sheet.Children.Add(bottomRow);
        sheet.Children.Add(sheetHandle);
        sheet.Children.Add(logBox);
        return sheet;
    }

    /// <summary>Starts with what is saved, as called by Program; without a key this agent does not simulate.</summary>
    public async void StartIfReady(bool builtIn)
    {
        // A built-in agent pairs this PC with the server first, and keeps trying each minute while the server
        // cannot be reached.
        if (builtIn || _settings.BuiltIn)
        {
            // This repeats until the settings no longer need pairing. Only the listed network and
            // server errors lead to a retry. CancellationToken.None is used because no _stop
            // exists yet, so Stop cannot cut pairing short.
            while (AgentPairing.NeedsPairing(_settings))
            {
                try
                {
                    SetStatus("Pairing this PC with the server...", Brushes.Goldenrod);
                    await AgentPairing.EnsurePairedAsync(_settings, CancellationToken.None);
                    // Start reads the key from the text box, not from _settings. Without this
                    // line, Start would overwrite the freshly paired key with the old field text.
                    _key.Text = _settings.Key;
                    Say("Paired with the server (" + (_settings.Owner.StartsWith("trial:", StringComparison.Ordinal) ? "trial of this PC" : "licence of this PC") + ").");
                }
                catch (Exception e) when (e is RemoteGpuException or HttpRequestException or TaskCanceledException or IOException)
                {
                    // No server right now: try again in a minute.
                    SetStatus("Pairing with the server failed (" + e.Message + "): trying again in a minute.", Brushes.OrangeRed);
                    await Task.Delay(TimeSpan.FromMinutes(1));
                }
            }
        }

        // A built-in agent that was just paired starts here on its own. A user-run agent that
        // lacks a key or openEMS shows the window so the settings can be filled in.
        if (_settings.Key != "" && _settings.OpenEmsExe() != null) Start();
        else if (builtIn) SetStatus($"openEMS was not found on this PC: the agent does not run simulations.", Brushes.OrangeRed);
        else Show();
    }

    void Start()
    {
        // The fields are copied into _settings before anything is checked. Even a rejected key
        // therefore stays in memory, but it is saved only once every check has passed.
        _settings.Server = string.IsNullOrWhiteSpace(_server.Text) ? "https://midarex.example" : _server.Text!.Trim();
        _settings.Key = (_key.Text ?? "").Trim();
        _settings.Name = (_name.Text ?? "").Trim();
        _settings.OpenEms = (_openEms.Text ?? "").Trim();

        // A key is "lwg_" followed by exactly 40 lowercase hex digits, 44 characters in all.
        // Uppercase hex or surrounding text is rejected; the Trim above removes only outer spaces.
        if (!System.Text.RegularExpressions.Regex.IsMatch(_settings.Key, @"^lwg_[a-f0-9]{40}$"))
        {
            SetStatus("Paste the agent key (lwg_...): it is made in the admin pages of midarex.example, Remote GPU, with the role 'agent'.", Brushes.OrangeRed);
            return;
        }
        string? exe = _settings.OpenEmsExe();
        if (exe == null)
        {
            SetStatus("openEMS was not found: install GARRETEC RF Studio (its setup puts openEMS in C:\\openEMS), or choose openEMS.exe with '...'.", Brushes.OrangeRed);
            return;
        }

        // A failed save is only logged. The agent still runs with the settings held in memory, but
        // the next launch loads the old file.
        try { _settings.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Say("The settings could not be saved: " + e.Message); }
        ApplyAutostart();

        RemoteGpuAgent agent = new(_settings, exe);
        // Every agent event is raised on the agent's thread and posted to the UI thread. The
        // handlers below touch controls, so none of them may be called directly.
        agent.Message += text => Post(() => OnMessage(text));
        agent.Connection += ok => Post(() =>
        {
            if (!ok) SetStatus("No connection to the server: trying again", Brushes.OrangeRed);
        });
        agent.JobChanged += job => Post(() => ShowJob(job));
        agent.Progress += p => Post(() => OnProgress(p));
        agent.JobEnded += (job, status, message, time) => Post(() => OnJobEnded(job, status, message, time));

        _engine.Text = agent.Engine.Item1 ? $"GPU: {agent.Engine.Item2}" : $"CPU ({agent.Engine.Item2})";
        Say($"GARRETEC RF Studio Agent {RemoteGpuAgent.Version}, server {_settings.Server}, openEMS {exe}");

        _stop = new CancellationTokenSource();
        CancellationToken stop = _stop.Token;
        // The agent's loop goes on a background thread; this window only gets its state through Post.
        _running = Task.Run(() => agent.RunAsync(stop));
        // The continuation runs on the thread pool and only posts OnAgentEnded. It fires for every
        // ending: normal, faulted or cancelled.
        _running.ContinueWith(t => Post(() => OnAgentEnded(t)), TaskScheduler.Default);

        SetEditing(false);
        SetStatus("Connecting to the server...", Brushes.Goldenrod);
    }

    void OnAgentEnded(Task task)
    {
        // This ignores the end of an older run (task is no longer _running) and an end caused by
        // Stop. StopAsync does that cleanup itself; after it sets _running to null, this check
        // also returns.
        if (task != _running || (_stop?.IsCancellationRequested ?? false)) return;
        // Exception is null when the loop returned or was cancelled, so the reason reads "it
        // ended".
        string reason = task.Exception?.GetBaseException().Message ?? "it ended";
        Say("The agent stopped: " + reason);
        _running = null;
        _stop?.Dispose();
        _stop = null;
        _jobRunning = false;
        SetEditing(true);
        SetStatus("The agent stopped: " + reason, Brushes.OrangeRed);
    }

    /// <summary>Stops the agent and waits for its loop to end.</summary>
    async Task StopAsync()
    {
        if (_running is null) return;
        // The button is disabled while the loop is awaited, so a second click cannot start a
        // second StopAsync on the same task.
        _startStop.IsEnabled = false;
        SetStatus("Stopping...", Brushes.Goldenrod);
        _stop?.Cancel();
        // Awaiting rethrows whatever ended the loop. It is only logged, and the state below is
        // reset in every case.
        try { await _running; }
        catch (Exception e) { Say("The agent stopped with an error: " + e.Message); }
        _running = null;
        _stop?.Dispose();
        _stop = null;
        _startStop.IsEnabled = true;
        SetEditing(true);
        _progress.Value = 0;
        _phase.Text = "";
        SetStatus("Stopped", Brushes.Gray);
    }

    /// <summary>Comes from the notification area's menu: stops the agent and closes.</summary>
    public async Task ExitAsync()
    {
        // The question is asked only while a job runs; an idle agent exits at once. Answering
        // Cancel returns without setting _exiting, so the agent keeps working.
        if (_running != null && _jobRunning)
        {
            Show();
            Activate();
            if (!await Ask("A simulation is running. Stop it and exit? GARRETEC RF Studio will report it as failed.")) return;
        }
        // This must be set before Shutdown closes the window. Otherwise OnClosing would cancel the
        // close and only hide it.
        _exiting = true;
        await StopAsync();
        _desktop.Shutdown();
    }

    /// <summary>Locks the settings while the agent works, so what runs is what is shown.</summary>
    void SetEditing(bool on)
    {
        // _startStop is left out of the list so it stays enabled as the Stop button. _autostart is
        // left out too and can change while running.
        foreach (Control c in new Control[] { _server, _key, _name, _openEms, _browse }) c.IsEnabled = on;
        _startStop.Content = on ? "Start" : "Stop";
    }

    /// <summary>Turns the start with Windows on or off as the check box says.</summary>
    void ApplyAutostart()
    {
        try { Autostart.Set(_autostart.IsChecked == true); }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Say("Start with Windows could not be changed: " + e.Message);
        }
    }

    async Task BrowseOpenEms()
    {
        IReadOnlyList<IStorageFile> picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "openEMS.exe",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("openEMS") { Patterns = [OpenEmsRunner.ExeName("openEMS")] }],
        });
        // TryGetLocalPath is null for a file without a local path; such a pick leaves the field
        // unchanged.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path) _openEms.Text = path;
    }

    /// <summary>Runs the action on the UI thread: the agent raises its events on its own thread.</summary>
    static void Post(Action action) => Dispatcher.UIThread.Post(action);

    void OnMessage(string text)
    {
        Say(text);
        // The status is read from the wording of the agent's messages. A message with another
        // prefix is only logged and leaves the status as it was.
        if (text.StartsWith("Waiting", StringComparison.Ordinal)
            || text.StartsWith("Connected", StringComparison.Ordinal))
        {
            SetStatus("Waiting for simulations", Brushes.ForestGreen);
        }
        else if (text.StartsWith("Server:", StringComparison.Ordinal))
        {
            SetStatus(text + " (trying again in 30 s)", Brushes.OrangeRed);
        }
    }

    void ShowJob(AgentJob job)
    {
        // A job is reported twice: first without Spec while it downloads, then with it. The first
        // call sets _jobStarted and clears _jobFile, and the second call relies on both. A failed
        // save therefore never reuses the previous job's file.
        if (job.Spec is null)
        {
            // The model is still downloading: nothing to draw yet.
            _jobRunning = true;
            _jobStarted = DateTime.Now;
            _jobFile = null;
            _jobTitle.Text = job.Job.Name == "" ? "Simulation" : job.Job.Name;
            // For example, a Size of 512000 gives "500 kB".
            _jobDetails.Text = $"Receiving the model ({job.Job.Size / 1024.0:N0} kB)";
            _progress.Value = 0;
            _phase.Text = "";
            SetStatus("Simulating " + _jobTitle.Text, Brushes.DodgerBlue);
            return;
        }

        RemoteJobSpec spec = job.Spec;
        SimulationSettings sim = spec.Simulation;
        // For example, 3,456,789 cells gives "3.46 M cells". The frequencies follow the user's
        // culture, so the decimal sign may be a comma.
        _jobDetails.Text =
            $"{spec.CellCount / 1.0e6:F2} M cells, {sim.FStartGHz.ToString(System.Globalization.CultureInfo.CurrentCulture)} to {sim.FStopGHz.ToString(System.Globalization.CultureInfo.CurrentCulture)} GHz" +
            (sim.FarField ? ", far field" : "") +
            $"\nStarted {_jobStarted:HH:mm:ss}";

        // The model's picture: the geometry is rebuilt here from the copy of the project that comes with the
        // job, and the project copy is saved to disk so its simulation can be found again afterwards and checked
        // in GARRETEC RF Studio by hand, with File > Open.
        if (spec.Project is { } project)
        {
            _jobFile = SaveReceived(project, job.Job.Name);
            // When Draw succeeds it hides the message and returns. When it fails, the code below
            // clears the old model while the reason set by Draw stays shown.
            if (Draw(project)) return;
        }
        else
        {
            _noPicture.Text = "No picture: the GARRETEC RF Studio that sent this simulation does not send its project (it sends it from version 1.2.5).";
        }
        _geometry.SetModel(null, null);
        _noPicture.IsVisible = true;
    }

    void OnProgress(SimulationProgress p)
    {
        if (p.LogLine is { } line) AppendLog(line);
        if (p.State is { } state)
        {
            // The bar is clamped to its 0..1 range. The text below shows the fraction as reported.
            _progress.Value = Math.Clamp(state.Fraction, 0, 1);
            // "left" appears only for a positive estimate; a null or zero estimate shows no time.
            string remaining = state.RemainingSeconds is double s && s > 0 ? ", about " + Duration(TimeSpan.FromSeconds(s)) + " left" : "";
            _phase.Text = $"{state.PhaseText}: {state.Fraction * 100:0}%{remaining}";
            StatusChanged?.Invoke($"GARRETEC RF Studio Agent: {_jobTitle.Text} {state.Fraction * 100:0}%");
        }
    }

    void OnJobEnded(AgentJob job, string status, string message, TimeSpan time)
    {
        _jobRunning = false;
        string name = job.Job.Name == "" ? "Simulation" : job.Job.Name;
        string outcome = status switch { "done" => "done", "cancelled" => "cancelled in GARRETEC RF Studio", _ => "failed" };
        // The message is added only for failed jobs. Cancelled and done jobs show the outcome
        // alone.
        string text = $"{DateTime.Now:dd.MM HH:mm}  {name}: {outcome} ({Duration(time)})" + (status == "failed" && message != "" ? "\n      " + message : "");
        // Each simulation in the history keeps its saved project, so it can be drawn again and opened by hand.
        HistoryEntry row = new(text, _jobFile);
        _history.Items.Insert(0, row);
        while (_history.Items.Count > 100) _history.Items.RemoveAt(_history.Items.Count - 1);
        _progress.Value = status == "done" ? 1 : 0;
        _phase.Text = status == "done" ? "Done in " + Duration(time) + ", results sent" : outcome + (message != "" ? ": " + message : "");
        _jobTitle.Text = "Last: " + name;
        // The agent still runs: it waits for the next simulation.
        if (_running != null) SetStatus("Waiting for simulations", Brushes.ForestGreen);
    }

    /// <summary>The folder where the received projects are saved.</summary>
    static string ReceivedFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "GARRETEC RF Studio Agent", "Received projects");

    /// <summary>
    /// Rebuilds the model from the parameters and shows it with GARRETEC RF Studio's own view. False when the project
    /// cannot be drawn, so the message stays visible to say why.
    /// </summary>
    bool Draw(AntennaProject project)
    {
        GeometryResult result = GeometryBuilder.Build(project);
        if (result.Model is { } model)
        {
            _geometry.Unit = project.Units;
            // A grid size of zero or less is drawn as 1.
            _geometry.GridMm = project.GridSize > 0 ? project.GridSize : 1;
            _geometry.SetModel(model, null);
            _geometry.Fit();
            _noPicture.IsVisible = false;
            return true;
        }
        _noPicture.Text = "The project could not be drawn: " + string.Join("; ", result.Errors.Take(3));
        _noPicture.IsVisible = true;
        return false;
    }

    /// <summary>Shows, from the history, the project of a simulation that had a picture.</summary>
    void ShowProject(string file)
    {
        try { Draw(AntennaProject.Load(file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _noPicture.Text = "The project of this simulation cannot be read: " + e.Message;
            _noPicture.IsVisible = true;
        }
    }

    /// <summary>
    /// Saves a copy of a simulation's project in the received projects folder, so it can be opened again in
    /// GARRETEC RF Studio and checked by hand (File > Open there). Null when it could not be saved.
    /// </summary>
    string? SaveReceived(AntennaProject project, string name)
    {
        try
        {
            Directory.CreateDirectory(ReceivedFolder);
            // Characters that are invalid in a file name become '_'. An empty job name falls back
            // to the project's name. For example, "Patch 2.4/5 GHz" becomes "Patch 2.4_5 GHz".
            string title = new string((name == "" ? project.Name : name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            // The title is cut to 80 characters, after the trim above.
            if (title.Length > 80) title = title.Substring(0, 80);
            string folder = ReceivedFolder;
            // The time uses '-' instead of ':' because ':' is invalid in a Windows file name. Two
            // jobs with the same title started in the same second write the same file.
            string file = Path.Combine(folder, $"{_jobStarted:yyyy-MM-dd HH-mm-ss} {(title == "" ? "project" : title)}.json");
            project.Save(file);
            Say("  project saved: " + file);
            return file;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Say("  the project could not be saved: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Opens the folder where the received projects are saved, with a project's file selected when one is given.
    /// </summary>
    void OpenReceivedFolder(string? file)
    {
        try
        {
            Directory.CreateDirectory(ReceivedFolder);
            // The file is selected only if it still exists; otherwise the folder is opened, which
            // CreateDirectory made sure of.
            // Elsewhere than Windows the desktop's file manager opens the folder, with nothing selected.
            System.Diagnostics.Process.Start(OperatingSystem.IsWindows() && file != null && File.Exists(file)
                ? new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"")
                : new System.Diagnostics.ProcessStartInfo(OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open", "\"" + ReceivedFolder + "\""));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Say("The folder could not be opened: " + e.Message);
        }
    }

    static string Duration(TimeSpan t)
    {
        // For example, 3725 s gives "1 h 02 min", 125 s gives "2 min 05 s" and 42 s gives "42 s".
        // Seconds are dropped from one hour up.
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes:00} min";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} min {t.Seconds:00} s";
        return $"{t.Seconds} s";
    }

    void SetStatus(string text, IBrush colour)
    {
        _status.Text = text;
        _dot.Fill = colour;
        // Every status change also updates the tray tooltip through StatusChanged.
        StatusChanged?.Invoke("GARRETEC RF Studio Agent: " + text);
    }

    void Say(string text) => AppendLog($"{DateTime.Now:HH:mm:ss} {text}");

    /// <summary>
    /// One simulation's entry in the list: what is shown, and the project it was drawn from (for showing the
    /// project again when the entry is clicked). Null when no project was saved.
    /// </summary>
    sealed record HistoryEntry(string Text, string? File)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Stores the line and shows the log at most a few times a second: a simulation writes many lines per second
    /// while it runs, and putting each one in its own dispatcher message would cost more than the simulation.
    /// </summary>
    void AppendLog(string line)
    {
        _pendingLog.Append(line).Append('\n');
        // The timer starts only when it is idle, and FlushLog stops it. The first line after a
        // flush therefore waits up to 300 ms, and later lines join the same flush.
        if (!_logTimer.IsEnabled) _logTimer.Start();
    }

    void FlushLog()
    {
        _logTimer.Stop();
        if (_pendingLog.Length == 0) return;
        string text = _log.Text + _pendingLog;
        _pendingLog.Clear();
        // Only the last MaxLogChars characters are kept, and the cut moves forward to the next
        // line start so no half line remains. For example, with 400,050 characters the search for
        // '\n' starts at 50. If the tail holds no '\n', IndexOf gives -1 and the whole text is
        // kept.
        if (text.Length > MaxLogChars) text = text[(text.IndexOf('\n', text.Length - MaxLogChars) + 1)..];
        _log.Text = text;
        // Moving the caret to the end keeps the newest lines in view.
        _log.CaretIndex = text.Length;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // The window closes hiding in the notification area: the agent keeps working there. Exit is in that menu.
        if (!_exiting && e.CloseReason != WindowCloseReason.OSShutdown)
        {
            e.Cancel = true;
            Hide();
            // The note is shown once per run of the program, and only when the agent is working
            // while hidden.
            if (!_hiddenNoteShown && _running != null)
            {
                _hiddenNoteShown = true;
                Say("The window is closed: the agent keeps working in the notification area (the icon near the clock). Exit is in the icon's menu.");
            }
        }
        base.OnClosing(e);
    }

    async Task<bool> Ask(string question)
    {
        Window dialog = new()
        {
            Title = "GARRETEC RF Studio Agent",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            // The dialog gets the main window's icon.
            Icon = Icon,
        };
        Button yes = new() { Content = "Stop and exit", MinWidth = 110 };
        Button no = new() { Content = "Cancel", MinWidth = 90 };
        // The value passed to Close is what ShowDialog<bool> returns. Closing the dialog from its
        // title bar returns false, the same as Cancel.
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children = { new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap }, buttons },
        };
        return await dialog.ShowDialog<bool>(this);
    }
}
