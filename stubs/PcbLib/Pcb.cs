// Stand-in for the OriginalCircuit.Altium.Models.Pcb part of the PcbLib library that
// AltiumFootprintWriter calls: a footprint library of components holding tracks, regions and
// pads. Only the members that writer sets, plus the lists the stand-in's reader fills.
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Altium.Models.Pcb;

public enum PadShape { Round, Rectangular }

public class PcbLibrary
{
    public List<PcbComponent> Components { get; } = new();

    public void Add(PcbComponent component) => Components.Add(component);
}

public class PcbComponent
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<PcbTrack> Tracks { get; } = new();
    public List<PcbRegion> Regions { get; } = new();
    public List<PcbPad> Pads { get; } = new();

    public void AddTrack(PcbTrack track) => Tracks.Add(track);
    public void AddRegion(PcbRegion region) => Regions.Add(region);
    public void AddPad(PcbPad pad) => Pads.Add(pad);
}

public class PcbTrack
{
    public CoordPoint Start { get; set; }
    public CoordPoint End { get; set; }
    public Coord Width { get; set; }
    public int Layer { get; set; }
}

public class PcbRegion
{
    public int Layer { get; set; }
    public int Kind { get; set; }
    public bool IsBoardCutout { get; set; }
    public List<CoordPoint> Outline { get; } = new();

    public static RegionBuilder Create() => new();
}

/// <summary>Builds a region point by point; the cast hands over the region.</summary>
public class RegionBuilder
{
    private readonly PcbRegion _region = new();

    public RegionBuilder OnLayer(int layer) { _region.Layer = layer; return this; }
    public RegionBuilder Kind(int kind) { _region.Kind = kind; return this; }
    public RegionBuilder AddPoint(Coord x, Coord y) { _region.Outline.Add(new CoordPoint(x, y)); return this; }

    public static explicit operator PcbRegion(RegionBuilder builder) => builder._region;
}

public class PcbPad
{
    public string Designator { get; set; } = "";
    public CoordPoint Location { get; set; }
    public int Layer { get; set; }
    public CoordPoint SizeTop { get; set; }
    public CoordPoint SizeMiddle { get; set; }
    public CoordPoint SizeBottom { get; set; }
    public PadShape ShapeTop { get; set; }
    public PadShape ShapeMiddle { get; set; }
    public PadShape ShapeBottom { get; set; }
    public Coord HoleSize { get; set; }
    public bool IsPlated { get; set; }
    public bool IsSurfaceMount { get; set; }
}
