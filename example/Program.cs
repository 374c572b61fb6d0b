using System;
using System.Runtime.InteropServices;

// Reads an image, removes its background, filters it and writes the result as an 8-bit grey image.
// Usage: SRT.Example IN OUT [FILTER], FILTER being an ApplyFilter id (1 by default).
internal static class Program
{
    private static unsafe int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: SRT.Example IN OUT [FILTER]");
            return 2;
        }

        int filterId = args.Length > 2 ? int.Parse(args[2]) : 1;
        CImageIO io = new CImageIO();
        int width, height;
        int* bits = null;
        if (!io.getBitmapDataInt((sbyte*)Marshal.StringToHGlobalAnsi(args[0]), &width, &height, &bits))
        {
            Console.Error.WriteLine("cannot read an 8-bit or 24-bit image from " + args[0]);
            return 1;
        }

        CImage32i* image = (CImage32i*)Zeroed(20);
        CImage32i* filtered = (CImage32i*)Zeroed(20);
        BackgroundDouble* background = (BackgroundDouble*)Zeroed(260);

        Kernel.Create(image, width, height);
        int* pixels = Kernel.GetData(image);
        for (int n = 0; n < width * height; n++)
        {
            pixels[n] = bits[n];
        }

        int mean = Kernel.GetMean(image);
        Console.WriteLine("in:  " + width + " x " + height + ", mean " + mean);
        Kernel.RemoveBackground(background, image, 32f);
        if (!Kernel.ApplyFilter(filtered, image, filterId))
        {
            Console.Error.WriteLine("unknown filter " + filterId);
            return 1;
        }

        pixels = Kernel.GetData(filtered);
        for (int n = 0; n < width * height; n++)
        {
            pixels[n] += mean;
        }

        io.save_bitmap_256(width, height, pixels, (sbyte*)Marshal.StringToHGlobalAnsi(args[1]));
        Console.WriteLine("out: " + Kernel.GetWidth(filtered) + " x " + Kernel.GetHeight(filtered) + ", mean " + Kernel.GetMean(filtered));
        return 0;
    }

    private static unsafe byte* Zeroed(int size)
    {
        byte* block = (byte*)Kernel.Allocate((uint)size);
        for (int n = 0; n < size; n++)
        {
            block[n] = 0;
        }

        return block;
    }
}
