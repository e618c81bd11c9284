using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AntennaDesigner;

/// <summary>Helpers shared by the dialogs.</summary>
internal static class DialogKit
{
    /// <summary>Asset bitmap by path (relative to assets\), or null if absent.</summary>
    public static Bitmap? Asset(string path)
    {
        // The path is resolved inside the SelroRen assembly's assets folder; a missing asset gives
        // null instead of an exception.
        Uri uri = new($"avares://SelroRen/assets/{path}");
        if (!AssetLoader.Exists(uri))
            return null;
        using Stream s = AssetLoader.Open(uri);
        return new Bitmap(s);
    }

    /// <summary>
    /// Null cannot mark "not loaded yet", since it also means "no icon", so _iconTried records that
    /// the lookup ran.
    /// </summary>
    private static WindowIcon? _icon;
    private static bool _iconTried;

    /// <summary>
    /// The program's window icon, from the embedded asset, loaded once.
    /// Null when no asset is embedded, in which case the dialogs simply have no icon.
    /// </summary>
    public static WindowIcon? AppIcon
    {
        get
        {
            if (!_iconTried)
            {
                // This is set before loading, so a missing asset is looked up only once, and a
                // failed load is not retried on later reads.
                _iconTried = true;
                Uri uri = new("avares://SelroRen/assets/lw-rf-studio.ico");
                if (AssetLoader.Exists(uri))
                {
                    using Stream s = AssetLoader.Open(uri);
                    _icon = new WindowIcon(s);
                }
            }
            return _icon;
        }
    }

    /// <summary>
    /// The window to own a modal dialog: the active window when there is one, otherwise the
    /// program's main window, otherwise any open window.
    /// </summary>
    public static Window? ActiveWindow
    {
        get
        {
            // Outside a classic desktop lifetime there are no windows to choose from, so the
            // result is null.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime lt)
                return lt.Windows.FirstOrDefault(w => w.IsActive)
                    ?? lt.MainWindow
                    ?? lt.Windows.FirstOrDefault();
            return null;
        }
    }

    /// <summary>A blue underlined text link that invokes <paramref name="click"/>.</summary>
    public static TextBlock Link(string text, Action click)
    {
        TextBlock t = new()
        {
            Text = text,
            Foreground = LinkBrush,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        t.PointerReleased += (_, e) =>
        {
            // Only a left-button release counts. Other buttons leave the event unhandled for the
            // parents.
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;
            // Marking the event handled keeps it from bubbling to the controls that contain the
            // link.
            e.Handled = true;
            click();
        };
        return t;
    }

    /// <summary>
    /// One brush instance is shared by every link.
    /// </summary>
    public static readonly IBrush LinkBrush = new SolidColorBrush(Color.FromRgb(0x06, 0x5F, 0xD4));

    /// <summary>
    /// The header sits above a thin grey rounded border around the content. The margin applies to
    /// the header and the border together.
    /// </summary>
    public static Control GroupBox(string header, Control content, Thickness margin)
    {
        StackPanel sp = new();
        sp.Children.Add(new TextBlock
        {
            Text = header,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(2, 0, 0, 2),
        });
        sp.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Child = content,
        });
        sp.Margin = margin;
        return sp;
    }

    /// <summary>The background of a floating card, such as the tour's.</summary>
    public static readonly IBrush PanelBrush = Brushes.White;

    /// <summary>The soft drop shadow under a floating card.</summary>
    public static readonly BoxShadows Shadow = BoxShadows.Parse("0 4 18 0 #48000000");

    /// <summary>Cancel button that closes the window with 'false'.</summary>
    public static Button CancelButton(Window w, string text, Thickness padding, Thickness margin)
    {
        Button b = new() { Content = text, IsCancel = true, Padding = padding, Margin = margin };
        // The window closes with false, which ShowDialog<bool> returns as the cancel result.
        b.Click += (_, _) => w.Close(false);
        return b;
    }

    /// <summary>Common modal-dialog setup: title, width, centred on the owner, auto-size height, own icon.</summary>
    public static void Dialog(Window w, string title, double width, bool sizeToHeight = true, bool resizable = true)
    {
        w.Title = title;
        w.Width = width;
        w.CanResize = resizable;
        // When this is false, the caller sets the height itself.
        if (sizeToHeight)
            w.SizeToContent = SizeToContent.Height;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The dialog is owned and centred on its owner, so it stays out of the taskbar.
        w.ShowInTaskbar = false;
        // This can be null, and then the dialog has no icon.
        w.Icon = AppIcon;
    }
}
