namespace AntennaCore.Export;

using System.Xml.Linq;

using AntennaCore.Geometry;
using AntennaCore.Model;

/// <summary>
/// Writes the evaluated model as an Eagle library (.lbr) with one package, centred at the feed
/// point (mm): the board outline as wires on tDocu, the milled slots as wires on Milling, each
/// metal as polygons on its copper layer, the feed as an SMD pad "1" and each via as a pad "2"
/// (then "2@2", "2@3", ..., since pad names in a package are unique).
/// </summary>
public static class EagleLibraryWriter
{
    public const int Top = 1, Bottom = 16, Milling = 46, TDocu = 51;
    public const double OutlineWidth = 0.1;
    public const double FeedPadSize = 0.5;

    public static XDocument Write(EvaluatedModel model, string name, string description = "")
    {
        model = model.WithoutHost();
        ExportGeometry g = ExportGeometry.From(model);
        XElement package = new("package", new XAttribute("name", ExportGeometry.SafeName(name, true)));
        if (!string.IsNullOrWhiteSpace(description))
        {
            package.Add(new XElement("description", description));
        }

        foreach ((string layer, int eagle) in new[] { ("Board", TDocu), ("Milling", Milling) })
        {
            foreach (EvaluatedShape shape in model.On(layer))
            {
                for (int i = 0; i < shape.Polygon.Count; i++)
                {
                    Point2 a = g.Local(shape.Polygon[i]), b = g.Local(shape.Polygon[(i + 1) % shape.Polygon.Count]);
                    package.Add(new XElement("wire", A("x1", a.X), A("y1", a.Y), A("x2", b.X), A("y2", b.Y),
                        A("width", OutlineWidth), A("layer", eagle)));
                }
            }
        }

        foreach (EvaluatedLayer layer in model.MetalLayers)
        {
            int copper = LayerNumber(layer.MetalIndex, g.MetalCount);
            foreach (EvaluatedShape shape in model.On(layer.Name))
            {
                package.Add(new XElement("polygon", A("width", 0), A("layer", copper),
                    shape.Polygon.Select(g.Local).Select(p => new XElement("vertex", A("x", p.X), A("y", p.Y)))));
            }
        }

        // As in the Altium footprint: only Feeds[0] becomes a pad, on the top or the bottom.
        if (model.Feeds.Count > 0)
        {
            Point2 f = g.Local(model.Feeds[0].Start);
            int side = LayerNumber(g.FeedMetalIndex, g.MetalCount) == Bottom ? Bottom : Top;
            package.Add(new XElement("smd", new XAttribute("name", "1"), A("x", f.X), A("y", f.Y),
                A("dx", FeedPadSize), A("dy", FeedPadSize), A("layer", side)));
        }

        for (int i = 0; i < model.Vias.Count; i++)
        {
            EvaluatedVia via = model.Vias[i];
            Point2 p = g.Local(via.Position);
            package.Add(new XElement("pad", new XAttribute("name", i == 0 ? "2" : $"2@{i + 1}"), A("x", p.X), A("y", p.Y),
                A("drill", ExportGeometry.Drill(via)), A("diameter", ExportGeometry.PadDiameter(via)), new XAttribute("shape", "round")));
        }

        XElement layers = new("layers");
        foreach ((int number, string layerName) in Enumerable.Range(Top, Bottom).Select(n => (n, n == Top ? "Top" : n == Bottom ? "Bottom" : $"Route{n}"))
                     .Concat([(17, "Pads"), (18, "Vias"), (Milling, "Milling"), (TDocu, "tDocu")]))
        {
            layers.Add(new XElement("layer", A("number", number), new XAttribute("name", layerName),
                A("color", number == Bottom ? 1 : 4), A("fill", 1), new XAttribute("visible", "yes"), new XAttribute("active", "yes")));
        }

        XElement library = new("library");
        if (!string.IsNullOrWhiteSpace(description))
        {
            library.Add(new XElement("description", description));
        }

        library.Add(new XElement("packages", package), new XElement("symbols"), new XElement("devicesets"));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), new XDocumentType("eagle", null, "eagle.dtd", null),
            new XElement("eagle", new XAttribute("version", "7.7.0"),
                new XElement("drawing",
                    new XElement("settings", new XElement("setting", new XAttribute("alwaysvectorfont", "no"))),
                    new XElement("grid", new XAttribute("distance", "0.1"), new XAttribute("unitdist", "mm"), new XAttribute("unit", "mm")),
                    layers, library)));
    }

    /// <summary>Eagle copper layer of a metal: Top (1) for the first, Bottom (16) for the last, 2..15 between.</summary>
    public static int LayerNumber(int metalIndex, int metalCount) =>
        metalIndex <= 0 ? Top : metalIndex < metalCount - 1 ? Top + Math.Min(metalIndex, 14) : Bottom;

    private static XAttribute A(string name, double v) => new(name, ImportedBoard.Format6(v));
}
