/*
 * Pairs an integer score with an integer position.
 */
using BRANENO.Lib.Geometric;

namespace BRANENO.Lib.Abstract
{
  public struct AbstractElementSt
  {
    public int Score;
    public int Pos;
  }
}
