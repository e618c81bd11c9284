using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AntennaDesigner;

/// <summary>
/// Autocomplete popup for numeric expression textboxes: while typing an
/// identifier, offers matching variable names (with units); Tab or click
/// inserts the selected name. Nothing is inserted while merely
/// typing, so arbitrary formulas still work — suggestions only complete a
/// name already being spelled. Dotted paths keep suggesting after '.',
/// so deep names are reachable; a name that has dotted children is
/// inserted with a trailing '.' so completion carries on.
/// </summary>
public sealed class FormulaSuggest
{
    private const int MaxShown = 12;
    private readonly Popup _popup;
    private readonly ListBox _list;
    private readonly Func<IEnumerable<(string Name, string Unit)>> _names;
    private TextBox? _box;
    private int _tokenStart;
    private HashSet<string> _objects = new();

    public FormulaSuggest(Panel host, Func<IEnumerable<(string Name, string Unit)>> names)
    {
        _names = names;
        _popup = new Popup
        {
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = false,
            Focusable = false,
            Child = new Border
            {
                Child = _list = new ListBox { MaxHeight = 260, MinWidth = 180, Focusable = false, FontSize = 13 },
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Background = Brushes.White
            }
        };
        if (host is DockPanel) DockPanel.SetDock(_popup, Dock.Top);
        // Inserting first leaves the host's last child unchanged, which a DockPanel fills.
        host.Children.Insert(0, _popup);
        // press (not click) so the choice is accepted before the click completes
        _list.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, e) =>
        {
            // The tunnel press arrives before the ListBox changes its selection, so the item under
            // the pointer is selected here first.
            if (e.Source is Visual v && v.FindAncestorOfType<ListBoxItem>(true) is { } item) _list.SelectedItem = item;
            e.Handled = true;
            Accept();
        }, RoutingStrategies.Tunnel, true);
        _list.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (_, e) =>
        {
            if (e.Source is Visual v && v.FindAncestorOfType<ListBoxItem>(true) is { } item
                && !ReferenceEquals(_list.SelectedItem, item)) _list.SelectedItem = item;
        }, RoutingStrategies.Tunnel, true);
    }

    public void Attach(TextBox box)
    {
        Detach();
        _box = box;
        box.TextChanged += OnTextChanged;
        // Tunnel routing sees Up, Down and Tab before the textbox uses them for caret movement or
        // focus change.
        box.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        box.LostFocus += OnLostFocus;
        box.DetachedFromVisualTree += OnDetached;
    }

    private void Detach()
    {
        if (_box is null) return;
        _box.TextChanged -= OnTextChanged;
        _box.RemoveHandler(Avalonia.Input.InputElement.KeyDownEvent, OnKeyDown);
        _box.LostFocus -= OnLostFocus;
        _box.DetachedFromVisualTree -= OnDetached;
        _box = null;
        Close();
    }

    // the textbox may leave the visual tree while still focused, so no
    // LostFocus fires; unhook it and close the popup then
    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => Detach();

    // a short defer lets focus settle before deciding the popup is out of the way
    private void OnLostFocus(object? sender, RoutedEventArgs e) =>
        DispatcherTimer.RunOnce(() => { if (_box is not null && !_box.IsFocused) Close(); },
            TimeSpan.FromMilliseconds(200));

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_box is null) return;
        var text = _box.Text ?? "";
        var caret = Math.Clamp(_box.CaretIndex, 0, text.Length);
        // identifier run ending at the caret (dots included, for teeth.pitch)
        var start = caret;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '.' or '_'))
            start--;
        while (start < caret && !char.IsLetter(text[start]) && text[start] != '_') start++;
        var token = text[start..caret];
        if (token.Length == 0) { Close(); return; }

        // DistinctBy keeps the first entry for each name, so that entry's unit is the one shown.
        var all = _names().DistinctBy(n => n.Name).ToList();
        List<(string Name, string Unit, string Trail)> items;
        // The last dot splits the object prefix from the field being typed. For "teeth.pi" obj is
        // "teeth." and the row shows only the trail "pitch".
        var dot = token.LastIndexOf('.');
        if (dot < 0)
        {
            // A name typed exactly, with the same case, is not offered again. A differently cased
            // match still is.
            items = all.Where(n => !n.Name.Contains('.')
                && n.Name.StartsWith(token, StringComparison.OrdinalIgnoreCase)
                && !n.Name.Equals(token, StringComparison.Ordinal))
                .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
                .Select(n => (n.Name, n.Unit, n.Name)).ToList();
        }
        else
        {
            var obj = token[..(dot + 1)];
            items = all.Where(n => n.Name.StartsWith(obj, StringComparison.OrdinalIgnoreCase)
                && n.Name.StartsWith(token, StringComparison.OrdinalIgnoreCase)
                && !n.Name.Equals(token, StringComparison.Ordinal))
                .Select(n => (n.Name, n.Unit, Trail: n.Name[obj.Length..])).ToList();
        }
        // top-level names with dotted children are objects: accepting one
        // appends '.' so completion continues into its fields
        _objects = all.Where(n => !n.Name.Contains('.')
            && all.Any(f => f.Name.StartsWith(n.Name + ".", StringComparison.Ordinal)))
            .Select(n => n.Name).ToHashSet();

        if (items.Count == 0) { Close(); return; }

        // Accept replaces text from here to the current caret, so this is only recorded when the
        // list actually opens.
        _tokenStart = start;
        // keep the candidate list small; users narrow with more typing,
        // same as any typeahead
        _list.ItemsSource = items.Take(40).Select(m => new ListBoxItem
        {
            Content = new TextBlock
            {
                Inlines = new Avalonia.Controls.Documents.InlineCollection
                {
                    new Avalonia.Controls.Documents.Run(m.Trail),
                    new Avalonia.Controls.Documents.Run(m.Unit == "" ? "" : "   " + m.Unit)
                        { Foreground = Brushes.Gray, FontSize = 11.5 }
                }
            },
            Tag = m.Name,
            Padding = new Thickness(6, 2),
            Focusable = false
        }).ToList();
        _list.SelectedIndex = 0;
        _popup.PlacementTarget = _box;
        _popup.IsOpen = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_popup.IsOpen) return;
        var n = _list.ItemCount;
        switch (e.Key)
        {
            case Avalonia.Input.Key.Up:
                // The popup is only open with at least one item, so n is never zero and the index
                // wraps at both ends.
                _list.SelectedIndex = (_list.SelectedIndex - 1 + n) % n;
                break;
            case Avalonia.Input.Key.Down:
                _list.SelectedIndex = (_list.SelectedIndex + 1) % n;
                break;
            case Avalonia.Input.Key.Tab:
                Accept();
                break;
            case Avalonia.Input.Key.Escape:
                Close();
                break;
            // Enter is left unhandled, so the textbox still gets it, but nothing is inserted.
            case Avalonia.Input.Key.Enter:
                Close();
                return;
            default:
                return;
        }
        e.Handled = true;
    }

    private void Accept()
    {
        if (_box is null || _list.SelectedItem is not ListBoxItem { Tag: string name }) { Close(); return; }
        var text = _box.Text ?? "";
        var caret = Math.Clamp(_box.CaretIndex, 0, text.Length);
        // If the caret has moved left of the token start, the clamp keeps the slice valid.
        var start = Math.Clamp(_tokenStart, 0, caret);
        var inserted = _objects.Contains(name) ? name + "." : name;
        Close();
        _box.Text = text[..start] + inserted + text[caret..];
        _box.CaretIndex = start + inserted.Length;
        // setting Text re-ran the suggestions; close them, and reopen for an
        // object's fields
        Close();
        // The handler ignores its arguments and rereads the text and caret, which now sit just
        // after the inserted '.'.
        if (inserted.EndsWith('.')) OnTextChanged(null, null!);
        // give focus back to the textbox
        _box.Focus();
    }

    private void Close()
    {
        _popup.IsOpen = false;
        _list.ItemsSource = null;
    }
}
