/*
 * An integer point with x and y coordinates.
 */
namespace BRANENO.Lib.Geometric
{
  public struct CorePointSt
  {
    public int x;
    public int y;
  }
}
