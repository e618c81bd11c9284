namespace AntennaCore.Model;

using System.Text.Json.Serialization;

/// <summary>
/// Settings for the openEMS FDTD run.  Resolutions are grid spacings in the project length unit.
/// </summary>
public class SimulationSettings
{
    public double   FStartGHz        { get; set; } = 2.0;
    public double   FStopGHz         { get; set; } = 3.0;
    public int      FrequencyPoints  { get; set; } = 401;

    // mesh policy
    public double     FineResolution    { get; set; } = 0.25;   // grid spacing allowed near a surface to be simulated, in the project length unit
    public double     MinResolution     { get; set; } = 0.05;
    /// <summary>
    /// Cells kept in the substrate, however thick it is.
    /// </summary>
    public int        SubstrateCells    { get; set; } = 4;
    /// <summary>
    /// Grading of the mesh away from the board, as the ratio between one cell and the next.
    /// </summary>
    public double     GradingRatio      { get; set; } = 1.3;
    /// <summary>
    /// Refine the grid across the whole board at <see cref="FineResolution"/> rather than only under the
    /// antenna.
    /// </summary>
    public bool       WholeBoardMesh    { get; set; } = true;
    public string     ExcitedFeed       { get; set; } = "";     // empty = first enabled feed
    public double     AutoAirWavelengths{ get; set; } = DefaultAutoAirWavelengths;    // metal-to-air margin derived from the highest stop frequency
    public double     AirMargin         { get; set; }
    public BoundaryType Boundary        { get; set; } = BoundaryType.PML_8;
    public int        MaxTimesteps      { get; set; } = 300000;
    public double     EndCriteriaDb     { get; set; } = -40;    // stop once energy has decayed by this much

    public bool FarField           { get; set; } = true;
    public int  Threads      { get; set; }
    public bool WaveField  { get; set; }
    /// <summary>
    /// The frequency an antenna's pattern, gain and polarisation are reported at.  Zero or less
    /// takes the middle of the sweep.
    /// </summary>
    public double FarFieldGHz { get; set; }
    /// <summary>
    /// E.g. the default 2 to 3 GHz sweep gives 2.5e9 Hz.
    /// </summary>
    public double FarFieldFrequencyHz =>
        (FarFieldGHz > 0 ? FarFieldGHz : .5 * (FStartGHz + FStopGHz)) * 1e9;
    public double     FarFieldStepDeg  { get; set; } = 2;        // theta/phi sampling
    public bool       CurrentDistribution { get; set; } = true;

    // Three named presets, and an edited one.
    [JsonIgnore] public bool IsQuick => AccurateSettings != null;
    /// <summary>
    /// Standard means kept accurate settings exist. A fast estimate keeps them too, which is why
    /// Preset tests IsFast before IsQuick.
    /// </summary>
    public bool IsFast { get; set; }

    /// <summary>
    /// Marks settings edited by hand; <see cref="Preset"/> then reads as custom.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Custom { get; set; }

    /// <summary>The preset the settings currently stand at.</summary>
    [JsonIgnore]
    public SimulationPreset Preset =>
        Custom ? SimulationPreset.Custom
               : IsFast  ? SimulationPreset.Fast
               : IsQuick ? SimulationPreset.Standard
               :           SimulationPreset.Accurate;

    /// <summary>
    /// The levers the presets move, as one culture-invariant string.
    /// </summary>
    public string PresetSignature() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{FineResolution}|{MinResolution}|{SubstrateCells}|{GradingRatio}|{WholeBoardMesh}|{EndCriteriaDb}");

    /// <summary>Applies a named preset; a custom one is left as it is.</summary>
    public void ChoosePreset(SimulationPreset preset)
    {
        if (preset == SimulationPreset.Custom) return;
        if (Custom && IsQuick)   // hand edits on quick settings: restore the kept
            ApplyAccurate();     // accurate ones first.
        // Cleared before applying, so the chosen preset reads as itself afterwards.
        Custom = false;
        switch (preset)
        {
            case SimulationPreset.Fast:     ApplyFastEstimate(); break;
            case SimulationPreset.Standard: ApplyQuick();        break;
            default:                        ApplyAccurate();     break;
        }
    }

    /// <summary>
    /// Coarsens the mesh for a quick pass and remembers what <see cref="ApplyAccurate"/>
    /// restores before overwriting anything.
    /// </summary>
    public void ApplyQuick()
    {
        // Fast settings are restored first, and already-quick ones return early, so coarsening
        // never compounds. From defaults: fine 0.25 becomes 0.4, min 0.05 becomes 0.1, substrate
        // cells 4 become 3, air 0.5 becomes 0.25 wavelengths, and the end criterion -40 becomes
        // -30 dB.
        if (IsFast) ApplyAccurate();
        if (IsQuick) return;

        AccurateSettings = AccuracySettings.From(this);   // restored by `ApplyAccurate`

        FineResolution      = Math.Round(FineResolution * 1.6, 3);
        MinResolution       = Math.Round(MinResolution * 2, 3);
        SubstrateCells      = Math.Max(2, SubstrateCells - 1);
        AutoAirWavelengths  = Math.Min(AutoAirWavelengths, .25);
        EndCriteriaDb       = Math.Max(EndCriteriaDb, -30);
        WholeBoardMesh      = false;
    }

    /// <summary>Coarsens further than <see cref="ApplyQuick"/>, which it goes through first.</summary>
    public void ApplyFastEstimate()
    {
        if (IsFast) return;
        // Starts from the accurate settings, so from defaults: fine 0.4 becomes 0.6, min 0.1
        // becomes 0.15, substrate 2 cells, grading 1.5, end -20 dB and no far field. The kept
        // accurate settings remain, so ApplyAccurate still restores them.
        if (IsQuick) ApplyAccurate();
        ApplyQuick();

        IsFast = true;
        FineResolution     = Math.Round(FineResolution * FastGradingRatio, 3);
        MinResolution      = Math.Round(MinResolution * FastGradingRatio, 3);
        SubstrateCells     = 2;
        GradingRatio       = Math.Max(GradingRatio, FastGradingRatio);
        EndCriteriaDb      = Math.Max(EndCriteriaDb, -20);
        FarField           = false;
    }

    /// <summary>Restores settings kept by <see cref="ApplyQuick"/>, or tightens toward the defaults when none were kept.</summary>
    public void ApplyAccurate()
    {
        if (AccurateSettings is { } accurate) accurate.ApplyTo(this);
        else
        {
            // No kept settings: at least as fine as the defaults.
            var baseline = new SimulationSettings();
            // Takes the finer of the current and default value for each lever, e.g. fine 0.4
            // becomes 0.25 while 0.1 stays 0.1.
            FineResolution      = Math.Min(FineResolution, baseline.FineResolution);
            MinResolution       = Math.Min(MinResolution, baseline.MinResolution);
            SubstrateCells      = Math.Max(SubstrateCells, baseline.SubstrateCells);
            GradingRatio        = Math.Min(GradingRatio, baseline.GradingRatio);
            AutoAirWavelengths  = Math.Max(AutoAirWavelengths, baseline.AutoAirWavelengths);
            EndCriteriaDb       = Math.Min(EndCriteriaDb, baseline.EndCriteriaDb);
            FarField            = true;
            WholeBoardMesh      = true;
        }
        // Clearing both makes Preset read as Accurate unless Custom is set.
        AccurateSettings = null;
        IsFast = false;
    }

    /// <summary>
    /// Serialised, so a quick or fast state survives save and load.
    /// </summary>
    public AccuracySettings? AccurateSettings { get; set; }

    public const double DefaultAutoAirWavelengths = .5;
    public const double FastGradingRatio          = 1.5;
}

/// <summary>A snapshot of every setting <see cref="SimulationSettings.ApplyQuick"/> changes.</summary>
public class AccuracySettings
{
    public double FineResolution     { get; set; }
    public double MinResolution      { get; set; }
    public int    SubstrateCells     { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]   // zero when absent; ApplyTo then
    public double GradingRatio       { get; set; }                     //   leaves the ratio as it is
    /// <summary>
    /// These defaults apply when a stored snapshot lacks the member.
    /// </summary>
    public double AutoAirWavelengths { get; set; } = .5;
    public double EndCriteriaDb      { get; set; }
    public bool   FarField           { get; set; }
    public bool   WholeBoardMesh     { get; set; } = true;

    public static AccuracySettings From(SimulationSettings s) => new()
    {
        FineResolution = s.FineResolution, MinResolution = s.MinResolution,
        SubstrateCells = s.SubstrateCells, GradingRatio = s.GradingRatio,
        AutoAirWavelengths = s.AutoAirWavelengths,
        EndCriteriaDb = s.EndCriteriaDb, FarField = s.FarField,
        WholeBoardMesh = s.WholeBoardMesh
    };

    public void ApplyTo(SimulationSettings s)
    {
        s.FineResolution     = FineResolution;
        s.MinResolution      = MinResolution;
        s.SubstrateCells     = SubstrateCells;
        if (GradingRatio > 0) s.GradingRatio = GradingRatio;
        s.AutoAirWavelengths = AutoAirWavelengths;
        s.EndCriteriaDb      = EndCriteriaDb;
        s.FarField           = FarField;
        s.WholeBoardMesh     = WholeBoardMesh;
    }
}
