/*
 * Builds the program's message boxes in code and wraps Avalonia's file and folder pickers,
 * clipboard and shell start. Show puts together a window with a row of buttons, an optional
 * coloured glyph and selectable text. The clicked button is stored in a captured local variable,
 * and Show returns it once the window closes. The open and save pickers share two helpers: Filter
 * turns a pipe-separated string into picker file types, and Folder resolves a starting folder only
 * when it exists. Each picker result is reduced to local file system paths.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ObnoTec;

/// <summary>
/// The program's message boxes, file and folder pickers, clipboard and shell opening. Filters are
/// written as "Description|*.a;*.b|All files|*.*".
/// </summary>
internal static class Dialogs
{
    /// <summary>The title a message box takes when it is given none.</summary>
    public static string DefaultTitle { get; set; } = "";

    /// <summary>
    /// A message with the given buttons, modal over <paramref name="owner"/> when it is shown.
    /// Closing the box without a button gives <see cref="MsgResult.None"/>.
    /// </summary>
    public static async Task<MsgResult> Show(Window? owner, string message, string title,
        MsgButtons buttons = MsgButtons.OK, MsgIcon icon = MsgIcon.None, string yesText = "Yes", string noText = "No")
    {
        var box = new Window();
        AntennaDesigner.DialogKit.Dialog(box, string.IsNullOrEmpty(title) ? DefaultTitle : title, 440, resizable: false);
        // A box without an owner stands on its own: centred on the screen, with a taskbar entry.
        if (owner is null)
            (box.ShowInTaskbar, box.WindowStartupLocation) = (true, WindowStartupLocation.CenterScreen);
        // Starts as None, so closing the box from its title bar, where no click handler runs,
        // returns None.
        var result = MsgResult.None;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        void Add(string text, MsgResult value, bool isDefault = false, bool isCancel = false)
        {
            var b = new Button { Content = text, MinWidth = 80, IsDefault = isDefault, IsCancel = isCancel, HorizontalContentAlignment = HorizontalAlignment.Center };
            // The handler writes the captured result before closing, so the value is in place when
            // Show resumes after the await.
            b.Click += (_, _) => { result = value; box.Close(); };
            row.Children.Add(b);
        }
        switch (buttons)
        {
            case MsgButtons.OK:
                // A lone OK button is both default and cancel, so Enter and Escape both answer OK.
                Add("OK", MsgResult.OK, true, true);
                break;
            case MsgButtons.OKCancel:
                Add("OK", MsgResult.OK, true);
                Add("Cancel", MsgResult.Cancel, isCancel: true);
                break;
            case MsgButtons.YesNo:
                Add(yesText, MsgResult.Yes, true);
                // No button here is marked as cancel, so Escape answers nothing; only closing the
                // window gives None.
                Add(noText, MsgResult.No);
                break;
            case MsgButtons.YesNoCancel:
                Add(yesText, MsgResult.Yes, true);
                Add(noText, MsgResult.No);
                Add("Cancel", MsgResult.Cancel, isCancel: true);
                break;
        }

        var body = new DockPanel { Margin = new Thickness(16) };
        // The row is added first so it claims the bottom edge; the message, added last, fills the
        // space that remains.
        DockPanel.SetDock(row, Dock.Bottom);
        row.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(row);
        if (icon != MsgIcon.None)
        {
            // Information and any other icon value fall to the last arm and get the blue
            // information glyph.
            var (glyph, colour) = icon switch
            {
                MsgIcon.Warning => ("⚠", Color.FromRgb(0xD9, 0x8C, 0x00)),
                MsgIcon.Error => ("✖", Color.FromRgb(0xC4, 0x2B, 0x1C)),
                MsgIcon.Question => ("?", Color.FromRgb(0x06, 0x5F, 0xD4)),
                _ => ("ℹ", Color.FromRgb(0x06, 0x5F, 0xD4)),
            };
            var mark = new TextBlock { Text = glyph, FontSize = 26, Foreground = new SolidColorBrush(colour), Margin = new Thickness(0, 0, 14, 0) };
            DockPanel.SetDock(mark, Dock.Left);
            body.Children.Add(mark);
        }
        body.Children.Add(new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        box.Content = body;

        // An owner that is null or not visible is not used; the box then shows on its own, and
        // Show waits for it to close.
        if (owner is { IsVisible: true })
            await box.ShowDialog(owner);
        else
            await ShowModal(box);
        return result;
    }

    /// <summary>One file to open, or null when the picker is cancelled.</summary>
    public static async Task<string?> OpenFile(Window owner, string title, string filter, string? initialDir = null)
        => (await Pick(owner, title, filter, false, initialDir)).FirstOrDefault();

    /// <summary>Files to open, none when cancelled; <paramref name="multiple"/> allows several files.</summary>
    public static async Task<string[]> OpenFiles(Window owner, string title, string filter, bool multiple = true)
        => await Pick(owner, title, filter, multiple, null);

    public static async Task<string?> SaveFile(Window owner, string title, string filter, string defaultName, string? initialDir = null)
    {
        var storage = owner.StorageProvider;
        var types = Filter(filter);
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = defaultName,
            FileTypeChoices = types,
            DefaultExtension = Path.GetExtension(defaultName).TrimStart('.') is { Length: > 0 } ext ? ext : null,
            ShowOverwritePrompt = true,
            SuggestedStartLocation = await Folder(storage, initialDir),
        });
        // A chosen item with no local path gives null, the same as a cancelled picker.
        return file?.TryGetLocalPath();
    }

    public static async Task<string?> PickFolder(Window owner, string title, string? initialDir = null)
    {
        var storage = owner.StorageProvider;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = await Folder(storage, initialDir),
        });
        // Only the first folder is returned, even if the provider returns more than one.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>Puts text on the clipboard; throws InvalidOperationException where there is none.</summary>
    public static Task CopyText(Window owner, string text)
        => (owner.Clipboard ?? throw new InvalidOperationException("The clipboard cannot be reached.")).SetTextAsync(text);

    /// <summary>The clipboard's text, or null when it holds none.</summary>
    public static async Task<string?> PasteText(Window owner)
        => owner.Clipboard is { } clipboard ? await clipboard.TryGetTextAsync() : null;

    /// <summary>Opens a file, folder or web address with the system's handler; false when that fails.</summary>
    public static bool OpenPath(string pathOrUrl)
    {
        try
        {
            // The shell picks the handler. The Process object is disposed at once without waiting,
            // so true means only that the start did not throw.
            using var process = Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException or FileNotFoundException)
        {
            // Only these four exception types turn into false; any other exception propagates to
            // the caller.
            return false;
        }
    }

    /// <summary>Shows a window without an owner and waits until it closes.</summary>
    public static Task ShowModal(Window window)
    {
        var closed = new TaskCompletionSource();
        // Subscribed before Show so a close is never missed; TrySetResult ignores any later Closed
        // event.
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }

    private static async Task<string[]> Pick(Window owner, string title, string filter, bool multiple, string? initialDir)
    {
        var storage = owner.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter = Filter(filter),
            SuggestedStartLocation = await Folder(storage, initialDir),
        });
        // Items without a local path are dropped, so the array can be shorter than the selection.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToArray();
    }

    /// <summary>
    /// A null, empty or missing directory gives null, and the picker then opens at its own default.
    /// </summary>
    private static async Task<IStorageFolder?> Folder(IStorageProvider storage, string? dir)
        => string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? null : await storage.TryGetFolderFromPathAsync(dir);

    /// <summary>"Text|*.txt;*.csv|All|*.*" as picker file types.</summary>
    internal static List<FilePickerFileType> Filter(string filter)
    {
        var parts = filter.Split('|');
        var types = new List<FilePickerFileType>();
        // Reads description and pattern pairs. "Text|*.txt;*.csv|All|*.*" splits into 4 parts, so
        // i = 0 and 2 give two types. A trailing unpaired piece, as in "A|*.a|B", is ignored, and
        // an empty filter gives no types. Patterns are trimmed, and empty entries are dropped.
        for (var i = 0; i + 1 < parts.Length; i += 2)
            types.Add(new FilePickerFileType(parts[i]) { Patterns = parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) });
        return types;
    }
}
