/*
 * Names six bitmap categories, numbered from 0 in declaration order.
 */
using BRANENO.Lib.LayerEx;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Pallet;
using BRANENO.Vp.Stamp;

namespace BRANENO.Vp.Score
{
  public enum OrBitmap
  {
    Cmp,
    Brs,
    Mat,
    Binary,
    Banner,
    Info,
  }
}
