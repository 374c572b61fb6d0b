/*
 * Works on images of 32-bit integers held in unmanaged memory, reached only through byte offsets
 * into opaque structs: an image keeps its owned buffer at offset 4, its data pointer at 8, its
 * width at 12 and its height at 16, and the routines read them through GetData, GetWidth and
 * GetHeight. Create frees the old buffer and zero-fills a new one, and ApplyFilter, BoxFilter, the
 * scalers, MirrorExtend and SimulatePeak call it on their output, so that output must not be their
 * source. Smoothing, edge and Laplace filters, scaling, rotation and mask matching transform whole
 * images. Radon projects an image onto angle and distance, and SimulatePeak uses it to cut out a
 * template peak. Peaks in that space live in 16-byte records with a live flag; the code merges
 * them, switches them off by neighbourhood rules and turns them back into image-space line
 * segments.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct CImage32i {
}

/// <summary>
/// The first int is the full window size that BoxFilter reads. RemoveBackground and FlattFilter
/// write it before filtering.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 560)]
internal struct CFlattFilter {
}

/// <summary>
/// Begins with a CFlattFilter and holds two images at offsets 188 and 224. RemoveBackground fills
/// the first with the horizontal pass and the second with the two-pass result.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BackgroundDouble {
}

[StructLayout(LayoutKind.Sequential)]
internal struct CBandDetectionHQ {
}

[StructLayout(LayoutKind.Sequential)]
internal struct CKikuchiBand {
}

/// <summary>
/// Holds x at 0, y at 4 and the value at 8 as ints, and a byte at 12 that marks the peak live.
/// Merging and collecting skip any peak whose flag is zero.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct cpeak {
}

/// <summary>
/// Holds the merge limits as ints at 4, 8, 12 and 16 and floats at 20 and 24, an int at 36 that the
/// merge routines wrap row distances by, and two PeakGrids: maxima at 40 and minima at 56.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct detective {
}

[StructLayout(LayoutKind.Sequential)]
internal struct PeakGrid {
}

/// <summary>
/// Three buffers at offsets 80, 88 and 8320 are owned here and freed by ReleaseRadonSpace.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8512)]
internal struct CRadonSpace {
}

[StructLayout(LayoutKind.Sequential)]
internal struct CSimulateRadonPeak {
}

namespace SRT
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct BandList {
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct LineSet {
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RadonBand {
    }

    /// <summary>
    /// Six 16-byte points at 0, 16, 32, 48, 64 and 80, each with x at +0, y at +4 and a flag at
    /// +12, then a float at 96. SetLines clears these fields and PeaksToLine writes the
    /// coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 100)]
    internal struct KikuchiLine {
    }

    /// <summary>
    /// Float x at 0, float y at 4, int value at 8 and a flag byte at 12, as GetBandBorders fills
    /// it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct BorderPoint {
    }

    /// <summary>
    /// Same layout as cpeak: int x, y and value, then a live flag at 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct Peak {
    }

    /// <summary>
    /// FindPeak reads the data pointer at 0, the width at 4 and the height at 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Sinogram {
    }

    /// <summary>
    /// Laid out like a PeakGrid, with cells at 0, columns at 8 and rows at 12. It also keeps the
    /// cell width at 16 and cell height at 20, which ClearRasterPeak divides pixel coordinates by.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PeakRaster {
    }

    /// <summary>
    /// GetBandBorders reads a float at offset 52 and scales its border shift by it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Context {
    }
}

/// <summary>
/// Receives a pointer to the leftmost pixel of a one-row window. FilterLines stores the result at
/// the window's centre column.
/// </summary>
internal unsafe delegate int LineKernel(int* P);

/// <summary>
/// Receives the window's top-left pixel and the row stride sb. FilterArea stores the result at the
/// window's centre.
/// </summary>
internal unsafe delegate int AreaKernel(int* P, int sb);

internal partial class Kernel {
    internal static double Cos45 = Math.Cos(Math.PI / 4);
    internal static double Sin45 = Math.Sin(Math.PI / 4);
    internal static double Cos135 = Math.Cos(3 * Math.PI / 4);
    internal static double Sin135 = Math.Sin(3 * Math.PI / 4);

    /// <summary>
    /// The memory is unmanaged and not zeroed, and AllocHGlobal throws OutOfMemoryException when it
    /// cannot allocate. Each block must be handed back through Release.
    /// </summary>
    internal static unsafe void* Allocate(uint size) {
        return (void*)Marshal.AllocHGlobal((IntPtr)(long)size);
    }

    /// <summary>
    /// Passing null does nothing. The caller's pointer is not cleared, so callers reset their own
    /// fields after releasing.
    /// </summary>
    internal static unsafe void Release(void* memory) {
        if (memory != null) {
            Marshal.FreeHGlobal((IntPtr)memory);
        }
    }

    internal static unsafe int GetWidth(CImage32i* image) {
        return *(int*)((byte*)image + 12);
    }

    internal static unsafe int* GetData(CImage32i* image) {
        return *(int**)((byte*)image + 8);
    }

    internal static unsafe int GetHeight(CImage32i* image) {
        return *(int*)((byte*)image + 16);
    }

    /// <summary>
    /// The window size becomes 1 plus twice width/fDivisor, truncated: width 640 and fDivisor 10
    /// give 1 - (int)(-128) = 129, a radius of 64. The image is box-smoothed horizontally into the
    /// image at 188, that result vertically into the one at 224, and the smoothed copy is
    /// subtracted from the image in place.
    /// </summary>
    internal static unsafe bool RemoveBackground(BackgroundDouble* background, CImage32i* image, float fDivisor) {
        CFlattFilter* filter = (CFlattFilter*)background;
        CImage32i* temp = (CImage32i*)((byte*)background + 188);
        CImage32i* flat = (CImage32i*)((byte*)background + 224);
        *(int*)filter = 1 - (int)((float)(GetWidth(image) / fDivisor) * -2d);
        if (BoxFilter(filter, image, temp, true)) {
            BoxFilter(filter, temp, flat, false);
        }
        Subtract(image, flat);
        return true;
    }

    /// <summary>
    /// Row fy maps to the angle fy*pi/iSizeRadonH, so the Radon rows span 180 degrees, and a column
    /// gives the signed distance from the Radon centre. Each of fLx and fRx becomes a segment
    /// through the foot point centre + d*(cos, sin), reaching halfImageW either way along (sin,
    /// -cos). For fy = 0, fLx - halfRadonW = 10 and a 400x400 image, the left segment runs from
    /// (210, 0) to (210, 400).
    /// </summary>
    internal static unsafe bool RadonToKikuchiBand(CBandDetectionHQ* detection, float fLx, float fRx, float fy, int iSizeRadonW, int iSizeRadonH, int iSizeImageW, int iSizeImageH, CKikuchiBand* rKB) {
        double halfImageW = iSizeImageW * 0.5;
        double halfImageH = iSizeImageH * 0.5;
        double halfRadonW = iSizeRadonW * 0.5;
        double distL = fLx - halfRadonW;
        double distR = fRx - halfRadonW;
        double angle = fy * Math.PI / iSizeRadonH;
        double cosA = Math.Cos(angle);
        double sinA = Math.Sin(angle);
        double cosL = cosA * distL;
        double sinW = sinA * halfImageW;
        float lx1 = (float)(sinW + cosL + halfImageW);
        double sinL = sinA * distL;
        double cosW = cosA * halfImageW;
        float ly1 = (float)(sinL - cosW + halfImageH);
        float lx2 = (float)(cosL - sinW + halfImageW);
        float ly2 = (float)(cosW + sinL + halfImageH);
        double cosR = cosA * distR;
        float rx1 = (float)(cosR + sinW + halfImageW);
        double sinR = sinA * distR;
        float ry1 = (float)(sinR - cosW + halfImageH);
        float rx2 = (float)(cosR - sinW + halfImageW);
        float ry2 = (float)(sinR + cosW + halfImageH);
        // Left segment endpoints go at 0 to 12 and right ones at 16 to 28. The midpoints of the
        // two segments' ends go at 32 to 44, with x at 32 and 40 and y at 36 and 44.
        byte* band = (byte*)rKB;
        *(float*)band = lx1;
        *(float*)(band + 4) = ly1;
        *(float*)(band + 8) = lx2;
        *(float*)(band + 12) = ly2;
        *(float*)(band + 16) = rx1;
        *(float*)(band + 20) = ry1;
        *(float*)(band + 24) = rx2;
        *(float*)(band + 28) = ry2;
        *(float*)(band + 32) = (float)(((double)rx1 + lx1) * 0.5);
        *(float*)(band + 40) = (float)(((double)rx2 + lx2) * 0.5);
        *(float*)(band + 36) = (float)(((double)ry1 + ly1) * 0.5);
        *(float*)(band + 44) = (float)(((double)ry2 + ly2) * 0.5);
        return true;
    }

    /// <summary>
    /// Only the live flag is cleared. Coordinates and value keep whatever the memory held. The same
    /// pointer is returned, so the call can be chained.
    /// </summary>
    internal static unsafe cpeak* InitPeak(cpeak* peak) {
        *((byte*)peak + 12) = 0;
        return peak;
    }

    /// <summary>
    /// Copies all four fields, the live flag included, so a dead source gives a dead copy.
    /// </summary>
    internal static unsafe void CopyPeak(cpeak* target, cpeak* source) {
        *(int*)target = *(int*)source;
        *(int*)((byte*)target + 4) = *(int*)((byte*)source + 4);
        *(int*)((byte*)target + 8) = *(int*)((byte*)source + 8);
        *((byte*)target + 12) = *((byte*)source + 12);
    }

    /// <summary>
    /// Returns true only when pA itself is switched off, which lets MergeNeighbourPeaks stop
    /// scanning for that peak; switching off pB returns false. Both peaks must be live, distinct,
    /// within MIN_CX by MIN_CY, at different positions and closer than MIN_DXY in Euclidean
    /// distance.
    /// </summary>
    internal static unsafe bool MergeMinPeaks(detective* detector, cpeak* pA, cpeak* pB, int MIN_CX, int MIN_CY, int MIN_DXY) {
        if (pA == null || pB == null || pA == pB) {
            return false;
        }
        if (*((byte*)pA + 12) == 0 || *((byte*)pB + 12) == 0) {
            return false;
        }
        // The row distance wraps round the angle axis: with the height at 36 being 180, rows 2 and
        // 178 give dy 176, which exceeds 175 and becomes |176 - 180| = 4.
        int dx = Math.Abs(*(int*)pB - *(int*)pA);
        int dy = Math.Abs(*(int*)((byte*)pB + 4) - *(int*)((byte*)pA + 4));
        int height = *(int*)((byte*)detector + 36);
        if (dy > height - 5) {
            dy = Math.Abs(dy - height);
        }
        if (dx > MIN_CX || dy > MIN_CY) {
            return false;
        }
        if (dx == 0 && dy == 0) {
            return false;
        }
        if (Math.Sqrt(dy * dy + dx * dx) >= MIN_DXY) {
            return false;
        }
        // For minima the lower value survives. On equal values pB is switched off.
        int valueA = *(int*)((byte*)pA + 8);
        int valueB = *(int*)((byte*)pB + 8);
        if (valueA > valueB) {
            *((byte*)pA + 12) = 0;
            return true;
        }
        *((byte*)pB + 12) = 0;
        return false;
    }

    /// <summary>
    /// Mirrors MergeMinPeaks but keeps the higher value: pA is switched off, and true returned,
    /// only when its value is strictly lower. On equal values pB goes.
    /// </summary>
    internal static unsafe bool MergeMaxPeaks(detective* detector, cpeak* pA, cpeak* pB, int MAX_CX, int MAX_CY, int MAX_DXY) {
        if (pA == null || pB == null || pA == pB) {
            return false;
        }
        if (*((byte*)pA + 12) == 0 || *((byte*)pB + 12) == 0) {
            return false;
        }
        int dx = Math.Abs(*(int*)pB - *(int*)pA);
        int dy = Math.Abs(*(int*)((byte*)pB + 4) - *(int*)((byte*)pA + 4));
        int height = *(int*)((byte*)detector + 36);
        if (dy > height - 5) {
            dy = Math.Abs(dy - height);
        }
        if (dx > MAX_CX || dy > MAX_CY) {
            return false;
        }
        if (dx == 0 && dy == 0) {
            return false;
        }
        if (Math.Sqrt(dy * dy + dx * dx) >= MAX_DXY) {
            return false;
        }
        int valueA = *(int*)((byte*)pA + 8);
        int valueB = *(int*)((byte*)pB + 8);
        if (valueA < valueB) {
            *((byte*)pA + 12) = 0;
            return true;
        }
        *((byte*)pB + 12) = 0;
        return false;
    }

    /// <summary>
    /// Scans each grid row-major, and for each live peak tries every cell of its 3x3 neighbourhood.
    /// The cell itself is rejected because pA equals pB, and columns off the grid give null. Rows
    /// wrap through GetGridPeak. The scan order decides which of a chain of close peaks survives,
    /// since a peak switched off early no longer competes.
    /// </summary>
    internal static unsafe bool MergeNeighbourPeaks(detective* detector) {
        byte* d = (byte*)detector;
        PeakGrid* maxGrid = (PeakGrid*)(d + 40);
        for (int row = 0; row < *(int*)(d + 52); row++) {
            for (int col = 0; col < *(int*)(d + 48); col++) {
                cpeak* peak = GetGridPeak(maxGrid, col, row);
                if (peak == null || *((byte*)peak + 12) == 0) {
                    continue;
                }
                bool merged = false;
                for (int dy = -1; dy <= 1 && !merged; dy++) {
                    for (int dx = -1; dx <= 1; dx++) {
                        cpeak* other = GetGridPeak(maxGrid, col + dx, row + dy);
                        // Maxima use the ints at 8 and 16 as the box limits and the float at 24,
                        // truncated, as the distance limit.
                        if (MergeMaxPeaks(detector, peak, other, *(int*)(d + 8), *(int*)(d + 16), (int)*(float*)(d + 24))) {
                            merged = true;
                            break;
                        }
                    }
                }
            }
        }
        // Minima use the ints at 4 and 12 and the float at 20. CollectPeaks reads the same ints at
        // 4 and 12 as the grid cell size.
        PeakGrid* minGrid = (PeakGrid*)(d + 56);
        for (int row = 0; row < *(int*)(d + 68); row++) {
            for (int col = 0; col < *(int*)(d + 64); col++) {
                cpeak* peak = GetGridPeak(minGrid, col, row);
                if (peak == null || *((byte*)peak + 12) == 0) {
                    continue;
                }
                bool merged = false;
                for (int y = row - 1; y <= row + 1 && !merged; y++) {
                    for (int x = col - 1; x <= col + 1; x++) {
                        cpeak* other = GetGridPeak(minGrid, x, y);
                        if (MergeMinPeaks(detector, peak, other, *(int*)(d + 4), *(int*)(d + 12), (int)*(float*)(d + 20))) {
                            merged = true;
                            break;
                        }
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A grid holds its cells at offset 0, a row-major table of 16-byte peaks, with the column count
    /// at 8 and the row count at 12. A column outside the grid gives null, while rows wrap round as
    /// the Radon angle axis does, so row -1 is the last row.
    /// </summary>
    internal static unsafe cpeak* GetGridPeak(PeakGrid* grid, int col, int row) {
        int cols = *(int*)((byte*)grid + 8);
        int rows = *(int*)((byte*)grid + 12);
        if (col < 0 || col >= cols) {
            return null;
        }
        // With 36 rows, row -1 gives (-1 % 36 + 36) % 36 = 35 and row 36 gives 0. The row count
        // must be nonzero for the modulo.
        row = (row % rows + rows) % rows;
        return (cpeak*)(*(byte**)grid + (row * cols + col) * 16);
    }

    /// <summary>
    /// Converts the inclusive pixel rectangle to a cell range of the minima grid: with cells 10
    /// wide, iX1 25 and iX2 47 give columns 2 to 4. Because edge cells also cover pixels outside
    /// the rectangle, each live peak's own position is tested again. The counter restarts at zero,
    /// and peaks must have room for iMaxCounter 16-byte records.
    /// </summary>
    internal static unsafe bool CollectPeaks(detective* detector, int iX1, int iY1, int iX2, int iY2, cpeak* peaks, int* iCounter, int iMaxCounter) {
        int cellW = *(int*)((byte*)detector + 4);
        int colFrom = iX1 / cellW;
        int colTo = iX2 / cellW;
        int cellH = *(int*)((byte*)detector + 12);
        int rowFrom = iY1 / cellH;
        int rowTo = iY2 / cellH;
        *iCounter = 0;
        PeakGrid* grid = (PeakGrid*)((byte*)detector + 56);
        for (int row = rowFrom; row <= rowTo; row++) {
            for (int col = colFrom; col <= colTo; col++) {
                cpeak* peak = GetGridPeak(grid, col, row);
                if (peak == null || *((byte*)peak + 12) == 0) {
                    continue;
                }
                int x = *(int*)peak;
                if (x < iX1 || x > iX2) {
                    continue;
                }
                int y = *(int*)((byte*)peak + 4);
                if (y < iY1 || y > iY2) {
                    continue;
                }
                CopyPeak((cpeak*)((byte*)peaks + *iCounter * 16), peak);
                *iCounter = *iCounter + 1;
                // Stops once iMaxCounter entries are filled and returns false to tell the caller
                // the output may be truncated.
                if (*iCounter >= iMaxCounter) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A qsort-style comparer that sorts by the value at offset 8, highest first: values 7 and 3
    /// give -1, so 7 comes first.
    /// </summary>
    internal static unsafe int ComparePeak_Max(void* v1, void* v2) {
        int a = *(int*)((byte*)v1 + 8);
        int b = *(int*)((byte*)v2 + 8);
        if (a < b) {
            return 1;
        }
        return a > b ? -1 : 0;
    }

    /// <summary>
    /// An in-place radix-2 FFT on split real and imaginary arrays. Size must be a power of two,
    /// since the do loop stops only when Size equals 1 &lt;&lt; levels. A nonzero forward uses the
    /// negative exponent and divides by Size; the inverse is unscaled, so forward then inverse
    /// returns the input.
    /// </summary>
    internal static unsafe void FFT(int forward, int Size, float* VecRe, float* VecIm) {
        int levels = 0;
        if (Size != 1) {
            do {
                levels = levels + 1;
            } while (Size != 1 << levels);
        }
        // Bit-reversal reordering with 1-based i and j. For Size 8 it swaps elements 1 and 4 and
        // elements 3 and 6, zero-based.
        int half = Size / 2;
        int j = 1;
        for (int i = 1; i < Size; i++) {
            if (i < j) {
                float re = VecRe[j - 1];
                float im = VecIm[j - 1];
                VecRe[j - 1] = VecRe[i - 1];
                VecIm[j - 1] = VecIm[i - 1];
                VecRe[i - 1] = re;
                VecIm[i - 1] = im;
            }
            int k = half;
            while (k < j) {
                j = j - k;
                k = k >> 1;
            }
            j = k + j;
        }
        // Each level merges pairs of blocks of halfSpan. The twiddle factor starts at 1 and is
        // rotated by pi/halfSpan per m through a complex multiply, not a fresh cosine and sine.
        for (int level = 1; level <= levels; level++) {
            int span = 1 << level;
            int halfSpan = span >> 1;
            float wRe = 1f;
            float wIm = 0f;
            double angle = Math.PI / halfSpan;
            float cosStep = (float)Math.Cos(angle);
            float sinStep = (float)Math.Sin(angle);
            if (forward != 0) {
                sinStep = -sinStep;
            }
            for (int m = 1; m <= halfSpan; m++) {
                for (int k = m; k <= Size; k += span) {
                    int p = k - 1;
                    int q = p + halfSpan;
                    float tRe = (float)((double)VecRe[q] * wRe - (double)wIm * VecIm[q]);
                    float tIm = (float)((double)VecRe[q] * wIm + (double)wRe * VecIm[q]);
                    VecRe[q] = VecRe[p] - tRe;
                    VecIm[q] = VecIm[p] - tIm;
                    VecRe[p] = VecRe[p] + tRe;
                    VecIm[p] = VecIm[p] + tIm;
                }
                float previous = wRe;
                wRe = (float)((double)cosStep * wRe - (double)sinStep * wIm);
                wIm = (float)((double)previous * sinStep + (double)cosStep * wIm);
            }
        }
        if (forward != 0) {
            for (int n = 0; n < Size; n++) {
                VecRe[n] = VecRe[n] / Size;
                VecIm[n] = VecIm[n] / Size;
            }
        }
    }

    /// <summary>
    /// Sums in a double so large images do not overflow an int. Adding 0.5 before truncating rounds
    /// to nearest only for non-negative means.
    /// </summary>
    internal static unsafe int GetMean(CImage32i* image) {
        int* pixel = GetData(image);
        int count = GetHeight(image) * GetWidth(image);
        double sum = 0d;
        for (int n = 0; n < count; n++) {
            sum = pixel[n] + sum;
        }
        return (int)(sum / count + 0.5);
    }

    /// <summary>
    /// iX is not checked and must lie in 0 to width-1. Each step moves down one row by the width.
    /// </summary>
    internal static unsafe bool SetColumn(CImage32i* image, int iX, int iVal) {
        int* pixel = GetData(image) + iX;
        for (int y = 0; y < GetHeight(image); y++) {
            *pixel = iVal;
            pixel = pixel + GetWidth(image);
        }
        return true;
    }

    /// <summary>
    /// Only the buffer at offset 4 is released. Create sets the data pointer at 8 to the same
    /// block, so it must not be released separately. The int stores at 4 and 8, and the width four
    /// bytes after the data pointer, fit this layout only where pointers are four bytes wide.
    /// </summary>
    internal static unsafe bool FreeImage(CImage32i* image) {
        void* buffer = *(void**)((byte*)image + 4);
        if (buffer != null) {
            Release(buffer);
        }
        *(int*)((byte*)image + 4) = 0;
        *(int*)((byte*)image + 8) = 0;
        *(int*)((byte*)image + 12) = 0;
        *(int*)((byte*)image + 16) = 0;
        return true;
    }

    /// <summary>
    /// The old image is freed, then a zeroed buffer of iW*iH ints becomes both the owned buffer at
    /// offset 4 and the data at 8, with width at 12 and height at 16.
    /// </summary>
    internal static unsafe bool Create(CImage32i* image, int iW, int iH) {
        FreeImage(image);
        int count = iW * iH;
        // A 640x480 image asks for 307200 * 4 = 1228800 bytes. A count too large for four bytes
        // each, or a negative one cast to uint, requests uint.MaxValue bytes instead of wrapping.
        void* buffer = Allocate((uint)count <= uint.MaxValue / 4 ? (uint)(count << 2) : uint.MaxValue);
        if (buffer == null) {
            return false;
        }
        *(void**)((byte*)image + 4) = buffer;
        *(void**)((byte*)image + 8) = buffer;
        *(int*)((byte*)image + 12) = iW;
        *(int*)((byte*)image + 16) = iH;
        // Needed because Allocate does not zero the memory. Filters that leave their borders
        // unwritten rely on these zeros.
        Fill(image, 0);
        return true;
    }

    /// <summary>
    /// Works over the overlap of the two images, using the smaller width and height. Each image is
    /// stepped by its own width, so differing widths stay aligned by row.
    /// </summary>
    internal static unsafe bool Subtract(CImage32i* image, CImage32i* ri32Src) {
        int* source = GetData(ri32Src);
        int* target = GetData(image);
        int rows = GetHeight(image) < GetHeight(ri32Src) ? GetHeight(image) : GetHeight(ri32Src);
        int cols = GetWidth(image) < GetWidth(ri32Src) ? GetWidth(image) : GetWidth(ri32Src);
        for (int y = 0; y < rows; y++) {
            for (int x = 0; x < cols; x++) {
                target[x] = target[x] - source[x];
            }
            source = source + GetWidth(ri32Src);
            target = target + GetWidth(image);
        }
        return true;
    }

    /// <summary>
    /// Mean squared difference between the mask and the image window centred on (iX1, iY1). The
    /// window is clipped at the image edges, and the division is always by the full mask area, even
    /// when part of the mask was cut off.
    /// </summary>
    internal static unsafe bool GetDistance(CImage32i* image, CImage32i* rIMasc, int iX1, int iY1, double* rdDistanceValue) {
        int maskW = GetWidth(rIMasc);
        int halfW = maskW / 2;
        int maskH = GetHeight(rIMasc);
        int halfH = maskH / 2;
        int imageW = GetWidth(image);
        int imageH = GetHeight(image);
        *rdDistanceValue = 0d;
        int x1 = iX1 - halfW;
        int y1 = iY1 - halfH;
        int x2 = halfW + iX1;
        int y2 = halfH + iY1;
        int clipX1 = 0 <= x1 ? x1 : 0;
        int clipY1 = 0 <= y1 ? y1 : 0;
        int clipX2 = x2 < imageW - 1 ? x2 : imageW - 1;
        int clipY2 = y2 < imageH - 1 ? y2 : imageH - 1;
        // At most half the mask may be cut off on any side. With a 5x5 mask, iX1 = 0 gives cutLeft
        // 2 and mask columns 2 to 4 are used, while iX1 = -1 gives cutLeft 3 and fails.
        int cutLeft = clipX1 - x1;
        if (cutLeft > halfW) {
            return false;
        }
        int cutTop = clipY1 - y1;
        if (cutTop > halfH) {
            return false;
        }
        int cutRight = x2 - clipX2;
        if (cutRight > halfW) {
            return false;
        }
        int cutBottom = y2 - clipY2;
        if (cutBottom > halfH) {
            return false;
        }
        int* imageRow = GetData(image) + (clipY1 * imageW + clipX1);
        int maskX1 = 0;
        int maskY1 = 0;
        int maskX2 = maskW - 1;
        int maskY2 = maskH - 1;
        if (clipX1 != x1) {
            maskX1 = cutLeft;
        }
        if (clipX2 != x2) {
            maskX2 = maskW - 1 - cutRight;
        }
        if (clipY1 != y1) {
            maskY1 = cutTop;
        }
        if (clipY2 != y2) {
            maskY2 = maskH - 1 - cutBottom;
        }
        int* maskRow = GetData(rIMasc) + (maskY1 * maskW + maskX1);
        double sum = 0d;
        for (int y = maskY1; y <= maskY2; y++) {
            for (int x = 0; x <= maskX2 - maskX1; x++) {
                int diff = maskRow[x] - imageRow[x];
                sum = diff * diff + sum;
            }
            maskRow = maskRow + maskW;
            imageRow = imageRow + imageW;
        }
        *rdDistanceValue = sum / ((double)maskH * maskW);
        return true;
    }

    /// <summary>
    /// Pearson correlation between the mask and the image window centred on (iX1, iY1). It uses the
    /// same clipping and the same half-mask limits as GetDistance.
    /// </summary>
    internal static unsafe bool GetCorrelation(CImage32i* image, CImage32i* rIMasc, int iX1, int iY1, double* rdCorrValue) {
        int halfW = GetWidth(rIMasc) / 2;
        int halfH = GetHeight(rIMasc) / 2;
        int imageW = GetWidth(image);
        int imageH = GetHeight(image);
        int maskW = GetWidth(rIMasc);
        int maskH = GetHeight(rIMasc);
        *rdCorrValue = 0d;
        int x1 = iX1 - halfW;
        int y1 = iY1 - halfH;
        int x2 = halfW + iX1;
        int y2 = halfH + iY1;
        int clipX1 = 0 <= x1 ? x1 : 0;
        int clipY1 = 0 <= y1 ? y1 : 0;
        int clipX2 = x2 < imageW - 1 ? x2 : imageW - 1;
        int clipY2 = y2 < imageH - 1 ? y2 : imageH - 1;
        int cutLeft = clipX1 - x1;
        if (cutLeft > halfW) {
            return false;
        }
        int cutTop = clipY1 - y1;
        if (cutTop > halfH) {
            return false;
        }
        int cutRight = x2 - clipX2;
        if (cutRight > halfW) {
            return false;
        }
        int cutBottom = y2 - clipY2;
        if (cutBottom > halfH) {
            return false;
        }
        int* imageStart = GetData(image) + (clipY1 * imageW + clipX1);
        int maskX1 = 0;
        int maskY1 = 0;
        int maskX2 = maskW - 1;
        int maskY2 = maskH - 1;
        if (clipX1 != x1) {
            maskX1 = cutLeft;
        }
        if (clipX2 != x2) {
            maskX2 = maskW - 1 - cutRight;
        }
        if (clipY1 != y1) {
            maskY1 = cutTop;
        }
        if (clipY2 != y2) {
            maskY2 = maskH - 1 - cutBottom;
        }
        int* maskStart = GetData(rIMasc) + (maskY1 * maskW + maskX1);
        int sumImage = 0;
        int sumMask = 0;
        int count = 0;
        int* imageRow = imageStart;
        int* maskRow = maskStart;
        for (int y = maskY1; y <= maskY2; y++) {
            for (int x = 0; x <= maskX2 - maskX1; x++) {
                sumImage = imageRow[x] + sumImage;
                sumMask = maskRow[x] + sumMask;
                count = count + 1;
            }
            imageRow = imageRow + imageW;
            maskRow = maskRow + maskW;
        }
        if (count == 0) {
            *rdCorrValue = 0d;
            return false;
        }
        // Integer division truncates the means toward zero, and the sums and products stay in int.
        int meanImage = sumImage / count;
        int meanMask = sumMask / count;
        int covariance = 0;
        int varMask = 0;
        int varImage = 0;
        imageRow = imageStart;
        maskRow = maskStart;
        for (int y = maskY1; y <= maskY2; y++) {
            for (int x = 0; x <= maskX2 - maskX1; x++) {
                int m = maskRow[x] - meanMask;
                int p = imageRow[x] - meanImage;
                covariance = p * m + covariance;
                varMask = m * m + varMask;
                varImage = p * p + varImage;
            }
            maskRow = maskRow + maskW;
            imageRow = imageRow + imageW;
        }
        if (varImage == 0) {
            return false;
        }
        if (varMask == 0) {
            return false;
        }
        double n = count;
        *rdCorrValue = covariance / n / (Math.Sqrt(varImage / n) * Math.Sqrt(varMask / n));
        return true;
    }

    /// <summary>
    /// The image is recreated only when its size differs from rSrc. Otherwise the rows above halfH,
    /// the rows from lastRow on, and the last halfW columns of each row keep whatever they held.
    /// The mask is laid over the window as stored, without flipping, and iDiv must be nonzero.
    /// </summary>
    internal static unsafe bool Convolve(CImage32i* image, CImage32i* rSrc, CImage32i* rIMasc, int iDiv) {
        int srcW = GetWidth(rSrc);
        if (GetWidth(image) != srcW || GetHeight(image) != GetHeight(rSrc)) {
            if (!Create(image, srcW, GetHeight(rSrc))) {
                return false;
            }
        }
        int maskW = GetWidth(rIMasc);
        int halfW = maskW / 2;
        int maskH = GetHeight(rIMasc);
        int halfH = maskH / 2;
        int* maskData = GetData(rIMasc);
        int width = GetWidth(image);
        int* srcRow = GetData(rSrc);
        // dstRow starts at the pixel (halfW, halfH), the centre of the first full window, while
        // srcRow starts at that window's top-left corner.
        int* dstRow = GetData(image) + (width * halfH + halfW);
        int lastRow = GetHeight(image) - halfH;
        for (int row = halfH; row < lastRow; row++) {
            // The first halfW output columns of each row take source values read backwards from
            // column 2*halfW, a mirrored border; column halfW then takes its convolution result.
            int* mirror = srcRow + halfW * 2;
            int* target = dstRow - halfW;
            for (int n = halfW; n >= 0; n--) {
                *target = *mirror;
                mirror = mirror - 1;
                target = target + 1;
            }
            int* source = srcRow;
            for (int col = halfW; col < width - halfW; col++) {
                int sum = 0;
                int* maskRow = maskData;
                int* window = source;
                for (int my = 0; my < maskH; my++) {
                    for (int mx = 0; mx < maskW; mx++) {
                        sum = window[mx] * maskRow[mx] + sum;
                    }
                    maskRow = maskRow + maskW;
                    window = window + width;
                }
                // Integer division truncates toward zero, so -7 / 2 gives -3.
                dstRow[col - halfW] = sum / iDiv;
                source = source + 1;
            }
            srcRow = srcRow + width;
            dstRow = dstRow + width;
        }
        return true;
    }

    /// <summary>
    /// Unlike most writers here, this one checks for a missing buffer and for coordinates outside
    /// the image, and it writes nothing in either case.
    /// </summary>
    internal static unsafe bool SetPixel(CImage32i* image, int x, int y, int iVal) {
        int* data = GetData(image);
        if (data == null) {
            return false;
        }
        int width = GetWidth(image);
        if (x < 0 || x >= width) {
            return false;
        }
        if (y < 0 || y >= GetHeight(image)) {
            return false;
        }
        data[width * y + x] = iVal;
        return true;
    }

    /// <summary>
    /// Binomial weights 1 2 1 over 4. A constant row keeps its value.
    /// </summary>
    internal static unsafe int binom3x1_gl(int* P) {
        return (P[1] * 2 + P[2] + P[0]) / 4;
    }

    /// <summary>
    /// Right minus left neighbour: positive where values rise to the right. sobel_3x1_R returns the
    /// same difference negated.
    /// </summary>
    internal static unsafe int sobel_3x1_L(int* P) {
        return P[2] - P[0];
    }

    internal static unsafe int sobel_3x1_R(int* P) {
        return P[0] - P[2];
    }

    /// <summary>
    /// Largest of three differences that cross the centre: P2-P1, P3-P1 and P4-P0. sobel_2_4x1_R
    /// takes the same differences in the other direction.
    /// </summary>
    internal static unsafe int sobel_2_4x1_L(int* P) {
        int a = P[2] - P[1];
        int b = P[3] - P[1];
        int c = P[4] - P[0];
        int first = a > b ? a : b;
        int second = b > c ? b : c;
        return first > second ? first : second;
    }

    internal static unsafe int sobel_2_4x1_R(int* P) {
        int a = P[2] - P[3];
        int b = P[1] - P[3];
        int c = P[0] - P[4];
        int first = a > b ? a : b;
        int second = b > c ? b : c;
        return first > second ? first : second;
    }

    /// <summary>
    /// Sum of the right pair minus sum of the left pair, with the centre ignored. For 0 0 5 10 10
    /// it gives 20.
    /// </summary>
    internal static unsafe int sobel5x1_L(int* P) {
        return P[4] - P[1] + P[3] - P[0];
    }

    internal static unsafe int sobel5x1_R(int* P) {
        return P[1] - P[4] - P[3] + P[0];
    }

    /// <summary>
    /// Sum of the right three minus sum of the left three. The R version negates every term.
    /// </summary>
    internal static unsafe int sobel7x1_L(int* P) {
        return P[6] - P[2] - P[1] + P[5] + P[4] - P[0];
    }

    internal static unsafe int sobel7x1_R(int* P) {
        return P[2] - P[6] - P[5] - P[4] + P[1] + P[0];
    }

    /// <summary>
    /// Binomial weights 1 4 6 4 1 over 16.
    /// </summary>
    internal static unsafe int binom5x1_gl(int* P) {
        return ((P[3] + P[1]) * 4 + P[2] * 6 + P[4] + P[0]) / 16;
    }

    /// <summary>
    /// Binomial weights 1 6 15 20 15 6 1 over 64.
    /// </summary>
    internal static unsafe int binom7x1_gl(int* P) {
        return ((P[4] + P[2]) * 15 + (P[5] + P[1]) * 6 + P[3] * 20 + P[6] + P[0]) / 64;
    }

    /// <summary>
    /// Binomial weights 1 8 28 56 70 56 28 8 1, summing to 256.
    /// </summary>
    internal static unsafe int binom9x1_gl(int* P) {
        return ((P[7] + P[1]) * 8 + ((P[5] + P[3]) * 2 + P[6] + P[2]) * 28 + P[4] * 70 + P[8] + P[0]) / 256;
    }

    /// <summary>
    /// Equal weights: the mean of eleven pixels, truncated.
    /// </summary>
    internal static unsafe int binom11x1_gl(int* P) {
        return (P[10] + P[9] + P[8] + P[7] + P[6] + P[5] + P[4] + P[3] + P[2] + P[1] + P[0]) / 11;
    }

    /// <summary>
    /// Weights 1 -2 1. A constant or linearly rising row gives 0.
    /// </summary>
    internal static unsafe int jslaplace3x1_x(int* P) {
        return P[2] - (P[1] << 1) + P[0];
    }

    /// <summary>
    /// Weights 8 10 -36 10 8, summing to zero, with no division.
    /// </summary>
    internal static unsafe int jslaplace5x1_x(int* P) {
        return (P[4] + P[0]) * 8 + (P[3] + P[1]) * 10 - P[2] * 36;
    }

    /// <summary>
    /// Weights 1 2 -1 -4 -1 2 1, summing to zero.
    /// </summary>
    internal static unsafe int jslaplace7x1_x(int* P) {
        return ((P[5] - (P[3] << 1) + P[1]) << 1) - P[4] - P[2] + P[6] + P[0];
    }

    /// <summary>
    /// Weights 1 2 3 -2 -8 -2 3 2 1, summing to zero.
    /// </summary>
    internal static unsafe int jslaplace9x1_x(int* P) {
        return (P[7] - (P[4] << 2) - P[5] - P[3] + P[1]) * 2 + (P[6] + P[2]) * 3 + P[8] + P[0];
    }

    /// <summary>
    /// Weights 1 1 1 -2 -2 -2 1 1 1, summing to zero, divided by nine.
    /// </summary>
    internal static unsafe int jslaplace9x1_x_rampe(int* P) {
        return (P[8] - ((P[5] + P[4] + P[3]) << 1) + P[7] + P[6] + P[2] + P[1] + P[0]) / 9;
    }

    /// <summary>
    /// The B variants weight every neighbour 1 and the centre minus the neighbour count, here -4,
    /// then 6 and 8 in the wider ones.
    /// </summary>
    internal static unsafe int jslaplace5x1_x_B(int* P) {
        return P[4] - (P[2] << 2) + P[3] + P[1] + P[0];
    }

    internal static unsafe int jslaplace7x1_x_B(int* P) {
        return P[6] - P[3] * 6 + P[5] + P[4] + P[2] + P[1] + P[0];
    }

    internal static unsafe int jslaplace9x1_x_B(int* P) {
        return P[8] - (P[4] << 3) + P[7] + P[6] + P[5] + P[3] + P[2] + P[1] + P[0];
    }

    /// <summary>
    /// Rows weighted 1 4 1, 4 -20 4 and 1 4 1. They sum to zero, and the result is divided by six.
    /// </summary>
    internal static unsafe int js_3x3_laplace(int* P, int sb) {
        int sum = P[1] * 4 + P[2] + P[0];
        int* row = P + sb;
        sum = (row[2] - row[1] * 5 + row[0]) * 4 + sum;
        row = row + sb;
        return (row[1] * 4 + row[2] + row[0] + sum) / 6;
    }

    /// <summary>
    /// Rows weighted 1 2 1, 2 4 2 and 1 2 1, divided by their sum of 16.
    /// </summary>
    internal static unsafe int js_3x3_binomglaetten(int* P, int sb) {
        int sum = P[1] * 2 + P[2] + P[0];
        int* row = P + sb;
        sum = (row[1] * 2 + row[2] + row[0]) * 2 + sum;
        row = row + sb;
        return (row[1] * 2 + row[2] + row[0] + sum) / 16;
    }

    /// <summary>
    /// Row weights are 2 -1 0 1 -2, then 4 2 0 -2 -4, then 8 8 0 -8 -8, then the first two rows
    /// mirrored. The centre column counts zero, and a constant area gives 0.
    /// </summary>
    internal static unsafe int js_5x5_R(int* P, int sb) {
        int sum = ((P[0] - P[4]) << 1) - P[1] + P[3];
        int* row = P + sb;
        sum = (((row[0] - row[4]) << 1) - row[3] + row[1]) * 2 + sum;
        row = row + sb;
        sum = (row[1] - row[4] - row[3] + row[0]) * 8 + sum;
        row = row + sb;
        sum = (((row[0] - row[4]) << 1) - row[3] + row[1]) * 2 + sum;
        row = row + sb;
        return ((row[0] - row[4]) << 1) - row[1] + row[3] + sum;
    }

    /// <summary>
    /// Term by term the negation of js_5x5_R.
    /// </summary>
    internal static unsafe int js_5x5_L(int* P, int sb) {
        int sum = ((P[4] - P[0]) << 1) - P[3] + P[1];
        int* row = P + sb;
        sum = (((row[4] - row[0]) << 1) - row[1] + row[3]) * 2 + sum;
        row = row + sb;
        sum = (row[4] - row[1] + row[3] - row[0]) * 8 + sum;
        row = row + sb;
        sum = (((row[4] - row[0]) << 1) - row[1] + row[3]) * 2 + sum;
        row = row + sb;
        return ((row[4] - row[0]) << 1) - row[3] + row[1] + sum;
    }

    /// <summary>
    /// Seven rows, each the difference of right-hand and left-hand pixels, with the weights largest
    /// in the middle row.
    /// </summary>
    internal static unsafe int js_7x180_L(int* P, int sb) {
        int sum = (P[7] - P[0]) << 1;
        int* row = P + sb;
        sum = (row[7] - row[1] + row[6] - row[0]) * 2 + sum;
        row = row + sb;
        sum = (row[7] - row[1]) * 4 + ((row[6] - row[3] + row[5] - row[0]) * 3 + sum);
        row = row + sb;
        sum = (row[7] - row[0]) * 4 + ((row[6] - row[1]) * 5 + (sum + (row[5] - row[3]) * 3));
        row = row + sb;
        sum = (row[7] - row[1]) * 4 + ((row[6] - row[3] + row[5] - row[0]) * 3 + sum);
        row = row + sb;
        sum = (row[7] - row[1] + row[6] - row[0]) * 2 + sum;
        row = row + sb;
        return (row[7] - row[0]) * 2 + sum;
    }

    /// <summary>
    /// Term by term the negation of js_7x180_L.
    /// </summary>
    internal static unsafe int js_7x180_R(int* P, int sb) {
        int sum = (P[0] - P[7]) << 1;
        int* row = P + sb;
        sum = (row[1] - row[7] - row[6] + row[0]) * 2 + sum;
        row = row + sb;
        sum = (row[0] - row[6]) * 4 + ((row[3] - row[7] - row[5] + row[1]) * 3 + sum);
        row = row + sb;
        sum = (row[0] - row[7]) * 4 + ((row[3] - row[5]) * 3 + (sum + (row[1] - row[6]) * 5));
        row = row + sb;
        sum = (row[0] - row[6]) * 4 + ((row[3] - row[7] - row[5] + row[1]) * 3 + sum);
        row = row + sb;
        sum = (row[1] - row[7] - row[6] + row[0]) * 2 + sum;
        row = row + sb;
        return (row[0] - row[7]) * 2 + sum;
    }

    /// <summary>
    /// Writes columns radius to width-radius-1 of every row. The kernel receives src+n as its
    /// window's left edge, and the output lands at the centre n+radius.
    /// </summary>
    private static unsafe void FilterLines(CImage32i* image, int* src, int radius, LineKernel kernel, bool extendBorder) {
        int width = GetWidth(image);
        int height = GetHeight(image);
        int* dst = GetData(image) + radius;
        for (int row = 0; row < height; row++) {
            for (int n = 0; n < width - 2 * radius; n++) {
                dst[n] = kernel(src + n);
            }
            src = src + width;
            dst = dst + width;
        }
        // Without extension the outer radius columns keep the zeros from Create. The smoothing and
        // gradient filters copy the edge values outward instead.
        if (extendBorder) {
            ExtendBorder(image, radius, 0, width - radius - 1, height);
        }
    }

    /// <summary>
    /// In rows iTop to iBottom-1, the columns left of iLeft take the value at iLeft and the columns
    /// right of iRight the value at iRight.
    /// </summary>
    internal static unsafe void ExtendBorder(CImage32i* image, int iLeft, int iTop, int iRight, int iBottom) {
        int width = GetWidth(image);
        int* row = GetData(image) + iTop * width;
        for (int y = iTop; y < iBottom; y++) {
            for (int x = 0; x < iLeft; x++) {
                row[x] = row[iLeft];
            }
            for (int x = iRight + 1; x < width; x++) {
                row[x] = row[iRight];
            }
            row = row + width;
        }
    }

    /// <summary>
    /// The area kernels receive the image width as their row step, since the source rows are that
    /// far apart.
    /// </summary>
    private static unsafe void FilterArea(CImage32i* image, int* src, int radius, AreaKernel kernel) {
        int width = GetWidth(image);
        int height = GetHeight(image);
        // Only the inner area is written. The outer radius rows and columns keep the zeros that
        // Create wrote in ApplyFilter.
        int* dst = GetData(image) + (radius * width + radius);
        for (int row = 0; row < height - 2 * radius; row++) {
            for (int n = 0; n < width - 2 * radius; n++) {
                dst[n] = kernel(src + n, width);
            }
            src = src + width;
            dst = dst + width;
        }
    }

    /// <summary>
    /// Create frees the old buffer of image before rSrc is read, so the two must be distinct
    /// images. An unknown falt_id returns false after image has already been recreated and
    /// zero-filled.
    /// </summary>
    internal static unsafe bool ApplyFilter(CImage32i* image, CImage32i* rSrc, int falt_id) {
        if (!Create(image, GetWidth(rSrc), GetHeight(rSrc))) {
            return false;
        }
        int* src = GetData(rSrc);
        switch (falt_id) {
        case 1:
            FilterLines(image, src, 1, binom3x1_gl, true);
            break;
        case 2:
            FilterLines(image, src, 2, binom5x1_gl, true);
            break;
        case 3:
            FilterLines(image, src, 3, binom7x1_gl, true);
            break;
        case 4:
            FilterLines(image, src, 4, binom9x1_gl, true);
            break;
        case 5:
            FilterArea(image, src, 1, js_3x3_laplace);
            break;
        case 6:
            FilterLines(image, src, 1, jslaplace3x1_x, false);
            break;
        case 7:
            FilterLines(image, src, 2, jslaplace5x1_x, false);
            break;
        case 8:
            FilterLines(image, src, 3, jslaplace7x1_x, false);
            break;
        case 9:
            FilterLines(image, src, 4, jslaplace9x1_x, false);
            break;
        case 10:
            FilterArea(image, src, 2, js_5x5_L);
            break;
        case 11:
            FilterArea(image, src, 2, js_5x5_R);
            break;
        case 12:
            FilterLines(image, src, 1, sobel_3x1_L, true);
            break;
        case 13:
            FilterLines(image, src, 1, sobel_3x1_R, true);
            break;
        case 14:
            FilterLines(image, src, 2, sobel5x1_L, true);
            break;
        case 15:
            FilterLines(image, src, 2, sobel5x1_R, true);
            break;
        case 16:
            FilterLines(image, src, 3, sobel7x1_L, true);
            break;
        case 17:
            FilterLines(image, src, 3, sobel7x1_R, true);
            break;
        case 18:
            FilterLines(image, src, 2, jslaplace5x1_x_B, false);
            break;
        case 19:
            FilterLines(image, src, 3, jslaplace7x1_x_B, false);
            break;
        case 20:
            FilterLines(image, src, 4, jslaplace9x1_x_B, false);
            break;
        case 21:
            FilterArea(image, src, 3, js_7x180_L);
            break;
        case 22:
            FilterArea(image, src, 3, js_7x180_R);
            break;
        case 23:
            FilterLines(image, src, 2, sobel_2_4x1_L, true);
            break;
        case 24:
            FilterLines(image, src, 2, sobel_2_4x1_R, true);
            break;
        case 25:
            FilterLines(image, src, 5, binom11x1_gl, true);
            break;
        case 26:
            FilterArea(image, src, 1, js_3x3_binomglaetten);
            break;
        case 27:
            FilterLines(image, src, 4, jslaplace9x1_x_rampe, false);
            break;
        default:
            return false;
        }
        return true;
    }

    /// <summary>
    /// Clamps each bound to 0 to the size, then scans the half-open range [iRangeLx, iRangeRx) by
    /// [iRangeTy, iRangeBy). The start pixel seeds the result, and a strict comparison keeps the
    /// first maximum in row-major order on ties.
    /// </summary>
    internal static unsafe bool FindMax(CImage32i* image, int iRangeLx, int iRangeRx, int iRangeTy, int iRangeBy, int* rV, short* rx, short* ry) {
        int height = GetHeight(image);
        int width = GetWidth(image);
        if (iRangeLx < 0) iRangeLx = 0;
        if (iRangeLx >= width) iRangeLx = width;
        if (iRangeRx < 0) iRangeRx = 0;
        if (iRangeRx >= width) iRangeRx = width;
        if (iRangeTy < 0) iRangeTy = 0;
        if (iRangeTy >= height) iRangeTy = height;
        if (iRangeBy < 0) iRangeBy = 0;
        if (iRangeBy >= height) iRangeBy = height;
        int* row = GetData(image) + (width * iRangeTy + iRangeLx);
        *rV = *row;
        *rx = (short)iRangeLx;
        *ry = (short)iRangeTy;
        for (int y = iRangeTy; y < iRangeBy; y++) {
            int* pixel = row;
            for (int x = iRangeLx; x < iRangeRx; x++) {
                int value = *pixel;
                if (value > *rV) {
                    *rV = value;
                    *rx = (short)x;
                    *ry = (short)y;
                }
                pixel = pixel + 1;
            }
            row = row + width;
        }
        // Like FindMin this always reports success: rV, rx and ry are valid even when the maximum
        // sits at the start pixel.
        return true;
    }

    /// <summary>
    /// Same clamping, range and seeding as FindMax, keeping the first smallest value.
    /// </summary>
    internal static unsafe bool FindMin(CImage32i* image, int iRangeLx, int iRangeRx, int iRangeTy, int iRangeBy, int* rV, short* rx, short* ry) {
        int height = GetHeight(image);
        int width = GetWidth(image);
        if (iRangeLx < 0) iRangeLx = 0;
        if (iRangeLx >= width) iRangeLx = width;
        if (iRangeRx < 0) iRangeRx = 0;
        if (iRangeRx >= width) iRangeRx = width;
        if (iRangeTy < 0) iRangeTy = 0;
        if (iRangeTy >= height) iRangeTy = height;
        if (iRangeBy < 0) iRangeBy = 0;
        if (iRangeBy >= height) iRangeBy = height;
        int* row = GetData(image) + (width * iRangeTy + iRangeLx);
        *rV = *row;
        *rx = (short)iRangeLx;
        *ry = (short)iRangeTy;
        for (int y = iRangeTy; y < iRangeBy; y++) {
            int* pixel = row;
            for (int x = iRangeLx; x < iRangeRx; x++) {
                int value = *pixel;
                if (value < *rV) {
                    *rV = value;
                    *rx = (short)x;
                    *ry = (short)y;
                }
                pixel = pixel + 1;
            }
            row = row + width;
        }
        // Like FindMax this always reports success, whether or not a smaller value was found.
        return true;
    }

    /// <summary>
    /// Nearest-neighbour resampling with an integer error term. SrcWidth 10 to TgtWidth 4 has step
    /// 2 and remainder 2 and picks pixels 0, 2, 5 and 7; SrcWidth 2 to TgtWidth 4 picks 0, 0, 1 and
    /// 1. TgtWidth must be nonzero.
    /// </summary>
    internal static unsafe void ScaleLine(int* Target, int* Source, int SrcWidth, int TgtWidth) {
        int step = SrcWidth / TgtWidth;
        int remainder = SrcWidth % TgtWidth;
        int error = 0;
        for (int n = TgtWidth; n > 0; n--) {
            *Target = *Source;
            Target = Target + 1;
            Source = Source + step;
            error = remainder + error;
            if (error >= TgtWidth) {
                error = error - TgtWidth;
                Source = Source + 1;
            }
        }
    }

    /// <summary>
    /// Source rows are picked with the same step and error rule as ScaleLine, and each picked row is
    /// resampled with it.
    /// </summary>
    internal static unsafe void ScaleRect(int* Target, int* Source, int SrcWidth, int SrcHeight, int TgtWidth, int TgtHeight) {
        int step = SrcHeight / TgtHeight;
        int remainder = SrcHeight % TgtHeight;
        int error = 0;
        for (int n = TgtHeight; n > 0; n--) {
            ScaleLine(Target, Source, SrcWidth, TgtWidth);
            Target = Target + TgtWidth;
            Source = Source + step * SrcWidth;
            error = remainder + error;
            if (error >= TgtHeight) {
                error = error - TgtHeight;
                Source = Source + SrcWidth;
            }
        }
    }

    /// <summary>
    /// The new size is rounded: width 640 at factor 0.5 gives (int)(320 + 0.5) = 320.
    /// </summary>
    internal static unsafe bool ScaleNearest(CImage32i* image, CImage32i* rSrc, float fScaleFactor) {
        int srcH = GetHeight(rSrc);
        int srcW = GetWidth(rSrc);
        if (!Create(image, (int)((double)(float)srcW * fScaleFactor + 0.5), (int)((double)(float)srcH * fScaleFactor + 0.5))) {
            return false;
        }
        ScaleRect(GetData(image), GetData(rSrc), GetWidth(rSrc), GetHeight(rSrc), GetWidth(image), GetHeight(image));
        return true;
    }

    /// <summary>
    /// Each output pixel maps back to (col / factor, row / factor) and mixes the four pixels around
    /// it. At factor 4, row 1 maps to 0.25, weighting the upper row 0.75 and the lower row 0.25.
    /// </summary>
    internal static unsafe bool ScaleBilinear(CImage32i* image, CImage32i* rSrc, float fScaleFactor) {
        int newW = (int)((double)(float)GetWidth(rSrc) * fScaleFactor + 0.5);
        int newH = (int)((double)(float)GetHeight(rSrc) * fScaleFactor + 0.5);
        if (!Create(image, newW, newH)) {
            return false;
        }
        for (int row = 0; row < newH; row++) {
            float srcY = (float)((double)(float)row / fScaleFactor);
            int y0 = (int)srcY;
            float wTop = (float)(1d - (srcY - (double)(float)y0));
            float wBottom = (float)(1d - ((double)(float)(y0 + 1) - srcY));
            int srcW = GetWidth(rSrc);
            int* top = GetData(rSrc) + srcW * y0;
            int* bottom = top + srcW;
            int* target = GetData(image) + row * newW;
            for (int col = 0; col < newW; col++) {
                float srcX = (float)((double)(float)col / fScaleFactor);
                int x0 = (int)srcX;
                int x1 = x0 + 1;
                float wLeft = (float)(1d - (srcX - (double)(float)x0));
                float wRight = (float)(1d - ((double)(float)x1 - srcX));
                target[col] = (int)((float)((double)(float)top[x0] * wTop * wLeft + (double)(float)top[x1] * wTop * wRight + (double)(float)bottom[x0] * wBottom * wLeft + (double)(float)bottom[x1] * wBottom * wRight) + 0.5);
            }
        }
        return true;
    }

    /// <summary>
    /// The source goes into rows iLines to iLines+srcH-1. Above it, row iLines-1 takes the last
    /// source row reversed left to right, and so on upward. Below it, the first source rows follow,
    /// also reversed, so both bands are the source turned 180 degrees. With iLines no larger than
    /// srcH, every row is later overwritten, so the 1000 fill does not remain.
    /// </summary>
    internal static unsafe bool MirrorExtend(CImage32i* image, CImage32i* rISrc, int iLines) {
        int srcW = GetWidth(rISrc);
        int srcH = GetHeight(rISrc);
        if (!Create(image, srcW, iLines * 2 + srcH)) {
            return false;
        }
        int width = GetWidth(image);
        int count = GetHeight(image) * width;
        int* pixel = GetData(image);
        for (int n = 0; n < count; n++) {
            pixel[n] = 1000;
        }
        if (!CopyRect(image, rISrc, 0, 0, srcW, srcH, 0, iLines)) {
            return false;
        }
        int* targetRow = GetData(image) + (iLines - 1) * width;
        int* sourcePixel = GetData(rISrc) + (srcW * srcH - 1);
        for (int line = 0; line < iLines; line++) {
            int* destination = targetRow;
            int* origin = sourcePixel;
            for (int x = 0; x < srcW; x++) {
                *destination = *origin;
                destination = destination + 1;
                origin = origin - 1;
            }
            targetRow = targetRow - width;
            sourcePixel = sourcePixel - srcW;
        }
        targetRow = GetData(image) + ((GetHeight(image) - iLines) * width + (width - 1));
        sourcePixel = GetData(rISrc);
        for (int line = 0; line < iLines; line++) {
            int* destination = targetRow;
            int* origin = sourcePixel;
            for (int x = 0; x < srcW; x++) {
                *destination = *origin;
                destination = destination - 1;
                origin = origin + 1;
            }
            targetRow = targetRow + width;
            sourcePixel = sourcePixel + srcW;
        }
        return true;
    }

    /// <summary>
    /// Same window rule as RemoveBackground: radius 5.3 gives 1 - (int)(-10.6) = 11, a BoxFilter
    /// radius of 5. A horizontal pass into rFlatA, then a vertical one into rFlatB, gives a square
    /// box blur.
    /// </summary>
    internal static unsafe bool FlattFilter(CFlattFilter* filter, CImage32i* rSrc, CImage32i* rFlatA, CImage32i* rFlatB, float radius) {
        *(int*)filter = 1 - (int)(radius * -2d);
        if (!BoxFilter(filter, rSrc, rFlatA, true)) {
            return false;
        }
        return BoxFilter(filter, rFlatA, rFlatB, false);
    }

    /// <summary>
    /// rDst is recreated from rSrc, so they must be distinct. In the vertical pass a line is a
    /// column and each step moves one row down.
    /// </summary>
    internal static unsafe bool BoxFilter(CFlattFilter* filter, CImage32i* rSrc, CImage32i* rDst, bool bHorizontal) {
        int size = *(int*)filter;
        if (size == 0) {
            return false;
        }
        int radius = size / 2;
        if (!Create(rDst, GetWidth(rSrc), GetHeight(rSrc))) {
            return false;
        }
        int* srcLine = GetData(rSrc);
        int* dstLine = GetData(rDst);
        int lines, length, srcStep, dstStep, srcLineStep, dstLineStep;
        if (bHorizontal) {
            lines = GetHeight(rDst);
            length = GetWidth(rDst);
            srcStep = 1;
            dstStep = 1;
            srcLineStep = GetWidth(rSrc);
            dstLineStep = GetWidth(rDst);
        } else {
            lines = GetWidth(rDst);
            length = GetHeight(rDst);
            srcStep = GetWidth(rSrc);
            dstStep = GetWidth(rDst);
            srcLineStep = 1;
            dstLineStep = 1;
        }
        // The unsigned compare also catches a negative radius and clamps the radius to half the
        // line length: radius 64 on a line of 100 becomes 50.
        if ((uint)radius > (uint)(length >> 1)) {
            radius = length >> 1;
        }
        // For length 10 and radius 2, position 0 averages pixels 0 to 2, position 1 averages 0 to
        // 3, positions 2 to 7 average full five-pixel windows, position 8 averages 6 to 9 and
        // position 9 averages 7 to 9.
        for (int line = 0; line < lines; line++) {
            int* target = dstLine;
            // Near the start the window is cut to the pixels from zero to pos+radius, inclusive,
            // and averaged over that shorter count.
            for (int pos = 0; pos < radius; pos++) {
                int end = pos + radius + 1;
                if (end > length) {
                    end = length;
                }
                int sum = 0;
                int* source = srcLine;
                for (int n = 0; n < end; n++) {
                    sum = *source + sum;
                    source = source + srcStep;
                }
                if (end != 0) {
                    sum = sum / end;
                }
                *target = sum;
                target = target + dstStep;
            }
            int* window = srcLine;
            for (int pos = radius; pos < length - radius; pos++) {
                int sum = 0;
                int* source = window;
                for (int n = 0; n <= radius * 2; n++) {
                    sum = *source + sum;
                    source = source + srcStep;
                }
                *target = sum / (radius * 2 + 1);
                target = target + dstStep;
                window = window + srcStep;
            }
            for (int pos = length - radius; pos < length; pos++) {
                int start = pos - radius;
                if (start < 0) {
                    start = 0;
                }
                int sum = 0;
                int count = 0;
                int* source = srcLine + start * srcStep;
                for (int n = start; n < length; n++) {
                    sum = *source + sum;
                    source = source + srcStep;
                    count = count + 1;
                }
                if (count != 0) {
                    sum = sum / count;
                }
                *target = sum;
                target = target + dstStep;
            }
            srcLine = srcLine + srcLineStep;
            dstLine = dstLine + dstLineStep;
        }
        return true;
    }

    /// <summary>
    /// Returns a new float buffer of width*height values. The caller owns it and must hand it to
    /// Release.
    /// </summary>
    internal static unsafe float* image2double(CImage32i* I) {
        int count = GetHeight(I) * GetWidth(I);
        int* source = GetData(I);
        float* result = (float*)Allocate((uint)count <= uint.MaxValue / 4 ? (uint)(count << 2) : uint.MaxValue);
        for (int n = 0; n < count; n++) {
            result[n] = source[n];
        }
        return result;
    }

    /// <summary>
    /// pI must hold width*height values. Adding 0.5 before truncating rounds to nearest only for
    /// non-negative values.
    /// </summary>
    internal static unsafe void double2image(float* pI, CImage32i* I) {
        int count = GetHeight(I) * GetWidth(I);
        int* target = GetData(I);
        for (int n = 0; n < count; n++) {
            target[n] = (int)(pI[n] + 0.5);
        }
    }

    /// <summary>
    /// Clears the three pointers and the ints at 84 and 92, so a second call releases nothing.
    /// </summary>
    internal static unsafe bool ReleaseRadonSpace(CRadonSpace* space) {
        byte* s = (byte*)space;
        Release(*(void**)(s + 80));
        Release(*(void**)(s + 88));
        Release(*(void**)(s + 8320));
        *(int*)(s + 80) = 0;
        *(int*)(s + 88) = 0;
        *(int*)(s + 8320) = 0;
        *(int*)(s + 84) = 0;
        *(int*)(s + 92) = 0;
        return true;
    }

    /// <summary>
    /// dst is resized only when its size differs from src. src and dst must be different images,
    /// because the rotation reads src while writing dst.
    /// </summary>
    internal static unsafe bool Rotate(CImage32i* src, CImage32i* dst, float fAngle, int iAverage) {
        int srcW = GetWidth(src);
        if (GetWidth(dst) != srcW || GetHeight(dst) != GetHeight(src)) {
            Create(dst, srcW, GetHeight(src));
        }
        return Rotate(GetData(src), GetWidth(src), GetHeight(src), GetData(dst), fAngle, iAverage);
    }

    /// <summary>
    /// For every destination pixel, the source point is the pixel's offset from the centre turned
    /// by fAngle degrees. At 90 degrees the destination (cx+5, cy) reads about (cx, cy+5).
    /// </summary>
    internal static unsafe bool Rotate(int* pSrc, int iSrcW, int iSrcH, int* pDst, float fAngle, int Average) {
        double angle = fAngle * Math.PI / 180d;
        float sinA = (float)Math.Sin(angle);
        float cosA = (float)Math.Cos(angle);
        float centerX = iSrcW * 0.5f;
        float centerY = iSrcH * 0.5f;
        int* dstRow = pDst;
        for (int row = 0; row < iSrcH; row++) {
            double dy = (double)(float)row - centerY;
            float baseX = (float)(centerX - sinA * dy);
            float baseY = (float)(cosA * dy + centerY);
            int* target = dstRow;
            for (int col = 0; col < iSrcW; col++) {
                double dx = (double)(float)col - centerX;
                float sx = (float)(cosA * dx + baseX);
                float sy = (float)(sinA * dx + baseY);
                int x0 = (int)sx;
                int x1 = x0 + 1;
                int y0 = (int)sy;
                int y1 = y0 + 1;
                int value = Average;
                // A pixel whose 2x2 neighbourhood is not wholly inside the source takes Average
                // rather than an extrapolated value.
                if (x0 >= 0 && x1 < iSrcW && y0 >= 0 && y1 < iSrcH) {
                    float fx = (float)(sx - (double)(float)x0);
                    float fxInv = (float)((double)(float)x1 - sx);
                    int* rowTop = pSrc + y0 * iSrcW;
                    int* rowBottom = pSrc + y1 * iSrcW;
                    // Bilinear mix, weighting the lower row by sy - y0 and the right column by sx
                    // - x0. The result is truncated toward zero, not rounded.
                    value = (int)(((double)(float)rowBottom[x1] * fx + (double)(float)rowBottom[x0] * fxInv) * (float)(sy - (double)(float)y0) + ((double)(float)rowTop[x1] * fx + (double)(float)rowTop[x0] * fxInv) * (float)((double)(float)y1 - sy));
                }
                *target = value;
                target = target + 1;
            }
            dstRow = dstRow + iSrcW;
        }
        return true;
    }

    /// <summary>
    /// A 60-wide src in a 100-wide dst starts at column 20. If src is larger than dst, CopyRect
    /// fails and dst stays filled with iAverage.
    /// </summary>
    internal static unsafe bool PasteCentered(CImage32i* dst, CImage32i* src, int iAverage) {
        int srcW = GetWidth(src);
        int srcH = GetHeight(src);
        int dstW = GetWidth(dst);
        int dstH = GetHeight(dst);
        Fill(dst, iAverage);
        return CopyRect(dst, src, 0, 0, srcW, srcH, (dstW - srcW) / 2, (dstH - srcH) / 2);
    }

    internal static unsafe void Fill(CImage32i* image, int iValue) {
        int* pixel = GetData(image);
        int count = GetHeight(image) * GetWidth(image);
        for (int n = 0; n < count; n++) {
            pixel[n] = iValue;
        }
    }

    /// <summary>
    /// Copies the iW x iH block at iX, iY of src to iDstX, iDstY of dst. Nothing is copied and false
    /// is returned when the block does not lie inside both images.
    /// </summary>
    internal static unsafe bool CopyRect(CImage32i* dst, CImage32i* src, int iX, int iY, int iW, int iH, int iDstX, int iDstY) {
        int srcW = GetWidth(src);
        int dstW = GetWidth(dst);
        if (iX < 0 || iY < 0 || iX + iW > srcW || iY + iH > GetHeight(src)) {
            return false;
        }
        if (iDstX < 0 || iDstY < 0 || iDstX + iW > dstW || iDstY + iH > GetHeight(dst)) {
            return false;
        }
        int* source = GetData(src) + (iY * srcW + iX);
        int* target = GetData(dst) + (iDstY * dstW + iDstX);
        for (int y = 0; y < iH; y++) {
            for (int x = 0; x < iW; x++) {
                target[x] = source[x];
            }
            source = source + srcW;
            target = target + dstW;
        }
        return true;
    }

    /// <summary>
    /// iRand columns on each side are overwritten: iRand is the border's width.
    /// </summary>
    internal static unsafe void FillBorder(CImage32i* image, int iRand, int iValue) {
        int height = GetHeight(image);
        int width = GetWidth(image);
        int* row = GetData(image);
        for (int line = 0; line < height; line++) {
            int* right = row + (width - 1);
            for (int n = 0; n < iRand; n++) {
                row[n] = iValue;
                *right = iValue;
                right = right - 1;
            }
            row = row + width;
        }
    }

    /// <summary>
    /// Computes exactly what GetMean does, with the same rounding.
    /// </summary>
    internal static unsafe int GetAverage(CImage32i* image) {
        int* pixel = GetData(image);
        int count = GetHeight(image) * GetWidth(image);
        double sum = 0d;
        for (int n = 0; n < count; n++) {
            sum = pixel[n] + sum;
        }
        return (int)(sum / count + 0.5);
    }

    /// <summary>
    /// The minimum width is the radius over 28, but at least 3. Radius 140 gives 5, a maximum width
    /// of 21.25 and, for height 180, a maximum height of 2.6; radius 56 gives 2, raised to 3.
    /// </summary>
    internal static unsafe void GetPeakSizeLimits(int iSinogramRadius, int iSinogramHeight, float* rfPeakMaxW, float* rfPeakMaxH, float* rfPeakMinW) {
        float minW = (float)((float)iSinogramRadius / 28d);
        *rfPeakMinW = minW;
        if (minW <= 3f) {
            *rfPeakMinW = 3f;
        }
        *rfPeakMaxW = *rfPeakMinW * 4.25f;
        *rfPeakMaxH = (float)((float)iSinogramHeight * (double)2.6f / 180d);
    }

    /// <summary>
    /// Uses the same width rule as GetPeakSizeLimits, then truncates: radius 140 gives riMinDX 5
    /// and riMaxDX 21. Both row limits are height*12/180, 12 for a height of 180.
    /// </summary>
    internal static unsafe void GetPeakDistanceLimits(int iSinogramRadius, int iSinogramHeight, int* riMinDX, int* riMinDY, int* riMaxDX, int* riMaxDY) {
        float minW = (float)((float)iSinogramRadius / 28d);
        if (minW <= 3f) {
            minW = 3f;
        }
        float maxW = minW * 4.25f;
        int dy = (int)((float)iSinogramHeight * 12d / 180d);
        *riMinDY = dy;
        *riMaxDY = dy;
        *riMinDX = (int)minW;
        *riMaxDX = (int)maxW;
    }

    /// <summary>
    /// Clears only the live flags. The first table has 128 entries of three 16-byte records, flags
    /// at 12, 28 and 44. Then come three tables of 256 two-record entries and three of 1024 single
    /// records. Each table stride is its record area plus four bytes.
    /// </summary>
    internal static unsafe SRT.BandList* InitBandList(SRT.BandList* bands) {
        byte* flag = (byte*)bands + 28;
        for (int n = 0; n < 128; n++) {
            flag[-16] = 0;
            flag[0] = 0;
            flag[16] = 0;
            flag = flag + 48;
        }
        for (int list = 0; list < 3; list++) {
            flag = (byte*)bands + 6148 + list * 8196 + 28;
            for (int n = 0; n < 256; n++) {
                flag[-16] = 0;
                flag[0] = 0;
                flag = flag + 32;
            }
        }
        for (int list = 0; list < 3; list++) {
            flag = (byte*)bands + 30736 + list * 16388 + 12;
            for (int n = 0; n < 1024; n++) {
                *flag = 0;
                flag = flag + 16;
            }
        }
        return bands;
    }

    /// <summary>
    /// For each of the count entries at offset 6144, subtracts the outer records' values at 8 and
    /// 40 from the middle value at 24 and keeps the larger difference. Middle 50, left 30 and right
    /// 45 give 20. best starts at 0, so the result is never negative.
    /// </summary>
    internal static unsafe bool GetMaxFitnessDelta(SRT.BandList* bands, float* rfFitnessMinMaxDeltaBest) {
        int best = 0;
        int count = *(int*)((byte*)bands + 6144);
        byte* entry = (byte*)bands + 24;
        for (int n = 0; n < count; n++) {
            int middle = *(int*)entry;
            int left = middle - *(int*)(entry - 16);
            int right = middle - *(int*)(entry + 16);
            int delta = left > right ? left : right;
            if (best < delta) {
                best = delta;
            }
            entry = entry + 48;
        }
        *rfFitnessMinMaxDeltaBest = best;
        return true;
    }

    /// <summary>
    /// Reads a cell pointer at 0, a line pointer at 4, a used count at 8 and a capacity at 12. Both
    /// buffers are replaced when the capacity is too small or either is missing, and the old
    /// contents are discarded. iPeaks 10 gives capacity 14: 14 lines of 100 bytes and 196 cells of
    /// 16 bytes, with their flags cleared.
    /// </summary>
    internal static unsafe bool SetLines(SRT.LineSet* lineSet, SRT.RadonBand* aPeaks, int iPeaks, float fSinogramRadius, float fSinogramHeight, float fImageRadius, float fImageCentrX, float fImageCentrY) {
        void** cells = (void**)lineSet;
        void** lines = (void**)((byte*)lineSet + 4);
        int* capacity = (int*)((byte*)lineSet + 12);
        if (*capacity < iPeaks || *lines == null || *cells == null) {
            Release(*lines);
            *capacity = iPeaks + 4;
            uint lineCount = (uint)(iPeaks + 4);
            byte* lineBuffer = (byte*)Allocate(lineCount <= uint.MaxValue / 100 ? lineCount * 100u : uint.MaxValue);
            if (lineBuffer != null) {
                byte* flag = lineBuffer + 44;
                for (int n = 0; n < (int)lineCount; n++) {
                    flag[-32] = 0;
                    flag[-16] = 0;
                    flag[0] = 0;
                    flag[16] = 0;
                    flag[32] = 0;
                    flag[48] = 0;
                    *(float*)(flag + 52) = 0f;
                    flag = flag + 100;
                }
            }
            *lines = lineBuffer;
            Release(*cells);
            uint cellCount = (uint)(*capacity * *capacity);
            byte* cellBuffer = (byte*)Allocate(cellCount <= uint.MaxValue / 16 ? cellCount * 16u : uint.MaxValue);
            if (cellBuffer != null) {
                byte* flag = cellBuffer + 12;
                for (int n = 0; n < (int)cellCount; n++) {
                    *flag = 0;
                    flag = flag + 16;
                }
            }
            *cells = cellBuffer;
        }
        *(int*)((byte*)lineSet + 8) = *capacity < iPeaks ? *capacity : iPeaks;
        // Each RadonBand is 128 bytes, with its left border point at 92 and right border point at
        // 108.
        byte* band = (byte*)aPeaks + 92;
        for (int n = 0; n < *(int*)((byte*)lineSet + 8); n++) {
            PeaksToLine((SRT.KikuchiLine*)((byte*)*lines + n * 100), (SRT.BorderPoint*)band, (SRT.BorderPoint*)(band + 16), fSinogramRadius, fSinogramHeight, fImageRadius, fImageCentrX, fImageCentrY);
            band = band + 128;
        }
        return true;
    }

    /// <summary>
    /// Sorts lines by the float at offset 32, highest first. Equal values, or a NaN, compare as 0.
    /// </summary>
    internal static unsafe int CompareLineFitness(void* v1, void* v2) {
        float a = *(float*)((byte*)v1 + 32);
        float b = *(float*)((byte*)v2 + 32);
        if (a < b) {
            return 1;
        }
        if (a > b) {
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Only iRangeRx is clamped, to the width. The caller must keep iRangeLx and iRangeTy
    /// non-negative and iRangeBy within the height. The start pixel seeds the result and sets the
    /// flag only if it passes limit. Any value that passes the limit is already more extreme than a
    /// failing seed, so the search returns the extreme among the passing values. With bMin, limit
    /// 50, a seed of 100 and a pixel of 30, the result is 30.
    /// </summary>
    internal static unsafe bool FindPeak(SRT.Sinogram* sinogram, int iRangeLx, int iRangeRx, int iRangeTy, int iRangeBy, bool bMin, int limit, SRT.Peak* peak) {
        byte* p = (byte*)peak;
        p[12] = 0;
        int width = *(int*)((byte*)sinogram + 4);
        if (iRangeLx >= width) {
            return false;
        }
        if (iRangeTy >= *(int*)((byte*)sinogram + 8)) {
            return false;
        }
        if (iRangeRx >= width) {
            iRangeRx = width;
        }
        int* row = *(int**)sinogram + (width * iRangeTy + iRangeLx);
        *(int*)(p + 8) = *row;
        *(int*)p = iRangeLx;
        *(int*)(p + 4) = iRangeTy;
        if (bMin) {
            p[12] = (byte)(*row > limit ? 0 : 1);
        } else {
            p[12] = (byte)(*row < limit ? 0 : 1);
        }
        for (int y = iRangeTy; y < iRangeBy; y++) {
            int* pixel = row;
            for (int x = iRangeLx; x < iRangeRx; x++) {
                int value = *pixel;
                if (bMin) {
                    if (value < *(int*)(p + 8) && value <= limit) {
                        *(int*)(p + 8) = value;
                        *(int*)p = x;
                        *(int*)(p + 4) = y;
                        p[12] = 1;
                    }
                } else {
                    if (value > *(int*)(p + 8) && value >= limit) {
                        *(int*)(p + 8) = value;
                        *(int*)p = x;
                        *(int*)(p + 4) = y;
                        p[12] = 1;
                    }
                }
                pixel = pixel + 1;
            }
            row = row + *(int*)((byte*)sinogram + 4);
        }
        return p[12] != 0;
    }

    internal static unsafe void ClearRasterPeak(SRT.BandList* bands, SRT.PeakRaster* rc, SRT.Peak* peak) {
        // A peak at x 25 and y 7, with cells 10 by 5, clears cell (2, 1). Coordinates outside the
        // raster clear nothing.
        SRT.Peak* cell = GetRasterCell(rc, *(int*)peak / *(int*)((byte*)rc + 16), *(int*)((byte*)peak + 4) / *(int*)((byte*)rc + 20));
        if (cell != null) {
            *((byte*)cell + 12) = 0;
        }
    }

    /// <summary>
    /// Same layout as a PeakGrid: cells at offset 0, columns at 8 and rows at 12. Outside the raster
    /// null is returned.
    /// </summary>
    internal static unsafe SRT.Peak* GetRasterCell(SRT.PeakRaster* rc, int col, int row) {
        int cols = *(int*)((byte*)rc + 8);
        if (col < 0 || col >= cols || row < 0 || row >= *(int*)((byte*)rc + 12)) {
            return null;
        }
        return (SRT.Peak*)(*(byte**)rc + (row * cols + col) * 16);
    }

    /// <summary>
    /// Copies position and value but always marks the target live, unlike CopyPeak, which keeps the
    /// source flag.
    /// </summary>
    internal static unsafe void SetPeak(SRT.Peak* target, SRT.Peak* peak) {
        *(int*)target = *(int*)peak;
        *(int*)((byte*)target + 4) = *(int*)((byte*)peak + 4);
        *(int*)((byte*)target + 8) = *(int*)((byte*)peak + 8);
        *((byte*)target + 12) = 1;
    }

    /// <summary>
    /// Returns true only when pOther lies within the inclusive box and is strictly stronger: lower
    /// for minima, higher for maxima. Equal values are not weaker.
    /// </summary>
    internal static unsafe bool IsWeakerThan(SRT.Peak* peak, SRT.Peak* pOther, int iRasterDX, int iRasterDY, bool bMin) {
        if (Math.Abs(*(int*)pOther - *(int*)peak) > iRasterDX) {
            return false;
        }
        if (Math.Abs(*(int*)((byte*)pOther + 4) - *(int*)((byte*)peak + 4)) > iRasterDY) {
            return false;
        }
        if (bMin) {
            return *(int*)((byte*)peak + 8) > *(int*)((byte*)pOther + 8);
        }
        return *(int*)((byte*)peak + 8) < *(int*)((byte*)pOther + 8);
    }

    /// <summary>
    /// Applies the mapping of RadonToKikuchiBand with a given image centre and radius, but each
    /// border point uses its own angle. With row 0, a distance of 10, radius 100 and centre (200,
    /// 200), the left segment runs from (210, 100) to (210, 300).
    /// </summary>
    internal static unsafe bool PeaksToLine(SRT.KikuchiLine* line, SRT.BorderPoint* L, SRT.BorderPoint* R, float fSinogramRadius, float fSinogramHeight, float fImageRadius, float fImageCentrX, float fImageCentrY) {
        float distL = (float)(*(float*)L - fSinogramRadius);
        float distR = (float)(*(float*)R - fSinogramRadius);
        float rowL = *(float*)((byte*)L + 4);
        float rowR = *(float*)((byte*)R + 4);
        double angleL = rowL * Math.PI / fSinogramHeight;
        float cosL = (float)Math.Cos(angleL);
        float sinL = (float)Math.Sin(angleL);
        double angleR = rowR * Math.PI / fSinogramHeight;
        float cosR = (float)Math.Cos(angleR);
        float sinR = (float)Math.Sin(angleR);
        double cosDistL = (double)cosL * distL;
        double sinRadiusL = (double)sinL * fImageRadius;
        float x1 = (float)(sinRadiusL + cosDistL + fImageCentrX);
        double sinDistL = (double)sinL * distL;
        double cosRadiusL = (double)cosL * fImageRadius;
        float y1 = (float)(sinDistL - cosRadiusL + fImageCentrY);
        float x2 = (float)(cosDistL - sinRadiusL + fImageCentrX);
        float y2 = (float)(cosRadiusL + sinDistL + fImageCentrY);
        double cosDistR = (double)cosR * distR;
        double sinRadiusR = (double)sinR * fImageRadius;
        float x3 = (float)(sinRadiusR + cosDistR + fImageCentrX);
        double sinDistR = (double)sinR * distR;
        double cosRadiusR = (double)cosR * fImageRadius;
        float y3 = (float)(sinDistR - cosRadiusR + fImageCentrY);
        float x4 = (float)(cosDistR - sinRadiusR + fImageCentrX);
        float y4 = (float)(cosRadiusR + sinDistR + fImageCentrY);
        byte* l = (byte*)line;
        *(float*)l = x1;
        *(float*)(l + 4) = y1;
        *(float*)(l + 16) = x2;
        *(float*)(l + 20) = y2;
        *(float*)(l + 64) = x3;
        *(float*)(l + 68) = y3;
        *(float*)(l + 80) = x4;
        *(float*)(l + 84) = y4;
        *(float*)(l + 32) = (float)(((double)x3 + x1) * 0.5);
        *(float*)(l + 48) = (float)(((double)x4 + x2) * 0.5);
        *(float*)(l + 36) = (float)(((double)y3 + y1) * 0.5);
        *(float*)(l + 52) = (float)(((double)y4 + y2) * 0.5);
        return true;
    }

    /// <summary>
    /// Copies all four fields, the live flag included.
    /// </summary>
    internal static unsafe void CopyPeak(SRT.Peak* target, SRT.Peak* peak) {
        *(int*)target = *(int*)peak;
        *(int*)((byte*)target + 4) = *(int*)((byte*)peak + 4);
        *(int*)((byte*)target + 8) = *(int*)((byte*)peak + 8);
        *((byte*)target + 12) = *((byte*)peak + 12);
    }

    /// <summary>
    /// Profile types 1, 2 and 3 shift the borders by 1.8, 1.1 and 0.7 times the float at 52; other
    /// types leave them in place. With a width of 4 and type 2, L at 100 moves right to 104.4 and R
    /// at 130 moves left to 125.6. Value and flag are copied unchanged.
    /// </summary>
    internal static unsafe bool GetBandBorders(SRT.Context* context, SRT.Peak* rL, SRT.Peak* rM, SRT.Peak* rR, int iPeakProfileType, SRT.BorderPoint* rBorder_L, SRT.BorderPoint* rBorder_R) {
        float width = *(float*)((byte*)context + 52);
        float offset;
        switch (iPeakProfileType) {
        case 1:
            offset = (float)(width * (double)1.8f);
            break;
        case 2:
            offset = width * 1.1f;
            break;
        case 3:
            offset = width * 0.7f;
            break;
        default:
            offset = 0f;
            break;
        }
        *(float*)rBorder_L = *(int*)rL + offset;
        *(float*)((byte*)rBorder_L + 4) = *(int*)((byte*)rL + 4);
        *(int*)((byte*)rBorder_L + 8) = *(int*)((byte*)rL + 8);
        *((byte*)rBorder_L + 12) = *((byte*)rL + 12);
        *(float*)rBorder_R = *(int*)rR - offset;
        *(float*)((byte*)rBorder_R + 4) = *(int*)((byte*)rR + 4);
        *(int*)((byte*)rBorder_R + 8) = *(int*)((byte*)rR + 8);
        *((byte*)rBorder_R + 12) = *((byte*)rR + 12);
        return true;
    }

    /// <summary>
    /// Expands run lengths into a profile. Lengths {2, 3} and values {-10, 10} give -10 -10 10 10
    /// 10.
    /// </summary>
    internal static unsafe bool SimulateFromRuns(CSimulateRadonPeak* simulation, int* aiLength, int* aiValues, int iNumber, int iPeakHeightHalf, int iKikuchiDiagramSize, float fRadonAngleStep, int iRadonAngleMax, CImage32i* image, CImage32i* rtSpace, CImage32i* rtPeak) {
        int total = 0;
        for (int n = 0; n < iNumber; n++) {
            total = aiLength[n] + total;
        }
        int* profile = (int*)Allocate((uint)total <= uint.MaxValue / 4 ? (uint)(total << 2) : uint.MaxValue);
        int index = 0;
        for (int n = 0; n < iNumber; n++) {
            int length = aiLength[n];
            int value = aiValues[n];
            for (int k = 0; k < length; k++) {
                profile[index] = value;
                index = index + 1;
            }
        }
        return SimulatePeak(simulation, profile, total, iPeakHeightHalf, iKikuchiDiagramSize, fRadonAngleStep, iRadonAngleMax, image, rtSpace, rtPeak);
    }

    /// <summary>
    /// Builds iWidthMin values of -10, iWidthMax values of 10 and iWidthMin values of -10. Min 2
    /// and max 3 give a profile of seven.
    /// </summary>
    internal static unsafe bool SimulateFromWidths(CSimulateRadonPeak* simulation, int iWidthMax, int iWidthMin, int iPeakHeightHalf, int iKikuchiDiagramSize, float fRadonAngleStep, int iRadonAngleMax, CImage32i* image, CImage32i* rtSpace, CImage32i* rtPeak) {
        int total = iWidthMin * 2 + iWidthMax;
        int* profile = (int*)Allocate((uint)total <= uint.MaxValue / 4 ? (uint)(total << 2) : uint.MaxValue);
        int innerEnd = iWidthMax + iWidthMin;
        int end = innerEnd + iWidthMin;
        for (int n = 0; n < iWidthMin; n++) {
            profile[n] = -10;
        }
        for (int n = iWidthMin; n < innerEnd; n++) {
            profile[n] = 10;
        }
        for (int n = innerEnd; n < end; n++) {
            profile[n] = -10;
        }
        return SimulatePeak(simulation, profile, total, iPeakHeightHalf, iKikuchiDiagramSize, fRadonAngleStep, iRadonAngleMax, image, rtSpace, rtPeak);
    }

    /// <summary>
    /// Draws the profile as a horizontal band through the middle of a square diagram, takes its
    /// Radon transform and cuts out the band's peak: the iLength columns of the band in the rows of
    /// 90 degrees plus and minus iPeakHeightHalf.
    /// </summary>
    internal static unsafe bool SimulatePeak(CSimulateRadonPeak* simulation, int* aiProfile, int iLength, int iPeakHeightHalf, int iKikuchiDiagramSize, float fRadonAngleStep, int iRadonAngleMax, CImage32i* image, CImage32i* rtSpace, CImage32i* rtPeak) {
        int size = iKikuchiDiagramSize;
        if (!Create(image, size, size)) {
            return false;
        }
        // The profile is centred: size 100 and length 7 fill rows 47 to 53 across the full width.
        int firstRow = size / 2 - iLength / 2;
        for (int k = 0; k < iLength; k++) {
            int y = firstRow + k;
            if (y < 0 || y >= size) {
                continue;
            }
            int* row = GetData(image) + y * size;
            for (int x = 0; x < size; x++) {
                row[x] = aiProfile[k];
            }
        }
        // The Radon space has one column per image column and iRadonAngleMax / fRadonAngleStep
        // rows. It must extend at least iPeakHeightHalf rows past 90 degrees, or the CopyRect
        // below fails.
        if (!Create(rtSpace, size, (int)(iRadonAngleMax / fRadonAngleStep))) {
            return false;
        }
        Radon(image, rtSpace, fRadonAngleStep);
        int peakRows = iPeakHeightHalf * 2 + 1;
        if (!Create(rtPeak, iLength, peakRows)) {
            return false;
        }
        // At 90 degrees the cosine is about 0 and the sine 1, so image row y falls into Radon
        // column y and the band's rows keep their numbers as columns. Step 0.5 and half height 5
        // cut out rows 175 to 185.
        return CopyRect(rtPeak, rtSpace, firstRow, (int)(90f / fRadonAngleStep) - iPeakHeightHalf, iLength, peakRows, 0, 0);
    }

    /// <summary>
    /// Row r of the Radon space is the normal angle r*fRadonAngleStep degrees and column c the
    /// signed distance c - width/2 from the image centre, the geometry RadonToKikuchiBand reads back.
    /// Every pixel adds its value to the nearest column in every row.
    /// </summary>
    private static unsafe void Radon(CImage32i* image, CImage32i* rtSpace, float fRadonAngleStep) {
        int width = GetWidth(image);
        int height = GetHeight(image);
        int radonW = GetWidth(rtSpace);
        double centerX = width * 0.5;
        double centerY = height * 0.5;
        double halfRadonW = radonW * 0.5;
        int* target = GetData(rtSpace);
        for (int r = 0; r < GetHeight(rtSpace); r++) {
            double angle = r * (double)fRadonAngleStep * Math.PI / 180d;
            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);
            int* pixel = GetData(image);
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    // Rounds the projected distance to the nearest column. At angle 0, pixel x = 3
                    // of a 10-wide image in a 10-wide space lands in column (3 - 5) + 5 = 3.
                    int col = (int)Math.Floor((x - centerX) * cosA + (y - centerY) * sinA + halfRadonW + 0.5);
                    if (col >= 0 && col < radonW) {
                        // Adds onto the existing contents, so rtSpace must start zeroed;
                        // SimulatePeak creates it just before calling.
                        target[col] = *pixel + target[col];
                    }
                    pixel = pixel + 1;
                }
            }
            target = target + radonW;
        }
    }
}
