using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;

namespace ClipCanvas.Services;

/// <summary>PNG encoding and clipboard DIB decoding in plain .NET, so they run (and are tested) without a UI.</summary>
public static class ImageCodec
{
    /// <summary>Above this a picture is refused: 50 million pixels is already 200 MB of BGRA.</summary>
    public const long MaxPixels = 50_000_000;

    private const uint BiRgb = 0;
    private const uint BiBitfields = 3;

    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    // CRC-32 (IEEE, reflected 0xEDB88320) as PNG chunks need it; System.IO.Hashing is not referenced.
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>An 8-bit RGBA PNG of the picture, every row unfiltered.</summary>
    public static byte[] EncodePng(PixelImage image)
    {
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        header[8] = 8; // bits per channel
        header[9] = 6; // colour type: RGBA
        // Compression, filter method and interlacing all stay 0.

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + image.Stride];
            for (var y = 0; y < image.Height; y++)
            {
                // row[0] is filter type 0 (none); BGRA becomes RGBA.
                var source = image.Bgra.AsSpan(y * image.Stride, image.Stride);
                for (var x = 0; x < source.Length; x += 4)
                {
                    row[1 + x] = source[x + 2];
                    row[2 + x] = source[x + 1];
                    row[3 + x] = source[x];
                    row[4 + x] = source[x + 3];
                }

                zlib.Write(row);
            }
        }

        using var png = new MemoryStream();
        png.Write(PngSignature);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// A CF_DIB / CF_DIBV5 block (header, optional masks, pixels) as BGRA with straight alpha. Only the formats
    /// screenshots arrive in are read — 32-bit BI_RGB or BI_BITFIELDS and 24-bit BI_RGB; anything else, a truncated
    /// block or a picture over 50 million pixels gives null.
    /// </summary>
    public static PixelImage? DecodeDib(byte[]? dib)
    {
        if (dib is null || dib.Length < 40)
        {
            return null;
        }

        var span = dib.AsSpan();
        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(span);
        var width = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(span[14..]);
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
        var colorsUsed = BinaryPrimitives.ReadUInt32LittleEndian(span[32..]);

        if (headerSize is not (40 or 108 or 124) || headerSize > dib.Length || width <= 0 || height == 0)
        {
            return null;
        }

        var rows = Math.Abs((long)height);
        if (width * rows > MaxPixels)
        {
            return null;
        }

        // Default layout of 32-bit BI_RGB: bytes B, G, R, A.
        uint red = 0x00FF0000, green = 0x0000FF00, blue = 0x000000FF, alpha = 0xFF000000;
        long offset = headerSize;
        if (bitCount == 32 && compression == BiBitfields)
        {
            // The masks start at byte 40 either way: right after a plain header (which then has no alpha mask),
            // or as fields inside a V4/V5 one.
            if (headerSize == 40)
            {
                offset += 12;
                if (dib.Length < offset)
                {
                    return null;
                }
            }

            red = BinaryPrimitives.ReadUInt32LittleEndian(span[40..]);
            green = BinaryPrimitives.ReadUInt32LittleEndian(span[44..]);
            blue = BinaryPrimitives.ReadUInt32LittleEndian(span[48..]);
            alpha = headerSize == 40 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(span[52..]);
        }
        else if (!((bitCount == 32 || bitCount == 24) && compression == BiRgb))
        {
            return null;
        }

        // An optional colour table may sit between the header (or masks) and the pixels.
        offset += colorsUsed * 4L;
        var stride = bitCount == 32 ? width * 4L : (width * 3L + 3) & ~3L;
        if (offset + stride * rows > dib.Length)
        {
            return null;
        }

        var pixels = new byte[width * rows * 4];
        var anyAlpha = false;
        for (var y = 0; y < rows; y++)
        {
            // Positive height means bottom-up rows.
            var sourceRow = height > 0 ? rows - 1 - y : y;
            var source = span.Slice((int)(offset + sourceRow * stride), (int)stride);
            var target = pixels.AsSpan((int)(y * width * 4), width * 4);
            for (var x = 0; x < width; x++)
            {
                if (bitCount == 24)
                {
                    target[x * 4] = source[x * 3];
                    target[x * 4 + 1] = source[x * 3 + 1];
                    target[x * 4 + 2] = source[x * 3 + 2];
                    target[x * 4 + 3] = 255;
                    continue;
                }

                var value = BinaryPrimitives.ReadUInt32LittleEndian(source[(x * 4)..]);
                target[x * 4] = Channel(value, blue, 0);
                target[x * 4 + 1] = Channel(value, green, 0);
                target[x * 4 + 2] = Channel(value, red, 0);
                target[x * 4 + 3] = Channel(value, alpha, 255);
                anyAlpha |= target[x * 4 + 3] != 0;
            }
        }

        // Many programs leave the fourth byte of a 32-bit DIB unused, with or without an alpha mask;
        // if nothing set it, the picture is opaque.
        if (bitCount == 32 && !anyAlpha)
        {
            for (var i = 3; i < pixels.Length; i += 4)
            {
                pixels[i] = 255;
            }
        }

        return new PixelImage(width, (int)rows, pixels);
    }

    /// <summary>The bits under <paramref name="mask"/> scaled to 0..255; an empty mask yields the fallback.</summary>
    private static byte Channel(uint value, uint mask, byte fallback)
    {
        if (mask == 0)
        {
            return fallback;
        }

        var shift = BitOperations.TrailingZeroCount(mask);
        var bits = BitOperations.PopCount(mask);
        var raw = (value & mask) >> shift;
        return bits >= 8
            ? (byte)(raw >> (bits - 8))
            : (byte)(raw * 255 / ((1u << bits) - 1));
    }

    private static void WriteChunk(Stream png, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        png.Write(buffer);

        Span<byte> typeBytes = stackalloc byte[4];
        for (var i = 0; i < 4; i++)
        {
            typeBytes[i] = (byte)type[i];
        }

        png.Write(typeBytes);
        png.Write(data);

        // The CRC covers the chunk type and its data, not the length.
        var crc = Crc(Crc(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
        BinaryPrimitives.WriteUInt32BigEndian(buffer, crc);
        png.Write(buffer);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }
}
