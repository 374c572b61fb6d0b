using Xunit;
using static Native;

public unsafe class RadonTests {
    [Fact]
    public void RadonPeaksMapToBandsAndLines() {
        float* band = (float*)Zeroed(48);
        Assert.True(Kernel.RadonToKikuchiBand(null, 110f, 90f, 90f, 200, 180, 100, 100, (CKikuchiBand*)band));
        Assert.Equal(new[] { 100.0, 60, 0, 60, 40, 50 }, Round(band[0], band[1], band[2], band[3], band[5], band[9]));

        byte* bands = Zeroed(256);
        SetBorder(bands + 92, 110f, 90f);
        SetBorder(bands + 108, 90f, 90f);
        SetBorder(bands + 128 + 92, 100f, 0f);
        SetBorder(bands + 128 + 108, 120f, 0f);
        byte* lineSet = Zeroed(16);
        Assert.True(Kernel.SetLines((SRT.LineSet*)lineSet, (SRT.RadonBand*)bands, 2, 100f, 180f, 50f, 50f, 50f));
        Assert.Equal(2, *(int*)(lineSet + 8));
        byte* lines = *(byte**)(lineSet + 4);
        float* first = (float*)lines;
        float* second = (float*)(lines + 100);
        Assert.Equal(new[] { 100.0, 60, 100, 40, 100 }, Round(first[0], first[1], first[16], first[17], first[8]));
        Assert.Equal(new[] { 50.0, 0, 70, 0, 60 }, Round(second[0], second[1], second[16], second[17], second[8]));
        Assert.Equal(-1, Kernel.CompareLineFitness(lines, lines + 100));
        Assert.Equal(1, Kernel.CompareLineFitness(lines + 100, lines));
        Assert.Equal(0, Kernel.CompareLineFitness(lines, lines));

        byte* context = Zeroed(56);
        *(float*)(context + 52) = 4f;
        byte* left = Zeroed(16);
        byte* right = Zeroed(16);
        Peak(left, 10, 20, 7, true);
        Peak(right, 30, 20, 8, false);
        float* borders = (float*)Zeroed(32);
        Assert.True(Kernel.GetBandBorders((SRT.Context*)context, (SRT.Peak*)left, null, (SRT.Peak*)right, 2, (SRT.BorderPoint*)borders, (SRT.BorderPoint*)(borders + 4)));
        Assert.Equal(new[] { 14.4, 20, 25.6, 20 }, Round(borders[0], borders[1], borders[4], borders[5]));
        Assert.Equal(new[] { 7, 1, 8, 0 }, new[] { *(int*)(borders + 2), *(byte*)(borders + 3), *(int*)(borders + 6), *(byte*)(borders + 7) });
        Kernel.GetBandBorders((SRT.Context*)context, (SRT.Peak*)left, null, (SRT.Peak*)right, 4, (SRT.BorderPoint*)borders, (SRT.BorderPoint*)(borders + 4));
        Assert.Equal(new[] { 10.0, 30 }, Round(borders[0], borders[4]));
    }

    [Fact]
    public void PeakSearchInASinogram() {
        byte* sinogram = Zeroed(12);
        *(int**)sinogram = Kernel.GetData(Image(3, 3, 5, 1, 7, 2, 9, 3, 4, 0, 6));
        *(int*)(sinogram + 4) = 3;
        *(int*)(sinogram + 8) = 3;
        SRT.Sinogram* s = (SRT.Sinogram*)sinogram;
        byte* peak = Zeroed(16);
        Assert.True(Kernel.FindPeak(s, 0, 3, 0, 3, true, 3, (SRT.Peak*)peak));
        Assert.Equal(new[] { 1, 2, 0, 1 }, Ints((int*)peak, 4));
        Assert.True(Kernel.FindPeak(s, 0, 3, 0, 3, false, 8, (SRT.Peak*)peak));
        Assert.Equal(new[] { 1, 1, 9, 1 }, Ints((int*)peak, 4));
        Assert.False(Kernel.FindPeak(s, 0, 3, 0, 3, false, 10, (SRT.Peak*)peak));
        Assert.False(Kernel.FindPeak(s, 3, 3, 0, 3, false, 0, (SRT.Peak*)peak));
        Assert.False(Kernel.FindPeak(s, 0, 3, 3, 3, false, 0, (SRT.Peak*)peak));

        byte* other = Zeroed(16);
        Peak(peak, 1, 1, 5, false);
        Peak(other, 2, 2, 3, false);
        Assert.True(Kernel.IsWeakerThan((SRT.Peak*)peak, (SRT.Peak*)other, 1, 1, true));
        Assert.False(Kernel.IsWeakerThan((SRT.Peak*)peak, (SRT.Peak*)other, 1, 1, false));
        Assert.False(Kernel.IsWeakerThan((SRT.Peak*)peak, (SRT.Peak*)other, 0, 1, true));

        Kernel.SetPeak((SRT.Peak*)other, (SRT.Peak*)peak);
        Assert.Equal(new[] { 1, 1, 5, 1 }, Ints((int*)other, 4));
        Kernel.CopyPeak((SRT.Peak*)other, (SRT.Peak*)peak);
        Assert.Equal(new[] { 1, 1, 5, 0 }, Ints((int*)other, 4));
        Peak(peak, 4, 5, 6, true);
        Kernel.CopyPeak((cpeak*)other, (cpeak*)peak);
        Assert.Equal(new[] { 4, 5, 6, 1 }, Ints((int*)other, 4));
        Peak(peak, 0, 0, 2, true);
        Assert.Equal(1, Kernel.ComparePeak_Max(peak, other));
        Assert.Equal(-1, Kernel.ComparePeak_Max(other, peak));
        Assert.Equal(0, Kernel.ComparePeak_Max(peak, peak));
    }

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
    public void BandListAndPeakLimits() {
        byte* bands = Zeroed(79900);
        for (int n = 0; n < 79900; n++) {
            bands[n] = 0xFF;
        }
        Kernel.InitBandList((SRT.BandList*)bands);
        Assert.Equal(new[] { 0, 0, 0, 255, 0, 0, 0, 0, 255 }, new int[] { bands[12], bands[28], bands[44], bands[13], bands[6160], bands[6176], bands[30748], bands[79892], bands[6144] });

        byte* list = Zeroed(6148);
        *(int*)(list + 6144) = 2;
        *(int*)(list + 8) = 1;
        *(int*)(list + 24) = 5;
        *(int*)(list + 40) = 2;
        *(int*)(list + 72) = 9;
        *(int*)(list + 88) = 3;
        float delta;
        Assert.True(Kernel.GetMaxFitnessDelta((SRT.BandList*)list, &delta));
        Assert.Equal(9f, delta);

        float maxW, maxH, minW;
        Kernel.GetPeakSizeLimits(140, 360, &maxW, &maxH, &minW);
        Assert.Equal(new[] { 21.25, 5.2, 5 }, Round(maxW, maxH, minW));
        Kernel.GetPeakSizeLimits(28, 180, &maxW, &maxH, &minW);
        Assert.Equal(new[] { 12.75, 2.6, 3 }, Round(maxW, maxH, minW));
        int minDX, minDY, maxDX, maxDY;
        Kernel.GetPeakDistanceLimits(140, 360, &minDX, &minDY, &maxDX, &maxDY);
        Assert.Equal(new[] { 5, 24, 21, 24 }, new[] { minDX, minDY, maxDX, maxDY });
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

    [Fact]
    public void SimulateFromRunsFollowsTheAngleStep() {
        CImage32i* image = Image(0, 0);
        CImage32i* space = Image(0, 0);
        CImage32i* peak = Image(0, 0);
        int[] lengths = { 2, 3 };
        int[] values = { 5, -1 };
        fixed (int* l = lengths, v = values) {
            Assert.True(Kernel.SimulateFromRuns(null, l, v, 2, 1, 16, 2f, 180, image, space, peak));
        }
        Assert.Equal(90, Kernel.GetHeight(space));
        int* column = Kernel.GetData(image) + 3;
        Assert.Equal(new[] { 0, 5, 5, -1, -1, -1, 0 }, new[] { column[5 * 16], column[6 * 16], column[7 * 16], column[8 * 16], column[9 * 16], column[10 * 16], column[11 * 16] });
        Assert.Equal(new[] { 80, 80, -16, -16, -16 }, Row(peak, 1));
    }

    [Fact]
    public void ReleaseRadonSpaceTwice() {
        byte* space = Zeroed(8512);
        *(void**)(space + 80) = Kernel.Allocate(16);
        *(void**)(space + 88) = Kernel.Allocate(16);
        *(void**)(space + 8320) = Kernel.Allocate(16);
        *(int*)(space + 84) = 4;
        *(int*)(space + 92) = 4;
        Assert.True(Kernel.ReleaseRadonSpace((CRadonSpace*)space));
        Assert.True(Kernel.ReleaseRadonSpace((CRadonSpace*)space));
        Assert.Equal(new int[5], new[] { *(int*)(space + 80), *(int*)(space + 84), *(int*)(space + 88), *(int*)(space + 92), *(int*)(space + 8320) });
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
