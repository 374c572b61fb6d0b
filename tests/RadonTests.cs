using Xunit;
using static Native;

public unsafe class RadonTests {
    [Fact]
    public void ClearRasterPeakSwitchesOffTheCellOfThePeak() {
        byte* raster = Zeroed(24);
        byte* cells = Zeroed(6 * 16);
        *(byte**)raster = cells;
        *(int*)(raster + 8) = 2;
        *(int*)(raster + 12) = 3;
        *(int*)(raster + 16) = 10;
        *(int*)(raster + 20) = 5;
        for (int n = 0; n < 6; n++) {
            cells[n * 16 + 12] = 1;
        }
        byte* peak = Zeroed(16);
        Peak(peak, 15, 12, 0, true);
        Kernel.ClearRasterPeak(null, (SRT.PeakRaster*)raster, (SRT.Peak*)peak);
        Peak(peak, 25, 0, 0, true);
        Kernel.ClearRasterPeak(null, (SRT.PeakRaster*)raster, (SRT.Peak*)peak);
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, new int[] { cells[12], cells[28], cells[44], cells[60], cells[76], cells[92] });
    }

    [Fact]
    public void MergeNeighbourPeaksDropsTheWeakerAcrossTheRowSeam() {
        byte* detector = Zeroed(72);
        for (int offset = 4; offset <= 16; offset += 4) {
            *(int*)(detector + offset) = 10;
        }
        *(float*)(detector + 20) = 10f;
        *(float*)(detector + 24) = 10f;
        *(int*)(detector + 36) = 180;
        byte* max = Grid(detector + 40, 1, 3);
        Peak(max, 5, 2, 10, true);
        Peak(max + 16, 6, 90, 1, true);
        Peak(max + 32, 6, 178, 20, true);
        byte* min = Grid(detector + 56, 2, 1);
        Peak(min, 3, 3, 5, true);
        Peak(min + 16, 5, 4, 2, true);
        Assert.True(Kernel.MergeNeighbourPeaks((detective*)detector));
        Assert.Equal(new[] { 0, 1, 1, 0, 1 }, new int[] { max[12], max[28], max[44], min[12], min[28] });
    }

    [Fact]
    public void CollectPeaksFillsUpToTheLimit() {
        byte* detector = Zeroed(72);
        *(int*)(detector + 4) = 10;
        *(int*)(detector + 12) = 10;
        byte* cells = Grid(detector + 56, 2, 2);
        Peak(cells, 5, 5, 1, true);
        Peak(cells + 16, 15, 5, 2, true);
        Peak(cells + 32, 5, 12, 3, true);
        Peak(cells + 48, 15, 15, 4, true);
        Kernel.InitPeak((cpeak*)(cells + 32));
        byte* peaks = Zeroed(3 * 16);
        int count;
        Assert.True(Kernel.CollectPeaks((detective*)detector, 0, 0, 19, 14, (cpeak*)peaks, &count, 3));
        Assert.Equal(new[] { 5, 5, 1, 1, 15, 5, 2, 1 }, Ints((int*)peaks, 8));
        Assert.False(Kernel.CollectPeaks((detective*)detector, 0, 0, 19, 19, (cpeak*)peaks, &count, 2));
        Assert.Equal(2, count);
    }

    [Fact]
    public void SimulateFromWidthsShowsTheBandInTheNinetyDegreeRow() {
        CImage32i* image = Image(0, 0);
        CImage32i* space = Image(0, 0);
        CImage32i* peak = Image(0, 0);
        Assert.True(Kernel.SimulateFromWidths(null, 5, 3, 2, 64, 1f, 180, image, space, peak));
        Assert.Equal(new[] { 64, 180, 11, 5 }, new[] { Kernel.GetWidth(space), Kernel.GetHeight(space), Kernel.GetWidth(peak), Kernel.GetHeight(peak) });
        int[] band = { -640, -640, -640, 640, 640, 640, 640, 640, -640, -640, -640 };
        Assert.Equal(band, Row(peak, 2));
        Assert.Equal(band, Ints(Kernel.GetData(space) + 90 * 64 + 27, 11));
        for (int row = 0; row < 180; row++) {
            int* high = Kernel.GetData(space) + row * 64 + 30;
            int sum = high[0] + high[1] + high[2] + high[3] + high[4];
            Assert.True(row == 90 ? sum == 3200 : sum < 3200);
        }
    }

    private static double[] Round(params float[] values) {
        double[] rounded = new double[values.Length];
        for (int n = 0; n < values.Length; n++) {
            rounded[n] = System.Math.Round(values[n], 3);
        }
        return rounded;
    }

    private static void SetBorder(byte* point, float x, float y) {
        *(float*)point = x;
        *(float*)(point + 4) = y;
    }

    private static byte* Grid(byte* grid, int columns, int rows) {
        byte* cells = Zeroed(columns * rows * 16);
        *(byte**)grid = cells;
        *(int*)(grid + 8) = columns;
        *(int*)(grid + 12) = rows;
        return cells;
    }
}
