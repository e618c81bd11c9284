using System.Globalization;
using System.Text.RegularExpressions;

namespace AntennaCore.OpenEms;

/// <summary>
/// One reading of the estimated progress, published whenever a status line or an energy point arrives.
/// </summary>
public sealed record ProgressSnapshot(
    /// <summary>The phase the engine is currently in.</summary>
    SimulationPhase Phase,
    /// <summary>Combined estimate: excitation in the first part, then the decay towards the criterion [0..1].</summary>
    double Fraction,
    /// <summary>Estimated wall-clock time left from now, only possible once the decay is being fitted.</summary>
    double? RemainingSeconds,
    /// <summary>Wall-clock time since the engine was started.</summary>
    double ElapsedSeconds,
    /// <summary>Current timestep.</summary>
    long Timestep,
    /// <summary>Timestep where the pulse ends - the progress is excitation-bound until then.</summary>
    long ExcitationTimesteps,
    /// <summary>Latest reading of the absolute logarithmic decay value.</summary>
    double DecayDb,
    /// <summary>The criterion as a positive dB distance - where the fit should reach.</summary>
    double TargetDb,
    /// <summary>Simulation speed in mega cells per second; 0 while the engine has not reported one.</summary>
    double SpeedMCellsPerSecond)
{
    /// <summary>Short description of the phase for the UI.</summary>
    public string PhaseText => Phase switch
    {
        SimulationPhase.Preparing => "Writing the model and mesh",
        SimulationPhase.Setup => "Setting up the FDTD operator",
        SimulationPhase.Excitation => "Exciting the antenna",
        SimulationPhase.Decay => "Waiting for the energy to decay",
        SimulationPhase.PostProcessing => "Reading the port results",
        SimulationPhase.FarField => "Computing the far field (nf2ff)",
        _ => "Finished"
    };
}

/// <summary>
/// Estimates the remaining runtime of an openEMS run from the engine's own stdout signals: with early shutoff
/// the decay usually ends the run long before the timestep limit, so neither an elapsed time nor a
/// fraction-of-the-limit reading is honest for the larger part of a typical run.
/// <para />
/// Two phases: while the pulse is still exciting the field, the progress is bounded by the pulse length
/// (<c>Excitation signal length is: N timesteps</c> on stdout); once the decay has passed 1dB the remaining
/// time is extrapolated from a least-squares fit of the decay over the most recent points.
/// The speed is read from the same status line (<c>Speed: X MC/s</c>).
/// </summary>
public sealed class ProgressEstimator
{
    /// <summary>The status reported a field energy of exactly zero well after the pulse (more than twice its length).</summary>
    public bool NoEnergyAfterPulse => ExcitationTimesteps > 0 && Timestep > 2 * ExcitationTimesteps && FieldEnergy == 0;
    private readonly long _maxTimesteps;
    /// <summary>
    /// The excitation phase alone lifts Fraction to at most 0.4.
    /// </summary>
    private const double ExcitationShare = 0.4;
    private const int FitSamples = 12;

    /// <summary>Status points (wall-clock seconds, negated decay in dB) offered via <see cref="Line"/>; the fit only uses those past 1dB.</summary>
    private readonly List<(double Seconds, double Db)> _energy;

    /// <summary><paramref name="endCriteriaDb"/> is the decay criterion; <paramref name="maxTimesteps"/> is the configured
    /// limit (0 for unknown - then the fit alone has to drive the estimate).</summary>
    public ProgressEstimator(double endCriteriaDb, long maxTimesteps)
    {
        _maxTimesteps = maxTimesteps;
        _energy = [];
        // openEMS reports the decay as an absolute value, so the bounding "how far until the end" is the
        // distance of the stdout value from zero.
        TargetDb = Math.Max(1.0, Math.Abs(endCriteriaDb));
        // NaN keeps NoEnergyAfterPulse false until an energy reading arrives, because NaN never
        // equals zero.
        FieldEnergy = double.NaN;
    }

    /// <summary>Decay to wait for, as a positive dB distance, at least 1dB.</summary>
    public double TargetDb { get; }

    public SimulationPhase Phase { get; private set; } = SimulationPhase.Preparing;

    public long Timestep { get; private set; }

    public long ExcitationTimesteps { get; private set; }

    public double DecayDb { get; private set; }

    public double SpeedMCellsPerSecond { get; private set; }

    public double Fraction { get; private set; }

    public double? RemainingSeconds { get; private set; }

    /// <summary>Energy data points read so far (wall-clock seconds vs. negated decay in dB).</summary>
    public IReadOnlyList<(double Seconds, double Db)> Energy => _energy;

    /// <summary>Absolute field energy in J from the stdout energy line, NaN until the first line with it.</summary>
    public double FieldEnergy { get; private set; }

    /// <summary>Marks a phase boundary reported on stdout.</summary>
    public void Enter(SimulationPhase phase)
    {
        Phase = phase;
        // Relies on the enum order: PostProcessing and every later phase set the reading to
        // complete. A later status line still clamps Fraction back to 0.99.
        if (phase >= SimulationPhase.PostProcessing)
        {
            Fraction = 1;
            RemainingSeconds = 0;
        }
    }

    /// <summary>Offers one stdout line with the wall clock time of its arrival in seconds.</summary>
    public bool Line(string line, double seconds)
    {
        // Checks run in this order and the first match returns, so one line feeds at most one
        // reading.
        Match excitation = ExcitationRegex.Match(line);
        if (excitation.Success)
        {
            ExcitationTimesteps = long.Parse(excitation.Groups[1].Value, CultureInfo.InvariantCulture);
            return true;
        }

        if (line.StartsWith("Create FDTD operator", StringComparison.Ordinal))
        {
            Enter(SimulationPhase.Setup);
            return true;
        }

        if (line.StartsWith("Running FDTD engine", StringComparison.Ordinal))
        {
            Enter(SimulationPhase.Excitation);
            return true;
        }

        if (line.StartsWith("RunFDTD:", StringComparison.Ordinal))
        {
            Enter(SimulationPhase.PostProcessing);
            return true;
        }

        Match status = StatusRegex.Match(line);
        if (!status.Success)
            return false;

        Timestep = long.Parse(status.Groups[1].Value, CultureInfo.InvariantCulture);
        // Speed is optional in the pattern; without it the previous speed is kept.
        if (status.Groups[2].Success)
            SpeedMCellsPerSecond = double.Parse(status.Groups[2].Value, CultureInfo.InvariantCulture);
        // The pattern captures only digits and dots after an optional minus, so DecayDb is never
        // negative; Energy stores it negated.
        DecayDb = double.Parse(status.Groups[3].Value, CultureInfo.InvariantCulture);
        Match energy = EnergyRegex.Match(line);
        if (energy is { Success: true })
            FieldEnergy = double.Parse(energy.Groups[1].Value, CultureInfo.InvariantCulture);
        _energy.Add((seconds, -DecayDb));

        double fraction;
        if (DecayDb >= 1)
        {
            Phase = SimulationPhase.Decay;

            double? rate = DecayRate();
            // Only a positive rate is extrapolated; flat or rising energy leaves Fraction as it
            // was.
            if (rate is > 1e-9)
            {
                // Example: target 50 dB, decay 20 dB and rate 3 dB/s give 10 s left; at 30 s the
                // fraction is 30/40 = 0.75. Past the target the remainder clamps to 0.
                RemainingSeconds = Math.Max(0, (TargetDb - DecayDb) / rate.Value);
                fraction = seconds / (seconds + RemainingSeconds.Value);
            }
            else
            {
                // Not enough decay to fit yet - keep the reading monotonous instead of guessing.
                fraction = Fraction;
            }
        }
        else
        {
            // Only earlier phases are raised, so a phase already past Excitation is kept.
            if (Phase < SimulationPhase.Excitation)
                Phase = SimulationPhase.Excitation;
            RemainingSeconds = null;

            // The full 0.4 is reached at 60% of the pulse. Example: a 100-step pulse at timestep
            // 30 gives 0.4 * 30/60 = 0.2. Without a pulse length this part is 0.
            fraction = ExcitationTimesteps > 0 ? ExcitationShare * Math.Min(1, Timestep / (0.6 * ExcitationTimesteps)) : 0;
        }

        // With a known limit, the share of timesteps done is a lower bound.
        if (_maxTimesteps > 0)
            fraction = Math.Max(fraction, Timestep / (double)_maxTimesteps);

        // The reading never moves backwards and stays below 1; only Enter sets it to 1.
        Fraction = Math.Clamp(Math.Max(Fraction, fraction), 0, 0.99);
        return true;
    }

    /// <summary>Decay rate in dB per second from an ordinary least-squares fit over the most recent points past 1dB,
    /// or null if there are fewer than two of them or they share one time.</summary>
    private double? DecayRate()
    {
        // Db <= -1 selects points past 1dB of decay; only the latest 12 enter the fit.
        List<(double Seconds, double Db)> data = [.. _energy.Where(e => e.Db <= -1).TakeLast(FitSamples)];
        if (data.Count < 2)
            return null;

        double meanSeconds = data.Average(p => p.Seconds), meanDb = data.Average(p => p.Db);
        double denominator = data.Sum(p => (p.Seconds - meanSeconds) * (p.Seconds - meanSeconds));
        // Db falls over time, so the slope is negative and its negation is a positive rate in dB
        // per second; identical times give a zero denominator and null.
        return denominator <= 0 ? null : -data.Sum(p => (p.Seconds - meanSeconds) * (p.Db - meanDb)) / denominator;
    }

    /// <summary>Current estimate as a snapshot for subscribers.</summary>
    public ProgressSnapshot Snapshot(double elapsedSeconds) =>
        new(Phase, Fraction, RemainingSeconds, elapsedSeconds, Timestep, ExcitationTimesteps,
            DecayDb, TargetDb, SpeedMCellsPerSecond);

    // Matches the stdout status lines, for example:
    //   Timestep: 3279 / 306179    (-0.6084 dB)
    //   Timestep: 24352     Speed: 7.3 MC/s    Energy: ~2.371E-11J (-1.593 dB)
    // The pulse length is reported once when it has been generated:
    //   Excitation signal length is: 38 timesteps
    private static readonly Regex StatusRegex = new(@"Timestep:\s*(\d+)(?:.*?Speed:\s*([\d.]+)\s*MC/s)?.*?\(\s*-?\s*([\d.]+)\s*dB\)",
        RegexOptions.Compiled);
    private static readonly Regex ExcitationRegex = new(@"Excitation signal length is:\s*(\d+)\s*timesteps",
        RegexOptions.Compiled);
    private static readonly Regex EnergyRegex = new(@"Energy:\s*~?\s*([\d.]+(?:[eE][-+]?\d+)?)",
        RegexOptions.Compiled);
}
