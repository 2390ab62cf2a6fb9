/*
 * Distorts the image in LayerPaint in place. Each pixel takes its colour from a position shifted
 * by two independent fractal noise fields, and the result is blended toward a background colour.
 * Setup must run first, to copy the bitmap and to build noise fields that match its size. Exe then
 * does one pass over all pixels and blocks until interval milliseconds have passed since it
 * started.
 */
namespace BRANENO.Lib.Wipe
{
    using BRANENO.Lib.Bitmap;
    using BRANENO.Lib.Noise;
    using System;
    using System.Threading.Tasks;

    public class CoreWipeImage
    {
        public CoreBitmapLayer LayerPaint = new CoreBitmapLayer(10);
        private FractalNoise NoiseX = new FractalNoise();
        private FractalNoise NoiseY = new FractalNoise();
        private RandomMD Random = new RandomMD();
        private int BackR;
        private int BackG;
        private int BackB;

        public CoreWipeImage()
        {
        }

        /// <summary>
        /// Gives each noise field its own random seed, so the horizontal and vertical offsets vary
        /// independently.
        /// </summary>
        public void Setup(CoreBitmapLayer bitmap, double frac, int r, int g, int b)
        {
            LayerPaint.Setup(bitmap);

            NoiseX.Setup(frac, 255);
            NoiseY.Setup(frac, 255);

            NoiseX.New(bitmap.SizeX, bitmap.SizeY, false, Random.RandomUlong());
            NoiseY.New(bitmap.SizeX, bitmap.SizeY, false, Random.RandomUlong());

            NoiseX.Smooth(10);
            NoiseY.Smooth(10);

            BackR = r;
            BackG = g;
            BackB = b;
        }

        /// <summary>
        /// The pixel offset is distance*(noise - centre)/256. Example: a noise value of 200 with cx
        /// 128 and distance 64 shifts the sample 18 pixels. wight/256 is the blend toward the
        /// background colour, where 0 keeps the sample and 256 replaces it.
        /// </summary>
        public unsafe void Exe(
            int distance,
            int wight,
            int cx,
            int cy,
            double interval)
        {
            DateTime startTime = DateTime.Now;

            int sx = LayerPaint.SizeX;
            int sy = LayerPaint.SizeY;
            int sp = LayerPaint.SizeP;

            // The source and destination are the same buffer, so a sample at a position already
            // visited in this pass reads its new value.
            fixed (byte* pp = &LayerPaint.Bitmap[0])
            {
                for (int y = 0; y < sy; y++)
                {
                    byte* pd = pp + LayerPaint.GetIndex(0, y);

                    for (var x = 0; x < sx; x++)
                    {
                        int nx = x + ((distance * (NoiseX.Get(x, y) - cx)) / 256);
                        int ny = y + ((distance * (NoiseY.Get(x, y) - cy)) / 256);

                        int r, g, b;
                        if ((nx >= 0) && (ny >= 0) && (nx < sx) && (ny < sy))
                        {
                            byte* ps = pp + LayerPaint.GetIndex(nx, ny);
                            // Pixel bytes are stored in blue, green, red order.
                            r = ps[2];
                            g = ps[1];
                            b = ps[0];
                        }
                        else
                        {
                            r = BackR;
                            g = BackG;
                            b = BackB;
                        }

                        r = r + (((BackR - r) * wight) / 256);
                        g = g + (((BackG - g) * wight) / 256);
                        b = b + (((BackB - b) * wight) / 256);

                        pd[2] = (byte)r;
                        pd[1] = (byte)g;
                        pd[0] = (byte)b;

                        // Each row's pointer comes from GetIndex, and pixels within the row are
                        // SizeP bytes apart.
                        pd += sp;
                    }
                }
            }

            // Blocks the calling thread in 10 ms steps until interval has passed. When the pass
            // itself took longer, it returns at once.
            while ((DateTime.Now - startTime).TotalMilliseconds < interval)
            {
                Task.Delay(10).Wait();
            }
        }
    }
}
