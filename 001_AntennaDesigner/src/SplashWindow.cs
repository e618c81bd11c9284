using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AntennaDesigner;

/// <summary>
/// A small borderless window shown the instant the app launches, before the main window exists, so
/// there is always something on screen while Program.Main does its work. Purely cosmetic, nothing
/// user facing hangs off it: Program.Main opens it, does its work on the UI thread, then closes it
/// right before showing the main window.
/// </summary>
public sealed class SplashWindow : Window
{
    public SplashWindow()
    {
        // No system frame. The Border set below draws the edge instead.
        SystemDecorations = WindowDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        // Keeps the splash above other windows while startup runs.
        Topmost = true;
        Width = 460;
        // The width is fixed and the height follows the content, so the splash is shorter when the
        // logo is missing.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        Icon = DialogKit.AppIcon;

        var panel = new StackPanel { Margin = new Thickness(34, 30, 34, 26) };

        var logo = DialogKit.Asset("rf-studio-logo.png");
        // The logo is optional; when the asset is not found the splash shows without it.
        if (logo is not null)
            panel.Children.Add(new Image { Source = logo, Width = 330, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new(0, 0, 0, 14) });

        panel.Children.Add(new TextBlock { Text = "Version " + AboutWindow.Version, HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brushes.Gray });
        panel.Children.Add(new TextBlock { Text = "Welcome. Starting up, this takes a few seconds...", FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 18, 0, 12) });
        // Indeterminate, because startup reports no progress to show.
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6, MinHeight = 6, BorderThickness = new(0) });
        panel.Children.Add(new TextBlock { Text = "Made by RF engineers for RF engineers  ·  Example Labs", FontSize = 11,
            Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 14, 0, 0) });

        // A plain edge around the window, so a bright splash is plainly its own window and not just a
        // white box floating on a white screen.
        Content = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0xB0, 0xB8, 0xC4), 1), BorderThickness = new(1), Child = panel };
    }

    /// <summary>Build, show, and get it onto the screen now. Callers are on the UI thread.</summary>
    public static SplashWindow ShowNow()
    {
        var w = new SplashWindow();
        w.Show();
        // Show only queues the paint. Without running the render jobs here, nothing would appear
        // until the startup work on the UI thread had finished.
        Dispatcher.UIThread.RunJobs(DispatcherPriority.Render);   // actually paint it before the UI goes busy
        return w;
    }
}
