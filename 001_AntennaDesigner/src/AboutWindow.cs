using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>Help > About: the logo, the program's name, its version and its maker.</summary>
public sealed class AboutWindow : Window
{
    /// <summary>The program's version, as the build stamps it (the source revision after '+' is left off).</summary>
    public static string Version { get; } =
        (typeof(AboutWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AboutWindow).Assembly.GetName().Version?.ToString() ?? "").Split('+')[0];

    public AboutWindow()
    {
        DialogKit.Dialog(this, "About " + App.SuiteName, 420);
        CanResize = false;
        var panel = new StackPanel { Margin = new Thickness(24, 20) };
        // The logo is optional, as on the splash.
        if (DialogKit.Asset("rf-studio-logo.png") is { } logo)
            panel.Children.Add(new Image { Source = logo, Width = 300, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = App.SuiteName, FontSize = 18, FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "Version " + Version, Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "PCB Antenna Lab and SmithMatch · " + App.Brand,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, Padding = new Thickness(18, 3),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
    }
}
