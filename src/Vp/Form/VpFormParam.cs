/*
 * Parameters of VpForm: the strength of each grid deformation, the focus curve applied to the
 * abstract, and the focus curve of the relaxation.
 */
using BRANENO.Vp.Base;
using BRANENO.Lib.Table;

namespace BRANENO.Vp.Form
{
    public class VpFormParam
    {
        public VpCommonParam Common;
        public int ZoomRect;
        public int ZoomPoint;
        public int Aspect;
        public int Shear;
        public int Cardioid;
        public int Zigzag;
        public int Skelton;
        public int Rift;
        public int Relax;
        public CoreTable TblFocus;
        public CoreTable TblRelax;
    }
}
