/*
 * Reduces a bitmap's colour depth in place: Apply walks each row of the bitmap locked as 32-bit
 * ARGB and passes the blue, green and red bytes through Quantize with per-channel bit counts,
 * leaving alpha unchanged; 0 and 32 are no-ops and unsupported depths throw.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteSupport2528;

static class FrameColors
{
    internal static void Apply(Bitmap image, int bits)
    {
        if (bits is 0 or 32) return;
        switch (bits)
        {
            case 6:
            case 8:
            case 16:
                var rect = new Rectangle(0, 0, image.Width, image.Height);
                var data = image.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                try
                {
                    // One row buffer is reused for every row; rows are addressed through Stride,
                    // which can be larger than Width * 4 because of padding.
                    var pixels = new byte[image.Width * 4];
                    for (int y = 0; y < image.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + (y * data.Stride), pixels, 0, pixels.Length);
                        for (int i = 0; i < pixels.Length; i += 4)
                        {
                            // In Format32bppArgb memory order, byte 0 is blue, 1 green and 2 red,
                            // so 16 gives 5-6-5 bits, 8 gives 2-3-3 and 6 gives 2 per channel.
                            pixels[i] = Quantize(pixels[i], bits == 16 ? 5 : 2);
                            pixels[i + 1] = Quantize(pixels[i + 1], bits == 16 ? 6 : bits == 8 ? 3 : 2);
                            pixels[i + 2] = Quantize(pixels[i + 2], bits == 16 ? 5 : bits == 8 ? 3 : 2);
                        }
                        Marshal.Copy(pixels, 0, data.Scan0 + (y * data.Stride), pixels.Length);
                    }
                }
                finally { image.UnlockBits(data); }
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(bits));
        }
    }

    internal static byte Quantize(byte value, int bits)
    {
        // Rounds to the nearest of 2^bits levels, then maps back onto 0-255; for bits 2 and value
        // 200: (600+127)/255 = 2, then 2*255/3 = 170.
        int levels = (1 << bits) - 1;
        return (byte)(((value * levels) + 127) / 255 * 255 / levels);
    }
}
