/*
 * Integer and real helpers: min/max, clamping (to a range, to 0..n-1, or
 * wrapped around 0..n-1), and array set-up.
 */
namespace BRANENO.Lib.MathEx
{
    public static class CoreMath
    {
        public static int Min(int a, int b)
        {
            return (a < b) ? a : b;
        }

        public static double Min(double a, double b)
        {
            return (a < b) ? a : b;
        }

        public static int Max(int a, int b)
        {
            return (a > b) ? a : b;
        }

        public static byte Max(byte a, byte b)
        {
            return (a > b) ? a : b;
        }

        // v clamped to min..max
        public static int MinMax(int v, int min, int max)
        {
            return (v < min) ? min : ((v > max) ? max : v);
        }

        public static double MinMax(double v, double min, double max)
        {
            return (v < min) ? min : ((v > max) ? max : v);
        }

        // clamps v to min..max
        public static void MinMaxLimit(ref int v, int min, int max)
        {
            v = MinMax(v, min, max);
        }

        public static void MinMaxLimit(ref byte v, byte min, byte max)
        {
            v = (v < min) ? min : ((v > max) ? max : v);
        }

        public static void MinMaxLimit(ref double v, double min, double max)
        {
            v = MinMax(v, min, max);
        }

        // raises v to at least min
        public static void MinLimit(ref int v, int min)
        {
            if (v < min)
            {
                v = min;
            }
        }

        // lowers v to at most max
        public static void MaxLimit(ref int v, int max)
        {
            if (v > max)
            {
                v = max;
            }
        }

        // v wrapped around into 0..n-1 (negative values too)
        public static int Circular(int v, int n)
        {
            v %= n;
            return (v < 0) ? v + n : v;
        }

        // v clamped to 0..n-1
        public static int Limited(int v, int n)
        {
            return MinMax(v, 0, n - 1);
        }

        public static int Abs(int v)
        {
            return (v < 0) ? -v : v;
        }

        public static int Sign(int v)
        {
            return (v > 0) ? 1 : ((v < 0) ? -1 : 0);
        }

        public static void Swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }

        // makes the array hold at least length items and sets the first length to val
        public static void InitArray<T>(ref T[] array, T val, int length)
        {
            if (array == null || array.Length < length)
            {
                array = new T[length];
            }
            for (int i = 0; i < length; i++)
            {
                array[i] = val;
            }
        }
    }
}
