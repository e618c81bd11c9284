using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace AntennaCore.Licensing;

/// <summary>
/// An error the program met: shown in the error window, sent to the maker as one line when the user
/// agrees, and kept for the next start when the program could not show it.
/// </summary>
public sealed class ErrorReport
{
    public DateTime Time { get; init; }
    public string Message { get; init; } = "";
    public string Details { get; init; } = "";

    /// <summary>One line: where, what and in which method.</summary>
    public string Summary { get; init; } = "";

    public static string PendingPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelroRen", "last error.json");

    public static ErrorReport From(Exception ex, string where)
    {
        // A task's fault arrives wrapped; its one inner fault is the error.
        var e = ex is AggregateException { InnerExceptions.Count: 1 } a ? a.InnerExceptions[0] : ex;
        var method = new StackTrace(e).GetFrame(0)?.GetMethod();
        string at = method is null ? "" : $" in {method.DeclaringType?.Name}.{method.Name}";
        return new ErrorReport
        {
            Time = DateTime.Now,
            Message = e.Message,
            Details = ex.ToString(),
            Summary = $"{where}: {e.GetType().Name}{at}: {e.Message}".ReplaceLineEndings(" "),
        };
    }

    /// <summary>Kept for TakePending at the next start; a report that cannot be written is lost.</summary>
    public void SaveForNextStart()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
            File.WriteAllText(PendingPath, JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The report saved by the last run, once: it is removed as it is taken.</summary>
    public static ErrorReport? TakePending()
    {
        try
        {
            if (!File.Exists(PendingPath)) return null;
            string json = File.ReadAllText(PendingPath);
            File.Delete(PendingPath);
            return JsonSerializer.Deserialize<ErrorReport>(json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Sends one line of 255 bytes at most: the summary, the program version, the system and this PC's ID.</summary>
    public void Send()
    {
        string tail = $" | {Online.Version} | {RuntimeInformation.OSDescription} | {MachineId.Current()}";
        string summary = Summary;
        while (summary.Length > 0 && Encoding.UTF8.GetByteCount(summary + tail) > 255)
            summary = summary[..^1];
        try { Online.Send("/errors", summary + tail); }
        catch (Exception e) when (Online.Unreachable(e)) { }
    }

    /// <summary>Sends the project (its .json) to reproduce the error.</summary>
    public void SendProject(string name, string content)
    {
        try { Online.Send("/errors/project?name=" + Uri.EscapeDataString(name), content, "application/json"); }
        catch (Exception e) when (Online.Unreachable(e)) { }
    }
}
