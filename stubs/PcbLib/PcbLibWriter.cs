// Stand-in for the OriginalCircuit.Altium.Serialization.Writers part of the PcbLib library that
// AltiumFootprintWriter calls. It writes the library as a compound file: a FileHeader stream, a
// Library storage listing the component storages, and one storage per component whose Data stream
// holds its name, description, tracks, regions and pads as binary records in raw units.
using System.Text;
using OpenMcdf;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Altium.Serialization.Writers;

public class PcbLibWriter
{
    public const string Header = "PCB 6.0 Binary Library File";
    public const byte PadRecord = 2, TrackRecord = 4, RegionRecord = 11;

    public void Write(PcbLibrary library, Stream stream)
    {
        using RootStorage root = RootStorage.Create(stream, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen);
        Put(root, "FileHeader", w => w.Write(Header));
        // Storage names are at most 31 characters, without / \ : ! and unique.
        HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase) { "FileHeader", "Library" };
        List<string> names = [];
        foreach (PcbComponent c in library.Components)
        {
            string stem = new(c.Name.Select(ch => "/\\:!".Contains(ch) ? '_' : ch).Take(31).ToArray()), name = stem;
            for (int k = 2; !taken.Add(name); k++) name = stem[..Math.Min(stem.Length, 31 - $"_{k}".Length)] + $"_{k}";
            names.Add(name);
            Put(root.CreateStorage(name), "Data", w => WriteComponent(w, c));
        }
        Put(root.CreateStorage("Library"), "Data", w =>
        {
            w.Write(names.Count);
            names.ForEach(w.Write);
        });
    }

    private static void WriteComponent(BinaryWriter w, PcbComponent c)
    {
        w.Write(c.Name);
        w.Write(c.Description);
        foreach (PcbTrack t in c.Tracks)
        {
            w.Write(TrackRecord);
            w.Write((byte)t.Layer);
            Pt(w, t.Start);
            Pt(w, t.End);
            w.Write(t.Width.Raw);
        }
        foreach (PcbRegion r in c.Regions)
        {
            w.Write(RegionRecord);
            w.Write((byte)r.Layer);
            w.Write((byte)r.Kind);
            w.Write(r.IsBoardCutout);
            w.Write(r.Outline.Count);
            r.Outline.ForEach(p => Pt(w, p));
        }
        foreach (PcbPad p in c.Pads)
        {
            w.Write(PadRecord);
            w.Write(p.Designator);
            w.Write((byte)p.Layer);
            Pt(w, p.Location);
            foreach ((CoordPoint size, PadShape shape) in new[] { (p.SizeTop, p.ShapeTop), (p.SizeMiddle, p.ShapeMiddle), (p.SizeBottom, p.ShapeBottom) })
            {
                Pt(w, size);
                w.Write((byte)shape);
            }
            w.Write(p.HoleSize.Raw);
            w.Write(p.IsPlated);
            w.Write(p.IsSurfaceMount);
        }
    }

    private static void Pt(BinaryWriter w, CoordPoint p)
    {
        w.Write(p.X.Raw);
        w.Write(p.Y.Raw);
    }

    private static void Put(Storage storage, string stream, Action<BinaryWriter> write)
    {
        using CfbStream s = storage.CreateStream(stream);
        using BinaryWriter w = new(s, Encoding.UTF8);
        write(w);
    }
}
