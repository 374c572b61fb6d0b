using System.Runtime.InteropServices;

// Zeroed native blocks, images and file names for the tests.
internal static unsafe class Native {
    internal static byte* Zeroed(int size) {
        byte* block = (byte*)Kernel.Allocate((uint)size);
        for (int n = 0; n < size; n++) {
            block[n] = 0;
        }
        return block;
    }

    internal static CImage32i* Image(int width, int height, params int[] pixels) {
        CImage32i* image = (CImage32i*)Zeroed(20);
        Kernel.Create(image, width, height);
        Marshal.Copy(pixels, 0, (System.IntPtr)Kernel.GetData(image), pixels.Length);
        return image;
    }

    internal static int[] Ints(int* data, int count) {
        int[] values = new int[count];
        Marshal.Copy((System.IntPtr)data, values, 0, count);
        return values;
    }

    internal static int[] Pixels(CImage32i* image) {
        return Ints(Kernel.GetData(image), Kernel.GetWidth(image) * Kernel.GetHeight(image));
    }

    internal static int[] Row(CImage32i* image, int row) {
        return Ints(Kernel.GetData(image) + row * Kernel.GetWidth(image), Kernel.GetWidth(image));
    }

    internal static sbyte* Name(string fileName) {
        return (sbyte*)Marshal.StringToHGlobalAnsi(fileName);
    }

    // A 16-byte peak: x, y, value and the active flag.
    internal static void Peak(byte* peak, int x, int y, int value, bool active) {
        *(int*)peak = x;
        *(int*)(peak + 4) = y;
        *(int*)(peak + 8) = value;
        peak[12] = (byte)(active ? 1 : 0);
    }
}
