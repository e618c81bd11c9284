using System.IO.Pipes;
using Avalonia;

namespace AntennaAgentApp;

internal static class Program
{
    /// <summary>The name of the single-instance mutex and, with ".Show", of App's show event.</summary>
    public const string InstanceName = "RenlaTix.Agent";

    /// <summary>
    /// One agent per user: a second launch raises the running one's window when it has '--show'
    /// (the desktop shortcut) and otherwise ('--hidden', the autostart) ends quietly.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        using var instance = new Mutex(true, "Local\\" + InstanceName, out bool first);
        if (!first)
        {
            if (args.Contains("--show"))
            {
                // Named events exist on Windows only; elsewhere App listens on a pipe of the same name.
                if (OperatingSystem.IsWindows()) EventWaitHandle.OpenExisting(App.ShowEventName).Set();
                else using (var pipe = new NamedPipeClientStream(App.ShowEventName)) pipe.Connect(5000);
            }
            return;
        }
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace().StartWithClassicDesktopLifetime(args);
    }
}
