namespace AntennaCore.Propagation;

/// <summary>
/// Grondsoort voor de reflectie- en diffractieberekening: relatieve
/// permittiviteit en geleidbaarheid in S/m.
/// </summary>
public sealed record Ground(string Name, double EpsilonR, double Sigma)
{
    /// <summary>
    /// ToString returns only Name, so a list shows a ground by its name.
    /// </summary>
    public override string ToString() => Name;

    public static readonly Ground[] All =
    [
        new("Average ground", 15, 0.005),
        new("Wet ground", 30, 0.01),
        new("Dry ground", 3, 0.0001),
        new("Fresh water", 80, 0.001),
        new("Sea water", 70, 5),
    ];
}
