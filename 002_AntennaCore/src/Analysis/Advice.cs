using System.Numerics;
using AntennaCore.OpenEms;

namespace AntennaCore.Analysis;

/// <summary>One piece of advice keyed to a design parameter, with the math behind it.</summary>
/// <param name="Rating">How urgent the advice is.</param>
/// <param name="Title">A short headline.</param>
/// <param name="Evidence">What the advisor measured, including the math.</param>
/// <param name="ToDo">What to change to act on it.</param>
public sealed record Advice(Rating Rating, string Title, string Evidence, string ToDo = "")
{
    /// <summary>What applying this advice does.
    /// <see cref="AdviceAction.None"/> is the default.</summary>
    public AdviceAction Action { get; init; } = AdviceAction.None;

    /// <summary>A one-phrase label for the verb, so the host
    /// does not hard-code theirs. Empty by default.</summary>
    public string ActionText { get; init; } = "";

    /// <summary>A bounded re-tune this advice carries, or <c>null</c> when it does not say
    /// what to change.</summary>
    public TuneSuggestion? Tune { get; init; }

    /// <summary>The frequency, in GHz, the solve that produced this advice swept from;
    /// <c>0</c> when there is no sweep.</summary>
    public double SweepStartGHz { get; init; }

    /// <summary>The solve's upper sweep edge in GHz; <c>0</c> when there is no sweep.</summary>
    public double SweepStopGHz { get; init; }
}
