using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace AntennaAgentApp;

public sealed class App : Application
{
    public const string Title = "LW RF Studio Agent";

    // Named event a '--show' launch signals; the running agent raises its window.
    public static readonly string ShowEventName = "Local\\" + Program.InstanceName + ".Show";

    private MainWindow? _main;
    private TrayIcon? _tray;

    public override void Initialize()
    {
        Name = Title;
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme { DensityStyle = DensityStyle.Compact });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;  // tray icon keeps it running

            var appIcon = new WindowIcon(
                Avalonia.Platform.AssetLoader.Open(new Uri("avares://RenlaTix/assets/lw-rf-studio.ico")));
            _main = new MainWindow(desktop) { Icon = appIcon };
            bool hidden = desktop.Args?.Contains("--hidden") ?? false;
            // The lifetime shows its main window at start, so a hidden start leaves it unset.
            if (!hidden) desktop.MainWindow = _main;

            var show = new NativeMenuItem("Show");
            show.Click += (_, _) => ShowMain();
            var exit = new NativeMenuItem("Exit (stop the agent)");
            exit.Click += async (_, _) => await _main.ExitAsync();

            _tray = new TrayIcon
            {
                Icon = appIcon,
                ToolTipText = Title,
                Menu = new NativeMenu { Items = { show, new NativeMenuItemSeparator(), exit } }
            };
            _tray.Clicked += (_, _) => ShowMain();
            TrayIcon.SetIcons(this, [_tray]);

            // Statuses over 120 characters are cut, so a 150-character status shows only its first
            // 120.
            _main.StatusChanged += text => _tray.ToolTipText = text.Length > 120 ? text[..120] : text;

            bool builtIn = desktop.Args?.Contains("--builtin") ?? false;
            if (!hidden) _main.Show();
            // Runs whether or not the window was shown, so a '--hidden' launch still starts.
            _main.StartIfReady(builtIn);

            // A '--show' launch (re-run from the desktop shortcut while already running)
            // signals the agent instead of showing a second window.
            WaitForShowRequests();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowMain()
    {
        if (_main is null) return;
        _main.Show();
        // Show does not undo minimizing; restore first so Activate brings a visible window
        // forward.
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    // Waits (on a background thread) for '--show' launches and raises the window each time.
    private void WaitForShowRequests()
    {
        // AutoReset: each signal wakes one wait, and signals sent before the wait resumes merge
        // into a single raise. The name opens the existing event if one is already there.
        // Named events exist on Windows only; elsewhere a '--show' launch connects to a pipe of that name.
        var signal = OperatingSystem.IsWindows() ? new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName) : null;
        // Background, so this endless loop does not hold the process open at shutdown.
        var thread = new Thread(() =>
        {
            while (true)
            {
                if (signal is not null) signal.WaitOne();
                else using (var pipe = new System.IO.Pipes.NamedPipeServerStream(ShowEventName)) pipe.WaitForConnection();
                // WaitOne blocks this thread, so window calls are posted to the UI thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(ShowMain);
            }
        }) { IsBackground = true, Name = "show requests" };
        thread.Start();
    }
}
