/*
 * Decodes a BC1 block-compressed image into a BGRA pixel buffer with its rows reversed, then
 * encodes that buffer as PNG. DecodeBgraFlipped first checks the dimensions and payload size. It
 * then walks the 4x4 blocks, builds each block's four-entry palette in a reusable stack buffer and
 * writes every texel to its mirrored row. EncodePng takes that buffer unchanged, with a stride of
 * four bytes per pixel.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SeldeVel.Client.Services.PistaTrackImages;

internal static class Bc1Decoder
{
    public static byte[] DecodeBgraFlipped(ReadOnlySpan<byte> blocks, int width, int height)
    {
        // Both sides must be positive multiples of 4 within the catalog limits, so a width of 6 is
        // rejected.
        if (width <= 0 || height <= 0 || width % 4 != 0 || height % 4 != 0 || width > PistaTrackImageCatalog.MaxWidth || height > PistaTrackImageCatalog.MaxHeight)
            throw new InvalidDataException("Unsupported BC1 dimensions.");
        var horizontalBlocks = width / 4;
        var verticalBlocks = height / 4;
        // Every 4x4 block takes 8 bytes, so 256x128 needs 64*32*8 = 16384 bytes exactly.
        if (blocks.Length != horizontalBlocks * verticalBlocks * 8)
            throw new InvalidDataException("BC1 payload size mismatch.");
        var result = new byte[width * height * 4];
        // Palette scratch holds four RGBA entries at offsets 0, 4, 8 and 12, and is overwritten
        // for each block.
        Span<byte> colors = stackalloc byte[16];
        for (var by = 0; by < verticalBlocks; by++)
        for (var bx = 0; bx < horizontalBlocks; bx++)
        {
            var block = blocks.Slice((by * horizontalBlocks + bx) * 8, 8);
            var c0 = block[0] | (block[1] << 8);
            var c1 = block[2] | (block[3] << 8);
            Rgb565(c0, colors.Slice(0, 4));
            Rgb565(c1, colors.Slice(4, 4));
            for (var i = 0; i < 3; i++)
            {
                var a = colors[i];
                var b = colors[4 + i];
                // When c0 > c1 the block has four colours. Otherwise it has three plus transparent
                // black at index 3. Example: a=248, b=0 gives 165 and 82.
                if (c0 > c1)
                {
                    colors[8 + i] = (byte)((2 * a + b) / 3);
                    colors[12 + i] = (byte)((a + 2 * b) / 3);
                }
                else
                {
                    colors[8 + i] = (byte)((a + b) / 2);
                    colors[12 + i] = 0;
                }
            }
            // Entry 2 is always opaque, while entry 3 is opaque only in four-colour mode.
            colors[11] = 255;
            colors[15] = c0 > c1 ? (byte)255 : (byte)0;
            // The 32-bit index map holds two bits per texel, row-major from the low bits.
            var map = block[4] | ((uint)block[5] << 8) | ((uint)block[6] << 16) | ((uint)block[7] << 24);
            for (var y = 0; y < 4; y++)
            for (var x = 0; x < 4; x++)
            {
                // Texel x=1, y=2 reads bits 18-19.
                var index = (int)((map >> (2 * (y * 4 + x))) & 3);
                var source = index * 4;
                var dx = bx * 4 + x;
                // Rows are mirrored, so block row 0 at y=0 lands on the last output row, height-1.
                var dy = height - 1 - (by * 4 + y);
                var target = (dy * width + dx) * 4;
                // The palette is stored RGBA, and these writes reorder it to BGRA.
                result[target] = colors[source + 2];
                result[target + 1] = colors[source + 1];
                result[target + 2] = colors[source];
                result[target + 3] = colors[source + 3];
            }
        }
        return result;
    }

    private static void Rgb565(int c, Span<byte> rgba)
    {
        var r = (c >> 11) & 31;
        var g = (c >> 5) & 63;
        var b = c & 31;
        // Repeating the top bits widens the 5- and 6-bit channels to 8 bits: 31 becomes 255, 0
        // stays 0, and 16 becomes 128|4 = 132.
        rgba[0] = (byte)((r << 3) | (r >> 2));
        rgba[1] = (byte)((g << 2) | (g >> 4));
        rgba[2] = (byte)((b << 3) | (b >> 2));
        rgba[3] = 255;
    }

    public static byte[] EncodePng(byte[] bgra, int width, int height)
    {
        BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        // Freezing makes the bitmap immutable, so encoding it is not tied to the thread that
        // created it.
        bitmap.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
