using AntennaCore.Geometry;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Altium.Serialization.Writers;
using OriginalCircuit.Eda.Primitives;

namespace AntennaCore.Export;

/// <summary>
/// Escribe el footprint (PcbLib) del modelo evaluado con la librería
/// OriginalCircuit.Altium. El contorno de la placa va como pistas en
/// Mechanical 1, el fresado como región de recorte de placa (con su contorno en
/// Mechanical 1), cada metal como regiones de cobre en su capa, el Feed como pad
/// de superficie y cada Via como pad pasante multicapa.
/// </summary>
public static class AltiumFootprintWriter
{
    public const int TopLayer = 1;
    public const int BottomLayer = 32;
    public const int Mechanical1 = 57;
    public const int MultiLayer = 74;
    public const int BoardCutoutKind = 3;

    public const double OutlineWidth = 0.1; // 0.1 mm, ancho del contorno

    public static PcbLibrary Build(EvaluatedModel model, string name, string description = "")
    {
        model = model.WithoutHost();
        // The geometry is built from the model after WithoutHost, so the offsets match the shapes
        // written below.
        ExportGeometry g = ExportGeometry.From(model);
        PcbLibrary library = new();
        PcbComponent comp = new()
        {
            Name = ExportGeometry.SafeName(name, false),
            Description = string.IsNullOrWhiteSpace(description)
                ? "PCB antenna exported from LW RF Studio (PCB Antenna Lab)"
                : description,
        };

        // El contorno de la placa: pistas en Mechanical 1.
        foreach (EvaluatedShape shape in model.On("Board"))
        {
            // The modulo closes the ring from the last vertex back to the first, so n vertices
            // give n tracks.
            for (int i = 0; i < shape.Polygon.Count; i++)
            {
                comp.AddTrack(new PcbTrack
                {
                    Start = Pt(g, shape.Polygon[i]),
                    End = Pt(g, shape.Polygon[(i + 1) % shape.Polygon.Count]),
                    Width = Mm(OutlineWidth),
                    Layer = Mechanical1,
                });
            }
        }

        foreach (EvaluatedShape shape in model.On("Milling"))
        {
            RegionBuilder cut = PcbRegion.Create().OnLayer(MultiLayer).Kind(BoardCutoutKind);
            foreach (Point2 p in shape.Polygon.Select(g.Local))
            {
                cut.AddPoint(Mm(p.X), Mm(p.Y));
            }

            // The region is marked as a cutout both through Kind and through IsBoardCutout.
            PcbRegion region = (PcbRegion)cut;
            region.IsBoardCutout = true;
            comp.AddRegion(region);
            // The cutout edge is also drawn on Mechanical 1, like the board outline.
            for (int i = 0; i < shape.Polygon.Count; i++)
            {
                comp.AddTrack(new PcbTrack
                {
                    Start = Pt(g, shape.Polygon[i]),
                    End = Pt(g, shape.Polygon[(i + 1) % shape.Polygon.Count]),
                    Width = Mm(OutlineWidth),
                    Layer = Mechanical1,
                });
            }
        }

        int metalCount = g.MetalCount;
        foreach (EvaluatedLayer layer in model.MetalLayers)
        {
            int lay = LayerNumber(layer.MetalIndex, metalCount);
            foreach (EvaluatedShape shape in model.On(layer.Name))
            {
                RegionBuilder region = PcbRegion.Create().OnLayer(lay).Kind(0); // Copper
                foreach (Point2 p in shape.Polygon.Select(g.Local))
                {
                    region.AddPoint(Mm(p.X), Mm(p.Y));
                }

                comp.AddRegion((PcbRegion)region);
            }
        }

        // Only Feeds[0] becomes a pad. It is square, 0.5 mm on each side.
        if (model.Feeds.Count > 0)
        {
            Coord dim = Mm(0.5);
            comp.AddPad(new PcbPad
            {
                Designator = "1", // Feed
                Location = Pt(g, model.Feeds[0].Start),
                Layer = LayerNumber(g.FeedMetalIndex, metalCount) == BottomLayer ? BottomLayer : TopLayer,
                SizeTop = new CoordPoint(dim, dim),
                SizeMiddle = new CoordPoint(dim, dim),
                SizeBottom = new CoordPoint(dim, dim),
                ShapeTop = PadShape.Rectangular,
                ShapeMiddle = PadShape.Rectangular,
                ShapeBottom = PadShape.Rectangular,
                IsSurfaceMount = true, // solo cobre
            });
        }

        foreach (EvaluatedVia via in model.Vias)
        {
            Coord p = Mm(ExportGeometry.PadDiameter(via));
            // All vias share designator "2".
            comp.AddPad(new PcbPad
            {
                Designator = "2", // Via
                Location = Pt(g, via.Position),
                Layer = MultiLayer,
                SizeTop = new CoordPoint(p, p),
                SizeMiddle = new CoordPoint(p, p),
                SizeBottom = new CoordPoint(p, p),
                HoleSize = Mm(ExportGeometry.Drill(via)),
                IsPlated = true,
            });
        }

        library.Add(comp);
        return library;
    }

    public static void Write(EvaluatedModel model, string name, string path, string description = "")
    {
        PcbLibrary library = Build(model, name, description);
        using FileStream stream = File.Create(path);
        new PcbLibWriter().Write(library, stream);
    }

    /// <summary>
    /// Capa Altium de un metal: Top Layer para el primero (y para el único),
    /// Bottom Layer para el último y capas intermedias, por orden, para los de
    /// dentro.
    /// </summary>
    public static int LayerNumber(int metalIndex, int metalCount)
    {
        // Top 1, Bottom 32, Mid1..Mid30 en 2..31.
        if (metalIndex <= 0)
        {
            return TopLayer;
        }

        // With 4 metals, indices 0, 1, 2, 3 map to 1, 2, 3, 32. With 2 metals, 0 maps to 1 and 1
        // maps to 32. Indices above 30 that are not last stay at 31.
        return metalIndex < metalCount - 1 ? TopLayer + Math.Min(metalIndex, 30) : BottomLayer;
    }

    private static CoordPoint Pt(ExportGeometry g, Point2 p)
    {
        Point2 local = g.Local(p);
        return new CoordPoint(Mm(local.X), Mm(local.Y));
    }

    // Unidades internas: 10000 por mil, así que un milímetro son
    // 393700.787... (1e7 / 25.4).
    private static Coord Mm(double mm)
    {
        // The value is rounded to the nearest raw unit. checked throws OverflowException beyond
        // int range, about ±5454.6 mm (2147483647 / 393700.787).
        return Coord.FromRaw(checked((int)Math.Round(mm * 393700.78740157484)));
    }
}
