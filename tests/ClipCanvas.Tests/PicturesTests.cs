/*
 * Tests picture handling: storing a captured bitmap as one PNG per distinct picture, decoding
 * clipboard DIB blocks of several layouts, the pixel limit, and thumbnails. The DIB tests build
 * each block by hand with the private Dib helper, so every header, mask and pixel byte is visible
 * in the test. Expected pixels are BGRA, four bytes per pixel.
 */
using System.Buffers.Binary;
using Avalonia.Headless.XUnit;
using ClipCanvas.Services;

namespace ClipCanvas.Tests;

public class PicturesTests
{
    [Fact]
    public void CaptureImage_StoresAPngOncePerPictureAndKeepsItWhileUndoable()
    {
        var vm = TestData.NewViewModel();
        vm.CaptureText("text", "editor");
        var picture = TestData.Picture(3, 2, seed: 1);

        vm.CaptureImage(picture, "paint");

        var item = vm.SelectedItem!;
        Assert.Equal("Obrázek 3 × 2", item.Title);
        var path = ImageStore.PathFor(item.ImageFile!);
        // The stored PNG decodes back to exactly the captured bytes.
        Assert.Equal(picture.Bgra, ImageStore.Decode(File.ReadAllBytes(path)).Bgra);

        vm.CaptureText("later", "editor");
        // A fresh byte array with the same pixels counts as the same picture. It adds no item (3
        // in all: text, later, picture), moves the picture to the top and reuses its file.
        vm.CaptureImage(picture with { Bgra = [.. picture.Bgra] }, "paint");

        Assert.Equal(3, vm.TotalCount);
        Assert.Equal(item.ImageFile, vm.AllItems[0].ImageFile);

        // Deleting the picture leaves its file while that deletion can still be undone. Deleting
        // another item replaces the undoable deletion, and only then does the file go.
        vm.Delete(vm.AllItems[0]);
        Assert.True(File.Exists(path));

        vm.Delete(vm.AllItems.First(i => i.Content == "text"));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void DecodeDib_ReadsTheScreenshotFormats()
    {
        // 24-bit, bottom-up, rows padded to 4 bytes: the bottom row (blue, white) comes first.
        var rgb24 = Dib(2, 2, 24, compression: 0, [], [255, 0, 0, 255, 255, 255, 0, 0, 0, 0, 255, 0, 255, 0, 0, 0]);
        // The top row comes out first: red, green, blue, white, each with alpha 255. The two pad
        // bytes per row are skipped.
        Assert.Equal([0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255, 255, 255, 255, 255], ImageCodec.DecodeDib(rgb24)!.Bgra);

        // 32-bit BI_BITFIELDS, top-down, red in the lowest byte and no alpha mask.
        var bitfields = Dib(1, -2, 32, compression: 3, [0x000000FF, 0x0000FF00, 0x00FF0000], [10, 20, 30, 99, 200, 100, 50, 0]);
        // With red in the low byte, 10,20,30 reads as R=10 G=20 B=30, giving BGRA 30,20,10. The
        // unmasked 99 is ignored and alpha is 255. A height of -2 keeps the rows in the order
        // given.
        Assert.Equal([30, 20, 10, 255, 50, 100, 200, 255], ImageCodec.DecodeDib(bitfields)!.Bgra);

        // 32-bit BI_RGB whose fourth byte nobody set is opaque.
        var rgb32 = Dib(1, 1, 32, compression: 0, [], [1, 2, 3, 0]);
        Assert.Equal([1, 2, 3, 255], ImageCodec.DecodeDib(rgb32)!.Bgra);

        // So is a V5 one with an alpha mask, as several programs copy pictures.
        var v5 = Dib(1, 1, 32, compression: 3, [0x00FF0000, 0x0000FF00, 0x000000FF, 0xFF000000, .. new uint[17]], [1, 2, 3, 0]);
        // 4 masks plus 17 zero words are 84 bytes, and 40 + 84 = 124, the V5 header size, so the
        // pixels follow the header directly.
        v5[0] = 124;
        Assert.Equal([1, 2, 3, 255], ImageCodec.DecodeDib(v5)!.Bgra);

        // Cutting the last 4 bytes leaves the pixel data short, and decoding gives null rather
        // than a partial image.
        Assert.Null(ImageCodec.DecodeDib(rgb24[..^4]));
    }

    [Fact]
    public void DecodeDib_RefusesMoreThan50MillionPixels()
    {
        // A complete block, so only the pixel limit can refuse it.
        const int width = 50_000_001;
        // One row of 50,000,001 pixels is one over the limit. At 3 bytes each, padded to a
        // multiple of 4, the row is 150,000,004 bytes. The pixel bytes are left uninitialised
        // because their content does not matter.
        var dib = GC.AllocateUninitializedArray<byte>(40 + ((width * 3 + 3) & ~3));
        // With no masks and no pixels the helper returns just the 40-byte header, copied over the
        // front of the block.
        Dib(width, 1, 24, compression: 0, [], []).CopyTo(dib, 0);

        Assert.Null(ImageCodec.DecodeDib(dib));
    }

    [AvaloniaFact]
    public void LoadThumbnail_ShrinksToTheWidthButNeverEnlarges()
    {
        var file = ImageStore.Save(Guid.NewGuid(), ImageCodec.EncodePng(TestData.Picture(200, 10)));

        // A 200 × 10 PNG: width 50 scales it down, width 500 leaves it at 200, and a missing file
        // gives null rather than throwing.
        Assert.Equal(50, ImageStore.LoadThumbnail(file, 50)!.PixelSize.Width);
        Assert.Equal(200, ImageStore.LoadThumbnail(file, 500)!.PixelSize.Width);
        Assert.Null(ImageStore.LoadThumbnail("missing.png", 50));
    }

    /// <summary>A BITMAPINFOHEADER, optional masks, then the pixel bytes.</summary>
    private static byte[] Dib(int width, int height, ushort bits, uint compression, uint[] masks, byte[] pixels)
    {
        var dib = new byte[40 + masks.Length * 4 + pixels.Length];
        // 40 is the BITMAPINFOHEADER size. A caller patches this value to pose as another header
        // version.
        BinaryPrimitives.WriteInt32LittleEndian(dib, 40);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), width);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), height);
        // Offsets 12, 14 and 16 hold planes (1), bit count and compression. Every later header
        // field stays zero.
        BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(14), bits);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(16), compression);
        for (var i = 0; i < masks.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(40 + i * 4), masks[i]);
        }

        pixels.CopyTo(dib, 40 + masks.Length * 4);
        return dib;
    }
}
