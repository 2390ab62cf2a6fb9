/*
 * Names four kinds, with Invaild declared first so it is the default zero value of the enum.
 */
using System;
using System.Drawing;
using BRANENO.Lib.LayerEx;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Pallet;
using BRANENO.Vp.Stamp;
using SysConsole = System.Console;

namespace BRANENO.Vp.Score
{
  public enum OrType
  {
    Invaild,
    Volume,
    Table,
    Bitmap,
  }
}
