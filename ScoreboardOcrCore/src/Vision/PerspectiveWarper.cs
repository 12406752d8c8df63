/*
 * Maps captured video frames in four packed layouts (BGRA, ARGB, RGBA and UYVY 4:2:2) to output
 * images by nearest-neighbour sampling. WarpAndResize relies on a per-instance lookup table that
 * EnsureLut builds from the homography ComputeHomography solves; the table sends each output pixel
 * to a source pixel inside the profile's quad. The table, its cached sizes and its corners are
 * reused across frames until any of them changes, and the result stays in RectifiedBgra.
 * SampleGrayPatch and DownscaleFullFrameBgra are static and use no table: they map axis-aligned
 * rectangles straight into buffers the caller supplies. Every path treats a negative stride as a
 * bottom-up frame and returns without writing when the frame is under 16 pixels a side or its
 * stride is too short.
 */
using System.Runtime.CompilerServices;
using ScoreboardOcr.Core.Capture;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Vision;

/// <summary>
/// Perspective rectification + optional scale, producing BGRA for R&amp;D overlay paths.
/// </summary>
public sealed class PerspectiveWarper
{
    /// <summary>
    /// One entry per output pixel: source y in the high 16 bits and source x in the low 16 bits, or
    /// -1 when the pixel maps outside the frame.
    /// </summary>
    private int[] _coordLut = Array.Empty<int>();
    /// <summary>
    /// Cache key checked by EnsureLut; the destination pair also backs Width and Height, so both
    /// read 0 until the first warp passes the guards.
    /// </summary>
    private int _cachedSrcW, _cachedSrcH, _cachedDstW, _cachedDstH;
    private NormalizedPoint _cTl, _cTr, _cBr, _cBl;

    /// <summary>
    /// Reallocated only when the output pixel count changes; otherwise it is overwritten in place
    /// on each call, so a held reference sees the next frame's pixels.
    /// </summary>
    public byte[] RectifiedBgra { get; private set; } = Array.Empty<byte>();
    public int Width => _cachedDstW;
    public int Height => _cachedDstH;

    /// <summary>
    /// Checks the frame, clamps the output size, refreshes the lookup table if needed, then fills
    /// every output pixel from its mapped source pixel as a 0xAARRGGBB word, which is B,G,R,A byte
    /// order on little-endian hardware.
    /// </summary>
    public unsafe void WarpAndResize(in RawVideoFrame src, ScoreboardProfile profile)
    {
        if (src.Data == IntPtr.Zero || src.Width < 16 || src.Height < 16)
            return;
        // UYVY stores two pixels in four bytes, so a row needs only 2 bytes per pixel; the other
        // layouts need 4.
        int minBytesPerRow = src.PixelFormat == RawPixelFormat.Uyvy422 ? src.Width * 2 : src.Width * 4;
        if (Math.Abs(src.Stride) < minBytesPerRow)
            return;

        // Keeps the output within fixed bounds: a profile width of 2000 becomes 1280, and a height
        // of 50 becomes 80.
        int outW = Math.Clamp(profile.RectifiedWidth, 160, 1280);
        int outH = Math.Clamp(profile.RectifiedHeight, 80, 720);
        EnsureLut(src.Width, src.Height, outW, outH, profile.QuadTopLeft, profile.QuadTopRight, profile.QuadBottomRight, profile.QuadBottomLeft);

        int pixels = outW * outH;
        if (RectifiedBgra.Length != pixels * 4)
            RectifiedBgra = new byte[pixels * 4];

        byte* basePtr = (byte*)src.Data;
        int absStride = Math.Abs(src.Stride);
        // A negative stride marks rows stored bottom-up; offsets use the absolute stride while the
        // row index is flipped below.
        bool bottomUp = src.Stride < 0;
        int srcH = src.Height;
        fixed (byte* bufPtr = RectifiedBgra)
        fixed (int* lut = _coordLut)
        {
            var outBuf = (uint*)bufPtr;
            switch (src.PixelFormat)
            {
                case RawPixelFormat.Bgra32:
                    for (int i = 0; i < pixels; i++)
                    {
                        int packed = lut[i];
                        if (packed < 0) // outside the LUT quad — emit opaque black, matching the UYVY/ARGB/RGBA branches
                        {
                            outBuf[i] = 0xFF000000;
                            continue;
                        }
                        int sx = packed & 0xFFFF;
                        int sy0 = packed >> 16;
                        // Lookup coordinates are top-down, so bottom-up frames flip the row: with
                        // srcH 1080, sy0 0 reads memory row 1079.
                        int sy = bottomUp ? srcH - 1 - sy0 : sy0;
                        long px = (long)sx * 4;
                        // Copies the 32-bit word as is, so the source alpha is kept rather than
                        // forced to 255.
                        outBuf[i] = *(uint*)(basePtr + sy * absStride + px);
                    }
                    break;

                case RawPixelFormat.Uyvy422:
                    for (int i = 0; i < pixels; i++)
                    {
                        int packed = lut[i];
                        if (packed < 0) // outside the LUT quad — emit opaque black, mirroring the BGRA and ARGB/RGBA branches
                        {
                            outBuf[i] = 0xFF000000;
                            continue;
                        }
                        int sx = packed & 0xFFFF;
                        int sy0 = packed >> 16;
                        int sy = bottomUp ? srcH - 1 - sy0 : sy0;
                        // Each 4-byte UYVY group U,Y0,V,Y1 covers an even/odd pixel pair: sx 7
                        // gives xPair 6, group offset 12, and Y from byte 15.
                        int xPair = sx & ~1;
                        long groupOff = (long)xPair * 2;
                        byte* row = basePtr + sy * absStride;
                        // Chroma is centred on 128 and luma offset by 16 before conversion, as
                        // YuvToBgraFast expects.
                        int u = row[groupOff + 0] - 128;
                        int y = (sx & 1) == 0 ? row[groupOff + 1] - 16 : row[groupOff + 3] - 16;
                        int v = row[groupOff + 2] - 128;
                        outBuf[i] = YuvToBgraFast(y, u, v);
                    }
                    break;

                case RawPixelFormat.Argb32:
                    for (int i = 0; i < pixels; i++)
                    {
                        int packed = lut[i];
                        if (packed < 0) // outside the LUT quad — see Bgra32/Uyvy422 branches above
                        {
                            outBuf[i] = 0xFF000000;
                            continue;
                        }
                        int sx = packed & 0xFFFF;
                        int sy0 = packed >> 16;
                        int sy = bottomUp ? srcH - 1 - sy0 : sy0;
                        long px = (long)sx * 4;
                        byte* p = basePtr + sy * absStride + px;
                        // ARGB bytes are A,R,G,B, so R at p[1] moves to bits 16-23; alpha is
                        // forced to 255.
                        outBuf[i] = 0xFF000000u
                            | ((uint)p[1] << 16)
                            | ((uint)p[2] << 8)
                            | (uint)p[3];
                    }
                    break;

                case RawPixelFormat.Rgba32:
                    for (int i = 0; i < pixels; i++)
                    {
                        int packed = lut[i];
                        if (packed < 0) // outside the LUT quad — see Bgra32/Uyvy422 branches above
                        {
                            outBuf[i] = 0xFF000000;
                            continue;
                        }
                        int sx = packed & 0xFFFF;
                        int sy0 = packed >> 16;
                        int sy = bottomUp ? srcH - 1 - sy0 : sy0;
                        long px = (long)sx * 4;
                        byte* p = basePtr + sy * absStride + px;
                        // RGBA bytes are R,G,B,A, so R at p[0] moves to bits 16-23; alpha is
                        // forced to 255.
                        outBuf[i] = 0xFF000000u
                            | ((uint)p[0] << 16)
                            | ((uint)p[1] << 8)
                            | (uint)p[2];
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Nearest-neighbour sub-rect resize straight to the patch dims → 8-bit luma (BT.601-style weighting on each
    /// packed RGB format, the Y sample for UYVY). Used by the OCR data-collection path.
    /// The sample rect (<paramref name="normX0"/>,<paramref name="normY0"/>,<paramref name="normW"/>,<paramref name="normH"/>) is in normalized
    /// capture coords and need not be square — pass a slot rect to preserve its aspect ratio. Bypasses the
    /// full-frame rectified BGRA path.
    /// </summary>
    public static unsafe void SampleGrayPatch(in RawVideoFrame src, byte[] dstGray, int dstW, int dstH, double normX0, double normY0, double normW, double normH)
    {
        // On any failed check dstGray is left untouched.
        if (dstGray.Length < dstW * dstH || src.Data == IntPtr.Zero || src.Width < 16 || src.Height < 16)
            return;
        int minBytesPerRow = src.PixelFormat == RawPixelFormat.Uyvy422 ? src.Width * 2 : src.Width * 4;
        if (Math.Abs(src.Stride) < minBytesPerRow)
            return;
        byte* basePtr = (byte*)src.Data;
        bool bottomUp = src.Stride < 0;
        int absStride = Math.Abs(src.Stride);
        int srcW = src.Width, srcH = src.Height;
        // Each output pixel centre (o + 0.5) is scaled into source pixels and rounded: with normX0
        // 0.25, normW 0.1, srcW 1920 and dstW 32, mapX0 is 480 and dxS is 6, so ox 0 reads sx 483.
        double mapX0 = normX0 * srcW, mapY0 = normY0 * srcH;
        double dxS = normW * srcW / dstW, dyS = normH * srcH / dstH;
        fixed (byte* gPtr = dstGray)
        {
            for (int oy = 0; oy < dstH; oy++)
            {
                int sy = (int)Math.Round(mapY0 + (oy + 0.5) * dyS);
                int rowOff = oy * dstW;
                // Rows that fall outside the frame are filled with 0 rather than clamped; the
                // unsigned cast also catches negative rows.
                if ((uint)sy >= (uint)srcH)
                {
                    for (int ox = 0; ox < dstW; ox++)
                        gPtr[rowOff + ox] = 0;
                    continue;
                }
                int srcRow = bottomUp ? (srcH - 1 - sy) : sy;
                byte* rowPtr = basePtr + srcRow * absStride;
                switch (src.PixelFormat)
                {
                    case RawPixelFormat.Uyvy422:
                        for (int ox = 0; ox < dstW; ox++)
                        {
                            int sx = (int)Math.Round(mapX0 + (ox + 0.5) * dxS);
                            if ((uint)sx >= (uint)srcW)
                                gPtr[rowOff + ox] = 0;
                            else
                            {
                                // Byte offset of the 4-byte group; even pixels take Y0 (q[1]) and
                                // odd pixels Y1 (q[3]), stored as raw Y with no range expansion.
                                byte* q = rowPtr + ((sx >> 1) << 2);
                                gPtr[rowOff + ox] = (sx & 1) == 0 ? q[1] : q[3];
                            }
                        }
                        break;
                    case RawPixelFormat.Bgra32:
                        for (int ox = 0; ox < dstW; ox++)
                        {
                            int sx = (int)Math.Round(mapX0 + (ox + 0.5) * dxS);
                            if ((uint)sx >= (uint)srcW)
                                gPtr[rowOff + ox] = 0;
                            else
                            {
                                byte* p = rowPtr + (sx << 2);
                                // The weights add to 256, so the shift keeps results within
                                // 0..255: white 255,255,255 gives 255.
                                gPtr[rowOff + ox] = (byte)((p[0] * 29 + p[1] * 150 + p[2] * 77) >> 8); // BT.601-ish (B,G,R)
                            }
                        }
                        break;
                    case RawPixelFormat.Argb32:
                        for (int ox = 0; ox < dstW; ox++)
                        {
                            int sx = (int)Math.Round(mapX0 + (ox + 0.5) * dxS);
                            if ((uint)sx >= (uint)srcW)
                                gPtr[rowOff + ox] = 0;
                            else
                            {
                                byte* p = rowPtr + (sx << 2);
                                // In ARGB, B sits at p[3] and R at p[1], so the same weights land
                                // on the same colours.
                                gPtr[rowOff + ox] = (byte)((p[3] * 29 + p[2] * 150 + p[1] * 77) >> 8); // (A,R,G,B)
                            }
                        }
                        break;
                    case RawPixelFormat.Rgba32:
                        for (int ox = 0; ox < dstW; ox++)
                        {
                            int sx = (int)Math.Round(mapX0 + (ox + 0.5) * dxS);
                            if ((uint)sx >= (uint)srcW)
                                gPtr[rowOff + ox] = 0;
                            else
                            {
                                byte* p = rowPtr + (sx << 2);
                                // In RGBA, B sits at p[2] and R at p[0].
                                gPtr[rowOff + ox] = (byte)((p[2] * 29 + p[1] * 150 + p[0] * 77) >> 8); // (R,G,B,A)
                            }
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Resize the whole captured frame (all zones) to (dstW,dstH) → BGRA bytes (nearest-neighbour).
    /// Used by the whole-frame training-data frame grab: one resize + one BGRA encode per frame.
    /// </summary>
    public static unsafe void DownscaleFullFrameBgra(in RawVideoFrame src, byte[] dstBgra, int dstW, int dstH)
    {
        // On any failed check dstBgra is left untouched.
        if (dstBgra.Length < dstW * dstH * 4 || src.Data == IntPtr.Zero || src.Width < 16 || src.Height < 16)
            return;
        int minBytesPerRow = src.PixelFormat == RawPixelFormat.Uyvy422 ? src.Width * 2 : src.Width * 4;
        if (Math.Abs(src.Stride) < minBytesPerRow)
            return;
        byte* basePtr = (byte*)src.Data;
        bool bottomUp = src.Stride < 0;
        int absStride = Math.Abs(src.Stride);
        int srcW = src.Width, srcH = src.Height;
        fixed (byte* dstPtr = dstBgra)
        {
            var dst32 = (uint*)dstPtr;
            for (int dy = 0; dy < dstH; dy++)
            {
                // Integer floor mapping keeps sy below srcH because dy stays below dstH: with srcH
                // 1080 and dstH 270, dy 269 gives 1076.
                int sy = dy * srcH / dstH;
                int srcRow = bottomUp ? (srcH - 1 - sy) : sy;
                byte* rowPtr = basePtr + srcRow * absStride;
                int dstRow = dy * dstW;
                switch (src.PixelFormat)
                {
                    case RawPixelFormat.Bgra32:
                        for (int dx = 0; dx < dstW; dx++)
                        {
                            int sx = dx * srcW / dstW;
                            // The source alpha is kept, as in WarpAndResize.
                            dst32[dstRow + dx] = *(uint*)(rowPtr + (sx << 2));
                        }
                        break;
                    case RawPixelFormat.Uyvy422:
                        for (int dx = 0; dx < dstW; dx++)
                        {
                            int sx = dx * srcW / dstW;
                            int xPair = sx & ~1;
                            // (xPair >> 1) << 2 equals xPair * 2, the same group offset used in
                            // WarpAndResize.
                            byte* rp = rowPtr + ((xPair >> 1) << 2);
                            int u = rp[0] - 128;
                            int y = (sx & 1) == 0 ? rp[1] - 16 : rp[3] - 16;
                            int v = rp[2] - 128;
                            dst32[dstRow + dx] = YuvToBgraFast(y, u, v);
                        }
                        break;
                    case RawPixelFormat.Argb32:
                        for (int dx = 0; dx < dstW; dx++)
                        {
                            int sx = dx * srcW / dstW;
                            byte* p = rowPtr + (sx << 2);
                            // Alpha is forced to 255; R, G and B are taken from bytes 1, 2 and 3.
                            dst32[dstRow + dx] = 0xFF000000u | ((uint)p[1] << 16) | ((uint)p[2] << 8) | p[3];
                        }
                        break;
                    case RawPixelFormat.Rgba32:
                        for (int dx = 0; dx < dstW; dx++)
                        {
                            int sx = dx * srcW / dstW;
                            byte* p = rowPtr + (sx << 2);
                            // Alpha is forced to 255; R, G and B are taken from bytes 0, 1 and 2.
                            dst32[dstRow + dx] = 0xFF000000u | ((uint)p[0] << 16) | ((uint)p[1] << 8) | p[2];
                        }
                        break;
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint YuvToBgraFast(int y, int u, int v)
    {
        // Integer BT.601 limited-range conversion with coefficients scaled by 256; negative luma
        // is treated as 0, and the +128 terms round before the shift.
        int yc = y < 0 ? 0 : y * 298;
        int r = (yc + 409 * v + 128) >> 8;
        int g = (yc - 100 * u - 208 * v + 128) >> 8;
        int b = (yc + 516 * u + 128) >> 8;
        // A single unsigned comparison catches both negative and over-255 values; for example y
        // 219 with u and v at 0 gives (65262 + 128) >> 8 = 255.
        if ((uint)r > 255) r = r < 0 ? 0 : 255;
        if ((uint)g > 255) g = g < 0 ? 0 : 255;
        if ((uint)b > 255) b = b < 0 ? 0 : 255;
        return 0xFF000000u | ((uint)r << 16) | ((uint)g << 8) | (uint)b;
    }

    /// <summary>
    /// Rebuilds the lookup table only when the frame size, output size or any quad corner differs
    /// from the cached values.
    /// </summary>
    private void EnsureLut(int srcW, int srcH, int dstW, int dstH,
        NormalizedPoint tl, NormalizedPoint tr, NormalizedPoint br, NormalizedPoint bl)
    {
        // The length check ensures matching keys never reuse a table of the wrong size.
        if (srcW == _cachedSrcW && srcH == _cachedSrcH && dstW == _cachedDstW && dstH == _cachedDstH
            && tl == _cTl && tr == _cTr && br == _cBr && bl == _cBl
            && _coordLut.Length == dstW * dstH)
            return;

        _cachedSrcW = srcW;
        _cachedSrcH = srcH;
        _cachedDstW = dstW;
        _cachedDstH = dstH;
        _cTl = tl;
        _cTr = tr;
        _cBr = br;
        _cBl = bl;

        // Full homography: dst = (0,0) (dstW,0) (dstW,dstH) (0,dstH) → src quad corners.
        var H = ComputeHomography(
            0, 0, dstW, 0, dstW, dstH, 0, dstH,
            tl.X * srcW, tl.Y * srcH,
            tr.X * srcW, tr.Y * srcH,
            br.X * srcW, br.Y * srcH,
            bl.X * srcW, bl.Y * srcH);

        _coordLut = new int[dstW * dstH];
        int maxX = Math.Max(0, srcW - 1);
        int maxY = Math.Max(0, srcH - 1);
        for (int dy = 0; dy < dstH; dy++)
        {
            // Samples at pixel centres so the mapping is symmetric across the output rectangle.
            double uy = dy + 0.5;
            for (int dx = 0; dx < dstW; dx++)
            {
                double ux = dx + 0.5;
                // Projective denominator; when it is near zero the coordinates stay -1 and the
                // pixel becomes black.
                double w = H[6] * ux + H[7] * uy + H[8];
                int sx = -1, sy = -1;
                if (Math.Abs(w) > 1e-9)
                {
                    sx = (int)Math.Round((H[0] * ux + H[1] * uy + H[2]) / w);
                    sy = (int)Math.Round((H[3] * ux + H[4] * uy + H[5]) / w);
                }
                // The unsigned comparison rejects negative values and values beyond the last
                // column or row in one test.
                bool inFrame = (uint)sx <= (uint)maxX && (uint)sy <= (uint)maxY; // covers negative too
                // For example, sx 100 and sy 50 pack to 0x00320064.
                _coordLut[dy * dstW + dx] = inFrame ? ((sy << 16) | (sx & 0xFFFF)) : -1;
            }
        }
    }

    /// <summary>
    /// Solves the 3×3 homography mapping four (x,y) points → four (u,v) points.
    /// Returns the 9 matrix elements (row-major, h22 = 1.0).
    /// </summary>
    public static double[] ComputeHomography(
        double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3,
        double u0, double v0, double u1, double v1, double u2, double v2, double u3, double v3)
    {
        // Eight equations, two per point pair, in the unknowns h0..h7 with h8 fixed at 1; column 8
        // holds the right-hand side.
        var A = new double[8, 9];
        double[] xs = [x0, x1, x2, x3], ys = [y0, y1, y2, y3];
        double[] us = [u0, u1, u2, u3], vs = [v0, v1, v2, v3];
        for (int i = 0; i < 4; i++)
        {
            int r0 = i * 2, r1 = i * 2 + 1;
            double xi = xs[i], yi = ys[i], ui = us[i], vi = vs[i];
            // Rearranges u = (h0x + h1y + h2) / (h6x + h7y + 1) into h0x + h1y + h2 − u·h6x −
            // u·h7y = u; the next row does the same for v.
            A[r0, 0] = xi; A[r0, 1] = yi; A[r0, 2] = 1; A[r0, 6] = -ui * xi; A[r0, 7] = -ui * yi; A[r0, 8] = ui;
            A[r1, 3] = xi; A[r1, 4] = yi; A[r1, 5] = 1; A[r1, 6] = -vi * xi; A[r1, 7] = -vi * yi; A[r1, 8] = vi;
        }
        // Gauss-Jordan elimination with partial pivoting: swap in the row with the largest
        // absolute value in the column, normalise it, then clear that column from every other row,
        // leaving the solution in column 8.
        for (int col = 0; col < 8; col++)
        {
            int pivot = col;
            double best = Math.Abs(A[col, col]);
            for (int r = col + 1; r < 8; r++)
            {
                double cand = Math.Abs(A[r, col]);
                if (cand > best) { best = cand; pivot = r; }
            }
            if (pivot != col)
                for (int c = col; c <= 8; c++)
                    (A[col, c], A[pivot, c]) = (A[pivot, c], A[col, c]);
            double d = A[col, col];
            // A near-zero pivot, as when three corners are collinear, is skipped instead of
            // divided by; the column 8 values are then returned as they stand.
            if (Math.Abs(d) < 1e-12) continue;
            for (int c = col; c <= 8; c++) A[col, c] /= d;
            for (int r = 0; r < 8; r++)
            {
                if (r == col) continue;
                double f = A[r, col];
                for (int c = col; c <= 8; c++) A[r, c] -= f * A[col, c];
            }
        }
        // Row-major result; EnsureLut passes the output rectangle as the first point set and the
        // source quad as the second, so the matrix maps output pixels to source pixels.
        return
        [
            A[0,8], A[1,8], A[2,8],
            A[3,8], A[4,8], A[5,8],
            A[6,8], A[7,8], 1.0
        ];
    }
}
