/*
 * The painting engine. Entry copies the photo into a working canvas of 12 channels (0-2 the
 * painting, 3-5 the source, 6 palette code, 7 edge, 8 texture, 9 focus, 10-11 work), runs the
 * procedures of Setting.ProcOnDevelop in list order, each kind through its module, and writes
 * channels 0-2 back into the caller's canvas. Every integer and table of a procedure is taken
 * from its three ranges (subtle, normal, intense) by the request of its category: 0 gives the
 * subtle range, 50 the normal one, 100 the intense one, values between interpolate.
 */
using System;
using BRANENO.Lib.Table;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Abstract;
using BRANENO.Lib.Palette;
using BRANENO.Lib.ProgBase;
using BRANENO.Vp.Proc;
using BRANENO.Vp.Form;
using BRANENO.Vp.Material;
using BRANENO.Vp.Low;
using BRANENO.Vp.Region;
using BRANENO.Vp.Plane;
using BRANENO.Vp.Stroke;
using BRANENO.Vp.Blot;
using BRANENO.Vp.Blur;
using BRANENO.Vp.Detail;

namespace BRANENO.Vp.Base
{
  /// <summary>
  /// Keeps the focus analysis and the override name across Entry calls. The common parameters,
  /// modules and flags are rebuilt at the start of each Entry.
  /// </summary>
  public class VpBase
  {
    public enum OR_TestView
    {
      Non = 0
    }

    public enum AREA_TRIM
    {
      Non = 0
    }

    // Same order as VpProcManager.NameMaterial; PaperSmooth is the plain paper with no file.
    public enum VP_MATERIAL
    {
      PaperSmooth = 0,
      PaperMedium,
      PaperRough,
      Washi,
      PaperPastel,
      CanvasFine,
      CanvasMedium,
      CanvasLoose,
      CanvasCrossed,
      CanvasHemp,
      StuccoSmooth,
      StuccoRough,
      SandFine,
      SandRough,
      Plaster,
      CorkNatural,
      CorkMarble,
      WoodSmooth,
      WoodRough,
      Stone
    }

    const int NUM_LAYER = 12;
    const int LAYER_MARGIN = 10;
    /// <summary>
    /// Painters 0 to 15 resolve to their own name and description; any other index falls back to
    /// Mirage.
    /// </summary>
    const int NUM_REGULAR = 16;
    /// <summary>
    /// Request that selects exactly the normal range, and the width of each half of the 0 to 100
    /// request scale. ParamInt and ParamTable both divide by it.
    /// </summary>
    const int REQUEST_MIDDLE = 50;

    public OR_TestView OR_TestViewMode = OR_TestView.Non;

    // Painters 0 to 15 carry the names of VpProcManager.NameColor; painter 16 (also asked for
    // as -1) is Mirage, which paints from its score slot.
    const string NameMirage = "Mirage";
    /// <summary>
    /// Seventeen entries: one per regular painter, then Mirage's at index 16, which
    /// GetPainterDescription uses as its fallback.
    /// </summary>
    static readonly string[] PainterDescription = {
      "Rabica paints the photo as flat planes of a few colours.",
      "Purts sweeps long diagonal strokes across a cream ground.",
      "Quapeo bends the scene into waves and blots its colours together.",
      "Plince draws fine dark lines along the edges over a pale wash.",
      "Saplet dabs small ragged strokes over the planes and dots the edges.",
      "Patomis lays broad bristled strokes over shaded planes.",
      "Ponit builds the picture from points of colour on white.",
      "Liks draws the scene in crossed hatching, denser in the shadows.",
      "Estpa cuts the scene into layered planes with shadows, drawn as a heart.",
      "Illena dissolves the photo into soft watercolour.",
      "Ira paints the regions drawn toward the focus and streaks them.",
      "Gotchi paints with thick square strokes in a few colours.",
      "Edleen traces dark contours around the filled forms.",
      "Vufea slants the scene and scatters wavy strokes that run.",
      "Parmi stretches the forms and melts the planes.",
      "Farica engraves the scene in dark lines on white.",
      "Mirage paints from the score of its own slot."
    };
    // the painters' procedure lists and the brushes and detail patterns they name
    static readonly string[] ResourceFiles = {
      "Rabica.vps", "Purts.vps", "Quapeo.vps", "Plince.vps", "Saplet.vps", "Patomis.vps",
      "Ponit.vps", "Liks.vps", "Estpa.vps", "Illena.vps", "Ira.vps", "Gotchi.vps",
      "Edleen.vps", "Vufea.vps", "Parmi.vps", "Farica.vps", "Mirage.vps",
      "Edleen1.brs", "Edleen2.brs", "Gotchi1.brs", "Patomis1.brs", "Plince1.brs",
      "Ponit1.brs", "Purts1.brs", "Saplet1.brs", "Vufea1.brs",
      "x1.mat", "y1.mat", "xy1.mat", "yx1.mat", "dot1.mat", "quad1.mat"
    };

    /// <summary>
    /// Upper bound for GetResourceFile, which indexes the array without checking.
    /// </summary>
    public int NumberOfResourceFiles = ResourceFiles.Length;

    /// <summary>
    /// Focus analysis that outlives Entry. Aware reruns it only when the setting requires a new
    /// abstract or none has been made yet.
    /// </summary>
    CoreAbstract Awareness = new CoreAbstract();
    bool IsAwareness;
    /// <summary>
    /// Stays in force across Entry calls until SetOverride is called again.
    /// </summary>
    string OverrideName;
    VpProcManager NameTable = new VpProcManager();

    VpSettingSt Setting;
    VpCommonParam Common;
    /// <summary>
    /// Resized to the setting's canvas size at the start of every Entry.
    /// </summary>
    CoreBitmapLayer Canvas = new CoreBitmapLayer(LAYER_MARGIN);
    /// <summary>
    /// Working abstract, set up from the analysis on every Aware, with the focus table applied to
    /// its focus layer.
    /// </summary>
    CoreBitmapLayer Abstract = new CoreBitmapLayer(CoreAbstract.LAYER_MARGIN);
    /// <summary>
    /// Focus table of the latest Aware; Form receives it instead of a table of its own.
    /// </summary>
    CoreTable TblFocus;
    /// <summary>
    /// True once Aware has run in the current Entry.
    /// </summary>
    bool IsSource;
    /// <summary>
    /// True once a Ground has run; Entry then applies the material's PostProcess after all
    /// procedures.
    /// </summary>
    bool IsGround;
    /// <summary>
    /// Result of the latest Brush; Wipe and Trace do nothing while it is false.
    /// </summary>
    bool IsBrush;
    VpMaterial Material;
    VpLow Low;
    VpPlane Plane;
    VpStroke Stroke;
    VpDetail Detail;

    public VpBase()
    {
      OverrideName = null;
      IsAwareness = false;
    }

    public string GetResourceFile(int index)
    {
      return ResourceFiles[index];
    }

    public string GetPainterName(int index)
    {
      // For example, 3 gives NameColor[3], while 16, -1 or 99 all give "Mirage".
      if (index >= 0 && index < NUM_REGULAR)
      {
        return NameTable.NameColor[index];
      }
      return NameMirage;
    }

    public string GetPainterDescription(int index)
    {
      if (index >= 0 && index < NUM_REGULAR)
      {
        return PainterDescription[index];
      }
      return PainterDescription[NUM_REGULAR];
    }

    // name of the score chapter ("SlotN_OR") whose brush and detail files replace the regular
    // ones, or null for the regular files
    public void SetOverride(string name)
    {
      OverrideName = name;
    }

    public void Entry(VpSettingSt setting)
    {
      Setting = setting;
      VpProcManager proc = setting.ProcOnDevelop;

      // The canvas is cleared, then the caller's B, G and R layers fill channels 0, 1 and 2.
      Canvas.Setup(setting.SizeCanvasX, setting.SizeCanvasY, NUM_LAYER);
      Canvas.Set(0, 0, NUM_LAYER);
      Canvas.CopyMove(setting.Canvas, 1, 0, null, setting.IndexLayerB);
      Canvas.CopyMove(setting.Canvas, 1, 1, null, setting.IndexLayerG);
      Canvas.CopyMove(setting.Canvas, 1, 2, null, setting.IndexLayerR);
      // Done before any procedure runs, so the source channels still hold the photo while channels
      // 0-2 are painted over.
      Canvas.CopyChannel(3, 0, 3);

      // Common is shared by every module in this Entry. Its palette starts empty until a Low
      // procedure replaces it.
      Common = new VpCommonParam();
      Common.Canvas = Canvas;
      Common.Abstract = Abstract;
      Common.Awareness = Awareness;
      Common.Palette = new CorePalette();
      Common.RegionReal = new VpRegion(true);
      Common.RegionAbst = new VpRegion(false);
      Common.FileData = setting.FileData;
      Common.ImageID = Canvas.GetSoftImageID();
      Common.CancelToken = setting.CancelToken;

      // These modules are fresh for each Entry, so nothing from an earlier painting carries over.
      // Form, Blot and Blur get a new module for each procedure instead.
      Material = new VpMaterial();
      Low = new VpLow();
      Plane = new VpPlane();
      Plane.Init();
      Stroke = new VpStroke();
      Detail = new VpDetail();
      TblFocus = new CoreTable();
      // Resetting IsSource makes every Entry run Aware at least once before its first other
      // procedure.
      IsSource = false;
      IsGround = false;
      IsBrush = false;

      int number = proc.NumberOfProcedure;
      for (int i = 0; i < number; i++)
      {
        // Cancellation is checked before each procedure. Because the copy back into setting.Canvas
        // comes last, a cancelled run leaves the caller's canvas as it was.
        setting.CancelToken.ThrowIfCancellationRequested();
        VpProcManager.VpProcSt st = proc.Procedure[i];
        // A negative code runs the same procedure as its positive value.
        int code = Math.Abs(st.ProcedureCode);
        // When the list does not start with Aware, the default analysis runs here before the first
        // other procedure. A leading Aware uses its own parameters instead.
        if (code != VpProcManager.PROC_AWARE && IsSource == false)
        {
          Aware(null);
        }
        switch (code)
        {
          case VpProcManager.PROC_AWARE: Aware(st); break;
          case VpProcManager.PROC_FORM: Form(st); break;
          case VpProcManager.PROC_GROUND: Ground(st); break;
          case VpProcManager.PROC_LOW: LowColor(st); break;
          case VpProcManager.PROC_REGION: Region(st); break;
          case VpProcManager.PROC_PLANE: PlaneEncode(st); break;
          case VpProcManager.PROC_RENDER: PlaneDecode(st); break;
          case VpProcManager.PROC_BLOT: Blot(st); break;
          case VpProcManager.PROC_FILTER: Filter(st); break;
          case VpProcManager.PROC_BRUSH: Brush(st); break;
          case VpProcManager.PROC_BRUSH_WIPE: Wipe(st); break;
          case VpProcManager.PROC_BRUSH_TRACE: Trace(st); break;
          case VpProcManager.PROC_DETAIL: DetailTouch(st); break;
          // Color and Line have no module to run
          default: break;
        }
        if (setting.Progress != null)
        {
          // Integer percentage after each procedure: four procedures report 25, 50, 75, 100, and
          // three report 33, 66, 100. An empty list never reaches this division.
          setting.Progress.Report(100 * (i + 1) / number);
        }
      }
      if (IsGround)
      {
        // The grain is applied once, after all procedures, using the setup of the last Ground that
        // ran.
        Material.PostProcess();
      }
      setting.CancelToken.ThrowIfCancellationRequested();

      // Only channels 0-2 return to the caller; the source, code, edge, texture, focus and work
      // channels stay internal.
      setting.Canvas.CopyMove(Canvas, 1, setting.IndexLayerB, null, 0);
      setting.Canvas.CopyMove(Canvas, 1, setting.IndexLayerG, null, 1);
      setting.Canvas.CopyMove(Canvas, 1, setting.IndexLayerR, null, 2);
    }

    // value of integer i for the request of its category
    int ParamInt(VpProcManager.VpProcSt st, int i)
    {
      int r = Request(st.CategoryInt[i]);
      if (r < REQUEST_MIDDLE)
      {
        // Lower half, between subtle and normal. With values {10, 20, 60} and request 25: 10 + 10
        // * 25 / 50 = 15.
        return st.ParamInt[i, 0] + (st.ParamInt[i, 1] - st.ParamInt[i, 0]) * r / REQUEST_MIDDLE;
      }
      // Upper half, between normal and intense. With {10, 20, 60}, request 75 gives 20 + 40 * 25 /
      // 50 = 40; request 50 gives exactly 20 and 100 gives 60.
      return st.ParamInt[i, 1] + (st.ParamInt[i, 2] - st.ParamInt[i, 1]) * (r - REQUEST_MIDDLE) / REQUEST_MIDDLE;
    }

    // table i for the request of its category; a table with a range whose ParamTable[i, r, 1] is
    // below 0 is invalid (VpProcEditor's rule) and stays the identity with IsValid off
    CoreTable ParamTable(VpProcManager.VpProcSt st, int i)
    {
      CoreTable tbl = new CoreTable();
      for (int range = 0; range < VpProcManager.REQUEST_RANGE; range++)
      {
        // A single invalid range invalidates the whole table, whatever the request.
        if (st.ParamTable[i, range, 1] < 0)
        {
          return tbl;
        }
      }
      int r = Request(st.CategoryTable[i]);
      // The request picks the pair of ranges to blend, and w is the weight within that half.
      // Request 30 blends subtle into normal with w = 30; request 80 blends normal into intense
      // with w = 30.
      int lower = (r < REQUEST_MIDDLE) ? VpProcManager.REQUEST_SUBTLE : VpProcManager.REQUEST_NORMAL;
      int w = (r < REQUEST_MIDDLE) ? r : r - REQUEST_MIDDLE;
      for (int k = 0; k < VpProcManager.PROC_MAX; k++)
      {
        int v0 = st.TableExpand[i, lower, k];
        int v1 = st.TableExpand[i, lower + 1, k];
        // Truncating blend of each entry. For v0 = 40, v1 = 90 and w = 30: 40 + 50 * 30 / 50 = 70.
        tbl.Tbl[k] = (byte)(v0 + (v1 - v0) * w / REQUEST_MIDDLE);
      }
      // Marked valid and updated only after every entry is written.
      tbl.IsValid = true;
      tbl.Update();
      return tbl;
    }

    int Request(int category)
    {
      // A missing or out-of-range category, or no request array, yields 50, which gives exactly
      // the normal values.
      if (category <= VpProcManager.REQUEST_INVALID || Setting.Request == null || category >= Setting.Request.Length)
      {
        return REQUEST_MIDDLE;
      }
      // Clamped so that, for example, 130 becomes 100 and -5 becomes 0, keeping results between
      // the subtle and intense values.
      return CoreMath.MinMax(Setting.Request[category], 0, 2 * REQUEST_MIDDLE);
    }

    // Aware: the focus analysis of the photo, then the source channels of canvas and abstract.
    // A list without Aware gets the full analysis before its first procedure.
    void Aware(VpProcManager.VpProcSt st)
    {
      VpAwareParam param = new VpAwareParam();
      param.Common = Common;
      // Defaults for the implicit Aware: mask level, no diffusion, and an unfilled table like the
      // one ParamTable returns for an invalid table.
      param.Level = CoreAbstract.LEVEL_MASK;
      param.FocusDiffusion = 0;
      param.TblFocus = new CoreTable();
      if (st != null)
      {
        param.Level = ParamInt(st, 0);
        param.FocusDiffusion = ParamInt(st, 1);
        param.TblFocus = ParamTable(st, 0);
      }
      if (Setting.RequireMakeAbstract || IsAwareness == false)
      {
        // Cleared before the analysis, so a cancel thrown inside Setup leaves it false and the
        // next Aware redoes the analysis.
        IsAwareness = false;
        CoreProgBase progress = null;
        if (Setting.Progress != null)
        {
          // A progress object is built only when the caller supplied a progress sink; it also
          // carries the cancel token.
          progress = new CoreProgBase();
          progress.ProgressObj = Setting.Progress;
          progress.CancelToken = Setting.CancelToken;
        }
        // The analysis reads the working canvas. For the implicit Aware, no other procedure has
        // run yet in this Entry.
        param.Common.Awareness.Setup(param.Common.Canvas, param.Level, Setting.SizeAbstract,
          Setting.NumberOfFocusRect, Setting.FocusRect, Setting.FocusRotation, progress);
        Setting.CancelToken.ThrowIfCancellationRequested();
        // Diffusion takes effect only when the analysis runs. A reused analysis keeps the focus
        // layer made by the run that produced it.
        if (param.FocusDiffusion > 0)
        {
          param.Common.Awareness.Abstract.Gaussian(param.FocusDiffusion, CoreAbstract.LAYER_FOCUS);
        }
        IsAwareness = true;
      }
      // Every Aware, whether it analysed or reused the analysis, resets the focus table and
      // refreshes Abstract and channels 7-9.
      TblFocus = param.TblFocus;
      param.Common.Abstract.Setup(param.Common.Awareness.Abstract);
      param.Common.Abstract.Table(CoreAbstract.LAYER_FOCUS, TblFocus.Tbl);
      MapAbstract();
      IsSource = true;
    }

    // canvas edge, texture and focus (7, 8, 9) from the abstract's (5, 6, 7)
    void MapAbstract()
    {
      Canvas.Copy(Abstract, 3, 7, null, CoreAbstract.LAYER_EDGE);
    }

    void Form(VpProcManager.VpProcSt st)
    {
      VpFormParam param = new VpFormParam();
      param.Common = Common;
      param.ZoomRect = ParamInt(st, 0);
      param.ZoomPoint = ParamInt(st, 1);
      param.Aspect = ParamInt(st, 2);
      param.Shear = ParamInt(st, 3);
      param.Cardioid = ParamInt(st, 4);
      param.Zigzag = ParamInt(st, 5);
      param.Skelton = ParamInt(st, 6);
      param.Rift = ParamInt(st, 7);
      param.Relax = ParamInt(st, 8);
      param.TblRelax = ParamTable(st, 0);
      // The focus table from the latest Aware, shared rather than read from this procedure.
      param.TblFocus = TblFocus;
      new VpForm().Exe(param);
      // Runs after the form module so channels 7-9 follow the abstract it leaves.
      MapAbstract();
    }

    // Ground prepares the surface now; the material's grain goes on the finished painting
    void Ground(VpProcManager.VpProcSt st)
    {
      VpMaterialParam param = new VpMaterialParam();
      param.Common = Common;
      // The material is chosen by the setting's index rather than by a procedure value; a null
      // name becomes an empty string.
      param.Name = Setting.ProcOnDevelop.NameMaterial[Setting.IndexMaterial] ?? "";
      param.Function = ParamInt(st, 0);
      param.Wight = ParamInt(st, 1);
      param.R = ParamInt(st, 2);
      param.G = ParamInt(st, 3);
      param.B = ParamInt(st, 4);
      param.NoisePowH = ParamInt(st, 5);
      param.NoisePowS = ParamInt(st, 6);
      param.NoisePowL = ParamInt(st, 7);
      param.NoiseDimH = ParamInt(st, 8);
      param.NoiseDimS = ParamInt(st, 9);
      param.NoiseDimL = ParamInt(st, 10);
      param.Scale = ParamInt(st, 11);
      param.Hue = ParamInt(st, 12);
      param.VecBL = ParamInt(st, 13);
      param.VecDL = ParamInt(st, 14);
      param.VecBS = ParamInt(st, 15);
      param.VecDS = ParamInt(st, 16);
      param.CurveP = ParamInt(st, 17);
      param.CurveM = ParamInt(st, 18);
      param.EscWight = ParamInt(st, 19);
      param.CodeRotation = ParamInt(st, 20);
      param.CodeMoveX = ParamInt(st, 21);
      param.CodeMoveY = ParamInt(st, 22);
      param.TblCopy = ParamTable(st, 0);
      param.TblWight = ParamTable(st, 1);
      param.TblNoise = ParamTable(st, 2);
      Material.Setup(param);
      Material.PreProcess();
      // Signals Entry to apply the material's PostProcess after the last procedure.
      IsGround = true;
    }

    // Low reduces the colours; its palette is the common palette from then on
    void LowColor(VpProcManager.VpProcSt st)
    {
      VpLowParam param = new VpLowParam();
      param.Common = Common;
      param.MinPalette = ParamInt(st, 0);
      param.MaxPalette = ParamInt(st, 1);
      param.Option = ParamInt(st, 2);
      param.FilterMajor = ParamInt(st, 3);
      param.FilterSymmetric = ParamInt(st, 4);
      param.ClusterMinD = ParamInt(st, 5);
      param.TblPalette = ParamTable(st, 0);
      param.TblFilter = ParamTable(st, 1);
      Low.Exe(param);
      // Later procedures use this palette; a later Low replaces it again.
      Common.Palette = Low.Palette;
    }

    // both region maps: the abstract one and the real one (which also paints or blurs)
    void Region(VpProcManager.VpProcSt st)
    {
      VpRegionParam param = new VpRegionParam();
      param.Common = Common;
      param.Func = ParamInt(st, 0);
      param.TblWight = ParamTable(st, 0);
      // The same parameters drive both maps, the abstract one first.
      Common.RegionAbst.Exe(param);
      Common.RegionReal.Exe(param);
    }

    void PlaneEncode(VpProcManager.VpProcSt st)
    {
      VpPlaneEncodeParam param = new VpPlaneEncodeParam();
      param.Common = Common;
      param.Target = ParamInt(st, 0);
      param.Atr = ParamInt(st, 1);
      param.Merge = ParamInt(st, 2);
      param.MinFocus = ParamInt(st, 3);
      param.MaxFocus = ParamInt(st, 4);
      param.MinSpaceL = ParamInt(st, 5);
      param.MinSpaceH = ParamInt(st, 6);
      param.ScaleL = ParamInt(st, 7);
      param.ScaleH = ParamInt(st, 8);
      param.ErosionL = ParamInt(st, 9);
      param.ErosionH = ParamInt(st, 10);
      param.MeltPowerL = ParamInt(st, 11);
      param.MeltPowerH = ParamInt(st, 12);
      param.MeltAngleL = ParamInt(st, 13);
      param.MeltAngleH = ParamInt(st, 14);
      param.MeltLock = ParamInt(st, 15);
      param.NoiseA = ParamInt(st, 16);
      param.NoiseF = ParamInt(st, 17);
      param.TblMerge = ParamTable(st, 0);
      param.TblSpace = ParamTable(st, 1);
      param.TblScale = ParamTable(st, 2);
      param.TblErosion = ParamTable(st, 3);
      param.TblMelt = ParamTable(st, 4);
      param.TblNoise = ParamTable(st, 5);
      // Encode and Decode use the one Plane created in Entry, so a Render works on what the Plane
      // procedures before it in the same Entry produced.
      Plane.Encode(param);
    }

    void PlaneDecode(VpProcManager.VpProcSt st)
    {
      VpPlaneDecodeParam param = new VpPlaneDecodeParam();
      param.Common = Common;
      param.LayerBit = ParamInt(st, 0);
      param.MinFocus = ParamInt(st, 1);
      param.MaxFocus = ParamInt(st, 2);
      param.WriteToCode = ParamInt(st, 3);
      param.ShadowWight = ParamInt(st, 4);
      param.ShadowDist = ParamInt(st, 5);
      param.ShadowDiffuse = ParamInt(st, 6);
      param.TblWightFocus = ParamTable(st, 0);
      Plane.Decode(param);
    }

    void Blot(VpProcManager.VpProcSt st)
    {
      VpBlotParam param = new VpBlotParam();
      param.Common = Common;
      param.NumberOfLoops = ParamInt(st, 0);
      param.AbstLength = ParamInt(st, 1);
      param.DetailLength = ParamInt(st, 2);
      param.Refresh = ParamInt(st, 3);
      param.AbstFrac = ParamInt(st, 4);
      param.DetailFrac = ParamInt(st, 5);
      param.TblAbstFocus = ParamTable(st, 0);
      param.TblAbstEdge = ParamTable(st, 1);
      param.TblAbstApply = ParamTable(st, 2);
      param.TblRealFocus = ParamTable(st, 3);
      param.TblRealEdge = ParamTable(st, 4);
      param.TblEdgeWight = ParamTable(st, 5);
      param.TblEdgeContrast = ParamTable(st, 6);
      new VpBlot().Exe(param);
    }

    void Filter(VpProcManager.VpProcSt st)
    {
      VpBlurParam param = new VpBlurParam();
      param.Common = Common;
      param.Channel = ParamInt(st, 0);
      param.BlurL = ParamInt(st, 1);
      param.BlurH = ParamInt(st, 2);
      param.Soft = ParamInt(st, 3);
      param.SoftMinW = ParamInt(st, 4);
      param.SlickLoop = ParamInt(st, 5);
      param.SlickSkip = ParamInt(st, 6);
      param.SlickDir = ParamInt(st, 7);
      param.SlickLen = ParamInt(st, 8);
      param.SlickMinLen = ParamInt(st, 9);
      param.SlickCapa = ParamInt(st, 10);
      param.Spot = ParamInt(st, 11);
      param.TblWight = ParamTable(st, 0);
      param.TblBlurLH = ParamTable(st, 1);
      param.TblBlurRgbL = ParamTable(st, 2);
      param.TblBlurRgbH = ParamTable(st, 3);
      param.TblSoftCapa = ParamTable(st, 4);
      param.TblSlickLen = ParamTable(st, 5);
      param.TblSlickCapa = ParamTable(st, 6);
      param.TblSpot = ParamTable(st, 7);
      new VpBlur().Exe(param);
    }

    // Brush loads "<name><number>.brs" for the Wipe or Trace that follows it; with an override
    // the slot's "<override><number>.brs" is loaded in its place
    void Brush(VpProcManager.VpProcSt st)
    {
      VpStrokeBrushParam param = new VpStrokeBrushParam();
      param.Common = Common;
      int number = ParamInt(st, 1);
      if (OverrideName != null)
      {
        // With an override of "Slot3_OR" and number 2, the file is "Slot3_OR2".
        param.Name = string.Format("{0}{1}", OverrideName, number);
      }
      else
      {
        // Integer 0 is one-based with a floor: with 3 and number 2, the name is NameBrush[2]
        // followed by "2"; values 0 and 1 both pick NameBrush[0].
        param.Name = string.Format("{0}{1}", Setting.ProcOnDevelop.NameBrush[Math.Max(0, ParamInt(st, 0) - 1)], number);
      }
      param.DoAntiAlias = ParamInt(st, 2);
      param.MaskingMode = ParamInt(st, 3);
      param.ContrastMode = ParamInt(st, 4);
      param.Scale = ParamInt(st, 5);
      param.ScalePower = ParamInt(st, 6);
      param.MinLength = ParamInt(st, 7);
      param.Wight = ParamInt(st, 8);
      param.TexPow = ParamInt(st, 9);
      param.WaveAmp = ParamInt(st, 10);
      param.WaveFrq = ParamInt(st, 11);
      param.MinF = ParamInt(st, 12);
      param.MaxF = ParamInt(st, 13);
      param.MinL = ParamInt(st, 14);
      param.MaxL = ParamInt(st, 15);
      param.RandRGB = ParamInt(st, 16);
      param.RandH = ParamInt(st, 17);
      param.RandC = ParamInt(st, 18);
      param.RandLU = ParamInt(st, 19);
      param.RandLD = ParamInt(st, 20);
      param.AddH = ParamInt(st, 21);
      param.AddL = ParamInt(st, 22);
      param.AddC = ParamInt(st, 23);
      param.EscWight = ParamInt(st, 24);
      param.EscTexture = ParamInt(st, 25);
      param.TblContrast = ParamTable(st, 0);
      param.TblTexture = ParamTable(st, 1);
      // A negative setup result turns off every following Wipe and Trace until another Brush
      // succeeds.
      IsBrush = (Stroke.SetupBrush(param) >= 0);
    }

    void Wipe(VpProcManager.VpProcSt st)
    {
      if (IsBrush == false)
      {
        return;
      }
      VpStrokeScanParam param = new VpStrokeScanParam();
      param.Common = Common;
      param.Direction = ParamInt(st, 0);
      param.Probably = ParamInt(st, 1);
      param.StepX = ParamInt(st, 2);
      param.StepY = ParamInt(st, 3);
      param.RandX = ParamInt(st, 4);
      param.RandY = ParamInt(st, 5);
      param.MinSkipProb = ParamInt(st, 6);
      param.MaxSkipProb = ParamInt(st, 7);
      param.NoiseF = ParamInt(st, 8);
      param.DitherDivide = ParamInt(st, 9);
      param.SkipVector = ParamInt(st, 10);
      param.TblMinVariance = ParamTable(st, 0);
      param.TblMaxVariance = ParamTable(st, 1);
      param.TblSkipProb = ParamTable(st, 2);
      param.TblPeripheralProb = ParamTable(st, 3);
      Stroke.Scan(param);
    }

    void Trace(VpProcManager.VpProcSt st)
    {
      if (IsBrush == false)
      {
        return;
      }
      VpStrokeTraceParam param = new VpStrokeTraceParam();
      param.Common = Common;
      param.Mode = ParamInt(st, 0);
      param.Step = ParamInt(st, 1);
      param.Smooth = ParamInt(st, 2);
      param.Diff = ParamInt(st, 3);
      param.ContrastRGB = ParamInt(st, 4);
      param.ContrastS = ParamInt(st, 5);
      param.ContrastL = ParamInt(st, 6);
      param.TblStep = ParamTable(st, 0);
      param.TblLength = ParamTable(st, 1);
      param.TblEdge = ParamTable(st, 2);
      param.TblContrastRgb = ParamTable(st, 3);
      param.TblContrastHsl = ParamTable(st, 4);
      Stroke.Trace(param);
    }

    // Detail draws with "<name>.mat" of its index (0 "nop" draws without one); with an override
    // the slot's "<override>.mat" is used when the slot has one
    void DetailTouch(VpProcManager.VpProcSt st)
    {
      VpDetailParam param = new VpDetailParam();
      param.Common = Common;
      if (OverrideName != null)
      {
        param.Name = OverrideName;
        // The name stays the override even when its file is not found; index 0 then draws without
        // a pattern.
        param.Index = Setting.FileData.LoadCache(string.Format("{0}.mat", OverrideName)) ? 1 : 0;
      }
      else
      {
        // The integer value is used directly as the index into NameDetail.
        param.Index = ParamInt(st, 0);
        param.Name = Setting.ProcOnDevelop.NameDetail[param.Index];
      }
      param.ContrastMode = ParamInt(st, 1);
      param.FractalDim = ParamInt(st, 2);
      param.FractalPower = ParamInt(st, 3);
      param.TblLevel = ParamTable(st, 0);
      param.TblBrush = ParamTable(st, 1);
      param.TblEdge = ParamTable(st, 2);
      param.TblEdgeFocus = ParamTable(st, 3);
      param.TblDist = ParamTable(st, 4);
      param.TblDistFocus = ParamTable(st, 5);
      param.TblContrast = ParamTable(st, 6);
      Detail.Exe(param);
    }
  }
}
