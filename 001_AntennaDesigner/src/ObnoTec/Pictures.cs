using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace ObnoTec;

/// <summary>
/// Pictures of controls: rendered on screen or off it, saved as PNG, encoded as JPEG, and report
/// pages written as a PDF (SkiaSharp) and printed through that PDF.
/// </summary>
internal static class Pictures
{
    /// <summary>The control as it stands, at <paramref name="scale"/> times its on-screen size.</summary>
    public static RenderTargetBitmap Snapshot(this Control c, double scale) => Render(c, c.Bounds.Width, c.Bounds.Height, scale);

    /// <summary>A control that is not shown, laid out <paramref name="width"/> wide as tall as it wants, at twice the size.</summary>
    public static Bitmap Offscreen(Control c, double width)
    {
        c.Measure(new Size(width, double.PositiveInfinity));
        return Offscreen(c, width, Math.Max(1, c.DesiredSize.Height), 2);
    }

    /// <summary>A control that is not shown, laid out to w × h and rendered at <paramref name="scale"/>.</summary>
    public static RenderTargetBitmap Offscreen(Control c, double w, double h, double scale)
    {
        c.Measure(new Size(w, h));
        c.Arrange(new Rect(0, 0, w, h));
        c.UpdateLayout();
        return Render(c, w, h, scale);
    }

    /// <summary>The control rendered into a bitmap of w × h at <paramref name="scale"/>, at least one pixel each way.</summary>
    private static RenderTargetBitmap Render(Control c, double w, double h, double scale)
    {
        var bitmap = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale))),
            new Vector(96 * scale, 96 * scale));
        bitmap.Render(c);
        return bitmap;
    }

    public static void SavePng(Bitmap bitmap, string path) => bitmap.Save(path);

    /// <summary>The picture as JPEG bytes, with its size in pixels.</summary>
    public static (byte[] Bytes, int W, int H) Jpeg(Bitmap bitmap, int quality)
    {
        var size = bitmap.PixelSize;
        using var sk = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        bitmap.CopyPixels(new PixelRect(size), sk.GetPixels(), sk.ByteCount, sk.RowBytes);
        // JPEG has no alpha: transparent parts go on white, as on paper.
        using var white = new SKBitmap(sk.Info.WithAlphaType(SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(white))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(sk, 0, 0);
        }
        using var data = white.Encode(SKEncodedImageFormat.Jpeg, quality);
        return (data.ToArray(), size.Width, size.Height);
    }

    /// <summary>One A4 page per picture, each picture filling its page.</summary>
    public static void WritePdf(string path, List<(byte[] Bytes, int W, int H)> jpegPages, string title, bool landscape)
    {
        // A4 in points.
        float w = 595.28f, h = 841.89f;
        if (landscape)
            (w, h) = (h, w);
        using var stream = new SKFileWStream(path);
        using var pdf = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = title, Creator = title, RasterDpi = 150 });
        foreach (var (bytes, _, _) in jpegPages)
        {
            var canvas = pdf.BeginPage(w, h);
            // The JPEG data goes into the file as it is.
            using var image = SKImage.FromEncodedData(bytes);
            canvas.DrawImage(image, new SKRect(0, 0, w, h));
            pdf.EndPage();
        }
        pdf.Close();
    }

    /// <summary>Writes the pages to a PDF in the temporary folder and hands it to the printer.</summary>
    public static void PrintViaPdf(List<(byte[] Bytes, int W, int H)> pages, string title, bool landscape)
    {
        var name = string.Concat(title.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var path = Path.Combine(Path.GetTempPath(), (name.Length > 0 ? name : "report") + ".pdf");
        WritePdf(path, pages, title, landscape);
        try
        {
            using var print = OperatingSystem.IsWindows()
                ? Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" })
                : Process.Start("lp", [path]);
            return;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No print handler: the PDF opens, and it prints from there.
        }
        Dialogs.OpenPath(path);
    }
}
