using System;
using System.IO;
using System.Text.Json;

namespace AntennaCore.Licensing;

/// <summary>A trial as the licence server counts it.</summary>
public sealed record TrialState(bool Active, int DaysLeft);

/// <summary>What an accepted licence says: whom it is for.</summary>
public sealed record LicenceInfo(string Name);

/// <summary>
/// What this copy may do. Only the licence server's answer sets it: until CheckOnline has had one, and
/// whenever the server cannot be reached, nothing is allowed.
/// </summary>
public static class Edition
{
    private sealed record Answer(bool Full, bool Licensed, bool Gpu, TrialState? Trial, string? Name, string? Reason);
    private sealed record Activation(bool Accepted, string? Name, string? Reason);
    private sealed record Latest(string? Version, string? Notes);

    private static Answer _state = new(false, false, false, null, null, "the licence has not been checked");

    public static bool IsFull => _state.Full;
    public static bool IsLicensed => _state.Licensed;
    public static bool IsTrial => !_state.Licensed && _state.Trial is { Active: true };
    public static bool GpuAllowed => _state.Gpu;

    /// <summary>The trial, or null when the server names none.</summary>
    public static TrialState? TrialStatus => _state.Trial;

    /// <summary>Why the stored licence was not accepted; null when there is none or it was.</summary>
    public static string? Problem { get; private set; }

    /// <summary>A newer version than this one, with its notes, as the last check found; else null.</summary>
    public static string? NewerVersion { get; private set; }
    public static string? NewerVersionNotes { get; private set; }

    public static string LicensePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelroRen", "licence.lic");

    /// <summary>Asks the licence server about this PC and its stored licence, then the latest version.</summary>
    public static void CheckOnline()
    {
        string? licence = StoredLicence();
        try
        {
            _state = Online.Ask<Answer>("/licence/check", new { Machine = MachineId.Current(), Online.Version, Licence = licence })
                ?? throw new JsonException("no answer");
        }
        catch (Exception e) when (Online.Unreachable(e))
        {
            _state = new(false, false, false, null, null, "the licence server could not be reached (" + e.Message + ")");
        }
        Problem = licence is not null && !_state.Licensed ? _state.Reason : null;
        try
        {
            var latest = Online.Get<Latest>("/version");
            bool newer = Version.TryParse(latest?.Version, out var v) && Version.TryParse(Online.Version, out var mine) && v > mine;
            NewerVersion = newer ? latest!.Version : null;
            NewerVersionNotes = newer ? latest!.Notes ?? "" : null;
        }
        catch (Exception e) when (Online.Unreachable(e)) { NewerVersion = NewerVersionNotes = null; }
    }

    /// <summary>One line on the edition, without a full stop.</summary>
    public static string Describe() =>
        IsLicensed ? "Licensed to " + _state.Name
        : IsTrial ? $"Trial, {_state.Trial!.DaysLeft} day{(_state.Trial.DaysLeft == 1 ? "" : "s")} left"
        : Problem is null && _state.Reason is { } why ? "Not licensed: " + why
        : "Not licensed";

    /// <summary>
    /// Has the licence server check the licence for this PC. Only an accepted one is stored, and the
    /// edition is then asked again; a refusal throws LicenseException with the server's reason.
    /// </summary>
    public static LicenceInfo Install(string text)
    {
        Activation answer;
        try
        {
            answer = Online.Ask<Activation>("/licence/activate", new { Machine = MachineId.Current(), Online.Version, Licence = text.Trim() })
                ?? throw new JsonException("no answer");
        }
        catch (Exception e) when (Online.Unreachable(e))
        {
            throw new LicenseException("The licence server could not be reached: " + e.Message);
        }
        if (!answer.Accepted)
            throw new LicenseException(answer.Reason ?? "The licence was not accepted");
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        File.WriteAllText(LicensePath, text.Trim());
        CheckOnline();
        return new LicenceInfo(answer.Name ?? "");
    }

    /// <summary>Tells the server of a run ("app &lt;preset&gt;"); a report that does not arrive is dropped.</summary>
    public static void ReportRun(string what)
    {
        try { Online.Send("/runs", $"{what} | {Online.Version} | {MachineId.Current()}"); }
        catch (Exception e) when (Online.Unreachable(e)) { }
    }

    private static string? StoredLicence()
    {
        try { return File.Exists(LicensePath) ? File.ReadAllText(LicensePath) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
