// Stand-in for the maker's update check and report services: it answers the latest version from its
// version file, and stores the error reports, projects, run reports and usage uploads it is sent.
using System.Text;

namespace WebServices;

public static class Reports
{
    private static readonly object Gate = new();

    public static void Map(WebApplication app, string data, string latest)
    {
        // The version file as it is now, so it can be changed while the server runs.
        app.MapGet("/version", () => Results.Text(File.ReadAllText(latest), "application/json"));
        // One line each: error reports and run reports.
        app.MapPost("/errors", async (HttpRequest q) => Append(data, "errors.txt", await Body(q)));
        app.MapPost("/runs", async (HttpRequest q) => Append(data, "runs.txt", await Body(q)));
        // Whole files each: the projects sent with an error report, and the usage uploads.
        app.MapPost("/errors/project", async (HttpRequest q, string name) => Store(data, "projects", name, await Body(q)));
        app.MapPost("/uploads", async (HttpRequest q) => Store(data, "uploads", "run", await Body(q)));
    }

    private static async Task<string> Body(HttpRequest q)
    {
        using var reader = new StreamReader(q.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static IResult Append(string data, string file, string text)
    {
        string line = DateTime.UtcNow.ToString("u") + "\t" + text.ReplaceLineEndings(" ");
        lock (Gate)
        {
            Directory.CreateDirectory(data);
            File.AppendAllText(Path.Combine(data, file), line + "\n");
        }
        return Results.Ok(new { Stored = file, Bytes = Encoding.UTF8.GetByteCount(text) });
    }

    private static IResult Store(string data, string folder, string name, string text)
    {
        string safe = string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        string path = Path.Combine(data, folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}-{safe}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return Results.Ok(new { Stored = Path.GetFileName(path), Bytes = Encoding.UTF8.GetByteCount(text) });
    }
}
