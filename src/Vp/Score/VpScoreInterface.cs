using System;

namespace BRANENO.Vp.Score
{
    public class VpScoreInterface
    {
        #region PUBLIC PROPERTIES

        public OrFunc Op;

        // Vp Code ID
        public int CodeProc;
        public int CodeProp;

        // Vp Index ID
        public int IndexBaseProc;     // Base Proc ID
        public int IndexBaseProp;     // Base Prop ID

        // Volume
        public int Volume;

        // Score is signed value
        public bool IsSigned;

        // Score is modified
        public bool IsModified;

        #endregion

        #region INNER PROPERTIES

        // Related Table
        public Lib.Table.CoreTable Table;

        // Related Layer
        public Lib.Bitmap.CoreBitmapLayer Layer;

        // Bitmap
        public OrBitmap BitmapType;
        public string PropertyBitmapFilename;
        public string PropertyBitmapBaseFilename;

        #endregion

        #region INNER PROPERTIES (BOUND)

        // Bound
        public Lib.Geometric.CoreRect Bound;

        #endregion

        public VpScoreInterface()
        {
            Op = OrFunc.Get;

            CodeProc = 0;
            CodeProp = 0;

            IndexBaseProc = 0;
            IndexBaseProp = 0;

            Volume = 0;

            IsSigned = IsModified = false;

            Table = new Lib.Table.CoreTable();

            Layer = null;
            Bound = null;
        }
    }
}
