using Avalonia;
using Avalonia.Media.Imaging;

namespace AntennaDesigner;

/// <summary>
/// Writes frames as an animated GIF89a that loops: each frame with its own 256-colour palette
/// (median cut), LZW-compressed. Runs on any thread: the pixels are read with CopyPixels.
/// </summary>
public static class GifWriter
{
    public static void Write(string path, IReadOnlyList<Bitmap> frames, int delayMs)
    {
        using var file = File.Create(path);
        using var o = new BinaryWriter(file);
        int width = frames.Count == 0 ? 1 : frames.Max(f => f.PixelSize.Width);
        int height = frames.Count == 0 ? 1 : frames.Max(f => f.PixelSize.Height);
        o.Write("GIF89a"u8);
        o.Write((ushort)width);
        o.Write((ushort)height);
        // No global colour table, 8 bits of colour resolution; background 0, square pixels.
        o.Write([0x70, 0, 0]);
        // NETSCAPE2.0: loop for ever.
        o.Write([0x21, 0xFF, 0x0B]);
        o.Write("NETSCAPE2.0"u8);
        o.Write([3, 1, 0, 0, 0]);
        foreach (var frame in frames)
        {
            var (w, h) = (frame.PixelSize.Width, frame.PixelSize.Height);
            var rgb = Pixels(frame);
            var palette = Palette(rgb);
            var indices = Map(rgb, palette);

            // Graphic control: the delay in hundredths of a second; the frame replaces the last.
            o.Write([0x21, 0xF9, 4, 0x04]);
            o.Write((ushort)Math.Max(1, (delayMs + 5) / 10));
            o.Write([0, 0]);
            // Image descriptor with a 256-entry local colour table.
            o.Write((byte)0x2C);
            o.Write((ushort)0);
            o.Write((ushort)0);
            o.Write((ushort)w);
            o.Write((ushort)h);
            o.Write((byte)0x87);
            for (int i = 0; i < 256; i++)
            {
                var c = i < palette.Count ? palette[i] : 0;
                o.Write([(byte)(c >> 16), (byte)(c >> 8), (byte)c]);
            }
            o.Write((byte)8);
            Lzw(o, indices);
        }
        o.Write((byte)0x3B);
    }

    /// <summary>The frame as 0xRRGGBB per pixel, laid over white where it is see-through.</summary>
    private static int[] Pixels(Bitmap frame)
    {
        var bgra = Texture3D.FromBitmap(frame).Pixels;
        var rgb = new int[bgra.Length];
        for (int i = 0; i < bgra.Length; i++)
        {
            // Premultiplied: the white behind adds 255 - alpha to each channel.
            uint p = bgra[i], white = 255 - (p >> 24);
            rgb[i] = (int)(Math.Min(255, (p >> 16 & 255) + white) << 16 | Math.Min(255, (p >> 8 & 255) + white) << 8 | Math.Min(255, (p & 255) + white));
        }
        return rgb;
    }

    /// <summary>
    /// Up to 256 colours by median cut over a 5-bit-per-channel histogram: the box with the most
    /// pixels times its widest side is split at its median until there are 256 boxes.
    /// </summary>
    private static List<int> Palette(int[] rgb)
    {
        var count = new int[32768];
        foreach (var c in rgb)
            count[Key(c)]++;
        // Each box keeps the axis of its widest side and its score, worked out once when it is made.
        (List<int> Box, int Axis, long Score) Scored(List<int> box)
        {
            int bestAxis = 0;
            long bestScore = 0, sum = box.Sum(k => (long)count[k]);
            for (int axis = 0; axis < 3 && box.Count > 1; axis++)
            {
                int lo = box.Min(k => k >> (10 - 5 * axis) & 31), hi = box.Max(k => k >> (10 - 5 * axis) & 31);
                long score = (hi - lo) * sum;
                if (score > bestScore)
                    (bestAxis, bestScore) = (axis, score);
            }
            return (box, bestAxis, bestScore);
        }
        var boxes = new List<(List<int> Box, int Axis, long Score)> { Scored(Enumerable.Range(0, 32768).Where(k => count[k] > 0).ToList()) };
        while (boxes.Count < 256)
        {
            int chosen = -1;
            long bestScore = 0;
            for (int i = 0; i < boxes.Count; i++)
                if (boxes[i].Score > bestScore)
                    (chosen, bestScore) = (i, boxes[i].Score);
            if (chosen < 0)
                break;
            var (best, bestAxis, _) = boxes[chosen];
            int shift = 10 - 5 * bestAxis;
            best.Sort((a, b) => (a >> shift & 31).CompareTo(b >> shift & 31));
            // The median by pixel count, kept off either end so both halves hold colours.
            long half = best.Sum(k => (long)count[k]) / 2, run = 0;
            int cut = 1;
            while (cut < best.Count - 1 && (run += count[best[cut - 1]]) < half)
                cut++;
            boxes.RemoveAt(chosen);
            boxes.Add(Scored(best.GetRange(0, cut)));
            boxes.Add(Scored(best.GetRange(cut, best.Count - cut)));
        }
        // Each box's colour is the pixel-weighted mean of what it holds.
        return boxes.Select(b => b.Box).Select(box =>
        {
            long n = 0, r = 0, g = 0, b = 0;
            foreach (var k in box)
            {
                n += count[k];
                r += count[k] * ((k >> 10 & 31) * 255 / 31);
                g += count[k] * ((k >> 5 & 31) * 255 / 31);
                b += count[k] * ((k & 31) * 255 / 31);
            }
            return (int)(r / n << 16 | g / n << 8 | b / n);
        }).ToList();
    }

    /// <summary>Each pixel's nearest palette entry, looked up once per 5-bit colour.</summary>
    private static byte[] Map(int[] rgb, List<int> palette)
    {
        var nearest = new short[32768];
        Array.Fill(nearest, (short)-1);
        var result = new byte[rgb.Length];
        for (int i = 0; i < rgb.Length; i++)
        {
            int key = Key(rgb[i]);
            if (nearest[key] < 0)
            {
                int r = (key >> 10 & 31) * 255 / 31, g = (key >> 5 & 31) * 255 / 31, b = (key & 31) * 255 / 31;
                int best = 0, bestD = int.MaxValue;
                for (int p = 0; p < palette.Count; p++)
                {
                    int dr = (palette[p] >> 16 & 255) - r, dg = (palette[p] >> 8 & 255) - g, db = (palette[p] & 255) - b;
                    int d = dr * dr + dg * dg + db * db;
                    if (d < bestD)
                        (best, bestD) = (p, d);
                }
                nearest[key] = (short)best;
            }
            result[i] = (byte)nearest[key];
        }
        return result;
    }

    private static int Key(int c) => (c >> 19 & 31) << 10 | (c >> 11 & 31) << 5 | (c >> 3 & 31);

    /// <summary>
    /// GIF LZW with 8-bit symbols: clear code 256, end 257, codes up to 12 bits, the table begun
    /// anew when it is full; written in sub-blocks of at most 255 bytes.
    /// </summary>
    private static void Lzw(BinaryWriter o, byte[] symbols)
    {
        const int clear = 256, end = 257;
        var block = new List<byte>(255);
        int buffer = 0, bits = 0, width = 9, next = end + 1;
        var table = new Dictionary<int, int>();

        void Emit(int code)
        {
            buffer |= code << bits;
            bits += width;
            while (bits >= 8)
            {
                block.Add((byte)buffer);
                buffer >>= 8;
                bits -= 8;
                if (block.Count == 255)
                    Flush();
            }
        }
        void Flush()
        {
            o.Write((byte)block.Count);
            o.Write(block.ToArray());
            block.Clear();
        }

        Emit(clear);
        int prefix = -1;
        foreach (var s in symbols)
        {
            if (prefix < 0)
            {
                prefix = s;
                continue;
            }
            if (table.TryGetValue(prefix << 8 | s, out var code))
            {
                prefix = code;
                continue;
            }
            Emit(prefix);
            if (next == 4096)
            {
                Emit(clear);
                table.Clear();
                (next, width) = (end + 1, 9);
            }
            else
            {
                table[prefix << 8 | s] = next++;
                // The decoder widens its codes once the next code no longer fits.
                if (next > 1 << width && width < 12)
                    width++;
            }
            prefix = s;
        }
        if (prefix >= 0)
            Emit(prefix);
        // The decoder adds an entry for that last code too, and may widen before the end code.
        if (next == 1 << width && width < 12)
            width++;
        Emit(end);
        if (bits > 0)
            block.Add((byte)buffer);
        if (block.Count > 0)
            Flush();
        o.Write((byte)0);
    }
}
