/*
 * Brush header of integer fields: data size, two dimensions, three direction values, a padding
 * field, and texture and hole zoom factors.
 */
using System.Drawing;
using BRANENO.Lib.LayerEx;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Noise;

namespace BRANENO.Vp.Brush
{
  public struct VpBrushHeadSt
  {
    public int SizeData;
    public int SizeX;
    public int SizeY;
    public int DirH;
    public int DirT;
    public int DirM;
    public int padding;
    public int TextureZoom;
    public int HoleZoom;
  }
}
