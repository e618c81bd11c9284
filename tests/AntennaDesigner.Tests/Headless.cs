using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.LogicalTree;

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

/// <summary>One headless session for all tests; each test body runs on its UI thread.</summary>
public static class Ui
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    public static void Run(Action body) => Session.Dispatch(body, CancellationToken.None).GetAwaiter().GetResult();

    public static T Run<T>(Func<T> body) => Session.Dispatch(body, CancellationToken.None).GetAwaiter().GetResult();

    public static void Run(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Lets the UI thread run until the condition holds (at most the given seconds).</summary>
    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var t = 0; !done(); t += 20)
        {
            Assert.True(t < seconds * 1000, "timed out");
            await Task.Delay(20);
        }
    }
}

public static class Find
{
    /// <summary>The first control of type T under root (logical tree) that matches.</summary>
    public static T First<T>(this Avalonia.LogicalTree.ILogical root, Func<T, bool>? match = null) where T : class
        => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<T>().First(c => match?.Invoke(c) ?? true);

    /// <summary>Clicks the button whose caption is text.</summary>
    public static void Click(this Avalonia.LogicalTree.ILogical root, string text)
        => root.First<Avalonia.Controls.Button>(b => b.Content as string == text)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
}
