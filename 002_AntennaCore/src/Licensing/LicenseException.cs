using System;

namespace AntennaCore.Licensing;

/// <summary>A licence was refused; the message says why, for the licence window to show.</summary>
public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
}
