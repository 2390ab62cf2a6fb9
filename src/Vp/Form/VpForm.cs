/*
 * Warps the canvas and its abstract layer through a deformable control grid. Exe sizes a grid of
 * at most 128 cells on the longer side, and Init spaces its points evenly in 1/256-pixel units.
 * Each enabled deformation then moves the points in a fixed order. All steps share the Grid array,
 * the WorkRect scratch rectangle and the IsDeformed flag. Each grid point holds the source
 * position that its output location samples, so MapReal and MapAbstract resample the layers by
 * interpolating first between grid points and then between pixels. When no step set IsDeformed,
 * the grid is not used and plain copies are made instead.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using BRANENO.Lib;
using BRANENO.Vp.Base;
using BRANENO.Lib.Color;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Table;
using BRANENO.Lib.Table.Create;
using BRANENO.Lib.Count;
using BRANENO.Lib.Dab;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Abstract;
using BRANENO.Lib.Sort;
using BRANENO.Lib.Sample;
using BRANENO.Lib.IO;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Enum;
using BRANENO.Lib.Random;
using BRANENO.Lib.String;

namespace BRANENO.Vp.Form
{
    public class VpForm
    {
        /// <summary>
        /// Used both as an offset added to ImageID to seed the zigzag noise and as index 7: Relax
        /// adds it to a pixel's byte index, and Zigzag and Aspect pass it to GetValue.
        /// </summary>
        private const int RandomMagic = 7;
        /// <summary>
        /// Cell count on the longer canvas side. Zigzag and Aspect also use it as the neutral
        /// midpoint 128 when centring noise and awareness values.
        /// </summary>
        private const int GRIDSIZE = 128;
        private const int GRIDMIN = 20;
        /// <summary>
        /// Fixed-point unit: grid coordinates count 256 per pixel, and a degree or weight divided
        /// by SCALE acts as a fraction of 256, so degree 64 means one quarter.
        /// </summary>
        private const int SCALE = 256;
        /// <summary>
        /// One ghost ring around the grid, so the neighbour reads at the edges (ptr0 - 1, ptr0 -
        /// SCAN and their +1 counterparts) stay inside the array.
        /// </summary>
        private const int MARGIN = 1;
        /// <summary>
        /// Row stride of Grid: 128 cells need 129 points, plus one margin on each side, giving 131.
        /// </summary>
        private const int SCAN = GRIDSIZE + 2 * MARGIN + 1;
        private VpFormParam Param;
        CoreBitmapLayer Canvas;
        CoreBitmapLayer Abstract;
        CoreAbstract Awareness;
        /// <summary>
        /// Every loop starts from Grid[MARGIN, MARGIN], so grid point (x, y) sits at data0 + y *
        /// SCAN + x.
        /// </summary>
        private CorePointSt[,] Grid = new CorePointSt[SCAN, SCAN];
        /// <summary>
        /// These are cell counts, so points run from 0 to GridXn and from 0 to GridYn inclusive.
        /// </summary>
        private int GridXn;
        private int GridYn;
        private int SizeX;
        private int SizeY;
        /// <summary>
        /// Set by every step that changes the grid except Relax. While it stays false, Fix and
        /// MapReal do nothing and MapAbstract copies instead of resampling.
        /// </summary>
        private bool IsDeformed;
        private FractalNoise NoiseX = new FractalNoise();
        private FractalNoise NoiseY = new FractalNoise();
        /// <summary>
        /// Scratch rectangle written by GetBoundRect for ZoomRect, Shear, Aspect and FitBoundRect;
        /// each use overwrites it.
        /// </summary>
        private CoreRect WorkRect = new CoreRect();
        /// <summary>
        /// Arguments for CardioidCore: the center, the power, and a scale (Kx, Ky) and offset (Mx,
        /// My) applied after the radial factor.
        /// </summary>
        public struct VpFormCardioidParam
        {
            public double Power;
            public double Cx;
            public double Cy;
            public double Kx;
            public double Ky;
            public double Mx;
            public double My;
        }

        /// <summary>
        /// The deformations all act on the same grid in this order, so later steps see earlier
        /// results. Aspect, Shear and Cardioid measure the bounding box that the earlier steps
        /// left.
        /// </summary>
        public void Exe(VpFormParam param)
        {
            Param = param;
            Canvas = Param.Common.Canvas;
            Abstract = Param.Common.Abstract;
            Awareness = Param.Common.Awareness;
            SizeX = Canvas.SizeX;
            SizeY = Canvas.SizeY;
            // Example: 800 by 600 gives 128 by 96 cells. 4000 by 100 would give 3 rows, which
            // GRIDMIN raises to 20.
            if (SizeX >= SizeY)
            {
                GridXn = GRIDSIZE;
                GridYn = CoreMath.Max(GRIDMIN, GridXn * SizeY / SizeX);
            }
            else
            {
                GridYn = GRIDSIZE;
                GridXn = CoreMath.Max(GRIDMIN, GridYn * SizeX / SizeY);
            }
            // Init must follow the size and cell-count setup because it spreads the points over
            // SizeX and SizeY.
            Init();

            ZoomRect(Param.ZoomRect);
            ZoomPoint(Param.ZoomPoint);
            Aspect(Param.Aspect);
            Skelton(Param.Skelton);
            Cardioid(Param.Cardioid);
            Rift(Param.Rift);
            Shear(Param.Shear);
            // dim 200 becomes a noise scale of 2.0. The weights SCALE and GRIDSIZE give full
            // displacement where awareness is 0 and about half where it is high.
            Zigzag(Param.Zigzag, 200, SCALE, GRIDSIZE);
            // Relax runs after all other steps, so its averaging acts on their combined result.
            Relax(Param.Relax);

            // Clamps the points into the canvas before sampling, so both mapping steps read source
            // positions inside the image.
            Fix();

            Param.Common.CancelToken.ThrowIfCancellationRequested();

            // MapReal reads bytes 0–2 and writes the warped result into bytes 3–5 of the same
            // pixels.
            MapReal();

            MapAbstract();

            Param.Common.CancelToken.ThrowIfCancellationRequested();
            // Without a deformation MapReal wrote nothing. This branch calls CopyChannel with its
            // first two arguments swapped relative to the deformed path.
            if (IsDeformed == false)
            {
                Canvas.CopyChannel(3, 0, 3);
                return;
            }
            Canvas.CopyChannel(0, 3, 3);
        }

        public unsafe void Init()
        {
            // Resets the flag so a reused instance starts undeformed.
            IsDeformed = false;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                CorePointSt* ptr0;
                for (int y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (int x = 0; x <= GridXn; x++)
                    {
                        // Point x gets SCALE * SizeX * x / GridXn, so x = GridXn lands exactly on
                        // the right edge SCALE * SizeX. The long cast keeps this product from
                        // overflowing int for wide images.
                        ptr0->x = (int)((long)SCALE * SizeX * x / GridXn);
                        ptr0->y = (int)((long)SCALE * SizeY * y / GridYn);
                        ptr0++;
                    }
                }

                // Copies the first and last points of each row into the left and right margin, so
                // edge neighbour reads return the edge point itself.
                ptr0 = data0;
                for (int y = 0; y <= GridYn; y++)
                {
                    *(ptr0 - 1) = *ptr0;
                    *(ptr0 + GridXn + 1) = *(ptr0 + GridXn);
                    ptr0 += SCAN;
                }
                // Does the same for the top and bottom margin rows.
                ptr0 = data0;
                for (int x = 0; x <= GridXn; x++)
                {
                    *(ptr0 - SCAN) = *(ptr0);
                    *(ptr0 + (GridYn + 1) * SCAN) = *(ptr0 + GridYn * SCAN);
                    ptr0++;
                }
            }
        }

        /// <summary>
        /// Clamps each inner point to 0..SCALE*SizeX and 0..SCALE*SizeY; margin cells are left as
        /// they are.
        /// </summary>
        public unsafe void Fix()
        {
            if (IsDeformed == false)
            {
                return;
            }
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                int x;
                int y;
                CorePointSt* ptr0;
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        CoreMath.MinMaxLimit(ref ptr0->x, 0, SCALE * SizeX);
                        CoreMath.MinMaxLimit(ref ptr0->y, 0, SCALE * SizeY);
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the bound and grows it over every inner point, giving the grid's extent in SCALE
        /// units. Margin points are ignored.
        /// </summary>
        public unsafe void GetBoundRect(ref CoreRect bound)
        {
            bound.InitBound();
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                int x;
                int y;
                CorePointSt* ptr0;
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        bound.SetBound(ptr0->x, ptr0->y);
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Linearly maps the grid's current extent onto dstBound. Widths are divided by SCALE
        /// first, so the ratio is in whole pixels. Example: a grid spanning 200 px fitted into 100
        /// px moves a point 25600 units right of its left edge to 12800 units right of dstBound.x1.
        /// </summary>
        public unsafe void FitBoundRect(CoreRect dstBound)
        {
            GetBoundRect(ref WorkRect);

            int x;
            int y;
            int w1 = WorkRect.Width() / SCALE;  //変更前のサイズ
            int h1 = WorkRect.Height() / SCALE;
            int w2 = dstBound.Width() / SCALE;  //変更後のサイズ
            int h2 = dstBound.Height() / SCALE;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                CorePointSt* ptr0;
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        // The long cast keeps the offset times the new width from overflowing int.
                        ptr0->x = dstBound.x1 + (int)((long)(ptr0->x - WorkRect.x1) * w2 / w1);
                        ptr0->y = dstBound.y1 + (int)((long)(ptr0->y - WorkRect.y1) * h2 / h1);
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Pulls every point toward the center of the awareness whole rectangle, converted from
        /// awareness pixels to grid units, by degree/256 of its distance. Because the points are
        /// source positions, this enlarges that area in the output, and a negative degree pushes
        /// the points outward. Example: with degree 64, a point 1024 units right of the center
        /// moves 256 units toward it.
        /// </summary>
        public unsafe void ZoomRect(int degree)
        {
            if (degree == 0)
            {
                return;
            }
            IsDeformed = true;
            WorkRect.x1 = SCALE * SizeX * Awareness.AwareWholeRect.x1 / Awareness.SizeX;
            WorkRect.y1 = SCALE * SizeY * Awareness.AwareWholeRect.y1 / Awareness.SizeY;
            WorkRect.x2 = SCALE * SizeX * Awareness.AwareWholeRect.x2 / Awareness.SizeX;
            WorkRect.y2 = SCALE * SizeY * Awareness.AwareWholeRect.y2 / Awareness.SizeY;

            int x;
            int y;
            int cx = WorkRect.CenterX();
            int cy = WorkRect.CenterY();
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        ptr0->x += (cx - ptr0->x) * degree / SCALE;
                        ptr0->y += (cy - ptr0->y) * degree / SCALE;
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Works like ZoomRect, but each point moves toward the focus point nearest to it by
        /// Manhattan distance. Only a strictly smaller distance replaces the current choice, so
        /// ties go to the lower index.
        /// </summary>
        public unsafe void ZoomPoint(int degree)
        {
            if (degree == 0) return;
            if (Awareness.NumberOfFocusPoint <= 0) return;
            IsDeformed = true;
            int x;
            int y;
            int cx;
            int cy;
            int i;
            int a;
            int nearestX  = int.MaxValue;
            int nearestY = 0;
            int d;
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        nearestX = 0;
                        nearestY = 0;
                        a = int.MaxValue;
                        for (i = 0; i < Awareness.NumberOfFocusPoint; i++)
                        {
                            // Focus points are in awareness pixels and are rescaled to grid units
                            // again for each grid point.
                            cx = SCALE * SizeX * Awareness.FocusPoint[i].x / Awareness.SizeX;
                            cy = SCALE * SizeY * Awareness.FocusPoint[i].y / Awareness.SizeY;
                            d = Math.Abs(ptr0->x - cx) + Math.Abs(ptr0->y - cy);
                            if (d < a)
                            {
                                a = d;
                                nearestX = cx;
                                nearestY = cy;
                            }
                        }
                        ptr0->x += (nearestX - ptr0->x) * degree / SCALE;
                        ptr0->y += (nearestY - ptr0->y) * degree / SCALE;
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Shifts each point horizontally in proportion to its vertical distance from the center
        /// row of the current extent, and points on that row stay put. Example: with degree 32, a
        /// point 512 units above the center (smaller y) moves 64 units right.
        /// </summary>
        public unsafe void Shear(int degree)
        {
            if (degree == 0)
            {
                return;
            }
            IsDeformed = true;
            GetBoundRect(ref WorkRect);
            int x;
            int y;
            int cy = WorkRect.CenterY();
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        ptr0->x += (cy - ptr0->y) * degree / SCALE;
                        ptr0++;
                    }
                }
            }

        }

        /// <summary>
        /// Applies the CardioidCore radial factor around the center of the current extent, with
        /// Power = degree / 100. FitBoundRect then stretches the result back onto the extent
        /// measured beforehand, so the overall size is kept and only the distribution changes.
        /// </summary>
        public unsafe void Cardioid(int degree)
        {
            CoreRect bound = new CoreRect();
            if (degree == 0)
            {
                return;
            }
            IsDeformed = true;
            VpFormCardioidParam param;
            int x;
            int y;
            double wx;
            double wy;
            double kx = 1.0;
            double ky = 1.0;
            GetBoundRect(ref bound);
            // Kx, Ky, Mx and My are identity values, so CardioidCore reduces to center + offset *
            // k.
            param.Power = (double)degree * 0.01;
            param.Cx = bound.CenterX();
            param.Cy = bound.CenterY();
            param.Kx = 1.0;
            param.Ky = 1.0;
            param.Mx = 0.0;
            param.My = 0.0;

            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        wx = ptr0->x;
                        wy = ptr0->y;
                        CardioidCore(param, ref wx, ref wy);
                        // kx and ky are 1.0, so this only truncates the double result back to int.
                        ptr0->x = (int)(param.Cx + (wx - param.Cx) * kx);
                        ptr0->y = (int)(param.Cy + (wy - param.Cy) * ky);
                        ptr0++;
                    }
                }
            }
            FitBoundRect(bound);
        }

        /// <summary>
        /// Scales the offset from the center by k = 1 - sin(atan(dy / |dx|)) * Power. The sine
        /// equals dy divided by the distance, so points at larger y move inward and points at
        /// smaller y move outward, most strongly straight below or above the center. Example: Power
        /// 0.5 with dx = dy = 100 gives k ≈ 0.65. With Power above 1, k turns negative straight
        /// below the center, and those points land on the opposite side.
        /// </summary>
        public unsafe void CardioidCore(VpFormCardioidParam param, ref double x, ref double y)
        {
            double dx = x - param.Cx;
            double dy = y - param.Cy;
            double angle;
            double k;
            // Here dy / |dx| would divide by zero, so the vertical cases use the limit values
            // directly. When dy is also 0 the point is the center, and k has no effect.
            if (dx == 0.0)
            {
                if (dy > 0.0)
                {
                    k = 1.0 - param.Power;
                }
                else
                {
                    k = 1.0 + param.Power;
                }
            }
            else
            {
                angle = Math.Atan(dy / Math.Abs(dx));
                k = 1.0 - Math.Sin(angle) * param.Power;
            }
            x = ((param.Cx + dx * k) * param.Kx) + param.Mx;
            y = ((param.Cy + dy * k) * param.Ky) + param.My;
        }

        /// <summary>
        /// Adds smooth fractal-noise displacement to every point. Both noise fields are seeded from
        /// ImageID, so an image always gets the same pattern, and x and y use different seeds.
        /// amplitude works out to max(SizeX, SizeY) * degree grid units, which is degree/256 of the
        /// longer side in pixels.
        /// </summary>
        public unsafe void Zigzag(int degree, int dim, int wightL, int wightH)
        {
            if (degree == 0)
            {
                return;
            }
            IsDeformed = true;
            NoiseX.Setup((double)dim * 0.01, 255);
            NoiseY.Setup((double)dim * 0.01, 255);
            // The fields are sized to one sample per grid point, so SmoothGet is indexed by grid
            // index.
            NoiseX.New(GridXn + 1, GridYn + 1, false, Param.Common.ImageID + RandomMagic);
            NoiseY.New(GridXn + 1, GridYn + 1, false, Param.Common.ImageID + RandomMagic + 1);

            int x;
            int y;
            int amplitude = SCALE * CoreMath.Max(SizeX, SizeY) * degree / SCALE;
            int w;
            int a;
            int wight;
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        a = Awareness.GetValue(ptr0->x, ptr0->y, RandomMagic, SCALE * SizeX, SCALE * SizeY);
                        // The weight runs from wightL at awareness 0 toward wightH as awareness
                        // rises. With the 256 and 128 that Exe passes, a = 255 gives 129, roughly
                        // halving the motion.
                        wight = wightL + (wightH - wightL) * a / SCALE;
                        w = amplitude * wight / SCALE;
                        // Subtracting GRIDSIZE centres the noise, so a sample of 128 leaves the
                        // point unmoved.
                        ptr0->x += w * (NoiseX.SmoothGet(x, y) - GRIDSIZE) / GRIDSIZE;
                        ptr0->y += w * (NoiseY.SmoothGet(x, y) - GRIDSIZE) / GRIDSIZE;
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Changes the local aspect ratio around the center of the current extent, in a direction
        /// set by the awareness value a at each point. For positive degree, a below 128 moves
        /// points away from the center horizontally and toward it vertically, a = 128 moves
        /// nothing, and a above 128 does the reverse. Example: degree 64 and a = 0 give kx = -64
        /// and ky = 64. A point 1024 units right of the center moves 256 units further right, and
        /// one 1024 units below it moves 256 units up.
        /// </summary>
        public unsafe void Aspect(int degree)
        {
            if (degree == 0)
            {
                return;
            }
            IsDeformed = true;
            GetBoundRect(ref WorkRect);
            int x;
            int y;
            int cx = WorkRect.CenterX();
            int cy = WorkRect.CenterY();
            int kx;
            int ky;
            int a;

            //中心部分
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                for (y = 0; y <= GridYn; y++)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        a = Awareness.GetValue(ptr0->x, ptr0->y, RandomMagic, SCALE * SizeX, SCALE * SizeY);

                        if (a < GRIDSIZE)
                        {
                            kx = -(degree * (GRIDSIZE - a) / GRIDSIZE);
                            ky = -kx;
                        }
                        else
                        {
                            kx = degree * (a - GRIDSIZE) / GRIDSIZE;
                            ky = -kx;
                        }
                        ptr0->x += (cx - ptr0->x) * kx / SCALE;
                        ptr0->y += (cy - ptr0->y) * ky / SCALE;
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Moves each point along the gradient of awareness channel 9, which is first filled by
        /// CopyChannel(9, 7, 1) and then blurred by Gaussian(32, 9). The displacement is the
        /// central difference times degree times the value k at that pixel, so points shift most
        /// where the value is high and changing. The change to channel 9 stays in the shared
        /// awareness bitmap.
        /// </summary>
        public unsafe void Skelton(int degree)
        {
            if (degree == 0)
            {
                return;
            }
            IsDeformed = true;
            Awareness.Abstract.CopyChannel(9, 7, 1);
            Awareness.Abstract.Gaussian(32, 9);

            int x;
            int y;
            int px;
            int py;
            int k;
            int sx;
            int sy;
            // sp and sl are the byte steps to the next pixel and to the next line, used for the
            // horizontal and vertical differences.
            int sp = Awareness.Abstract.SizeP;
            int sl = Awareness.Abstract.SizeL;
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                fixed (byte* data1 = &Awareness.Abstract.Bitmap[0])
                {
                    byte* ptr1;
                    for (y = 0; y <= GridYn; y++)
                    {
                        ptr0 = data0 + y * SCAN;
                        for (x = 0; x <= GridXn; x++)
                        {
                            px = Awareness.SizeX * ptr0->x / (SizeX * SCALE);
                            py = Awareness.SizeY * ptr0->y / (SizeY * SCALE);
                            // Clamping to 1..Size-2 keeps the neighbours one pixel away on each
                            // side inside the bitmap.
                            px = CoreMath.MinMax(px, 1, Awareness.SizeX - 2);
                            py = CoreMath.MinMax(py, 1, Awareness.SizeY - 2);
                            ptr1 = data1 + Awareness.Abstract.GetIndex(px, py, 9);
                            k = *ptr1;
                            sx = SizeX * (*(ptr1 + sp) - *(ptr1 - sp)) / SCALE;
                            sy = SizeY * (*(ptr1 + sl) - *(ptr1 - sl)) / SCALE;
                            ptr0->x += sx * degree * k;
                            ptr0->y += sy * degree * k;
                            ptr0++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the grid vertically: columns left of GridXn / 2 move up by d and the rest move
        /// down by d. d is SizeY * degree units, which is degree/256 of the height. Example: SizeY
        /// 1024 and degree 2 give d = 2048 units, an 8-pixel shift each way.
        /// </summary>
        public unsafe void Rift(int degree)
        {
            if (degree == 0)
            {
                return;
            }
            IsDeformed = true;
            int x;
            int y;
            int d = (int)((long)SCALE * SizeY * degree / SCALE);
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                for (y = 0; y <= GridYn; ++y)
                {
                    ptr0 = data0 + y * SCAN;
                    for (x = 0; x <= GridXn; x++)
                    {
                        if (x < GridXn / 2)
                        {
                            ptr0->y -= d;
                        }
                        else
                        {
                            ptr0->y += d;
                        }
                        ptr0++;
                    }
                }
            }
        }

        /// <summary>
        /// Runs degree rounds of smoothing, each made of a forward raster pass and a backward one.
        /// Each point is pulled toward the average of its four neighbours, and neighbours already
        /// visited in the pass hold their new values, so alternating the direction spreads changes
        /// both ways. Unlike the other steps, Relax leaves IsDeformed unchanged.
        /// </summary>
        public unsafe void Relax(int degree)
        {
            if (degree <= 0)
            {
                return;
            }
            int x;
            int y;
            int i;
            int a;
            CorePointSt* ptr0;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                fixed (byte* data1 = &Awareness.Abstract.Bitmap[0])
                {
                    for (i = 0; i < degree; i++)
                    {
                        // 左から右へ
                        for (y = 0; y <= GridYn; y++)
                        {
                            ptr0 = data0 + y * SCAN;
                            for (x = 0; x <= GridXn; x++)
                            {
                                // The weight is byte 7 (RandomMagic) of the awareness pixel found
                                // by scaling the grid index, not the point's position, to the
                                // awareness size.
                                a = data1[Awareness.Abstract.GetIndex(Awareness.Abstract.SizeX * x / (GridXn + 1), Awareness.Abstract.SizeY * y / (GridYn + 1))
                                    + RandomMagic];

                                // A valid TblRelax remaps the byte first. The +1 makes a byte of
                                // 255 give 256, which moves the point all the way to the average.
                                if (Param.TblRelax.IsValid == true)
                                {
                                    a = Param.TblRelax.Tbl[a] + 1;
                                }
                                else
                                {
                                    a = a + 1;
                                }
                                // Edge columns are pinned to x = 0 or the right edge, but their y
                                // is still relaxed. Copying y into the margin gives the edge point
                                // a ghost neighbour equal to itself for that y average.
                                if (x == 0)
                                {
                                    ptr0->x = 0;
                                    (ptr0 - 1)->y = ptr0->y;
                                }
                                else if (x == GridXn)
                                {
                                    ptr0->x = SCALE * SizeX;
                                    (ptr0 + 1)->y = ptr0->y;
                                }
                                else
                                {
                                    // Example: a neighbour average of 1000, a current 900 and a =
                                    // 128 move x to 950.
                                    ptr0->x += ((ptr0[1].x + ptr0[SCAN].x + (ptr0 - 1)->x + (ptr0 - SCAN)->x) / 4 - ptr0->x) * a / SCALE;
                                }
                                // Pins the top and bottom rows the same way: y is fixed, and x is
                                // copied into the margin row.
                                if (y == 0)
                                {
                                    ptr0->y = 0;
                                    (ptr0 - SCAN)->x = ptr0->x;
                                }
                                else if (y == GridYn)
                                {
                                    ptr0->y = SCALE * SizeY;
                                    (ptr0 + SCAN)->x = ptr0->x;
                                }
                                else
                                {
                                    ptr0->y += ((ptr0[1].y + ptr0[SCAN].y + (ptr0 - 1)->y + (ptr0 - SCAN)->y) / 4 - ptr0->y) * a / SCALE;
                                }
                                ptr0++;
                            }
                        }
                        //右から左へ
                        for (y = GridYn; y >= 0; y--)
                        {
                            // Starts at the last point of the row and walks left with ptr0--.
                            ptr0 = data0 + y * SCAN + GridXn;
                            for (x = GridXn; x >= 0; x--)
                            {
                                a = data1[Awareness.Abstract.GetIndex(Awareness.Abstract.SizeX * x / (GridXn + 1), Awareness.Abstract.SizeY * y / (GridYn + 1))
                                    + RandomMagic];

                                if (Param.TblRelax.IsValid == true)
                                {
                                    a = Param.TblRelax.Tbl[a] + 1;
                                }
                                else
                                {
                                    a = a + 1;
                                }
                                if (x == 0)
                                {
                                    ptr0->x = 0;
                                    (ptr0 - 1)->y = ptr0->y;
                                }
                                else if (x == GridXn)
                                {
                                    ptr0->x = SCALE * SizeX;
                                    (ptr0 + 1)->y = ptr0->y;
                                }
                                else
                                {
                                    ptr0->x += ((ptr0[1].x + ptr0[SCAN].x + (ptr0 - 1)->x + (ptr0 - SCAN)->x) / 4 - ptr0->x) * a / SCALE;
                                }
                                if (y == 0)
                                {
                                    ptr0->y = 0;
                                    (ptr0 - SCAN)->x = ptr0->x;
                                }
                                else if (y == GridYn)
                                {
                                    ptr0->y = SCALE * SizeY;
                                    (ptr0 + SCAN)->x = ptr0->x;
                                }
                                else
                                {
                                    ptr0->y += ((ptr0[1].y + ptr0[SCAN].y + (ptr0 - 1)->y + (ptr0 - SCAN)->y) / 4 - ptr0->y) * a / SCALE;
                                }
                                ptr0--;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each output pixel, finds its grid cell and the fractions xp and yp (in 1/256). It
        /// bilinearly interpolates the four corner points to get a source position, then bilinearly
        /// samples BGR from canvas bytes 0–2 at that position. Example: 800 by 600 with 96 rows and
        /// y = 300 gives v1 = 12288, row cell 48 and fraction 0.
        /// </summary>
        public unsafe void MapReal()
        {
            if (IsDeformed == false)
            {
                return;
            }
            int x, y, xx, yy, xf, yf;
            int x1, y1, x2, y2, x3, y3, x4, y4, xp, yp;
            int dotR, dotG, dotB;
            int dotR0, dotG0, dotB0;
            int dotR1, dotG1, dotB1;
            byte* ptr0;
            byte* ptr1;
            CorePointSt* ptr2;
            fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
            {
                fixed (byte* data1 = &Canvas.Bitmap[0])
                {
                    for (y = 0; y < SizeY; y++)
                    {
                        ptr0 = data1 + Canvas.GetIndex(0, y);
                        int v1 = SCALE * GridYn * y / SizeY;
                        yf = v1 / (SCALE);
                        yp = v1 % (SCALE);
                        for (x = 0; x < SizeX; x++)
                        {
                            int v0 = SCALE * GridXn * x / SizeX;
                            xf = v0 / SCALE;
                            xp = v0 % (SCALE);
                            // v1 / SCALE is the row cell, which is at most GridYn - 1 for any y
                            // below SizeY, so the row below is still a grid point; the same holds
                            // for columns.
                            ptr2 = data0 + (v1 / SCALE) * SCAN + xf;
                            x1 = ptr2->x;
                            y1 = ptr2->y;
                            x2 = (ptr2 + 1)->x;
                            y2 = (ptr2 + 1)->y;
                            x3 = (ptr2 + SCAN)->x;
                            y3 = (ptr2 + SCAN)->y;
                            x4 = (ptr2 + SCAN + 1)->x;
                            y4 = (ptr2 + SCAN + 1)->y;
                            x1 += (x2 - x1) * xp / SCALE;
                            y1 += (y2 - y1) * xp / SCALE;
                            x3 += (x4 - x3) * xp / SCALE;
                            y3 += (y4 - y3) * xp / SCALE;
                            x1 += (x3 - x1) * yp / SCALE;
                            y1 += (y3 - y1) * yp / SCALE;
                            // xf and yf are reused here for the source position's sub-pixel
                            // fraction.
                            xx = x1 / SCALE;
                            yy = y1 / SCALE;
                            xf = x1 % SCALE;
                            yf = y1 % SCALE;
                            // Clamping to Size - 2 keeps the right and lower neighbours in range,
                            // including a point exactly on the far edge at SCALE * SizeX.
                            xx = CoreMath.MinMax(xx, 0, SizeX - 2);
                            yy = CoreMath.MinMax(yy, 0, SizeY - 2);
                            ptr1 = data1 + Canvas.GetIndex(xx, yy);
                            dotB0 = *(ptr1 + 0);
                            dotG0 = *(ptr1 + 1);
                            dotR0 = *(ptr1 + 2);
                            dotB1 = *(ptr1 + Canvas.SizeP + 0);
                            dotG1 = *(ptr1 + Canvas.SizeP + 1);
                            dotR1 = *(ptr1 + Canvas.SizeP + 2);
                            // With no vertical fraction the lower row contributes nothing and is
                            // not read.
                            if (yf > 0)
                            {
                                ptr1 = data1 + Canvas.GetIndex(xx, yy + 1);
                                dotB = *(ptr1 + 0);
                                dotG = *(ptr1 + 1);
                                dotR = *(ptr1 + 2);
                                dotB0 += (dotB - dotB0) * yf / SCALE;
                                dotG0 += (dotG - dotG0) * yf / SCALE;
                                dotR0 += (dotR - dotR0) * yf / SCALE;
                                dotB = *(ptr1 + Canvas.SizeP + 0);
                                dotG = *(ptr1 + Canvas.SizeP + 1);
                                dotR = *(ptr1 + Canvas.SizeP + 2);
                                dotB1 += (dotB - dotB1) * yf / SCALE;
                                dotG1 += (dotG - dotG1) * yf / SCALE;
                                dotR1 += (dotR - dotR1) * yf / SCALE;
                            }
                            // Writes into bytes 3–5, so source bytes 0–2 are not overwritten while
                            // other pixels still sample them.
                            ptr0[3] = (byte)(dotB0 + (dotB1 - dotB0) * xf / SCALE);
                            ptr0[4] = (byte)(dotG0 + (dotG1 - dotG0) * xf / SCALE);
                            ptr0[5] = (byte)(dotR0 + (dotR1 - dotR0) * xf / SCALE);
                            ptr0 += Canvas.SizeP;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resamples the awareness abstract bitmap into Abstract through the same grid. Bytes 0–4
        /// take the top-left source pixel unchanged, bytes 5–7 are bilinearly interpolated, and
        /// byte 7 then passes through TblFocus.
        /// </summary>
        public unsafe void MapAbstract()
        {
            int aw = Awareness.Abstract.SizeX;
            int ah = Awareness.Abstract.SizeY;
            int ap = Awareness.Abstract.SizeP;
            int al = Awareness.Abstract.SizeL;

            if (IsDeformed == true)
            {
                int x, y, xx, yy, xf, yf;
                int x1, y1, x2, y2, x3, y3, x4, y4;
                int dot00, dot10, dot20, dot30, dot40, dot50, dot60, dot70;
                int dot54, dot64, dot74;
                int dot55, dot65, dot75, dot56, dot66, dot76;
                int xp, yp;

                byte* ptr0;
                byte* ptr1;
                CorePointSt* ptr2;
                fixed (CorePointSt* data0 = &Grid[MARGIN, MARGIN])
                {
                    fixed (byte* data1 = &Abstract.Bitmap[0])
                    {
                        fixed (byte* data2 = &Awareness.Abstract.Bitmap[0])
                        {
                            for (y = 0; y < ah; y++)
                            {
                                ptr0 = data1 + Abstract.GetIndex(0, y);
                                // Output rows span the awareness height ah, not the canvas height.
                                int v1 = SCALE * GridYn * y / ah;
                                yf = v1 / SCALE;
                                yp = v1 % SCALE;
                                for (x = 0; x < aw; x++)
                                {
                                    int v0 = SCALE * GridXn * x / aw;
                                    xf = v0 / SCALE;
                                    xp = v0 % SCALE;
                                    //グリッドのデータ
                                    ptr2 = data0 + (v1 / SCALE) * SCAN + xf;
                                    x1 = ptr2->x;
                                    y1 = ptr2->y;
                                    x2 = (ptr2 + 1)->x;
                                    y2 = (ptr2 + 1)->y;
                                    x3 = (ptr2 + SCAN)->x;
                                    y3 = (ptr2 + SCAN)->y;
                                    x4 = (ptr2 + SCAN + 1)->x;
                                    y4 = (ptr2 + SCAN + 1)->y;
                                    x1 += (x2 - x1) * xp / SCALE;
                                    y1 += (y2 - y1) * xp / SCALE;
                                    x3 += (x4 - x3) * xp / SCALE;
                                    y3 += (y4 - y3) * xp / SCALE;
                                    x1 += (x3 - x1) * yp / SCALE;
                                    y1 += (y3 - y1) * yp / SCALE;

                                    // Grid coordinates are in canvas scale; this rescales them to
                                    // awareness pixels, still in 1/256 units.
                                    x1 = x1 * aw / SizeX;
                                    y1 = y1 * ah / SizeY;

                                    xx = x1 / SCALE;
                                    yy = y1 / SCALE;
                                    xf = x1 % SCALE;
                                    yf = y1 % SCALE;
                                    xx = CoreMath.MinMax(xx, 0, aw - 2);
                                    yy = CoreMath.MinMax(yy, 0, ah - 2);

                                    ptr1 = data2 + Awareness.Abstract.GetIndex(xx, yy);
                                    dot00 = *(ptr1 + 0);
                                    dot10 = *(ptr1 + 1);
                                    dot20 = *(ptr1 + 2);
                                    dot30 = *(ptr1 + 3);
                                    dot40 = *(ptr1 + 4);
                                    dot50 = *(ptr1 + 5);
                                    dot60 = *(ptr1 + 6);
                                    dot70 = *(ptr1 + 7);
                                    dot54 = *(ptr1 + ap + 5);
                                    dot64 = *(ptr1 + ap + 6);
                                    dot74 = *(ptr1 + ap + 7);
                                    // dot55 and dot56 are the next line's pixel and its right
                                    // neighbour, blended in only when there is a vertical
                                    // fraction.
                                    if (yf > 0)
                                    {
                                        dot55 = *(ptr1 + al + 5);
                                        dot65 = *(ptr1 + al + 6);
                                        dot75 = *(ptr1 + al + 7);
                                        dot56 = *(ptr1 + al + ap + 5);
                                        dot66 = *(ptr1 + al + ap + 6);
                                        dot76 = *(ptr1 + al + ap + 7);
                                        dot50 += (dot55 - dot50) * yf / SCALE;
                                        dot54 += (dot56 - dot54) * yf / SCALE;
                                        dot60 += (dot65 - dot60) * yf / SCALE;
                                        dot64 += (dot66 - dot64) * yf / SCALE;
                                        dot70 += (dot75 - dot70) * yf / SCALE;
                                        dot74 += (dot76 - dot74) * yf / SCALE;
                                    }
                                    *(ptr0 + 0) = (byte)dot00;
                                    *(ptr0 + 1) = (byte)dot10;
                                    *(ptr0 + 2) = (byte)dot20;
                                    *(ptr0 + 3) = (byte)dot30;
                                    *(ptr0 + 4) = (byte)dot40;
                                    *(ptr0 + 5) = (byte)(dot50 + (dot54 - dot50) * xf / SCALE);
                                    *(ptr0 + 6) = (byte)(dot60 + (dot64 - dot60) * xf / SCALE);
                                    *(ptr0 + 7) = Param.TblFocus.Tbl[dot70 + (dot74 - dot70) * xf / SCALE];
                                    ptr0 += Abstract.SizeP;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without deformation the layer is copied whole, and channel 7 is remapped by
                // TblFocus, as in the deformed branch.
                Abstract.CopyMove(Awareness.Abstract, 12, 0, null, 0, null, (FuncBitmapCopyMix)null);
                Abstract.Table(7, Param.TblFocus.Tbl);
            }
        }

    }
}
