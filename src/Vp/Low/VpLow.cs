/*
 * Reduces an image to palette codes and then cleans up the code map. Exe builds a palette from the
 * Abstract layer and writes each pixel's code into channel 6 of the Canvas. If a palette table is
 * set, it lowers the number of distinct codes per pixel according to the table value read from
 * channel 9. It then runs the majority filter and the symmetric filter over channel 6, and finally
 * passes the code map to Abstract.CopyNearest. LevelPalette and WorkHist are instance fields that
 * TransLevelPalette overwrites on every call.
 */
using BRANENO.Lib.MathEx;
using static BRANENO.Lib.MathEx.CoreMath;

namespace BRANENO.Vp.Low
{
    /// <summary>
    /// Settings for one Exe run; Common supplies the Canvas and Abstract layers, the cancellation
    /// token and the shared file and palette data.
    /// </summary>
    public class VpLowParam
    {
        public Vp.Base.VpCommonParam Common;
        /// <summary>
        /// Minimum number of colours TransLevelPalette keeps where the table value is lowest; it is
        /// clamped to 2..NumberOfColor.
        /// </summary>
        public int MinPalette;
        /// <summary>
        /// Upper palette size; Exe clamps it to 2..15 (MAX_COLOR - 1) before calling Palette.Setup.
        /// </summary>
        public int MaxPalette;
        /// <summary>
        /// Bit flags tested against the OPTION_ constants.
        /// </summary>
        public int Option;
        /// <summary>
        /// Number of majority-filter iterations; 0 or less skips Major.
        /// </summary>
        public int FilterMajor;
        /// <summary>
        /// Number of symmetric-filter iterations, each made of a forward and a backward pass; 0 or
        /// less skips Symmetric.
        /// </summary>
        public int FilterSymmetric;
        /// <summary>
        /// Passed to Palette.Setup; the separate local clusterMinD in Exe goes to MakeCode instead.
        /// </summary>
        public int ClusterMinD;
        /// <summary>
        /// Table indexed by channel 9 that picks each pixel's colour level; it is ignored when
        /// invalid or flat.
        /// </summary>
        public Lib.Table.CoreTable TblPalette;
        /// <summary>
        /// Indexed by channel 9 to scale, per pixel, how many filter iterations apply; when
        /// invalid, every pixel gets all iterations. Symmetric and Major pin Tbl[0] even then, so
        /// Tbl needs at least one element.
        /// </summary>
        public Lib.Table.CoreTable TblFilter;
    }

    public class VpLow
    {
        /// <summary>
        /// Size of both dimensions of LevelPalette and of WorkHist, so palette and colour counts
        /// must not exceed 16.
        /// </summary>
        private const int MAX_COLOR = 16;

        private const int OPTION_MASK = 1;
        /// <summary>
        /// FIXPALETTE is forwarded to Palette.Setup; INPUT_DST copies the canvas into Abstract
        /// first and switches MakeCode to finer settings.
        /// </summary>
        private const int OPTION_FIXPALETTE = 2;
        private const int OPTION_INPUT_DST = 4;

        public Lib.Palette.CorePalette Palette = new Lib.Palette.CorePalette();
        /// <summary>
        /// LevelPalette[level, code] gives the code a pixel takes at that level; the top row is the
        /// identity, and each lower row merges one more pair, so row r keeps r + 2 colours.
        /// </summary>
        private byte[,] LevelPalette = new byte[MAX_COLOR, 16];
        /// <summary>
        /// Pixel counts per palette entry during merging; a merged-away entry drops to 0 and its
        /// count moves to the entry that survives.
        /// </summary>
        private int[] WorkHist = new int[MAX_COLOR];

        public void Exe(VpLowParam param)
        {
            int maxPalette;
            int clusterMinD;
            int cellX;
            int cellC;

            bool fixPalette = false;

            // Keeps at least two colours and leaves room in the 16-slot work arrays; for example,
            // MaxPalette 40 becomes 15.
            maxPalette = MinMax(param.MaxPalette, 2, MAX_COLOR - 1);
            clusterMinD = 5;
            cellX = 4;
            cellC = 3;

            if ((param.Option & VpLow.OPTION_FIXPALETTE) != 0) {
                fixPalette = true;
            }

            // Codes the canvas itself: the canvas is copied into Abstract, and MakeCode gets
            // cluster distance 2 and cell sizes 1 and 0 instead of 5, 4 and 3.
            if ((param.Option & VpLow.OPTION_INPUT_DST) != 0) {
                param.Common.Abstract.Copy(param.Common.Canvas, 3, 0, null, 0, null, null);
                clusterMinD = 2;
                cellX = 1;
                cellC = 0;
            }

            // The palette is built from Abstract, so the INPUT_DST copy has to come before this
            // call.
            Palette.Setup(param.Common.Abstract, maxPalette, 2, 1, 0, 2, param.ClusterMinD, 20, 2, 2, fixPalette);
            // Cancellation is checked between stages, so each long pass below starts only when no
            // cancel was requested; ThrowIfCancellationRequested raises
            // OperationCanceledException.
            if (param.Common.CancelToken.IsCancellationRequested) { param.Common.CancelToken.ThrowIfCancellationRequested(); }

            // Writes each pixel's palette code into canvas channel 6, which every later step reads
            // and rewrites.
            Palette.MakeCode(param.Common.Canvas, 6, clusterMinD, cellX, cellC, -1);
            Palette.MakeBackCode(param.Common.Canvas, 6);

            if (param.TblPalette.IsValid && !param.TblPalette.IsFlat) {
                TransLevelPalette(param.Common.Canvas, 6, 9, param.MinPalette, param.TblPalette);
            }

            if (param.Common.CancelToken.IsCancellationRequested) { param.Common.CancelToken.ThrowIfCancellationRequested(); }
            // Majority filtering runs before the symmetric filter, so Symmetric works on the
            // already smoothed codes.
            if (param.FilterMajor > 0) {
                Major(param);
            }

            if (param.Common.CancelToken.IsCancellationRequested) { param.Common.CancelToken.ThrowIfCancellationRequested(); }
            if (param.FilterSymmetric > 0) {
                Symmetric(param);
            }

            // Runs last, after every pass has rewritten channel 6, handing Abstract.CopyNearest
            // the canvas and channel 6.
            param.Common.Abstract.CopyNearest(param.Common.Canvas, 1, 3, null, 6, null, null);
        }

        /// <summary>
        /// Lets the table value in layerFocus choose, per pixel, how many palette colours survive.
        /// Codes are first merged pairwise into successive LevelPalette rows, and then each pixel's
        /// code in layerCode is replaced by its entry in the chosen row.
        /// </summary>
        public unsafe void TransLevelPalette(Lib.Bitmap.CoreBitmapLayer bitmap, int layerCode, int layerFocus, int minPal, Lib.Table.CoreTable tblPalette)
        {
            int c;
            // Index of the top row; with NumberOfColor 8, rows 0..6 exist and row r keeps r + 2
            // colours.
            int layerDefine = Palette.NumberOfColor - 2;
            // Lowest row any pixel may use; for example, minPal 3 gives row 1.
            int layerLevel = MinMax(minPal, 2, Palette.NumberOfColor) - 2;

            // Seeds the top row as the identity map and the working counts from the palette
            // histogram.
            for (int i = 0; i < Palette.NumberOfPalette; i++) {
                WorkHist[i] = Palette.Histgram[i];
                LevelPalette[layerDefine, i] = (byte)i;
            }

            // Each loop fills the next lower row from the row above and then merges its closest
            // live pair, so row layerDefine - loop carries loop merges.
            for (int loop = 1; loop <= layerDefine; loop++) {
                for (int i = 0; i < Palette.NumberOfPalette; i++) {
                    LevelPalette[layerDefine - loop, i] = LevelPalette[layerDefine - loop + 1, i];
                }

                // Only pairs closer than 256 can be chosen, and because the test is strict, the
                // first pair found wins a tie.
                int minDistance = 256;
                int removePaletteFirst = 0;
                int removePaletteSecond = 0;
                int removeCodeA = 0, removeCodeB = 0;
                // Only entries that still hold pixels are compared, using the distance between the
                // codes they currently map to.
                for (int i = 0; i < Palette.NumberOfColor; i++) {
                    if (WorkHist[i] > 0) {
                        int codeA = LevelPalette[layerDefine - loop, i];
                        for (int k = i + 1; k < Palette.NumberOfColor; k++) {
                            if (WorkHist[k] > 0) {
                                int codeB = LevelPalette[layerDefine - loop, k];
                                c = Palette.GetDistance(codeA, codeB);
                                if (c < minDistance) {
                                    minDistance = c;
                                    removePaletteFirst = i;
                                    removePaletteSecond = k;
                                    removeCodeA = codeA;
                                    removeCodeB = codeB;
                                }
                            }
                        }
                    }
                }
                // The entry with more pixels survives: its code takes over and absorbs the other
                // entry's count.
                if (WorkHist[removePaletteFirst] < WorkHist[removePaletteSecond]) {
                    CoreMath.Swap(ref removeCodeA, ref removeCodeB);
                    CoreMath.Swap(ref removePaletteFirst, ref removePaletteSecond);
                }
                // Every entry currently mapped to the losing code is redirected, including entries
                // merged into it in earlier rows.
                for (int i = 0; i < Palette.NumberOfColor; i++) {
                    if (LevelPalette[layerDefine - loop, i] == (byte)removeCodeB) {
                        LevelPalette[layerDefine - loop, i] = (byte)removeCodeA;
                        WorkHist[removePaletteFirst] += WorkHist[i];
                        WorkHist[i] = 0;
                    }
                }
            }

            fixed (byte* pBitmap = &bitmap.Bitmap[0]) {
                for (int y = 0; y < bitmap.SizeY; y++) {
                    byte* p1 = pBitmap + bitmap.GetIndex(0, y, 0);
                    for (int x = 0; x < bitmap.SizeX; x++) {
                        int a = (int)p1[layerCode];
                        int b = (int)p1[layerFocus];
                        // The level grows with the table value. With layerDefine 6 and layerLevel
                        // 1, a value of 255 gives 1 + 5 * 256 / 256 = 6 (the full palette), and a
                        // value of 0 gives 1 + 5 / 256 = 1 (three colours).
                        c = layerLevel + ((layerDefine - layerLevel) * (tblPalette.Tbl[b] + 1) / 256);
                        // The code in layerCode must be below 16, the column count of
                        // LevelPalette.
                        p1[layerCode] = LevelPalette[c, a];
                        p1 += bitmap.SizeP;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each inner pixel's code with the value of the first of twelve neighbour pairs
        /// that agree, or keeps the code when no pair agrees. Each iteration runs a forward pass
        /// from channel 6 into channel 10, then a backward pass from 10 back into 6, so within a
        /// pass every read comes from the channel not being written.
        /// </summary>
        public unsafe void Symmetric(VpLowParam param)
        {
            Lib.Bitmap.CoreBitmapLayer pCanvas = param.Common.Canvas;
            // the border keeps its codes; the backward pass reads them from the work channel too
            pCanvas.CopyChannel(10, 6);
            fixed (byte* pBitmap = &pCanvas.Bitmap[0], pTbl = &param.TblFilter.Tbl[0]) {
                bool isFilter = param.TblFilter.IsValid;
                int max = param.FilterSymmetric;
                int a, layer2, layer3, layer4, layer6, layer8, layer9, layer10, layer12;
                for (int b = 0; b < max; b++) {
                    // Offsets from the pixel into channel 6: SizeP steps one pixel and SizeL one
                    // line. So layer2 is right, layer8 left, layer4 below and layer10 above, while
                    // layer3, layer6, layer9 and layer12 are the lower-right, lower-left,
                    // upper-left and upper-right corners.
                    a = 6;
                    layer2 = pCanvas.SizeP + 6;
                    layer3 = pCanvas.SizeL + pCanvas.SizeP + 6;
                    layer4 = pCanvas.SizeL + 6;
                    layer6 = pCanvas.SizeL - pCanvas.SizeP + 6;
                    layer8 = -pCanvas.SizeP + 6;
                    layer9 = -pCanvas.SizeL - pCanvas.SizeP + 6;
                    layer10 = -pCanvas.SizeL + 6;
                    layer12 = -pCanvas.SizeL + pCanvas.SizeP + 6;
                    // The outer rows and columns are skipped, so every neighbour offset stays
                    // inside the bitmap.
                    for (int y = 1; y < pCanvas.SizeY - 1; y++) {
                        byte* p1 = pBitmap + pCanvas.GetIndex(1, y, 0);
                        for (int x = 1; x < pCanvas.SizeX - 1; x++) {
                            // Once b passes this pixel's share of the iterations, the code is only
                            // carried over. For example, max 4 with table value 128 gives 4 * 128
                            // / 256 = 2, so b = 0..2 filter and b = 3 copies; a table value of 0
                            // still filters at b = 0.
                            if (isFilter && b > (max * pTbl[p1[9]] / 256)) {
                                p1[10] = p1[a];
                            }
                            else {
                                // Pairs are tried in a fixed order: left/right, above/below, the
                                // two diagonals, then each corner against the two sides away from
                                // it. The first equal pair sets the code.
                                byte s2 = p1[layer8];
                                byte s8 = p1[layer2];
                                if (s2 != s8) {
                                    s2 = p1[layer10];
                                    s8 = p1[layer4];
                                    if (s2 != s8) {
                                        s2 = p1[layer9];
                                        s8 = p1[layer3];
                                        if (s2 != s8) {
                                            s2 = p1[layer12];
                                            s8 = p1[layer6];
                                            if (s2 != s8) {
                                                s2 = p1[layer9];
                                                s8 = p1[layer2];
                                                if (s2 != s8) {
                                                    s2 = p1[layer9];
                                                    s8 = p1[layer4];
                                                    if (s2 != s8) {
                                                        s2 = p1[layer12];
                                                        s8 = p1[layer8];
                                                        if (s2 != s8) {
                                                            s2 = p1[layer12];
                                                            s8 = p1[layer4];
                                                            if (s2 != s8) {
                                                                s2 = p1[layer6];
                                                                s8 = p1[layer2];
                                                                if (s2 != s8) {
                                                                    s2 = p1[layer6];
                                                                    s8 = p1[layer10];
                                                                    if (s2 != s8) {
                                                                        s2 = p1[layer3];
                                                                        s8 = p1[layer8];
                                                                        if (s2 != s8) {
                                                                            s2 = p1[layer3];
                                                                            s8 = p1[layer10];
                                                                            if (s2 != s8) {
                                                                                // No pair agrees, so the pixel keeps its own code.
                                                                                s2 = p1[a];
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                p1[10] = s2;
                            }
                            p1 += pCanvas.SizeP;
                        }
                    }
                    // The second pass reads channel 10, which now holds the forward result, and
                    // writes back into channel 6, where the next iteration and Exe expect the
                    // codes.
                    a = 10;
                    layer2 = pCanvas.SizeP + 10;
                    layer3 = pCanvas.SizeL + pCanvas.SizeP + 10;
                    layer4 = pCanvas.SizeL + 10;
                    layer6 = pCanvas.SizeL - pCanvas.SizeP + 10;
                    layer8 = -pCanvas.SizeP + 10;
                    layer9 = -pCanvas.SizeL - pCanvas.SizeP + 10;
                    layer10 = -pCanvas.SizeL + 10;
                    layer12 = -pCanvas.SizeL + pCanvas.SizeP + 10;
                    // Scans from the bottom-right inner pixel to the top-left one, stepping back
                    // one pixel at a time.
                    for (int y = pCanvas.SizeY - 2; y >= 1; y--) {
                        byte* p1 = pBitmap + pCanvas.GetIndex(pCanvas.SizeX - 2, y, 0);
                        for (int x = pCanvas.SizeX - 2; x >= 1; x--) {
                            if (isFilter && b > (max * pTbl[p1[9]] / 256)) {
                                p1[6] = p1[a];
                            }
                            else {
                                byte s2 = p1[layer8];
                                byte s8 = p1[layer2];
                                if (s2 != s8) {
                                    s2 = p1[layer10];
                                    s8 = p1[layer4];
                                    if (s2 != s8) {
                                        s2 = p1[layer9];
                                        s8 = p1[layer3];
                                        if (s2 != s8) {
                                            s2 = p1[layer12];
                                            s8 = p1[layer6];
                                            if (s2 != s8) {
                                                s2 = p1[layer9];
                                                s8 = p1[layer2];
                                                if (s2 != s8) {
                                                    s2 = p1[layer9];
                                                    s8 = p1[layer4];
                                                    if (s2 != s8) {
                                                        s2 = p1[layer12];
                                                        s8 = p1[layer8];
                                                        if (s2 != s8) {
                                                            s2 = p1[layer12];
                                                            s8 = p1[layer4];
                                                            if (s2 != s8) {
                                                                s2 = p1[layer6];
                                                                s8 = p1[layer2];
                                                                if (s2 != s8) {
                                                                    s2 = p1[layer6];
                                                                    s8 = p1[layer10];
                                                                    if (s2 != s8) {
                                                                        s2 = p1[layer3];
                                                                        s8 = p1[layer8];
                                                                        if (s2 != s8) {
                                                                            s2 = p1[layer3];
                                                                            s8 = p1[layer10];
                                                                            if (s2 != s8) {
                                                                                s2 = p1[a];
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                p1[6] = s2;
                            }
                            p1 -= pCanvas.SizeP;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Majority (mode) filter over each inner pixel and its eight neighbours in channel 6,
        /// repeated FilterMajor times. It updates channel 6 in place while scanning, so a pixel
        /// already sees the new codes of its left and upper neighbours.
        /// </summary>
        public unsafe void Major(VpLowParam param)
        {
            Lib.Bitmap.CoreBitmapLayer pCanvas = param.Common.Canvas;
            bool isFilter = param.TblFilter.IsValid;
            int codeMax = Palette.NumberOfPalette;
            // dx and dy list the eight neighbours, starting to the right and going clockwise with
            // y pointing down.
            int* dx = stackalloc int[8] { 1, 1, 0, -1, -1, -1, 0, 1 };
            int* dy = stackalloc int[8] { 0, 1, 1, 1, 0, -1, -1, -1 };
            int* pos = stackalloc int[8];
            // Per-code vote counters; bytes are enough because at most nine votes are cast.
            byte* pal = stackalloc byte[256];
            for (int i = 0; i < 8; i++) {
                // Byte offset from the pixel's start to each neighbour's channel 6.
                pos[i] = (dx[i] * pCanvas.SizeP) + (dy[i] * pCanvas.SizeL) + 6;
            }
            fixed (byte* pBitmap = &pCanvas.Bitmap[0], pTbl = &param.TblFilter.Tbl[0]) {
                for (int filter = 0; filter < param.FilterMajor; filter++) {
                    for (int y = 1; y < pCanvas.SizeY - 1; y++) {
                        byte* p1 = pBitmap + pCanvas.GetIndex(1, y, 0);
                        for (int x = 1; x < pCanvas.SizeX - 1; x++) {
                            // Same per-pixel gating as Symmetric: FilterMajor 3 with table value
                            // 100 gives 3 * 100 / 256 = 1, so iterations 0 and 1 filter this
                            // pixel.
                            if (isFilter == false || filter <= param.FilterMajor * pTbl[p1[9]] / 256) {
                                // Only the first codeMax counters are cleared, so every code in
                                // channel 6 must be below NumberOfPalette.
                                for (int a = 0; a < codeMax; a++) {
                                    pal[a] = 0;
                                }
                                // The centre votes first and starts as the winner with one vote.
                                int d = (int)p1[6];
                                int m = d;
                                int b = 1;
                                pal[d]++;
                                for (int a = 0; a < 8; a++) {
                                    d = (int)p1[pos[a]];
                                    pal[d]++;
                                    // A code takes over only with a strictly higher count, so in a
                                    // tie the code that reached the count first wins. For example,
                                    // with centre A and neighbours starting B, B, A, A, B: B leads
                                    // at 2, A reaches 3, and B's later 3 does not displace A.
                                    if (pal[d] > b) {
                                        b = (int)pal[d];
                                        m = d;
                                    }
                                }
                                p1[6] = (byte)m;
                            }
                            p1 += pCanvas.SizeP;
                        }
                    }
                }
            }
        }
    }
}
