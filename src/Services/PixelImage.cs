using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ClipCanvas.Services;

/// <summary>
/// An image as it actually sits in memory: <c>WriteableBitmap</c> works with 32-bit BGRA, and that is what the
/// clipboard hands back once it has been decoded.
///
/// Kept as raw pixels rather than an Avalonia bitmap so the codec below has no UI dependency, and the same bytes
/// can be saved as a file and later shown again.
/// </summary>
public sealed record PixelImage(int Width, int Height, byte[] Bgra)
{
    /// <summary>
    /// Four bytes per pixel and no row padding, so a 100-pixel-wide image has 400-byte rows.
    /// </summary>
    public int Stride => Width * 4;

    /// <summary>
    /// Dimensions included, so a 16x16 solid red and an 8x32 one do not pretend to be the same picture.
    /// </summary>
    public string Hash()
    {
        // Width, then height, each as four little-endian bytes, hashed ahead of the pixels.
        var dimensions = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(dimensions, Width);
        BinaryPrimitives.WriteInt32LittleEndian(dimensions.AsSpan(4), Height);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(dimensions);
        hash.AppendData(Bgra);
        // SHA-256 as 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
