/*
 * Ties a shape to another shape with an axis flag, sign and offset.
 */
namespace AntennaCore.Model;

public sealed record ShapeLink(ShapeDef Shape, ShapeDef To, bool AlongX, int Sign, double Offset);
