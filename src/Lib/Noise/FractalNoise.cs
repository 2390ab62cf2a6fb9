/*
 * Fractal (fBm) noise field of xSize x ySize ints in 0..max.
 * New sums octaves of value noise: random lattice values, smoothly interpolated, with the lattice
 * cell halving from the whole field down to one pixel and the amplitude of each octave
 * 2^(frac - 1) times the previous one (frac 0: smooth, 1: equal weights, rough), then stretches
 * the sum to 0..max. With tile the lattices wrap, so the field repeats seamlessly when its sizes
 * are powers of two. Get and SmoothGet read coordinates outside the field wrapped around it
 * (tile) or from its nearest edge; SmoothGet and Smooth average over the 3 x 3 neighbourhood.
 */
using System;

namespace BRANENO.Lib.Noise
{
    public class FractalNoise
    {
        private double Persistence = 1.0;
        private int Max = 255;
        private int SizeX;
        private int SizeY;
        private bool IsTile;
        private int[] Field = new int[1];
        private RandomMD Random = new RandomMD();

        public void Setup(double frac, int max)
        {
            Persistence = Math.Pow(2.0, frac - 1.0);
            Max = max;
        }

        public void New(int xSize, int ySize, bool tile, uint seed)
        {
            SizeX = Math.Max(1, xSize);
            SizeY = Math.Max(1, ySize);
            IsTile = tile;
            Random.Randomize(seed);

            double[] sum = new double[SizeX * SizeY];
            int cell = 1;
            while (cell < Math.Max(SizeX, SizeY))
            {
                cell *= 2;
            }
            double amplitude = 1.0;
            int[] colX0 = new int[SizeX];
            int[] colX1 = new int[SizeX];
            double[] colF = new double[SizeX];
            for (; cell >= 1; cell /= 2)
            {
                int nx = (SizeX + cell - 1) / cell + (tile ? 0 : 1);
                int ny = (SizeY + cell - 1) / cell + (tile ? 0 : 1);
                double[] lattice = new double[nx * ny];
                for (int i = 0; i < lattice.Length; i++)
                {
                    lattice[i] = Random.RandomDouble(2.0) - 1.0;
                }
                for (int x = 0; x < SizeX; x++)
                {
                    colX0[x] = (x / cell) % nx;
                    colX1[x] = (x / cell + 1) % nx;
                    colF[x] = Fade((double)(x % cell) / cell);
                }
                double[] row = new double[nx];
                for (int y = 0; y < SizeY; y++)
                {
                    double fy = Fade((double)(y % cell) / cell);
                    int row0 = (y / cell % ny) * nx;
                    int row1 = ((y / cell + 1) % ny) * nx;
                    for (int i = 0; i < nx; i++)
                    {
                        row[i] = lattice[row0 + i] + (lattice[row1 + i] - lattice[row0 + i]) * fy;
                    }
                    int index = y * SizeX;
                    for (int x = 0; x < SizeX; x++)
                    {
                        sum[index + x] += amplitude * (row[colX0[x]] + (row[colX1[x]] - row[colX0[x]]) * colF[x]);
                    }
                }
                amplitude *= Persistence;
            }

            double min = double.MaxValue, max = double.MinValue;
            foreach (double v in sum)
            {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
            double scale = max > min ? Max / (max - min) : 0.0;
            Field = new int[sum.Length];
            for (int i = 0; i < sum.Length; i++)
            {
                Field[i] = (int)Math.Round((sum[i] - min) * scale);
            }
        }

        public void Smooth(int loops)
        {
            int[] work = new int[Field.Length];
            for (int n = 0; n < loops; n++)
            {
                for (int y = 0; y < SizeY; y++)
                {
                    for (int x = 0; x < SizeX; x++)
                    {
                        work[y * SizeX + x] = SmoothGet(x, y);
                    }
                }
                int[] swap = Field;
                Field = work;
                work = swap;
            }
        }

        public int Get(int x, int y)
        {
            if (IsTile)
            {
                x = (x % SizeX + SizeX) % SizeX;
                y = (y % SizeY + SizeY) % SizeY;
            }
            else
            {
                x = Math.Max(0, Math.Min(SizeX - 1, x));
                y = Math.Max(0, Math.Min(SizeY - 1, y));
            }
            return Field[y * SizeX + x];
        }

        public int SmoothGet(int x, int y)
        {
            int sum = 0;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    sum += Get(x + dx, y + dy);
                }
            }
            return sum / 9;
        }

        private static double Fade(double t)
        {
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
