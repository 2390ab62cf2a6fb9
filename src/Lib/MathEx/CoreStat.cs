/*
 * Accumulates integer samples: their count, sum and range.
 */
namespace BRANENO.Lib.MathEx
{
    public class CoreStat
    {
        public int Count;
        public int Sum;
        public int Min;
        public int Max;

        public void Init()
        {
            Count = 0;
            Sum = 0;
            Min = int.MaxValue;
            Max = int.MinValue;
        }

        public void Set(int v)
        {
            Count++;
            Sum += v;
            if (v < Min)
            {
                Min = v;
            }
            if (v > Max)
            {
                Max = v;
            }
        }

        // extent of the samples (max - min + 1), 0 when there are none
        public int Length()
        {
            return (Count > 0) ? Max - Min + 1 : 0;
        }
    }
}
