/*
 * Renders a thick polyline, a chain of points that each carry a radius, into a bitmap with
 * supersampled antialiasing. Callers fill Point through ClearPoint and AddPoint, then call Decode.
 * Decode clamps the point range and the scale and runs PreProcess, which scales the points, finds
 * each segment's two outer tangent lines and sorts segment runs into 64 horizontal bands. Decode
 * then walks every supersampled scanline and merges each nearby segment's end circles and tangents
 * into one span, which increments the Ajag column counters. After each pixel row, the counters are
 * blended into the color, alpha and focus layers.
 */
using System;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.String;
using BRANENO.Lib.Table;

namespace BRANENO.Lib.Draw
{
    /// <summary>
    /// Settings for one Decode call: the target bitmap, the byte offsets of its layers within a
    /// pixel, the inclusive point range, the supersampling factor, the color and the focus weight
    /// table.
    /// </summary>
    public unsafe class CoreDrawParam
    {
        public CoreBitmapLayer Bitmap;
        /// <summary>
        /// -1 turns off color writing; otherwise B, G and R are read and written at this offset
        /// plus 0, 1 and 2.
        /// </summary>
        public int IndexLayerRGB = -1;
        /// <summary>
        /// -1 leaves alpha untouched; otherwise the alpha byte is overwritten with the coverage,
        /// not blended.
        /// </summary>
        public int IndexLayerAlpha = -1;
        /// <summary>
        /// Offset of a byte that is looked up in TblWightFocus to scale coverage; ignored when it
        /// is -1 or the table is null or not valid.
        /// </summary>
        public int IndexLayerFocus = -1;
        /// <summary>
        /// Inclusive first and last point indices; Decode clamps both into the filled range and
        /// draws nothing unless they differ.
        /// </summary>
        public int IndexPointS;
        public int IndexPointE;
        /// <summary>
        /// Samples per pixel along each axis; Decode clamps it to 1..16.
        /// </summary>
        public int AjagScale = 1;
        public int ColorR;
        public int ColorG;
        public int ColorB;
        /// <summary>
        /// Opacity where 255 is full; Decode adds one, so 255 becomes the factor 256/256.
        /// </summary>
        public int ColorA;
        /// <summary>
        /// When false, PreProcess multiplies the coordinates and radii by the scale in place; the
        /// flag is read there but not set.
        /// </summary>
        public bool IsScaled;
        public CoreTable TblWightFocus;
    }

    public class CoreDraw
    {
        /// <summary>
        /// Stroke points, in supersampled units after PreProcess. A negative r marks a stroke end:
        /// its circle of radius |r| closes the previous segment but starts no new one. Only the
        /// first NumberOfPoint entries are valid.
        /// </summary>
        public CoreDrawPointSt[] Point = new CoreDrawPointSt[10000];

        /// <summary>
        /// Per-column coverage counters for the current pixel row, one byte per supersampled
        /// column, each capped at AjagScale and cleared as soon as the row is blended.
        /// </summary>
        private byte[] Ajag = new byte[100];
        /// <summary>
        /// Runs of consecutive segments that overlap a band vertically; OffsetBand[i] is the first
        /// run of band i and NumberOfBand[i] is how many runs it has.
        /// </summary>
        private CoreDrawBandSt[] Band = new CoreDrawBandSt[100];
        private int[] NumberOfBand = new int[64];
        private int[] OffsetBand = new int[64];

        /// <summary>
        /// Flattened triangle of circle half-widths: radius r occupies r entries starting at
        /// CircleScanIndex[r - 1].
        /// </summary>
        private int[] CircleScan = new int[100];
        private int[] CircleScanIndex = new int[100];

        private CoreDrawParam Param;

        public const int CORE_DRAW_BAND = 64;

        private int SizeX;
        private int SizeY;

        private int AjagScale;
        /// <summary>
        /// AjagScale - 1; a row or column whose low bits equal it closes a pixel. With scale 4 the
        /// mask is 3, so scanlines 3, 7 and 11 close pixel rows.
        /// </summary>
        private int AjagMask;
        /// <summary>
        /// Full coverage count for one pixel, AjagScale squared; coverage is divided by it to get a
        /// fraction.
        /// </summary>
        private int AjagTotal;
        private int AjagSizeX;
        private int AjagSizeY;

        public int NumberOfPoint;
        private int NumberOfTotalBand;
        /// <summary>
        /// Largest radius the circle table covers; larger radii are clamped to it on lookup.
        /// </summary>
        private int MaxCircleScanRadius;

        public void ClearPoint()
        {
            NumberOfPoint = 0;
        }

        /// <summary>
        /// Appends a point, thinning out points that are too close together. Returns false once
        /// more than 1,000,000 points are stored, although that point is still kept.
        /// </summary>
        public bool AddPoint(CoreDrawPointSt data, int resolution = -1)
        {
            if (NumberOfPoint >= Point.Length)
            {
                // Grows by 1000 slots so the write at index NumberOfPoint below stays in range.
                Array.Resize(ref Point, NumberOfPoint + 1000);
            }

            if (NumberOfPoint > 0)
            {
                // A stroke end directly after another stroke end adds nothing.
                if (data.r < 0 && Point[NumberOfPoint - 1].r < 0)
                {
                    return true;
                }

                if (data.x == Point[NumberOfPoint - 1].x && data.y == Point[NumberOfPoint - 1].y)
                {
                    // Same position as the last point: replace it so the newest radius wins and no
                    // zero-length segment is added.
                    Point[NumberOfPoint - 1] = data;
                    return true;
                }
            }

            // Appends when thinning is off, the list is empty, either point is a stroke end, or
            // the point moved more than resolution on an axis. With resolution 2 after (10,10),
            // the point (11,12) is dropped and (13,10) is kept.
            if (resolution < 0 ||
                NumberOfPoint <= 0 ||
                data.r < 0 ||
                (Math.Abs(data.x - Point[NumberOfPoint - 1].x) > resolution) ||
                (Math.Abs(data.y - Point[NumberOfPoint - 1].y) > resolution) ||
                Point[NumberOfPoint - 1].r < 0)
            {
                Point[NumberOfPoint] = data;
                NumberOfPoint++;
                if (NumberOfPoint > 1000000)
                {//long time
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Prepares the points in Param's range for scanning. Decode calls it after setting
        /// AjagScale and SizeY, and it relies on both.
        /// </summary>
        public void PreProcess()
        {
            int i, j, x0, y0, x1, y1, r0, r1, bandY0, bandY1, iu0, iu1, tx0, ty0, tx1, ty1, maxR = 1;
            double dx, dy, nx, ny, A, Ay, B, C, D, E, K, R0, R1, a, b, c, d, PXX, PYY;
            bool isInBand;

            for (i = Param.IndexPointS; i <= Param.IndexPointE; i++)
            {
                if (Param.IsScaled == false)
                {
                    Point[i].x = AjagScale * Point[i].x;
                    Point[i].y = AjagScale * Point[i].y;
                    // Radii keep their sign and a magnitude of at least 1, so a stroke end stays
                    // negative. With scale 4, r = 3 becomes 12 and r = -1 becomes -4.
                    if (Point[i].r >= 0)
                    {
                        Point[i].r = CoreMath.Max(1, AjagScale * Point[i].r);
                    }
                    else
                    {
                        Point[i].r = CoreMath.Min(-1, AjagScale * Point[i].r);
                    }
                }
                maxR = CoreMath.Max(maxR, Math.Abs(Point[i].r));
            }

            // Builds the half-width table up to the largest radius in the range, so lookups for
            // these points are never clamped.
            SetupCircleScan(maxR);

            // Stops one before the end because each segment start pairs with the following point.
            for (i = Param.IndexPointS; i < Param.IndexPointE; i++)
            {
                x0 = Point[i].x;
                y0 = Point[i].y;
                r0 = Point[i].r;
                if (r0 < 0)
                {
                    // Stroke ends start no segment, so all tangent points get -1, which Decode
                    // reads as no tangent.
                    Point[i].cx1 = Point[i].cy1 = Point[i].cx2 = Point[i].cy2 = Point[i].cx3 = Point[i].cy3 = Point[i].cx4 = Point[i].cy4 = -1;
                }
                else
                {
                    x1 = Point[i + 1].x;
                    y1 = Point[i + 1].y;
                    r1 = Math.Abs(Point[i + 1].r);
                    dy = y1 - y0;
                    dx = x1 - x0;
                    PXX = dx * dx;
                    PYY = dy * dy;
                    // Reset first so a tangent that fails the checks below stays absent.
                    Point[i].cx1 = Point[i].cy1 = Point[i].cx2 = Point[i].cy2 = Point[i].cx3 = Point[i].cy3 = Point[i].cx4 = Point[i].cy4 = -1;
                    // j = 0 and j = 1 flip the signs of both radii, giving the outer tangent on
                    // each side of the segment.
                    for (j = 0; j < 2; j++)
                    {
                        if (j == 0)
                        {
                            R0 = r0;
                            R1 = r1;
                        }
                        else
                        {
                            R0 = -r0;
                            R1 = -r1;
                        }
                        // With E the squared distance between centers and K = R1 - R0, the unit
                        // normal n satisfies n·(P1 - P0) = -K. D = E - K*K must be positive,
                        // otherwise one circle contains the other and there is no outer tangent. E
                        // > 0 needs distinct centers.
                        K = R1 - R0;
                        E = PXX + PYY;
                        D = E - K * K;
                        if (D > 0 && E > 0d)
                        {
                            C = Math.Sqrt(D);
                            nx = (-K * dx - dy * C) / E;
                            ny = (-K * dy + dx * C) / E;
                            // B places the line n·p + B = 0 with P0 at signed distance -R0 and P1
                            // at -R1; (A, Ay) is the point of the line nearest the origin.
                            B = -(R0 + nx * x0 + ny * y0);
                            A = -nx * B;
                            Ay = -ny * B;

                            // (a, b) runs along the line, and c and d project P0 and P1 onto it to
                            // give the tangent points. For circles of radius 2 at (0,0) and
                            // (10,0), j = 0 gives n = (0,1), B = -2 and the points (0,2) and
                            // (10,2); j = 1 gives (0,-2) and (10,-2).
                            a = ny;
                            b = -nx;
                            E = a * a + b * b;
                            c = (a * (x0 - A) + b * (y0 - Ay)) / E;
                            d = (a * (x1 - A) + b * (y1 - Ay)) / E;
                            tx0 = (int)(A + a * c);
                            ty0 = (int)(Ay + b * c);
                            tx1 = (int)(A + a * d);
                            ty1 = (int)(Ay + b * d);

                            // Keeps the tangent only when each tangent point lies inside its
                            // circle's bounding square.
                            if (Math.Abs(tx0 - x0) <= r0 && Math.Abs(ty0 - y0) <= r0 && Math.Abs(tx1 - x1) <= r1 && Math.Abs(ty1 - y1) <= r1)
                            {
                                if (j == 0)
                                {
                                    Point[i].cx1 = tx0;
                                    Point[i].cy1 = ty0;
                                    Point[i].cx2 = tx1;
                                    Point[i].cy2 = ty1;
                                }
                                else
                                {
                                    Point[i].cx3 = tx0;
                                    Point[i].cy3 = ty0;
                                    Point[i].cx4 = tx1;
                                    Point[i].cy4 = ty1;
                                }
                            }
                        }
                    }
                }
            }

            // Splits the supersampled height into 64 bands and records, for each band, runs of
            // consecutive points whose vertical extent overlaps it. Decode then tests only these
            // points on each scanline.
            NumberOfTotalBand = 0;
            for (i = 0; i < CORE_DRAW_BAND; i++)
            {
                NumberOfBand[i] = 0;
                OffsetBand[i] = NumberOfTotalBand;
                // The bounds are inclusive on both ends in the overlap test, so a point on a
                // boundary falls in both bands. With SizeY 64 and scale 4, band 2 spans rows 8 to
                // 12.
                bandY0 = AjagScale * SizeY * i / CORE_DRAW_BAND;
                bandY1 = AjagScale * SizeY * (i + 1) / CORE_DRAW_BAND;
                isInBand = false;
                for (j = Param.IndexPointS; j < Param.IndexPointE; j++)
                {
                    y0 = Point[j].y;
                    r0 = Point[j].r;
                    if (r0 >= 0)
                    {
                        y1 = Point[j + 1].y;
                        r1 = Math.Abs(Point[j + 1].r);
                        // A segment's extent covers both of its end circles; a stroke end on its
                        // own covers only its own circle.
                        iu0 = CoreMath.Min(y0 - r0, y1 - r1);
                        iu1 = CoreMath.Max(y0 + r0, y1 + r1);
                    }
                    else
                    {
                        r0 = Math.Abs(r0);
                        iu0 = y0 - r0;
                        iu1 = y0 + r0;
                    }
                    if (isInBand == false)
                    {
                        if (iu1 >= bandY0 && iu0 <= bandY1)
                        {
                            // Entering the band opens a run at j; leaving it closes the run, so
                            // one band can hold several runs.
                            NumberOfBand[i]++;
                            Band[NumberOfTotalBand].Offset = j;
                            Band[NumberOfTotalBand].NumberOfData = 1;
                            isInBand = true;
                        }
                    }
                    else
                    {
                        if (iu1 < bandY0 || iu0 > bandY1)
                        {
                            // Closes the run by moving to the next slot, which is grown ahead so
                            // the next write fits.
                            NumberOfTotalBand++;
                            if (NumberOfTotalBand >= Band.Length)
                            {
                                Array.Resize(ref Band, NumberOfTotalBand + 100);
                            }
                            isInBand = false;
                        }
                        else
                        {
                            Band[NumberOfTotalBand].NumberOfData++;
                        }
                    }
                }
                if (isInBand == true)
                {
                    // Closes a run that is still open when the range ends.
                    NumberOfTotalBand++;
                    if (NumberOfTotalBand >= Band.Length)
                    {
                        Array.Resize(ref Band, NumberOfTotalBand + 100);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the points Param selects into Param.Bitmap. Point indices are inclusive.
        /// </summary>
        public unsafe void Decode(CoreDrawParam param)
        {
            Param = param;
            SizeX = Param.Bitmap.SizeX;
            SizeY = Param.Bitmap.SizeY;

            int i, j, k, m, n, end, x, x0, y0, r0, x1, y1, r1, scanY, bitmapY, maxX, minX, lineMinX, lineMaxX, sx0, sy0, sx1, sy1, scan;
            int ColorR = Param.ColorR;
            int ColorG = Param.ColorG;
            int ColorB = Param.ColorB;
            // Adding one maps an opacity of 255 to the full factor 256 in scan * ColorA / 256.
            int ColorA = CoreMath.Min(256, Param.ColorA + 1);
            int offsetB, offsetG, offsetR, offsetA, offsetF;
            offsetR = Param.IndexLayerRGB + 2;
            offsetG = Param.IndexLayerRGB + 1;
            offsetB = Param.IndexLayerRGB;
            offsetA = Param.IndexLayerAlpha;
            offsetF = Param.IndexLayerFocus;


            if (Param.TblWightFocus == null || !Param.TblWightFocus.IsValid)
            {
                offsetF = -1;
            }

            Param.IndexPointS = CoreMath.MinMax(Param.IndexPointS, 0, NumberOfPoint - 1);
            Param.IndexPointE = CoreMath.MinMax(Param.IndexPointE, 0, NumberOfPoint - 1);

            // At least two points, meaning one segment, are needed.
            if (Param.IndexPointE - Param.IndexPointS <= 0)
            {
                return;
            }
            AjagScale = CoreMath.MinMax(Param.AjagScale, 1, 16);
            AjagMask = AjagScale - 1;
            AjagTotal = AjagScale * AjagScale;

            AjagSizeX = AjagScale * SizeX;
            AjagSizeY = AjagScale * SizeY;

            // Clears the coverage counters for the supersampled row width before the first row.
            CoreMath.InitArray(ref Ajag, (byte)0, AjagSizeX);

            PreProcess();

            // minX and maxX track the columns touched in the current pixel row; they start
            // inverted so the first span sets both.
            minX = AjagSizeX;
            maxX = 0;
            fixed (byte* p0 = &Param.Bitmap.Bitmap[0])
            {
                for (scanY = 0; scanY < AjagSizeY; scanY++)
                {
                    // Picks this scanline's band with the same division PreProcess used for the
                    // band bounds.
                    i = CORE_DRAW_BAND * scanY / AjagSizeY;
                    for (j = 0; j < NumberOfBand[i]; j++)
                    {
                        n = Band[OffsetBand[i] + j].Offset;
                        end = n + Band[OffsetBand[i] + j].NumberOfData;
                        for (k = n; k < end; k++)
                        {
                            x0 = Point[k].x;
                            y0 = Point[k].y;
                            r0 = Point[k].r;
                            // Only segment starts draw; a stroke end is reached as the partner at
                            // k + 1.
                            if (r0 >= 0)
                            {
                                x1 = Point[k + 1].x;
                                y1 = Point[k + 1].y;
                                r1 = Math.Abs(Point[k + 1].r);
                                // The scanline must lie within the combined vertical range of the
                                // two end circles.
                                if (
                                    (y0 - r0 <= scanY || y1 - r1 <= scanY) &&
                                    (y0 + r0 >= scanY || y1 + r1 >= scanY)
                                    )
                                {
                                    // Starts inverted, so a span that nothing extends stays empty
                                    // and is skipped below.
                                    lineMinX = AjagSizeX;
                                    lineMaxX = 0;
                                    if (y0 - r0 <= scanY && y0 + r0 >= scanY)
                                    {
                                        x = GetCircleScan(r0, y0 - scanY);
                                        lineMinX = CoreMath.Min(lineMinX, x0 - x);
                                        lineMaxX = CoreMath.Max(lineMaxX, x0 + x);
                                    }
                                    if (y1 - r1 <= scanY && y1 + r1 >= scanY)
                                    {
                                        x = GetCircleScan(r1, y1 - scanY);
                                        lineMinX = CoreMath.Min(lineMinX, x1 - x);
                                        lineMaxX = CoreMath.Max(lineMaxX, x1 + x);
                                    }
                                    // The segment's body lies between its two tangent lines. Where
                                    // the scanline crosses one strictly between its end rows, that
                                    // crossing extends the span, and together with the circles one
                                    // interval covers the outline.
                                    for (m = 0; m < 2; m++)
                                    {
                                        if (m == 0)
                                        {
                                            sx0 = Point[k].cx1;
                                            sy0 = Point[k].cy1;
                                            sx1 = Point[k].cx2;
                                            sy1 = Point[k].cy2;
                                        }
                                        else
                                        {
                                            sx0 = Point[k].cx3;
                                            sy0 = Point[k].cy3;
                                            sx1 = Point[k].cx4;
                                            sy1 = Point[k].cy4;
                                        }
                                        if (sx0 >= 0 && sy0 >= 0 && sx1 >= 0 && sy1 >= 0)
                                        {
                                            if ((scanY > sy0 && scanY < sy1) || (scanY > sy1 && scanY < sy0))
                                            {
                                                if (sy0 != sy1)
                                                {
                                                    if (sx0 != sx1)
                                                    {
                                                        // The line through the tangent points, evaluated at
                                                        // scanY; 64-bit products keep large coordinates from
                                                        // overflowing. From (0,0) to (10,20), scanY 10 gives
                                                        // 10*10/20 = 5.
                                                        x = (int)(((long)scanY * (sx1 - sx0) + ((long)sx0 * sy1 - (long)sx1 * sy0)) / (sy1 - sy0));
                                                    }
                                                    else
                                                    {
                                                        x = sx0;
                                                    }
                                                    lineMinX = CoreMath.Min(lineMinX, x);
                                                    lineMaxX = CoreMath.Max(lineMaxX, x);
                                                }
                                            }
                                        }
                                    }
                                    if (lineMinX <= lineMaxX)
                                    {
                                        lineMinX = CoreMath.Max(0, lineMinX);
                                        lineMaxX = CoreMath.Min(AjagSizeX - 1, lineMaxX);
                                        for (x = lineMinX; x <= lineMaxX; x++)
                                        {
                                            // Each span adds one sample to every covered column.
                                            // The cap keeps a column's total within one full
                                            // column over the AjagScale rows of a pixel, even
                                            // where segments overlap.
                                            Ajag[x] = (byte)CoreMath.Min(AjagScale, Ajag[x] + 1);
                                        }
                                        minX = CoreMath.Min(lineMinX, minX);
                                        maxX = CoreMath.Max(lineMaxX, maxX);
                                    }
                                }
                            }
                        }
                    }
                    // After the last subrow of a pixel row, or the last scanline, the counters are
                    // blended into bitmap row scanY / AjagScale.
                    if ((scanY & AjagMask) == AjagMask || scanY == AjagSizeY - 1)
                    {
                        bitmapY = scanY / AjagScale;
                        // Starts at the pixel that holds minX and moves one pixel, SizeP bytes,
                        // per group of columns.
                        byte* pY1 = p0 + Param.Bitmap.GetIndex(minX / AjagScale, bitmapY);
                        scan = 0;
                        for (x = minX; x <= maxX; x++)
                        {
                            // Sums AjagScale columns into one pixel's coverage out of AjagTotal; a
                            // group also closes at maxX, so the last pixel may be partial.
                            scan += Ajag[x];
                            if ((x & AjagMask) == AjagMask || x == maxX)
                            {
                                // With scale 4 a fully covered pixel sums to 16, and ColorA 256
                                // keeps it at 16.
                                scan = scan * ColorA / 256;
                                if (scan > 0)
                                {
                                    if (offsetF >= 0)
                                    {
                                        // The focus byte selects a table weight; a weight of 255
                                        // keeps scan unchanged and smaller weights reduce it
                                        // proportionally.
                                        scan = (int)(scan * (1 + Param.TblWightFocus.Tbl[pY1[offsetF]]) / 256);
                                    }
                                    if (offsetA >= 0)
                                    {
                                        // Coverage 8 of 16 stores 127.
                                        pY1[offsetA] = (byte)(255 * scan / AjagTotal);
                                    }
                                    if (offsetB >= 0)
                                    {
                                        // Each channel moves toward the color by the coverage
                                        // fraction: old 0, color 200, coverage 8 of 16 gives 100.
                                        pY1[offsetB] = (byte)(pY1[offsetB] + (byte)((ColorB - pY1[offsetB]) * scan / AjagTotal));
                                        pY1[offsetG] = (byte)(pY1[offsetG] + (byte)((ColorG - pY1[offsetG]) * scan / AjagTotal));
                                        pY1[offsetR] = (byte)(pY1[offsetR] + (byte)((ColorR - pY1[offsetR]) * scan / AjagTotal));
                                    }
                                    scan = 0;
                                }
                                pY1 += Param.Bitmap.SizeP;
                            }
                            // Cleared as it is read; columns outside minX..maxX were never
                            // incremented, so the whole row starts the next pixel row at zero.
                            Ajag[x] = 0;
                        }
                        minX = AjagSizeX;
                        maxX = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Stores floor(sqrt(r*r - y*y)) for y = 0..r-1 for every radius 1..maxR, back to back, so
        /// radius r starts at r(r-1)/2. It rebuilds only when maxR grows. Radius 3 sits at offset 3
        /// and holds 3, 2, 2.
        /// </summary>
        public void SetupCircleScan(int maxR)
        {
            int index, r, y;
            if (maxR > MaxCircleScanRadius)
            {
                MaxCircleScanRadius = maxR;
                if (maxR > CircleScanIndex.Length)
                {
                    Array.Resize(ref CircleScanIndex, maxR);
                }
                index = 0;
                for (r = 1; r <= maxR; r++)
                {
                    CircleScanIndex[r - 1] = index;
                    if (index + r > CircleScan.Length)
                    {
                        Array.Resize(ref CircleScan, index + r);
                    }
                    for (y = 0; y < r; y++)
                    {
                        CircleScan[index + y] = (int)(Math.Sqrt(r * r - y * y));
                    }
                    index += r;
                }
            }
        }

        /// <summary>
        /// Half-width of a circle of radius r at vertical distance y from its center; 0 when r &lt;
        /// 1 or |y| &gt;= r. Radii above the table are clamped to MaxCircleScanRadius.
        /// </summary>
        public int GetCircleScan(int r, int y)
        {
            if (r < 1)
            {
                return 0;
            }
            r = CoreMath.Min(MaxCircleScanRadius, r);
            y = Math.Abs(y);
            if (y >= r)
            {
                return 0;
            }
            y = CoreMath.Max(0, y);
            return CircleScan[CircleScanIndex[r - 1] + y];
        }
    }
}
