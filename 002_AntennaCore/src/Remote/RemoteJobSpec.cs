using System.Text.Json.Serialization;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>
/// A simulation sent to a remote PC: travels as spec.json beside the openEMS model (antenna.xml) the
/// designer wrote, and the project copy (project.json) the agent draws.
/// </summary>
public sealed class RemoteJobSpec
{
    public const string FileName = "spec.json";
    public const string ProjectFileName = "project.json";

    public string Name { get; set; } = "";
    public SimulationSettings Simulation { get; set; } = new();
    public long CellCount { get; set; }

    /// <summary>The <see cref="RemoteProjectCopy.ForAgent"/> copy, for the picture; null when none came.</summary>
    [JsonIgnore] public AntennaProject? Project { get; set; }

    /// <summary>The agent's folder holding the model, where the solver runs.</summary>
    [JsonIgnore] public string WorkDir { get; set; } = "";
}

/// <summary>A job as the server hands it to an agent.</summary>
public sealed class RemoteAgentJob
{
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The model's size in bytes, as sent.</summary>
    public long Size { get; set; }
    public RemoteJobSpec Spec { get; set; } = new();
}

/// <summary>The latest state of a remote run, as the agent sends it.</summary>
public sealed class RemoteProgress
{
    public ProgressSnapshot? State { get; set; }
    public string? Load { get; set; }
}

/// <summary>A job as the server shows it to the designer that sent it.</summary>
public sealed class RemoteJobStatus
{
    /// <summary>queued, assigned, running, done, failed, cancelled or stopped.</summary>
    public string Status { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>The agent that took it, as it describes itself.</summary>
    public string Agent { get; set; } = "";
    public RemoteProgress? Progress { get; set; }
    /// <summary>The log lines from the asked line on, and the line count so far.</summary>
    public string[] Log { get; set; } = [];
    public int LogCount { get; set; }
}
