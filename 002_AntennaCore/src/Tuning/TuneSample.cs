namespace AntennaCore.Tuning;

/// One resonance measurement: `Run` is the geometry revision and `Step` labels the
/// measurement within the session.
/// `Values` is a snapshot of the numeric parameters at the time the measurement
/// was taken.
public sealed record TuneSample(
    int Run,
    string Step,
    IReadOnlyDictionary<string, double> Values,
    double ResonanceHz,
    bool ResonanceInSweep,
    double S11DbAtTarget,
    double VswrAtTarget,
    double BandwidthHz = double.NaN,
    double FrequencyStepHz = 0)
{
    /// Signed relative offset of the measured resonance from the tuning target: positive when
    /// the measured resonance is high, negative when it is low.
    public double Offset(double targetHz) => (ResonanceHz - targetHz) / targetHz;
}
