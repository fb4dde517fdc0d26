/*
 * Converts captured BGRA pictures to NV12 for the encoder and NV12 back to BGRA for display, both
 * using integer BT.601 studio-swing arithmetic. BgraToNv12 down-samples a source region by
 * nearest-neighbour lookup, fills the luma and interleaved chroma planes in parallel row pairs,
 * then optionally stamps an arrow sprite onto the luma plane. Nv12ToBgra works one output row per
 * parallel task, sharing each chroma row between two luma rows.
 */
using System.Threading.Tasks;

namespace Albatross.Platform;

/// <summary>Conversions between capture formats, plus a cursor sprite.</summary>
public static unsafe class Pixels
{
    /// <summary>Converts a (possibly down-sampled) region of a BGRA image to <see
    /// cref="Nv12"/>, which is what the hardware encoder consumes.</summary>
    public static void BgraToNv12(byte* src, int srcPitch, int sx, int sy, int sw, int sh,
                                  byte[] nv12, int dw, int dh, (int X, int Y)? cursor)
    {
        // Byte offset of the source pixel for each output column, found once and shared by every
        // row; e.g. sx=0, sw=1920, dw=1280 gives column 3 → pixel 4 → offset 16.
        int[] columns = new int[dw];
        for (int i = 0; i < dw; i++)
            columns[i] = (sx + (int)((long)i * sw / dw)) * 4;

        // Rows are written in pairs and independently, so the work parallelises
        // without any locking.
        fixed (byte* plane = nv12)
        {
            byte* yPlane = plane;
            // Chroma starts right after the dw*dh luma bytes and holds dh/2 rows of dw bytes, so
            // nv12 must be at least dw*dh*3/2 long.
            byte* uvPlane = plane + dw * dh;

            // dw must be even, since columns[col + 1] is read for every even col; with an odd dh
            // the last luma row is not written.
            Parallel.For(0, dh / 2, pair =>
            {
                int row = pair * 2;
                // The long casts keep row*sh and the pitch product from overflowing int on large
                // images.
                byte* top = src + (long)(sy + (int)((long)row * sh / dh)) * srcPitch;
                byte* bottom = src + (long)(sy + (int)((long)(row + 1) * sh / dh)) * srcPitch;
                byte* y0 = yPlane + row * dw, y1 = y0 + dw;
                byte* uv = uvPlane + pair * dw;

                for (int col = 0; col < dw; col += 2)
                {
                    byte* a = top + columns[col];
                    byte* b = top + columns[col + 1];
                    byte* c = bottom + columns[col];
                    byte* d = bottom + columns[col + 1];

                    y0[col] = Luma(a);
                    y0[col + 1] = Luma(b);
                    y1[col] = Luma(c);
                    y1[col + 1] = Luma(d);

                    // 4:2:0 keeps one chroma sample per 2x2 block, which is
                    // enough for a screen and costs nothing at decode time.
                    int blue = (a[0] + b[0] + c[0] + d[0]) >> 2;
                    int green = (a[1] + b[1] + c[1] + d[1]) >> 2;
                    int red = (a[2] + b[2] + c[2] + d[2]) >> 2;
                    // Cb goes to the even byte and Cr to the odd one, the NV12 order.
                    uv[col] = Clamp(((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128);
                    uv[col + 1] = Clamp(((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128);
                }
            });

            // Maps the cursor from source pixels to output pixels; e.g. cx=960, sx=0, sw=1920,
            // dw=1280 gives 640.
            if (cursor is { X: var cx, Y: var cy })
                DrawCursor(yPlane, dw, dh, (int)((long)(cx - sx) * dw / sw), (int)((long)(cy - sy) * dh / sh));
        }
    }

    /// <summary>
    /// The result never exceeds 235: at full white (220*255+128)&gt;&gt;8 is 219, plus 16.
    /// </summary>
    private static byte Luma(byte* p) =>
        (byte)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16);

    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    /// <summary>Converts <see cref="Nv12"/> back to BGRA for display. Chroma is
    /// taken per 2x2 block, matching the encoder.</summary>
    public static void Nv12ToBgra(byte* nv12, int stride, int planeHeight,
                                  int width, int height, byte[] bgra)
    {
        fixed (byte* dest = bgra)
        {
            byte* pixels = dest;
            Parallel.For(0, height, y =>
            {
                byte* luma = nv12 + (long)y * stride;
                // Chroma rows begin after planeHeight luma rows, which may exceed height when the
                // decoder pads the surface.
                byte* uv = nv12 + (long)planeHeight * stride + (long)(y / 2) * stride;
                byte* row = pixels + (long)y * width * 4;

                for (int x = 0; x < width; x++)
                {
                    int luminance = 298 * (luma[x] - 16);
                    // Clearing the low bit lands on the pair's Cb byte, so columns x and x+1 share
                    // one sample.
                    int cb = uv[x & ~1] - 128;
                    int cr = uv[(x & ~1) + 1] - 128;
                    *row++ = Clamp((luminance + 516 * cb + 128) >> 8);
                    *row++ = Clamp((luminance - 100 * cb - 208 * cr + 128) >> 8);
                    *row++ = Clamp((luminance + 409 * cr + 128) >> 8);
                    *row++ = 255;
                }
            });
        }
    }

    /// <summary>
    /// 'X' is drawn black, 'O' white, and '.' leaves the picture untouched.
    /// </summary>
    private static readonly string[] Arrow =
    {
        "X..........", "XX.........", "XOX........", "XOOX.......", "XOOOX......",
        "XOOOOX.....", "XOOOOOX....", "XOOOOOOX...", "XOOOOOOOX..", "XOOOOOOOOX.",
        "XOOOOOXXXXX", "XOOXOOX....", "XOX.XOOX...", "XX..XOOX...", "X....XOOX..",
        ".....XOOX..", "......XX...",
    };

    private static void DrawCursor(byte* yPlane, int width, int height, int cx, int cy)
    {
        // The sprite grows with the output height: 1800 rows gives scale 2.
        int scale = System.Math.Max(1, height / 900);
        for (int r = 0; r < Arrow.Length * scale; r++)
        {
            int y = cy + r;
            if (y < 0 || y >= height)
                continue;
            // Dividing by scale repeats each sprite row and column scale times.
            string row = Arrow[r / scale];
            for (int q = 0; q < row.Length * scale; q++)
            {
                int x = cx + q;
                if (x < 0 || x >= width)
                    continue;
                char pixel = row[q / scale];
                if (pixel == 'X')
                    yPlane[y * width + x] = 16;     // black studio-swing luma
                else if (pixel == 'O')
                    yPlane[y * width + x] = 235;    // white
            }
        }
    }
}
