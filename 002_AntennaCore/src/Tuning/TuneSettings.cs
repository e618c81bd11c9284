/*
 * Holds tuning settings: a required target frequency, a required length parameter with its range,
 * an optional match parameter with range, and limits with defaults such as 16 runs and 3 rounds.
 */
namespace AntennaCore.Tuning
{
    public sealed class TuneSettings
    {
        public required double TargetHz { get; init; }
        public required string LengthParameter { get; init; }
        public required double LengthMin { get; init; }
        public required double LengthMax { get; init; }
        public string? MatchParameter { get; init; }
        public double MatchMin { get; init; }
        public double MatchMax { get; init; }
        public double Tolerance { get; init; } = 0.005;
        public double BandShare { get; init; } = 0.1;
        public int MaxRuns { get; init; } = 16;
        public int MaxRounds { get; init; } = 3;
        public double MatchImprovementDb { get; init; } = 0.5;
    }
}
