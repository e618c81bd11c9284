namespace AntennaCore.Analysis;

/// <summary>How well a figure meets its goal.</summary>
public enum Rating { Good, Fair, Poor, Unknown }

/// <summary>What the designer can do for an advice; None is the default.</summary>
public enum AdviceAction { None, UseStandard, SetEndCriteriaAccurate, WidenSweep, TuneParameter }

/// <summary>The outcome of one design check.</summary>
public enum CheckStatus { Pass, Warning, Fail }
