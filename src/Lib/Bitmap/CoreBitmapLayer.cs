/*
 * Holds an image as one byte array of interleaved 8-bit layers, with an optional border (margin)
 * of pixels around it, and runs in-place pixel operations on it. Setup sizes the buffer and
 * derives the row stride SizeL and pixel stride SizeP that GetIndex uses for every address, so it
 * must run before any other method touches pixels. The input methods scale, flip or rotate
 * 4-byte-per-pixel images into layers 0..2 in blue, green, red order, and the output method maps
 * the layer back out. Filters, morphology and noise removal work on a rectangle chosen by SetArea,
 * often through a scratch layer, while the Copy family resamples between two instances.
 */
namespace BRANENO.Lib.Bitmap {
    using BRANENO.Lib.Geometric;
    using BRANENO.Lib.MathEx;
    using System;

    //---  ColorType  ------------------------------------------
    //
    //  pixel format (the value is the layer count)
    //
    public enum ColorType {
        Gray = 1,           // grey
        GrayAlpha = 2,      // grey and alpha
    }

    // mix for CopyMove: the new value from the destination and the source value
    public delegate byte FuncBitmapCopyMix(byte dst, byte src);

    /// ーーーー------------------------------------
    /// 
    /// バッファ管理オブジェクト
    /// 
    /// ーーーー------------------------------------
    public class CoreBitmapLayer {
        // ==============================================================
        //
        // メンバ
        //
        // ==============================================================
        public byte[] Bitmap = new byte[1];         // ビットマップ本体
        /// <summary>
        /// Pixels of border on every side. GetIndex shifts all coordinates by it, so x from -Margin
        /// to SizeX+Margin-1 (and y likewise) address valid bytes. The constructor sets it and
        /// Setup only reads it, so it has to be chosen before Setup sizes the buffer.
        /// </summary>
        public int Margin;                          // マージンサイズ
        /// <summary>
        /// Also the number of bytes per pixel, because Setup makes Bpp eight bits per layer and
        /// SizeP equal to Bpp/8.
        /// </summary>
        public int Layers;                          // 必要画層
        /// <summary>
        /// Total bytes of the padded image, SizeL times (SizeY + 2*Margin); the array itself may be
        /// longer when Setup did not shrink it.
        /// </summary>
        public int Size;                            // 画素総和
        public int SizeX;                           // 水平サイズ
        public int SizeY;                           // 垂直サイズ
        /// <summary>
        /// Length of the image diagonal in pixels, truncated; a 300 by 400 image gives 500.
        /// </summary>
        public int SizeR;                           // 直径サイズ
        /// <summary>
        /// Bytes from one row to the next, including both margins and rounded up to a multiple of
        /// four by WidthBytes.
        /// </summary>
        public int SizeL;                           // 水平相対アドレス増分
        /// <summary>
        /// Bytes from one pixel to the next within a row; it equals the layer count, so layer k of
        /// a pixel sits k bytes after its first byte.
        /// </summary>
        public int SizeP;                           // 垂直相対アドレス増分
        /// <summary>
        /// Bits per pixel, eight per layer; in this class it feeds the SizeL and SizeP
        /// calculations.
        /// </summary>
        public int Bpp;                             // 画素バイト数

        /// <summary>
        /// Set once CubicTbl has been filled, so CopyCubic builds the table only on its first call
        /// on this instance.
        /// </summary>
        private bool IsReadyCubicTbl;               // CopyCubic用テーブル初期化済みフラグ
        /// <summary>
        /// Four rows of 256 fixed-point cubic weights, scaled by 256 and indexed by the fractional
        /// position in 1/256 pixel steps.
        /// </summary>
        private int[,] CubicTbl = new int[4, 256];  // CopyCubic用テーブル

        //---  Orientation  ------------------------------------------
        //
        //  画像変換方向
        //
        public enum Orientation {
            Non = 0,            // 変更なし
            Clock,              // 時計周り90°
            AntiClock,          // 反時計周り90°
            Reverse,            // 上下左右反転
        }

        //---  Channel  ----------------------------------------------
        //
        //  working layers
        //
        public enum Channel {
            /// <summary>
            /// These values are byte offsets inside a pixel: RGB0 and RGB3 each start three
            /// consecutive channel bytes and Edge0, Edge1 are single bytes, so using them needs a
            /// layer count above the largest offset used.
            /// </summary>
            RGB0 = 0,           // painted B,G,R (0..2)
            RGB3 = 3,           // source B,G,R (3..5)
            Edge0 = 10,         // scratch (VpBlur.Contrast puts the lightness in 10 and blurs Edge0)
            Edge1 = 11,         // scratch
        }

        /// ーーーー------------------------------------
        /// 
        /// 初期化
        /// 
        /// ーーーー------------------------------------
        public CoreBitmapLayer(int margin = 0) {
            // The margin has to be given here, before Setup, because Setup uses it to size each
            // row and the whole buffer.
            this.Margin = margin;
        }
        /// <summary>
        /// Only records the layer count from the enum value; no buffer exists until Setup(sizeX,
        /// sizeY) is called, and that overload keeps this count.
        /// </summary>
        public CoreBitmapLayer(ColorType type) {
            this.Layers = (int)type;
        }
        /// <summary>
        /// Rounds a row of bits up to whole 32-bit words and returns the size in bytes; ten 24-bit
        /// pixels are 240 bits, (240+31)/32 = 8 words, so 32 bytes.
        /// </summary>
        public static int WidthBytes(int bits) {
            return (((bits) + 31) / 32 * 4);
        }

        /// ーーーー------------------------------------
        /// 
        /// バッファ更新
        /// 
        /// ーーーー------------------------------------
        public void Setup(int sizeX, int sizeY, int layers, bool isReduce = false) {
            // Any non-positive dimension or layer count leaves every field and the buffer as they
            // were.
            if (sizeX <= 0 || sizeY <= 0 || layers <= 0) {
                return;
            }
            //--- バッファ最適化 ------
            if (sizeX == this.SizeX && sizeY == this.SizeY && layers == this.Layers) {
                // The same size and layer count mean the strides already fit, so nothing is
                // recomputed and isReduce is ignored; the pixel contents are kept, and a Margin
                // changed since the last Setup is not applied here.
                return;
            }

            //--- 設定 ----------------
            this.SizeX = sizeX;
            this.SizeY = sizeY;
            // The diagonal is computed from the image size without the margin.
            this.SizeR = (int)Math.Sqrt((double)(this.SizeX * this.SizeX) + (double)(this.SizeY * this.SizeY));
            this.Layers = layers;
            this.Bpp = (8 * layers);
            // Example: 100 pixels wide, Margin 2 and three layers give 104*24 = 2496 bits, rounded
            // up to 312 bytes per row, SizeP 3, and Size 312 * (SizeY + 4).
            this.SizeL = WidthBytes((this.SizeX + this.Margin * 2) * this.Bpp);
            this.SizeP = Math.Max(1, this.Bpp / 8);
            this.Size = this.SizeL * (this.SizeY + this.Margin * 2);

            //--- バッファ確保 --------
            if (this.Size > this.Bitmap.Length | isReduce) {
                // The array only grows unless isReduce is set. Array.Resize keeps the leading
                // bytes, so old contents are not cleared, and data laid out with an earlier stride
                // no longer lines up with the new rows.
                Array.Resize(ref this.Bitmap, this.Size);
            }
        }
        // keeps the layer count (1 when there is none yet)
        public void Setup(int sizeX, int sizeY) {
            // Taking at least one layer lets an instance made by the int constructor, whose Layers
            // is still 0, be sized without naming a layer count.
            this.Setup(sizeX, sizeY, Math.Max(1, this.Layers));
        }
        /// <summary>
        /// Makes this instance a copy of src: the same size and layer count, with isReduce so the
        /// array is cut to fit, then a 1:1 copy of all layers over the whole image; margin pixels
        /// are not copied.
        /// </summary>
        public void Setup(CoreBitmapLayer src) {
            this.Setup(src.SizeX, src.SizeY, src.Layers, true);
            this.CopyMove(src);
        }
        /// <summary>
        /// Shrinks the array to Size after Setup left it larger; Array.Resize keeps the leading
        /// Size bytes, which hold the whole padded image.
        /// </summary>
        public void ReduceMemory() {
            if (this.Size < this.Bitmap.Length) {
                Array.Resize(ref this.Bitmap, this.Size);
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// アドレス取得
        /// 
        /// ーーーー------------------------------------
        public int GetIndex(int x, int y, int layer = 0) {
            // Byte offset of the given layer of pixel (x, y), where (0,0) is the first image pixel
            // after the margin. Example: Margin 2, SizeL 312 and SizeP 3 give GetIndex(0,0) =
            // 2*312 + 2*3 = 630, and GetIndex(-2,-2) = 0. Nothing checks the range.
            return ((y + this.Margin) * this.SizeL) + ((x + this.Margin) * this.SizeP) + layer;
        }

        /// ーーーー------------------------------------
        /// 
        /// 入力
        /// 
        /// ーーーー------------------------------------
        // 
        // アルバム の画像を取り込むルーチン
        // 画素の正規化を行う
        //  isRGBA : フォーマット 
        //            true RGB方式のデータ byte[red, green, blue, alpha,...]
        //            false BGRA方式のデータ byte[blue, green, red, alpha,...]
        //  isRvsY : 入力画像の垂直サイズが逆転しているましている場合は、true
        //           例：bmp画像ファイルは左下が先頭であるため、true
        public unsafe void InputResize(byte[] src, int sizeSrcX, int sizeSrcY, bool isRGBA = false, bool isRvsY = true) {
            // Nearest-neighbour scaling of a tightly packed 4-byte-per-pixel source (row stride
            // sizeSrcX*4) onto the whole layer. Only bytes 0..2 of each destination pixel are
            // written, so the layer needs at least three layers and any further layers keep their
            // contents.
            fixed (byte* lpD = &this.Bitmap[0], lpS = &src[0]) {
                byte* ps, pd;
                int x, y;

                for (y = 0; y < this.SizeY; y++) {
                    // The source row comes from integer scaling: with sizeSrcY 480 and SizeY 240,
                    // destination row 7 reads source row 14.
                    ps = lpS + (sizeSrcX * 4) * (sizeSrcY * y / this.SizeY);
                    // With isRvsY the destination rows are written bottom up while the source is
                    // still read top down, which turns a bottom-first image upright.
                    if (isRvsY) {
                        pd = lpD + this.GetIndex(0, this.SizeY - 1 - y, 0);
                    } else {
                        pd = lpD + this.GetIndex(0, y, 0);
                    }

                    for (x = 0; x < this.SizeX; x++) {
                        // The same scaling for columns: sizeSrcX*x/SizeX, which stays below
                        // sizeSrcX because x is below SizeX.
                        byte* p = ps + 4 * (sizeSrcX * x / this.SizeX);
                        // Without isRGBA the bytes are copied in order; with it, bytes 0 and 2 are
                        // swapped, so the layer always ends up in blue, green, red order.
                        if (!isRGBA) {
                            pd[0] = p[0];
                            pd[1] = p[1];
                            pd[2] = p[2];
                        } else {
                            pd[0] = p[2];
                            pd[1] = p[1];
                            pd[2] = p[0];
                        }
                        pd += this.SizeP;
                    }
                }
            }
        }
        /// <summary>
        /// Like InputResize, but each destination pixel picks its source pixel through the chosen
        /// orientation. For Clock and AntiClock the layer is expected to be sized with the source's
        /// width and height swapped, since destination x is scaled onto source rows and destination
        /// y onto source columns.
        /// </summary>
        public unsafe void InputResizeWithRotation(byte[] src, int sizeSrcX, int sizeSrcY, Orientation dir, bool isRGBA = false, bool isRvsY = true) {
            fixed (byte* lpD = &this.Bitmap[0], lpS = &src[0]) {
                byte* ps;
                byte* pd;
                int x;
                int y;

                for (y = 0; y < this.SizeY; y++) {
                    if (isRvsY) {
                        pd = lpD + this.GetIndex(0, this.SizeY - 1 - y, 0);
                    } else {
                        pd = lpD + this.GetIndex(0, y, 0);
                    }

                    for (x = 0; x < this.SizeX; x++) {
                        switch (dir) {
                            // Any value outside the enum falls through to the unrotated mapping.
                            default:    // 変更なし
                            case Orientation.Non:
                                ps = lpS + (sizeSrcX * 4) * (sizeSrcY * y / this.SizeY) + 4 * (sizeSrcX * x / this.SizeX);
                                break;

                            case Orientation.Clock:     // 時計回り90°
                                // Clock: destination column x walks down the source rows and
                                // destination row y walks the source columns from the right. With
                                // a 4 by 3 source and a 3 by 4 layer, destination (0,0) reads
                                // source row 0, column 4*3/4 = 3, the last one.
                                ps = lpS + (sizeSrcX * 4) * (sizeSrcY * x / this.SizeX) + 4 * (sizeSrcX * (this.SizeY - 1 - y) / this.SizeY);
                                break;

                            case Orientation.AntiClock: // 反時計回り90°
                                // AntiClock mirrors that: destination column x walks the source
                                // rows from the bottom, destination row y the source columns from
                                // the left.
                                ps = lpS + (sizeSrcX * 4) * (sizeSrcY * (this.SizeX - 1 - x) / this.SizeX) + 4 * (sizeSrcX * y / this.SizeY);
                                break;

                            case Orientation.Reverse:   // 上下左右反転
                                // Reverse flips both axes, which is a half turn.
                                ps = lpS + (sizeSrcX * 4) * (sizeSrcY * (this.SizeY - 1 - y) / this.SizeY) + 4 * (sizeSrcX * (this.SizeX - 1 - x) / this.SizeX);
                                break;
                        }

                        if (!isRGBA) {
                            pd[0] = ps[0];
                            pd[1] = ps[1];
                            pd[2] = ps[2];
                        } else {
                            pd[0] = ps[2];
                            pd[1] = ps[1];
                            pd[2] = ps[0];
                        }
                        pd += this.SizeP;
                    }
                }
            }
        }
        /// <summary>
        /// Pointer variant of the same mapping for a buffer outside the managed heap; nothing
        /// checks its length, so it must hold sizeSrcX*sizeSrcY 4-byte pixels. The part of the
        /// source offset that depends only on y is worked out once per row in offs, and the
        /// per-column switch adds the part that depends on x.
        /// </summary>
        public unsafe void InputResizeWithRotation(IntPtr src, int sizeSrcX, int sizeSrcY, Orientation dir, bool isRGBA = false, bool isRvsY = true) {
            fixed (byte* lpD = &this.Bitmap[0]) {
                byte* ps;
                byte* pd;
                int x;
                int y;
                int offs;

                byte* lpS = (byte*)src.ToPointer();

                for (y = 0; y < this.SizeY; y++) {
                    if (isRvsY) {
                        pd = lpD + this.GetIndex(0, this.SizeY - 1 - y, 0);
                    } else {
                        pd = lpD + this.GetIndex(0, y, 0);
                    }

                    // No rotation and Reverse fix a source row for each destination row, while
                    // Clock and AntiClock fix a source column.
                    switch (dir) {
                        default:    // 変更なし
                        case Orientation.Non:
                            offs = (sizeSrcX * 4) * (sizeSrcY * y / this.SizeY);
                            break;

                        case Orientation.Clock:     // 時計回り90°
                            offs = 4 * (sizeSrcX * (this.SizeY - 1 - y) / this.SizeY);
                            break;

                        case Orientation.AntiClock: // 反時計回り90°
                            offs = 4 * (sizeSrcX * y / this.SizeY);
                            break;

                        case Orientation.Reverse:   // 上下左右反転
                            offs = (sizeSrcX * 4) * (sizeSrcY * (this.SizeY - 1 - y) / this.SizeY);
                            break;
                    }

                    for (x = 0; x < this.SizeX; x++) {
                        switch (dir) {
                            case Orientation.Non:
                                ps = lpS + offs + 4 * (sizeSrcX * x / this.SizeX);
                                break;

                            case Orientation.Clock:     // 時計回り90°
                                ps = lpS + offs + (sizeSrcX * 4) * (sizeSrcY * x / this.SizeX);
                                break;

                            case Orientation.AntiClock: // 反時計回り90°
                                ps = lpS + offs + (sizeSrcX * 4) * (sizeSrcY * (this.SizeX - 1 - x) / this.SizeX);
                                break;

                            case Orientation.Reverse:   // 上下左右反転
                                ps = lpS + offs + 4 * (sizeSrcX * (this.SizeX - 1 - x) / this.SizeX);
                                break;

                            // An unknown orientation recomputes the full offset here and does not
                            // use offs.
                            default:    // 変更なし
                                ps = lpS + (sizeSrcX * 4) * (sizeSrcY * y / this.SizeY) + 4 * (sizeSrcX * x / this.SizeX);
                                break;
                        }

                        if (!isRGBA) {
                            pd[0] = ps[0];
                            pd[1] = ps[1];
                            pd[2] = ps[2];
                        } else {
                            pd[0] = ps[2];
                            pd[1] = ps[1];
                            pd[2] = ps[0];
                        }
                        pd += this.SizeP;
                    }
                }
            }
        }
        /// <summary>
        /// Generalises the pointer variant to any source pixel stride sizeSrcP and row stride
        /// sizeSrcL, for padded rows or pixel sizes other than four bytes. isSkipFirst only matters
        /// together with isRGBA: the colour bytes are then taken from bytes 3, 2 and 1, and byte 0
        /// of each source pixel is not read.
        /// </summary>
        public unsafe void InputResizeWithRotationEx(IntPtr src, int sizeSrcX, int sizeSrcY, int sizeSrcP, int sizeSrcL, Orientation dir, bool isRGBA = false, bool isRvsY = true, bool isSkipFirst = false) {
            fixed (byte* lpD = &this.Bitmap[0]) {
                byte* ps;
                byte* pd;
                int x;
                int y;
                int offs;

                byte* lpS = (byte*)src.ToPointer();

                for (y = 0; y < this.SizeY; y++) {
                    if (isRvsY) {
                        pd = lpD + this.GetIndex(0, this.SizeY - 1 - y, 0);
                    } else {
                        pd = lpD + this.GetIndex(0, y, 0);
                    }

                    // sizeSrcL takes the place of the fixed sizeSrcX*4 row stride, and sizeSrcP
                    // that of the four-byte pixel step in the other overloads.
                    switch (dir) {
                        case Orientation.Non:
                            offs = sizeSrcL * (sizeSrcY * y / this.SizeY);
                            break;

                        case Orientation.Clock:     // 時計回り90°
                            offs = sizeSrcP * (sizeSrcX * (this.SizeY - 1 - y) / this.SizeY);
                            break;

                        case Orientation.AntiClock: // 反時計回り90°
                            offs = sizeSrcP * (sizeSrcX * y / this.SizeY);
                            break;

                        case Orientation.Reverse:   // 上下左右反転
                            offs = sizeSrcL * (sizeSrcY * (this.SizeY - 1 - y) / this.SizeY);
                            break;

                        default:    // 変更なし
                            offs = sizeSrcL * (sizeSrcY * y / this.SizeY);
                            break;
                    }

                    for (x = 0; x < this.SizeX; x++) {
                        switch (dir) {
                            case Orientation.Non:
                                ps = lpS + offs + sizeSrcP * (sizeSrcX * x / this.SizeX);
                                break;

                            case Orientation.Clock:     // 時計回り90°
                                ps = lpS + offs + sizeSrcL * (sizeSrcY * x / this.SizeX);
                                break;

                            case Orientation.AntiClock: // 反時計回り90°
                                ps = lpS + offs + sizeSrcL * (sizeSrcY * (this.SizeX - 1 - x) / this.SizeX);
                                break;

                            case Orientation.Reverse:   // 上下左右反転
                                ps = lpS + offs + sizeSrcP * (sizeSrcX * (this.SizeX - 1 - x) / this.SizeX);
                                break;

                            default:    // 変更なし
                                ps = lpS + sizeSrcL * (sizeSrcY * y / this.SizeY) + sizeSrcP * (sizeSrcX * x / this.SizeX);
                                break;
                        }

                        if (!isRGBA) {
                            pd[0] = ps[0];
                            pd[1] = ps[1];
                            pd[2] = ps[2];
                        } else {
                            if (isSkipFirst) {
                                pd[0] = ps[3];
                                pd[1] = ps[2];
                                pd[2] = ps[1];
                            } else {
                                pd[0] = ps[2];
                                pd[1] = ps[1];
                                pd[2] = ps[0];
                            }
                        }
                        pd += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 出力
        /// 
        /// ーーーー------------------------------------
        public unsafe void OutputResizeWithRotationEx(byte[] dst, int sizeDstX, int sizeDstY, int sizeDstP, int sizeDstL, Orientation dir, int offA, int offR, int offG, int offB, bool isRvsY = true) {
            // Writes this layer into a destination of sizeDstX by sizeDstY pixels with the given
            // pixel and row strides, sampling by nearest neighbour through the inverse of the
            // chosen orientation. Destination rows are written top down at y*sizeDstL; isRvsY
            // flips which layer row is read instead. Bytes 1, 2 and 3 of each destination pixel
            // get the layer bytes at offR, offG and offB, and byte 0 is not written.
            fixed (byte* lpS = &this.Bitmap[0], lpD = &dst[0]) {
                byte* ps;
                byte* pd = lpD;
                int x;
                int y;
                int x2;
                int y2;

                for (y = 0; y < sizeDstY; y++) {
                    pd = lpD + y * sizeDstL;

                    for (x = 0; x < sizeDstX; x++) {
                        switch (dir) {
                            case Orientation.Non:
                                x2 = this.SizeX * x / sizeDstX;
                                y2 = this.SizeY * y / sizeDstY;
                                break;

                            case Orientation.Clock:     // 時計回り90°
                                // Clock output: destination row y comes from layer columns counted
                                // from the right and destination column x from layer rows, the
                                // inverse of the Clock input mapping.
                                x2 = this.SizeX * (sizeDstY - 1 - y) / sizeDstY;
                                y2 = this.SizeY * x / sizeDstX;
                                break;

                            case Orientation.AntiClock: // 反時計回り90°
                                // AntiClock output: destination row y comes from layer columns
                                // from the left and destination column x from layer rows counted
                                // from the bottom.
                                x2 = this.SizeX * y / sizeDstY;
                                y2 = this.SizeY * (sizeDstX - 1 - x) / sizeDstX;
                                break;

                            case Orientation.Reverse:   // 上下左右反転
                                x2 = this.SizeX * (sizeDstX - 1 - x) / sizeDstX;
                                y2 = this.SizeY * (sizeDstY - 1 - y) / sizeDstY;
                                break;

                            default:    // 変更なし
                                x2 = this.SizeX * x / sizeDstX;
                                y2 = this.SizeY * y / sizeDstY;
                                break;
                        }

                        // The flip is applied to layer coordinates after rotation, matching the
                        // input methods, which flip destination rows under the same flag.
                        if (isRvsY) {
                            ps = lpS + this.GetIndex(x2, this.SizeY - 1 - y2, 0);
                        } else {
                            ps = lpS + this.GetIndex(x2, y2, 0);
                        }

                        pd[1] = ps[offR];
                        pd[2] = ps[offG];
                        pd[3] = ps[offB];

                        pd += sizeDstP;
                    }
                }
            }
        }

        // 座標を回転する
        //
        public void PointRotation(ref CorePointSt point, int orgSizeX, int orgSizeY, Orientation dir, bool isRvsY = true, bool isRvsAngle = false)
        {
            // Maps a point given in an original image of orgSizeX by orgSizeY into this layer's
            // coordinates, scaling by the size ratio and rotating as the input methods do. The
            // copy pSt keeps both original coordinates, because point.x is overwritten before
            // point.y is computed.
            CorePointSt pSt = point;


            // A non-positive original size would divide by zero, so the point is returned
            // unchanged.
            if (orgSizeX <= 0 || orgSizeY <= 0) return;
            // The y flip acts on the original image, before the rotation.
            if (isRvsY) pSt.y = orgSizeY - 1 - pSt.y;
            // isRvsAngle swaps the two quarter turns and leaves Non and Reverse as they are.
            if (isRvsAngle)
            {
                if (dir == Orientation.Clock) dir = Orientation.AntiClock;
                else if (dir == Orientation.AntiClock) dir = Orientation.Clock;
            }

            switch (dir) {
                case Orientation.Non:
                    point.x = this.SizeX * pSt.x / orgSizeX;
                    point.y = this.SizeY * pSt.y / orgSizeY;
                    break;

                case Orientation.Clock:     // 時計回り90°
                    // Example: original 400 by 300, layer 300 by 400, point (10, 20) without flip:
                    // x becomes 300*20/300 = 20 and y becomes 400*(399-10)/400 = 389.
                    point.x = this.SizeX * pSt.y / orgSizeY;
                    point.y = this.SizeY * (orgSizeX - 1 - pSt.x) / orgSizeX;
                    break;

                case Orientation.AntiClock: // 反時計回り90°
                    point.x = this.SizeX * (orgSizeY - 1 - pSt.y) / orgSizeY;
                    point.y = this.SizeY * pSt.x / orgSizeX;
                    break;

                case Orientation.Reverse:   // 上下左右反転
                    point.x = this.SizeX * (orgSizeX - 1 - pSt.x) / orgSizeX;
                    point.y = this.SizeY * (orgSizeY - 1 - pSt.y) / orgSizeY;
                    break;

                default:    // 変更なし
                    point.x = this.SizeX * pSt.x / orgSizeX;
                    point.y = this.SizeY * pSt.y / orgSizeY;
                    break;
            }
        }

        // 領域を回転する
        //
        public void PointRotation(ref CoreRect rect, int orgSizeX, int orgSizeY, Orientation dir, bool isRvsY = true, bool isRvsAngle = false)
        {
            // Rotates the corners (x1,y1) and (x2,y2) as single points and then re-sorts them with
            // Min and Max, because a rotation can turn the top-left corner into any other corner.
            CorePointSt point;

            // 左上
            point.x = rect.x1;
            point.y = rect.y1;
            PointRotation(ref point, orgSizeX, orgSizeY, dir, isRvsY, isRvsAngle);
            int x1 = point.x;
            int y1 = point.y;

            // 右下
            point.x = rect.x2;
            point.y = rect.y2;
            PointRotation(ref point, orgSizeX, orgSizeY, dir, isRvsY, isRvsAngle);
            int x2 = point.x;
            int y2 = point.y;

            // 反映
            rect.x1 = CoreMath.Min(x1, x2);
            rect.y1 = CoreMath.Min(y1, y2);
            rect.x2 = CoreMath.Max(x1, x2);
            rect.y2 = CoreMath.Max(y1, y2);
        }

        /// ーーーー------------------------------------
        /// 
        /// マージンの処理
        /// 
        /// ーーーー------------------------------------
        public unsafe void SetMargin(int val, int indexLayer) {
            // With no margin there is nothing outside the image to fill.
            if (this.Margin <= 0) {
                return;
            }
            fixed (byte* lpS = &this.Bitmap[0]) {
                byte* ps;
                int x;
                int y;
                byte br = (byte)val;

                // Writes val, cut to a byte, into layer indexLayer of every margin pixel by
                // walking the whole padded rectangle and skipping pixels inside the image; other
                // layers are left alone.
                for (y = -this.Margin; y < (this.SizeY + this.Margin); y++) {
                    ps = lpS + GetIndex(-this.Margin, y, indexLayer);

                    for (x = -this.Margin; x < (this.SizeX + this.Margin); x++) {
                        if (y < 0 || y >= this.SizeY || x < 0 || x >= this.SizeX) {
                            ps[0] = br;
                        }
                        ps += this.SizeP;
                    }
                }
            }
        }
        public unsafe void CopyMargin() {
            if (this.Margin <= 0) {
                return;
            }
            // Fills the margin by repeating edge pixels, all layers at once. The side margins are
            // filled first for every image row, then the top and bottom margin rows copy the whole
            // first and last padded row; that order makes the corners repeat the corner pixels.
            // Gaussian, GaussianCapa and CopyCubic call it before reading past the image.
            fixed (byte* lpS = &this.Bitmap[0]) {
                int i;
                int j;
                int k;
                byte* ps;
                byte* pd;

                for (j = 0; j < this.SizeY; j++) {
                    ps = lpS + this.GetIndex(0, j, 0);
                    // Left side: the first pixel's SizeP bytes are copied into each of the Margin
                    // pixels to its left, moving outwards.
                    pd = ps - this.SizeP;
                    for (i = 0; i < this.Margin; i++) {
                        for (k = 0; k < this.SizeP; k++) {
                            pd[k] = ps[k];
                        }
                        pd -= this.SizeP;
                    }
                    // Right side: the last image pixel of the row is repeated rightwards in the
                    // same way.
                    ps = lpS + this.GetIndex(this.SizeX - 1, j, 0);
                    pd = ps + this.SizeP;
                    for (i = 0; i < this.Margin; i++) {
                        for (k = 0; k < this.SizeP; k++) {
                            pd[k] = ps[k];
                        }
                        pd += this.SizeP;
                    }
                }
                for (j = 0; j < this.Margin; j++) {
                    // Starting at x = -Margin gives the start of the buffer row, so copying SizeL
                    // bytes copies the full stride of row 0, including the side margins just
                    // filled, into each margin row above it.
                    ps = lpS + this.GetIndex(-this.Margin, 0, 0);
                    pd = ps - ((j + 1) * this.SizeL);
                    for (k = 0; k < this.SizeL; k++) {
                        pd[k] = ps[k];
                    }
                }
                for (j = 0; j < this.Margin; j++) {
                    // The same for the bottom: row SizeY-1 is copied into each margin row below
                    // it.
                    ps = lpS + this.GetIndex(-this.Margin, this.SizeY - 1, 0);
                    pd = ps + ((j + 1) * this.SizeL);
                    for (k = 0; k < this.SizeL; k++) {
                        pd[k] = ps[k];
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 設定
        /// 
        /// ーーーー------------------------------------
        public void SetArea(out int x1, out int y1, out int x2, out int y2, CoreRect area = null) {
            // Turns an optional rectangle into loop bounds x1 <= x < x2 and y1 <= y < y2. A
            // rectangle with x2 <= x1 or y2 <= y1 still covers one column or row, so an area of
            // 5,5,5,5 is the single pixel (5,5). The bounds are not clipped to the image, so
            // callers keep them inside the padded buffer.
            if (area != null) {
                x1 = area.x1;
                y1 = area.y1;
                x2 = Math.Max(x1 + 1, area.x2);
                y2 = Math.Max(y1 + 1, area.y2);
            } else {
                // Without an area the whole image is used, margins excluded, and at least one
                // pixel even before Setup has run.
                x1 = 0;
                y1 = 0;
                x2 = Math.Max(1, this.SizeX);
                y2 = Math.Max(1, this.SizeY);
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ハードで変化する画像のIDを得る
        /// 
        /// ーーーー------------------------------------
        public unsafe uint GetHardImageID(int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            // Builds a checksum that follows small pixel changes: each byte of layer indexLayer in
            // the area adds (x%256)*(y%256)*(value+1), wrapping in a uint. Pixels whose x or y is
            // a multiple of 256 get weight zero and do not affect the result.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                uint id = 0;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {
                        id += (uint)((x % 256) * (y % 256) * (*p + 1));
                        p += this.SizeP;
                    }
                }
                return id;
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ソフトで変化しない画像のIDを得る
        /// 
        /// ーーーー------------------------------------
        public unsafe uint GetSoftImageID(int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int xx1;
            int xx2;
            int xx3;
            int yy1;
            int yy2;
            int yy3;

            // Builds a coarse fingerprint that stays the same under small changes: the area is cut
            // into a 3 by 3 grid, and each cell's mean, divided by 16 into 0..15, goes into its
            // own four-bit digit, the top-left cell in the lowest digit and the cells in row
            // order.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                uint val;
                uint num;
                uint d = 0;
                uint dd = 1;

                for (yy1 = 0; yy1 < 3; yy1++) {
                    // Cell borders come from integer thirds; a height of 10 gives rows 0..3, 3..6
                    // and 6..10, ends exclusive.
                    yy2 = y1 + ((y2 - y1) * yy1 / 3);
                    yy3 = y1 + ((y2 - y1) * (yy1 + 1) / 3);
                    for (xx1 = 0; xx1 < 3; xx1++) {
                        xx2 = x1 + ((x2 - x1) * xx1 / 3);
                        xx3 = x1 + ((x2 - x1) * (xx1 + 1) / 3);

                        val = num = 0;
                        for (y = yy2; y < yy3; y++) {
                            p = lp + this.GetIndex(xx2, y, indexLayer);

                            for (x = xx2; x < xx3; x++) {
                                val += *p;
                                num++;
                                p += this.SizeP;
                            }
                        }
                        // An area under three pixels wide or high leaves some cells empty, and
                        // they add zero instead of dividing by zero; width 2 gives columns 0..0,
                        // 0..1 and 1..2.
                        if (num > 0) {
                            d += dd * (val / num / 16);
                        }
                        // The place value moves up one hex digit for the next cell.
                        dd *= 16;
                    }
                }
                return d;
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 固定値で塗りつぶす
        /// 
        /// ーーーー------------------------------------
        public unsafe void Set(int val, int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            // Writes val, cut to a byte, into layer indexLayer of every pixel in the area; the
            // other layers keep their values.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                byte v = (byte)val;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {
                        *p = v;
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 固定値で塗りつぶす
        /// 
        /// ーーーー------------------------------------
        public unsafe void Set(int val, int indexLayer, int numLayer, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            this.SetArea(out x1, out y1, out x2, out y2, area);
            // numLayer is clamped to 1..SizeP, and that many consecutive bytes from indexLayer are
            // written in each pixel; indexLayer 0 with numLayer 3 sets all three colour bytes.
            CoreMath.MinMaxLimit(ref numLayer, 1, this.SizeP);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                byte v = (byte)val;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {

                        for (i = 0; i < numLayer; i++) {
                            p[i] = v;
                        }

                        p += this.SizeP;
                    }
                }
            }
        }
        /// <summary>
        /// The same result as Set(val, indexLayer, area), but through array indexing instead of a
        /// pinned pointer, so every write is bounds-checked by the runtime.
        /// </summary>
        public void SetA(int val, int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            byte v = (byte)val;

            this.SetArea(out x1, out y1, out x2, out y2, area);

            for (y = y1; y < y2; y++) {
                int p = this.GetIndex(x1, y, indexLayer);
                for (x = x1; x < x2; x++) {
                    this.Bitmap[p] = v;
                    p += this.SizeP;
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 固定値で塗りつぶす（重み付き）
        /// 
        /// ーーーー------------------------------------
        public unsafe void Set(int val, int indexLayer, int numLayer, int wight, CoreRect area = null) {
            // The weight is in 1/256 steps; zero or less leaves the area unchanged.
            if (wight <= 0) {
                return;
            } else if (wight >= 256) {
                this.Set(val, indexLayer, numLayer, area);
            }

            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            this.SetArea(out x1, out y1, out x2, out y2, area);
            CoreMath.MinMaxLimit(ref numLayer, 1, this.SizeP);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {

                        for (i = 0; i < numLayer; i++) {
                            // Moves each byte toward val by wight/256 of the difference: byte 100,
                            // val 200 and weight 64 give 100 + 100*64/256 = 125.
                            p[i] = (byte)(p[i] + (val - p[i]) * wight / 256);
                        }

                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// テーブル値のコピー
        /// 
        /// ーーーー------------------------------------
        public unsafe void Table(int indexLayer, byte[] tbl, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            this.SetArea(out x1, out y1, out x2, out y2, area);

            // Replaces each byte of one layer with tbl[byte], so tbl needs an entry for every
            // value that occurs, normally 256 entries; a table with tbl[v] = 255 - v inverts the
            // layer.
            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {
                        *p = tbl[*p];
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ANDを取る
        /// 
        /// ーーーー------------------------------------
        public unsafe void And(int val, int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            // Bitwise AND of layer indexLayer with val cut to a byte; val 0xF0 clears the low four
            // bits of every pixel.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                byte v = (byte)val;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {
                        *p = (byte)(*p & v);
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ORを取る
        /// 
        /// ーーーー------------------------------------
        public unsafe void Or(int val, int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            // Bitwise OR with val cut to a byte; val 1 makes every value odd.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                byte v = (byte)val;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {
                        *p = (byte)(*p | v);
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 画層間の値のコピー
        /// 
        /// ーーーー------------------------------------
        public unsafe void CopyChannel(int dstLayer, int srcLayer, int numLayer = 1, CoreRect area = null, byte[] tbl = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            // Copies numLayer consecutive bytes starting at srcLayer into those starting at
            // dstLayer inside each pixel of the area, optionally through tbl. Both offsets count
            // from the pixel start and are used without checking them against SizeP. Bytes are
            // copied in ascending order, which matters only when the two ranges overlap.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                if (tbl != null) {
                    for (y = y1; y < y2; y++) {     // コピー（テーブル付き）
                        p = lp + this.GetIndex(x1, y, 0);

                        for (x = x1; x < x2; x++) {
                            for (i = 0; i < numLayer; i++) {
                                (p + dstLayer)[i] = tbl[(p + srcLayer)[i]];
                            }

                            p += this.SizeP;
                        }
                    }
                } else {
                    for (y = y1; y < y2; y++) {     // コピー（テーブルなし）
                        p = lp + this.GetIndex(x1, y, 0);

                        for (x = x1; x < x2; x++) {
                            for (i = 0; i < numLayer; i++) {
                                (p + dstLayer)[i] = (p + srcLayer)[i];
                            }

                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 画層間の値のコピー（重み付き）
        /// 
        /// ーーーー------------------------------------
        public unsafe void CopyChannel(int dstLayer, int srcLayer, int numLayer, int wight, CoreRect area = null, byte[] tbl = null) {
            // Blends instead of copying: the destination byte moves toward the source value,
            // converted by tbl if given, by wight/256 of the difference; a weight of zero or less
            // does nothing.
            if (wight <= 0) {
                return;
            } else if (wight >= 256) {
                this.CopyChannel(dstLayer, srcLayer, numLayer, area, tbl);
            }

            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                if (tbl != null) {
                    for (y = y1; y < y2; y++) {     // コピー（テーブル付き）
                        p = lp + this.GetIndex(x1, y, 0);

                        // Example: destination 40, source 200 and weight 128 give 40 + 160*128/256
                        // = 120.
                        for (x = x1; x < x2; x++) {
                            for (i = 0; i < numLayer; i++) {
                                (p + dstLayer)[i] = (byte)((p + dstLayer)[i] + (tbl[(p + srcLayer)[i]] - (p + dstLayer)[i]) * wight / 256);
                            }

                            p += this.SizeP;
                        }
                    }
                } else {
                    for (y = y1; y < y2; y++) {     // コピー（テーブルなし）
                        p = lp + this.GetIndex(x1, y, 0);

                        for (x = x1; x < x2; x++) {
                            for (i = 0; i < numLayer; i++) {
                                (p + dstLayer)[i] = (byte)((p + dstLayer)[i] + ((p + srcLayer)[i] - (p + dstLayer)[i]) * wight / 256);
                            }

                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 画層間の値の比較
        /// 
        /// ーーーー------------------------------------
        public unsafe void MaxChannel(int dstLayer, int srcLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            // Keeps, per pixel, the larger of the two bytes in dstLayer; srcLayer is not changed.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, 0);

                    for (x = x1; x < x2; x++) {
                        p[dstLayer] = Math.Max(p[dstLayer], p[srcLayer]);
                        p += this.SizeP;
                    }
                }
            }
        }
        /// <summary>
        /// Per pixel, dstLayer becomes the smaller of dstLayer and srcLayer, which is unchanged.
        /// </summary>
        public unsafe void MinChannel(int dstLayer, int srcLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, 0);

                    for (x = x1; x < x2; x++) {
                        p[dstLayer] = Math.Min(p[dstLayer], p[srcLayer]);
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ガウス分布のブラー処理（なめらかに）
        /// 
        /// ーーーー------------------------------------
        public unsafe void Gaussian(int numLoops = 1, int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            // Approximates a Gaussian by repeated three-point averages done in place: a forward
            // pass mixes each pixel with its left and upper neighbours, already updated in that
            // pass, and a backward pass with its right and lower ones, so the smoothing spreads in
            // all directions. Each loop runs both passes once.
            this.SetArea(out x1, out y1, out x2, out y2, area);
            // The passes read one pixel past the area; at the image edge those are margin pixels,
            // which CopyMargin fills with edge copies, so the edges need a margin of at least one.
            // It runs once, not between loops.
            this.CopyMargin();

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                for (i = 0; i < numLoops; i++) {
                    for (y = y1; y < y2; y++) {
                        p = lp + this.GetIndex(x1, y, indexLayer);

                        // Rounded mean of three: 10, 20 and 30 give 60*256/3 = 5120, plus 128 is
                        // 5248, and 5248/256 = 20.
                        for (x = x1; x < x2; x++) {
                            *p = (byte)((((*p + *(p - this.SizeP) + *(p - this.SizeL)) * 256 / 3) + 128) / 256);
                            p += this.SizeP;
                        }
                    }
                    for (y = y2 - 1; y >= y1; y--) {
                        p = lp + this.GetIndex(x2 - 1, y, indexLayer);

                        for (x = x2 - 1; x >= x1; x--) {
                            *p = (byte)((((*p + *(p + this.SizeP) + *(p + this.SizeL)) * 256 / 3) + 128) / 256);
                            p -= this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ガウスブラー処理（しないキャパ付き）
        /// 
        /// ーーーー------------------------------------
        public unsafe void GaussianCapa(int numLoops = 1, int indexLayer = 0, int capa = 16, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            this.SetArea(out x1, out y1, out x2, out y2, area);
            this.CopyMargin();

            // capa is squared once so the edge test can compare squared differences without a
            // root; with capa 16 a pixel is smoothed only when the squared differences to its two
            // neighbours sum to under 256.
            capa *= capa;

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                int c;
                int d;
                int e;

                for (i = 0; i < numLoops; i++) {
                    for (y = y1; y < y2; y++) {
                        p = lp + this.GetIndex(x1, y, indexLayer);

                        for (x = x1; x < x2; x++) {
                            c = *p;
                            d = *(p - this.SizeP);
                            e = *(p - this.SizeL);

                            // Example: c 100, d 105 and e 110 give 25 + 100 = 125, under 256, so
                            // the pixel is averaged; a step of 20 to one neighbour alone gives 400
                            // and the edge is kept.
                            if ((d - c) * (d - c) + (e - c) * (e - c) < capa) {
                                *p = (byte)((((c + d + e) * 256 / 3) + 128) / 256);
                            }
                            p += this.SizeP;
                        }
                    }
                    for (y = y2 - 1; y >= y1; y--) {
                        p = lp + this.GetIndex(x2 - 1, y, indexLayer);

                        for (x = x2 - 1; x >= x1; x--) {
                            c = *p;
                            d = *(p + this.SizeP);
                            e = *(p + this.SizeL);

                            if ((d - c) * (d - c) + (e - c) * (e - c) < capa) {
                                *p = (byte)((((c + d + e) * 256 / 3) + 128) / 256);
                            }
                            p -= this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ぼかす（指定固定長）
        /// 
        /// ーーーー------------------------------------
        public unsafe void Blur(int length, int indexLayer, int indexLayerWork, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;

            // Box blur of radius length done in two separable passes: a horizontal running sum
            // writes into the scratch layer indexLayerWork, then a vertical running sum reads that
            // layer and writes back to indexLayer. Windows are clipped to the area, so edge pixels
            // average fewer values. With length 1 the row 10, 20, 30, 40 becomes 15, 20, 30, 35.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            // Per-column sums and counts for the vertical pass, indexed from the area's left edge
            // and held on the stack, one int per image column each.
            int* lpV = stackalloc int[this.SizeX];
            int* lpN = stackalloc int[this.SizeX];

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                int val;
                int num;

                //--- 水平 ------
                for (y = y1; y < y2; y++) {
                    // The first window, for x1, holds x1 .. x1+length clipped at x2; its left half
                    // lies outside the area and is never counted.
                    num = val = 0;
                    p = lp + this.GetIndex(x1, y, indexLayer);

                    //--- 初期の集計 ------
                    for (x = x1; x <= x1 + length; x++) {
                        if (x < x2) {
                            val += *p;
                            num++;
                        }
                        p += this.SizeP;
                    }

                    //--- 走査 ------
                    p = lp + this.GetIndex(x1, y, 0);
                    for (x = x1; x < x2; x++) {
                        // At each x the window is x-length .. x+length; after the mean is written,
                        // the pixel leaving on the left is subtracted and the one entering on the
                        // right added, so each step costs the same whatever the radius.
                        p[indexLayerWork] = (byte)(val / num);

                        //--- 左要素の削除 ------
                        if (x - length >= x1) {
                            val -= (p - length * this.SizeP)[indexLayer];
                            num--;
                        }

                        //--- 右要素の加算 ------
                        if (x + length + 1 < x2) {
                            val += (p + (length + 1) * this.SizeP)[indexLayer];
                            num++;
                        }

                        //--- 次の画素へ ------
                        p += this.SizeP;
                    }
                }

                //--- 垂直 ------
                for (x = x1; x < x2; x++) {
                    // Clears the column accumulators before they are primed with rows y1 ..
                    // y1+length.
                    lpV[x] = lpN[x] = 0;
                }

                for (y = y1; y <= y1 + length; y++) {
                    if (y < y2) {
                        p = lp + this.GetIndex(x1, y, indexLayerWork);
                        for (x = x1; x < x2; x++) {
                            lpV[x - x1] += *p;
                            lpN[x - x1]++;
                            p += this.SizeP;
                        }
                    }
                }

                for (y = y1; y < y2; y++) {
                    p = lp + this.GetIndex(x1, y, indexLayer);
                    // The same sliding window runs down each column over the horizontal results in
                    // the scratch layer, so indexLayer can be overwritten row by row without
                    // disturbing later sums.
                    for (x = x1; x < x2; x++) {
                        *p = (byte)(lpV[x - x1] / lpN[x - x1]);
                        p += this.SizeP;
                    }
                    if (y - length >= y1) {
                        p = lp + this.GetIndex(x1, y - length, indexLayerWork);
                        for (x = x1; x < x2; x++) {
                            lpV[x - x1] -= *p;
                            lpN[x - x1]--;
                            p += this.SizeP;
                        }
                    }
                    if (y + length + 1 < y2) {
                        p = lp + this.GetIndex(x1, y + length + 1, indexLayerWork);
                        for (x = x1; x < x2; x++) {
                            lpV[x - x1] += *p;
                            lpN[x - x1]++;
                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 膨張処理（８連結最大画素で塗り替える）
        /// 
        /// ーーーー------------------------------------
        public unsafe void Dilation(int numLoops = 1, int indexLayer = 0, int indexLayerWork = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            // Grey dilation: each pixel becomes the maximum of its 3 by 3 neighbourhood,
            // neighbours outside the area ignored. Results go to indexLayerWork and are copied
            // back after the whole pass, so each pixel sees unmodified input, which needs a work
            // layer distinct from indexLayer. Each loop grows bright regions by one pixel.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                int max;
                int w;
                int h;

                for (i = 0; i < numLoops; i++) {        // ループ
                    for (y = y1; y < y2; y++) {         // Ｙ方向
                        p = lp + this.GetIndex(x1, y, 0);

                        for (x = x1; x < x2; x++) {     // Ｘ方向
                            // Starting at 0 works because the centre pixel is always inside the
                            // area and is counted.
                            max = 0;

                            for (h = -1; h <= 1; h++) {
                                if (y + h >= y1 && y + h < y2) {
                                    for (w = -1; w <= 1; w++) {
                                        if (x + w >= x1 && x + w < x2) {
                                            max = Math.Max(max, (p + (w * this.SizeP) + (h * this.SizeL))[indexLayer]);
                                        }
                                    }
                                }
                            }
                            p[indexLayerWork] = (byte)max;
                            p += this.SizeP;
                        }
                    }
                    for (y = y1; y < y2; y++) {          // Ｙ方向
                        p = lp + this.GetIndex(x1, y, 0);

                        for (x = x1; x < x2; x++) {     // Ｘ方向
                            p[indexLayer] = p[indexLayerWork];
                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 侵食処理（８連結最小画素で塗り替える）
        /// 
        /// ーーーー------------------------------------
        public unsafe void Erosion(int numLoops = 1, int indexLayer = 0, int indexLayerWork = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            // Grey erosion, the mirror of Dilation: the 3 by 3 minimum over neighbours inside the
            // area, staged in indexLayerWork and copied back, shrinking bright regions by one
            // pixel per loop.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                int min;
                int w;
                int h;

                for (i = 0; i < numLoops; i++) {        // ループ
                    for (y = y1; y < y2; y++) {         // Ｙ方向
                        p = lp + this.GetIndex(x1, y, 0);

                        for (x = x1; x < x2; x++) {     // Ｘ方向
                            // Starting at 255 means any counted neighbour can only lower it.
                            min = byte.MaxValue;

                            for (h = -1; h <= 1; h++) {
                                if (y + h >= y1 && y + h < y2) {
                                    for (w = -1; w <= 1; w++) {
                                        if (x + w >= x1 && x + w < x2) {
                                            min = Math.Min(min, (p + (w * this.SizeP) + (h * this.SizeL))[indexLayer]);
                                        }
                                    }
                                }
                            }
                            p[indexLayerWork] = (byte)min;
                            p += this.SizeP;
                        }
                    }
                    for (y = y1; y < y2; y++) {          // Ｙ方向
                        p = lp + this.GetIndex(x1, y, 0);

                        for (x = x1; x < x2; x++) {     // Ｘ方向
                            p[indexLayer] = p[indexLayerWork];
                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Erosion then dilation with the same count: bright specks narrower than the eroded width
        /// disappear, while larger bright regions grow back toward their size.
        /// </summary>
        public void Opening(int numLoops = 1, int indexLayer = 0, int indexLayerWork = 0, CoreRect area = null) {
            this.Erosion(numLoops, indexLayer, indexLayerWork, area);
            this.Dilation(numLoops, indexLayer, indexLayerWork, area);
        }
        /// <summary>
        /// Dilation then erosion: dark specks and narrow gaps are filled, while larger dark areas
        /// survive.
        /// </summary>
        public void Closing(int numLoops = 1, int indexLayer = 0, int indexLayerWork = 0, CoreRect area = null) {
            this.Dilation(numLoops, indexLayer, indexLayerWork, area);
            this.Erosion(numLoops, indexLayer, indexLayerWork, area);
        }
        /// <summary>
        /// Erodes numLoops times, dilates twice as often, then erodes numLoops times again, which
        /// equals an opening followed by a closing with the same count.
        /// </summary>
        public void OpenClosing(int numLoops = 1, int indexLayer = 0, int indexLayerWork = 0, CoreRect area = null) {
            this.Erosion(numLoops, indexLayer, indexLayerWork, area);
            this.Dilation(numLoops * 2, indexLayer, indexLayerWork, area);
            this.Erosion(numLoops, indexLayer, indexLayerWork, area);
        }

        /// ーーーー------------------------------------
        /// 
        /// ４方向対称変換
        /// 
        /// ーーーー------------------------------------
        public unsafe void CodeSymmetric4(int numLoops = 1, int indexLayer = 0, int indexLayerWork = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;
            // Offsets to the eight neighbours with indexLayer folded in, in opposite pairs: n1
            // right and m1 left, n3 below and m3 above, n2 lower right and m2 upper left, n4 lower
            // left and m4 upper right.
            int n1 = this.SizeP + indexLayer;
            int n2 = this.SizeL + this.SizeP + indexLayer;
            int n3 = this.SizeL + indexLayer;
            int n4 = this.SizeL - this.SizeP + indexLayer;
            int m1 = -this.SizeP + indexLayer;
            int m2 = -this.SizeL - this.SizeP + indexLayer;
            int m3 = -this.SizeL + indexLayer;
            int m4 = -this.SizeL + this.SizeP + indexLayer;

            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                for (i = 0; i < numLoops; i++) {
                    // Starts one pixel inside the area on every side so the whole neighbourhood
                    // stays in the area; the border pixels keep their values.
                    for (y = y1 + 1; y < y2 - 1; y++) {
                        p = lp + this.GetIndex(x1 + 1, y, 0);

                        for (x = x1 + 1; x < x2 - 1; x++) {     // Ｘ方向
                            int m;

                            // If any opposite pair is equal, the pixel takes that shared value,
                            // checked horizontal, vertical, main diagonal, other diagonal;
                            // otherwise it keeps its own. Left 7 and right 7 make it 7 whatever
                            // the rest are. Results are staged in indexLayerWork and copied back
                            // after the pass.
                            if (p[m1] != p[n1]) {
                                if (p[m3] != p[n3]) {
                                    if (p[m2] != p[n2]) {
                                        if (p[m4] != p[n4]) {
                                            m = p[indexLayer];
                                        } else {
                                            m = p[n4];
                                        }
                                    } else {
                                        m = p[m2];
                                    }
                                } else {
                                    m = p[m3];
                                }
                            } else {
                                m = p[m1];
                            }

                            p[indexLayerWork] = (byte)m;
                            p += this.SizeP;
                        }
                    }
                    for (y = y1 + 1; y < y2 - 1; y++) {
                        p = lp + this.GetIndex(x1 + 1, y, 0);

                        for (x = x1 + 1; x < x2 - 1; x++) {     // Ｘ方向
                            p[indexLayer] = p[indexLayerWork];
                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// ８方向対称変換
        /// 
        /// ーーーー------------------------------------
        public unsafe void CodeSymmetric12(int numLoops = 1, int indexLayer = 0, int indexLayerWork = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;
            int n1 = this.SizeP + indexLayer;
            int n2 = this.SizeL + this.SizeP + indexLayer;
            int n3 = this.SizeL + indexLayer;
            int n4 = this.SizeL - this.SizeP + indexLayer;
            int m1 = -this.SizeP + indexLayer;
            int m2 = -this.SizeL - this.SizeP + indexLayer;
            int m3 = -this.SizeL + indexLayer;
            int m4 = -this.SizeL + this.SizeP + indexLayer;

            // Same offsets, border rule and scratch layer as CodeSymmetric4, with more pairs
            // tested.
            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;

                for (i = 0; i < numLoops; i++) {
                    for (y = y1 + 1; y < y2 - 1; y++) {
                        p = lp + this.GetIndex(x1 + 1, y, 0);

                        for (x = x1 + 1; x < x2 - 1; x++) {     // Ｘ方向
                            int m;

                            if (p[m1] != p[n1]) {
                                if (p[m3] != p[n3]) {
                                    if (p[m2] != p[n2]) {
                                        if (p[m4] != p[n4]) {
                                            // After the four opposite pairs come eight more, each
                                            // a corner against an edge neighbour on the far side:
                                            // upper left with right and with below, upper right
                                            // with left and with below, lower left with right and
                                            // with above, lower right with left and with above.
                                            // The first equal pair gives the value, twelve pairs
                                            // in all.
                                            if (p[m2] != p[n1]) {
                                                if (p[m2] != p[n3]) {
                                                    if (p[m4] != p[m1]) {
                                                        if (p[m4] != p[n3]) {
                                                            if (p[n4] != p[n1]) {
                                                                if (p[n4] != p[m3]) {
                                                                    if (p[n2] != p[m1]) {
                                                                        if (p[n2] != p[m3]) {
                                                                            m = p[indexLayer];
                                                                        } else {
                                                                            m = p[m3];
                                                                        }
                                                                    } else {
                                                                        m = p[m1];
                                                                    }
                                                                } else {
                                                                    m = p[n4];
                                                                }
                                                            } else {
                                                                m = p[n1];
                                                            }
                                                        } else {
                                                            m = p[m4];
                                                        }
                                                    } else {
                                                        m = p[m4];
                                                    }
                                                } else {
                                                    m = p[n3];
                                                }
                                            } else {
                                                m = p[m2];
                                            }
                                        } else {
                                            m = p[n4];
                                        }
                                    } else {
                                        m = p[m2];
                                    }
                                } else {
                                    m = p[m3];
                                }
                            } else {
                                m = p[m1];
                            }

                            p[indexLayerWork] = (byte)m;
                            p += this.SizeP;
                        }
                    }
                    for (y = y1 + 1; y < y2 - 1; y++) {
                        p = lp + this.GetIndex(x1 + 1, y, 0);

                        for (x = x1 + 1; x < x2 - 1; x++) {     // Ｘ方向
                            p[indexLayer] = p[indexLayerWork];
                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 画素塗り替えによるノイズ除去
        /// 
        /// ーーーー------------------------------------
        public unsafe void CodeMajor(int numLoops = 1, int indexLayer = 0, int maxCode = 255, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int[] x8 = new int[8] { 1, 1, 0, -1, -1, -1, 0, 1 };
            int[] y8 = new int[8] { 0, 1, 1, 1, 0, -1, -1, -1 };
            int[] dir = new int[8];
            byte[] tbl = new byte[256];
            int j;
            int i;
            int w;

            //        4    1    2
            //         ┌──┼──┐
            //      3  │  ┼  │  0
            //         └──┼──┘
            //        5    6    7
            for (i = 0; i < 8; i++) {
                // Turns each step pair into a byte offset, so p[dir[j]] reads neighbour j in the
                // same layer as p.
                dir[i] = x8[i] * this.SizeP + y8[i] * this.SizeL;       // 周辺画素８近傍のアドレス増分
            }

            // maxCode, clamped to 0..255 and raised by one, is how many count slots are cleared
            // for each pixel, so the values in the layer must not exceed maxCode.
            this.SetArea(out x1, out y1, out x2, out y2, area);
            CoreMath.MinMaxLimit(ref maxCode, 0, 255);
            maxCode++;

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                int v;
                int left;
                int col;
                int max;

                for (i = 0; i < numLoops; i++) {        // ループ
                    // Pixels are rewritten in place, so later pixels in the scan see already
                    // filtered values above and to the left; the one-pixel border of the area is
                    // skipped.
                    for (y = y1 + 1; y < y2 - 1; y++) {         // Ｙ方向
                        p = lp + this.GetIndex(x1 + 1, y, indexLayer);

                        for (x = x1 + 1; x < x2 - 1; x++) {     // Ｘ方向
                            for (w = 0; w < maxCode; w++) {
                                tbl[w] = 0;
                            }

                            // Mode over the 3 by 3 block: the centre is counted first and stays
                            // the answer unless a neighbour's value reaches a strictly higher
                            // count, so a tie keeps whichever value got there first. Centre 5,
                            // neighbours 7, 7, 5 and then distinct values: 7 reaches two first and
                            // wins, although 5 also has two.
                            col = *p;
                            left = col;
                            max = 1;

                            tbl[col]++;

                            for (j = 0; j < 8; j++) {
                                v = p[dir[j]];
                                tbl[v]++;
                                if (tbl[v] > max) {
                                    max = tbl[v];
                                    left = v;
                                }
                            }

                            *p = (byte)left;        // 階調値の書き換え
                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 周辺画素の分散を見て対象画素を塗りつぶす
        /// 
        /// ーーーー------------------------------------
        public unsafe void Slick(int length = 3, int indexLayer = 0, CoreRect area = null) {
            // length is clamped to 1..10, and nothing happens unless Margin is at least that
            // length.
            CoreMath.MinMaxLimit(ref length, 1, 10);
            if (this.Margin < length) {
                return;
            }

            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;
            int j;
            int k;
            int l;
            int n;
            int a0;
            int a1;
            int a2;
            int p0;
            int p1;
            int p2;
            int p0p0;
            int p1p1;
            int p2p2;
            // Each ray holds the centre plus length pixels, so means and variances divide by
            // length + 1.
            int num = length + 1;      // 平均値計算やり直し数
            int ave_r;
            int ave_g;
            int ave_b;
            int var_r;
            int var_g;
            int var_b;
            int dir_r;
            int dir_g;
            int dir_b;
            int min_r;
            int sum;
            int* x8 = stackalloc int[8] { 1, 1, 0, -1, -1, -1, 0, 1 };
            int* y8 = stackalloc int[8] { 0, 1, 1, 1, 0, -1, -1, -1 };
            int* dir = stackalloc int[8];

            //        4    1    2
            //         ┌──┼──┐
            //      3  │  ┼  │  0
            //         └──┼──┘
            //        5    6    7
            for (i = 0; i < 8; i++) {
                dir[i] = x8[i] * this.SizeP + y8[i] * this.SizeL;       // 周辺画素８近傍のアドレス増分
            }

            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lpV = &this.Bitmap[0]) {
                byte* p;

                for (y = y1; y < y2; y++) {
                    p = lpV + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {
                        // Edge-preserving smoothing: for each of the eight directions whose far
                        // end lies in the image, the centre and length pixels along it give a mean
                        // and a variance per channel; the direction with the lowest summed
                        // variance wins and the pixel takes its mean colour. With no fitting
                        // direction the colour stays. Bytes 0..2 from indexLayer are read as blue,
                        // green, red.
                        min_r = int.MaxValue;
                        a2 = p[2];          // red
                        ave_r = a2;
                        dir_r = a2;
                        a1 = p[1];          // green
                        ave_g = a1;
                        dir_g = a1;
                        a0 = p[0];          // blue
                        ave_b = a0;
                        dir_b = a0;
                        var_r = ave_r * ave_r;
                        var_g = ave_g * ave_g;
                        var_b = ave_b * ave_b;

                        for (j = 0; j < 8; j++) {
                            k = x + length * x8[j];
                            l = y + length * y8[j];

                            // The bounds test uses the whole image, not the area, so rays may
                            // reach past the area.
                            if (k >= 0 && k < this.SizeX && l >= 0 && l < this.SizeY) {
                                p2 = ave_r;
                                p1 = ave_g;
                                p0 = ave_b;
                                p2p2 = var_r;
                                p1p1 = var_g;
                                p0p0 = var_b;
                                byte* pDir = p + dir[j];

                                for (n = 0; n < length; n++) {
                                    a2 = pDir[2];   // red
                                    a1 = pDir[1];   // green
                                    a0 = pDir[0];   // blue
                                    p2 += a2;
                                    p1 += a1;
                                    p0 += a0;
                                    p2p2 += a2 * a2;
                                    p1p1 += a1 * a1;
                                    p0p0 += a0 * a0;

                                    pDir += dir[j];
                                }
                                // Variance times 256 as E[v*v] - E[v]^2 in integers. With length
                                // 1, centre 100 and neighbour 110: 22100*256/2 = 2828800 minus
                                // 210*210*256/4 = 2822400 leaves 6400, which is 25 * 256, and the
                                // mean is 105.
                                p2p2 = p2p2 * 256 / num - p2 * p2 * 256 / (num * num);
                                p1p1 = p1p1 * 256 / num - p1 * p1 * 256 / (num * num);
                                p0p0 = p0p0 * 256 / num - p0 * p0 * 256 / (num * num);
                                p2 /= num;
                                p1 /= num;
                                p0 /= num;

                                sum = p2p2 + p1p1 + p0p0;
                                if (sum < min_r) {
                                    min_r = sum;
                                    dir_r = p2;
                                    dir_g = p1;
                                    dir_b = p0;
                                }
                            }
                        }
                        // Written in place, so later pixels read already smoothed neighbours.
                        p[2] = (byte)dir_r;     // red
                        p[1] = (byte)dir_g;     // green
                        p[0] = (byte)dir_b;     // blue

                        p += this.SizeP;
                    }
                }
            }
        }
        public unsafe void LargeSlick(int length = 8, int capa = 32, int numDirection = 8, int indexLayer = 0, CoreRect area = null) {
            // A variant of Slick with many directions and long rays that first precomputes each
            // ray's pixel steps. CoreDDA walks a digital line from the origin to the ray's end
            // point, every step but the origin is stored as x, y and byte offset, and loop[i]
            // holds how many steps ray i has.
            CoreDDA dda = new CoreDDA();
            CoreAngle ang = new CoreAngle();

            int[] loop = new int[64];
            int[,] xAdd = new int[64, 64];
            int[,] yAdd = new int[64, 64];
            int[,] pAdd = new int[64, 64];
            // Threshold for the weighted deviation used in the smoothing step; capa 32 gives 7 *
            // 1024 = 7168.
            int limit = 7 * capa * capa;

            // The step tables have room for 64 rays of 64 steps, and numDirection is clamped to
            // 4..64 and length to 2..64.
            CoreMath.MinMaxLimit(ref numDirection, 4, 64);
            CoreMath.MinMaxLimit(ref length, 2, 64);

            int i;

            for (i = 0; i < numDirection; i++) {
                // End points of evenly spaced rays, passing 256*i/numDirection as the angle and
                // length as the radius to CoreAngle.
                int x = ang.CosX(256 * i / numDirection, length);
                int y = ang.SinX(256 * i / numDirection, length);

                int j = 0;

                dda.Setup(0, 0, x, y, true);

                do {
                    if (dda.X != 0 || dda.Y != 0) {
                        xAdd[i, j] = dda.X;
                        yAdd[i, j] = dda.Y;
                        pAdd[i, j] = dda.X * this.SizeP + dda.Y * this.SizeL;
                        j++;
                    }
                } while (dda.Next());

                loop[i] = j;
            }

            int x1;
            int x2;
            int y1;
            int y2;

            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lpV = &this.Bitmap[0]) {
                int x;
                int y;
                int k;
                int n;
                int m;
                int last;
                int lx;
                int ly;
                int dir;
                int min;
                int sum;
                int c_r, c_g, c_b;      // 注目画素
                int s_r, s_g, s_b;      // 合計値・平均値
                int q_r, q_g, q_b;      // 二乗和・分散
                int r, g, b;
                byte* p;
                byte* pDir;

                for (y = y1; y < y2; y++) {
                    p = lpV + this.GetIndex(x1, y, indexLayer);

                    for (x = x1; x < x2; x++) {
                        min = int.MaxValue;
                        // dir stays 0 when no ray fits inside the image, and the averaging below
                        // then uses ray 0.
                        dir = 0;
                        c_r = p[2];     // red
                        c_g = p[1];     // green
                        c_b = p[0];     // blue

                        // Only rays whose last step lands inside the image count, each judged by
                        // four samples: the centre and the steps at one third, two thirds and the
                        // whole ray. With nine steps, last is 8 and the samples are steps 2, 5 and
                        // 8. The lowest summed variance, scaled by 256 as in Slick, picks dir.
                        for (k = 0; k < numDirection; k++) {
                            last = loop[k] - 1;
                            lx = x + xAdd[k, last];
                            ly = y + yAdd[k, last];
                            if (lx >= 0 && lx < this.SizeX && ly >= 0 && ly < this.SizeY) {
                                s_r = c_r;
                                s_g = c_g;
                                s_b = c_b;
                                q_r = c_r * c_r;
                                q_g = c_g * c_g;
                                q_b = c_b * c_b;

                                for (n = 1; n < 4; n++) {
                                    pDir = p + pAdd[k, last * n / 3];
                                    r = pDir[2];
                                    g = pDir[1];
                                    b = pDir[0];
                                    s_r += r;
                                    s_g += g;
                                    s_b += b;
                                    q_r += r * r;
                                    q_g += g * g;
                                    q_b += b * b;
                                }

                                // Variance over the four samples: mean of squares times 256 minus
                                // squared mean times 256, with 4 and 16 as the count and its
                                // square.
                                q_r = q_r * 256 / 4 - s_r * s_r * 256 / 16;
                                q_g = q_g * 256 / 4 - s_g * s_g * 256 / 16;
                                q_b = q_b * 256 / 4 - s_b * s_b * 256 / 16;
                                sum = q_r + q_g + q_b;

                                if (sum < min) {
                                    min = sum;
                                    dir = k;
                                }
                            }
                        }

                        // Averages the centre and the first m-1 steps of the chosen ray, trying
                        // the full ray, then two thirds, then one third, never fewer than two
                        // pixels. The first average whose weighted squared deviation, green
                        // counted four times, red twice and blue once, is at most limit is used;
                        // if none passes, the pixel keeps its colour.
                        r = c_r;
                        g = c_g;
                        b = c_b;
                        for (n = 1; n <= 3; n++) {
                            // Example: a ray of 9 steps gives m = 9, 6 and 3 for n = 1, 2 and 3.
                            m = CoreMath.Max(2, loop[dir] * (4 - n) / 3);

                            s_r = c_r;
                            s_g = c_g;
                            s_b = c_b;
                            for (i = 1; i < m; i++) {
                                pDir = p + pAdd[dir, i - 1];
                                s_r += pDir[2];
                                s_g += pDir[1];
                                s_b += pDir[0];
                            }
                            s_r /= m;
                            s_g /= m;
                            s_b /= m;

                            sum = 0;
                            for (i = 0; i < m; i++) {
                                if (i == 0) {
                                    r = c_r;
                                    g = c_g;
                                    b = c_b;
                                } else {
                                    pDir = p + pAdd[dir, i - 1];
                                    r = pDir[2];
                                    g = pDir[1];
                                    b = pDir[0];
                                }
                                sum += (b - s_b) * (b - s_b) + (g - s_g) * (g - s_g) * 4 + (r - s_r) * (r - s_r) * 2;
                            }
                            sum /= m;
                            if (sum <= limit) {
                                r = s_r;
                                g = s_g;
                                b = s_b;
                                break;
                            }
                            r = c_r;
                            g = c_g;
                            b = c_b;
                        }

                        // Written in place, so later pixels see smoothed neighbours.
                        p[2] = (byte)r;  // red
                        p[1] = (byte)g;  // green
                        p[0] = (byte)b;  // blue

                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 特徴部分を消去する
        /// 
        /// ーーーー------------------------------------
        public unsafe void SlickTest(int length, CoreBitmapLayer layerWork, int indexLayer = 0, CoreRect area = null) {
            // The same length rule as Slick: clamped to 1..10, and nothing happens unless Margin
            // is at least length.
            CoreMath.MinMaxLimit(ref length, 1, 10);
            if (this.Margin < length) {
                return;
            }

            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;
            int j;
            int k;
            int l;
            int n;
            int a0;
            int a1;
            int a2;
            int p0;
            int p1;
            int p2;
            int p0p0;
            int p1p1;
            int p2p2;
            int num = length + 1;      // 平均値計算やり直し数
            int ave_r, ave_g, ave_b;        // red,green,blue
            int var_r, var_g, var_b;        // red,green,blue
            int dir_r, dir_g, dir_b;
            int min;
            int sum;
            int count;
            int* x8 = stackalloc int[8] { 1, 1, 0, -1, -1, -1, 0, 1 };
            int* y8 = stackalloc int[8] { 0, 1, 1, 1, 0, -1, -1, -1 };
            int* dir = stackalloc int[8];

            //        4    1    2
            //         ┌──┼──┐
            //      3  │  ┼  │  0
            //         └──┼──┘
            //        5    6    7
            for (i = 0; i < 8; i++) {
                dir[i] = x8[i] * this.SizeP + y8[i] * this.SizeL;       // 周辺画素８近傍のアドレス増分
            }

            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lpV = &this.Bitmap[0], lpW = &layerWork.Bitmap[0]) {
                byte* p;
                byte* pd;
                byte* pw;

                for (y = y1; y < y2; y++) {
                    p = lpV + this.GetIndex(x1, y, indexLayer);
                    pw = lpW + layerWork.GetIndex(x1, y, 0);

                    // First pass, like Slick, except the new colour is half the best ray's mean
                    // plus half of the sum of the fitting rays' means divided by eight, eight even
                    // when fewer rays fit. The original pixel's grey level (r+g+b)/3 goes into
                    // layerWork, which is read as one byte per pixel from the area start of that
                    // row.
                    for (x = x1; x < x2; x++) {
                        min = int.MaxValue;
                        a2 = p[2];          // red
                        ave_r = a2;
                        dir_r = a2;
                        a1 = p[1];          // green
                        ave_g = a1;
                        dir_g = a1;
                        a0 = p[0];          // blue
                        ave_b = a0;
                        dir_b = a0;
                        var_r = ave_r * ave_r;
                        var_g = ave_g * ave_g;
                        var_b = ave_b * ave_b;
                        int ave_r_sum = 0, ave_g_sum = 0, ave_b_sum = 0;

                        for (j = 0; j < 8; j++) {
                            k = x + length * x8[j];
                            l = y + length * y8[j];

                            if (k >= 0 && k < this.SizeX && l >= 0 && l < this.SizeY) {
                                p2 = ave_r;
                                p1 = ave_g;
                                p0 = ave_b;
                                p2p2 = var_r;
                                p1p1 = var_g;
                                p0p0 = var_b;
                                pd = p + dir[j];

                                for (n = 0; n < length; n++) {
                                    a2 = pd[2];     // red
                                    a1 = pd[1];     // green
                                    a0 = pd[0];     // blue
                                    p2 += a2;
                                    p1 += a1;
                                    p0 += a0;
                                    p2p2 += a2 * a2;
                                    p1p1 += a1 * a1;
                                    p0p0 += a0 * a0;

                                    pd += dir[j];
                                }
                                p2p2 = p2p2 * 256 / num - p2 * p2 * 256 / (num * num);
                                p1p1 = p1p1 * 256 / num - p1 * p1 * 256 / (num * num);
                                p0p0 = p0p0 * 256 / num - p0 * p0 * 256 / (num * num);
                                p2 /= num;
                                p1 /= num;
                                p0 /= num;

                                sum = p2p2 + p1p1 + p0p0;
                                if (sum < min) {
                                    min = sum;
                                    dir_r = p2;
                                    dir_g = p1;
                                    dir_b = p0;
                                }
                                ave_r_sum += p2;
                                ave_g_sum += p1;
                                ave_b_sum += p0;
                            }
                        }

                        // Example: a best mean of 120 and eight means summing to 880 give (120 +
                        // 110) / 2 = 115.
                        p[2] = (byte)((dir_r + (ave_r_sum / 8)) / 2);  // red
                        p[1] = (byte)((dir_g + (ave_g_sum / 8)) / 2);  // green
                        p[0] = (byte)((dir_b + (ave_b_sum / 8)) / 2);  // blue

                        // p moves on before the grey value is stored, but that value uses ave_r,
                        // ave_g and ave_b, which still hold the centre's original colour.
                        p += this.SizeP;
                        *(pw + (x - x1)) = (byte)((ave_r + ave_g + ave_b) / 3);
                    }
                }
                // Second pass: a pixel whose new grey level falls below 95 percent of its
                // original, measured as 100*(1+new)/(1+old), is set to black in all three colour
                // bytes. Old 100 and new 90 give 9100/101 = 90, so it turns black; new 96 gives 96
                // and is kept.
                for (y = y1; y < y2; y++) {
                    p = lpV + this.GetIndex(x1, y, indexLayer);
                    pw = lpW + layerWork.GetIndex(x1, y, 0);

                    for (x = x1; x < x2; x++) {
                        count = 1 + (p[2] + p[1] + p[0]) / 3;
                        k = (100 * count / (*(pw + (x - x1)) + 1));
                        if (k < 95) {
                            p[2] = 0;
                            p[1] = 0;
                            p[0] = 0;
                        }
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 画像のコピー（話が長い）
        /// 
        /// ーーーー------------------------------------
        public void Copy(
            CoreBitmapLayer src,
            int numLayer = 0,
            int indexLayerDst = 0, CoreRect areaDst = null,
            int indexLayerSrc = 0, CoreRect areaSrc = null,
            byte[] tbl = null) {

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            // Picks a resampler by area sizes: equal sizes use the 1:1 CopyMove, a source covering
            // fewer pixels than the destination is enlarged with CopyCubic, and anything else,
            // including the same pixel count in another shape, is averaged with CopyMean. 100 by
            // 100 into 200 by 200 goes cubic; 100 by 50 into 50 by 100 goes mean.
            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            if (xDst2 - xDst1 == xSrc2 - xSrc1 && yDst2 - yDst1 == ySrc2 - ySrc1) {
                this.CopyMove(src, numLayer, indexLayerDst, areaDst, indexLayerSrc, areaSrc, tbl);
            } else if ((xSrc2 - xSrc1) * (ySrc2 - ySrc1) < (xDst2 - xDst1) * (yDst2 - yDst1)) {
                this.CopyCubic(src, numLayer, indexLayerDst, areaDst, indexLayerSrc, areaSrc, tbl);
            } else {
                this.CopyMean(src, numLayer, indexLayerDst, areaDst, indexLayerSrc, areaSrc, tbl);
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 画像のコピー（等倍の位置合わせ）
        /// 
        /// ーーーー------------------------------------
        public unsafe void CopyMove(
            CoreBitmapLayer src,
            int numLayer = 0,
            int indexLayerDst = 0, CoreRect areaDst = null,
            int indexLayerSrc = 0, CoreRect areaSrc = null,
            byte[] tbl = null) {
            // numLayer of 0 or less means all of this instance's layers, counted from
            // indexLayerDst and indexLayerSrc.
            if (numLayer <= 0) {
                numLayer = this.Layers;
            }

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            // The destination area sets how much is copied; of the source area only its top-left
            // corner is used. Each area is read in its own instance's coordinates, so layers with
            // different margins or strides can be combined.
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            fixed (byte* pDst = &this.Bitmap[0], pSrc = &src.Bitmap[0]) {
                int x;
                int y;
                byte* p;
                byte* s;
                int k;

                if (tbl != null) {
                    for (y = yDst1; y < yDst2; y++) {
                        p = pDst + this.GetIndex(xDst1, y, indexLayerDst);
                        // The source row for destination row y is ySrc1 plus the same offset from
                        // yDst1, and each side steps by its own SizeP.
                        s = pSrc + src.GetIndex(xSrc1, ySrc1 + (y - yDst1), indexLayerSrc);

                        for (x = xDst1; x < xDst2; x++) {
                            for (k = 0; k < numLayer; k++) {
                                p[k] = tbl[s[k]];
                            }
                            p += this.SizeP;
                            s += src.SizeP;
                        }
                    }
                } else {
                    for (y = yDst1; y < yDst2; y++) {
                        p = pDst + this.GetIndex(xDst1, y, indexLayerDst);
                        s = pSrc + src.GetIndex(xSrc1, ySrc1 + (y - yDst1), indexLayerSrc);

                        for (x = xDst1; x < xDst2; x++) {
                            for (k = 0; k < numLayer; k++) {
                                p[k] = s[k];
                            }
                            p += this.SizeP;
                            s += src.SizeP;
                        }
                    }
                }
            }
        }
        // func mixes each destination value with the (table converted) source value
        public unsafe void CopyMove(
            CoreBitmapLayer src,
            int numLayer,
            int indexLayerDst, CoreRect areaDst,
            int indexLayerSrc, CoreRect areaSrc,
            FuncBitmapCopyMix func,
            byte[] tbl = null) {
            // A null mixer falls back to the plain copy with the same arguments.
            if (func == null) {
                this.CopyMove(src, numLayer, indexLayerDst, areaDst, indexLayerSrc, areaSrc, tbl);
                return;
            }
            if (numLayer <= 0) {
                numLayer = this.Layers;
            }

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            fixed (byte* pDst = &this.Bitmap[0], pSrc = &src.Bitmap[0]) {
                int x;
                int y;
                byte* p;
                byte* s;
                int k;

                for (y = yDst1; y < yDst2; y++) {
                    p = pDst + this.GetIndex(xDst1, y, indexLayerDst);
                    s = pSrc + src.GetIndex(xSrc1, ySrc1 + (y - yDst1), indexLayerSrc);

                    for (x = xDst1; x < xDst2; x++) {
                        for (k = 0; k < numLayer; k++) {
                            // Each byte becomes func(current destination, source), the source
                            // passed through tbl first when one is given; a mixer returning the
                            // larger value, for example, keeps the lighter of the two.
                            p[k] = func(p[k], (tbl != null) ? tbl[s[k]] : s[k]);
                        }
                        p += this.SizeP;
                        s += src.SizeP;
                    }
                }
            }
        }
        public unsafe void CopyNearest(
            CoreBitmapLayer src,
            int numLayer = 0,
            int indexLayerDst = 0, CoreRect areaDst = null,
            int indexLayerSrc = 0, CoreRect areaSrc = null,
            byte[] tbl = null
         ) {
            if (numLayer <= 0) {
                numLayer = this.Layers;
            }

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            int xs;
            int ys;
            int wt = xSrc2 - xSrc1;
            int hr = ySrc2 - ySrc1;
            int wd = xDst2 - xDst1;
            int hd = yDst2 - yDst1;

            // xs and ys shift sampling toward the middle of each source block when shrinking: 100
            // source columns into 25 give xs = 100/25/2 = 2, so destination column 3 reads xSrc1 +
            // 2 + 100*3/25 = xSrc1 + 14. When enlarging the shift is 0.
            xs = wt / wd / 2;
            ys = hr / hd / 2;

            fixed (byte* pDst = &this.Bitmap[0], pSrc = &src.Bitmap[0]) {
                int x;
                int y;
                int k;
                byte* p;
                byte* s;
                byte* q;

                if (tbl != null) {
                    for (y = yDst1; y < yDst2; y++) {
                        p = pDst + this.GetIndex(xDst1, y, indexLayerDst);
                        // The source row start is worked out once per destination row, and q adds
                        // the scaled column offset for each pixel.
                        s = pSrc + src.GetIndex(xSrc1 + xs, ySrc1 + hr * (y - yDst1) / hd + ys, indexLayerSrc);
                        for (x = xDst1; x < xDst2; x++) {
                            q = s + src.SizeP * (wt * (x - xDst1) / wd);
                            for (k = 0; k < numLayer; k++) {
                                p[k] = tbl[q[k]];
                            }
                            p += this.SizeP;
                        }
                    }
                } else {
                    for (y = yDst1; y < yDst2; y++) {
                        p = pDst + this.GetIndex(xDst1, y, indexLayerDst);
                        s = pSrc + src.GetIndex(xSrc1 + xs, ySrc1 + hr * (y - yDst1) / hd + ys, indexLayerSrc);
                        for (x = xDst1; x < xDst2; x++) {
                            q = s + src.SizeP * (wt * (x - xDst1) / wd);
                            for (k = 0; k < numLayer; k++) {
                                p[k] = q[k];
                            }
                            p += this.SizeP;
                        }
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 平均画素数でコピーする
        /// 縮小拡大に適している
        /// 
        /// ーーーー------------------------------------
        public unsafe void CopyMean(
                CoreBitmapLayer src,
                int numLayer = 0,
                int indexLayerDst = 0, CoreRect areaDst = null,
                int indexLayerSrc = 0, CoreRect areaSrc = null,
                byte[] tbl = null
             ) {
            if (numLayer <= 0) {
                numLayer = this.Layers;
            }

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            // Each destination pixel averages the source block it covers, layer by layer. Blocks
            // come from integer scaling and are at least one pixel, so enlarging turns into
            // repeating pixels.
            int wt = xSrc2 - xSrc1;
            int hr = ySrc2 - ySrc1;
            int wd = xDst2 - xDst1;
            int hd = yDst2 - yDst1;

            fixed (byte* pDst = &this.Bitmap[0], pSrc = &src.Bitmap[0]) {
                int x;
                int y;

                for (y = yDst1; y < yDst2; y++) {
                    int k, i;
                    int x1, y1, x2, y2;
                    byte* p = pDst + this.GetIndex(xDst1, y, indexLayerDst);

                    y1 = ySrc1 + hr * (y - yDst1) / hd;
                    y2 = Math.Max(y1 + 1, ySrc1 + hr * (y - yDst1 + 1) / hd);

                    for (x = xDst1; x < xDst2; x++) {
                        int al, val, num;

                        // Example: 10 source columns into 4 give the blocks 0..2, 2..5, 5..7 and
                        // 7..10, ends exclusive.
                        x1 = xSrc1 + wt * (x - xDst1) / wd;
                        x2 = Math.Max(x1 + 1, xSrc1 + wt * (x - xDst1 + 1) / wd);

                        for (k = 0; k < numLayer; k++) {
                            val = num = 0;

                            byte* q = pSrc + src.GetIndex(x1, y1, indexLayerSrc + k);

                            for (i = y1; i < y2; i++) {
                                byte* d = q;

                                for (al = x1; al < x2; al++) {
                                    val += *d;
                                    num++;
                                    d += src.SizeP;
                                }
                                q += src.SizeL;
                            }
                            // tbl, when given, is applied to the averaged value rather than to
                            // each source byte.
                            p[k] = (byte)(val / num);
                            if (tbl != null) {
                                p[k] = tbl[p[k]];
                            }
                        }
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 直線補完でコピーする
        /// 
        /// ーーーー------------------------------------
        public unsafe void CopyLinear(
            CoreBitmapLayer src,
            int numLayer = 0,
            int indexLayerDst = 0, CoreRect areaDst = null,
            int indexLayerSrc = 0, CoreRect areaSrc = null,
            byte[] tbl = null
         ) {
            if (numLayer <= 0) {
                numLayer = this.Layers;
            }

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            int wt = xSrc2 - xSrc1;
            int hr = ySrc2 - ySrc1;
            int wd = xDst2 - xDst1;
            int hd = yDst2 - yDst1;

            fixed (byte* pDst = &this.Bitmap[0], pSrc = &src.Bitmap[0]) {
                int x;
                int y;

                for (y = yDst1; y < yDst2; y++) {
                    int y1, dy, dyy;
                    byte* p = pDst + this.GetIndex(xDst1, y, indexLayerDst);

                    // The source position in 1/256 pixel steps, mapped so the destination range
                    // spans source 0 .. hr-1; the 64-bit product avoids int overflow. Because y -
                    // yDst1 stays below hd, the integer part is at most hr-2 whenever hr is at
                    // least 2, so the row below it is still in the area.
                    dyy = (int)((256L * (hr - 1) * (y - yDst1)) / hd);
                    dy = dyy % 256;
                    y1 = dyy / 256;

                    for (x = xDst1; x < xDst2; x++) {
                        int dx, dxx, x1, k;
                        int pl, pl2;
                        byte* q;

                        // Example: 3 source columns into 4: destination column 3 gives 256*2*3/4 =
                        // 384, so x1 = 1 and dx = 128, halfway between source columns 1 and 2.
                        dxx = (int)((256L * (wt - 1) * (x - xDst1)) / wd);
                        dx = dxx % 256;
                        x1 = dxx / 256;

                        q = pSrc + src.GetIndex(xSrc1 + x1, ySrc1 + y1, indexLayerSrc);

                        for (k = 0; k < numLayer; k++) {
                            // Bilinear mix: interpolate along x in the upper and lower source
                            // rows, then between those two along y, all with 8-bit fractions.
                            pl = q[k] + ((q + src.SizeP)[k] - q[k]) * dx / 256;
                            pl2 = (q + src.SizeL)[k] + ((q + src.SizeL + src.SizeP)[k] - (q + src.SizeL)[k]) * dx / 256;
                            p[k] = (byte)(pl + (pl2 - pl) * dy / 256);
                            if (tbl != null) {
                                p[k] = tbl[p[k]];
                            }
                        }
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 三次補完コーピー
        /// 
        /// ーーーー------------------------------------
        public unsafe void CopyCubic(
            CoreBitmapLayer src,
            int numLayer = 0,
            int indexLayerDst = 0, CoreRect areaDst = null,
            int indexLayerSrc = 0, CoreRect areaSrc = null,
            byte[] tbl = null
         ) {
            if (numLayer <= 0) {
                numLayer = this.Layers;
            }

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            int wt = xSrc2 - xSrc1;
            int hr = ySrc2 - ySrc1;
            int wd = xDst2 - xDst1;
            int hd = yDst2 - yDst1;

            int i;
            double x, x1;

            // Builds the cubic convolution kernel with a = -1 once per instance: for a fraction f
            // in 1/256 steps, row 0 weights the pixel at distance 1+f, rows 1 and 2 those at f and
            // 1-f, and row 3 takes the rest, so the four weights always sum to 256. f = 0 gives 0,
            // 256, 0, 0; f = 128 gives -32, 160, 160, -32.
            if (!this.IsReadyCubicTbl) {
                for (i = 0; i < 256; i++) {
                    x1 = (double)i / (double)256;
                    x = 1 + x1;
                    this.CubicTbl[0, i] = (int)((double)256 * (
                        4 -
                        (8 * x) +
                        (5 * (x * x)) -
                        (x * x * x)
                        ));
                    x = x1;
                    this.CubicTbl[1, i] = (int)((double)256 * (
                        (1) -
                        (2 * (x * x)) +
                        (x * x * x)
                        ));
                    x = 1 - x1;
                    this.CubicTbl[2, i] = (int)((double)256 * (
                        (1) -
                        (2 * (x * x)) +
                        (x * x * x)
                        ));
                    this.CubicTbl[3, i] = 256 - (this.CubicTbl[0, i] + this.CubicTbl[1, i] + this.CubicTbl[2, i]);
                }
                this.IsReadyCubicTbl = true;
            }

            // The 4 by 4 window reaches one pixel left of and above the sampled position, so a
            // source without margin is first copied into a temporary layer with a one-pixel
            // margin, which leaves the caller's instance untouched.
            if (src.Margin < 1) {
                CoreBitmapLayer withMargin = new CoreBitmapLayer(1);
                withMargin.Setup(src);
                src = withMargin;
            }
            // Fills the source margin with edge copies so window pixels past the image repeat the
            // edge; when the caller's source already has a margin, its margin bytes are
            // overwritten here.
            src.CopyMargin();

            // A stack copy of the four weight rows, 256 entries per row, so the inner loop indexes
            // a plain pointer instead of the two-dimensional array.
            int* tblCubic = stackalloc int[256 * 4];
            for (i = 0; i < 256; i++) {
                tblCubic[i +   0] = this.CubicTbl[0, i];
                tblCubic[i + 256] = this.CubicTbl[1, i];
                tblCubic[i + 512] = this.CubicTbl[2, i];
                tblCubic[i + 768] = this.CubicTbl[3, i];
            }

            fixed (byte* pDst = &this.Bitmap[0], pSrc = &src.Bitmap[0]) {
                int x2;
                int y;

                for (y = yDst1; y < yDst2; y++) {
                    int l;
                    int dx, dy, y1, dyy;
                    int tblW0, tblW1, tblW2, tblW3;
                    int tblH0, tblH1, tblH2, tblH3;
                    byte* p = pDst + this.GetIndex(xDst1, y, indexLayerDst);

                    // Positions use the same 8-bit fixed-point mapping as CopyLinear, and dy
                    // selects the vertical weights once per row.
                    dyy = (int)((256L * (hr - 1) * (y - yDst1)) / hd);
                    dy = dyy % 256;
                    y1 = dyy / 256;
                    tblH0 = tblCubic[dy + 0];
                    tblH1 = tblCubic[dy + 256];
                    tblH2 = tblCubic[dy + 512];
                    tblH3 = tblCubic[dy + 768];

                    for (x2 = xDst1; x2 < xDst2; x2++) {
                        int xnd0, xnd, xnd1, xnd2, xs;
                        int dxx;

                        dxx = (int)((256L * (wt - 1) * (x2 - xDst1)) / wd);
                        dx = dxx % 256;
                        xs = dxx / 256;

                        tblW0 = tblCubic[dx + 0];
                        tblW1 = tblCubic[dx + 256];
                        tblW2 = tblCubic[dx + 512];
                        tblW3 = tblCubic[dx + 768];

                        // pd points at the window's top row, y1 - 1, in column xs; each of the
                        // four rows is filtered horizontally over columns xs-1 .. xs+2 before the
                        // four row results are combined vertically.
                        byte* pd = pSrc + src.GetIndex(xSrc1 + xs, ySrc1 + y1 - 1, indexLayerSrc);
                        for (l = 0; l < numLayer; l++) {
                            byte* pdd;
                            pdd = pd + l;

                            xnd0 = (tblW0 * *(pdd - src.SizeP) + tblW1 * *(pdd +              0) + tblW2 * *(pdd +     src.SizeP) + tblW3 * *(pdd + 2 * src.SizeP)) / 256;

                            pdd += src.SizeL;
                            xnd = (tblW0 * *(pdd - src.SizeP) + tblW1 * *(pdd +              0) + tblW2 * *(pdd +     src.SizeP) + tblW3 * *(pdd + 2 * src.SizeP)) / 256;

                            pdd += src.SizeL;
                            xnd1 = (tblW0 * *(pdd - src.SizeP) + tblW1 * *(pdd +              0) + tblW2 * *(pdd +     src.SizeP) + tblW3 * *(pdd + 2 * src.SizeP)) / 256;

                            pdd += src.SizeL;
                            xnd2 = (tblW0 * *(pdd - src.SizeP) + tblW1 * *(pdd +              0) + tblW2 * *(pdd +     src.SizeP) + tblW3 * *(pdd + 2 * src.SizeP)) / 256;

                            // Only the final sum is clamped to 0..255, since the negative outer
                            // weights can overshoot near sharp edges; the per-row results stay
                            // unclamped ints.
                            p[l] = (byte)Math.Min(0xff, Math.Max(0, (tblH0 * xnd0 + tblH1 * xnd + tblH2 * xnd1 + tblH3 * xnd2) / 256));
                            if (tbl != null) {
                                p[l] = tbl[p[l]];
                            }
                        }
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// 陰影を付ける
        /// 
        /// ーーーー------------------------------------
        public unsafe void ShadeY(byte[] tbl, int numLayer = 1, int indexLayer = 0, CoreRect area = null) {
            int x;
            int y;
            int x1;
            int x2;
            int y1;
            int y2;
            int i;

            this.SetArea(out x1, out y1, out x2, out y2, area);

            fixed (byte* lp = &this.Bitmap[0]) {
                byte* p;
                int n;

                for (y = y1; y < y2; y++) {
                    // Scales each row by a factor from tbl, indexed by the row's position in the
                    // area mapped to 0..255; dividing by height + 1 keeps the index below 256. An
                    // entry of 255 gives factor 256 and keeps the row, 127 halves it. An area
                    // three rows high uses entries 0, 64 and 128.
                    n = (1 + tbl[256 * (y - y1) / (y2 - y1 + 1)]);
                    p = lp + this.GetIndex(x1, y, indexLayer);
                    for (x = x1; x < x2; x++) {
                        for (i = 0; i < numLayer; i++) {
                            p[i] = (byte)(p[i] * n / 256);
                        }
                        p += this.SizeP;
                    }
                }
            }
        }

        /// ーーーー------------------------------------
        /// 
        /// オーバレイ合成する
        /// 
        /// ーーーー------------------------------------
        public unsafe void Overlay(CoreBitmapLayer src,
            CoreRect areaDst = null,
            CoreRect areaSrc = null,
            int wight = 256) {

            int xSrc1, ySrc1, xSrc2, ySrc2, xDst1, yDst1, xDst2, yDst2;

            this.SetArea(out xDst1, out yDst1, out xDst2, out yDst2, areaDst);
            src.SetArea(out xSrc1, out ySrc1, out xSrc2, out ySrc2, areaSrc);

            // Blends the source over this instance with the source's byte 3 as alpha and bytes
            // 0..2 as colour, sampling the source bilinearly with the same 8-bit fixed-point
            // mapping as CopyLinear, scaled to the destination area. The source therefore needs at
            // least four layers and the destination three.
            int wt = xSrc2 - xSrc1;
            int hr = ySrc2 - ySrc1;
            int wd = xDst2 - xDst1;
            int hd = yDst2 - yDst1;

            fixed (byte* pDst = &this.Bitmap[0], pSrc = &src.Bitmap[0]) {
                int x;
                int y;

                for (y = yDst1; y < yDst2; y++) {
                    int k;
                    int x1, y1, dx, dy, pl, pl2, wgt, dxx, dyy;
                    byte* p = pDst + this.GetIndex(xDst1, y, 0);

                    dyy = (int)((256L * (hr - 1) * (y - yDst1)) / hd);
                    dy = dyy % 256;
                    y1 = dyy / 256;

                    for (x = xDst1; x < xDst2; x++) {
                        dxx = (int)((256L * (wt - 1) * (x - xDst1)) / wd);
                        dx = dxx % 256;
                        x1 = dxx / 256;

                        byte* q = pSrc + src.GetIndex(xSrc1 + x1, ySrc1 + y1, 0);

                        pl = q[3] + ((q + src.SizeP)[3] - q[3]) * dx / 256;
                        pl2 = (q + src.SizeL)[3] + ((q + src.SizeL + src.SizeP)[3] - (q + src.SizeL)[3]) * dx / 256;
                        wgt = pl + (pl2 - pl) * dy / 256;

                        // wight scales alpha in 1/256 steps; a result of 8 or less counts as fully
                        // transparent and the pixel is skipped.
                        wgt = wgt * wight / 256;
                        if (wgt > 8) {
                            // Adding one lets full alpha 255 at weight 256 reach 256, so the
                            // destination takes the source colour exactly. Alpha 128 gives 129,
                            // and destination 0 under source 200 becomes 200*129/256 = 100.
                            wgt += 1;
                            for (k = 0; k < 3; k++) {
                                // The colour channels use the same fractions dx and dy as the
                                // alpha, and the destination then moves toward that colour by
                                // wgt/256.
                                pl = q[k] + ((q + src.SizeP)[k] - q[k]) * dx / 256;
                                pl2 = (q + src.SizeL)[k] + ((q + src.SizeL + src.SizeP)[k] - (q + src.SizeL)[k]) * dx / 256;

                                pl2 = pl + (pl2 - pl) * dy / 256;

                                pl = p[k];
                                p[k] = (byte)(pl + (pl2 - pl) * wgt / 256);
                            }
                        }

                        p += this.SizeP;
                    }
                }
            }
        }
    }
}
