namespace AntennaCore.Tuning;

/// <summary>
/// Raised when a run hits a limit it cannot cross. The tuning loop catches it, stops with the
/// outcome reached and reports the exception's message.
/// </summary>
public sealed class TunerLimitException : Exception
{
    /// <summary>
    /// Creates an exception with a message naming the limit reached.
    /// </summary>
    public TunerLimitException(string message) : base(message)
    {
    }
}
