namespace AntennaCore.Geometry;

/// <summary>The result of evaluating a model: geometry plus diagnostics.</summary>
public class GeometryResult
{
    /// <summary>The evaluated geometry.</summary>
    public EvaluatedModel? Model { get; set; }

    /// <summary>Errors (fatal). If any, Model may still be partial.</summary>
    public List<string> Errors { get; } = new();

    /// <summary>True if evaluation produced geometry with no errors.</summary>
    public bool Success => Model != null && Errors.Count == 0;
}
