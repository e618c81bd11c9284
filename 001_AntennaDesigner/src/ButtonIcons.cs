using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

using Path = Avalonia.Controls.Shapes.Path;

namespace AntennaDesigner;

/// <summary>Small on-brand vector icons for buttons, matching the app logo's motifs: gold 4-point
/// sparkles, the violet-purple swirl, and a dark craftsman wand — all drawn as vector
/// paths so they scale crisply. Tool buttons pair one of these with a text label via <see cref="With"/>.</summary>
public static class ButtonIcons
{
    private static readonly IBrush Gold   = new SolidColorBrush(Color.FromRgb(232, 168, 16));
    private static readonly IBrush Violet = new SolidColorBrush(Color.FromRgb(123,  79, 214));
    private static readonly IBrush Dark   = new SolidColorBrush(Color.FromRgb( 51,  51,  51));

    /// <summary>A 4-point sparkle (concave star) path segment centered at (x, y) with outer radius r.</summary>
    private static string Star(double x, double y, double r)
    {
        double a = r * 0.28; // how sharply the inner points dip — small value = pointy four points like the logo stars
        // Invariant formatting keeps '.' as the decimal point, so Geometry.Parse reads coordinates
        // like 4.5 under any culture. Each call emits one closed figure ending in "Z ", so several
        // stars can be concatenated into one path string. With r = 4, a = 1.12.
        return FormattableString.Invariant($"M {x},{y - r} Q {x + a},{y - a} {x + r},{y} ") +
               FormattableString.Invariant($"Q {x + a},{y + a} {x},{y + r} Q {x - a},{y + a} {x - r},{y} ") +
               FormattableString.Invariant($"Q {x - a},{y - a} {x},{y - r} Z ");
    }

    /// <summary>Craftsman wand with sparkles at the tip — icon for Auto-tune.</summary>
    public static Control Wand()
    {
        // A Canvas does not size itself to its children, so the 16x16 size sets the icon's layout
        // size. All shapes are placed to stay within it.
        var c = new Canvas { Width = 16, Height = 16 };
        // Handle (dark, diagonal) running into the white tip.
        c.Children.Add(new Line { StartPoint = new Point(2, 14), EndPoint = new Point(10, 6),
                                  Stroke = Dark, StrokeThickness = 2.4, StrokeLineCap = PenLineCap.Round });
        // The white tip is added after the handle so it draws on top, and it is thinner so dark
        // edges stay visible around it.
        c.Children.Add(new Line { StartPoint = new Point(8.6, 7.4), EndPoint = new Point(10, 6),
                                  Stroke = Brushes.White, StrokeThickness = 1.4, StrokeLineCap = PenLineCap.Round });
        // Three sparkles at the tip, like the wand logo.
        c.Children.Add(new Path { Data = Geometry.Parse(Star(12, 4, 4) + Star(5, 3.5, 2) + Star(14.2, 11, 1.8)), Fill = Gold });
        return c;
    }

    /// <summary>Sparkle motif in the app's violet — icon for the assistant actions.
    /// Optional <paramref name="fill"/> lets a caller tint it to the surrounding button text
    /// instead of the brand violet.</summary>
    public static Control Ai(IBrush? fill = null)
    {
        var c = new Canvas { Width = 16, Height = 16 };
        // The largest star spans x 0–13 and y 2.5–15.5, inside the 16x16 box.
        c.Children.Add(new Path { Data = Geometry.Parse(Star(6.5, 9, 6.5) + Star(13, 3.5, 3) + Star(13.5, 13, 2.2)),
                                  Fill = fill ?? Violet });
        return c;
    }

    /// <summary>Green "approved" badge — a filled green circle with a white checkmark, for things
    /// passing their rating threshold.</summary>
    public static Control Check()
    {
        var c = new Canvas { Width = 16, Height = 16 };
        c.Children.Add(new Ellipse { Width = 15, Height = 15, Fill = new SolidColorBrush(Color.FromRgb(46, 158, 68)) });
        c.Children.Add(new Path { Data = Geometry.Parse("M 4,7.8 L 6.6,10.4 L 11.2,5.2"),
                                  Stroke = Brushes.White, StrokeThickness = 1.8, StrokeLineCap = PenLineCap.Round });
        return c;
    }

    /// <summary>Combine an icon with a text label into a single nicely spaced, vertically centered
    /// horizontal control, for use as a tool button's Content.</summary>
    public static Control With(Control icon, string text)
    {
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        icon.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // Pass a new icon on each call, because a control can only belong to one parent panel.
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        return panel;
    }
}
