/*
 * Tests rectangle bounds and fitting, clamp and wrap helpers, a 256-step angle table, DDA line
 * stepping, layer copies that mix or resize through an optional table, bitmap import and export,
 * focus-aware element and rect finding, and stroke drawing. Helper methods build the fixtures.
 * Aware paints focus squares on a flat photo, Stroke draws a polyline into a 4-channel layer,
 * Block makes a small layer with a filled area, and Enlarged copies a layer into a 16x16 layer and
 * flattens it row by row.
 */
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using BRANENO.Lib.Abstract;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.BitmapDT;
using BRANENO.Lib.Draw;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.MathEx;
using Xunit;

namespace MirageFlickr.Tests
{
    public class LibGeometricTests
    {
        /// <summary>
        /// Flattens a rect to x1, y1, x2, y2 so it can be compared as an array.
        /// </summary>
        static int[] Box(CoreRect r) => new[] { r.x1, r.y1, r.x2, r.y2 };

        [Fact]
        public void CoreRect_BoundsScaleAndProportion()
        {
            var r = new CoreRect();
            r.InitBound();
            // The bound collects the points (3, 7) and (5, 2). FixBound then gives min 3, 2 and
            // exclusive max 5+1, 7+1, so the width is 6-3 = 3.
            r.SetBound(3, 7);
            r.SetBound(5, 2);
            r.FixBound();
            Assert.Equal(new[] { 3, 2, 6, 8 }, Box(r));     // x2, y2 exclusive after FixBound
            Assert.Equal(3, r.Width());
            // x 5 is the last column inside, and x 6 is out because x2 is exclusive.
            Assert.True(r.In(5, 7));
            Assert.False(r.In(6, 7));

            r.Set(0, 0, 100, 100);
            // 100 wide at 50% gives 50 wide around centre 50, so 25..75.
            r.Scale(50);                                      // percent, about the centre
            Assert.Equal(new[] { 25, 25, 75, 75 }, Box(r));

            r.Set(0, 0, 400, 400);
            // The default type fits 400x200 into the 400 square and centres it vertically, so y
            // runs 100..300. With Normal and a 1:2 ratio, the result is 200x400 at x 100..300.
            r.CorrectProportion(200, 100);                    // widest 2:1 inside, centred
            Assert.Equal(new[] { 0, 100, 400, 300 }, Box(r));
            r.Set(0, 0, 400, 400);
            r.CorrectProportion(100, 200, CoreRect.ProportionType.Normal);
            Assert.Equal(new[] { 100, 0, 300, 400 }, Box(r));
        }

        [Fact]
        public void CoreMath_ClampWrapAndArrays()
        {
            Assert.Equal(255, CoreMath.MinMax(300, 0, 255));
            // Limited(v, n) clamps into 0..n-1, so 256 gives 255 and -3 gives 0.
            Assert.Equal(255, CoreMath.Limited(256, 256));
            Assert.Equal(0, CoreMath.Limited(-3, 256));
            // Circular wraps by the period, so -1 becomes 255, and 260 wraps by 252 to 8.
            Assert.Equal(255, CoreMath.Circular(-1, 256));
            Assert.Equal(8, CoreMath.Circular(260, 252));

            int lo = 10, hi = 0;                              // VpStroke's run search
            // MaxLimit lowers lo to the limit 4, and MinLimit raises hi to 4.
            CoreMath.MaxLimit(ref lo, 4);
            CoreMath.MinLimit(ref hi, 4);
            Assert.Equal(4, lo);
            Assert.Equal(4, hi);

            var a = new byte[2];
            // Passing the array by ref lets InitArray replace the 2-element array with a 5-element
            // one filled with 7.
            CoreMath.InitArray(ref a, (byte)7, 5);
            Assert.Equal(new byte[] { 7, 7, 7, 7, 7 }, a);

            var stat = new CoreStat();
            stat.Init();
            stat.Set(-2);
            stat.Set(5);
            // Sum is -2 + 5 = 3. Length 8 is the inclusive span 5 - (-2) + 1.
            Assert.Equal(3, stat.Sum);
            Assert.Equal(8, stat.Length());
        }

        [Fact]
        public void CoreAngle_RoundTripAndTurnBetweenSegments()
        {
            var ang = new CoreAngle();
            for (int a = 0; a < 256; a++)
            {
                // For every step of the 256-step circle, a vector of length 1000 built from CosX
                // and SinX must map back to the same angle.
                Assert.Equal(a, ang.GetAngle(ang.CosX(a, 1000), ang.SinX(a, 1000)));
            }
            Assert.Equal(64, ang.GetAngle(0, 5));             // +y (screen down) is a quarter turn

            // GetSub gives the turn from segment (0,0)-(5,0) to the next segment on the same
            // 256-step scale, so 64 is a quarter turn.
            Assert.Equal(0, ang.GetSub(0, 0, 5, 0, 10, 0));   // straight on
            Assert.Equal(64, ang.GetSub(0, 0, 5, 0, 5, 5));   // right-angle turn
            // At the middle point (5, 0), the vectors to (0, 0) and (10, 0) point opposite ways,
            // giving -1.
            Assert.Equal(-1.0, CoreGeometric.AngleInnerProduct(0, 0, 5, 0, 10, 0), 6);
            // The point lies beyond the end (10, 0), so the distance is to that end, sqrt(9 + 16)
            // = 5, not the perpendicular 4.
            Assert.Equal(5.0, CoreGeometric.DistancePointToLimitedLine(13, 4, 0, 0, 10, 0), 6);
        }

        [Fact]
        public void CoreDDA_VisitsEveryPixelOfTheLine()
        {
            var dda = new CoreDDA();
            // Going from (0,0) to (5,-2) takes 5 steps along x, so with the end point included
            // there are 6 pixels.
            dda.Setup(0, 0, 5, -2, true);
            var pts = new System.Collections.Generic.List<int[]>();
            // The do-while records the start pixel before the first Next.
            do { pts.Add(new[] { dda.X, dda.Y }); } while (dda.Next());
            Assert.Equal(6, pts.Count);
            Assert.Equal(new[] { 0, 0 }, pts.First());
            Assert.Equal(new[] { 5, -2 }, pts.Last());
            // Neighbouring pixels must differ by exactly 1 in their larger coordinate change, so
            // the line has no gaps and no repeats.
            Assert.All(pts.Skip(1).Zip(pts, (p, q) => System.Math.Max(System.Math.Abs(p[0] - q[0]), System.Math.Abs(p[1] - q[1]))), d => Assert.Equal(1, d));

            dda.Setup(0, 0, 5, -2, false);
            int n = 1;
            while (dda.Next()) n++;
            Assert.Equal(5, n);                                // end point left out
        }

        [Fact]
        public void CoreBitmapLayer_CopyMoveMixesThroughFunc()
        {
            var dst = new CoreBitmapLayer(2);
            var src = new CoreBitmapLayer(2);
            dst.Setup(3, 2);                                   // one layer
            src.Setup(3, 2);
            dst.Set(100, 0, 1);
            src.Set(40, 0, 1);
            var tbl = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();

            // Inside the area, the mix averages dst 100 and src 40 to (100 + 40) / 2 = 70.
            dst.CopyMove(src, 1, 0, new CoreRect(1, 0, 3, 2), 0, null, (d, s) => (byte)((d + s) / 2));
            Assert.Equal(100, dst.Bitmap[dst.GetIndex(0, 0)]);          // outside the area
            Assert.Equal(70, dst.Bitmap[dst.GetIndex(1, 1)]);
            // The table turns the source 40 into 215, and max(70, 215) is 215.
            dst.CopyMove(src, 1, 0, null, 0, null, (d, s) => System.Math.Max(d, s), tbl);
            Assert.Equal(215, dst.Bitmap[dst.GetIndex(2, 1)]);          // table applied to the source
            // The casts make the null area and null mix resolve to a single overload.
            dst.CopyMove(src, 1, 0, (CoreRect)null, 0, null, (FuncBitmapCopyMix)null);
            Assert.Equal(40, dst.Bitmap[dst.GetIndex(2, 1)]);           // no func: plain copy
        }

        // Input of a source sub-area fills only its own size; Output24 of a one-channel layer takes only that channel
        [Fact]
        public void CoreBitmapLayerDT_InputAndOutputKeepToTheirAreaAndChannels()
        {
            var layer = new CoreBitmapLayer();
            layer.Setup(8, 8, 3);
            // Every byte starts at 7, so pixels outside the input area show up clearly.
            layer.Set(7, 0, 3);
            using (var src = new Bitmap(8, 8, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        src.SetPixel(x, y, Color.FromArgb(255, 200, 100, 50));
                CoreBitmapLayerDT.Input(layer, src, new CoreRect(0, 0, 4, 4), 3, 0, null, false);
            }
            // FromArgb(255, 200, 100, 50) is red 200, green 100, blue 50, and the layer stores it
            // as 50, 100, 200, so channel 0 holds blue.
            Assert.Equal(new byte[] { 50, 100, 200 }, layer.Bitmap.Skip(layer.GetIndex(3, 3)).Take(3).ToArray());
            Assert.Equal(new byte[] { 7, 7, 7 }, layer.Bitmap.Skip(layer.GetIndex(4, 3)).Take(3).ToArray());
            Assert.Equal(new byte[] { 7, 7, 7 }, layer.Bitmap.Skip(layer.GetIndex(0, 4)).Take(3).ToArray());

            var grey = new CoreBitmapLayer(ColorType.Gray);
            grey.Setup(2, 1);
            grey.Bitmap[grey.GetIndex(0, 0)] = 10;
            grey.Bitmap[grey.GetIndex(1, 0)] = 20;
            using (var dst = new Bitmap(2, 1, PixelFormat.Format24bppRgb))
            {
                // The grey values come out in blue only, with red and green at 0.
                CoreBitmapLayerDT.Output24(grey, dst, null, 0, 0, null, false);
                Assert.Equal(Color.FromArgb(255, 0, 0, 10), dst.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(255, 0, 0, 20), dst.GetPixel(1, 0));
            }
        }

        // a flat grey 64x48 photo whose focus layer holds the squares (x1, y1, x2, y2, focus), later ones on top
        static CoreAbstract Aware(params int[][] squares)
        {
            var photo = new CoreBitmapLayer();
            photo.Setup(64, 48, 3);
            photo.Set(128, 0, 3);
            var abst = new CoreAbstract();
            abst.Setup(photo, CoreAbstract.LEVEL_FOCUS, 64);
            // The focus layer is cleared first so that only the listed squares carry focus.
            abst.Abstract.Set(0, CoreAbstract.LAYER_FOCUS);
            foreach (int[] s in squares)
                abst.Abstract.Set(s[4], CoreAbstract.LAYER_FOCUS, new CoreRect(s[0], s[1], s[2], s[3]));
            abst.MakeAware();
            return abst;
        }

        [Fact]
        public void CoreAbstract_MakeAwareKeepsTheBestElementsAndRects()
        {
            // nested squares: edges at 12, 29 and 37 and two inner columns/rows; 34 lies within 37's margin
            CoreAbstract nested = Aware(new[] { 10, 10, 38, 38, 100 }, new[] { 12, 12, 30, 30, 200 });
            for (int k = 0; k < 2; k++)
                Assert.Equal(new[] { 12, 17, 22, 29, 37 }, Enumerable.Range(0, nested.NumberOfAwareElement[k]).Select(i => nested.AwareElement[k, i].Pos));

            // two separate squares: one rect on each
            CoreAbstract two = Aware(new[] { 30, 16, 38, 25, 240 }, new[] { 41, 24, 55, 34, 200 });
            var rects = two.AwareRect.Take(two.NumberOfAwareRect).ToArray();
            Assert.Equal(2, rects.Length);
            // Each point lies inside one square, (34, 20) in the first and (48, 29) in the second,
            // so each square must be covered by its own rect.
            Assert.Contains(rects, r => r.x1 <= 34 && 34 < r.x2 && r.y1 <= 20 && 20 < r.y2);
            Assert.Contains(rects, r => r.x1 <= 48 && 48 < r.x2 && r.y1 <= 29 && 29 < r.y2);
        }

        // draws the polyline (x, y pairs, radius 3) in full-alpha colour B 50, G 100, R 200 with alpha into channel 3
        static CoreBitmapLayer Stroke(params int[] xy)
        {
            var layer = new CoreBitmapLayer();
            layer.Setup(64, 64, 4);
            var draw = new CoreDraw();
            for (int i = 0; i < xy.Length; i += 2)
                draw.AddPoint(new CoreDrawPointSt { x = xy[i], y = xy[i + 1], r = 3 });
            draw.Decode(new CoreDrawParam
            {
                Bitmap = layer, IndexLayerRGB = 0, IndexLayerAlpha = 3, IndexPointS = 0, IndexPointE = xy.Length / 2 - 1,
                AjagScale = 4, ColorR = 200, ColorG = 100, ColorB = 50, ColorA = 255
            });
            return layer;
        }

        [Fact]
        public void CoreDraw_DrawsTheFinalSegmentInEveryBandWithFullAlpha()
        {
            CoreBitmapLayer flat = Stroke(10, 10, 30, 10, 50, 10);       // the final segment in a band already open
            // (20, 10) lies on the first segment and (40, 10) on the second, and both must get the
            // full colour and alpha 255.
            Assert.Equal(new byte[] { 50, 100, 200, 255 }, flat.Bitmap.Skip(flat.GetIndex(20, 10)).Take(4).ToArray());
            Assert.Equal(new byte[] { 50, 100, 200, 255 }, flat.Bitmap.Skip(flat.GetIndex(40, 10)).Take(4).ToArray());
            CoreBitmapLayer turn = Stroke(10, 50, 10, 20, 40, 10);       // the final segment alone in the bands above 17
            // (34, 12) lies on the final segment from (10, 20) to (40, 10): at x 34, y is 20 - 10
            // * 24 / 30 = 12.
            Assert.Equal(new byte[] { 50, 100, 200, 255 }, turn.Bitmap.Skip(turn.GetIndex(34, 12)).Take(4).ToArray());
        }

        // a 4x4 layer with the given margin, 200 in the area and 0 elsewhere
        static CoreBitmapLayer Block(int margin, CoreRect area)
        {
            var layer = new CoreBitmapLayer(margin);
            layer.Setup(4, 4, 1);
            layer.Set(0);
            // Only the given area is set to 200, and the rest stays 0.
            layer.Set(200, 0, area);
            return layer;
        }

        static byte[] Enlarged(CoreBitmapLayer src, byte[] tbl = null)
        {
            var dst = new CoreBitmapLayer();
            dst.Setup(16, 16, 1);
            // The 4x4 layer is copied into a 16x16 one, so sizes differ and the table, if any,
            // applies.
            dst.Copy(src, 1, 0, null, 0, null, tbl);
            // Index i reads pixel (i % 16, i / 16), row by row.
            return Enumerable.Range(0, 256).Select(i => dst.Bitmap[dst.GetIndex(i % 16, i / 16)]).ToArray();
        }

        [Fact]
        public void CoreBitmapLayer_CopyResizesThroughTheTableAndTheEdges()
        {
            // enlarging: a transposed source gives the transposed result, and no margin gives what a margin gives
            byte[] left = Enlarged(Block(2, new CoreRect(0, 0, 1, 4)));
            byte[] top = Enlarged(Block(2, new CoreRect(0, 0, 4, 1)));
            // top[(i % 16) * 16 + i / 16] is top's pixel at the swapped coordinates, so left must
            // equal the transpose of top.
            Assert.Equal(left, Enumerable.Range(0, 256).Select(i => top[(i % 16) * 16 + i / 16]));
            Assert.Equal(left, Enlarged(Block(0, new CoreRect(0, 0, 1, 4))));

            // the table applies when the sizes differ, enlarging, reducing or interpolating linearly
            byte[] invert = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
            // The table gives the same result as inverting each value of the table-free
            // enlargement.
            Assert.Equal(left.Select(v => invert[v]), Enlarged(Block(2, new CoreRect(0, 0, 1, 4)), invert));
            var small = new CoreBitmapLayer();
            small.Setup(2, 2, 1);
            small.Copy(Block(2, new CoreRect(0, 0, 4, 4)), 1, 0, null, 0, null, invert);
            // The uniform 200 area shrinks to 2x2 and goes through the table as 255 - 200 = 55.
            Assert.Equal(55, small.Bitmap[small.GetIndex(1, 1)]);
            var linear = new CoreBitmapLayer();
            linear.Setup(8, 8, 1);
            linear.CopyLinear(Block(2, new CoreRect(0, 0, 4, 4)), 1, 0, null, 0, null, invert);
            // Linear enlargement of the uniform block also gives 55 everywhere, so the table is
            // applied on this path too.
            Assert.Equal(55, linear.Bitmap[linear.GetIndex(3, 3)]);
        }
    }
}
