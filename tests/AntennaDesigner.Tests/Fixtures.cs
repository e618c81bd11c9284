/*
 * Makes the core test helpers global and supplies the sample monopole as a built model.
 */
global using Avalonia.LogicalTree;
global using AntennaCore.Tests;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaDesigner.Tests;

public static class Fixtures
{
    public static EvaluatedModel Model() => GeometryBuilder.Build(Samples.Monopole()).Model!;
}
