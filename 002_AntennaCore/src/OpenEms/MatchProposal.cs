namespace AntennaCore.OpenEms;

/// <summary>
/// <para>Voorgesteld aanpassingsnetwerk met de verwachte S11 in dB en, indien
/// bekend, de band waarbinnen het aanpast.</para>
/// </summary>
public sealed record MatchProposal(
    MatchingNetwork Network,
    double S11dB,
    double? BandLowHz,
    double? BandHighHz,
    string Kind)
{
    /// <summary>
    /// Null unless both band edges are known. For example, 863 to 870 MHz gives 7e6.
    /// </summary>
    public double? BandwidthHz =>
        this is { BandLowHz: { } low, BandHighHz: { } high } ? high - low : null;
}
