/*
 * Applies a brush-stroke blend to the canvas in three passes. Exe first copies three canvas
 * layers, starting at layer 3, into layers 9–11 of the Abstract bitmap, and raises their contrast
 * where ContrastEdge's weight table marks edges. A noise-driven loop then pairs each Abstract
 * pixel with a displaced partner and pulls the pixel with the lower max-to-min channel ratio
 * toward the other. The detail pass samples that result bilinearly at noise-jittered positions
 * into canvas bytes 0–2. A last pass pulls each interior canvas pixel toward the neighbour with
 * the highest ratio. The two FractalNoise fields are shared state, set up again before each pass
 * that uses them.
 */
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Table;

namespace BRANENO.Vp.Blot
{
    /**
    <summary>筆触</summary>
    <atgment>

    ### 機能

    - 筆触ブレンドを行います。

    ### 特記事項

    なし

    </atgment>
    */

    public class VpBlot
    {
        /// <summary>
        /// Horizontal displacement field; NoiseY gives the vertical one. Both are reconfigured by
        /// Setup and regenerated by New inside Exe, so they hold per-call state that concurrent Exe
        /// calls on one instance would share.
        /// </summary>
        private FractalNoise NoiseX = new FractalNoise();
        private FractalNoise NoiseY = new FractalNoise();

        /// <summary>
        /// Offset added to ImageID when seeding the noise, so seeds depend only on the image id and
        /// the pass or loop index.
        /// </summary>
        private const int RandomMagic = 31;

        /// <summary>
        /// 筆触
        /// </summary>
        /// <param name="param"></param>
        public unsafe void Exe(VpBlotParam param)
        {
            // ##### キャンバスの縮小・エッジ抽出

            param.Common.Abstract.CopyNearest(
                src: param.Common.Canvas,
                numLayer: 3,
                indexLayerSrc: 3,
                indexLayerDst: 9);

            // Works on the Abstract copy: byte 5 of each pixel selects the edge weight, and bytes
            // 9–11 are pushed toward the contrast table, so the stroke pass below already sees the
            // boosted colours.
            ContrastEdge(
                param.Common.Abstract,
                9, 5,
                param.TblEdgeWight, param.TblEdgeContrast);

            // AbstFrac is treated as a percentage, so a value of 50 becomes 0.5; both axes use the
            // same setting.
            NoiseX.Setup(param.AbstFrac * 0.01, 255);
            NoiseY.Setup(param.AbstFrac * 0.01, 255);

            // Strokes are computed on the Abstract bitmap and only reach the canvas in the detail
            // pass.
            var src = param.Common.Abstract;
            var dst = param.Common.Canvas;

            var srcSizeX = src.SizeX;
            var srcSizeY = src.SizeY;
            var srcSizeL = src.SizeL;
            var srcSizeP = src.SizeP;

            // The stroke loop count may be reduced below when AbstLength is short.
            var loop = param.NumberOfLoops;
            // Refresh sets how many loop iterations reuse one noise pair; Max keeps it at least 1,
            // so the modulo below never divides by zero.
            var frac = CoreMath.Max(1, param.Refresh);
            var nx = param.AbstLength;

            // Short lengths are traded for fewer loops. Example: AbstLength 128 with 10 loops
            // gives loop = max(1, 10*128/256) = 5 and nx = 256, so nx is at least 256 before the
            // +128 below.
            if (nx < 256)
            {
                loop = CoreMath.Max(1, loop * nx / 256);
                nx = 256;
            }

            // nx converts noise to a pixel offset through dx = nx*(noise-128)/32768. With nx = 384
            // a noise value of 255 gives 384*127/32768 = 1; with AbstLength 1000 (nx = 1128) the
            // same noise gives 4.
            nx += 128;

            // ##### 筆払い

            for (var l1 = 0; l1 < loop; l1++)
            {
                // ##### ランダムウィンドウ

                if (l1 % frac == 0)
                {
                    // Fresh noise every frac iterations; the seeds advance with l1 and the Y seed
                    // is one higher than the X seed, so the two axes never share a seed within a
                    // loop.
                    NoiseX.New(
                        xSize: srcSizeX,
                        ySize: srcSizeY,
                        tile: false,
                        seed: (uint)(param.Common.ImageID + RandomMagic + l1));

                    NoiseY.New(
                        xSize: srcSizeX,
                        ySize: srcSizeY,
                        tile: false,
                        seed: (uint)(param.Common.ImageID + RandomMagic + l1 + 1));
                }

                // ##### 描画

                fixed (byte* p0 = &src.Bitmap[0])
                {
                    // Pixels are updated in place while scanning, so a pixel already changed, as
                    // the current pixel or as a partner, is read again later in the same sweep.
                    for (var y1 = 0; y1 < srcSizeY; y1++)
                    {
                        // p1 steps by SizeP bytes across the row; the offsets 5, 7 and 9–11 used
                        // below are layers of the same pixel.
                        var p1 = p0 + src.GetIndex(0, y1, 0);

                        for (var x1 = 0; x1 < srcSizeX; x1++)
                        {
                            // Stroke strength of this pixel: focus table on byte 7 minus edge
                            // table on byte 5. Both tables hold bytes, so the value lies in
                            // -255..255, and zero or less starts no stroke.
                            var work = param.TblAbstFocus.Tbl[p1[7]] - param.TblAbstEdge.Tbl[p1[5]];

                            if (work > 0)
                            {
                                // Integer division truncates toward zero, so noise close to 128
                                // gives a zero offset and the pixel is skipped by the check below.
                                var dx = nx * (NoiseX.Get(x1, y1) - 128) / (256 * 128);
                                var dy = nx * (NoiseY.Get(x1, y1) - 128) / (256 * 128);

                                if (dx != 0 || dy != 0)
                                {
                                    var x2 = x1 + dx;
                                    var y2 = y1 + dy;

                                    // Partners outside the Abstract bitmap are ignored rather than
                                    // clamped.
                                    if (x2 >= 0 && y2 >= 0 && x2 < srcSizeX && y2 < srcSizeY)
                                    {
                                        var p2 = p1 + dy * srcSizeL + dx * srcSizeP; // 後方ピクセルのポインタ

                                        // Strength becomes the smaller of the two pixels' values
                                        // plus one, so work > 1 below needs both values to be
                                        // positive, and work never exceeds 256. Example: 40 and 10
                                        // give 11.
                                        work = CoreMath.Min(
                                            work,
                                            param.TblAbstFocus.Tbl[p2[7]] - param.TblAbstEdge.Tbl[p2[5]]) + 1;

                                        if (work > 1)
                                        {
                                            int max;
                                            int min;

                                            // Three-way maximum and minimum of bytes 9–11: when
                                            // byte 11 exceeds byte 10 the maximum lies among 9 and
                                            // 11 and the minimum among 9 and 10, otherwise the
                                            // other way round.
                                            if ((p1[11] > p1[10]))
                                            {
                                                if (p1[9] > p1[11])
                                                {
                                                    max = p1[9];
                                                }
                                                else
                                                {
                                                    max = p1[11];
                                                }

                                                if (p1[9] < p1[10] == true)
                                                {
                                                    min = p1[9];
                                                }
                                                else
                                                {
                                                    min = p1[10];
                                                }
                                            }
                                            else
                                            {
                                                if (p1[9] > p1[10])
                                                {
                                                    max = p1[9];
                                                }
                                                else
                                                {
                                                    max = p1[10];
                                                }

                                                if (p1[9] < p1[11])
                                                {
                                                    min = p1[9];
                                                }
                                                else
                                                {
                                                    min = p1[11];
                                                }
                                            }

                                            // Max-to-min ratio in sixteenths; the +16 keeps the
                                            // divisor positive. Example: max 200 and min 40 give
                                            // 3200/56 = 57, while grey 100,100,100 gives 1600/116
                                            // = 13.
                                            var fluxCur = 16 * max / (min + 16);

                                            if ((p2[11] > p2[10]) == true)
                                            {
                                                if (p2[9] > p2[11])
                                                {
                                                    max = p2[9];
                                                }
                                                else
                                                {
                                                    max = p2[11];
                                                }

                                                if (p2[9] < p2[10])
                                                {
                                                    min = p2[9];
                                                }
                                                else
                                                {
                                                    min = p2[10];
                                                }
                                            }
                                            else
                                            {
                                                if (p2[9] > p2[10])
                                                {
                                                    max = p2[9];
                                                }
                                                else
                                                {
                                                    max = p2[10];
                                                }

                                                if ((p2[9] < p2[11]) == true)
                                                {
                                                    min = p2[9];
                                                }
                                                else
                                                {
                                                    min = p2[11];
                                                }
                                            }

                                            var fluxNext = 16 * max / (min + 16);

                                            // The pixel with the lower or equal ratio moves toward
                                            // the other by work/256; on a tie the current pixel
                                            // moves. Example: work 129 takes a channel from 100
                                            // toward 200 to 100 + 100*129/256 = 150.
                                            if (fluxCur <= fluxNext)
                                            {
                                                p1[9] = (byte)(p1[9] + (p2[9] - p1[9]) * work / 256);
                                                p1[10] = (byte)(p1[10] + (p2[10] - p1[10]) * work / 256);
                                                p1[11] = (byte)(p1[11] + (p2[11] - p1[11]) * work / 256);
                                            }
                                            else
                                            {
                                                p2[9] = (byte)(p2[9] + (p1[9] - p2[9]) * work / 256);
                                                p2[10] = (byte)(p2[10] + (p1[10] - p2[10]) * work / 256);
                                                p2[11] = (byte)(p2[11] + (p1[11] - p2[11]) * work / 256);
                                            }
                                        }
                                    }
                                }
                            }

                            p1 += srcSizeP;
                        }
                    }
                }

                // Cancellation is checked once per loop, after a whole sweep.
                param.Common.CancelToken.ThrowIfCancellationRequested();
            }

            // ##### ディテール

            NoiseX.Setup(param.DetailFrac * 0.01, 255);
            // Detail noise frequency comes from DetailFrac, scaled by 0.01 like AbstFrac.
            NoiseY.Setup(param.DetailFrac * 0.01, 255);

            // Detail noise is a tiled 256x256 field read at (x & 255, y & 255), so it repeats
            // every 256 canvas pixels; its seeds use the fixed offsets 2 and 3.
            NoiseX.New(256, 256, true, param.Common.ImageID + RandomMagic + 2);
            NoiseY.New(256, 256, true, param.Common.ImageID + RandomMagic + 3);

            var dstSizeX = dst.SizeX;
            var dstSizeY = dst.SizeY;
            // Limits for positions held in 1/256-pixel units; clamping to 256*size-1 keeps the
            // integer part inside the canvas.
            var xLim = 256 * dstSizeX - 1;
            var yLim = 256 * dstSizeY - 1;
            var detailL = param.DetailLength;

            fixed (byte* p0 = &dst.Bitmap[0])
            fixed (byte* p1 = &src.Bitmap[0])
            {
                for (var y = 0; y < dstSizeY; y++)
                {
                    var p2 = p0 + dst.GetIndex(0, y, 0);

                    for (var x = 0; x < dstSizeX; x++)
                    {
                        // Nearest Abstract pixel for this canvas pixel, used here only to look up
                        // the apply weight from byte 7.
                        var sx = srcSizeX * x / dstSizeX;
                        var sy = srcSizeY * y / dstSizeY;

                        var p3 = p1 + src.GetIndex(sx, sy, 0);
                        // The +1 makes a table value of 0 fail work > 1 and leave the pixel as it
                        // is, while 255 gives a full 256/256 blend.
                        var work = param.TblAbstApply.Tbl[p3[7]] + 1;

                        if (work > 1)
                        {
                            var tileX = x & 255;
                            var tileY = y & 255;

                            // Jitter moves by whole canvas pixels, up to DetailLength either way,
                            // before the scale by 256. Example: DetailLength 8 and noise 192 move
                            // x by 8*64/128 = 4.
                            var ax = 256 * (x + detailL * (NoiseX.Get(tileX, tileY) - 128) / 128);
                            var ay = 256 * (y + detailL * (NoiseY.Get(tileX, tileY) - 128) / 128);

                            ax = CoreMath.MinMax(ax, 0, xLim);
                            ay = CoreMath.MinMax(ay, 0, yLim);

                            // Canvas position becomes an Abstract position in 1/256 units; the low
                            // byte is the vertical bilinear fraction and the rest is the row.
                            sy = srcSizeY * ay / dstSizeY;
                            var oy = sy & 255;

                            sy /= 256;

                            // The last row has no row below, so sampling moves up one row with
                            // full weight on the next; this needs at least two Abstract rows, and
                            // the same holds for columns.
                            if (sy >= (srcSizeY - 1))
                            {
                                sy = srcSizeY - 2;
                                oy = 256;
                            }

                            // Example: srcSizeX 100, dstSizeX 400 and ax 3584 give 896, that is
                            // column 3 with fraction 128, halfway to column 4.
                            sx = srcSizeX * ax / dstSizeX;
                            var ox = sx & 255;

                            sx /= 256;

                            if (sx >= (srcSizeX - 1))
                            {
                                sx = srcSizeX - 2;
                                ox = 256;
                            }

                            var p4 = p1 + src.GetIndex(sx, sy, 0);

                            // Bilinear sample of bytes 9–11: first along x on this row (c) and on
                            // the next row (n), then between the two rows by oy.
                            int c0 = p4[9];
                            int c1 = p4[10];
                            int c2 = p4[11];

                            int n0 = (p4 + srcSizeL)[9];
                            int n1 = (p4 + srcSizeL)[10];
                            int n2 = (p4 + srcSizeL)[11];

                            c0 += ((p4 + srcSizeP)[9] - c0) * ox / 256;
                            c1 += ((p4 + srcSizeP)[10] - c1) * ox / 256;
                            c2 += ((p4 + srcSizeP)[11] - c2) * ox / 256;

                            n0 += ((p4 + srcSizeL + srcSizeP)[9] - n0) * ox / 256;
                            n1 += ((p4 + srcSizeL + srcSizeP)[10] - n1) * ox / 256;
                            n2 += ((p4 + srcSizeL + srcSizeP)[11] - n2) * ox / 256;

                            c0 += (n0 - c0) * oy / 256;
                            c1 += (n1 - c1) * oy / 256;
                            c2 += (n2 - c2) * oy / 256;

                            // Canvas bytes 0–2 move toward the sample by work/256; work is at most
                            // 256, so the result stays between the old value and the sample.
                            p2[0] = (byte)(p2[0] + (c0 - p2[0]) * work / 256);
                            p2[1] = (byte)(p2[1] + (c1 - p2[1]) * work / 256);
                            p2[2] = (byte)(p2[2] + (c2 - p2[2]) * work / 256);
                        }

                        p2 += dst.SizeP;
                    }
                }
            }

            param.Common.CancelToken.ThrowIfCancellationRequested();

            // 流向

            var neighborOffset = stackalloc int[4];

            // Right, down, left and up neighbours as byte offsets; the loops below skip the outer
            // border, so all four stay inside the canvas.
            neighborOffset[0] = dst.SizeP;
            neighborOffset[1] = dst.SizeL;
            neighborOffset[2] = -dst.SizeP;
            neighborOffset[3] = -dst.SizeL;

            unsafe
            {
                fixed (byte* p0 = &dst.Bitmap[0])
                fixed (byte* p1 = &src.Bitmap[0])
                {
                    for (var y = 1; y < dstSizeY - 1; y++)
                    {
                        var sy = srcSizeY * y / dstSizeY;
                        var p2 = p0 + dst.GetIndex(1, y, 0);

                        for (var x = 1; x < dstSizeX - 1; x++)
                        {
                            var sx = srcSizeX * x / dstSizeX;
                            var p3 = p1 + src.GetIndex(sx, sy, 0);

                            // Per-pixel strength from the Real tables, read on the nearest
                            // Abstract pixel; with the +1, a difference of zero or less changes
                            // nothing.
                            var work = param.TblRealFocus.Tbl[p3[7]] - param.TblRealEdge.Tbl[p3[5]] + 1;

                            if (work > 1)
                            {
                                byte cr = p2[0];
                                byte cg = p2[1];
                                byte cb = p2[2];

                                int cmax;
                                int cmin;

                                if ((cb > cg) == true)
                                {
                                    if (cr > cb)
                                    {
                                        cmax = cr;
                                    }
                                    else
                                    {
                                        cmax = cb;
                                    }

                                    if (cr < cg == true)
                                    {
                                        cmin = cr;
                                    }
                                    else
                                    {
                                        cmin = cg;
                                    }
                                }
                                else
                                {
                                    if (cr > cg)
                                    {
                                        cmax = cr;
                                    }
                                    else
                                    {
                                        cmax = cg;
                                    }

                                    if (cr < cb == true)
                                    {
                                        cmin = cr;
                                    }
                                    else
                                    {
                                        cmin = cb;
                                    }
                                }

                                // Same max-to-min ratio as the stroke pass, here on the canvas
                                // colour itself.
                                var fluxCur = 16 * cmax / (cmin + 16);

                                // Starts at 0 and is replaced only on a strict >, so ties go to
                                // the first neighbour in right, down, left, up order.
                                int fluxNext = 0;

                                int nr = cr;
                                int ng = cg;
                                int nb = cb;

                                for (var i = 0; i < 4; i++)
                                {
                                    var rr = p2[neighborOffset[i] + 0];
                                    var rg = p2[neighborOffset[i] + 1];
                                    var rb = p2[neighborOffset[i] + 2];

                                    if ((rb > rg) == true)
                                    {
                                        if (rr > rb)
                                        {
                                            cmax = rr;
                                        }
                                        else
                                        {
                                            cmax = rb;
                                        }

                                        if (rr < rg == true)
                                        {
                                            cmin = rr;
                                        }
                                        else
                                        {
                                            cmin = rg;
                                        }
                                    }
                                    else
                                    {
                                        if (rr > rg)
                                        {
                                            cmax = rr;
                                        }
                                        else
                                        {
                                            cmax = rg;
                                        }

                                        if (rr < rb == true)
                                        {
                                            cmin = rr;
                                        }
                                        else
                                        {
                                            cmin = rb;
                                        }
                                    }

                                    var flux = 16 * cmax / (cmin + 16);

                                    if (flux > fluxNext)
                                    {
                                        fluxNext = flux;

                                        nr = rr;
                                        ng = rg;
                                        nb = rb;
                                    }
                                }

                                // Only a neighbour with a higher ratio pulls the pixel. Left and
                                // upper neighbours were already updated in this scan; right and
                                // lower ones were not.
                                if (fluxNext > fluxCur)
                                {
                                    p2[0] = (byte)(cr + (nr - cr) * work / 256);
                                    p2[1] = (byte)(cg + (ng - cg) * work / 256);
                                    p2[2] = (byte)(cb + (nb - cb) * work / 256);
                                }
                            }

                            p2 += dst.SizeP;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blends three consecutive layers from indexRgb toward tblContrast's value for each,
        /// weighted by tblEdgeWight looked up on the layer at indexEdge; changes are made in place.
        /// Example: value 100, contrast entry 140 and weight 128 give 100 + 40*128/256 = 120.
        /// Pixels with weight 0 are left unchanged.
        /// </summary>
        private void ContrastEdge(
            CoreBitmapLayer canvas, //イメージ
            int indexRgb,
            int indexEdge,
            CoreTable tblEdgeWight, //微弱線TBL
            CoreTable tblContrast)
        {
            int i;
            int j;
            int y;
            int u;
            int t;
            int a;

            unsafe
            {
                fixed (byte* p0 = &canvas.Bitmap[0])
                {
                    for (j = 0; j < canvas.SizeY; j++)
                    {
                        var p1 = p0 + canvas.GetIndex(0, j, 0);

                        for (i = 0; i < canvas.SizeX; i++)
                        {
                            a = tblEdgeWight.Tbl[p1[indexEdge]];

                            if (a > 0)
                            {
                                y = p1[indexRgb];
                                u = (p1 + indexRgb)[1];
                                t = (p1 + indexRgb)[2];

                                y += (tblContrast.Tbl[y] - y) * a / 256;
                                u += (tblContrast.Tbl[u] - u) * a / 256;
                                t += (tblContrast.Tbl[t] - t) * a / 256;

                                p1[indexRgb] = (byte)y;
                                (p1 + indexRgb)[1] = (byte)u;
                                (p1 + indexRgb)[2] = (byte)t;
                            }

                            p1 += canvas.SizeP;
                        }
                    }
                }
            }
        }
    }
}
