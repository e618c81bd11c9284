namespace AntennaCore.OpenEms;

/// <summary>All results of one simulation run.</summary>
public class SimulationOutput
{
    /// <summary>The working directory containing the run's files.</summary>
    public required string Directory { get; init; }

    /// <summary>The generated geometry.</summary>
    public required Mesh Mesh { get; init; }

    /// <summary>The collated port results.</summary>
    public required PortResults Results { get; init; }

    /// <summary>The far-field result, or null if far-field was not computed (or failed).</summary>
    public FarFieldResult? FarField { get; init; }

    /// <summary>A reason far-field was not computed, when applicable.</summary>
    public string? FarFieldError { get; init; }

    /// <summary>The surface current result, or null if currents were not computed (or failed).</summary>
    public SurfaceCurrentResult? Currents { get; init; }

    /// <summary>A reason currents were not computed, when applicable.</summary>
    public string? CurrentsError { get; init; }

    /// <summary>The volumetric wave field for the animation viewer, or null if not gathered.</summary>
    public WaveFieldResult? Wave { get; init; }
}
