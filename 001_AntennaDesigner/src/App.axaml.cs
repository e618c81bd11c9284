using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using AntennaCore.Licensing;

namespace AntennaDesigner;

/// <summary>
/// LW RF Studio starts to a splash screen, checks the licence while it's
/// shown, then opens the licence page or the window.
///
/// No crash escapes unseen. Exceptions are caught at the dispatcher and
/// on the thread pool, and shown as error windows; a fault that still
/// ends the process is saved and shown at the next start.
/// </summary>
public class App : Application
{
    public const string SuiteName = "LW RF Studio";
    /// <summary>The company, so it reads “Brand Product”.</summary>
    public const string Brand = "Fenwick Labs";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Dialogs picked off this machine say LW RF Studio - never blank
        ObnoTec.Dialogs.DefaultTitle = SuiteName;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            CatchErrors(desktop);
            // Until the main window exists, closing the splash or the licence window must not end
            // the app, so shutdown stays explicit until the main window is assigned below.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Posted so the startup sequence runs after framework initialisation has returned.
            Dispatcher.UIThread.Post(() => StartAsync(desktop));
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static async System.Threading.Tasks.Task StartAsync(
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        var splash = new SplashWindow();
        splash.Show();
        var shown = System.DateTime.UtcNow;

        // Licence questions go to AntennaCore's server only while the splash shows
        await System.Threading.Tasks.Task.Run(Edition.CheckOnline);

        if (!Edition.IsFull)
        {
            // The licence window says why it has come: the trial has ended,
            // or there is no licence yet.
            splash.Close();
            var trial = Edition.TrialStatus;
            // A null trial status counts as no licence yet, as does a trial that is still active
            // without a full edition.
            string why = trial != null && !trial.Active
                ? "The 30-day trial has ended"
                : "LW RF Studio needs a licence";
            await ObnoTec.Dialogs.ShowModal(new LicenseWindow(why)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = true
            });
            // Checked again once the licence window closes; in explicit shutdown mode nothing else
            // would end the process here.
            if (!Edition.IsFull)
            {
                desktop.Shutdown();
                return;
            }
        }

        var main = new MainWindow();
        desktop.MainWindow = main;
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();

        // Keep the splash a beat so it never flashes past
        var remain = System.TimeSpan.FromSeconds(1.5) - (System.DateTime.UtcNow - shown);
        if (remain > System.TimeSpan.Zero)
            await System.Threading.Tasks.Task.Delay(remain);
        splash.Close();

        // A fault from the last run that couldn't be shown before
        var pending = ErrorReport.TakePending();
        // Shown only once the main window is up, as its owner, and here the user may carry on.
        if (pending is not null)
            await ErrorWindow.ShowAsync(main, pending, fromLastRun: true);
    }

    /// <summary>
    /// Exceptions on the UI thread, in background tasks and escaping the
    /// framework alike turn into an error window or a saved report rather
    /// than the app just closing.
    /// </summary>
    private static void CatchErrors(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Handled either way: these are skipped or shown, never fatal
            e.Handled = true;
            if (IsHarmless(e.Exception)) return;
            ShowError(desktop, ErrorReport.From(e.Exception, "window"));
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Mark the fault observed so it doesn't also end the process
            e.SetObserved();
            if (IsHarmless(e.Exception)) return;
            var report = ErrorReport.From(e.Exception, "background");
            // This event is raised from the finalizer thread when the faulted task is collected,
            // so the window is posted to the UI thread.
            Dispatcher.UIThread.Post(() => ShowError(desktop, report));
        };
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The process ends regardless here, so the report can only be saved; thrown objects
            // that aren't Exceptions are not recorded.
            if (e.ExceptionObject is System.Exception fault)
                ErrorReport.From(fault, "fatal").SaveForNextStart();
        };
    }

    /// <summary>
    /// Faults that don't stop the app and that a crash report would only
    /// bewilder a user about.
    ///
    /// Linux's global menu: a D-Bus call to com.canonical.AppMenu.Registrar
    /// fails on systems where that service doesn't run. The menus stay
    /// attached to the window either way.
    /// </summary>
    internal static bool IsHarmless(System.Exception ex)
    {
        for (System.Exception? e = ex; e is not null; e = e.InnerException)
        {
            // An aggregate is harmless only if it has inner faults and every one of them is; an
            // empty aggregate is not.
            if (e is System.AggregateException a && a.InnerExceptions.Count > 0 &&
                System.Linq.Enumerable.All(a.InnerExceptions, IsHarmless))
                return true;
            // Matched by type name, so any type named DBusException qualifies, whatever its
            // namespace.
            if (e.GetType().Name == "DBusException" &&
                e.Message.Contains("com.canonical.AppMenu.Registrar"))
                return true;
        }
        return false;
    }

    private static bool _showingError;

    private static async void ShowError(IClassicDesktopStyleApplicationLifetime desktop, ErrorReport report)
    {
        // One error window at a time: faults arriving while one is open are dropped, not queued.
        if (_showingError) return;
        _showingError = true;
        try
        {
            if (await ErrorWindow.ShowAsync(desktop.MainWindow, report, fromLastRun: false))
                desktop.Shutdown();
        }
        catch (System.Exception shown)
        {
            // The error window itself failed: keep the report for the next start
            ErrorReport.From(shown, "fatal").SaveForNextStart();
        }
        finally { _showingError = false; }
    }
}
