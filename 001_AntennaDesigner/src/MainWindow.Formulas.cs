/*
 * Builds the list of names a field's formula may refer to, each paired with a short description
 * for the pick list. One lazy iterator yields them in a fixed order: the row-relative "this"
 * names, project parameters, then each named shape with its fields and drawn measurements, then
 * feeds, vias, holes and volumes. Parameter entries show the current value when the model has
 * evaluated values.
 */
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaDesigner;

/// <summary>
/// The pick list behind the parameter editors: every formula the fields could use,
/// paired with a science-level description.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The names a field's formula may refer to, paired with a science-level
    /// description — the aliased fields of whatever carries the field, the shape's own
    /// drawn measurements, and the project's live parameters with their current value.
    /// </summary>
    private IEnumerable<(string Name, string Detail)> FormulaNames()
    {
        // With no model, values stays null and each parameter is described by its description
        // alone.
        var values = _model?.ParameterValues;

        yield return ("this", "the object of this row");

        var aliases = new[] { "X", "Y", "Length", "Width", "Rotation", "Radius", "Pitch", "Folds" };
        foreach (var a in aliases)
            yield return ("this." + a, "this object");
        // Unlike the per-shape entries below, these are not filtered by IsAvailable; EndX and EndY
        // are labelled as meander-only.
        foreach (var f in GeometryBuilder.DrawnFields)
            yield return ("this." + f, f is "EndX" or "EndY" ? "this meander" : "this shape, as drawn");

        // Blank names are skipped, and names are trimmed both when yielded and when looked up, so
        // " gain " is listed and resolved as "gain". With value 2.5 and description "scale", the
        // detail is "= " + Fmt(2.5) + "  scale".
        foreach (var p in _project.Parameters.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
            yield return (p.Name.Trim(),
                values is not null && values.TryGetValue(p.Name.Trim(), out double v)
                    ? "= " + Fmt(v) + (p.Description != "" ? "  " + p.Description : "")
                    : p.Description);

        foreach (var s in _project.Shapes.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
        {
            var d = s.Name.Trim();
            // Board kinds get fixed labels; any other kind reads as its lower-cased kind plus " on
            // " and the layer.
            yield return (d, s.Kind == ShapeKind.ImportedBoard ? "imported board"
                : s.Kind == ShapeKind.HostBoard ? "host board" : s.Kind.ToString().ToLowerInvariant() + " on " + s.Layer);

            // A meander adds Pitch and Folds, a circle has only position and Radius, and boards
            // have only position and Rotation.
            var own = s.Kind switch
            {
                ShapeKind.Circle => new[] { "X", "Y", "Radius" },
                ShapeKind.ImportedBoard or ShapeKind.HostBoard
                    => new[] { "X", "Y", "Rotation" },
                ShapeKind.Meander => new[] { "X", "Y", "Length", "Width", "Pitch", "Folds", "Rotation", "Radius" },
                _ => new[] { "X", "Y", "Length", "Width", "Rotation", "Radius" },
            };
            foreach (var a in own)
                yield return (d + "." + a, s.Kind.ToString());
            // The switch's default covers EndY, so any other drawn field would also be labelled
            // "end of the trace, y".
            foreach (var f in GeometryBuilder.DrawnFields.Where(f => GeometryBuilder.IsAvailable(s, f)))
                yield return (d + "." + f, f switch
                {
                    "Left" => "left edge of the copper", "Right" => "right edge",
                    "Bottom" => "bottom edge", "Top" => "top edge",
                    "SizeX" => "width along x", "SizeY" => "height along y",
                    "EndX" => "end of the trace, x", _ => "end of the trace, y",
                });
        }

        // Unlike parameters and shapes, feed, via, hole and volume names are neither trimmed nor
        // checked for blanks.
        foreach (var f in _project.Feeds)
        {
            yield return (f.Name, "feed");
            foreach (var a in new[] { "X", "Y", "X2", "Y2", "Impedance" })
                yield return (f.Name + "." + a, "feed");
        }

        foreach (var v in _project.Vias)
        {
            yield return (v.Name, "via");
            foreach (var a in new[] { "X", "Y", "Diameter" })
                yield return (v.Name + "." + a, "via");
        }

        foreach (var h in _project.Holes)
        {
            yield return (h.Name, "hole");
            foreach (var a in new[] { "X", "Y", "Diameter" })
                yield return (h.Name + "." + a, "hole");
        }

        foreach (var v in _project.Volumes)
        {
            yield return (v.Name, "volume");
            foreach (var a in new[] { "X", "Y", "Z", "Length", "Width", "Height" })
                yield return (v.Name + "." + a, "volume");
        }
    }
}
