using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace AntennaCore.Tests;

/// <summary>One headless session for all tests, of the app the test project names with [assembly: AvaloniaTestApplication]; each test body runs on its UI thread.
/// The designer's and the agent's test projects compile this file.</summary>
public static class Ui
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Ui).Assembly);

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
    public static T First<T>(this ILogical root, Func<T, bool>? match = null) where T : class
        => root.GetLogicalDescendants().OfType<T>().First(c => match?.Invoke(c) ?? true);

    /// <summary>Clicks the button whose caption is text.</summary>
    public static void Click(this ILogical root, string text)
        => root.First<Button>(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
