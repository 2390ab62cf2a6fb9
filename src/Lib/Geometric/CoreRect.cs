/*
 * An integer rectangle: x1, y1 inclusive, x2, y2 exclusive (Width() = x2 - x1).
 * InitBound/SetBound/FixBound gather the bounds of a set of points.
 */
namespace BRANENO.Lib.Geometric
{
  public class CoreRect
  {
    public enum ProportionType
    {
      Normal,     // largest rectangle of the proportion inside, centred
    }

    public int x1;
    public int y1;
    public int x2;
    public int y2;

    public CoreRect()
    {
    }
    public CoreRect(int x1, int y1, int x2, int y2)
    {
      Set(x1, y1, x2, y2);
    }
    public CoreRect(CoreRect src)
    {
      Set(src);
    }

    public void Set(int x1, int y1, int x2, int y2)
    {
      this.x1 = x1;
      this.y1 = y1;
      this.x2 = x2;
      this.y2 = y2;
    }
    public void Set(CoreRect src)
    {
      Set(src.x1, src.y1, src.x2, src.y2);
    }

    public int Width()
    {
      return x2 - x1;
    }
    public int Height()
    {
      return y2 - y1;
    }
    public int CenterX()
    {
      return (x1 + x2) / 2;
    }
    public int CenterY()
    {
      return (y1 + y2) / 2;
    }

    public bool In(int x, int y)
    {
      return x >= x1 && x < x2 && y >= y1 && y < y2;
    }

    // Starts gathering: every SetBound point widens the rectangle.
    public void InitBound()
    {
      x1 = y1 = int.MaxValue;
      x2 = y2 = int.MinValue;
    }
    // Widens the rectangle to hold the pixel (x, y); x2, y2 stay inclusive until FixBound.
    public void SetBound(int x, int y)
    {
      if (x < x1) x1 = x;
      if (x > x2) x2 = x;
      if (y < y1) y1 = y;
      if (y > y2) y2 = y;
    }
    // Ends gathering: x2, y2 become exclusive.
    public void FixBound()
    {
      x2++;
      y2++;
    }

    // Scales the size by scale percent about the centre.
    public void Scale(int scale)
    {
      int w = Width() * scale / 100;
      int h = Height() * scale / 100;
      x1 = CenterX() - w / 2;
      y1 = CenterY() - h / 2;
      x2 = x1 + w;
      y2 = y1 + h;
    }

    // Shrinks the rectangle to the proportion aspectX : aspectY.
    public void CorrectProportion(int aspectX, int aspectY, ProportionType type = ProportionType.Normal)
    {
      int w = Width();
      int h = Height();
      if ((long)w * aspectY > (long)h * aspectX)
      {
        w = (int)((long)h * aspectX / aspectY);
      }
      else
      {
        h = (int)((long)w * aspectY / aspectX);
      }
      x1 += (Width() - w) / 2;
      y1 += (Height() - h) / 2;
      x2 = x1 + w;
      y2 = y1 + h;
    }
  }
}
