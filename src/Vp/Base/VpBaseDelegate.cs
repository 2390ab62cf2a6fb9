/*
 * Declares a callback type that receives progress as an integer percent.
 */
using BRANENO.Lib.LayerEx;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Score;

namespace BRANENO.Vp.Base
{
  public delegate void DelegateProgress(int percent);
}
