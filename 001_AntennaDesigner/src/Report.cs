using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AntennaDesigner;

/// <summary>
/// One titled page of a report.
/// </summary>
public sealed record ReportPage(string Title, Bitmap Image);

/// <summary>
/// Report pages for printing and PDF export: each page is laid out on white A4
/// paper, rasterised and handed on as JPEG.
/// </summary>
public static class Report
{
    // A4 at 96 dpi (210 × 297 mm); 48 px margins.
    public const double PageWidth = 793.7, PageHeight = 1122.5, Margin = 48;

    // Room left for the picture once the margins, the title and the page
    // number are taken.
    public const double ContentHeight = 946.5, ContentWidth = 697.7;

    // Pages are rasterised at this resolution for printing and PDF.
    const double PdfDpi = 150;

    /// <summary>
    /// Paint a live control into a bitmap.
    /// </summary>
    public static Bitmap Snapshot(Control element, double scale = 2) =>
        ObnoTec.Pictures.Snapshot(element, scale);

    /// <summary>
    /// Paint a control that is not (or need not be) displayed.
    /// </summary>
    public static Bitmap Offscreen(Control element, double width) =>
        ObnoTec.Pictures.Offscreen(element, width);

    /// <summary>
    /// Cut a bitmap taller than the content area into page-sized strips.
    /// <para/>
    /// Each cut is pulled up to the last blank row within the lower third of
    /// the page, keeping the full pitch if there is none, so a page ends in a
    /// gap rather than through a figure or a table row.
    /// </summary>
    public static List<Bitmap> SplitPages(Bitmap tall)
    {
        var w = tall.PixelSize.Width;
        var h = tall.PixelSize.Height;
        // Source pixel rows that fill one content area once the image is scaled to ContentWidth.
        // For example, w = 1396 gives 946.5 × 1396 / 697.7 ≈ 1893 rows per page.
        var per = (int)(ContentHeight * w / ContentWidth); // pixels of height per page
        // A picture that fits on one page is returned as it is, without being disposed.
        if (h <= per)
        {
            return [tall];
        }

        // Four bytes per pixel with rows packed back to back, so row r starts at r × w × 4. White
        // and the copy below both rely on this stride.
        var bytes = new byte[w * h * 4];
        // Pinned so the address handed to CopyPixels cannot move while it writes.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            tall.CopyPixels(new PixelRect(0, 0, w, h), handle.AddrOfPinnedObject(), bytes.Length, w * 4);
        }
        finally
        {
            handle.Free();
        }

        bool White(int row)
        {
            for (var px = 0; px < w; px++)
            {
                var o = (row * w + px) * 4;
                // Only the first three channels are tested, against a near-white threshold of 235.
                // Alpha is ignored.
                if (bytes[o] < 235 || bytes[o + 1] < 235 || bytes[o + 2] < 235)
                {
                    return false;
                }
            }

            return true;
        }

        var pages = new List<Bitmap>();
        for (var top = 0; top < h;)
        {
            var bot = Math.Min(h, top + per);
            // The last strip takes whatever rows remain and is never pulled up.
            if (bot < h)
            {
                // Scans upward from the full-pitch cut. It stops before top + 2/3 of a page, so a
                // page is never shorter than that. With per = 1893 the cut can rise to row top +
                // 1263 at most. The blank row found becomes the first row of the next page.
                for (var r = bot; r > top + (per * 2 / 3); r--)
                {
                    if (White(r))
                    {
                        bot = r;
                        break;
                    }
                }
            }

            // The strips are new bitmaps with the source's width and dpi, so each one scales the
            // same way on its page.
            var page = new WriteableBitmap(new PixelSize(w, bot - top), tall.Dpi,
                Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
            using (var target = page.Lock())
            {
                for (var r = top; r < bot; r++)
                {
                    // Copied row by row because the locked buffer's RowBytes may be wider than w ×
                    // 4.
                    System.Runtime.InteropServices.Marshal.Copy(bytes, r * w * 4, target.Address + ((r - top) * target.RowBytes), w * 4);
                }
            }

            pages.Add(page);
            // bot is always greater than top here, so every pass moves forward.
            top = bot;
        }

        // The source is consumed once it has been split, so callers must use only the returned
        // strips.
        tall.Dispose();
        return pages;
    }

    // Scales a bitmap down to the space it is given, keeping its aspect ratio;
    // with no limit it keeps its own size.
    sealed class PageImage(Bitmap bitmap) : Control
    {
        protected override Size MeasureOverride(Size available)
        {
            var s = bitmap.Size;
            if (s.Width <= 0 || s.Height <= 0)
            {
                return default;
            }

            // An unbounded side counts as no limit, so the bounded side decides the scale. If both
            // are unbounded, the image keeps its own size.
            var scale = Math.Min(double.IsInfinity(available.Width) ? double.MaxValue : available.Width / s.Width, double.IsInfinity(available.Height) ? double.MaxValue : available.Height / s.Height);
            if (scale == double.MaxValue)
            {
                scale = 1;
            }

            return new(s.Width * scale, s.Height * scale);
        }

        /// <summary>
        /// The source rectangle is in pixels, and the whole bitmap is stretched to the arranged
        /// bounds.
        /// </summary>
        public override void Render(DrawingContext context) =>
            context.DrawImage(bitmap, new Rect(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height), new Rect(Bounds.Size));
    }

    /// <summary>
    /// Lay one page out on white A4 paper with the header, the page title and
    /// the page number.
    /// </summary>
    public static Control Layout(ReportPage page, string header, int number, int count)
    {
        var pageBox = new DockPanel { LastChildFill = true, Margin = new(Margin) };

        var title = new StackPanel();
        title.Children.Add(new TextBlock { Text = header, Foreground = Brushes.DimGray, FontSize = 10 });
        title.Children.Add(new TextBlock { Text = page.Title, FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.Black, Margin = new(0, 4, 0, 12) });
        DockPanel.SetDock(title, Dock.Top);

        var footer = new TextBlock { Text = $"{number} / {count}", Foreground = Brushes.DimGray, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(footer, Dock.Bottom);

        pageBox.Children.Add(title);
        pageBox.Children.Add(footer);
        // Added last so LastChildFill hands it the space between title and footer.
        pageBox.Children.Add(new PageImage(page.Image) { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center });

        var paper = new Border { Width = PageWidth, Height = PageHeight, Background = Brushes.White, Child = pageBox };
        // The page is never shown, so it is laid out by hand before it is rendered.
        paper.Measure(new(PageWidth, PageHeight));
        paper.Arrange(new(0, 0, PageWidth, PageHeight));
        paper.UpdateLayout();
        return paper;
    }

    /// <summary>
    /// Each page rasterised at <see cref="PdfDpi"/> and encoded as JPEG.
    /// </summary>
    static List<(byte[] Bytes, int W, int H)> Render(IReadOnlyList<ReportPage> pages, string header)
    {
        var rendered = new List<(byte[], int, int)>();
        for (var i = 0; i < pages.Count; i++)
        {
            // 150 / 96 = 1.5625, so a page is rendered at about 1240 × 1754 pixels.
            using var target = ObnoTec.Pictures.Offscreen(Layout(pages[i], header, i + 1, pages.Count), PageWidth, PageHeight, PdfDpi / 96);
            rendered.Add(ObnoTec.Pictures.Jpeg(target, 90));
        }

        return rendered;
    }

    /// <summary>
    /// Send the pages to a printer, rasterised and by way of a PDF. Returns
    /// false when there are no pages.
    /// </summary>
    public static bool Print(IReadOnlyList<ReportPage> pages, string header)
    {
        if (pages.Count == 0)
        {
            return false;
        }

        ObnoTec.Pictures.PrintViaPdf(Render(pages, header), header, false);
        return true;
    }

    /// <summary>
    /// Same pages as <see cref="Print"/>, to one .pdf.
    /// </summary>
    public static void SavePdf(IReadOnlyList<ReportPage> pages, string header, string path) =>
        ObnoTec.Pictures.WritePdf(path, Render(pages, header), header, false);
}

/// <summary>
/// Which pages of a report to print or export.
/// </summary>
public sealed class ReportWindow : Window
{
    readonly List<CheckBox> _boxes = [];

    /// <summary>
    /// Indices follow the order of the titles passed to the constructor.
    /// </summary>
    public IReadOnlyList<int> Selected => _boxes.Select((b, i) => (b, i)).Where(x => x.b.IsChecked == true).Select(x => x.i).ToList();
    public bool AsPdf { get; private set; }

    public ReportWindow(IReadOnlyList<string> pages, bool pdf)
    {
        DialogKit.Dialog(this, pdf ? "Export report as PDF" : "Print report", 340, true);
        CanResize = false;

        var stack = new StackPanel { Margin = new(16) };
        stack.Children.Add(new TextBlock { Text = "Pages to include:", FontWeight = FontWeight.SemiBold, Margin = new(0, 0, 0, 8) });
        foreach (var title in pages)
        {
            var box = new CheckBox { Content = title, IsChecked = true, Margin = new(0, 2, 0, 2) };
            _boxes.Add(box);
            stack.Children.Add(box);
        }

        var allNone = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 12) };
        var all = new Button { Content = "All", Padding = new(10, 2) };
        all.Click += (_, _) => _boxes.ForEach(c => c.IsChecked = true);
        var none = new Button { Content = "None", Padding = new(10, 2), Margin = new(6, 0, 0, 0) };
        none.Click += (_, _) => _boxes.ForEach(c => c.IsChecked = false);
        allNone.Children.Add(all);
        allNone.Children.Add(none);
        stack.Children.Add(allNone);

        var go = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var print = new Button { Content = pdf ? "Save PDF..." : "Print...", IsDefault = true, Padding = new(14, 3) };
        print.Click += (_, _) =>
        {
            // With nothing ticked, the button does nothing and the dialog stays open.
            if (Selected.Count > 0)
            {
                AsPdf = pdf;
                Close(true);
            }
        };
        go.Children.Add(print);
        go.Children.Add(DialogKit.CancelButton(this, "Cancel", new Thickness(14, 3), new Thickness(8, 0, 0, 0)));
        stack.Children.Add(go);

        Content = stack;
    }
}
