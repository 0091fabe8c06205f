/*
 * Sizes and converts frames on either side of the codec. TargetSize picks even output dimensions
 * under a long-edge cap, and Nv12Size gives the buffer size those dimensions need. BgraToNv12 then
 * fills that buffer from a BGRA capture, resampling bilinearly through Sample when the sizes
 * differ. On the receiving side, the span overload of Nv12ToBgra checks geometry and buffer sizes,
 * pins both buffers and passes the luma and chroma planes to the pointer overload. That overload
 * does the fixed-point conversion row by row in parallel.
 */
namespace RemoteConnect.Core.Media;

/// <summary>
/// Frame geometry and its colour path: 4:2:0 target sizing, and the two conversions that bracket
/// the codec — BGRA down to NV12 on the sending side, NV12 back up to BGRA on the receiving side.
/// </summary>
public static class FrameConverter
{
    /// <summary>
    /// Target size for a source of given dimensions at a given long-edge cap.
    /// Dimensions are even: 4:2:0 supports no other.
    /// </summary>
    public static (int Width, int Height) TargetSize(int width, int height, int maxLongEdge)
    {
        int longEdge = Math.Max(width, height);
        // Only ever shrinks: a cap of zero or below, or a source already within the cap, keeps
        // scale 1. At a cap of 1000, a 1366×768 source gives scale 0.732, so 1000×562.
        double scale = maxLongEdge > 0 && longEdge > maxLongEdge
            ? (double)maxLongEdge / longEdge
            : 1;
        // & ~1 rounds down to even, and Math.Max keeps each side at least 2. An unscaled 1001×500
        // becomes 1000×500.
        return (
            Math.Max(2, (int)Math.Round(width * scale) & ~1),
            Math.Max(2, (int)Math.Round(height * scale) & ~1));
    }

    /// <returns>Bytes needed for an NV12 surface of these dimensions.</returns>
    public static int Nv12Size(int width, int height) => width * height * 3 / 2;

    /// <summary>
    /// Converts a BGRA surface to NV12 in <paramref name="nv12"/>, bilinearly resampling when the
    /// sizes differ and writing chroma as the mean of each 2×2 luma block.
    ///
    /// BT.601, limited range: chroma from the unweighted mean of the block's four pixels.
    ///
    /// Rows parallelise in pairs — a pair shares one chroma row, so this is the unit
    /// of independent work.
    /// </summary>
    public static unsafe void BgraToNv12(
        ReadOnlySpan<byte> bgra, int srcWidth, int srcHeight, int srcStride,
        Span<byte> nv12, int dstWidth, int dstHeight)
    {
        if ((dstWidth & 1) != 0 || (dstHeight & 1) != 0)
            throw new ArgumentException("NV12 needs even dimensions");
        // Sized for a tightly packed surface: dstHeight luma rows of dstWidth bytes, then half as
        // many interleaved chroma rows of the same width.
        if (nv12.Length < Nv12Size(dstWidth, dstHeight))
            throw new ArgumentException("NV12 buffer too small");

        fixed (byte* srcFixed = bgra, dstFixed = nv12)
        {
            // Fixed locals cannot be used inside a lambda, so the addresses travel as nint. The
            // pinning holds until Parallel.For returns.
            nint src = (nint)srcFixed, dst = (nint)dstFixed;
            bool sameSize = srcWidth == dstWidth && srcHeight == dstHeight;
            double xRatio = (double)srcWidth / dstWidth;
            double yRatio = (double)srcHeight / dstHeight;

            // Each iteration writes two luma rows and one chroma row that no other iteration
            // touches.
            Parallel.For(0, dstHeight / 2, pair =>
            {
                var s = (byte*)src;
                byte* yRow0 = (byte*)dst + pair * 2 * dstWidth;
                byte* yRow1 = yRow0 + dstWidth;
                // The interleaved UV plane starts after the luma plane. Each of its rows holds
                // dstWidth bytes: a U and V pair for each of the dstWidth/2 blocks.
                byte* uvRow = (byte*)dst + dstWidth * dstHeight + pair * dstWidth;

                for (int x = 0; x < dstWidth; x += 2)
                {
                    int sumB = 0, sumG = 0, sumR = 0;
                    for (int dy = 0; dy < 2; dy++)
                    {
                        int yy = pair * 2 + dy;
                        byte* yRow = dy == 0 ? yRow0 : yRow1;
                        for (int dx = 0; dx < 2; dx++)
                        {
                            byte b, g, r;
                            if (sameSize)
                            {
                                // At the same size the pixel is read directly, with srcStride
                                // covering row padding; byte 3, the alpha, is not read.
                                byte* p = s + yy * srcStride + (x + dx) * 4;
                                b = p[0]; g = p[1]; r = p[2];
                            }
                            else
                            {
                                // Sample at the output pixel's centre in source space.
                                Sample(s, srcWidth, srcHeight, srcStride,
                                    (x + dx + 0.5) * xRatio - 0.5,
                                    (yy + 0.5) * yRatio - 0.5,
                                    out b, out g, out r);
                            }

                            // Integer BT.601 limited-range luma. Black gives (128 >> 8) + 16 = 16,
                            // and white gives (56228 >> 8) + 16 = 235.
                            yRow[x + dx] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                            sumR += r; sumG += g; sumB += b;
                        }
                    }

                    // Divides by four, truncating: channel sums of 1021 give 255.
                    sumR >>= 2; sumG >>= 2; sumB >>= 2;
                    // For grey input the three weights cancel, so both chroma bytes land on 128.
                    // White gives 0 + 128 = 128, and 128 >> 8 is 0, so the result is 128.
                    uvRow[x] = (byte)(((-38 * sumR - 74 * sumG + 112 * sumB + 128) >> 8) + 128);
                    uvRow[x + 1] = (byte)(((112 * sumR - 94 * sumG - 18 * sumB + 128) >> 8) + 128);
                }
            });
        }
    }

    /// <summary>
    /// Bilinear sample, clamped at the surface edges.
    ///
    /// Blend weights are doubles and the rounding is <c>Math.Round</c> (half-to-even), not
    /// fixed-point + half-up.
    /// </summary>
    private static unsafe void Sample(
        byte* src, int width, int height, int stride, double fx, double fy,
        out byte b, out byte g, out byte r)
    {
        // Clamping to the edge pixel centres keeps all four reads inside the surface. At the last
        // column x1 equals x0, and the blend reduces to one sample.
        fx = Math.Clamp(fx, 0, width - 1);
        fy = Math.Clamp(fy, 0, height - 1);

        // fx and fy are non-negative after the clamp, so the casts floor them. At a 2:1 downscale,
        // output column 0 maps to 0.5, an even blend of source columns 0 and 1.
        int x0 = (int)fx, y0 = (int)fy;
        int x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
        double wx = fx - x0, wy = fy - y0;

        byte* p00 = src + y0 * stride + x0 * 4;
        byte* p10 = src + y0 * stride + x1 * 4;
        byte* p01 = src + y1 * stride + x0 * 4;
        byte* p11 = src + y1 * stride + x1 * 4;

        byte Mix(int channel) => (byte)Math.Round(
            p00[channel] * (1 - wx) * (1 - wy) + p10[channel] * wx * (1 - wy) +
            p01[channel] * (1 - wx) * wy + p11[channel] * wx * wy);

        b = Mix(0);
        g = Mix(1);
        r = Mix(2);
    }

    /// <summary>
    /// Converts NV12 (<paramref name="stride"/>-padded) to BGRA, honouring the given luma RANGE
    /// and COLOUR MATRIX.
    ///
    /// Fixed-point BT.601 or BT.709, limited or full range:
    /// <code>
    ///   Limited range (the video convention): Y' = (Y - 16) * 255/219, C' = (C - 128) * 255/224
    ///   Full range    (JPEG):                 Y' = Y,                  C' = C - 128
    ///   — then inverse coefficients built from the matrix pair Kr/Kb:
    ///        R = Y' + 2(1-Kr)   * C'r
    ///        G = Y' − 2Kb(1-Kb)/(1-Kr−Kb) * C'b − 2Kr(1-Kr)/(1-Kr−Kb) * C'r
    ///        B = Y' + 2(1-Kb)   * C'b
    /// </code>
    /// </summary>
    public static unsafe void Nv12ToBgra(
        ReadOnlySpan<byte> nv12, int stride, int planeHeight, int width, int height,
        Span<byte> bgra, int bgraStride, YuvMatrix matrix = YuvMatrix.Bt601, bool fullRange = false)
    {
        // Width is rounded up to even for the stride check because the chroma pair read for the
        // last column spans two bytes. planeHeight may exceed height on padded surfaces.
        if (width <= 0 || height <= 0 || height > planeHeight || ((width + 1) & ~1) > stride)
            throw new ArgumentException("bad NV12 geometry");
        // The chroma plane begins after planeHeight full luma rows and needs (height + 1) / 2 rows
        // of stride bytes.
        if (nv12.Length < stride * planeHeight + stride * ((height + 1) / 2))
            throw new ArgumentException("NV12 buffer too small");
        // The last BGRA row needs only width * 4 bytes, not a full stride.
        if (bgra.Length < bgraStride * (height - 1) + width * 4)
            throw new ArgumentException("BGRA buffer too small");

        fixed (byte* nv12Fixed = nv12, bgraFixed = bgra)
        {
            Nv12ToBgra(nv12Fixed, stride, nv12Fixed + stride * planeHeight, stride,
                width, height, bgraFixed, bgraStride, matrix, fullRange);
        }
    }

    /// <summary>
    /// Works on raw planes with separate strides and checks no sizes itself, so the caller must
    /// supply valid geometry, as the span overload does.
    /// </summary>
    public static unsafe void Nv12ToBgra(
        byte* luma, int lumaStride, byte* chroma, int chromaStride,
        int width, int height, byte* bgra, int bgraStride,
        YuvMatrix matrix = YuvMatrix.Bt601, bool fullRange = false)
    {
        // Kb/Kr for the two profiles. The inverse coefficients follow from BT.709 (or BT.601)
        // defining luma as Kr*R + Kg*G + Kb*B with Kg = 1 − Kr − Kb.
        double kb, kr;
        if (matrix == YuvMatrix.Bt709) { kb = 0.0722; kr = 0.2126; }
        else { kb = 0.1140; kr = 0.299; }
        double kg = 1 - kr - kb;

        // Luma range. Limited: Y' = (Y−16)·255/219, C' = (C−128)·255/224 → those scales fold into
        //   the coefficients. Full: Y' = Y, C' = C−128 → scale = 1.
        double yScale = fullRange ? 1.0 : (255.0 / 219.0);
        double cScale = fullRange ? 1.0 : (255.0 / 224.0);
        int yOffset = fullRange ? 0 : 16;

        // Coefficients are 16.16 fixed point. Limited range gives cY = round(255/219 × 65536) =
        // 76310.
        int cY = (int)Math.Round(yScale * 65536);
        int cRv = (int)Math.Round(2 * (1 - kr) * cScale * 65536);      // 2(1−Kr): 1.402 (BT.601) / 1.5748 (BT.709), before cScale
        int cBu = (int)Math.Round(2 * (1 - kb) * cScale * 65536);      // 2(1−Kb): 1.772 (BT.601) / 1.8556 (BT.709), before cScale
        // For BT.601 the two green factors come to 0.3441 and 0.7141 before cScale and the
        // fixed-point scaling.
        int cGu = (int)Math.Round(2 * (1 - kb) * kb / kg * cScale * 65536);
        int cGv = (int)Math.Round(2 * (1 - kr) * kr / kg * cScale * 65536);
        // cGu = (2(1−Kb)·Kb/Kg)·cScale → applied to (Cb − 128); cGv likewise against (Cr − 128).

        nint lumaAddr = (nint)luma, chromaAddr = (nint)chroma, bgraAddr = (nint)bgra;

        // Rows are independent — parallelise them, on at most half the cores.
        Parallel.For(0, height,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) },
            row =>
        {
            byte* lumaRow = (byte*)lumaAddr + row * lumaStride;
            // row >> 1 makes each chroma row serve two luma rows. The column loop likewise reuses
            // each chroma pair for two columns.
            byte* chromaRow = (byte*)chromaAddr + (row >> 1) * chromaStride;
            byte* outRow = (byte*)bgraAddr + row * bgraStride;

            int currentRv = 0, currentG = 0, currentBu = 0;
            for (int col = 0; col < width; col++)
            {
                // Chroma terms are computed on even columns only and carried over to the odd
                // column that follows.
                if ((col & 1) == 0)
                {
                    int cbMinus128 = chromaRow[col] - 128;
                    int crMinus128 = chromaRow[col + 1] - 128;
                    currentRv = cRv * crMinus128;
                    currentG = -cGu * cbMinus128 - cGv * crMinus128;
                    currentBu = cBu * cbMinus128;
                }

                // Adding 32768 makes the later >> 16 round to nearest. Limited-range Y 235 with
                // neutral chroma gives 219 × 76310 + 32768 = 16744658, which shifts to 255.
                int yPrime = (lumaRow[col] - yOffset) * cY + 32768;
                byte* pixel = outRow + col * 4;
                pixel[0] = Clamp((yPrime + currentBu) >> 16);
                pixel[1] = Clamp((yPrime + currentG) >> 16);
                pixel[2] = Clamp((yPrime + currentRv) >> 16);
                pixel[3] = 255;
            }
        });
    }

    /// <summary>
    /// The arithmetic shift leaves negative sums negative, and they clamp to 0. Overshoots clamp to
    /// 255.
    /// </summary>
    private static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
}
