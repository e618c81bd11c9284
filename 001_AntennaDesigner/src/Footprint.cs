namespace AntennaDesigner
{
    /// <summary>One building's ground footprint outline + roof height, in metres.</summary>
    public sealed record Footprint(double[] X, double[] Y, double HeightM);
}
