namespace AntennaCore.Export;

using System.Text;

using AntennaCore.Geometry;
using AntennaCore.Model;

/// <summary>
/// Writes the evaluated model as a KiCad footprint (.kicad_mod, mm, y down), centred at the feed
/// point: the board outline as lines on Dwgs.User, the milled slots as lines on Edge.Cuts, each
/// metal as filled copper polygons on its layer, the feed as a copper-only SMD pad "1" and each
/// via as a plated through-hole pad "2".
/// </summary>
public static class KiCadFootprintWriter
{
    public const double OutlineWidth = 0.1;
    public const double FeedPadSize = 0.5;

    public static string Write(EvaluatedModel model, string name, string description = "")
    {
        model = model.WithoutHost();
        ExportGeometry g = ExportGeometry.From(model);
        string footprint = ExportGeometry.SafeName(name, false);
        StringBuilder sb = new($"(footprint {Q(footprint)}\n");
        void Line(string s) => sb.Append("  ").Append(s).Append('\n');
        Line("(version 20221018)");
        Line("(generator antennacore)");
        Line("(layer \"F.Cu\")");
        if (!string.IsNullOrWhiteSpace(description))
        {
            Line($"(descr {Q(description)})");
        }

        Line($"(attr {(model.Vias.Count > 0 ? "through_hole" : "smd")})");
        Line("(fp_text reference \"REF**\" (at 0 -1) (layer \"F.SilkS\") (effects (font (size 1 1) (thickness 0.15))))");
        Line($"(fp_text value {Q(footprint)} (at 0 1) (layer \"F.Fab\") (effects (font (size 1 1) (thickness 0.15))))");
        foreach ((string layer, string kicad) in new[] { ("Board", "Dwgs.User"), ("Milling", "Edge.Cuts") })
        {
            foreach (EvaluatedShape shape in model.On(layer))
            {
                for (int i = 0; i < shape.Polygon.Count; i++)
                {
                    Line($"(fp_line (start {Xy(g, shape.Polygon[i])}) (end {Xy(g, shape.Polygon[(i + 1) % shape.Polygon.Count])}) (stroke (width {ImportedBoard.Format6(OutlineWidth)}) (type solid)) (layer {Q(kicad)}))");
                }
            }
        }

        foreach (EvaluatedLayer layer in model.MetalLayers)
        {
            string copper = Q(LayerName(layer.MetalIndex, g.MetalCount));
            foreach (EvaluatedShape shape in model.On(layer.Name))
            {
                Line($"(fp_poly (pts {string.Join(" ", shape.Polygon.Select(p => $"(xy {Xy(g, p)})"))}) (stroke (width 0) (type solid)) (fill solid) (layer {copper}))");
            }
        }

        // As in the Altium footprint: only Feeds[0] becomes a pad, on the top or the bottom.
        if (model.Feeds.Count > 0)
        {
            string side = LayerName(g.FeedMetalIndex, g.MetalCount) == "B.Cu" ? "B.Cu" : "F.Cu";
            Line($"(pad \"1\" smd rect (at {Xy(g, model.Feeds[0].Start)}) (size {ImportedBoard.Format6(FeedPadSize)} {ImportedBoard.Format6(FeedPadSize)}) (layers {Q(side)}))");
        }

        foreach (EvaluatedVia via in model.Vias)
        {
            string d = ImportedBoard.Format6(ExportGeometry.PadDiameter(via));
            Line($"(pad \"2\" thru_hole circle (at {Xy(g, via.Position)}) (size {d} {d}) (drill {ImportedBoard.Format6(ExportGeometry.Drill(via))}) (layers \"*.Cu\"))");
        }

        return sb.Append(")\n").ToString();
    }

    /// <summary>KiCad copper layer of a metal: F.Cu for the first, B.Cu for the last, In1.Cu.. between.</summary>
    public static string LayerName(int metalIndex, int metalCount) =>
        metalIndex <= 0 ? "F.Cu" : metalIndex < metalCount - 1 ? $"In{Math.Min(metalIndex, 30)}.Cu" : "B.Cu";

    // KiCad's y axis points down.
    private static string Xy(ExportGeometry g, Point2 p)
    {
        Point2 local = g.Local(p);
        return ImportedBoard.Format6(local.X) + " " + ImportedBoard.Format6(-local.Y);
    }

    private static string Q(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
}
