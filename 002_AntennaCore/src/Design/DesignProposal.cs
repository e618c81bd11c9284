namespace AntennaCore.Design;

public sealed record DesignProposal(Dictionary<string, double> Values, double PredictedHz, double SdRel,
    double R, bool InsideTraining, string Note, bool Reached = true)
{
    /// <summary>High-band block (stacked bricks) resonance + its uncertainty, when a second block is designed.</summary>
    public double PredictedHighHz { get; init; }
    /// <summary>
    /// Stays zero when no high-band block is designed.
    /// </summary>
    public double SdHighRel { get; init; }
    /// <summary>Radiating resistance of the high-band block, ohms.</summary>
    public double RHigh { get; init; }
}
