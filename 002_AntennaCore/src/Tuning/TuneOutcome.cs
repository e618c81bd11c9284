namespace AntennaCore.Tuning;

/// One outcome of a tuning session: every measured sample, the best sample, and a short
/// plain-English `Message` describing the result.
public sealed record TuneOutcome(
    IReadOnlyList<TuneSample> Samples,
    TuneSample? Best,
    string Message);
