/*
 * Holds two x coordinates that share one y coordinate.
 */
namespace BRANENO.Lib.Geometric
{
  public struct CoreStrokeSt
  {
    public int x1;
    public int x2;
    public int y;
  }
}
