// Stand-in for the maker's licence server: it grants no licence and no trial. Each answer refuses,
// with the reason worked out from what was sent, for the licence window to show.
namespace WebServices;

public static class Licence
{
    public sealed record Request(string Machine, string? Version, string? Licence);

    public static void Map(WebApplication app)
    {
        // The online check at start-up: the PC's state, with the stored licence when there is one.
        app.MapPost("/licence/check", (Request r) => new
        {
            Full = false, Licensed = false, Gpu = false, Trial = (object?)null, Name = (string?)null,
            Reason = string.IsNullOrWhiteSpace(r.Licence)
                ? $"PC {r.Machine} has no licence, and this server grants no trial"
                : Refusal(r),
        });
        // Activation of a pasted licence.
        app.MapPost("/licence/activate", (Request r) => new { Accepted = false, Name = (string?)null, Reason = Refusal(r) });
    }

    private static string Refusal(Request r)
    {
        string text = r.Licence?.Trim() ?? "";
        if (text == "")
            return "No licence was entered";
        var lines = text.Split('\n', StringSplitOptions.TrimEntries);
        if (!lines[0].Contains("BEGIN", StringComparison.OrdinalIgnoreCase) || !lines[^1].Contains("END", StringComparison.OrdinalIgnoreCase))
            return "This is not a whole licence: paste it from the BEGIN line to the END line";
        return $"This server issues no licences, so the licence of {lines.Length - 2} line(s) is not valid for PC {r.Machine}";
    }
}
