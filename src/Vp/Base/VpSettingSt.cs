/*
 * What the caller hands to VpBase.Entry: the photo to paint in place (its B, G and R channel
 * indices), the shared file cache, the abstract size, the paper material, the eight request
 * values, the focus rectangles, the procedure list, and progress and cancellation.
 */
using System;
using System.Threading;
using BRANENO.Lib.File;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Proc;

namespace BRANENO.Vp.Base
{
  public class VpSettingSt
  {
    public CoreFileData FileData;
    public CoreBitmapLayer Canvas;
    public int SizeCanvasX;
    public int SizeCanvasY;
    public int IndexLayerR;
    public int IndexLayerG;
    public int IndexLayerB;
    public int SizeAbstract;
    public int Triming;
    public int IndexMaterial;
    public int[] Request;
    public int NumberOfFocusRect;
    public CoreRect[] FocusRect;
    public int[] FocusRotation;
    public bool RequireMakeAbstract;
    public VpProcManager ProcOnDevelop;
    public IProgress<int> Progress;
    public CancellationToken CancelToken;
  }
}
