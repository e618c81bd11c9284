/*
 * Starts the Avalonia desktop app with App, platform detection, the Inter font and trace logging
 * of warnings and above.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;

namespace AntennaDesigner;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
