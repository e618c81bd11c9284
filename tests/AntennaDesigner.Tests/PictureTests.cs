/*
 * Checks the picture outputs drawn through Skia. A 3D board render must differ from the plain
 * background, and an off-screen picture must survive a PNG round trip. A two-page PDF must have a
 * cross-reference table whose offsets point at objects, and a three-frame GIF must decode with
 * each frame's delay and colour intact.
 */
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ObnoTec;
using SkiaSharp;

namespace AntennaDesigner.Tests;

public class PictureTests
{
    [Fact]
    public void BoardViewRendersTheModel() => Ui.Run(() =>
    {
        var view = new Board3DView();
        new Window { Width = 240, Height = 180, Content = view }.Show();
        view.SetModel(Fixtures.Model());
        using var shot = view.Snapshot(1);
        var px = Texture3D.FromBitmap(shot).Pixels;
        // The renderer's background is (245, 245, 245); the board covers a good part of the view.
        Assert.True(px.Count(p => p != 0xFFF5F5F5) > px.Length / 20);
    });

    [Fact]
    public void PictureSavesAsPngAndTwoPagesAsAPdfThatOpens() => Ui.Run(() =>
    {
        using var picture = Pictures.Offscreen(new Border { Height = 80, Background = Brushes.SteelBlue }, 120);
        var png = Samples.Temp("picture.png");
        Pictures.SavePng(picture, png);
        using (var back = new Bitmap(png))
            Assert.Equal(picture.PixelSize, back.PixelSize);

        var pdf = Samples.Temp("report.pdf");
        Report.SavePdf([new ReportPage("One", picture), new ReportPage("Two", picture)], "Report", pdf);
        // Latin-1 maps each byte to one character, so string offsets equal byte offsets, which the
        // cross-reference check relies on.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF-1.", text);
        Assert.Equal(2, Regex.Matches(text, @"/Type /Page\b").Count);
        // Every object the cross-reference table names stands where it says.
        var xref = int.Parse(Regex.Match(text, @"startxref\s+(\d+)").Groups[1].Value);
        var entries = Regex.Matches(text[xref..], @"(\d{10}) 00000 n").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.NotEmpty(entries);
        Assert.All(entries, at => Assert.Matches(@"^\d+ 0 obj", text[at..]));
    });

    [Fact]
    public void GifOfThreeFramesReadsBack() => Ui.Run(() =>
    {
        var colours = new[] { Colors.Red, Colors.Lime, Colors.Blue };
        // Each frame is a 40×30 solid block of one colour, rendered at scale 1.
        var frames = colours.Select(c => Pictures.Offscreen(new Border { Height = 30, Background = new SolidColorBrush(c) }, 40, 30, 1)).ToList<Bitmap>();
        var path = Samples.Temp("three.gif");
        GifWriter.Write(path, frames, 100);

        using var codec = SKCodec.Create(path);
        Assert.Equal(3, codec.FrameCount);
        // Each frame's delay must read back as the 100 passed to the writer.
        Assert.All(codec.FrameInfo, f => Assert.Equal(100, f.Duration));
        for (var i = 0; i < 3; i++)
        {
            using var frame = new SKBitmap(codec.Info);
            Assert.Equal(SKCodecResult.Success, codec.GetPixels(codec.Info, frame.GetPixels(), new SKCodecOptions(i)));
            // (20,15) is the frame's centre, compared with the colour that frame was drawn in.
            var c = frame.GetPixel(20, 15);
            Assert.Equal((colours[i].R, colours[i].G, colours[i].B), (c.Red, c.Green, c.Blue));
        }
    });
}
