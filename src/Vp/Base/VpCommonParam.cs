/*
 * The state every module shares during one painting: the working canvas and the abstract, the
 * focus analysis, the palette made by Low, the two region maps, the file cache, the image seed
 * and the cancel token.
 */
using System.Threading;
using BRANENO.Lib.File;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Palette;
using BRANENO.Lib.Abstract;
using BRANENO.Vp.Region;

namespace BRANENO.Vp.Base
{
  public class VpCommonParam
  {
    public CoreBitmapLayer Canvas;
    public CoreBitmapLayer Abstract;
    public CoreAbstract Awareness;
    public CorePalette Palette;
    public VpRegion RegionReal;
    public VpRegion RegionAbst;
    public CoreFileData FileData;
    public uint ImageID;
    public CancellationToken CancelToken;
  }
}
