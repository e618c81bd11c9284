namespace AntennaCore.Analysis;

using AntennaCore.OpenEms;

/// <summary>
/// What a finished run can honestly say about a design — as advice
/// rather than as criticism.
///
/// The point is the wording.  When a run misses its target the naive
/// verdict is "this antenna is wrong", which is not what the
/// simulation said.  The simulation said that *this* size, *this*
/// substrate, *this* excitation radiate at that frequency; a design
/// with different numbers might well hit the target exactly.  So a
/// miss is reported as the fact it is, and the most useful statements
/// are forward-looking — "a design whose length is this much lower
/// will sit on the target" — because those are the ones that lead
/// somewhere.
///
/// Everything here reads a single finished run, through
/// <see cref="DesignAdvisor"/>.  It states a frequency or names an
/// application only where the run supports doing so; everywhere else
/// it stays general.
/// </summary>
public sealed class DesignAnalysis {

    /// <summary>
    /// Init-only, so the target is fixed once the analysis is built.
    /// </summary>
    public double TargetHz { get; init; }
    public AntennaGeometry? Geometry { get; set; }

    /// <summary>
    /// The first resonance below the working one, or null.
    ///
    /// A run will quite often report a lower resonance rather than the
    /// intended one.  Naming the lower candidate in the verdict makes
    /// that legible at a glance instead of being inferable from the
    /// plot alone.
    /// </summary>
    public Dip? Fundamental { get; set; }

    /// <summary>The dip the analysis acts on — on target if there is one, else the deepest.</summary>
    public Dip? Working { get; set; }

    /// <summary>The stopband the verdict is judged against, or null.</summary>
    public double? TargetDb { get; set; }

    /// <summary>The band to share, or null when none is named.</summary>
    public (double LowHz, double HighHz)? Band { get; set; }

    /// <summary>True when the working dip is on target.</summary>
    public bool OnFrequency { get; set; }

    /// <summary>The one-line verdict at the head of the report.</summary>
    public string Verdict { get; set; } = "";

    /// <summary>The verdict's rating.</summary>
    public Rating VerdictRating { get; set; } = Rating.Unknown;

    /// <summary>
    /// Get-only and never null; callers fill it in the rank order the report should show.
    /// </summary>
    public List<Advice> Items { get; } = [];

    /// <summary>
    /// The facts the run itself measured — what was observed, not advised.
    ///
    /// Kept apart from <see cref="Items"/> because the two are read
    /// differently: the items are ranked and carry a recommendation,
    /// while these are simply stated.
    /// </summary>
    public List<(string Label, string Value)> Facts { get; } = [];

    /// <summary>Every measured dip.</summary>
    public List<Dip> Dips { get; set; } = [];

    /// <summary>How each swept parameter moves the response.</summary>
    public List<ParameterEffect> Effects { get; set; } = [];

    /// <summary>The whole analysis as report text, for a save.</summary>
    public string ToText(string title) {
        var s = new System.Text.StringBuilder();
        s.AppendLine(title).AppendLine();
        s.AppendLine(Verdict).AppendLine();

        // The report holds only the title, verdict, advice items and facts, in that order; dips,
        // effects, band and geometry are not written.
        foreach (var a in Items) {
            s.AppendLine($"[{DesignAdvisor.Word(a.Rating)}] {a.Title}");
            // An empty evidence or to-do string drops its line, so an item may print as its
            // bracketed rating and title alone.
            if (a.Evidence != "") s.AppendLine("  " + a.Evidence);
            if (a.ToDo != "") s.AppendLine("  What to do: " + a.ToDo);
            // The blank line after each item also separates the last item from the facts.
            s.AppendLine();
        }

        // Facts print one "label: value" per line in list order, with no blank lines between them.
        foreach (var (label, value) in Facts)
            s.AppendLine($"{label}: {value}");

        return s.ToString();
    }
}
