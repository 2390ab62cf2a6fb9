/*
 * Holds a 256-entry byte lookup table that maps each input value 0 to 255 to an output value. Each
 * generator (Linear, Sigmoid, TwinSigmoid, Connect, Gauss, FlatHistogram) overwrites Tbl.
 * TwinSigmoid and FlatHistogram call Sigmoid partway through and use its output as scratch data.
 * Only Init calls Update, so callers must call Update after any other change to keep the
 * IsEffective and IsFlat flags current.
 */
namespace BRANENO.Lib.Table
{
    using BRANENO.Lib.MathEx;
    using System;

    public class CoreTable
    {
        /// <summary>
        /// MAXVAL is the highest index and output value, and SIZE is the number of entries.
        /// </summary>
        private const int MAXVAL = 255;
        private const int SIZE = 256;

        /// <summary>
        /// Only the constructor sets this (to false) and Copy carries it over. Nothing else in the
        /// class changes it.
        /// </summary>
        public bool IsValid;
        /// <summary>
        /// IsEffective is true when any entry differs from its index, and IsFlat is true when all
        /// entries are equal. Update is the only method that recomputes them.
        /// </summary>
        public bool IsEffective;
        public bool IsFlat;
        public byte[] Tbl = new byte[SIZE];

        /// <summary>
        /// Scratch table that lets TwinSigmoid build its result while Sigmoid reuses Tbl.
        /// </summary>
        private byte[] Work = new byte[SIZE];

        public CoreTable()
        {
            IsValid = false;
            Init();
        }

        /// <summary>
        /// Fills the identity mapping, so Update then sets IsEffective to false and IsFlat to
        /// false.
        /// </summary>
        public void Init()
        {
            for (int i = 0; i < SIZE; i++)
            {
                Tbl[i] = (byte)i;
            }

            Update();
        }

        /// <summary>
        /// Works out both flags in one pass. Example: a table whose entries are all 128 gets
        /// IsEffective true and IsFlat true.
        /// </summary>
        public void Update()
        {
            IsEffective = false;
            IsFlat = true;

            for (int i = 0; i < SIZE; i++)
            {
                if (i != Tbl[i])
                {
                    IsEffective = true;
                }

                if (0 < i)
                {
                    if (Tbl[i] != Tbl[i - 1])
                    {
                        IsFlat = false;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the flags as they are rather than recomputing them. Work is not copied.
        /// </summary>
        public void Copy(CoreTable other)
        {
            IsValid = other.IsValid;
            IsEffective = other.IsEffective;
            IsFlat = other.IsFlat;

            for (int i = 0; i < SIZE; i++)
            {
                Tbl[i] = other.Tbl[i];
            }
        }

        /// <summary>
        /// tbl must have at least 256 entries.
        /// </summary>
        public void Out(byte[] tbl)
        {
            for (int i = 0; i < SIZE; i++)
            {
                tbl[i] = Tbl[i];
            }
        }

        /// <summary>
        /// Moves each entry toward the constant v by the fraction w/256, using integer division
        /// that truncates toward zero. Example: with val 0.5 and wight 0.5, v is 127 and w is 128,
        /// so entry 0 becomes 63 and entry 255 becomes 191. A weight of 0 gives the identity, and a
        /// weight of 1 gives v everywhere.
        /// </summary>
        public void Linear(double val, double wight)
        {
            int v = (int)(MAXVAL * val);
            int w = (int)(SIZE * wight);

            for (int i = 0; i <= MAXVAL; i++)
            {
                Tbl[i] = (byte)(i + (((v - i) * w) / SIZE));
            }
        }

        /// <summary>
        /// Takes m, vmin and vmax as fractions of 255, and p as the curve's steepness. Equal bounds
        /// give a constant table, and |p| below 0.001 gives a straight line from vmin to vmax. A
        /// positive p gives a logistic curve centred on m, rescaled so that input 0 maps to vmin
        /// and input 255 maps to vmax. A negative p gives the inverse of that curve.
        /// </summary>
        public void Sigmoid(double p, double m, double vmin, double vmax)
        {
            vmin = vmin * MAXVAL;
            vmax = vmax * MAXVAL;

            bool isReverse;
            int i, v;

            if (vmin == vmax)
            {
                v = CoreMath.MinMax((int)vmin, 0, MAXVAL);
                for (i = 0; i <= MAXVAL; i++)
                {
                    Tbl[i] = (byte)v;
                }

                return;
            }

            if (Math.Abs(p) < 0.001)
            {
                for (i = 0; i <= MAXVAL; i++)
                {
                    v = (int)(vmin + ((vmax - vmin) * i / MAXVAL));
                    Tbl[i] = (byte)CoreMath.MinMax(v, 0, MAXVAL);
                }

                return;
            }

            if (p < 0)
            {
                isReverse = true;
                p = -p;
            }
            else
            {
                isReverse = false;
            }

            m = m * MAXVAL;

            double tv;
            double a, b;

            // tv and b are the raw curve values at inputs 255 and 0. The scale a stretches their
            // difference to vmax - vmin, and subtracting b anchors the curve to start at vmin.
            tv = (vmax - vmin) / (1 + Math.Exp(p * (m - MAXVAL)));
            b = (vmax - vmin) / (1 + Math.Exp(p * m));

            a = (vmax - vmin) / (tv - b);

            for (i = 0; i <= MAXVAL; i++)
            {
                if (isReverse == false)
                {
                    tv = vmin + (a * (((vmax - vmin) / (1 + Math.Exp(p * (m - i)))) - b));
                }
                else
                {
                    // Solves the forward curve for the input that gives output i. When the log
                    // argument is not positive, the value is pinned to 0 or 255 by which side of m
                    // it lies on.
                    tv = 1 / ((((i - vmin) / a) + b) / (vmax - vmin)) - 1;
                    if (tv <= 0)
                    {
                        if (i < m)
                        {
                            tv = 0;
                        }
                        else
                        {
                            tv = MAXVAL;
                        }
                    }
                    else
                    {
                        tv = m - (Math.Log(tv) / p);
                    }
                }

                // rundu()
                //
                if ((tv - Math.Floor(tv)) >= 0.5)
                {
                    tv = Math.Ceiling(tv);
                }
                else
                {
                    tv = Math.Floor(tv);
                }

                // minmax()
                //
                Tbl[i] = (byte)CoreMath.MinMax((int)tv, 0, MAXVAL);
            }
        }

        /// <summary>
        /// Splits the output at mi = 255*m. The vmin and vmax arguments are passed to Sigmoid as
        /// the midpoints of the two halves. The first curve is shrunk into inputs and outputs
        /// 0..mi, and the second into mi..255. Example: m = 0.5 gives mi = 127, so the upper half
        /// reads Tbl at 2*i.
        /// </summary>
        public void TwinSigmoid(double p, double m, double vmin, double vmax)
        {
            CoreMath.MinMaxLimit(ref m, 0, 1);

            int i;
            int mi = (int)(MAXVAL * m);

            Sigmoid(p, vmin, 0, 1);
            for (i = 0; i < mi; i++)
            {
                Work[i] = (byte)((mi * Tbl[(SIZE * i) / mi]) / MAXVAL);
            }

            Sigmoid(p, vmax, 0, 1);
            for (i = 0; i < (MAXVAL - mi); i++)
            {
                Work[mi + i] = (byte)(mi + (((MAXVAL - mi) * Tbl[(SIZE * i) / (MAXVAL - mi)]) / MAXVAL));
            }

            // The upper loop stops at index 254, so the last entry is set here.
            Work[MAXVAL] = MAXVAL;

            for (i = 0; i < SIZE; i++)
            {
                Tbl[i] = Work[i];
            }
        }

        /// <summary>
        /// Joins two 256-entry tables at input mx. Below mx, tbl1 is stretched across mx inputs and
        /// scaled to outputs 0..my. From mx on, tbl2 fills the outputs from my upward. Example:
        /// with mx = my = 128, input 64 maps to tbl1[128]/2.
        /// </summary>
        public void Connect(byte[] tbl1, byte[] tbl2, byte mx, byte my)
        {
            for (int i = 0; i < SIZE; i++)
            {
                if (i < mx)
                {
                    Tbl[i] = (byte)((my * tbl1[(SIZE * i) / mx]) / SIZE);
                }
                else
                {
                    Tbl[i] = (byte)(my + (((SIZE - my) * tbl2[(SIZE * (i - mx)) / (SIZE - mx)]) / SIZE));
                }
            }
        }

        /// <summary>
        /// Produces a bell curve centred at 255*m, with width q in input units. The peak value vmax
        /// is at the centre, and values fall toward vmin away from it. Example: with q = 32, at 32
        /// steps from the centre the factor is exp(-0.5), about 0.61. When q is not positive, Tbl
        /// is left unchanged.
        /// </summary>
        public void Gauss(double q, double m, double vmin, double vmax)
        {
            m = m * MAXVAL;
            vmin = vmin * MAXVAL;
            vmax = vmax * MAXVAL;

            if (q > 0)
            {
                int i;
                double t = 2 * q * q;

                for (i = 0; i <= MAXVAL; i++)
                {
                    Tbl[i] = (byte)(vmin + ((vmax - vmin) * Math.Exp(-(((i - m) * (i - m)) / t))));
                }
            }
        }

        /// <summary>
        /// Builds a histogram-equalising map from the running total of hist, which must have at
        /// least 256 entries. Example: with 50 counts each in bins 10 and 20, inputs below 10 map
        /// to 0, inputs 10 to 19 map to 127, and inputs from 20 up map to 255.
        /// </summary>
        public void FlatHistogram(int[] hist, int smooth, double limitPower)
        {
            int[] sumHist = new int[SIZE];
            byte[] upper = new byte[SIZE];
            byte[] lower = new byte[SIZE];

            int i;

            // A non-zero limitPower creates two Sigmoid curves, with midpoints 0 and 1, which then
            // bound each equalised entry.
            if (limitPower != 0)
            {
                Sigmoid(limitPower, 0, 0, 1);
                for (i = 0; i < SIZE; i++)
                {
                    lower[i] = Tbl[i];
                }

                Sigmoid(limitPower, 1, 0, 1);
                for (i = 0; i < SIZE; i++)
                {
                    upper[i] = Tbl[i];
                }
            }

            sumHist[0] = hist[0];
            for (i = 1; i < SIZE; i++)
            {
                sumHist[i] = sumHist[i - 1] + hist[i];
            }

            // Bin 0's count is left out of the totals, so input 0 maps to 0. When every count is
            // in bin 0, or the histogram is empty, sz is 0 and the identity is used.
            int sz = sumHist[MAXVAL] - sumHist[0];
            if (sz > 0)
            {
                for (i = 0; i < SIZE; i++)
                {
                    // The 255L factor keeps the product in long arithmetic before the division.
                    Tbl[i] = (byte)((255L * (sumHist[i] - sumHist[0])) / sz);
                    if (limitPower != 0)
                    {
                        CoreMath.MinMaxLimit(ref Tbl[i], upper[i], lower[i]);
                    }
                }
            }
            else
            {
                for (i = 0; i < SIZE; i++)
                {
                    Tbl[i] = (byte)i;
                }
            }

            // Each pass pins both ends and then applies a 1-2-1 weighted average forward and then
            // backward. Because the averaging is done in place, each step uses the neighbour that
            // was just smoothed.
            if (smooth > 0)
            {
                Tbl[0] = 0;
                Tbl[MAXVAL] = MAXVAL;
                int j;
                for (j = 0; j < smooth; j++)
                {
                    for (i = 1; i < MAXVAL; i++)
                    {
                        Tbl[i] = (byte)((Tbl[i - 1] + Tbl[i] + Tbl[i] + Tbl[i + 1]) / 4);
                    }

                    for (i = 254; i >= 1; i--)
                    {
                        Tbl[i] = (byte)((Tbl[i - 1] + Tbl[i] + Tbl[i] + Tbl[i + 1]) / 4);
                    }
                }
            }
        }
    }
}
