using AntennaCore.Tuning;

namespace AntennaCore.Analysis;

/// <summary>
/// Everything needed to advise moving a design parameter, one record per parameter.
/// </summary>
/// <param name="Name">The harness parameter.</param>
/// <param name="Value">Its current value, so a step record can say from what to what.</param>
/// <param name="Step">How far the reader may move it and have the answer say something different.</param>
/// <param name="Turns">The step is in turns rather than millimetres.</param>
/// <param name="ArmPerUnit">How many millimetres of outer arm one unit of the parameter produces, or <c>null</c> when it does not size it.</param>
/// <param name="SpacingPerUnit">How many millimetres of the winding's own span one unit produces, or <c>null</c> when it does not stretch it.</param>
/// <param name="ClearancePerUnit">How many millimetres of inner bore one unit costs, or <c>null</c> when the bore does not follow from it.</param>
public sealed record ParameterEffect(
    string Name, double Value,
    double Step, bool Turns,
    double? ArmPerUnit, double? SpacingPerUnit, double? ClearancePerUnit)
{
    /// <summary>The parameter is a width rather than a length.</summary>
    public bool Width { get; init; }

    /// <summary>Moving it moves the feed.</summary>
    public bool MovesFeed { get; init; }

    /// <summary>Only an increase leaves the board.</summary>
    public bool OffBoardUp { get; init; }

    /// <summary>Where the winding would leave the board through a decrease; <c>-Infinity</c> when it never leaves.</summary>
    public double BoardLo { get; init; } = double.NegativeInfinity;

    /// <summary>Where it would leave the board through an increase; <c>+Infinity</c> when it never leaves.</summary>
    public double BoardHi { get; init; } = double.PositiveInfinity;

    /// <summary>Why a decrease ends.</summary>
    public RangeStop LoStop { get; init; }

    /// <summary>Why an increase ends.</summary>
    public RangeStop HiStop { get; init; }

    /// <summary>Whether the parameter is one advice may move at all, where an unusable one is never named.</summary>
    public bool Usable => !Width && !MovesFeed;
}
