/*
 * Registers TestApp as the application for the Avalonia headless tests and loads the Fluent and
 * DataGrid themes. Drawing goes through Skia rather than headless drawing, so snapshots and saved
 * pictures contain real pixels.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(AntennaDesigner.Tests.TestApp))]

namespace AntennaDesigner.Tests;

/// <summary>The designer's themes on the headless platform, drawn with Skia so pictures have pixels.</summary>
public sealed class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://SelroRen/")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia().WithInterFont().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
