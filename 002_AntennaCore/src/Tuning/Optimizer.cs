/*
 * Declares the data for an optimization run: parameters with ranges and soft-bound flags, settings
 * for goal, method, target and band frequencies, run count and dB tolerance, a record per
 * evaluated sample, and the final outcome. The types carry data only.
 */
using System;
using System.Collections.Generic;

namespace AntennaCore.Tuning
{
    public sealed record OptimizeParameter(string Name, double Min, double Max, bool SoftMin = false, bool SoftMax = false);

    public sealed class OptimizeSettings
    {
        public required IReadOnlyList<OptimizeParameter> Parameters { get; init; }
        public OptimizeGoal Goal { get; init; }
        public OptimizeMethod Method { get; init; }
        public required double TargetHz { get; init; }
        public double BandLowHz { get; init; }
        public double BandHighHz { get; init; }
        public int Seed { get; init; } = 20261118;
        /// <summary>
        /// Defaults to an empty array, never null.
        /// </summary>
        public IReadOnlyList<double> TargetsHz { get; init; } = Array.Empty<double>();
        public int MaxRuns { get; init; } = 60;
        public double ToleranceDb { get; init; } = 0.2;
        /// <summary>
        /// Optional callback mapping parameter values to a string; null unless set.
        /// </summary>
        public Func<IReadOnlyDictionary<string, double>, string>? OffBoard { get; init; }
    }

    public sealed record OptimizeSample(
        int Run,
        string Step,
        IReadOnlyDictionary<string, double> Values,
        double GoalDb,
        double ResonanceHz,
        bool ResonanceInSweep,
        double S11DbAtTarget,
        double VswrAtTarget,
        double SearchDb);

    public sealed record OptimizeOutcome(
        IReadOnlyList<OptimizeSample> Samples,
        OptimizeSample Best,
        string Message);
}
