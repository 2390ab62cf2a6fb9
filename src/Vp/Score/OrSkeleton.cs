/*
 * Names three levels, Disable, Enable and Require.
 */
using BRANENO.Lib.LayerEx;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Pallet;
using BRANENO.Vp.Stamp;

namespace BRANENO.Vp.Score
{
  public enum OrSkeleton
  {
    Disable,
    Enable,
    Require,
  }
}
