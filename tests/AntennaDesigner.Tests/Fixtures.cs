global using Avalonia.LogicalTree;
global using AntennaCore.Tests;
using System.Runtime.InteropServices;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia;
using Avalonia.Media.Imaging;

namespace AntennaDesigner.Tests;

public static class Fixtures
{
    public static EvaluatedModel Model() => GeometryBuilder.Build(Samples.Monopole()).Model!;

    /// <summary>The picture's pixels as premultiplied 0xAARRGGBB.</summary>
    public static uint[] Pixels(Bitmap b)
    {
        var px = new uint[b.PixelSize.Width * b.PixelSize.Height];
        var h = GCHandle.Alloc(px, GCHandleType.Pinned);
        try { b.CopyPixels(new PixelRect(b.PixelSize), h.AddrOfPinnedObject(), px.Length * 4, b.PixelSize.Width * 4); }
        finally { h.Free(); }
        return px;
    }
}
