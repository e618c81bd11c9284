/*
 * Reads a classic TIFF elevation tile into a row-major float grid with its map placement. Reader
 * parses the header and the first IFD into numeric tag arrays, and collects ASCII tags on the
 * side. Read checks the sample layout and decodes each strip or tile (raw, LZW or zlib). It then
 * undoes the predictor line by line and writes heights into the grid, with missing values turned
 * into NaN. Place turns the tie point and pixel scale into the first post's centre and the post
 * steps, for both Read and the header-only Bounds path.
 */
using System.IO.Compression;

namespace AntennaCore.Terrain;

/// <summary>
/// Uncompressed or compressed GeoTIFF reader for elevation-model tiles.
///
/// Classic TIFF (signature 42) only, little or big endian, one image stored
/// strip by strip or in tiles, one 32-bit float band or 16-bit integer band
/// (NODATA taken from the GDAL_NODATA tag), compression: none,
/// LZW or Deflate. The map space is read from the GeoTIFF tags: a tie point
/// and a pixel scale, with the raster type key telling an edge-registered
/// raster from a post-registered one. BigTIFF files and multi-band images
/// are rejected.
/// </summary>
public static class GeoTiff
{
    /// <summary>
    /// The whole file is loaded into memory before decoding.
    /// </summary>
    public static DemTile Read(string path)
        => Read(System.IO.File.ReadAllBytes(path));

    /// <summary>The bounds of the raster's outer posts, read from the header
    /// without decoding the heights.</summary>
    public static (double west, double north, double east, double south) Bounds(byte[] data)
    {
        var info = Header(data);
        // West and North already name the first post's centre, so the far posts lie Width-1 and
        // Height-1 steps away: West 10, StepLon 0.001 and Width 1001 give east 11.
        return (info.West, info.North, info.West + info.StepLon * (info.Width - 1),
            info.North - info.StepLat * (info.Height - 1));
    }

    /// <summary>The bounds of the raster's outer posts. Only the file's first
    /// 64 KiB are read first; when the tags stand past that prefix the whole
    /// file is read.</summary>
    public static (double west, double north, double east, double south) Bounds(string path)
    {
        const int Prefix = 64 * 1024;
        using var stream = System.IO.File.OpenRead(path);
        // The buffer is the smaller of the file length and 64 KiB, and ReadExactly fills it
        // completely.
        var head = new byte[Math.Min(stream.Length, Prefix)];
        stream.ReadExactly(head);
        // When the prefix already holds the whole file, Header's errors propagate instead of
        // causing a second, identical read.
        var info = head.Length >= stream.Length
            ? Header(head)
            : TryHeader(head) ?? Header(System.IO.File.ReadAllBytes(path));
        return (info.West, info.North, info.West + info.StepLon * (info.Width - 1),
            info.North - info.StepLat * (info.Height - 1));
    }

    // The header from a prefix of the file: null when reading it runs past the
    // prefix's end or hangs on a tag value that the prefix does not hold.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031",
        Justification = "only read failures on a truncated prefix fall back to the whole file")]
    private static Info? TryHeader(byte[] data)
    {
        // The U16/U32 readers throw ArgumentOutOfRangeException when an offset falls past the
        // prefix, and FirstIfd throws InvalidDataException for a tag value beyond it. Those are
        // the failures caught here; any other exception still propagates.
        try
        {
            return Header(data);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException
            or IndexOutOfRangeException or InvalidDataException)
        {
            return null;
        }
    }

    private static Info Header(byte[] data)
    {
        var reader = new Reader(data);
        var tags = reader.FirstIfd();
        var (west, north, stepLon, stepLat) = Place(tags, reader);
        // Tags 256 and 257 are ImageWidth and ImageLength; a file without them throws
        // KeyNotFoundException.
        return new((int)tags[256][0], (int)tags[257][0], west, north, stepLon, stepLat);
    }

    public static DemTile Read(byte[] data)
    {
        var reader = new Reader(data);
        var tags = reader.FirstIfd();
        var width = (int)tags[256][0];
        var height = (int)tags[257][0];
        // Missing tags take the TIFF defaults: one bit per sample, unsigned format, no
        // compression, no predictor and one sample per pixel.
        var bitsPerSample = tags.TryGetValue(258, out var bits) ? (int)bits[0] : 1;
        var format = tags.TryGetValue(339, out var fmt) ? (int)fmt[0] : 1;
        var compression = tags.TryGetValue(259, out var comp) ? (int)comp[0] : 1;
        var predictor = tags.TryGetValue(317, out var pr) ? (int)pr[0] : 1;
        var bandSamples = tags.TryGetValue(277, out var spp) ? (int)spp[0] : 1;
        if (bandSamples != 1)
        {
            throw new InvalidDataException(
                $"An elevation tile has one band; this one has {bandSamples}.");
        }

        // The only accepted layouts are 32-bit IEEE floats (format 3) and 16-bit unsigned (1) or
        // signed (2) integers, so bytesPerSample is always 2 or 4 below.
        if (!((bitsPerSample == 32 && format == 3) || (bitsPerSample == 16 && format is 1 or 2)))
        {
            throw new InvalidDataException(
                $"Heights of {bitsPerSample} bits (format {format}) are not read: 32-bit floats " +
                "or 16-bit integers only.");
        }

        // Codes 8 and 32946 are both Deflate, and Decode sends them to Inflate.
        if (compression is not (1 or 5 or 8 or 32946))
        {
            throw new InvalidDataException(
                $"TIFF compression {compression} is not read (none, LZW or Deflate only).");
        }

        var bytesPerSample = bitsPerSample / 8;
        // A TileWidth tag selects the tiled layout. RowsPerStrip is capped at the height, so a
        // file that puts a huge value there reads as a single strip.
        var tiled = tags.ContainsKey(322);
        var blockWidth = tiled ? (int)tags[322][0] : width;
        var blockHeight = tiled ? (int)tags[323][0] : tags.TryGetValue(278, out var rps)
            ? (int)Math.Min(rps[0], height) : height;
        // The first product bounds the heights array and the second bounds the decoded buffer of
        // one block.
        if (width <= 0 || height <= 0 || blockWidth <= 0 || blockHeight <= 0
            || (long)width * height > Array.MaxLength
            || (long)blockWidth * blockHeight * bytesPerSample > Array.MaxLength)
        {
            throw new InvalidDataException(
                $"A raster of {width} x {height} in blocks of {blockWidth} x {blockHeight} is out of range.");
        }

        // These are TileOffsets/TileByteCounts for tiles and StripOffsets/StripByteCounts for
        // strips.
        var blockOffsets = tags[tiled ? 324 : 273];
        var blockCounts = tags[tiled ? 325 : 279];
        // Blocks per block row, rounded up: a width of 1000 with 256-wide tiles gives 4.
        var columns = (width + blockWidth - 1) / blockWidth;
        var heights = new float[width * height];
        float? nodata = null;
        // GDAL_NODATA is ASCII text with a trailing NUL. Text that does not parse with invariant
        // culture leaves nodata null.
        if (reader.Ascii.TryGetValue(42113, out var nodataText)
            && double.TryParse(nodataText.Trim('\0', ' '),
                global::System.Globalization.NumberStyles.Float,
                global::System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            nodata = (float)value;
        }

        for (var b = 0; b < blockOffsets.Length; b++)
        {
            // Each block is decoded to at most a full block of bytes, since edge tiles are stored
            // padded to the full tile size.
            var decoded = Decode(
                data.AsSpan((int)blockOffsets[b], (int)blockCounts[b]),
                compression, blockWidth * blockHeight * bytesPerSample);
            // Tiles run row by row: with 4 columns, block 5 sits at left 256 and top 256 for
            // 256-square tiles. Strips always start at column 0.
            var left = tiled ? b % columns * blockWidth : 0;
            var top = tiled ? b / columns * blockHeight : b * blockHeight;
            var lineBytes = blockWidth * bytesPerSample;
            for (var line = 0; line < blockHeight; line++)
            {
                // A block that decodes short, such as a last strip with fewer rows, stops at its
                // last whole line rather than reading past the buffer.
                if ((line + 1) * lineBytes > decoded.Length)
                {
                    break;
                }
                var row = decoded.AsSpan(line * lineBytes, lineBytes);
                // The predictor restarts on every line, so each line is undone on its own before
                // any cell is read.
                Unpredict(row, predictor, bytesPerSample, reader.Little);
                var y = top + line;
                // Padding rows and columns of edge tiles fall outside the image and are dropped.
                if (y >= height)
                {
                    break;
                }
                for (var x = 0; x < blockWidth; x++)
                {
                    var px = left + x;
                    if (px >= width)
                    {
                        break;
                    }
                    var cell = row.Slice(x * bytesPerSample, bytesPerSample);
                    // After predictor 3, the bytes have been regrouped into the machine's own
                    // order, so the file's byte order no longer applies.
                    var little = predictor == 3 ? BitConverter.IsLittleEndian : reader.Little;
                    var h = bytesPerSample == 4
                        ? BitConverter.Int32BitsToSingle(little
                            ? System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(cell)
                            : System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(cell))
                        : format == 2
                            ? (float)(little
                                ? System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(cell)
                                : System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(cell))
                            : (float)(little
                                ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(cell)
                                : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(cell));
                    // Values below -1000 are treated as missing, like the nodata value and NaN: a
                    // signed 16-bit -32768 becomes NaN even without a GDAL_NODATA tag.
                    if ((nodata.HasValue && h == nodata.Value) || h < -1000 || float.IsNaN(h))
                    {
                        h = float.NaN;
                    }
                    heights[y * width + px] = h;
                }
            }
        }

        var (west, north, stepLon, stepLat) = Place(tags, reader);
        return new()
        {
            West = west, North = north, StepLon = stepLon, StepLat = stepLat,
            Width = width, Height = height, Heights = heights,
        };
    }

    // The map space from the tie point and the pixel scale: the first post's
    // position and the post steps. An edge-registered raster (any raster type
    // but PixelIsPoint) is moved half a step inward so that west and north
    // name the centre of the first pixel.
    private static (double west, double north, double stepLon, double stepLat) Place(
        Dictionary<int, double[]> tags, Reader r)
    {
        if (!tags.TryGetValue(33550, out var scale)
            || !tags.TryGetValue(33922, out var tiePoint))
        {
            throw new InvalidDataException(
                "This TIFF has no GeoTIFF place (no tie point or pixel scale): not an elevation tile.");
        }

        var stepLon = scale[0];
        var stepLat = scale[1];
        var originLon = tiePoint[3] - tiePoint[0] * stepLon;
        var originLat = tiePoint[4] + tiePoint[1] * stepLat;
        var pointRegistered = false;
        if (tags.TryGetValue(34735, out var directory))
        {
            // The GeoKeyDirectory starts with a four-value header, followed by entries of key,
            // location, count and value. Only the inline value at offset 3 is read, and a later
            // 1025 entry overrides an earlier one.
            for (var i = 4; i + 3 < directory.Length; i += 4)
            {
                // GTRasterTypeGeoKey (1025): 2 is PixelIsPoint.
                if ((int)directory[i] == 1025)
                {
                    pointRegistered = (int)directory[i + 3] == 2;
                }
            }
        }

        // Example: a tie point (0, 0, 0, 10, 50, 0) with steps of 0.001 gives a corner at 10, 50;
        // edge-registered, the first centre becomes 10.0005, 49.9995.
        if (!pointRegistered)
        {
            originLon += stepLon / 2;
            originLat -= stepLat / 2;
        }

        return (originLon, originLat, stepLon, stepLat);
    }

    private sealed record Info(int Width, int Height, double West, double North,
        double StepLon, double StepLat);

    /// <summary>
    /// Read has already limited compression to 1, 5, 8 or 32946, so every other case here is
    /// Deflate.
    /// </summary>
    private static byte[] Decode(ReadOnlySpan<byte> block, int compression, int expected)
        => compression switch
        {
            1 => block.ToArray(),
            5 => Lzw(block, expected),
            _ => Inflate(block, expected),
        };

    private static byte[] Inflate(ReadOnlySpan<byte> block, int expected)
    {
        // TIFF Deflate blocks are zlib streams, header included, which is what ZLibStream expects.
        using var source = new ZLibStream(new MemoryStream(block.ToArray()),
            CompressionMode.Decompress);
        var buffer = new byte[expected];
        // A stream that ends early returns fewer bytes instead of throwing. The trimmed array
        // keeps the line loop in Read from treating the zero tail as data.
        var read = source.ReadAtLeast(buffer, expected, throwOnEndOfStream: false);
        return read == expected ? buffer : buffer.AsSpan(0, read).ToArray();
    }

    // TIFF LZW: MSB-first codes, 256 clear, 257 end, growing dictionary and code width.
    private static byte[] Lzw(ReadOnlySpan<byte> src, int expected)
    {
        // Entries 0 to 255 are single bytes. The two empty entries hold the places of the clear
        // and end codes, so the first new code is 258.
        var output = new List<byte>(expected);
        var table = new List<byte[]>(4096);
        void Reset()
        {
            table.Clear();
            for (var i = 0; i < 256; i++)
            {
                table.Add([(byte)i]);
            }
            table.Add([]);
            table.Add([]);
        }

        Reset();
        var bit = 0;
        var width = 9;
        byte[] previous = null;
        // Decoding stops when the remaining bits cannot hold a whole code, when the block is full,
        // or when the end code arrives.
        while (bit + width <= (long)src.Length * 8 && output.Count < expected)
        {
            var code = 0;
            for (var i = 0; i < width; i++)
            {
                // Bits are taken most significant first, crossing byte boundaries as needed.
                code = (code << 1) | ((src[bit >> 3] >> (7 - (bit & 7))) & 1);
                bit++;
            }

            if (code == 257)
            {
                break;
            }
            if (code == 256)
            {
                Reset();
                width = 9;
                previous = null;
                continue;
            }

            byte[] entry;
            if (code < table.Count)
            {
                entry = table[code];
            }
            else if (previous != null && code == table.Count)
            {
                // A code one past the table is the case where the sequence refers to itself: the
                // previous entry plus its own first byte.
                entry = [.. previous, previous[0]];
            }
            else
            {
                throw new InvalidDataException("The LZW data of the TIFF is broken.");
            }

            output.AddRange(entry);
            if (previous != null)
            {
                // A new entry is added for every code except the first after a clear, which has no
                // previous entry.
                table.Add([.. previous, entry[0]]);
            }
            previous = entry;
            // The width grows one code early, at 511, 1023 and 2047 entries, and never beyond 12
            // bits.
            if (table.Count >= (1 << width) - 1 && width < 12)
            {
                width++;
            }
        }

        return [.. output];
    }

    // TIFF Predictor 2: horizontal differencing, to reverse in place.
    // Predictor 3 (floating point): bytes are delta-coded then grouped by byte
    // plane, most significant plane first; reverse the delta, then de-group into
    // native float bytes.
    private static void Unpredict(Span<byte> row, int predictor, int bps, bool little)
    {
        // Each sample becomes itself plus the already restored sample before it, wrapping modulo
        // 2^16 or 2^32 in the file's byte order: stored 100, 3, 65534 restore to 100, 103, 101.
        if (predictor == 2)
        {
            var n = row.Length / bps;
            if (bps == 2)
            {
                for (var i = 1; i < n; i++)
                {
                    var a = row.Slice((i - 1) * 2, 2);
                    var b = row.Slice(i * 2, 2);
                    var sum = (ushort)((little
                        ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(a)
                        : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(a)) +
                        (little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b)
                            : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b)));
                    if (little)
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(b, sum);
                    }
                    else
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b, sum);
                    }
                }
            }
            else
            {
                // With 16-bit and 32-bit samples as the only accepted sizes, this branch handles
                // 4-byte samples.
                for (var i = 1; i < n; i++)
                {
                    var a = row.Slice((i - 1) * 4, 4);
                    var b = row.Slice(i * 4, 4);
                    var sum = (uint)((little
                        ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(a)
                        : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(a)) +
                        (little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b)
                            : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b)));
                    if (little)
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b, sum);
                    }
                    else
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, sum);
                    }
                }
            }
        }
        else if (predictor == 3)
        {
            // The running sum is byte-wise over the whole line. Plane j then holds byte j of every
            // sample, most significant first, at offset j*n.
            for (var i = 1; i < row.Length; i++)
            {
                row[i] = (byte)(row[i] + row[i - 1]);
            }
            var tmp = row.ToArray();
            var n = row.Length / bps;
            for (var i = 0; i < n; i++)
            {
                for (var b = 0; b < bps; b++)
                {
                    // For 4-byte samples and n = 3, on a little-endian machine byte 0 of sample i
                    // comes from tmp[9 + i], the least significant plane.
                    row[i * bps + b] = BitConverter.IsLittleEndian
                        ? tmp[(bps - b - 1) * n + i]
                        : tmp[b * n + i];
                }
            }
        }
    }

    /// <summary>
    /// Keeps the file bytes and their byte order. Ascii is filled only as FirstIfd runs, so it is
    /// empty until FirstIfd has been called.
    /// </summary>
    private sealed class Reader
    {
        private byte[] _data;

        public Reader(byte[] data)
        {
            _data = data;
            // "II" marks little-endian and "MM" big-endian data; only the first byte is checked.
            if (_data.Length < 4 || (_data[0] != 'I' && _data[0] != 'M'))
            {
                throw new InvalidDataException("This is not a TIFF file.");
            }
            Little = _data[0] == 'I';
            Ascii = [];
        }

        public bool Little { get; }

        public Dictionary<int, string> Ascii { get; }

        /// <summary>
        /// AsSpan throws ArgumentOutOfRangeException for an offset past the end, as does a read
        /// from a span too short for the value. TryHeader relies on both.
        /// </summary>
        private ushort U16(int at)
            => Little
                ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(at))
                : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at));

        private uint U32(int at)
            => Little
                ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(at))
                : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(at));
        private double F64(int at)
            => BitConverter.Int64BitsToDouble(Little
                ? System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(at))
                : System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(_data.AsSpan(at)));

        public Dictionary<int, double[]> FirstIfd()
        {
            if (U16(2) == 43)
            {
                throw new InvalidDataException(
                    "BigTIFF files are not read: save the tile as a classic TIFF.");
            }
            if (U16(2) != 42)
            {
                throw new InvalidDataException("This is not a TIFF file.");
            }
            // Only the first IFD is read; any IFDs it links to are not followed.
            var at = (int)U32(4);
            var count = U16(at);
            var tags = new Dictionary<int, double[]>();
            for (var i = 0; i < count; i++)
            {
                // IFD entries are 12 bytes each and follow the 2-byte entry count.
                var entry = at + 2 + i * 12;
                var tag = U16(entry);
                var type = U16(entry + 2);
                var n = (int)U32(entry + 4);
                // Bytes per value for each TIFF field type; unknown types count as one byte.
                var unit = type switch
                {
                    1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 1
                };
                var size = (long)unit * n;
                // Values of four bytes or fewer are stored inline in the entry, and longer ones
                // are reached through the offset held there.
                var value = size <= 4 ? entry + 8 : (int)U32(entry + 8);
                // A count or offset above int.MaxValue turns negative in the cast and fails here.
                // The InvalidDataException is one of the failures TryHeader catches.
                if (n < 0 || value < 0 || value + size > _data.Length)
                {
                    throw new InvalidDataException(
                        $"The value of TIFF tag {tag} runs past the end of the file.");
                }
                if (type == 2)
                {
                    // The string keeps any trailing NUL; Read trims it before parsing.
                    Ascii[tag] = System.Text.Encoding.ASCII.GetString(_data, value, n);
                }
                else
                {
                    var numbers = new double[n];
                    for (var k = 0; k < n; k++)
                    {
                        var at2 = value + k * unit;
                        numbers[k] = type switch
                        {
                            1 or 7 => _data[at2],
                            3 => U16(at2),
                            4 => U32(at2),
                            8 => (short)U16(at2),
                            9 => (int)U32(at2),
                            // Type 11 is IEEE 32-bit float.
                            11 => BitConverter.Int32BitsToSingle((int)U32(at2)),
                            // Type 12 is a 64-bit float: the GeoTIFF tie point and pixel scale
                            // are DOUBLE arrays, so a georeferenced tile reads through this too.
                            12 => F64(at2),
                            5 => U32(at2) / (double)Math.Max(1U, U32(at2 + 4)),
                            _ => 0,
                        };
                    }
                    // When a tag appears twice, the later entry replaces the earlier one.
                    tags[tag] = numbers;
                }
            }
            return tags;
        }
    }
}
