/*
 * Holds four integer bounds: x1, y1, x2 and y2.
 */
namespace BRANENO.Lib.Geometric
{
  public struct CoreRectSt
  {
    public int x1;
    public int y1;
    public int x2;
    public int y2;
  }
}
