using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>The colours of the status bar's icon.</summary>
internal static class StatusBrushes
{
    /// <summary>A simulation is running.</summary>
    public static readonly IBrush Run = new SolidColorBrush(Color.FromRgb(0x1E, 0x90, 0x3C));
}
