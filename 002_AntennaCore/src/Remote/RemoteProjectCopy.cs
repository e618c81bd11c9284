/*
 * Builds a copy of the project for the agent in which each imported board entry is flattened into
 * its primitives, vias and holes. Vias and holes take their positions from the evaluated model.
 * Each shape is then either kept as it is or rebuilt as absolute polygons from the model's
 * evaluated outlines. Non-box volumes are turned into boxes.
 */
namespace AntennaCore.Remote;

using System.Globalization;
using System.Linq;

using AntennaCore.Geometry;
using AntennaCore.Model;

/// <summary>
/// <para>Zet een Altium-importregio om naar een agentkopie van het project.</para>
/// </summary>
public static class RemoteProjectCopy
{
    /// <summary>
    /// <para>Geeft het project terug zoals de agent het moet zien: imported_board
    /// regels vervangen door hun berekende primitieven met absolute coördinaten.</para>
    /// </summary>
    public static AntennaProject ForAgent(AntennaProject project, EvaluatedModel model)
    {
        var copy = project.Clone();
        // The copy carries no results.
        copy.Results = null;

        // Replacements keep the original shape order, with each imported board's primitives in its
        // place. Moved marks the primitives of moved boards so that they are rebuilt from
        // evaluated geometry below.
        var replacements = new List<ShapeDef>();
        var moved = new HashSet<ShapeDef>();
        foreach (var shape in copy.Shapes)
        {
            if (shape.Kind != ShapeKind.ImportedBoard)
            {
                replacements.Add(shape);
                continue;
            }

            foreach (var primitive in ImportedBoard.BuiltShapes(shape))
            {
                replacements.Add(primitive);
                if (ImportedBoard.Moved(shape))
                {
                    moved.Add(primitive);
                }
            }

            foreach (var built in ImportedBoard.BuiltVias(shape))
            {
                // A via or hole is added only if the model has an evaluated entry with the same
                // name; otherwise it is dropped.
                var evaluated = model.Vias.FirstOrDefault(m => m.Name == built.Name);
                if (evaluated != null)
                {
                    built.X = N(evaluated.Position.X);
                    built.Y = N(evaluated.Position.Y);
                    copy.Vias.Add(built);
                }
            }

            foreach (var built in ImportedBoard.BuiltHoles(shape))
            {
                var evaluated = model.Holes.FirstOrDefault(m => m.Name == built.Name);
                if (evaluated != null)
                {
                    built.X = N(evaluated.Position.X);
                    built.Y = N(evaluated.Position.Y);
                    copy.Holes.Add(built);
                }
            }
        }

        // Clearing has to wait until here, because the loop above enumerates copy.Shapes and
        // changing it during enumeration would throw.
        copy.Shapes.Clear();

        foreach (var shape in replacements)
        {
            shape.Parts = null;
            shape.Locked = false;

            // This reads as (Rectangle or Meander) && radius set; a radius that is blank or
            // exactly "0" after trimming does not count.
            var lossySource = shape.Kind is ShapeKind.Rectangle or
                ShapeKind.Meander &&
                !string.IsNullOrWhiteSpace(shape.Radius) &&
                shape.Radius.Trim() != "0";

            // A shape is passed through unchanged only if its kind is listed, it has no radius and
            // it did not come from a moved board.
            if (OldShapeKinds.Contains(shape.Kind) && !lossySource &&
                !moved.Contains(shape))
            {
                copy.Shapes.Add(shape);
                continue;
            }

            // Alle parts (soms een polyline, soms een polygon) + alle polys van deze shape.
            var polys = model.Shapes
                .Where(x => x.Name == shape.Name || x.Name.StartsWith(shape.Name + "[", StringComparison.Ordinal))
                .ToList();
            // With three outlines for shape "A", the polygons are named A_1, A_2 and A_3; a single
            // outline keeps the name "A".
            var pn = 0;
            foreach (var polyShape in polys.Where(d => d.Polygon.Count >= 3))
            {
                // X/Y hold the absolute origin, and the points are offsets from vertex 0.
                var origin = polyShape.Polygon[0]; // begin op vertex 0
                copy.Shapes.Add(new ShapeDef
                {
                    Name = polys.Count == 1 ? shape.Name : $"{shape.Name}_{++pn}",
                    Enabled = shape.Enabled,
                    Kind = ShapeKind.Polygon,
                    Layer = shape.Kind == ShapeKind.Milling ? "Board" : shape.Layer,
                    X = N(origin.X),
                    Y = N(origin.Y),
                    Rotation = "0",
                    Points = string.Join("; ", polyShape.Polygon.Select(p =>
                        N(p.X - origin.X) + ", " + N(p.Y - origin.Y)))
                });
            }
        }

        foreach (var volume in copy.Volumes.Where(v => v.Shape != VolumeShape.Box))
        {
            // Agent-modellen kennen alleen een box.
            volume.Width = volume.Length;
            volume.Shape = VolumeShape.Box;
        }

        return copy;
    }

    /// <summary>
    /// Rounds to 6 decimals; adding 0 turns -0 into 0, so -0.0000001 prints as "0" and not "-0".
    /// </summary>
    private static string N(double v) =>
        (Math.Round(v, 6) + 0).ToString("0.######", CultureInfo.InvariantCulture);

    private static readonly ShapeKind[] OldShapeKinds =
    [
        ShapeKind.Rectangle,
        ShapeKind.Circle,
        ShapeKind.Polygon,
        ShapeKind.Meander
    ];
}
