using BRANENO.Vp.Base;
using BRANENO.Lib.Table.ListExtension;

using BRANENO.Lib.Table;
using BRANENO.Lib;

namespace BRANENO.Vp.Plane
{
    /* piksel encode param */
    public class VpPlaneEncodeParam
    {
        /* bendera pemrosesan */
        public VpCommonParam Common; // parameter bersama

        /* 0... piksel normal */
        /* 1... piksel dengan jarak gelap dan terang */
        public int Target;

        public int Atr;

        /* daerah promosi praproses */
        /*      255... transparan piksel */
        /*      254... pada permukaan, tipe lapisan tebal */
        /*      253... pada permukaan, tipe lapisan tipis */
        /*      252... pada permukaan, siluet lapisan tipis */
        /*      220c0==  permukaan atas */
        /*      320... permukaan bawah, lapisan tipis */
        /*      350... permukaan bawah, tipe lapisan tebal */
        public int Merge;

        /* kedalaman total lapisan (mikron) */
        public int MinFocus;
        public int MaxFocus;

        /* waktu penguatan dan pengurangan sinar (mikrodetik) */
        /* Saya pikir akan lebih baik menyesuaikannya dengan ukuran keadaan seluler */
        public int MinSpaceL;
        public int MinSpaceH;

        /* Konversi skala */
        /*         1-1023   0.1% ~ 102.3% */
        /*         >2000    dinamis */
        public int ScaleL;
        public int ScaleH;

        /* hidup */
        /* Konversi skala / erosi */
        /* Semakin kecil koefisiennya, semakin sempit perubahannya. */
        /* Jika Anda memilih nilai maksimum, itu akan menjadi perubahan mendadak */
        public int ErosionL;
        public int ErosionH;

        /* hidup */
        /* Pelelehan skala */
        /* Berhenti karena penentuan tempat penyusutan/perluasan dan pengecilan dan pelunakan tepi */
        public int MeltPowerL;
        public int MeltPowerH;

        /* hidup */
        /* Melebar*???Supaya saya bisa mencoretkannya sebagai sebuah titik.*/
        public int MeltAngleL;
        public int MeltAngleH;

        /* Anggos pada waktu pencairan --- sambungkan ke berbagai sisi */
        /* Bahkan penyusutan yang besar pun akan memakan waktu yang lama.*/
        public int MeltLock;

        /* mencabut cabang */
        /* Hapus titik penyebab perubahan mendadak */
        public int NoiseA;
        public int NoiseF;

        /* tabel */
        public CoreTable TblMerge;
        public CoreTable TblSpace;
        public CoreTable TblScale;
        public CoreTable TblErosion;
        public CoreTable TblMelt;
        public CoreTable TblNoise;

        //--------------------------------
        public VpPlaneEncodeParam()
        {
        }
    }
}
