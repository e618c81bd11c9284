namespace AntennaCore.OpenEms;

/// <summary>How the receiving antenna is set down in the case.</summary>
public enum RxPolarisation
{
    /// <summary>Parallel to the transmitter.</summary>
    Copolar,
    Vertical,
    HorizontalX,
    HorizontalY,
    /// <summary>At right angles to the transmitter.</summary>
    Crosspolar,
}

/// <summary>The room a propagation case is run in: its size, where the receiving
/// antenna is and how it lies, what the surfaces are made of, and whether
/// interference is added.</summary>
public sealed record RoomSetup
{
    /// <summary>Width of the room, metres.</summary>
    public double Width { get; init; } = 5;
    /// <summary>Depth of the room, metres.</summary>
    public double Depth { get; init; } = 4;
    /// <summary>From floor to ceiling, metres.</summary>
    public double Height { get; init; } = 2.7;
    /// <summary>Position of the receiving antenna along x, metres.</summary>
    public double X { get; init; } = 2.5;
    /// <summary>Position of the receiving antenna along y, metres.</summary>
    public double Y { get; init; } = 2;
    /// <summary>Height of the receiving antenna above the floor, metres.</summary>
    public double Z { get; init; } = 0.8;
    /// <summary>Tilt of the receiving antenna, degrees.</summary>
    public double TiltDeg { get; init; } = 90;
    /// <summary>Yaw of the receiving antenna, degrees.</summary>
    public double YawDeg { get; init; } = 0;
    /// <summary>Roll of the receiving antenna, degrees.</summary>
    public double RollDeg { get; init; } = 0;
    /// <summary>Transmit power, dBm.</summary>
    public double TxPowerDbm { get; init; } = 22;
    /// <summary>Gain of the receiving antenna, dBi.</summary>
    public double RxGainDbi { get; init; } = 2.15;
    /// <summary>Receiver sensitivity, dBm.</summary>
    public double SensitivityDbm { get; init; } = -90;
    /// <summary>
    /// Defaults to parallel with the transmitter. The property has the same name as its enum type,
    /// and C# resolves which one is meant from context.
    /// </summary>
    public RxPolarisation RxPolarisation { get; init; } = RxPolarisation.Copolar;
    /// <summary>How many wall reflections are modelled beyond the direct path.</summary>
    public int Bounces { get; init; } = 1;
    /// <summary>Whether interference is added to the signal.</summary>
    public bool Interference { get; init; } = true;
    /// <summary>
    /// Every surface defaults to absorber, so a default setup describes an anechoic room.
    /// </summary>
    public RoomMaterial Floor { get; init; } = RoomMaterial.Absorber;
    /// <summary>
    /// One material stands for all four walls; they cannot differ from one another.
    /// </summary>
    public RoomMaterial Walls { get; init; } = RoomMaterial.Absorber;
    public RoomMaterial Ceiling { get; init; } = RoomMaterial.Absorber;
    /// <summary>Obstacles in the room; empty for an unobstructed one.</summary>
    public IReadOnlyList<RoomObstacle> Obstacles { get; init; } = [];
}
