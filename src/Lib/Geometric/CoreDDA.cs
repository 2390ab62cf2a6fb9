/*
 * Steps along the integer line (x0, y0) - (x1, y1) one pixel at a time
 * (DDA). X, Y hold the current point; Setup puts them on the start point.
 */
namespace BRANENO.Lib.Geometric
{
  public class CoreDDA
  {
    public int X;
    public int Y;

    private int X0, Y0, Dx, Dy, Steps, Index, Last;

    // isEnd: the end point (x1, y1) is visited too
    public void Setup(int x0, int y0, int x1, int y1, bool isEnd)
    {
      X0 = X = x0;
      Y0 = Y = y0;
      Dx = x1 - x0;
      Dy = y1 - y0;
      Steps = System.Math.Max(System.Math.Abs(Dx), System.Math.Abs(Dy));
      Index = 0;
      Last = isEnd ? Steps : Steps - 1;
    }

    // Moves to the next point; false when the line is done.
    public bool Next()
    {
      if (Index >= Last)
      {
        return false;
      }
      Index++;
      X = X0 + Round(Dx, Index);
      Y = Y0 + Round(Dy, Index);
      return true;
    }

    // d * Index / Steps rounded half away from zero
    private int Round(int d, int index)
    {
      int v = (System.Math.Abs(d) * index * 2 + Steps) / (2 * Steps);
      return (d < 0) ? -v : v;
    }
  }
}
