/*
 * Builds a fixed-size dialog that announces a newer release, showing the latest and installed
 * versions, optional release notes and a check box to skip that version. Download tries to open
 * the download page, and if that fails, it shows a message with the address instead; in both cases
 * the window then closes. SkipThisVersion exposes the check box state to whoever showed the
 * dialog.
 */
using AntennaCore.Licensing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>A new release, with what changed and the way to get it.</summary>
public sealed class NewVersionWindow : Window
{
    /// <summary>The release download page.</summary>
    public const string DownloadPage = "https://vendor.example/#download";

    private readonly CheckBox _skip;

    /// <summary>
    /// Only a checked box counts; unchecked or indeterminate gives false.
    /// </summary>
    public bool SkipThisVersion => _skip.IsChecked == true;

    public NewVersionWindow(string latest, string notes)
    {
        DialogKit.Dialog(this, "SelroRen - new version", 440);
        CanResize = false;

        var download = new Button
        {
            Content = "Download",
            IsDefault = true,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(22, 5),
        };
        download.Click += async (_, _) =>
        {
            // If the page cannot be opened, the address is shown so the user can open it by hand.
            if (!ObnoTec.Dialogs.OpenPath(DownloadPage))
                await ObnoTec.Dialogs.Show(this, $"Open {DownloadPage} to download it.",
                    Title, ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Info);
            Close();
        };
        var later = DialogKit.CancelButton(this, "Later", new Thickness(18, 5), new Thickness(8, 0, 0, 0));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
            Children = { download, later },
        };
        _skip = new CheckBox
        {
            Content = "Do not remind me of this version",
            Margin = new Thickness(0, 12, 0, 0),
        };

        var body = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock
                {
                    Text = "A new version is released",
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 0, 0, 8),
                },
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = $"SelroRen {latest} is available. You are using " +
                           $"{Online.Version}. Download the new installer from " +
                           "vendor.example and run it: it replaces this version and keeps " +
                           "your licence and your projects.",
                },
            },
        };
        // Notes that are empty or only whitespace add no section; otherwise they are shown trimmed
        // in a read-only box that scrolls once it reaches 220 pixels.
        if (notes.Trim().Length > 0)
        {
            body.Children.Add(new TextBlock { Text = "What is new", FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 12, 0, 4) });
            var list = new TextBox
            {
                Text = notes.Trim(),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 220,
                Padding = new Thickness(6),
                Background = Brushes.WhiteSmoke,
            };
            ScrollViewer.SetVerticalScrollBarVisibility(list, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
            body.Children.Add(list);
        }
        // The check box and buttons are added after the optional notes, so they always end the
        // dialog.
        body.Children.Add(_skip);
        body.Children.Add(buttons);
        Content = body;
    }
}
