using System;
using System.IO;
using System.Text.Json;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>
/// What the remote-GPU agent needs to serve the server: the account, the server URL and the openEMS to run.
/// </summary>
/// <remarks>
/// Kept in %APPDATA%\SelroRen\agent.json.
/// </remarks>
public sealed class AgentSettings
{
    /// <summary>
    /// Used when the file is absent, unreadable or lacks this property.
    /// </summary>
    public string Server { get; set; } = "https://midarex.org";
    public string Key { get; set; } = "";
    public string OpenEms { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Who the key belongs to: shown instead of the key.</summary>
    public string Owner { get; set; } = "";

    /// <summary>The key was created by the pairing; a manually set key is trusted as is.</summary>
    public bool BuiltIn { get; set; }

    /// <summary>
    /// A non-empty SELROREN_AGENT_SETTINGS replaces the whole path. Empty or unset uses the
    /// default.
    /// </summary>
    public static string FilePath => Environment.GetEnvironmentVariable("SELROREN_AGENT_SETTINGS") is { Length: > 0 } path
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelroRen", "agent.json");

    public static AgentSettings Load()
    {
        try
        {
            // A file holding JSON null also yields defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(FilePath)) ?? new AgentSettings()
                : new AgentSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AgentSettings(); // unreadable settings do not stop the agent: it goes on with defaults
        }
    }

    public void Save()
    {
        // The folder may not exist on the first save. FilePath always has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The key is written in plain JSON along with every other property.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>openEMS to run: a configured path that still exists, else the one found on this machine.</summary>
    public string OpenEmsExe() => File.Exists(OpenEms) ? OpenEms : OpenEmsRunner.FindOpenEms();
}
