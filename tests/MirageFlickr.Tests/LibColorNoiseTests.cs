/*
 * Checks a seeded random generator, RGB to HSL and RGB to XYZ conversions, fractal noise maps,
 * colour clustering and palette building. Each test builds its own objects from fixed input and
 * asserts repeatability, value ranges or round-trip tolerances. Nothing is shared between tests.
 * The clustering test uses RandomMD to jitter its samples, so the same seed always gives the same
 * sample set.
 */
using System;
using System.Linq;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Clustering;
using BRANENO.Lib.Color;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Palette;
using Xunit;

namespace MirageFlickr.Tests
{
    public class LibColorNoiseTests
    {
        [Fact]
        public void RandomMD_RepeatsForSeed_AndReachesEveryValue()
        {
            var a = new RandomMD();
            var b = new RandomMD();
            // Two generators with the same seed must give the same 50 values, and reseeding one
            // with the next seed must change the sequence.
            a.Randomize(12345);
            b.Randomize(12345);
            uint[] first = Enumerable.Range(0, 50).Select(i => a.RandomUlong()).ToArray();
            Assert.Equal(first, Enumerable.Range(0, 50).Select(i => b.RandomUlong()).ToArray());
            b.Randomize(12346);
            Assert.NotEqual(first, Enumerable.Range(0, 50).Select(i => b.RandomUlong()).ToArray());

            // Generator a continues past its first 50 values, and every value 0..9 of
            // RandomInt(10) must turn up at least once in 2000 draws.
            var seen = new bool[10];
            for (int i = 0; i < 2000; i++)
                seen[a.RandomInt(10)] = true;
            Assert.All(seen, Assert.True);
        }

        [Fact]
        public void CoreColor_RgbToHslAndBack()
        {
            var c = new CoreColor(eCoreColorFlag.COLOR);
            c.SetRgb(0, 0, 255);
            // Pure blue gives H 168 and yellow gives H 42, which fits a 252-step hue circle with
            // 42 steps per sixth; that is why the range check below ends at 251. L 128 is the
            // midpoint of max 255 and min 0, rounded up from 127.5.
            Assert.Equal(new[] { 168, 255, 128 }, new[] { c.H, c.S, c.L });
            c.SetRgb(255, 255, 0);
            Assert.Equal(42, c.H);
            // The grid has 18 red values (step 15), 16 green values (step 17) and 6 blue values
            // (step 51), so 1728 colours go through the HSL round trip.
            for (int r = 0; r < 256; r += 15)
                for (int g = 0; g < 256; g += 17)
                    for (int b = 0; b < 256; b += 51)
                    {
                        c.SetRgb(r, g, b);
                        Assert.InRange(c.H, 0, 251);
                        c.SetHsl(c.H, c.S, c.L);
                        // Integer HSL loses precision, so the round trip is allowed a summed error
                        // of up to 6 over the three channels.
                        Assert.InRange(Math.Abs(c.R - r) + Math.Abs(c.G - g) + Math.Abs(c.B - b), 0, 6);
                    }
        }

        [Theory]
        [InlineData(CoreColorXYZ.Mode.RECT)]
        [InlineData(CoreColorXYZ.Mode.HCL)]
        public void CoreColorXYZ_RgbToXyzAndBack(CoreColorXYZ.Mode mode)
        {
            var c = new CoreColorXYZ(mode);
            for (int r = 0; r < 256; r += 15)
                for (int g = 0; g < 256; g += 17)
                    for (int b = 0; b < 256; b += 51)
                    {
                        c.SetRgb(r, g, b);
                        c.SetXyz(c.X, c.Y, c.Z);
                        // Both modes must return within distance 4 of the starting colour after
                        // going RGB to XYZ and back.
                        Assert.InRange(c.Distance(r, g, b), 0, 4);
                    }
            c.SetRgb(0, 0, 0);
            // On Distance's scale, the full span from black to white comes to about 10000.
            Assert.InRange(c.Distance(255, 255, 255), 9900, 10100);
        }

        [Fact]
        public void FractalNoise_StaysInRange()
        {
            // A second generator given the same Setup and New arguments must produce the same map,
            // so the output depends only on those arguments.
            var noise = new FractalNoise();
            var again = new FractalNoise();
            foreach (int max in new[] { 255, 100 })
            {
                // The same noise object is reused for max 100 after max 255, so Setup and New must
                // replace the earlier map.
                noise.Setup(0.8, max);
                noise.New(90, 70, false, 7);
                again.Setup(0.8, max);
                again.New(90, 70, false, 7);
                // Index i walks the 90x70 map row by row, for example i = 185 gives x 5, y 2.
                int[] values = Enumerable.Range(0, 90 * 70).Select(i => noise.Get(i % 90, i / 90)).ToArray();
                // The raw values must stretch to cover exactly 0 through max.
                Assert.Equal(0, values.Min());
                Assert.Equal(max, values.Max());
                Assert.Equal(values, Enumerable.Range(0, 90 * 70).Select(i => again.Get(i % 90, i / 90)));
                // After Smooth(3), every smoothed value must still lie within 0..max.
                noise.Smooth(3);
                Assert.All(Enumerable.Range(0, 90 * 70), i => Assert.InRange(noise.SmoothGet(i % 90, i / 90), 0, max));
            }
        }

        [Fact]
        public void CoreClustering_SeparatesTwoColourGroups()
        {
            var cluster = new CoreClustering();
            var random = new RandomMD();
            random.Randomize(3);
            cluster.Setup(3, 0, 8, 10, 40, 1, false);
            for (int i = 0; i < 200; i++)
            {
                // The samples alternate between grey levels 40 and 200, with each channel jittered
                // by RandomPlusMinus(8) from the seeded generator.
                int v = i % 2 == 0 ? 40 : 200;
                cluster.AddSample(new[] { (byte)(v + random.RandomPlusMinus(8)), (byte)(v + random.RandomPlusMinus(8)), (byte)(v + random.RandomPlusMinus(8)) });
            }
            cluster.Exe(20, 2, 2);

            Assert.Equal(2, cluster.NumberOfCluster);
            // Probe colours near each group must get different labels.
            int dark = cluster.GetLabel(new byte[] { 45, 35, 40 });
            int light = cluster.GetLabel(new byte[] { 195, 205, 200 });
            Assert.NotEqual(dark, light);
            // GetCluster(label, channel) gives the centre's value in one channel, and it must lie
            // within 3 of the group level.
            Assert.InRange(cluster.GetCluster(dark, 1), 37, 43);
            Assert.InRange(cluster.GetCluster(light, 2), 197, 203);
        }

        // 256 clusters asked of a photo with more than 256 colours: one entry stays for the background
        [Fact]
        public void CorePalette_KeepsRoomForTheBackgroundEntry()
        {
            // In the gradient, channel 0 is 8x and channel 1 is 8y, so all 1024 pixels differ,
            // well over 256 colours. Channel 2 runs from 255 down to 7 at (31, 31).
            var bitmap = new CoreBitmapLayer();
            bitmap.Setup(32, 32, 3);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    int i = bitmap.GetIndex(x, y, 0);
                    bitmap.Bitmap[i] = (byte)(8 * x);
                    bitmap.Bitmap[i + 1] = (byte)(8 * y);
                    bitmap.Bitmap[i + 2] = (byte)(255 - 4 * (x + y));
                }
            var palette = new CorePalette();
            palette.Setup(bitmap, 256, 2, 1, 0, 1, 1);
            Assert.InRange(palette.NumberOfColor, 2, 255);
            Assert.Equal(palette.NumberOfColor + 1, palette.NumberOfPalette);
            // The extra entry sits just past the colour entries, at index NumberOfColor, with PalL
            // 255.
            Assert.Equal(255, palette.PalL[palette.NumberOfColor]);
        }
    }
}
