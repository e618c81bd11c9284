global using Avalonia.LogicalTree;
using System.Runtime.InteropServices;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Avalonia;
using Avalonia.Media.Imaging;

namespace AntennaDesigner.Tests;

public static class Fixtures
{
    /// <summary>A printed monopole: a 30 x 40 mm board, ground on the bottom half, an 18 mm strip on top fed down to it.</summary>
    public static AntennaProject Monopole()
    {
        var p = new AntennaProject { Name = "Monopole" };
        p.Parameters.Add(new Parameter { Name = "arm", Expression = "18" });
        p.Shapes.Add(new ShapeDef { Name = "Board", Kind = ShapeKind.Rectangle, Layer = ShapeDef.BoardLayer, X = "15", Y = "20", Length = "30", Width = "40" });
        p.Shapes.Add(new ShapeDef { Name = "Ground", Kind = ShapeKind.Rectangle, Layer = "Bottom", X = "15", Y = "10", Length = "30", Width = "20" });
        p.Shapes.Add(new ShapeDef { Name = "Arm", Kind = ShapeKind.Rectangle, Layer = "Top", X = "15", Y = "19 + arm / 2", Length = "2", Width = "arm" });
        p.Feeds.Add(new FeedDef { Name = "Feed", Mode = FeedMode.Vertical, Layer = "Top", ToLayer = "Bottom", X = "15", Y = "19.5" });
        p.Simulation.FStartGHz = 2; p.Simulation.FStopGHz = 4;
        return p;
    }

    public static EvaluatedModel Model() => GeometryBuilder.Build(Monopole()).Model!;

    public static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("designer").FullName, name);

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
