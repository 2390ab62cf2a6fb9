/*
 * Names three operations, Get, Set and Restore.
 */
using BRANENO.Lib.LayerEx;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Pallet;
using BRANENO.Vp.Stamp;

namespace BRANENO.Vp.Score
{
  public enum OrFunc
  {
    Get,
    Set,
    Restore,
  }
}
