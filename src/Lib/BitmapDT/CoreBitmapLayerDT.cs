/*
 * Moves pixels between GDI+ bitmaps and a CoreBitmapLayer byte buffer, and reads and writes image
 * files. Input and InputWithAlpha copy or alpha-blend a locked 32-bit bitmap into one layer area,
 * and Output and Output24 copy the other way into 32-bit or 24-bit bitmaps. All four take the same
 * path: pick a layer area with SetArea, clamp it to the bitmap rectangle, lock the bits, then walk
 * rows with an optional vertical flip. Load and SaveLayer wrap these around LoadBitmap and
 * SaveBitmap. Every public method catches its own exceptions and logs them to the console.
 */
namespace BRANENO.Lib.BitmapDT
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using BRANENO.Lib.Bitmap;
    using BRANENO.Lib.Geometric;

    public static class CoreBitmapLayerDT
    {
        /// <summary>
        /// 画像をレイヤに入力
        /// </summary>
        public static unsafe void Input(CoreBitmapLayer layer, Bitmap src, CoreRect areaSrc = null, int numLayer = 0, int indexLayerDst = 0, CoreRect areaDst = null, bool isRvsY = true)
        {
            try
            {
                // A zero or negative count means copy as many channels as the layer has, capped at
                // the four bytes of a 32bppArgb pixel.
                if (numLayer <= 0)
                {
                    numLayer = Math.Min(4, layer.Layers);
                }
                // SetArea yields the destination rectangle as start x0,y0 and end x1,y1; the loops
                // below treat x1 and y1 as exclusive.
                layer.SetArea(out int x0, out int y0, out int x1, out int y1, areaDst);
                Rectangle rect;
                if (areaSrc != null)
                {
                    // The source rectangle's top-left is clamped to be non-negative and its size
                    // to the bitmap's size, so LockBits gets a rectangle that starts inside the
                    // image.
                    rect = new Rectangle(Math.Max(0, areaSrc.x1), Math.Max(0, areaSrc.y1), Math.Min(areaSrc.Width(), src.Width), Math.Min(areaSrc.Height(), src.Height));
                }
                else
                {
                    rect = new Rectangle(0, 0, src.Width, src.Height);
                }
                // Shrinks the copy to the smaller of the layer area and the source rectangle; e.g.
                // a layer area 0..640 with a 320-pixel-wide source gives x1 = 320.
                x1 = Math.Min(x1, x0 + rect.Width);
                y1 = Math.Min(y1, y0 + rect.Height);
                // Locking as Format32bppArgb converts any source format to 4 bytes per pixel,
                // stored in memory as blue, green, red, alpha.
                var p1 = src.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                // Pins the layer's byte array so raw pointers into it stay valid for the whole
                // copy.
                fixed (byte* top = &layer.Bitmap[0])
                {
                    for (int y = y0; y < y1; y++)
                    {
                        // Rows are addressed with Stride rather than width times 4, because locked
                        // rows may be padded.
                        byte* p = (byte*)(void*)p1.Scan0 + ((y - y0) * p1.Stride);
                        byte* p2;
                        if (isRvsY)
                        {
                            // With the flip, source row (y - y0) lands on layer row (y1 - 1) - (y
                            // - y0); for y0 = 0 and y1 = 3, source row 0 goes to layer row 2 and
                            // row 2 to row 0.
                            p2 = top + layer.GetIndex(x0, (y1 - 1) - (y - y0), indexLayerDst);
                        }
                        else
                        {
                            // Without the flip, source row (y - y0) goes straight to layer row y.
                            p2 = top + layer.GetIndex(x0, y, indexLayerDst);
                        }
                        for (int x = x0; x < x1; x++)
                        {
                            for (int k = 0; k < numLayer; k++)
                            {
                                // Channel k of the layer pixel takes byte k of the source pixel,
                                // so channel 0 gets blue, 1 green, 2 red and 3 alpha.
                                p2[k] = p[k];
                            }
                            // The layer pointer advances by the layer's per-pixel size, while the
                            // bitmap pointer always advances by 4 bytes.
                            p2 += layer.SizeP;
                            p += 4;
                        }
                    }
                }
                // Unlocking writes the locked data back and frees the bitmap for other use.
                src.UnlockBits(p1);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("exception CoreBitmapLayerDT.Input:{0}", e.Message));
            }
        }

        /// <summary>
        /// 画像をレイヤに入力
        /// </summary>
        public static unsafe void InputWithAlpha(CoreBitmapLayer layer, Bitmap src, CoreRect areaSrc = null, int numLayer = 0, int indexLayerDst = 0, CoreRect areaDst = null, bool isRvsY = true)
        {
            try
            {
                if (numLayer <= 0)
                {
                    numLayer = Math.Min(4, layer.Layers);
                }
                layer.SetArea(out int x0, out int y0, out int x1, out int y1, areaDst);
                Rectangle rect;
                if (areaSrc != null)
                {
                    rect = new Rectangle(Math.Max(0, areaSrc.x1), Math.Max(0, areaSrc.y1), Math.Min(areaSrc.Width(), src.Width), Math.Min(areaSrc.Height(), src.Height));
                }
                else
                {
                    rect = new Rectangle(0, 0, src.Width, src.Height);
                }
                x1 = Math.Min(x1, x0 + rect.Width);
                y1 = Math.Min(y1, y0 + rect.Height);
                var p1 = src.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                fixed (byte* dst = &layer.Bitmap[0])
                {
                    for (int y = y0; y < y1; y++)
                    {
                        byte* p = (byte*)(void*)p1.Scan0 + ((y - y0) * p1.Stride);
                        byte* p2;
                        if (isRvsY)
                        {
                            p2 = dst + layer.GetIndex(x0, (y1 - 1) - (y - y0), indexLayerDst);
                        }
                        else
                        {
                            p2 = dst + layer.GetIndex(x0, y, indexLayerDst);
                        }
                        // Here the source is blended over what the layer already holds instead of
                        // overwriting it.
                        for (int x = x0; x < x1; x++)
                        {
                            // The source pixel's alpha byte is the blend weight, from 0 (keep
                            // layer) to 255 (take source).
                            int a = p[3];
                            for (int k = 0; k < numLayer; k++)
                            {
                                // Moves the layer byte toward the source by a/255 of their
                                // difference, truncating; e.g. layer 100, source 200, a 128 gives
                                // 100 + 12800/255 = 150, and layer 100, source 0 gives 100 - 50 =
                                // 50.
                                p2[k] = (byte)(p2[k] + (((p[k] - p2[k]) * a) / 255));
                            }
                            p2 += layer.SizeP;
                            p += 4;
                        }
                    }
                }
                src.UnlockBits(p1);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("exception CoreBitmapLayerDT.Input:{0}", e.Message));
            }
        }

        /// <summary>
        /// 画像をレイヤから出力
        /// </summary>
        public static unsafe void Output(CoreBitmapLayer layer, Bitmap dst, CoreRect areaDst = null, int numLayer = 0, int indexLayerSrc = 0, CoreRect areaSrc = null, bool isRvsY = true)
        {
            try
            {
                if (numLayer <= 0)
                {
                    numLayer = Math.Min(4, layer.Layers);
                }
                // Here areaSrc picks the layer region to read and areaDst the bitmap region to
                // write, the reverse of the Input methods.
                layer.SetArea(out int x0, out int y0, out int x1, out int y1, areaSrc);
                Rectangle rect;
                if (areaDst != null)
                {
                    rect = new Rectangle(Math.Max(0, areaDst.x1), Math.Max(0, areaDst.y1), Math.Min(areaDst.Width(), dst.Width), Math.Min(areaDst.Height(), dst.Height));
                }
                else
                {
                    rect = new Rectangle(0, 0, dst.Width, dst.Height);
                }
                x1 = Math.Min(x1, x0 + rect.Width);
                y1 = Math.Min(y1, y0 + rect.Height);
                // The destination is locked for writing in 32-bit form, so the loop writes BGRA
                // bytes.
                var p1 = dst.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                fixed (byte* top = &layer.Bitmap[0])
                {
                    for (int y = y0; y < y1; y++)
                    {
                        byte* p = (byte*)(void*)p1.Scan0 + ((y - y0) * p1.Stride);
                        byte* p2;
                        if (isRvsY)
                        {
                            p2 = top + layer.GetIndex(x0, (y1 - 1) - (y - y0), indexLayerSrc);
                        }
                        else
                        {
                            p2 = top + layer.GetIndex(x0, y, indexLayerSrc);
                        }
                        for (int x = x0; x < x1; x++)
                        {
                            for (int k = 0; k < numLayer; k++)
                            {
                                // Layer channel k is written to bitmap byte k, so a three-channel
                                // layer fills blue, green and red.
                                p[k] = p2[k];
                            }
                            // When fewer than four channels were copied, the alpha byte is forced
                            // to 255 so the written pixels come out opaque.
                            if (numLayer < 4)
                            {
                                p[3] = 255;
                            }
                            p2 += layer.SizeP;
                            p += 4;
                        }
                    }
                }
                dst.UnlockBits(p1);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("exception CoreBitmapLayerDT.Output:{0}", e.Message));
            }
        }

        /// <summary>
        /// 画像をレイヤから出力
        /// </summary>
        public static unsafe void Output24(CoreBitmapLayer layer, Bitmap dst, CoreRect areaDst = null, int numLayer = 0, int indexLayerSrc = 0, CoreRect areaSrc = null, bool isRvsY = true)
        {
            try
            {
                if (numLayer <= 0)
                {
                    // Unlike the 32-bit paths, the default takes every layer channel; the inner
                    // loop below caps it at three.
                    numLayer = layer.Layers;
                }
                layer.SetArea(out int x0, out int y0, out int x1, out int y1, areaSrc);
                Rectangle rect;
                if (areaDst != null)
                {
                    rect = new Rectangle(Math.Max(0, areaDst.x1), Math.Max(0, areaDst.y1), Math.Min(areaDst.Width(), dst.Width), Math.Min(areaDst.Height(), dst.Height));
                }
                else
                {
                    rect = new Rectangle(0, 0, dst.Width, dst.Height);
                }
                x1 = Math.Min(x1, x0 + rect.Width);
                y1 = Math.Min(y1, y0 + rect.Height);
                // The bitmap is locked as Format24bppRgb, 3 bytes per pixel with no alpha, hence
                // the 3-byte step below.
                var p1 = dst.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                fixed (byte* top = &layer.Bitmap[0])
                {
                    for (int y = y0; y < y1; y++)
                    {
                        byte* p = (byte*)(void*)p1.Scan0 + ((y - y0) * p1.Stride);
                        byte* p2;
                        if (isRvsY)
                        {
                            p2 = top + layer.GetIndex(x0, (y1 - 1) - (y - y0), indexLayerSrc);
                        }
                        else
                        {
                            p2 = top + layer.GetIndex(x0, y, indexLayerSrc);
                        }
                        for (int x = x0; x < x1; x++)
                        {
                            // At most three channels fit a 24-bit pixel, so any fourth layer
                            // channel is skipped.
                            for (int k = 0; k < Math.Min(3, numLayer); k++)
                            {
                                p[k] = p2[k];
                            }
                            p2 += layer.SizeP;
                            p += 3;
                        }
                    }
                }
                dst.UnlockBits(p1);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("exception CoreBitmapLayerDT.Output24:{0}", e.Message));
            }
        }

        /// <summary>
        /// 画像をレイヤに読み込む
        /// </summary>
        public static bool Load(string filename, CoreBitmapLayer layer, CoreRect areaSrc = null, int numLayer = 0, int indexLayerDst = 0, CoreRect areaDst = null, bool isRvsY = true, bool isAlphaBlend = false)
        {
            try
            {
                Bitmap bitmap = LoadBitmap(filename);
                if (bitmap != null && layer != null)
                {
                    // With no channel count given, the layer is set up with three channels.
                    if (numLayer == 0)
                    {
                        numLayer = 3;
                    }
                    // The layer is resized to the whole loaded image before copying, whatever
                    // areaSrc says.
                    layer.Setup(bitmap.Width, bitmap.Height, numLayer, false);
                    // Alpha blending mixes the image into what the layer holds after Setup;
                    // otherwise its bytes are copied straight in.
                    if (isAlphaBlend)
                    {
                        InputWithAlpha(layer, bitmap, areaSrc, numLayer, indexLayerDst, areaDst, isRvsY);
                    }
                    else
                    {
                        Input(layer, bitmap, areaSrc, numLayer, indexLayerDst, areaDst, isRvsY);
                    }
                    bitmap.Dispose();
                    bitmap = null;
                    // Input and InputWithAlpha catch their own errors, so true only means the file
                    // was read and the layer set up.
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("exception LoadLayer:{0}", e.Message));
            }
            // Reached when the file could not be read, when layer is null, or when an exception
            // escaped.
            return false;
        }

        /// <summary>
        /// ビットマップファイルの読み込み
        /// </summary>
        public static Bitmap LoadBitmap(string filename)
        {
            try
            {
                // The file is read fully into memory and closed at once, so the file is not held
                // open while the Bitmap is in use.
                FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                MemoryStream memoryStream = new MemoryStream();
                fileStream.CopyTo(memoryStream);
                fileStream.Close();
                fileStream.Dispose();
                // Rewinds the copy so the Bitmap constructor reads from its first byte.
                memoryStream.Position = 0;
                // The memory stream is left open because a Bitmap created from a stream reads from
                // that stream for its lifetime.
                return new Bitmap(memoryStream);
            }
            catch (Exception ex)
            {

                Console.WriteLine(string.Format("exception LoadBitmap:{0}", ex.Message));
            }
            // Returns null when the file cannot be opened or is not an image GDI+ can decode.
            return null;
        }

        /// <summary>
        /// 画像をレイヤから保存
        /// </summary>
        public static bool SaveLayer(string filename, CoreBitmapLayer layer, CoreRect areaSrc = null, int numLayer = 0, int indexLayerSrc = 0, bool isRvsY = true)
        {
            try
            {
                // The output image matches the whole layer unless a source area is given, then it
                // matches that area's size.
                int sizeX = layer.SizeX;
                int sizeY = layer.SizeY;
                if (areaSrc != null)
                {
                    sizeX = areaSrc.Width();
                    sizeY = areaSrc.Height();
                }
                // A Bitmap built from a size alone is 32bppArgb, which matches the format Output
                // locks.
                Bitmap bitmap = new Bitmap(sizeX, sizeY);
                // A null areaDst makes Output fill the new bitmap from its top-left corner.
                Output(layer, bitmap, null, numLayer, indexLayerSrc, areaSrc, isRvsY);
                // The bitmap is disposed after saving whether or not the save succeeded.
                bool isSaved = SaveBitmap(filename, bitmap);
                bitmap.Dispose();
                bitmap = null;
                return isSaved;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SaveLayer:{0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// ビットマップファイルの書き込み
        /// </summary>
        public static bool SaveBitmap(string filename, Bitmap bitmap)
        {
            try
            {
                ImageFormat imageFormat;
                // The encoder is chosen only from the file extension, compared without regard to
                // case.
                string extension = Path.GetExtension(filename);
                if (string.Compare(extension, ".jpg", true) == 0 || string.Compare(extension, ".jpeg", true) == 0)
                {
                    imageFormat = ImageFormat.Jpeg;
                }
                else if (string.Compare(extension, ".png", true) == 0 || string.Compare(extension, ".ping", true) == 0)
                {
                    imageFormat = ImageFormat.Png;
                }
                else if (string.Compare(extension, ".tif", true) == 0 || string.Compare(extension, ".tiff", true) == 0)
                {
                    imageFormat = ImageFormat.Tiff;
                }
                else if (string.Compare(extension, ".bmp", true) == 0)
                {
                    imageFormat = ImageFormat.Bmp;
                }
                else if (string.Compare(extension, ".gif", true) == 0)
                {
                    imageFormat = ImageFormat.Gif;
                }
                else if (string.Compare(extension, ".ico", true) == 0)
                {
                    imageFormat = ImageFormat.Icon;
                }
                else
                {
                    // An unrecognised or missing extension returns false before any file is
                    // created or changed.
                    return false;
                }
                // FileMode.Create replaces any existing file of that name.
                FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
                bitmap.Save(fileStream, imageFormat);
                fileStream.Close();
                fileStream.Dispose();
                fileStream = null;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SaveBitmap:{0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// カメラで撮った画像の向きを修正する
        /// </summary>
        public static bool RotateExif(Bitmap bitmap)
        {
            // Stays RotateNoneFlipNone unless a matching property item asks for a turn, so other
            // images are left untouched.
            RotateFlipType rotateflip = RotateFlipType.RotateNoneFlipNone;
            PropertyItem[] propertyItems = bitmap.PropertyItems;
            foreach (PropertyItem propertyItem in propertyItems)
            {
                // Only the property item with Id 274 is read, and only the first byte of its
                // value.
                if (propertyItem.Id == 274)
                {
                    // Values 3, 6 and 8 select turns of 180, 90 and 270 degrees; any other value
                    // leaves the image as it is.
                    switch (propertyItem.Value[0])
                    {
                        case 3:
                            rotateflip = RotateFlipType.Rotate180FlipNone;
                            break;

                        case 6:
                            rotateflip = RotateFlipType.Rotate90FlipNone;
                            break;

                        case 8:
                            rotateflip = RotateFlipType.Rotate270FlipNone;
                            break;
                    }
                }
            }
            // The bitmap is rotated in place, and the return value tells the caller whether its
            // pixels or size changed.
            if (rotateflip != RotateFlipType.RotateNoneFlipNone)
            {
                bitmap.RotateFlip(rotateflip);
                return true;
            }
            return false;
        }
    }
}
