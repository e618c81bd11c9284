// Stand-in for OpenStreetMap's Overpass API, for the building footprints the range tool draws and counts:
// it answers an Overpass query for the buildings in a box, in Overpass's JSON, with the buildings of its
// data file (a few made-up buildings, default buildings.json beside the program) that reach into it.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebServices;

public static class Buildings
{
    private static readonly Regex Box = new(@"\(\s*([-+.\d]+)\s*,\s*([-+.\d]+)\s*,\s*([-+.\d]+)\s*,\s*([-+.\d]+)\s*\)");

    public static void Map(WebApplication app, string file)
    {
        // Overpass takes the query as the form or query field "data".
        app.MapPost("/api/interpreter", async (HttpRequest q) => Answer(file, (await q.ReadFormAsync())["data"].ToString()));
        app.MapGet("/api/interpreter", (string data) => Answer(file, data));
    }

    private static IResult Answer(string file, string query)
    {
        var m = Box.Match(query);
        if (!m.Success) return Results.BadRequest("The query names no box (south,west,north,east).");
        double[] b = [.. Enumerable.Range(1, 4).Select(i => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture))];
        var all = JsonNode.Parse(File.ReadAllText(file))!["elements"]!.AsArray();
        // A building whose extent overlaps the box, as Overpass takes a way that crosses it.
        var found = all.Where(e =>
        {
            var lat = e!["geometry"]!.AsArray().Select(p => (double)p!["lat"]!).ToList();
            var lon = e["geometry"]!.AsArray().Select(p => (double)p!["lon"]!).ToList();
            return lat.Max() >= b[0] && lat.Min() <= b[2] && lon.Max() >= b[1] && lon.Min() <= b[3];
        });
        return Results.Json(new JsonObject { ["version"] = 0.6, ["elements"] = new JsonArray([.. found.Select(e => e!.DeepClone())]) });
    }
}
