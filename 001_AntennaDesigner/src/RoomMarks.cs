using Avalonia;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>The ring and label a picked place in a room is drawn with: the lens, the listening point.</summary>
internal static class RoomMarks
{
    public static void Draw(DrawingContext dc, Point at, string text)
    {
        // The wide white ring goes first and the thin black one on top, so the mark is black edged
        // in white.
        dc.DrawEllipse(null, new Pen(Brushes.White, 3), at, 6, 6);
        dc.DrawEllipse(null, new Pen(Brushes.Black, 1.5), at, 6, 6);
        var tf = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI, Inter, sans-serif", FontStyle.Normal, FontWeight.SemiBold), 13, Brushes.Black);
        // The label sits above and to the right of the point, clear of the 6-unit ring.
        var box = new Rect(at.X + 9, at.Y - tf.Height - 6, tf.Width + 8, tf.Height + 4);
        dc.DrawRectangle(new SolidColorBrush(Colors.White, .9), new Pen(Brushes.Black, 1), box, 3, 3);
        dc.DrawText(tf, new Point(box.X + 4, box.Y + 2));
    }
}
