/*
 * Turns segmented regions of a bitmap into polygon contours and paints them back onto a canvas.
 * Encode picks a region set and marks the chosen pixels in a scratch channel. It traces their
 * outlines into Point, groups the contours into planes and the planes into up to six layers. It
 * can then rescale, offset, add noise to, smooth, and spread per-point attributes over the new
 * layer's contours. Point coordinates are in sixteenths of a pixel, and Element holds each
 * contour's start in Point, with the next entry marking its end. Decode paints a background, an
 * optional blurred shadow and the selected planes through CorePolygon, using Region and SizeR left
 * by an earlier Encode that got past its range checks.
 */
using System;
using System.Drawing;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Palette;
using BRANENO.Lib.Polygon;
using BRANENO.Lib.MathEx;
using BRANENO.Vp.Common;
using BRANENO.Vp.Region;

namespace BRANENO.Vp.Plane
{
    public class VpPlane
    {
        public const int POINT_ATR_NON = 0;
        public const int POINT_ATR_EDGE = 1;
        /// <summary>
        /// Encode stops adding layers once NumberOfLayer reaches this, and Decode tests LayerBit
        /// bits 1 to 6 for them.
        /// </summary>
        public const int MAX_LAYER = 6;
        /// <summary>
        /// Bits of the decode parameter WriteToCode: INIT also fills channel 6 with the palette's
        /// background code, and any nonzero value makes the colour pass write each plane's code.
        /// </summary>
        public const int WRITE_CODE_DRAW = 1;
        public const int WRITE_CODE_INIT = 2;
        /// <summary>
        /// Added to the image ID to seed the X noise field, and plus one for the Y field, so the
        /// two fields get different seeds that depend only on the image ID.
        /// </summary>
        public const int RandomMagic = 73;
        /// <summary>
        /// One entry per encoded layer: IndexPlane is its first plane in Plane and NumberOfPlane
        /// how many follow; Atr copies the diffusion pass count used when it was encoded.
        /// </summary>
        public VpPlaneLayerSt[] Layer = new VpPlaneLayerSt[MAX_LAYER];
        public int NumberOfLayer;
        /// <summary>
        /// Planes of all layers stored back to back, each with bounding box, mean colour, focus,
        /// code, pixel count and its slice of Element; the array grows by 1000 when full.
        /// </summary>
        public VpPlaneSt[] Plane = new VpPlaneSt[1000];
        public int NumberOfPlane;
        /// <summary>
        /// Start offset of each contour in Point. An entry is always written with the current point
        /// count after a plane's last contour, so contour e spans Element[e] up to Element[e+1],
        /// and every loop reads its length that way.
        /// </summary>
        public int[] Element = new int[1000];
        public int NumberOfElement;
        /// <summary>
        /// Contour vertices in 1/16-pixel units, first in region-bitmap space and, after
        /// ScaleAbstGeometric, in canvas space.
        /// </summary>
        public CorePointSt[] Point = new CorePointSt[10000];
        public int NumberOfPoint;
        /// <summary>
        /// Focus and edge samples parallel to Point, filled only while Param.Atr is nonzero.
        /// </summary>
        public VpPlaneAtrSt[] PointAtr = new VpPlaneAtrSt[10000];
        /// <summary>
        /// Copy of one contour, so erosion reads original neighbours while Point is rewritten.
        /// </summary>
        public CorePointSt[] WorkPoint = new CorePointSt[10000];
        /// <summary>
        /// Becomes true only when an Encode call built a layer with attribute diffusion, and is
        /// reset at the start of every Encode.
        /// </summary>
        public bool IsAtr;
        private VpPlaneEncodeParam Param;
        private VpRegion Region;
        private CoreBitmapLayer Target;
        /// <summary>
        /// Minimum jump in 1/16 pixel that a traced vertex must make from the last stored one
        /// before AddPoint keeps it.
        /// </summary>
        private int Resolution;
        private int Margin;
        /// <summary>
        /// SizeX and SizeY are the region bitmap's pixel size and SizeRealX and SizeRealY the
        /// canvas's. SizeP and SizeL are the byte steps to the next pixel and the next line, used
        /// as raw pointer offsets.
        /// </summary>
        private int SizeRealX;
        private int SizeRealY;
        private int SizeX;
        private int SizeY;
        private int SizeP;
        private int SizeL;
        private int SizeR;
        /// <summary>
        /// Byte offsets of channels within one region-bitmap pixel. In the IndexWork channel,
        /// MakePlane marks inside pixels with 64 and Vectorize sets bit 32 on corners it has
        /// visited.
        /// </summary>
        private int IndexCode;
        private int IndexFocus;
        private int IndexEdge;
        private int IndexRed;
        private int IndexGreen;
        private int IndexBlue;
        private int IndexWork;
        private CorePolygon Polygon = new CorePolygon();
        private FractalNoise NoiseX = new FractalNoise();
        private FractalNoise NoiseY = new FractalNoise();
        private CoreRect Boundary = new CoreRect();
        private CorePolygonParam PolygonParam = new CorePolygonParam();
        private CoreAngle Angle = new CoreAngle();
        /// <summary>
        /// Empties all layers, planes, contours and points by zeroing their counts; the arrays keep
        /// their size and old contents, which later writes overwrite.
        /// </summary>
        public void Init()
        {
            NumberOfLayer = 0;
            NumberOfPlane = NumberOfElement = NumberOfPoint = 0;
            Layer[0].IndexPlane = 0;
            Layer[0].NumberOfPlane = 0;
            Layer[0].Atr = 0;
            IsAtr = false;
        }

        /// <summary>
        /// Adds at most one layer per call. A full layer table, or a focus range that is empty,
        /// inverted or wholly outside 0..255, leaves the stored layers unchanged.
        /// </summary>
        public void Encode(VpPlaneEncodeParam param)
        {
            Param = param;
            IsAtr = false;
            if (NumberOfLayer >= MAX_LAYER)
            {
                return;
            }

            // These ranges return before Region is chosen, so Region and the sizes stay as the
            // previous call left them.
            if (param.MinFocus > 255 || param.MaxFocus < 0)
            {
                return;
            }

            // A Target of 2 selects RegionReal, and every other value selects RegionAbst.
            if (Param.Target == 2)
            {
                Region = Param.Common.RegionReal;
            }
            else
            {
                Region = Param.Common.RegionAbst;
            }

            Target = Region.Target;
            Margin = Target.Margin;
            SizeX = Target.SizeX;
            SizeY = Target.SizeY;
            SizeL = Target.SizeL;
            SizeP = Target.SizeP;
            SizeR = Target.SizeR;
            SizeRealX = Param.Common.Canvas.SizeX;
            SizeRealY = Param.Common.Canvas.SizeY;
            // Example: SizeR 3200 gives 32, two pixels in 1/16 units; any SizeR below 1600 keeps
            // it at 16.
            Resolution = CoreMath.Max(16, (16 * SizeR) / 1600);
            IndexCode = Region.IndexCode;
            IndexFocus = Region.IndexFocus;
            IndexEdge = Region.IndexEdge;
            IndexRed = Region.IndexRed;
            IndexGreen = Region.IndexGreen;
            IndexBlue = Region.IndexBlue;
            IndexWork = Region.IndexWork;
            // MinFocus equal to MaxFocus adds no layer. The steps below must keep this order,
            // because each one after MakePlane works on Layer[NumberOfLayer], and the count moves
            // past that layer only at the end.
            if (Param.MinFocus < Param.MaxFocus)
            {
                Layer[NumberOfLayer].IndexPlane = NumberOfPlane;
                Layer[NumberOfLayer].Atr = Param.Atr;
                MakePlane(param.Merge);
                // A cancellation here leaves the new planes in Plane and Point while NumberOfLayer
                // is not advanced, so Decode does not draw them.
                Param.Common.CancelToken.ThrowIfCancellationRequested();
                // Contours were traced on the region bitmap. This maps them to canvas pixels
                // before TransGeometric clamps against canvas bounds.
                if (SizeX != SizeRealX || SizeY != SizeRealY)
                {
                    ScaleAbstGeometric();
                }

                // Runs only if some parameter differs from its neutral value (scale 100, erosion
                // 0, melt 0); a nonzero NoiseA on its own does not trigger this call.
                if (Param.ScaleL != 100 || Param.ScaleH != 100 || Param.ErosionL != 0 || Param.ErosionH != 0 || Param.MeltPowerL > 0 || Param.MeltPowerH > 0)
                {
                    TransGeometric();
                }

                if (param.Atr != 0)
                {
                    IsAtr = true;
                    DiffuseAtr();
                }

                NumberOfLayer += 1;
            }
        }

        /// <summary>
        /// Appends the current layer's planes and records how many there are. With merge above zero
        /// it builds up to merge nested planes from focus thresholds; otherwise it builds one plane
        /// per region whose focus lies in MinFocus..MaxFocus. Vectorize reads the 64 mark, so each
        /// plane's pixels are marked before it is traced.
        /// </summary>
        public unsafe void MakePlane(int merge)
        {
            Target.SetMargin(0, IndexWork);
            int regionIndex, strokeIndex, column, mergeStep, focus, threshold, targetCount, count, sumR, sumG, sumB, sumFocus, pixels, total, code;
            CoreRectSt rect;
            if (merge > 0)
            {

                // マージする
                total = 0;
                // total is the weighted count of pixels with focus at or above MinFocus. With a
                // valid TblMerge each histogram bin is scaled by its entry over 256, so an entry
                // of 128 counts half the bin.
                for (focus = 0; focus <= 255; focus++)
                {
                    if (focus >= Param.MinFocus)
                    {
                        if (Param.TblMerge.IsValid)
                        {
                            total = total + (Region.HistgramFocus[focus] * Param.TblMerge.Tbl[focus]) / 256;
                        }
                        else
                        {
                            total = total + Region.HistgramFocus[focus];
                        }
                    }
                }

                // threshold starts at MinFocus and each step raises it by at least one, so
                // successive planes use strictly higher thresholds. A scan that never reaches
                // targetCount ends with focus 256, and no region with focus up to 255 then
                // qualifies.
                threshold = Param.MinFocus;
                fixed (byte* bitmap = &Target.Bitmap[0])
                {
                    for (mergeStep = 0; mergeStep < merge; mergeStep++)
                    {
                        // Splits total into merge+1 equal parts: merge 3 and total 1000 give 250,
                        // 500 and 750. The focus at which the running sum first reaches each one
                        // becomes that step's threshold.
                        targetCount = (total * (mergeStep + 1)) / (merge + 1);
                        count = 0;
                        for (focus = Param.MinFocus; focus <= 255; focus++)
                        {
                            if (Param.TblMerge.IsValid)
                            {
                                count = count + (Region.HistgramFocus[focus] * Param.TblMerge.Tbl[focus]) / 256;
                            }
                            else
                            {
                                count = count + Region.HistgramFocus[focus];
                            }

                            if (count >= targetCount)
                            {
                                break;
                            }
                        }

                        threshold = CoreMath.Max(focus, threshold + 1);
                        // Clearing per step wipes both the 64 marks and the 32 visited bits from
                        // the previous step; otherwise the previous plane's pixels would join this
                        // trace.
                        Target.Set(0, IndexWork, null);

                        // ここから、ストローク生成
                        pixels = sumFocus = sumB = sumG = sumR = 0;
                        // -1 means no code taken yet, so the first qualifying region in region
                        // order supplies the plane's code.
                        code = -1;

                        Boundary.InitBound();
                        for (regionIndex = 0; regionIndex < Region.NumberOfRegion; regionIndex++)
                        {
                            // Every region at or above the threshold is taken, with no MaxFocus
                            // limit, so later planes cover subsets of earlier ones and are drawn
                            // after them.
                            if (Region.Region[regionIndex].Focus >= threshold)
                            {
                                for (strokeIndex = Region.Region[regionIndex].IndexStroke; strokeIndex < Region.Region[regionIndex].IndexStroke + Region.Region[regionIndex].NumberOfStroke; strokeIndex++)
                                {
                                    // work walks the stroke's horizontal run from x1 to x2, one
                                    // pixel step at a time.
                                    byte* work = bitmap + Target.GetIndex(Region.Stroke[strokeIndex].x1, Region.Stroke[strokeIndex].y, IndexWork);
                                    for (column = Region.Stroke[strokeIndex].x1; column <= Region.Stroke[strokeIndex].x2; column++)
                                    {
                                        *work = 64;
                                        work += SizeP;
                                    }

                                    Boundary.SetBound(Region.Stroke[strokeIndex].x1, Region.Stroke[strokeIndex].y);
                                    Boundary.SetBound(Region.Stroke[strokeIndex].x2, Region.Stroke[strokeIndex].y);
                                }

                                // Colour and focus sums are weighted by region pixel count, so the
                                // plane gets the area-weighted mean; the byte casts are safe
                                // because a mean of byte values stays within 0..255.
                                pixels += Region.Region[regionIndex].Pixels;
                                sumR += Region.Region[regionIndex].R * Region.Region[regionIndex].Pixels;
                                sumG += Region.Region[regionIndex].G * Region.Region[regionIndex].Pixels;
                                sumB += Region.Region[regionIndex].B * Region.Region[regionIndex].Pixels;
                                sumFocus += Region.Region[regionIndex].Focus * Region.Region[regionIndex].Pixels;
                                if (code < 0)
                                {
                                    code = Region.Region[regionIndex].Code;
                                }
                            }
                        }

                        if (pixels > 0)
                        {
                            Boundary.FixBound();
                            if (NumberOfPlane >= Plane.Length)
                            {
                                System.Array.Resize(ref Plane, NumberOfPlane + 1000);
                            }

                            Plane[NumberOfPlane].x1 = Boundary.x1;
                            Plane[NumberOfPlane].y1 = Boundary.y1;
                            Plane[NumberOfPlane].x2 = Boundary.x2;
                            Plane[NumberOfPlane].y2 = Boundary.y2;
                            Plane[NumberOfPlane].R = (byte) (sumR / pixels);
                            Plane[NumberOfPlane].G = (byte) (sumG / pixels);
                            Plane[NumberOfPlane].B = (byte) (sumB / pixels);
                            Plane[NumberOfPlane].A = 255;
                            Plane[NumberOfPlane].Focus = (byte) (sumFocus / pixels);
                            Plane[NumberOfPlane].Code = (byte) code;
                            Plane[NumberOfPlane].Pixels = pixels;
                            Plane[NumberOfPlane].NumberOfElement = 0;
                            rect.x1 = Boundary.x1;
                            rect.y1 = Boundary.y1;
                            rect.x2 = Boundary.x2;
                            rect.y2 = Boundary.y2;
                            // false lets Vectorize trace every outline in the box, so one merged
                            // plane can hold several separate contours, holes included.
                            Vectorize(rect, false);
                            // A plane is kept only if Vectorize committed at least one contour;
                            // otherwise the next plane overwrites this slot.
                            if (Plane[NumberOfPlane].NumberOfElement > 0)
                            {
                                NumberOfPlane += 1;
                            }
                        }
                    }
                }
            }
            else
            {
                // The work channel is cleared once here, and each region's marks are erased again
                // after tracing, so only the current region is marked while it is traced.
                Target.Set(0, IndexWork, null);
                fixed (byte* bitmap = &Target.Bitmap[0])
                {
                    for (regionIndex = 0; regionIndex < Region.NumberOfRegion; regionIndex++)
                    {
                        focus = Region.Region[regionIndex].Focus;
                        if (focus >= Param.MinFocus && focus <= Param.MaxFocus)
                        {
                            if (NumberOfPlane >= Plane.Length)
                            {
                                System.Array.Resize(ref Plane, NumberOfPlane + 1000);
                            }

                            Plane[NumberOfPlane].x1 = Region.Region[regionIndex].x1;
                            Plane[NumberOfPlane].y1 = Region.Region[regionIndex].y1;
                            Plane[NumberOfPlane].x2 = Region.Region[regionIndex].x2;
                            Plane[NumberOfPlane].y2 = Region.Region[regionIndex].y2;
                            Plane[NumberOfPlane].R = Region.Region[regionIndex].R;
                            Plane[NumberOfPlane].G = Region.Region[regionIndex].G;
                            Plane[NumberOfPlane].B = Region.Region[regionIndex].B;
                            Plane[NumberOfPlane].A = Region.Region[regionIndex].A;
                            Plane[NumberOfPlane].Focus = Region.Region[regionIndex].Focus;
                            Plane[NumberOfPlane].Code = Region.Region[regionIndex].Code;
                            Plane[NumberOfPlane].Pixels = Region.Region[regionIndex].Pixels;
                            Plane[NumberOfPlane].NumberOfElement = 0;
                            byte* work;
                            for (strokeIndex = Region.Region[regionIndex].IndexStroke; strokeIndex < Region.Region[regionIndex].IndexStroke + Region.Region[regionIndex].NumberOfStroke; strokeIndex++)
                            {
                                work = bitmap + Target.GetIndex(Region.Stroke[strokeIndex].x1, Region.Stroke[strokeIndex].y, IndexWork);
                                for (column = Region.Stroke[strokeIndex].x1; column <= Region.Stroke[strokeIndex].x2; column++)
                                {
                                    *work = 64;
                                    work += SizeP;
                                }
                            }

                            rect.x1 = Region.Region[regionIndex].x1;
                            rect.y1 = Region.Region[regionIndex].y1;
                            rect.x2 = Region.Region[regionIndex].x2;
                            rect.y2 = Region.Region[regionIndex].y2;
                            // true stops after the first outline found, so each plane here gets at
                            // most one contour.
                            Vectorize(rect, true);
                            if (Plane[NumberOfPlane].NumberOfElement > 0)
                            {
                                NumberOfPlane += 1;
                            }

                            // Writing 0 removes both the inside mark and any visited bit on this
                            // region's pixels before the next region is marked.
                            for (strokeIndex = Region.Region[regionIndex].IndexStroke; strokeIndex < Region.Region[regionIndex].IndexStroke + Region.Region[regionIndex].NumberOfStroke; strokeIndex++)
                            {
                                work = bitmap + Target.GetIndex(Region.Stroke[strokeIndex].x1, Region.Stroke[strokeIndex].y, IndexWork);
                                for (column = Region.Stroke[strokeIndex].x1; column <= Region.Stroke[strokeIndex].x2; column++)
                                {
                                    *work = 0;
                                    work += SizeP;
                                }
                            }
                        }
                    }
                }
            }

            // Holds for both paths: the count is whatever was appended since Encode stored
            // IndexPlane.
            Layer[NumberOfLayer].NumberOfPlane = NumberOfPlane - Layer[NumberOfLayer].IndexPlane;
        }

        /// <summary>
        /// Traces outlines of the pixels marked 64 inside boundary and appends them to Point as
        /// contours of Plane[NumberOfPlane]. It walks grid corners: corner (x, y) is shared by
        /// pixels (x, y), (x+1, y), (x, y+1) and (x+1, y+1). Scanning starts one pixel above and to
        /// the left of boundary. A contour is committed to Element only if it kept at least
        /// minPoints points.
        /// </summary>
        public unsafe void Vectorize(CoreRectSt boundary, bool isSingle)
        {
            // Directions 0 to 3 are right, down, left and up in y-down coordinates, so adding 1
            // turns clockwise on screen.
            int[] dirX = new int[] { 1, 0, -1, 0};
            int[] dirY = new int[] { 0, 1, 0, -1};
            // Byte offsets from a corner's top-left pixel to the two pixels ahead of a move in
            // each direction; moving right, side is (x+1, y) and front is (x+1, y+1).
            int[] offsetSide = new int[] { SizeP, SizeL + SizeP, SizeL, 0};
            int[] offsetFront = new int[] { SizeL + SizeP, SizeL, 0, SizeP};
            int startPoint, startX, startY, curX, curY, direction, pointX, pointY, offsetX, offsetY, focus, edge;
            // Example: MinSpaceL 5, MinSpaceH 20 and SizeR 2000 give 10 and 40, and a plane focus
            // of 128 gives minPoints 10 + 30*128/256 = 25.
            var minSpaceL = CoreMath.Max(4, (Param.MinSpaceL * SizeR) / 1000);
            var minSpaceH = CoreMath.Max(4, (Param.MinSpaceH * SizeR) / 1000);
            int minPoints = minSpaceL + ((minSpaceH - minSpaceL) * Plane[NumberOfPlane].Focus) / 256;
            // Corner (x, y) is stored as (16x+8, 16y+24), so corner (10, 5) becomes (168, 104).
            offsetX = 8;
            offsetY = 24;
            // Opens the plane's first element at the current point count; each committed contour
            // appends the next start, leaving Element[NumberOfElement] as the open end.
            Plane[NumberOfPlane].IndexElement = NumberOfElement;
            Element[NumberOfElement] = NumberOfPoint;
            focus = edge = 0;
            bool isFinished = false;

            fixed (byte* bitmap = &Region.Target.Bitmap[0])
            {
                for (startY = boundary.y1 - 1; startY < boundary.y2 + 1 && !isFinished; startY++)
                {
                    for (startX = boundary.x1 - 1; startX < boundary.x2 + 1 && !isFinished; startX++)
                    {
                        byte* pixel = bitmap + Region.Target.GetIndex(startX, startY, 0);
                        byte* work = pixel + IndexWork;
                        // A trace starts at an unvisited corner whose upper-right pixel is
                        // unmarked and lower-right pixel marked: a horizontal edge with the inside
                        // below, along which direction 0 runs. Outer outlines and the lower edges
                        // of holes both meet this test, and bit 32 skips outlines already traced.
                        if ((*work & 32) == 0 && (work[SizeP] & 64) == 0 && (work[SizeL + SizeP] & 64) != 0)
                        {
                            startPoint = NumberOfPoint;
                            curX = startX;
                            curY = startY;
                            direction = 0;
                            pointX = (16 * curX) + offsetX;
                            pointY = (16 * curY) + offsetY;
                            if (Param.Atr != 0)
                            {
                                focus = pixel[IndexFocus];
                                edge = pixel[IndexEdge];
                            }

                            // A negative resolution makes AddPoint store the first point
                            // regardless of distance.
                            if (!AddPoint(pointX, pointY, -1, focus, edge))
                            {
                                isFinished = true;
                                break;
                            }

                            do
                            {
                                pixel = bitmap + Region.Target.GetIndex(curX, curY, 0);
                                work = pixel + IndexWork;
                                // Right-hand rule: if the side pixel is marked, turn left
                                // (direction - 1); else if the front pixel is unmarked, turn
                                // right; otherwise go straight. Marked pixels stay on the right of
                                // travel, so outer outlines run clockwise on screen.
                                if ((work[offsetSide[direction]] & 64) != 0)
                                {
                                    direction = CoreMath.Circular(direction - 1, 4);
                                }
                                else if ((work[offsetFront[direction]] & 64) == 0)
                                {
                                    direction = CoreMath.Circular(direction + 1, 4);
                                }

                                *work = (byte) (*work | 32);
                                // The corner was flagged with bit 32 before this move, so every
                                // corner of the outline, the start included, carries the flag once
                                // the loop closes.
                                curX += dirX[direction];
                                curY += dirY[direction];
                                pointX = (16 * curX) + offsetX;
                                pointY = (16 * curY) + offsetY;
                                if (Param.Atr != 0)
                                {
                                    // Samples come from the top-left pixel of the corner being
                                    // left, before the move.
                                    focus = pixel[IndexFocus];
                                    edge = pixel[IndexEdge];
                                }

                                // With Resolution 16 a single step changes x or y by exactly 16,
                                // which is not more than 16. Straight runs therefore store about
                                // every second corner, and a turn after one step is dropped too.
                                if (!AddPoint(pointX, pointY, Resolution, focus, edge))
                                {
                                    isFinished = true;
                                    break;
                                }
                            }
                            while (!(curX == startX && curY == startY));
                            if (isFinished)
                            {
                                break;
                            }

                            // A contour shorter than minPoints is dropped by rewinding
                            // NumberOfPoint to where it began, without touching Element.
                            if (NumberOfPoint - Element[NumberOfElement] >= minPoints)
                            {
                                NumberOfElement += 1;
                                // Element grows after the increment so the closing entry written
                                // next has room.
                                if (NumberOfElement >= Element.Length)
                                {
                                    System.Array.Resize(ref Element, NumberOfElement + 1000);
                                }

                                Element[NumberOfElement] = NumberOfPoint;
                            }
                            else
                            {
                                NumberOfPoint = startPoint;
                            }

                            // In single mode only the first outline found is tried, whether it was
                            // kept or dropped.
                            if (isSingle)
                            {
                                isFinished = true;
                            }
                        }
                    }
                }
            }

            // Counts elements committed since IndexElement; zero makes MakePlane drop the plane.
            Plane[NumberOfPlane].NumberOfElement = NumberOfElement - Plane[NumberOfPlane].IndexElement;
        }

        /// <summary>
        /// Appends one vertex unless it lies within resolution of the last stored vertex on both
        /// axes; a negative resolution or an empty Point always stores. It returns false only once
        /// the total exceeds ten million points, which stops Vectorize for the rest of the plane.
        /// </summary>
        public bool AddPoint(int x, int y, int resolution, int focus, int edge)
        {
            if (NumberOfPoint >= Point.Length)
            {
                System.Array.Resize(ref Point, NumberOfPoint + 1000);
            }

            // PointAtr grows alongside Point only while attributes are recorded.
            if (Param.Atr != 0 && NumberOfPoint >= PointAtr.Length)
            {
                System.Array.Resize(ref PointAtr, NumberOfPoint + 1000);
            }

            if (resolution < 0 || NumberOfPoint <= 0 || Math.Abs(x - Point[NumberOfPoint - 1].x) > resolution || Math.Abs(y - Point[NumberOfPoint - 1].y) > resolution)
            {
                Point[NumberOfPoint].x = x;
                Point[NumberOfPoint].y = y;
                if (Param.Atr != 0)
                {
                    PointAtr[NumberOfPoint].Focus = (byte) focus;
                    PointAtr[NumberOfPoint].Edge = (byte) edge;
                }

                NumberOfPoint += 1;
                if (NumberOfPoint > 10000000)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps the current layer's points from region-bitmap pixels to canvas pixels by
        /// SizeRealX/SizeX and SizeRealY/SizeY, keeping the 1/16 scale. The long product keeps
        /// large coordinates from overflowing int. Example: SizeX 800, SizeRealX 3200 and x 1608
        /// give 6432.
        /// </summary>
        public void ScaleAbstGeometric()
        {
            // Zero sizes skip scaling, so the divisions below cannot divide by zero.
            if (SizeX > 0 && SizeY > 0)
            {
                if (SizeRealX != SizeX || SizeRealY != SizeY)
                {
                    for (int i = Layer[NumberOfLayer].IndexPlane; i < Layer[NumberOfLayer].IndexPlane + Layer[NumberOfLayer].NumberOfPlane; i++)
                    {
                        for (int j = 0; j < Plane[i].NumberOfElement; j++)
                        {
                            int pointIndex;
                            int element = Plane[i].IndexElement + j;
                            int h, count;
                            int start = Element[element];
                            count = Element[element + 1] - start;
                            for (h = 0; h < count; h++)
                            {
                                pointIndex = start + h;
                                Point[pointIndex].x = (int) ((long) SizeRealX * Point[pointIndex].x / SizeX);
                                Point[pointIndex].y = (int) ((long) SizeRealY * Point[pointIndex].y / SizeY);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reshapes each contour of the current layer in a fixed order: perpendicular offset
        /// (erosion), noise displacement, then smoothing (melt) with box rescale. Per-plane amounts
        /// are interpolated between the L and H parameters by a table entry looked up with the
        /// plane's focus; without a valid table the L value is used alone.
        /// </summary>
        public void TransGeometric()
        {
            CoreRect work = new CoreRect();
            CoreRect boundary = new CoreRect();
            int pass, elementIndex, planeIndex, cellY, k, cellX, pointIndex, prev2, meltPower, moveX, moveY, next2, prev1, next1;
            // Noise clamps points to a frame one pixel in from the canvas edge, in 1/16 units, and
            // melting moves only points inside it: SizeRealX 1000 gives xmin 16 and xmax 15968.
            int margin = 1;
            int xmin = 16 * margin;
            int ymin = 16 * margin;
            int xmax = 16 * (SizeRealX - 1 - margin);
            int ymax = 16 * (SizeRealY - 1 - margin);
            int scale, erosion, focus, noiseAmplitude;
            // Degrees mapped so that 180 becomes 128 and 90 becomes 64. The angle keeps this
            // MeltAngleL value unless TblMelt is valid, in which case each contour recomputes it.
            int angle = (128 * Param.MeltAngleL) / 180;
            noiseAmplitude = 0;
            if (Param.NoiseA > 0)
            {
                // Amplitude in 1/16 pixel, at least 5: SizeR 2000 and NoiseA 10 give 800.
                noiseAmplitude = CoreMath.Max(5, (16 * SizeR * Param.NoiseA) / 400);
                NoiseX.Setup(Param.NoiseF * 0.01, 255);
                NoiseY.Setup(Param.NoiseF * 0.01, 255);
                NoiseX.New(SizeX, SizeY, false, (uint) ((int) Param.Common.ImageID + RandomMagic));
                NoiseY.New(SizeX, SizeY, false, (uint) ((int) Param.Common.ImageID + RandomMagic + 1));
            }

            for (planeIndex = Layer[NumberOfLayer].IndexPlane; planeIndex < Layer[NumberOfLayer].IndexPlane + Layer[NumberOfLayer].NumberOfPlane; planeIndex++)
            {
                for (elementIndex = 0; elementIndex < Plane[planeIndex].NumberOfElement; elementIndex++)
                {
                    int element;
                    element = Plane[planeIndex].IndexElement + elementIndex;
                    int start, count;
                    start = Element[element];
                    count = Element[element + 1] - start;
                    // Example: MeltPowerL 2, MeltPowerH 10 and a table entry of 128 give 2 +
                    // 8*128/256 = 6 passes.
                    if (Param.TblMelt.IsValid)
                    {
                        focus = (int) Param.TblMelt.Tbl[Plane[planeIndex].Focus];
                        meltPower = Param.MeltPowerL + ((Param.MeltPowerH - Param.MeltPowerL) * focus) / 256;
                        angle = (128 * (Param.MeltAngleL + ((Param.MeltAngleH - Param.MeltAngleL) * focus) / 256)) / 180;
                    }
                    else
                    {
                        meltPower = Param.MeltPowerL;
                    }

                    if (Param.TblScale.IsValid)
                    {
                        focus = (int) Param.TblScale.Tbl[Plane[planeIndex].Focus];
                        // scale is a percentage applied to the contour's bounding box: ScaleL 80,
                        // ScaleH 120 and entry 128 give 100.
                        scale = Param.ScaleL + ((Param.ScaleH - Param.ScaleL) * focus) / 256;
                    }
                    else
                    {
                        scale = Param.ScaleL;
                    }

                    if (Param.TblErosion.IsValid)
                    {
                        focus = (int) Param.TblErosion.Tbl[Plane[planeIndex].Focus];
                        erosion = Param.ErosionL + ((Param.ErosionH - Param.ErosionL) * focus) / 256;
                    }
                    else
                    {
                        erosion = Param.ErosionL;
                    }

                    if (erosion != 0)
                    {
                        if (count >= WorkPoint.Length)
                        {
                            System.Array.Resize(ref WorkPoint, count + 1000);
                        }

                        // Offsets are computed from the contour as it was, not from points already
                        // moved in the loop below.
                        for (k = 0; k < count; k++)
                        {
                            WorkPoint[k] = Point[start + k];
                        }

                        for (k = 0; k < count; k++)
                        {
                            pointIndex = start + k;
                            // Each point moves along the perpendicular of the chord from two
                            // points back to two points ahead, by erosion/256 of its length. Chord
                            // (100,200) to (164,200) with erosion 32 shifts y by -8 and x by 0, so
                            // in y-down coordinates positive erosion pushes points to the left of
                            // travel.
                            prev2 = CoreMath.Circular(k - 2, count);
                            next2 = CoreMath.Circular(k + 2, count);
                            Point[pointIndex].x = Point[pointIndex].x + ((WorkPoint[next2].y - WorkPoint[prev2].y) * erosion) / 256;
                            Point[pointIndex].y = Point[pointIndex].y - ((WorkPoint[next2].x - WorkPoint[prev2].x) * erosion) / 256;
                        }
                    }

                    if (Param.NoiseA > 0)
                    {
                        if (Param.TblNoise.IsValid)
                        {
                            focus = (int) Param.TblNoise.Tbl[Plane[planeIndex].Focus];
                        }
                        else
                        {
                            focus = Plane[planeIndex].Focus;
                        }

                        // A focus value of 0 leaves the contour unmoved by noise.
                        if (focus > 0)
                        {
                            for (k = 0; k < count; k++)
                            {
                                pointIndex = start + k;
                                cellX = Point[pointIndex].x / 16;
                                cellY = Point[pointIndex].y / 16;
                                // Noise is centred on 128: amplitude 80, focus 255 and a noise
                                // value of 192 give 80*255*64/32768 = 39, about 2.4 pixels.
                                moveX = (noiseAmplitude * focus * (NoiseX.Get(cellX, cellY) - 128)) / 32768;
                                moveY = (noiseAmplitude * focus * (NoiseY.Get(cellX, cellY) - 128)) / 32768;
                                Point[pointIndex].x = CoreMath.MinMax(Point[pointIndex].x + moveX, xmin, xmax);
                                Point[pointIndex].y = CoreMath.MinMax(Point[pointIndex].y + moveY, ymin, ymax);
                            }
                        }
                    }

                    // Melting and scaling share this box fit. The bounding box is taken before
                    // smoothing and scaled, then the smoothed points are stretched back into it,
                    // so smoothing alone does not shrink the outline.
                    if (meltPower > 0 || scale != 100)
                    {
                        boundary.InitBound();
                        for (k = 0; k < count; k++)
                        {
                            boundary.SetBound(Point[start + k].x, Point[start + k].y);
                        }

                        boundary.FixBound();
                        if (scale != 100)
                        {
                            boundary.Scale(scale);
                        }

                        work.InitBound();
                        // Each pass sweeps forward, then backward. Points update in place, so a
                        // point reads neighbours already moved in the same sweep, and the second
                        // sweep applies the same rule from the other end.
                        for (pass = 0; pass < meltPower; pass++)
                        {
                            for (k = 0; k < count; k++)
                            {
                                pointIndex = start + k;
                                // Points on or outside the frame keep their position.
                                if (Point[pointIndex].x >= xmin && Point[pointIndex].x <= xmax && Point[pointIndex].y >= ymin && Point[pointIndex].y <= ymax)
                                {
                                    prev2 = start + CoreMath.Circular(k - 2, count);
                                    next2 = start + CoreMath.Circular(k + 2, count);
                                    prev1 = start + CoreMath.Circular(k - 1, count);
                                    next1 = start + CoreMath.Circular(k + 1, count);
                                    // The first two passes replace each eligible point by the
                                    // midpoint of its neighbours. Later passes do so only where
                                    // Angle.GetSub on prev2, the point and next2 is at most angle;
                                    // other points move MeltLock/256 of the way to the midpoint,
                                    // so 0 pins them and 256 gives the full midpoint.
                                    if (pass < 2 || Angle.GetSub(Point[prev2].x, Point[prev2].y, Point[pointIndex].x, Point[pointIndex].y, Point[next2].x, Point[next2].y) <= angle)
                                    {
                                        Point[pointIndex].x = (Point[prev1].x + Point[next1].x) / 2;
                                        Point[pointIndex].y = (Point[prev1].y + Point[next1].y) / 2;
                                    }
                                    else
                                    {
                                        Point[pointIndex].x = Point[pointIndex].x + (((Point[prev1].x + Point[next1].x) / 2) - Point[pointIndex].x) * Param.MeltLock / 256;
                                        Point[pointIndex].y = Point[pointIndex].y + (((Point[prev1].y + Point[next1].y) / 2) - Point[pointIndex].y) * Param.MeltLock / 256;
                                    }
                                }
                            }

                            for (k = count - 1; k >= 0; k--)
                            {
                                pointIndex = start + k;
                                if (Point[pointIndex].x >= xmin && Point[pointIndex].x <= xmax && Point[pointIndex].y >= ymin && Point[pointIndex].y <= ymax)
                                {
                                    prev2 = start + CoreMath.Circular(k - 2, count);
                                    next2 = start + CoreMath.Circular(k + 2, count);
                                    prev1 = start + CoreMath.Circular(k - 1, count);
                                    next1 = start + CoreMath.Circular(k + 1, count);
                                    if (pass < 2 || Angle.GetSub(Point[prev2].x, Point[prev2].y, Point[pointIndex].x, Point[pointIndex].y, Point[next2].x, Point[next2].y) <= angle)
                                    {
                                        Point[pointIndex].x = (Point[prev1].x + Point[next1].x) / 2;
                                        Point[pointIndex].y = (Point[prev1].y + Point[next1].y) / 2;
                                    }
                                    else
                                    {
                                        Point[pointIndex].x = Point[pointIndex].x + (((Point[prev1].x + Point[next1].x) / 2) - Point[pointIndex].x) * Param.MeltLock / 256;
                                        Point[pointIndex].y = Point[pointIndex].y + (((Point[prev1].y + Point[next1].y) / 2) - Point[pointIndex].y) * Param.MeltLock / 256;
                                    }
                                }
                            }
                        }

                        // work takes the smoothed bounding box, and each point is mapped linearly
                        // from it onto boundary; a width that shrank from 1000 to 900 is stretched
                        // back by 1000/900, times the scale.
                        for (k = 0; k < count; k++)
                        {
                            work.SetBound(Point[start + k].x, Point[start + k].y);
                        }

                        work.FixBound();
                        for (k = 0; k < count; k++)
                        {
                            Point[start + k].x = boundary.x1 + (int) ((long) (Point[start + k].x - work.x1) * boundary.Width() / work.Width());
                            Point[start + k].y = boundary.y1 + (int) ((long) (Point[start + k].y - work.y1) * boundary.Height() / work.Height());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Spreads focus and edge samples along each contour of the current layer for Param.Atr
        /// passes. Each point becomes the larger of its own value and its neighbours' mean, so
        /// values only rise: neighbours 200 and 100 lift a point at 90 to 150 but leave one at 180
        /// alone. Each pass runs a forward and a backward sweep. Encode calls this only when Atr is
        /// nonzero, the condition under which AddPoint filled PointAtr.
        /// </summary>
        public unsafe void DiffuseAtr()
        {
            int pass, elementIndex, planeIndex, index, current, prev, next;
            fixed (VpPlaneAtrSt* atr = &PointAtr[0])
            {
                for (planeIndex = Layer[NumberOfLayer].IndexPlane; planeIndex < Layer[NumberOfLayer].IndexPlane + Layer[NumberOfLayer].NumberOfPlane; planeIndex++)
                {
                    for (elementIndex = 0; elementIndex < Plane[planeIndex].NumberOfElement; elementIndex++)
                    {
                        int element;
                        element = Plane[planeIndex].IndexElement + elementIndex;
                        int start, count;
                        start = Element[element];
                        count = Element[element + 1] - start;
                        for (pass = 0; pass < Param.Atr; pass++)
                        {
                            for (index = 0; index < count; index++)
                            {
                                current = start + index;
                                prev = start + CoreMath.Circular(index - 1, count);
                                next = start + CoreMath.Circular(index + 1, count);
                                atr[current].Focus = CoreMath.Max(atr[current].Focus, ((byte) ((atr[prev].Focus + atr[next].Focus) / 2)));
                                atr[current].Edge = CoreMath.Max(atr[current].Edge, ((byte) ((atr[prev].Edge + atr[next].Edge) / 2)));
                            }

                            for (index = count - 1; index >= 0; index--)
                            {
                                current = start + index;
                                prev = start + CoreMath.Circular(index - 1, count);
                                next = start + CoreMath.Circular(index + 1, count);
                                atr[current].Focus = CoreMath.Max(atr[current].Focus, ((byte) ((atr[prev].Focus + atr[next].Focus) / 2)));
                                atr[current].Edge = CoreMath.Max(atr[current].Edge, ((byte) ((atr[prev].Edge + atr[next].Edge) / 2)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paints onto the canvas in three stages: background, shadow, then colour. LayerBit bit 0
        /// selects the background and bit n+1 selects layer n, so LayerBit 5 draws the background
        /// and layer 1. Only planes with focus in MinFocus..MaxFocus are drawn, in stored order.
        /// </summary>
        public unsafe void Decode(VpPlaneDecodeParam param)
        {
            int layerIndex, elementIndex, element, blur, lastPlane, shadow, firstPlane, planeIndex, move, row, column;
            bool isStart, isEnd;
            CoreBitmapLayer dest = param.Common.Canvas;
            CorePalette palette = param.Common.Palette;
            PolygonParam.Bitmap = dest;
            // IsScaled and AjagScale 16 are set to match the 1/16-pixel coordinates held in Point.
            PolygonParam.IsScaled = true;
            PolygonParam.AjagScale = 16;
            PolygonParam.Bold = 0;

            // 背景を書く
            if ((param.LayerBit & 1) != 0)
            {
                // Channel 2 takes red, 1 green and 0 blue, and channel 6 is the code channel.
                dest.Set(Region.BackColor.R, 2, null);
                dest.Set(Region.BackColor.G, 1, null);
                dest.Set(Region.BackColor.B, 0, null);
                if ((param.WriteToCode & WRITE_CODE_INIT) != 0)
                {
                    dest.Set(palette.BackCode, 6, null);
                }
            }

            if (param.ShadowWight > 0)
            {
                // Offset in 1/16 pixel: ShadowDist 10 with SizeR 4800 gives 160, 10 pixels right
                // and, with MoveY negated, 10 pixels up.
                move = (16 * param.ShadowDist * SizeR) / 4800;
                // The shadow pass draws only coverage into channel 10, which is cleared first,
                // with RGB output off; the darkening loop below reads the mask from there.
                PolygonParam.IndexLayerRGB = -1;
                PolygonParam.IndexLayerAlpha = 10;
                PolygonParam.Code = -1;
                PolygonParam.MoveX = move;
                PolygonParam.MoveY = -move;
                dest.Set(0, 10, null);
                for (layerIndex = 0; layerIndex < NumberOfLayer; layerIndex++)
                {
                    if ((param.LayerBit & (1 << (layerIndex + 1))) != 0)
                    {
                        firstPlane = Layer[layerIndex].IndexPlane;
                        lastPlane = Layer[layerIndex].IndexPlane + Layer[layerIndex].NumberOfPlane - 1;
                        for (planeIndex = firstPlane; planeIndex <= lastPlane; planeIndex++)
                        {
                            if (Plane[planeIndex].Focus >= param.MinFocus && Plane[planeIndex].Focus <= param.MaxFocus)
                            {
                                PolygonParam.ColorA = Plane[planeIndex].A;
                                // Alpha is scaled by the table entry for the plane's focus over
                                // 255, so an entry of 255 keeps it unchanged.
                                if (param.TblWightFocus.IsValid == true)
                                {
                                    PolygonParam.ColorA = (PolygonParam.ColorA * param.TblWightFocus.Tbl[Plane[planeIndex].Focus]) / 255;
                                }

                                for (elementIndex = 0; elementIndex < Plane[planeIndex].NumberOfElement; elementIndex++)
                                {
                                    // The first and last contour of each plane are flagged for
                                    // Polygon.Decode, which receives the contours one at a time as
                                    // slices of Point starting at their Element offsets.
                                    if (elementIndex == 0)
                                    {
                                        isStart = true;
                                    }
                                    else
                                    {
                                        isStart = false;
                                    }

                                    if (elementIndex == Plane[planeIndex].NumberOfElement - 1)
                                    {
                                        isEnd = true;
                                    }
                                    else
                                    {
                                        isEnd = false;
                                    }

                                    element = Plane[planeIndex].IndexElement + elementIndex;
                                    PolygonParam.NumberOfPoint = Element[element + 1] - Element[element];
                                    PolygonParam.PolygonData = Point;
                                    PolygonParam.OffsetData = Element[element];
                                    Polygon.Decode(PolygonParam, isStart, isEnd, false);
                                }
                            }
                        }
                    }
                }
                param.Common.CancelToken.ThrowIfCancellationRequested();
                if (param.ShadowDiffuse > 0)
                {
                    // Radius at least 1: ShadowDiffuse 10 with SizeR 4800 gives 100.
                    blur = CoreMath.Max(1, (param.ShadowDiffuse * SizeR) / 480);
                    dest.Blur(blur, 10, 11, null);
                }

                param.Common.CancelToken.ThrowIfCancellationRequested();
                fixed (byte* bitmap = &dest.Bitmap[0])
                {
                    for (row = 0; row < dest.SizeY; row++)
                    {
                        byte* pixel = bitmap + dest.GetIndex(0, row, 0);
                        for (column = 0; column < dest.SizeX; column++)
                        {
                            // Darkening uses mask + 1 over 256. A mask of 127 halves a channel
                            // (200 becomes 100), 255 brings it to 0, and a zero mask leaves the
                            // pixel untouched.
                            shadow = pixel[10] + 1;
                            if (shadow > 1)
                            {
                                pixel[2] = (byte) (pixel[2] - ((pixel[2] * shadow) / 256));
                                pixel[1] = (byte) (pixel[1] - ((pixel[1] * shadow) / 256));
                                *pixel = (byte) (*pixel - ((*pixel * shadow) / 256));
                            }

                            pixel += dest.SizeP;
                        }
                    }
                }
            }

            // The colour pass resets the shadow settings: RGB starts at channel 0 with no offset.
            // Channel 6 receives alpha and code output only when WriteToCode is nonzero.
            PolygonParam.IndexLayerRGB = 0;
            PolygonParam.IndexLayerAlpha = -1;
            PolygonParam.Code = -1;
            PolygonParam.MoveX = 0;
            PolygonParam.MoveY = 0;
            if (param.WriteToCode != 0)
            {
                PolygonParam.IndexLayerAlpha = 6;
            }

            for (layerIndex = 0; layerIndex < NumberOfLayer; layerIndex++)
            {
                if ((param.LayerBit & (1 << (layerIndex + 1))) != 0)
                {
                    firstPlane = Layer[layerIndex].IndexPlane;
                    lastPlane = Layer[layerIndex].IndexPlane + Layer[layerIndex].NumberOfPlane - 1;
                    for (planeIndex = firstPlane; planeIndex <= lastPlane; planeIndex++)
                    {
                        if (Plane[planeIndex].Focus >= param.MinFocus && Plane[planeIndex].Focus <= param.MaxFocus)
                        {
                            PolygonParam.ColorR = Plane[planeIndex].R;
                            PolygonParam.ColorG = Plane[planeIndex].G;
                            PolygonParam.ColorB = Plane[planeIndex].B;
                            PolygonParam.ColorA = Plane[planeIndex].A;
                            if (param.TblWightFocus.IsValid == true)
                            {
                                PolygonParam.ColorA = (PolygonParam.ColorA * param.TblWightFocus.Tbl[Plane[planeIndex].Focus]) / 255;
                            }

                            if (param.WriteToCode != 0)
                            {
                                // Code stays -1 unless codes are written, in which case each
                                // plane's code goes out with its colour.
                                PolygonParam.Code = Plane[planeIndex].Code;
                            }

                            for (elementIndex = 0; elementIndex < Plane[planeIndex].NumberOfElement; elementIndex++)
                            {
                                if (elementIndex == 0)
                                {
                                    isStart = true;
                                }
                                else
                                {
                                    isStart = false;
                                }

                                if (elementIndex == Plane[planeIndex].NumberOfElement - 1)
                                {
                                    isEnd = true;
                                }
                                else
                                {
                                    isEnd = false;
                                }

                                element = Plane[planeIndex].IndexElement + elementIndex;
                                PolygonParam.NumberOfPoint = Element[element + 1] - Element[element];
                                PolygonParam.PolygonData = Point;
                                PolygonParam.OffsetData = Element[element];
                                Polygon.Decode(PolygonParam, isStart, isEnd, false);
                            }
                        }
                    }
                }
            }
        }
    }
}
