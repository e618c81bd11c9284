// Stand-in for the PcbLib library's reader: reads back the compound file that the stand-in
// PcbLibWriter writes (see there for the layout).
using System.Text;
using OpenMcdf;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Altium.Serialization.Writers;
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Altium.Serialization.Readers;

public class PcbLibReader
{
    public PcbLibrary Read(Stream stream)
    {
        using RootStorage root = RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
        using (BinaryReader header = Open(root, "FileHeader"))
        {
            if (header.ReadString() != PcbLibWriter.Header) throw new InvalidDataException("Not a PcbLib library");
        }

        PcbLibrary library = new();
        using BinaryReader list = Open(root.OpenStorage("Library"), "Data");
        for (int n = list.ReadInt32(); n > 0; n--)
        {
            using BinaryReader r = Open(root.OpenStorage(list.ReadString()), "Data");
            PcbComponent c = new() { Name = r.ReadString(), Description = r.ReadString() };
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                switch (r.ReadByte())
                {
                    case PcbLibWriter.TrackRecord:
                        c.AddTrack(new PcbTrack { Layer = r.ReadByte(), Start = Pt(r), End = Pt(r), Width = new Coord(r.ReadInt32()) });
                        break;
                    case PcbLibWriter.RegionRecord:
                        RegionBuilder b = PcbRegion.Create().OnLayer(r.ReadByte()).Kind(r.ReadByte());
                        bool cutout = r.ReadBoolean();
                        for (int k = r.ReadInt32(); k > 0; k--) b.AddPoint(new Coord(r.ReadInt32()), new Coord(r.ReadInt32()));
                        PcbRegion region = (PcbRegion)b;
                        region.IsBoardCutout = cutout;
                        c.AddRegion(region);
                        break;
                    case PcbLibWriter.PadRecord:
                        c.AddPad(new PcbPad
                        {
                            Designator = r.ReadString(), Layer = r.ReadByte(), Location = Pt(r),
                            SizeTop = Pt(r), ShapeTop = (PadShape)r.ReadByte(),
                            SizeMiddle = Pt(r), ShapeMiddle = (PadShape)r.ReadByte(),
                            SizeBottom = Pt(r), ShapeBottom = (PadShape)r.ReadByte(),
                            HoleSize = new Coord(r.ReadInt32()), IsPlated = r.ReadBoolean(), IsSurfaceMount = r.ReadBoolean(),
                        });
                        break;
                    default:
                        throw new InvalidDataException("Unknown record in " + c.Name);
                }
            }
            library.Add(c);
        }
        return library;
    }

    private static CoordPoint Pt(BinaryReader r) => new(new Coord(r.ReadInt32()), new Coord(r.ReadInt32()));

    private static BinaryReader Open(Storage storage, string stream) => new(storage.OpenStream(stream), Encoding.UTF8);
}
