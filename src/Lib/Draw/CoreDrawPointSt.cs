/*
 * Holds a point, an r value and four further coordinate pairs, all integers.
 */
namespace BRANENO.Lib.Draw
{
  public struct CoreDrawPointSt
  {
    public int x;
    public int y;
    public int r;
    public int cx1;
    public int cy1;
    public int cx2;
    public int cy2;
    public int cx3;
    public int cy3;
    public int cx4;
    public int cy4;
  }
}
