/*
 * Defines the parameter set for a colour pass and a VpColor class that holds only fields. The
 * parameter class carries a shared VpCommonParam, a name, integer settings for map weights, hue
 * shift and foreground handling, and CoreTable lookups for R, G, B, S and L channels.
 */
using System;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Base;
using BRANENO.Lib.Color;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Table;
using BRANENO.Lib.Palette;
using BRANENO.Lib.ColorMap;
using BRANENO.Lib.File;
using BRANENO.Lib.MathEx;
using BRANENO.Vp.Base;

namespace BRANENO.Vp.Color
{
    /// <summary>
    /// Plain data holder with public fields and no behaviour. The Fore-prefixed fields form a
    /// second set parallel to the main settings.
    /// </summary>
    public class VpColorParam
    {
        public VpCommonParam Common;

        public String Name;

        public int Master;
        public int WightMap;
        public int WightSkin;
        public int ShiftHue;
        public int TwinTblCx;
        public int TwinTblCy;

        public int ForeHue;
        public int ForeHueWight;
        public int ForeHistgram;
        public int ForeTwinTblCx;
        public int ForeTwinTblCy;

        public CoreTable TblMapR;
        public CoreTable TblMapG;
        public CoreTable TblMapB;
        public CoreTable TblMapS;
        public CoreTable TblMapL;
        public CoreTable TblMapL1;
        public CoreTable TblMapL2;
        public CoreTable TblShiftHue;
        public CoreTable TblEdgeWight;
        public CoreTable TblEdgeContrast;
        public CoreTable TblForeWight;
        public CoreTable TblForeR;
        public CoreTable TblForeG;
        public CoreTable TblForeB;
        public CoreTable TblForeS;
        public CoreTable TblForeL;
        public CoreTable TblForeL1;
        public CoreTable TblForeL2;
    }

    /// <summary>
    /// Holds HCL- and RECT-mode CoreColorXYZ converters, a colour map, a constant palette and one
    /// CoreTable.
    /// </summary>
    public class VpColor
    {
        const int RandomMagic=101;

        CoreColorXYZ ColorHcl = new CoreColorXYZ(CoreColorXYZ.Mode.HCL);
        CoreColorXYZ Color = new CoreColorXYZ(CoreColorXYZ.Mode.RECT);
        CoreColorMap ColorMap = new CoreColorMap();
        CoreConstPalette ConstPalette = new CoreConstPalette();
        CoreTable TblHistL = new CoreTable();
    }
}
