// Stand-in for the OriginalCircuit.Eda.Primitives part of the PcbLib library that
// AltiumFootprintWriter calls: only the members it uses, written from that caller.
namespace OriginalCircuit.Eda.Primitives;

/// <summary>A length in the library's raw units (10000 per mil).</summary>
public readonly record struct Coord(int Raw)
{
    public static Coord FromRaw(int raw) => new(raw);
}

/// <summary>A point in raw units.</summary>
public readonly record struct CoordPoint(Coord X, Coord Y);
