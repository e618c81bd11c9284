using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>The look the tool windows share: the program's icon, the window surface and the divider lines, from the theme.</summary>
internal static class StudioShell
{
    public static WindowIcon? AppIcon() => DialogKit.AppIcon;

    public static IBrush Surface() => Themed("SystemControlBackgroundAltHighBrush", Brushes.White);

    public static IBrush Border() => Themed("SystemControlForegroundBaseLowBrush", Brushes.LightGray);

    private static IBrush Themed(string key, IBrush fallback)
        => Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : fallback;
}
