/*
 * The per-pixel walk that Scale and the cell effects build on: locks a bitmap's bits as 32bpp
 * ARGB and hands each pixel's B, G, R and A bytes to a PixFn by reference, so the callback edits
 * them in place.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Misazo.Art;

public static partial class Pix
{
    /// <summary>모든 픽셀에 fn을 적용한다 (B, G, R, A 순서로 제자리 수정).</summary>
    public static unsafe void Each(Bitmap bmp, PixFn fn)
    {
        var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < d.Height; y++)
            {
                byte* p = (byte*)d.Scan0 + y * d.Stride;
                for (int x = 0; x < d.Width; x++, p += 4)
                    fn(ref p[0], ref p[1], ref p[2], ref p[3]);
            }
        }
        finally { bmp.UnlockBits(d); }
    }
}
