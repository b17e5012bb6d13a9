using System.Buffers.Binary;

namespace ClipCanvas.Services;

public sealed partial class ClipboardRepository
{
    /// <summary>
    /// Width and height from a PNG file's IHDR chunk, without decoding the picture; null for a file that is not a
    /// PNG or cannot be read.
    /// </summary>
    internal static (int Width, int Height)? ReadPngSize(string path)
    {
        try
        {
            // Signature (8 bytes), chunk length and type (8), then width and height, big-endian.
            var header = new byte[24];
            using var stream = File.OpenRead(path);
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
                || !header.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                || !header.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            {
                return null;
            }

            return (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
