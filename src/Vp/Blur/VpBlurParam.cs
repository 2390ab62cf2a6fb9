/*
 * Holds the settings for one blur pass as public fields: a shared VpCommonParam, integer settings
 * for the channel, blur, soft, slick and spot steps, and eight CoreTable lookup tables. It has no
 * behaviour of its own, so callers fill and read the fields directly.
 */
using BRANENO.Lib.Base;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Color;
using BRANENO.Vp.Base;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Pixel;
using BRANENO.Lib.Table;
using BRANENO.Lib.File;
using BRANENO.Lib.MathEx;

namespace BRANENO.Vp.Blur
{
    public class VpBlurParam
    {
        public VpCommonParam Common;
        public int Channel;
        public int BlurL;
        public int BlurH;
        public int Soft;
        public int SoftMinW;
        public int SlickLoop;
        public int SlickSkip;
        public int SlickDir;
        public int SlickLen;
        public int SlickMinLen;
        public int SlickCapa;
        public int Spot;

        public CoreTable TblWight;
        public CoreTable TblBlurLH;
        public CoreTable TblBlurRgbL;
        public CoreTable TblBlurRgbH;
        public CoreTable TblSoftCapa;
        public CoreTable TblSlickLen;
        public CoreTable TblSlickCapa;
        public CoreTable TblSpot;
    }
}
