using System.IO;
using Avalonia.Media.Imaging;
using Serilog;
using SkiaSharp;

namespace ClipCanvas.Services;

/// <summary>Captured pictures as PNG files, one per history item, kept beside the history file.</summary>
public static class ImageStore
{
    private static readonly ILogger Logger = Log.ForContext("SourceContext", "Images");

    /// <summary>The "images" folder next to clipboard-items.json, where the repository looks when relinking.</summary>
    public static string Directory { get; } = Path.Combine(DataPaths.Directory, "images");

    /// <summary>Writes the PNG as "{id:N}.png" and returns that file name; I/O errors are left to the caller.</summary>
    public static string Save(Guid id, byte[] png)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var fileName = $"{id:N}.png";
        File.WriteAllBytes(PathFor(fileName), png);
        return fileName;
    }

    public static string PathFor(string fileName) => Path.Combine(Directory, fileName);

    /// <summary>Deletes every PNG in the folder that <paramref name="keep"/> does not name.</summary>
    public static void Prune(IEnumerable<string> keep)
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return;
        }

        // Case-insensitive like the Windows file system the names live on.
        var kept = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*.png"))
        {
            if (kept.Contains(Path.GetFileName(path)))
            {
                continue;
            }

            try
            {
                File.Delete(path);
                Logger.Debug("Removed the unreferenced picture {File}", Path.GetFileName(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Left for the next prune; a file open in another program is not worth failing a save over.
                Logger.Warning(ex, "Cannot remove the unreferenced picture {File}", path);
            }
        }
    }

    /// <summary>The stored picture scaled down to at most <paramref name="width"/> pixels; null when it cannot be read.</summary>
    public static Bitmap? LoadThumbnail(string fileName, int width)
    {
        var path = PathFor(fileName);
        try
        {
            using var stream = File.OpenRead(path);
            // Stored files are PNGs, whose IHDR gives the width without decoding; DecodeToWidth would also enlarge.
            return ClipboardRepository.ReadPngSize(path)?.Width > width
                ? Bitmap.DecodeToWidth(stream, width)
                : new Bitmap(stream);
        }
        catch (Exception ex)
        {
            // Missing or corrupt files are expected after manual cleanup; the item just shows no picture.
            Logger.Warning(ex, "Cannot load the picture {File}", path);
            return null;
        }
    }

    /// <summary>
    /// Any picture file Skia's decoder reads, as BGRA with straight alpha and no row padding. Throws when the
    /// bytes are not a picture.
    /// </summary>
    public static PixelImage Decode(byte[] bytes)
    {
        // Decoded by Skia itself: Avalonia's bitmaps are premultiplied, which would shift half-transparent pixels.
        using var codec = SKCodec.Create(new MemoryStream(bytes)) ?? throw new ArgumentException("The file is not a picture");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var result = codec.GetPixels(info, out var pixels);
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            throw new ArgumentException($"The picture cannot be decoded ({result})");
        }

        return new PixelImage(info.Width, info.Height, pixels);
    }
}
