/*
 * Runs a chain of optional filters on the canvas colour and mixes the result back by a per-pixel
 * weight. Exe first makes bytes 0–2 and the RGB3 layers hold the same colour, copying in whichever
 * direction ChannelInDst selects. It then runs Slick, Gauss, Contrast and Blur in that order, each
 * only when its parameters enable it, checking for cancellation after each. Every filter edits
 * bytes 0–2 in place while Blur and Output read the RGB3 copy, which none of them alter. Exe
 * caches the bitmap and its sizes in fields that the public filter methods depend on, so it must
 * run before any of them.
 */
using BRANENO.Lib.Color;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Geometric;

namespace BRANENO.Vp.Blur
{
    public class VpBlur
    {
        /// <summary>
        /// Colour converter used only by Contrast; for one pixel, the H, S and L set by SetRgb are
        /// fed back through SetHsl.
        /// </summary>
        private readonly CoreColorXYZ Color =
            new CoreColorXYZ(CoreColorXYZ.Mode.RECT);

        /// <summary>
        /// Bit flags in param.Channel: ChannelInDst takes input from the RGB3 layers instead of
        /// RGB0, and ChannelOutSrc writes the final result to RGB3 instead of RGB0.
        /// </summary>
        public const int ChannelInDst = 0x01;
        public const int ChannelOutSrc = 0x02;

        // ##### 作業変数

        private CoreBitmapLayer Bitmap;
        /// <summary>
        /// Sizes cached by Exe; SizeP is the byte step to the next pixel and SizeL to the next row,
        /// as the pointer walks below use them.
        /// </summary>
        private int SizeX;
        private int SizeY;
        private int SizeP;
        private int SizeL;

        // #####

        public void Exe(VpBlurParam param)
        {
            // Every later method reads these fields, so they are valid only after Exe has set
            // them.
            Bitmap = param.Common.Canvas;
            SizeX = Bitmap.SizeX;
            SizeY = Bitmap.SizeY;
            SizeL = Bitmap.SizeL;
            SizeP = Bitmap.SizeP;

            // Either way both colour sets match after this copy, leaving a working copy in bytes
            // 0–2 and a reference copy in RGB3.
            if ((param.Channel & ChannelInDst) != 0)
            {
                Bitmap.CopyChannel(
                    (int)CoreBitmapLayer.Channel.RGB3,
                    (int)CoreBitmapLayer.Channel.RGB0,
                    3);
            }
            else
            {
                Bitmap.CopyChannel(
                    (int)CoreBitmapLayer.Channel.RGB0,
                    (int)CoreBitmapLayer.Channel.RGB3,
                    3);
            }

            // ブレ

            if (param.SlickLoop > 0 && param.SlickLen != 0 && param.SlickDir > 0)
            {
                // Runs only with at least one loop, a non-zero length and a positive direction
                // count.
                Slick(param);
            }

            param.Common.CancelToken.ThrowIfCancellationRequested();

            // hn(ハードネス)

            if (param.Soft > 0)
            {
                Gauss(param);
            }

            param.Common.CancelToken.ThrowIfCancellationRequested();

            // 明暗

            if (param.Spot != 0)
            {
                // The sign of Spot selects the lightness variant or the per-channel variant inside
                // Contrast.
                Contrast(param);
            }

            param.Common.CancelToken.ThrowIfCancellationRequested();

            // 局所ぼかし

            if (param.BlurL > 0 || param.BlurH > 0)
            {
                Blur(param);
            }

            param.Common.CancelToken.ThrowIfCancellationRequested();

            // 差分合成・反映

            Output(param);
        }

        /// <summary>
        /// Per pixel, weight = TblWight[byte 9], and the target gets copy + (filtered -
        /// copy)*weight/256, where copy is bytes 3–5 and filtered is bytes 0–2. Example: copy 100,
        /// filtered 180 and weight 64 give 120; weight 0 keeps the copy.
        /// </summary>
        public void Output(VpBlurParam param)
        {
            int index;

            if ((param.Channel & ChannelOutSrc) != 0)
            {
                index = (int)CoreBitmapLayer.Channel.RGB3;
            }
            else
            {
                index = (int)CoreBitmapLayer.Channel.RGB0;
            }

            if (param.TblWight.IsValid)
            {
                unsafe
                {
                    fixed (byte* p0 = &Bitmap.Bitmap[0])
                    {
                        for (var y = 0; y < SizeY; y++)
                        {
                            var p1 = p0 + Bitmap.GetIndex(0, y, 0);

                            for (var x = 0; x < SizeX; x++)
                            {
                                var weight = param.TblWight.Tbl[p1[9]];

                                for (var c = 0; c < 3; c++)
                                {
                                    (p1 + index)[c] = (byte)((p1 + 3)[c] + (p1[c] - (p1 + 3)[c]) * weight / 256);
                                }

                                p1 += SizeP;
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a table the filtered colour is used unchanged: it already sits in RGB0,
                // and is copied only when the target is elsewhere.
                if (index != 0)
                {
                    Bitmap.CopyChannel(
                        index,
                        (int)CoreBitmapLayer.Channel.RGB0,
                        3);
                }
            }
        }

        /// <summary>
        /// Raises local contrast by pushing each value further from its blurred neighbourhood by
        /// TblSpot[|difference|], clamped to 0..255. The blur radius is |Spot|*SizeR/400, at least
        /// 1; Spot 40 with SizeR 1000 gives 100. Negative Spot works on lightness only, positive
        /// Spot on bytes 0–2 one at a time.
        /// </summary>
        public void Contrast(VpBlurParam param)
        {
            var blur = CoreMath.Max(1, CoreMath.Abs(param.Spot) * Bitmap.SizeR / 400);

            if (param.Spot < 0)
            {
                unsafe
                {
                    fixed (byte* p0 = &Bitmap.Bitmap[0])
                    {
                        for (var y = 0; y < SizeY; y++)
                        {
                            var p = p0 + Bitmap.GetIndex(0, y, 0);

                            for (var x = 0; x < SizeX; x++)
                            {
                                // SetRgb receives byte 2 as red and byte 0 as blue; this first
                                // pass records each pixel's lightness in byte 10.
                                Color.SetRgb(p[2], p[1], p[0]);
                                p[10] = (byte)Color.L;
                                p += SizeP;
                            }
                        }

                        // The second pass compares each pixel's lightness with the value found in
                        // byte 10 after this blur.
                        Bitmap.Blur(
                            length: blur,
                            indexLayer: (int)CoreBitmapLayer.Channel.Edge0,
                            indexLayerWork: (int)CoreBitmapLayer.Channel.Edge1,
                            area: null);

                        for (var y = 0; y < SizeY; y++)
                        {
                            var p = p0 + Bitmap.GetIndex(0, y, 0);

                            for (var x = 0; x < SizeX; x++)
                            {
                                Color.SetRgb(p[2], p[1], p[0]);

                                // Example: lightness 120 against 100 gives dif 20; with
                                // TblSpot[20] = 10 the new lightness is 130.
                                var dif = Color.L - p[10];

                                if (dif != 0)
                                {
                                    if (dif > 0)
                                    {
                                        Color.L = CoreMath.Min(255, Color.L + param.TblSpot.Tbl[dif]);
                                    }
                                    else
                                    {
                                        Color.L = CoreMath.Max(0, Color.L - param.TblSpot.Tbl[-dif]);
                                    }

                                    // Only pixels with a non-zero dif go back through SetHsl, so
                                    // the others keep their exact bytes.
                                    Color.SetHsl(Color.H, Color.S, Color.L);

                                    p[2] = (byte)Color.R;
                                    p[1] = (byte)Color.G;
                                    p[0] = (byte)Color.B;
                                }

                                p += SizeP;
                            }
                        }
                    }
                }
            }
            else
            {
                unsafe
                {
                    fixed (byte* p0 = &Bitmap.Bitmap[0])
                    {
                        for (var c = 0; c < 3; c++)
                        {
                            // Channel c is copied to Edge0 and blurred there, leaving the channel
                            // itself unblurred for the comparison.
                            Bitmap.CopyChannel(
                                (int)CoreBitmapLayer.Channel.Edge0,
                                c,
                                1);

                            Bitmap.Blur(
                                length: blur,
                                indexLayer: (int)CoreBitmapLayer.Channel.Edge0,
                                indexLayerWork: (int)CoreBitmapLayer.Channel.Edge1,
                                area: null);

                            for (var y = 0; y < SizeY; y++)
                            {
                                var p = p0 + Bitmap.GetIndex(0, y, 0);

                                for (var x = 0; x < SizeX; x++)
                                {
                                    var dif = p[c] - p[(int)CoreBitmapLayer.Channel.Edge0];

                                    if (dif != 0)
                                    {
                                        if (dif > 0)
                                        {
                                            dif = CoreMath.Min(255, p[c] + param.TblSpot.Tbl[dif]);
                                        }
                                        else
                                        {
                                            dif = CoreMath.Max(0, p[c] - param.TblSpot.Tbl[-dif]);
                                        }

                                        p[c] = (byte)dif;
                                    }

                                    p += SizeP;
                                }
                            }
                        }
                    }
                }
            }
        }

        // ガウシアンフィルター（ハードネス）

        public void Gauss(VpBlurParam param)
        {
            // Edge-aware smoothing repeated Soft times: four sweeps, each from a different corner,
            // pull each pixel toward the mean of one horizontal and one vertical neighbour already
            // visited. A pixel changes only when cap = TblSoftCapa[byte 9] is positive and the
            // weighted colour difference does not exceed cap. minW is the blend weight reached
            // when the difference equals cap.
            var minW = param.SoftMinW;

            unsafe
            {
                fixed (byte* p0 = &Bitmap.Bitmap[0])
                fixed (byte* p1 = &param.TblSoftCapa.Tbl[0])
                {
                    for (var loop = 0; loop < param.Soft; loop++)
                    {
                        // CopyMargin runs before every sweep; each sweep starts one pixel in from
                        // the side it reads, so the neighbours it reads exist.
                        Bitmap.CopyMargin();

                        for (var y = 1; y < SizeY; y++)
                        {
                            var p = p0 + Bitmap.GetIndex(1, y, 0);

                            for (var x = 1; x < SizeX; x++)
                            {
                                // cap > 0 also keeps the division by cap below from dividing by
                                // zero.
                                var cap = p1[p[9]];

                                if (cap > 0)
                                {
                                    var rc = p[0];
                                    var rt = (p - SizeP)[0];
                                    var ru = (p - SizeL)[0];
                                    var gc = p[1];
                                    var gt = (p - SizeP)[1];
                                    var gu = (p - SizeL)[1];
                                    var bc = p[2];
                                    var bt = (p - SizeP)[2];
                                    var bu = (p - SizeL)[2];

                                    // Difference is the larger of the two neighbour gaps per
                                    // channel, weighted 28, 151 and 77 for bytes 0, 1 and 2; the
                                    // weights sum to 256, so dif stays within 0..255.
                                    var dif =
                                        (28 * CoreMath.Max(CoreMath.Abs(rt - rc), CoreMath.Abs(ru - rc)) +
                                        151 * CoreMath.Max(CoreMath.Abs(gt - gc), CoreMath.Abs(gu - gc)) +
                                        77 * CoreMath.Max(CoreMath.Abs(bt - bc), CoreMath.Abs(bu - bc))) / 256;

                                    if (dif <= cap)
                                    {
                                        // Blend weight falls linearly from 256 at dif 0 to minW at
                                        // dif = cap. Example: minW 64, cap 40 and dif 10 give 64 +
                                        // 192*30/40 = 208.
                                        var capa = minW + (256 - minW) * (cap - dif) / cap;

                                        if (capa > 0)
                                        {
                                            // Neighbours behind were changed earlier in the same
                                            // sweep, so smoothing carries along the sweep
                                            // direction.
                                            p[0] = (byte)(rc + ((rt + ru) / 2 - rc) * capa / 256);
                                            p[1] = (byte)(gc + ((gt + gu) / 2 - gc) * capa / 256);
                                            p[2] = (byte)(bc + ((bt + bu) / 2 - bc) * capa / 256);
                                        }
                                    }
                                }

                                p += SizeP;
                            }
                        }

                        Bitmap.CopyMargin();

                        // Second sweep starts at the bottom-right and reads the right and lower
                        // neighbours.
                        for (var y = SizeY - 2; y >= 0; y--)
                        {
                            var p = p0 + Bitmap.GetIndex(SizeX - 2, y, 0);

                            for (var x = SizeX - 2; x >= 0; x--)
                            {
                                var cap = p1[p[9]];

                                if (cap > 0)
                                {
                                    var rc = p[0];
                                    var rt = (p + SizeP)[0];
                                    var ru = (p + SizeL)[0];
                                    var gc = p[1];
                                    var gt = (p + SizeP)[1];
                                    var gu = (p + SizeL)[1];
                                    var bc = p[2];
                                    var bt = (p + SizeP)[2];
                                    var bu = (p + SizeL)[2];

                                    var dif =
                                        (28 * CoreMath.Max(CoreMath.Abs(rt - rc), CoreMath.Abs(ru - rc)) +
                                        151 * CoreMath.Max(CoreMath.Abs(gt - gc), CoreMath.Abs(gu - gc)) +
                                        77 * CoreMath.Max(CoreMath.Abs(bt - bc), CoreMath.Abs(bu - bc))) / 256;

                                    if (dif <= cap)
                                    {
                                        var capa = minW + (256 - minW) * (cap - dif) / cap;

                                        if (capa > 0)
                                        {
                                            p[0] = (byte)(rc + ((rt + ru) / 2 - rc) * capa / 256);
                                            p[1] = (byte)(gc + ((gt + gu) / 2 - gc) * capa / 256);
                                            p[2] = (byte)(bc + ((bt + bu) / 2 - bc) * capa / 256);
                                        }
                                    }
                                }

                                p -= SizeP;
                            }
                        }

                        Bitmap.CopyMargin();

                        // Third sweep runs rows downward and columns right to left, reading the
                        // right and upper neighbours.
                        for (var y = 1; y < SizeY; y++)
                        {
                            var p = p0 + Bitmap.GetIndex(SizeX - 2, y, 0);

                            for (var x = SizeX - 2; x >= 0; x--)
                            {
                                var cap = p1[p[9]];

                                if (cap > 0)
                                {
                                    var rc = p[0];
                                    var rt = (p + SizeP)[0];
                                    var ru = (p - SizeL)[0];
                                    var gc = p[1];
                                    var gt = (p + SizeP)[1];
                                    var gu = (p - SizeL)[1];
                                    var bc = p[2];
                                    var bt = (p + SizeP)[2];
                                    var bu = (p - SizeL)[2];

                                    var dif =
                                        (28 * CoreMath.Max(CoreMath.Abs(rt - rc), CoreMath.Abs(ru - rc)) +
                                        151 * CoreMath.Max(CoreMath.Abs(gt - gc), CoreMath.Abs(gu - gc)) +
                                        77 * CoreMath.Max(CoreMath.Abs(bt - bc), CoreMath.Abs(bu - bc))) / 256;

                                    if (dif <= cap)
                                    {
                                        var capa = minW + (256 - minW) * (cap - dif) / cap;

                                        if (capa > 0)
                                        {
                                            p[0] = (byte)(rc + ((rt + ru) / 2 - rc) * capa / 256);
                                            p[1] = (byte)(gc + ((gt + gu) / 2 - gc) * capa / 256);
                                            p[2] = (byte)(bc + ((bt + bu) / 2 - bc) * capa / 256);
                                        }
                                    }
                                }

                                p -= SizeP;
                            }
                        }

                        Bitmap.CopyMargin();

                        // Fourth sweep runs rows upward and columns left to right, reading the
                        // left and lower neighbours.
                        for (var y = SizeY - 2; y >= 0; y--)
                        {
                            var p = p0 + Bitmap.GetIndex(1, y, 0);

                            for (var x = 1; x < SizeX; x++)
                            {
                                var cap = p1[p[9]];

                                if (cap > 0)
                                {
                                    var rc = p[0];
                                    var rt = (p - SizeP)[0];
                                    var ru = (p + SizeL)[0];
                                    var gc = p[1];
                                    var gt = (p - SizeP)[1];
                                    var gu = (p + SizeL)[1];
                                    var bc = p[2];
                                    var bt = (p - SizeP)[2];
                                    var bu = (p + SizeL)[2];

                                    var dif =
                                        (28 * CoreMath.Max(CoreMath.Abs(rt - rc), CoreMath.Abs(ru - rc)) +
                                        151 * CoreMath.Max(CoreMath.Abs(gt - gc), CoreMath.Abs(gu - gc)) +
                                        77 * CoreMath.Max(CoreMath.Abs(bt - bc), CoreMath.Abs(bu - bc))) / 256;

                                    if (dif <= cap)
                                    {
                                        var capa = minW + (256 - minW) * (cap - dif) / cap;

                                        if (capa > 0)
                                        {
                                            p[0] = (byte)(rc + ((rt + ru) / 2 - rc) * capa / 256);
                                            p[1] = (byte)(gc + ((gt + gu) / 2 - gc) * capa / 256);
                                            p[2] = (byte)(bc + ((bt + bu) / 2 - bc) * capa / 256);
                                        }
                                    }
                                }

                                p += SizeP;
                            }
                        }
                    }
                }
            }
        }

        // 局所ぼかし

        public void Blur(VpBlurParam param)
        {
            // Radii use the same value*SizeR/400 scaling as Contrast, with 0 meaning that part is
            // off.
            int blurL;

            if (param.BlurL > 0)
            {
                blurL = CoreMath.Max(1, param.BlurL * Bitmap.SizeR / 400);
            }
            else
            {
                blurL = 0;
            }

            int blurH;

            if (param.BlurH > 0)
            {
                blurH = CoreMath.Max(1, param.BlurH * Bitmap.SizeR / 400);
            }
            else
            {
                blurH = 0;
            }

            for (var c = 0; c < 3; c++)
            {
                // Low part: channel c itself is blurred and then remapped through TblBlurRgbL.
                if (blurL > 0)
                {
                    Bitmap.Blur(
                        length: blurL,
                        indexLayer: c,
                        indexLayerWork: (int)CoreBitmapLayer.Channel.Edge1,
                        area: null);

                    Bitmap.Table(
                        indexLayer: c,
                        tbl: param.TblBlurRgbL.Tbl,
                        area: null);
                }

                // High part works on a fresh copy of the unfiltered channel at RGB3 + c, not on
                // the result above; with blurH 0 that copy stays unblurred, so the blend below
                // moves toward the original.
                if (param.TblBlurLH.IsValid == true)
                {
                    Bitmap.CopyChannel(
                        (int)CoreBitmapLayer.Channel.Edge0,
                        (int)CoreBitmapLayer.Channel.RGB3 + c,
                        1);

                    if (blurH > 0)
                    {
                        Bitmap.Blur(
                            length: blurH,
                            indexLayer: (int)CoreBitmapLayer.Channel.Edge0,
                            indexLayerWork: (int)CoreBitmapLayer.Channel.Edge1,
                            area: null);

                        Bitmap.Table(
                            indexLayer: (int)CoreBitmapLayer.Channel.Edge0,
                            tbl: param.TblBlurRgbH.Tbl,
                            area: null);
                    }

                    unsafe
                    {
                        fixed (byte* p0 = &Bitmap.Bitmap[0])
                        {
                            for (var y = 0; y < SizeY; y++)
                            {
                                var p = p0 + Bitmap.GetIndex(0, y, 0);

                                for (var x = 0; x < SizeX; x++)
                                {
                                    // Per-pixel mix of the two results, weighted by TblBlurLH on
                                    // byte 9: 0 keeps the low result, 255 gives almost all of
                                    // Edge0.
                                    var w = param.TblBlurLH.Tbl[p[9]];

                                    p[c] = (byte)(
                                        p[c] +
                                        (p[(int)CoreBitmapLayer.Channel.Edge0] - p[c]) * w / 256);

                                    p += SizeP;
                                }
                            }
                        }
                    }
                }
            }
        }

        // スリットスキャン

        public unsafe void Slick(VpBlurParam param)
        {
            // Smears each pixel along the most even of div directions. Path offsets are built
            // once; then up to SlickLoop passes average colour along the chosen path until
            // luminance variance grows too large. Pixels whose colour changes by less than
            // SlickSkip are marked in Edge1 and skipped in later passes.
            CoreAngle angle = new CoreAngle();

            var isSlickLenValid = param.TblSlickLen.IsValid;
            var isSlickCapaValid = param.TblSlickCapa.IsValid;

            var skip = param.SlickSkip;
            var minLen = param.SlickMinLen;
            // SlickCapa is squared because it is compared with a variance of luminance values.
            var capax = param.SlickCapa * param.SlickCapa;

            // Clamps keep the direction and step counts within the 64-entry blocks of the path
            // tables.
            var div = CoreMath.MinMax(param.SlickDir, 4, 64);

            int slong;

            if (param.SlickLen >= 0)
            {
                slong = CoreMath.MinMax(param.SlickLen, 2, 64);
            }
            else
            {
                // A negative SlickLen is relative to image size: -20 with SizeR 1000 gives 50,
                // then clamped to 2..64.
                slong = CoreMath.MinMax(-param.SlickLen * Bitmap.SizeR / 400, 2, 64);
            }

            // Each direction owns a block of 64 entries starting at i*64; pathLum holds the start
            // pixel plus up to 64 path samples.
            var pathX = stackalloc int[64 * 64];
            var pathY = stackalloc int[64 * 64];
            var pathOffset = stackalloc int[64 * 64];
            var pathLum = stackalloc int[64 + 1];

            var index = 0;

            for (var i = 0; i < div; i++)
            {
                // Directions step evenly as 256*i/div; with div 8 they are 0, 32, 64 up to 224.
                var dir = 256 * i / div;
                var cosX = angle.CosX(dir, slong);
                var sinX = angle.SinX(dir, slong);

                for (var k = 0; k < slong; k++)
                {
                    // Step k lies (k+1)/slong of the way along the direction vector, so the last
                    // step reaches the full length; pathOffset is the same step as a byte offset.
                    pathX[index + k] = cosX * (k + 1) / slong;
                    pathY[index + k] = sinX * (k + 1) / slong;
                    pathOffset[index + k] = pathX[index + k] * SizeP + pathY[index + k] * SizeL;
                }

                index += 64;
            }

            unsafe
            {
                fixed (byte* p0 = &Bitmap.Bitmap[0])
                fixed (byte* p1 = &param.TblSlickLen.Tbl[0])
                fixed (byte* p2 = &param.TblSlickCapa.Tbl[0])
                {
                    for (var y = 0; y < SizeY; y++)
                    {
                        var p = p0 + Bitmap.GetIndex(0, y, 0);

                        for (var x = 0; x < SizeX; x++)
                        {
                            // Luminance into Edge0 with weights 77, 151 and 28 on bytes 2, 1 and
                            // 0; it is updated as pixels change, so later pixels see smeared
                            // values.
                            p[(int)CoreBitmapLayer.Channel.Edge0] =
                                (byte)((p[2] * 77 + p[1] * 151 + p[0] * 28) / 256);

                            p += SizeP;
                        }
                    }

                    var capaLocal = 256;
                    var capaLenLocal = capax;

                    // Edge1 marks finished pixels and is cleared before the first pass.
                    Bitmap.Set(0, (int)CoreBitmapLayer.Channel.Edge1, null);

                    for (var loop = 0; loop < param.SlickLoop; loop++)
                    {
                        var finish = 0;

                        for (var y = 0; y < SizeY; y++)
                        {
                            var p = p0 + Bitmap.GetIndex(0, y, 0);

                            for (var x = 0; x < SizeX; x++)
                            {
                                if (p[(int)CoreBitmapLayer.Channel.Edge1] == 0)
                                {
                                    var currentR = p[2];
                                    var currentG = p[1];
                                    var currentB = p[0];

                                    var edgeValue = p[9];

                                    if (isSlickLenValid == true)
                                    {
                                        // Tables looked up on byte 9 scale each pixel: capaLocal
                                        // (1..256) shortens the path and capaLenLocal the allowed
                                        // variance; without a table the defaults set above stay in
                                        // effect.
                                        capaLocal = param.TblSlickLen.Tbl[edgeValue] + 1;
                                    }

                                    if (isSlickCapaValid == true)
                                    {
                                        capaLenLocal = capax * (param.TblSlickCapa.Tbl[edgeValue] + 1) / 256;
                                    }

                                    var bestDir = 0;
                                    var min = int.MaxValue;
                                    var currentY = p[(int)CoreBitmapLayer.Channel.Edge0];

                                    // Sample indices at one third, two thirds and the full scaled
                                    // path; slong 16 with capaLocal 256 gives length 15, lengthH
                                    // 10 and lengthL 5.
                                    var length = (slong - 1) * capaLocal / 256;
                                    var lengthH = length * 2 / 3;
                                    var lengthL = length / 3;

                                    index = 0;

                                    for (var i = 0; i < div; i++)
                                    {
                                        var xx = x + pathX[index + length];
                                        var yy = y + pathY[index + length];

                                        // Only directions whose far sample lies inside the image
                                        // compete; the nearer samples sit between the pixel and
                                        // that far point.
                                        if (xx >= 0 && xx < SizeX && yy >= 0 && yy < SizeY)
                                        {
                                            var yl = (p + pathOffset[index + lengthL])[(int)CoreBitmapLayer.Channel.Edge0];
                                            var yh = (p + pathOffset[index + lengthH])[(int)CoreBitmapLayer.Channel.Edge0];
                                            var yu = (p + pathOffset[index + length])[(int)CoreBitmapLayer.Channel.Edge0];

                                            var mean = (currentY + yl + yh + yu) / 4;

                                            // Spread of the four luminances; the smallest wins,
                                            // the earlier direction on ties. Example: 100, 102, 98
                                            // and 100 give mean 100 and f = 8.
                                            var f =
                                                (mean - currentY) * (mean - currentY) +
                                                (mean - yl) * (mean - yl) +
                                                (mean - yh) * (mean - yh) +
                                                (mean - yu) * (mean - yu);

                                            if (f < min)
                                            {
                                                min = f;
                                                bestDir = i;
                                            }
                                        }

                                        index += 64;
                                    }

                                    var crt2 = bestDir * 64;

                                    int n;

                                    int r = currentR;
                                    int g = currentG;
                                    int b = currentB;

                                    pathLum[0] = currentY;

                                    int sum = currentY;

                                    // Walks the chosen path step by step; the limit max(2,
                                    // slong*capaLocal/256) keeps the last index below length. If
                                    // no direction qualified, min is still MaxValue, the walk is
                                    // skipped, n stays 1 and the colour is unchanged.
                                    for (n = 1; min != int.MaxValue && n < CoreMath.Max(2, slong * capaLocal / 256); n++)
                                    {
                                        var p2r = p + pathOffset[crt2];
                                        var yu = p2r[(int)CoreBitmapLayer.Channel.Edge0];

                                        sum += yu;
                                        pathLum[n] = yu;

                                        var mean = sum / (n + 1);
                                        var v = 0;

                                        for (var k = 0; k <= n; k++)
                                        {
                                            v += (mean - pathLum[k]) * (mean - pathLum[k]);
                                        }

                                        // Stops before adding a pixel once the luminance variance
                                        // exceeds capaLenLocal, but not before minLen steps.
                                        if (v / (n + 1) > capaLenLocal && n >= minLen)
                                        {
                                            break;
                                        }

                                        r += (int)p2r[2];
                                        g += (int)p2r[1];
                                        b += (int)p2r[0];

                                        crt2++;
                                    }

                                    // n equals the number of colours summed, the start pixel plus
                                    // each accepted step, whether the walk stopped early or ran to
                                    // its limit.
                                    r /= n;
                                    g /= n;
                                    b /= n;

                                    p[2] = (byte)r;
                                    p[1] = (byte)g;
                                    p[0] = (byte)b;

                                    p[(int)CoreBitmapLayer.Channel.Edge0] = (byte)(
                                        (r * 77 + g * 151 + b * 28) / 256);

                                    // A small total change marks the pixel finished for the
                                    // remaining passes.
                                    if (CoreMath.Abs(r - currentR) +
                                        CoreMath.Abs(g - currentG) +
                                        CoreMath.Abs(b - currentB) < skip)
                                    {
                                        p[(int)CoreBitmapLayer.Channel.Edge1] = 255;
                                    }
                                }
                                else
                                {
                                    finish++;
                                }

                                p += SizeP;
                            }
                        }

                        // finish counts pixels already marked when this pass reached them; when
                        // all were marked, the remaining loops are skipped.
                        if (finish == (SizeX * SizeY))
                        {
                            break;
                        }
                    }
                }
            }
        }
    }
}
