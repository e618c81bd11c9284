namespace AntennaCore.OpenEms;

/// <summary>A single progress event relayed from the OpenEMS engine.</summary>
public class SimulationProgress
{
    /// <summary>The raw OpenEMS log line (for console display).</summary>
    public string? LogLine { get; init; }

    /// <summary>Convergence metric in dB, when available.</summary>
    public double? EnergyDb { get; init; }

    /// <summary>Current time step count, when available.</summary>
    public long? Timestep { get; init; }

    /// <summary>The phase within the current FDTD run, when reported.</summary>
    public ProgressSnapshot? State { get; init; }
    /// <summary>Load/throughput hint for display, when available.</summary>
    public string? Load { get; init; }   // friendly load text for GUI
}
