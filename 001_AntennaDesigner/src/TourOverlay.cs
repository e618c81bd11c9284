/*
 * Shows a step-by-step guided tour over the window. A semi-transparent layer dims everything
 * except a highlighted target, and a card beside it carries the step's title, text and buttons.
 * Start focuses the overlay and calls Go(0). Go and the keyboard handler move _index, run the
 * step's Prepare hook, fill in the card and then call Place, which computes the hole and the card
 * position. Place also reruns on every resize once a step is showing. Closing, whether by Skip,
 * Close, Escape or Next on the last step, is left entirely to the _finish callback.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AntennaDesigner;

/// <summary>
/// Guided tour: a dim overlay over the whole window with a hole cut around the highlighted
/// element, plus a callout card. Keyboard: Enter/Space/Right next, Left back, Esc
/// close. Steps whose element does not exist simply get no
/// hole (centred card).
/// </summary>
public sealed partial class TourOverlay : Grid
{
    private readonly IReadOnlyList<TourStep> _steps;
    private readonly Action _finish;
    private readonly Action? _startTemplate;
    private readonly Dim _dim;
    private readonly Border _card;
    private readonly TextBlock _title, _text, _count;
    private readonly Button _next, _back, _skip, _template;
    /// <summary>
    /// -1 means no step has been shown yet; Place and the SizeChanged handler both do nothing while
    /// it stays negative.
    /// </summary>
    private int _index = -1;

    public TourOverlay(IReadOnlyList<TourStep> steps, Action finish, Action? startTemplate)
    {
        _steps = steps;
        _finish = finish;
        _startTemplate = startTemplate;
        // Without focus the KeyDown handler below would never receive the arrow, Enter or Escape
        // keys.
        Focusable = true;
        // Keeps the overlay drawn above sibling content in the same parent panel.
        ZIndex = 100;

        _dim = new Dim();
        Children.Add(_dim);

        _title = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _text = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        _count = new TextBlock { FontSize = 11, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };

        _next = new Button { Content = "Next" };
        _next.Classes.Add("accent");
        // Go ignores out-of-range indexes, so Next and Back never run past either end of _steps.
        _next.Click += async (_, _) => await Go(_index + 1);
        _back = new Button { Content = "Back", Margin = new Thickness(8, 0, 0, 0) };
        _back.Click += async (_, _) => await Go(_index - 1);
        _skip = new Button { Content = "Skip the tour", Margin = new Thickness(8, 0, 0, 0) };
        _skip.Click += (_, _) => _finish();
        _template = new Button
        {
            Content = "Start from a template...",
            Margin = new Thickness(8, 0, 0, 0),
            IsVisible = false
        };
        // _finish runs first so the tour is torn down before the template flow starts.
        _template.Click += (_, _) =>
        {
            _finish();
            _startTemplate?.Invoke();
        };

        _card = new Border
        {
            Padding = new Thickness(16),
            Width = 340,
            // Place sets the card's place as its margin from the top left, at its own height.
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(5),
            Background = DialogKit.PanelBrush,
            BorderBrush = new SolidColorBrush(Color.FromRgb(79, 163, 255), 1),
            BorderThickness = new Thickness(1),
            BoxShadow = DialogKit.Shadow,
            Child = new StackPanel
            {
                Children =
                {
                    _title,
                    _text,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Margin = new Thickness(0, 14, 0, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 0,
                                Children = { _count }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                [Grid.ColumnProperty] = 1,
                                Children = { _back, _next, _template, _skip }
                            }
                        }
                    }
                }
            }
        };
        Children.Add(_card);

        KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _finish();
                e.Handled = true;
            }
            else if (e.Key == Key.Return || e.Key == Key.Space || e.Key == Key.Right)
            {
                // On the last step, Enter, Space and Right close the tour instead of advancing,
                // since _next is hidden there.
                if (_index < _steps.Count - 1)
                    await Go(_index + 1);
                else
                    _finish();
                e.Handled = true;
            }
            else if (e.Key == Key.Left)
            {
                // At step 0 this asks for index -1, which Go rejects, so Left does nothing.
                await Go(_index - 1);
                e.Handled = true;
            }
        };

        SizeChanged += async (_, _) =>
        {
            if (_index >= 0)
                await Place();
        };
    }

    public async Task Start()
    {
        Focus();
        await Go(0);
    }

    private async Task Go(int index)
    {
        if (index < 0 || index >= _steps.Count)
            return;
        _index = index;
        var step = _steps[index];
        // Prepare runs before the wait below so that anything it reveals, such as a tab, is laid
        // out before Place measures the target.
        step.Prepare?.Invoke();
        _title.Text = step.Title;
        _text.Text = step.Text;
        _count.Text = $"{index + 1} of {_steps.Count}";
        _back.IsEnabled = index > 0;
        _next.IsVisible = !step.Last;
        _template.IsVisible = step.Last && _startTemplate != null;
        _skip.Content = step.Last ? "Close" : "Skip the tour";
        // Waits for a render-priority dispatcher pass, then a short delay, so the target's Bounds
        // and TranslatePoint reflect the new layout.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        await Task.Delay(60); // let a just-opened tab lay out
        await Place();
        Focus();
    }

    /// <summary>Cut a hole around the target element and put the card next to it (on whichever
    /// side has room, clamped inside the window).</summary>
    private async Task Place()
    {
        if (_index < 0) return;
        var step = _steps[_index];
        Rect? hole = null;
        var target = step.Target?.Invoke();
        if (target != null && target.IsVisible)
        {
            Point p;
            // TranslatePoint gives null when the target and the overlay share no visual tree; the
            // step then shows a centred card with no hole.
            if (target.TranslatePoint(new Point(0, 0), this) is { } pt)
            {
                p = pt;
                // A zero-width target has not been laid out yet, so no hole is cut for it.
                if (target.Bounds.Width > 0)
                {
                    hole = new Rect(p, target.Bounds.Size).Inflate(4);
                    // Clipping to the overlay's own bounds keeps the 4-px-inflated hole from
                    // spilling past the window edges.
                    hole = hole.Value.Intersect(new Rect(Bounds.Size));
                }
            }
        }
        _dim.Hole = hole;
        _dim.InvalidateVisual();
        // The card is measured and a render pass is awaited so that its height reflects the new
        // step text. The larger of DesiredSize, less the margin it includes, and Bounds is used.
        _card.Measure(Bounds.Size);
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        var cw = _card.Width;
        // DesiredSize includes the card's top margin, so Margin.Top is subtracted to recover the
        // card's own height before comparing with the last arranged height.
        var ch = System.Math.Max(_card.DesiredSize.Height - _card.Margin.Top, _card.Bounds.Height);
        var w = Bounds.Width;
        var h = Bounds.Height;
        const double map = 14;
        double left, top;
        if (hole is { } r)
        {
            var againRight = w - r.Right;
            var againLeft = r.X;
            var againBelow = h - r.Bottom;
            var againAbove = r.Y;
            // The right side wins only if the card fits there and that side has at least as much
            // room as the left. Example: w=1000, hole X=600 and Right=700, cw=340. The right has
            // 300 < 354, but the left has 600 ≥ 354, so left = 600-14-340 = 246.
            if (againRight >= cw + map && againRight >= againLeft)
            {
                left = r.Right + map;
                // The Max guards Clamp against a maximum below its minimum. With h=200 and ch=250,
                // h-ch-map is -64, so the range becomes 14..14 and top is 14.
                top = System.Math.Clamp(r.Y, map, System.Math.Max(map, h - ch - map));
            }
            else if (againLeft >= cw + map)
            {
                left = r.X - map - cw;
                top = System.Math.Clamp(r.Y, map, System.Math.Max(map, h - ch - map));
            }
            else if (againBelow >= ch + map)
            {
                left = System.Math.Clamp(r.X, map, System.Math.Max(map, w - cw - map));
                top = r.Bottom + map;
            }
            else if (againAbove >= ch + map)
            {
                left = System.Math.Clamp(r.X, map, System.Math.Max(map, w - cw - map));
                top = r.Y - map - ch;
            }
            else
            {
                // When no side has room, the card goes to the bottom-right corner and may overlap
                // the hole.
                left = System.Math.Max(map, w - cw - map);
                top = System.Math.Max(map, h - ch - map);
            }
        }
        else
        {
            // With no hole the card is centred. A window smaller than the card gives negative
            // values here, which the next line clamps to 0.
            left = (w - cw) / 2;
            top = (h - ch) / 2;
        }
        _card.Margin = new Thickness(System.Math.Max(0, left), System.Math.Max(0, top), 0, 0);
    }

    /// <summary>Full-window dim with a transparent hole around the highlighted element.</summary>
    private sealed class Dim : Control
    {
        /// <summary>
        /// Null means the whole surface is dimmed with no cut-out.
        /// </summary>
        public Rect? Hole { get; set; }

        public override void Render(DrawingContext context)
        {
            var full = new Rect(Bounds.Size);
            var brush = new SolidColorBrush(Color.FromArgb(168, 16, 20, 32));
            if (Hole is not { } hole)
            {
                context.DrawRectangle(brush, null, full);
                return;
            }
            // With the EvenOdd rule the hole rectangle lies inside the full one and is covered
            // twice, so it is left unfilled.
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(new RectangleGeometry(full));
            group.Children.Add(new RectangleGeometry(hole, 4, 4));
            context.DrawGeometry(brush, null, group);
            // Bright ring around the hole.
            context.DrawRectangle(null,
                new Pen(new SolidColorBrush(Color.FromRgb(79, 163, 255), 1), 2.5),
                hole, 4, 4);
        }
    }
}
