using BRANENO.Vp.Base;
using BRANENO.Lib.Table.ListExtension;

using BRANENO.Lib.Table;
using BRANENO.Lib;

namespace BRANENO.Vp.Plane
{
    public class VpPlaneDecodeParam
    {
        /* flag */
        public VpCommonParam Common;

        /*nilai batas bit */
        /*      fokus total */
        /*              interpolasi lapisan diproses dengan nilai bit */
        public int LayerBit;

        /* interval fokus */
        public int MinFocus;
        public int MaxFocus;

        /* Tulis ke kode gambar (pemrosesan bayangan tanpa titik putih) */
        public int WriteToCode;

        /* daya membayangi/berat sebelah */
        public int ShadowWight;

        /* Berapa banyak titik bayangan yang tersebar di bawah piksel yang ditulis? */
        public int ShadowDist;

        /* nilai rata-rata difusi bayangan/cocok dengan kondisi empuk, nilai minimum = fokus piksel minimum */
        public int ShadowDiffuse;

        /* tabel */
        public CoreTable TblWightFocus;

        //-----------------
        public VpPlaneDecodeParam()
        {
        }
    }
}
