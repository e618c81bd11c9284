namespace AntennaCore.Tuning;

/// <summary>What ends a parameter's range; None, the default, means nothing does.</summary>
public enum RangeStop { None, Board, Build }

/// <summary>What the optimizer minimises.</summary>
public enum OptimizeGoal { S11AtFrequency, WorstAtTargets, WorstInBand }

/// <summary>How the optimizer searches; Search is the hill climb.</summary>
public enum OptimizeMethod { Search, Bayesian, Sadea }

/// <summary>Scores one set of parameter values: the port results of the design built with them.</summary>
public delegate Task<AntennaCore.OpenEms.PortResults> TuneEvaluator(IReadOnlyDictionary<string, double> values, int run, CancellationToken ct);

/// <summary>Simulates one built copy of the project in <paramref name="dir"/>, here or elsewhere.</summary>
public delegate Task<AntennaCore.OpenEms.SimulationOutput> TuneSimulator(AntennaCore.Model.AntennaProject copy, int run,
    AntennaCore.Geometry.EvaluatedModel model, AntennaCore.Model.SimulationSettings simulation, string dir,
    IProgress<AntennaCore.OpenEms.SimulationProgress>? progress, CancellationToken ct);
