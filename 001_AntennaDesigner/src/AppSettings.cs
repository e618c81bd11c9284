using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AntennaDesigner;

/// <summary>
/// User preferences kept between runs. Stored in the user's app-data
/// folder as json; a missing or unreadable file just means defaults.
/// The OpenEMS path is remembered here too.
/// </summary>
public class AppSettings
{
    public const int MaxRecent = 10;

    /// <summary>
    /// True when no settings file existed yet, i.e. the app's first start.
    /// </summary>
    [JsonIgnore]
    public bool FirstStart { get; set; }
    public string OpenEmsPath { get; set; } = "";
    public bool TourDone { get; set; }
    public string LastProject { get; set; } = "";
    public List<string> RecentProjects { get; set; } = new();
    public string DemFolder { get; set; } = "";
    public string RangeA { get; set; } = "";
    public string RangeB { get; set; } = "";
    public string RangeMap { get; set; } = "Satellite";
    public bool RangeBuildings { get; set; } = true;
    /// <summary>Use a GPU for the simulation when one is present.</summary>
    public bool UseGpu { get; set; } = true;
    /// <summary>Open the report automatically when a simulation finishes.</summary>
    public bool ShowReportAfterRun { get; set; } = true;
    public bool RemoteGpu { get; set; }
    /// <summary>
    /// Another computer's GPU server, as host:port.
    /// </summary>
    public string RemoteGpuServer { get; set; } = "";
    /// <summary>The key for <see cref="RemoteGpuServer"/>, for servers that need one.</summary>
    public string RemoteGpuKey { get; set; } = "";
    /// <summary>
    /// A version the user has chosen to skip.
    /// </summary>
    public string SkippedVersion { get; set; } = "";

    /// <summary>
    /// Allow another computer on the network to use this one's GPU.
    ///
    /// Serialised under its old name, ShareThisPc, so existing settings
    /// files keep the value.
    /// </summary>
    [JsonPropertyName("ShareThisPc")]
    public bool ShareGpu { get; set; }

    /// <param name="path">The project's full path, directory included - two
    /// projects with the same name in different folders are not the same
    /// project.</param>
    public void AddRecent(string path)
    {
        // Case-insensitive match, so re-adding a path moves it to the front with the casing just
        // given. Example: with 10 entries a new path makes 11 and the oldest is dropped; an
        // existing path keeps the count at 10.
        RecentProjects.RemoveAll(p =>
            string.Equals(p, path, System.StringComparison.OrdinalIgnoreCase));
        RecentProjects.Insert(0, path);
        if (RecentProjects.Count > MaxRecent)
            RecentProjects.RemoveRange(MaxRecent, RecentProjects.Count - MaxRecent);
    }

    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "LW RF Studio", "settings.json");

    public static AppSettings Load()
    {
        // Checked before reading, so a file that exists but can't be read or parsed gives defaults
        // with FirstStart false.
        bool existed = File.Exists(FilePath);
        try
        {
            // A file holding just null gives defaults too; properties absent from the file keep
            // their initialisers.
            if (existed)
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (System.Exception ex) when (ex is IOException or JsonException)
        {
            // An unreadable file just means defaults
        }
        // Only IO and JSON errors fall back to defaults; other exceptions, such as access denied,
        // propagate.
        return new AppSettings { FirstStart = !existed };
    }

    public void Save()
    {
        // The folder may not exist before the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
            new JsonSerializerOptions { WriteIndented = true }));
    }
}
