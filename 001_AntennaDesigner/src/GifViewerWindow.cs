using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AntennaDesigner;

/// <summary>Plays a GIF just written, from its frames, with the file's path. The window owns the frames and disposes them when it closes.</summary>
public sealed class GifViewerWindow : Window
{
    public GifViewerWindow(List<Bitmap> frames, int delayMs, string path)
    {
        DialogKit.Dialog(this, "GIF - " + Path.GetFileName(path), 640, sizeToHeight: false);
        Height = 560;
        var image = new Image { Source = frames.FirstOrDefault(), Stretch = Stretch.Uniform };
        var folder = new Button { Content = "Open folder", Padding = new Thickness(14, 3) };
        folder.Click += (_, _) => ObnoTec.Dialogs.OpenPath(Path.GetDirectoryName(path) ?? path);
        var close = new Button { Content = "Close", IsCancel = true, Padding = new Thickness(18, 3), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { folder, close } };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(new TextBlock { Text = path, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel { Margin = new Thickness(12), Children = { footer, image } };

        int shown = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(10, delayMs)) };
        timer.Tick += (_, _) => image.Source = frames[shown = (shown + 1) % frames.Count];
        if (frames.Count > 1) timer.Start();
        Closed += (_, _) =>
        {
            timer.Stop();
            image.Source = null;
            foreach (var f in frames) f.Dispose();
        };
    }
}
