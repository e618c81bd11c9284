using System.Globalization;

namespace AntennaCore.OpenEms;

/// <summary>The performance figures of a run and how they rate.</summary>
public sealed class PerformanceReport
{
    /// <summary>A frequency in GHz as the reports write it, e.g. "2.441 GHz".</summary>
    public static string Ghz(double hz) => (hz / 1e9).ToString("0.###", CultureInfo.InvariantCulture) + " GHz";
}
