/*
 * Converts between GDI+ bitmaps and row-major int buffers that hold one grey level per pixel.
 * save_bitmap_256 builds an 8-bit indexed bitmap with a grey palette through create_bitmap_256 and
 * writes it to a file named by a null-terminated 8-bit string. The sbyte* overload of
 * getBitmapDataInt loads a file through read_bitmap and passes the result to the Bitmap overload,
 * which fills a buffer from Kernel.Allocate. The caller owns that buffer: it releases it with
 * Kernel.Release, or passes it back in so the next call releases it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

public partial class CImageIO : IDisposable
{
    public CImageIO()
    {
    }

    private void Cleanup()
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool save_bitmap_256(int iW, int iH, int* pBits, sbyte* tFileName)
    {
        // Pixel values are cut to their low byte, and the bitmap is disposed once it has been
        // written.
        Bitmap image = create_bitmap_256(iW, iH, pBits);
        if (image == null)
        {
            return false;
        }

        string fileName = new string(tFileName);
        using (image)
        {
            image.Save(fileName);
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool getBitmapDataInt(sbyte* tFileName, int* iW, int* iH, int** ppBits)
    {
        Bitmap bitmap = read_bitmap(tFileName);
        if (bitmap == null)
        {
            return false;
        }

        return getBitmapDataInt(bitmap, iW, iH, ppBits);
    }

    // tFileName is read as a null-terminated 8-bit string; a missing file or one that is not an
    // image gives null.
    public unsafe Bitmap read_bitmap(sbyte* tFileName)
    {
        string fileName = new string(tFileName);
        if (!File.Exists(fileName))
        {
            return null;
        }

        try
        {
            return new Bitmap(fileName);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool getBitmapDataInt(Bitmap bmp, int* iW, int* iH, int** ppBits)
    {
        // Any buffer already in *ppBits is released first, so the caller must pass null or a
        // pointer from Kernel.Allocate; the old buffer is gone even when false is returned.
        if (*ppBits != null)
        {
            Kernel.Release(*ppBits);
            *ppBits = null;
        }

        if (bmp == null)
        {
            return false;
        }

        *iW = bmp.Width;
        int height = bmp.Height;
        *iH = height;

        // Each pixel takes four bytes, so a count above 0x3FFFFFFF would overflow when shifted and
        // is replaced by uint.MaxValue; for example, 640 by 480 gives 307200 pixels and 1228800
        // bytes.
        uint pixelCount = (uint)((*iW) * height);
        uint byteCount = (pixelCount <= 0x3FFFFFFFu) ? (pixelCount << 2) : uint.MaxValue;
        // The buffer is handed to the caller before the format is checked, so it must be released
        // even when false is returned for an unsupported format.
        int* outPixels = (int*)Kernel.Allocate(byteCount);
        *ppBits = outPixels;

        switch (bmp.PixelFormat)
        {
            case PixelFormat.Format24bppRgb:
            {
                Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
                BitmapData data = bmp.LockBits(r, ImageLockMode.ReadWrite, bmp.PixelFormat);

                // Source rows are stepped by Stride because GDI+ rows can be padded, while output
                // rows are packed at exactly *iW ints.
                byte* row = (byte*)data.Scan0.ToPointer();
                int* outRow = outPixels;

                for (int y = 0; y < *iH; ++y)
                {
                    for (int x = 0; x < *iW; ++x)
                    {
                        // Each pixel is three bytes, and the order of the channels does not change
                        // the mean; for example, 30, 60 and 90 give 60.
                        byte* p = row + (x * 3);
                        // The grey level is the mean of the three channels, in the 0..255 range
                        // of the 8-bit path.
                        outRow[x] = (p[0] + p[1] + p[2]) / 3;
                    }

                    outRow += *iW;
                    row += data.Stride;
                }

                bmp.UnlockBits(data);
                return true;
            }

            case PixelFormat.Format8bppIndexed:
            {
                Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
                BitmapData data = bmp.LockBits(r, ImageLockMode.ReadWrite, bmp.PixelFormat);

                byte* row = (byte*)data.Scan0.ToPointer();
                int* outRow = outPixels;

                for (int y = 0; y < *iH; ++y)
                {
                    for (int x = 0; x < *iW; ++x)
                    {
                        // The palette index is copied as it is, so it matches the grey level only
                        // when the palette maps index i to grey i, as create_bitmap_256 writes it.
                        outRow[x] = row[x];
                    }

                    outRow += *iW;
                    row += data.Stride;
                }

                bmp.UnlockBits(data);
                return true;
            }

            default:
                return false;
        }
    }

    public unsafe Bitmap create_bitmap_256(int iW, int iH, int* pBits)
    {
        Bitmap bmp = new Bitmap(iW, iH, PixelFormat.Format8bppIndexed);
        if (bmp == null)
        {
            return null;
        }

        Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
        BitmapData data = bmp.LockBits(r, ImageLockMode.ReadWrite, bmp.PixelFormat);

        byte* row = (byte*)data.Scan0.ToPointer();
        int* inRow = pBits;

        for (int y = 0; y < iH; ++y)
        {
            for (int x = 0; x < iW; ++x)
            {
                // Only the low byte is kept, so 300 becomes 44 and -1 becomes 255.
                row[x] = unchecked((byte)inRow[x]);
            }

            row += data.Stride;
            inRow += iW;
        }

        bmp.UnlockBits(data);

        // bmp.Palette returns a copy, so the new entries are set on pal and then pal is assigned
        // back to the bitmap.
        ColorPalette pal = bmp.Palette;
        // Entry i becomes grey i, so every stored byte reads back as its own grey level.
        for (int i = 0; i < 256; ++i)
        {
            Color c = Color.FromArgb(i, i, i);
            pal.Entries[i] = c;
            bmp.Palette.Entries[i] = c;
        }

        bmp.Palette = pal;
        return bmp;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool b)
    {
    }

    public void Dispose()
    {
        // Dispose(bool) does nothing here.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
