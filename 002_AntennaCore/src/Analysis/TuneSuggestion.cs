namespace AntennaCore.Analysis;

/// <summary>A bounded re-tune: a range for a length parameter and a range for a match
/// parameter, aimed at a target frequency.</summary>
public sealed record TuneSuggestion(
    string LengthParameter, double LengthMin, double LengthMax,
    string MatchParameter, double MatchMin, double MatchMax,
    double TargetGHz);
