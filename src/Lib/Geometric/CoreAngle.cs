/*
 * Angles in 256 steps per turn (0 = +x, 64 = +y). Cos/Sin hold the unit
 * circle per step; angles outside 0..255 wrap around.
 */
namespace BRANENO.Lib.Geometric
{
  public class CoreAngle
  {
    public const int Steps = 256;

    public double[] Cos = new double[Steps];
    public double[] Sin = new double[Steps];

    public CoreAngle()
    {
      for (int i = 0; i < Steps; i++)
      {
        Cos[i] = System.Math.Cos(2.0 * System.Math.PI * i / Steps);
        Sin[i] = System.Math.Sin(2.0 * System.Math.PI * i / Steps);
      }
    }

    // Direction of (dx, dy) in 0..255.
    public int GetAngle(int dx, int dy)
    {
      int a = (int)System.Math.Round(System.Math.Atan2(dy, dx) * Steps / (2.0 * System.Math.PI));
      return a & (Steps - 1);
    }

    // Turn at (x1, y1) on the way (x0, y0) -> (x1, y1) -> (x2, y2): 0 straight .. 128 reversed.
    public int GetSub(int x0, int y0, int x1, int y1, int x2, int y2)
    {
      int a = (GetAngle(x2 - x1, y2 - y1) - GetAngle(x1 - x0, y1 - y0)) & (Steps - 1);
      return (a > Steps / 2) ? Steps - a : a;
    }

    // Rotates (x, y) by angle about (cx, cy).
    public void Rotate(int angle, ref int x, ref int y, int cx, int cy)
    {
      double c = Cos[angle & (Steps - 1)];
      double s = Sin[angle & (Steps - 1)];
      int dx = x - cx;
      int dy = y - cy;
      x = cx + (int)System.Math.Round(dx * c - dy * s);
      y = cy + (int)System.Math.Round(dx * s + dy * c);
    }

    // length * cos(angle), rounded
    public int CosX(int angle, int length)
    {
      return (int)System.Math.Round(length * Cos[angle & (Steps - 1)]);
    }
    // length * sin(angle), rounded
    public int SinX(int angle, int length)
    {
      return (int)System.Math.Round(length * Sin[angle & (Steps - 1)]);
    }
  }
}
