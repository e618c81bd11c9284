/*
 * Pairs one shape and one of its fields with a proposed parameter name and value; only Name is
 * settable, and Description joins the shape name with the lowercased field.
 */
namespace AntennaCore.Model;

/// <summary>One parameterisation candidate for a shape.</summary>
public sealed class ProposedParameter(ShapeDef shape, string field, string name, string value)
{
    public ShapeDef Shape { get; } = shape;
    public string Field { get; } = field;
    public string Name { get; set; } = name;
    public string Value { get; } = value;

    public string ShapeName => Shape.Name;
    public string Description => $"{Shape.Name} {Field.ToLowerInvariant()}";
}
