/*
 * Holds the settings VpBlot.Exe reads: shared common parameters with the canvas and Abstract
 * bitmaps, loop and length counts, noise frequencies given as percentages, and byte lookup tables
 * indexed by pixel layer values.
 */
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Base;

namespace BRANENO.Vp.Blot
{
    public class VpBlotParam
    {
        public VpCommonParam Common;

        public int NumberOfLoops;
        public int AbstLength;
        public int DetailLength;
        public int Refresh;

        public int AbstFrac;
        public int DetailFrac;

        public BRANENO.Lib.Table.CoreTable TblAbstFocus;
        public BRANENO.Lib.Table.CoreTable TblAbstEdge;
        public BRANENO.Lib.Table.CoreTable TblAbstApply;
        public BRANENO.Lib.Table.CoreTable TblRealFocus;
        public BRANENO.Lib.Table.CoreTable TblRealEdge;

        public BRANENO.Lib.Table.CoreTable TblEdgeWight;
        public BRANENO.Lib.Table.CoreTable TblEdgeContrast;
    }
}
