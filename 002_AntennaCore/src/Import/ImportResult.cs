using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// A board read from a file: the project it became, what the reader warned about, and the feed
/// places on offer. PlaceFeed takes an index into FeedChoices followed by OtherPads; PlaceFeedAt
/// a point in mm. Both add their warnings to the list they are given and answer whether the feed
/// was placed.
/// </summary>
public sealed class ImportResult
{
    public AntennaProject Project { get; init; } = new();
    public List<string> Warnings { get; } = [];
    public List<string> FeedChoices { get; } = [];
    public List<string> OtherPads { get; } = [];
    public Func<int, List<string>, bool>? PlaceFeed { get; set; }
    public Func<double, double, List<string>, bool>? PlaceFeedAt { get; set; }
}

/// <summary>One piece of copper read from a board: its outline paths on a layer; Plated marks pads and vias that go through.</summary>
public sealed record CopperItem(string Layer, PathsD Paths, bool Plated = false, string Name = "");
