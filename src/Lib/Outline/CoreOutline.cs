/*
 * Holds one outline as three growable arrays (geometry records, integer elements and points), each
 * paired with a count of valid entries, together with drawing parameters: alpha, map values,
 * fractal values and hue, saturation and lightness tables. The constructor sets capacity 16 for
 * each array. Copy makes this instance match another one in place.
 */
using System;

using BRANENO.Lib.Geometric;
using BRANENO.Lib.Table;

namespace BRANENO.Lib.Outline
{
    /*****************************************************************
     * ベースアウトライン
     *****************************************************************/
    public class CoreOutline
    {
        public const int MAX_OUTLINE_GEO = 1000;                      // アウトライン配列の最大数
        public const int MAX_OUTLINE_ELEMENTS = 10000;
        public const int MAX_OUTLINE_POINTS = 50000;

        public const int BASE_OUTLINE = 1600;

        /* アウトラインの定義 */
        public bool IsBezier;                                   // timu_sen()呼び出し時に代用する線をBezier曲線とするならtrue

        /// <summary>
        /// These counts, not the array lengths, mark the valid data, because the arrays can be
        /// longer than the counts.
        /// </summary>
        public int NumberOfGeo;                                   // 有効な幾何情報数
        public int NumberOfElement;                               // 有効な要素数
        public int NumberOfPoint;                                 // 有効な点数

        /* 文字生成時に使われる変数 */
        public int Alpha;                                       // commandAlpha()で0-100で指定した透明度に255/100を乗算した値、0-255
        public double MapTh, MapSx, MapSy, MapMx, MapMy;      // マップパラメータ
        public double FractalP, FractalD;                     // フラクタルパラメータ
        public CoreTable TblColorH;                             // 色色相テーブル
        public CoreTable TblColorS;                             // 色彩度テーブル
        public CoreTable TblColorL;                             // 色明度テーブル

        public OutlineGeoSt[] Geo;
        public int[] Element;
        public CorePointSt[] Point;

        public CoreOutline()
        {
            IsBezier = true;
            NumberOfGeo = NumberOfElement = NumberOfPoint = 0;
            Alpha = 255;
            // The two scales start at 1 and the other map values at 0. The fractal values keep
            // their default of 0.
            MapSx = MapSy = 1.0; MapTh = MapMx = MapMy = 0.0;
            // The arrays start with room for 16 entries, and Copy enlarges them when needed.
            Geo = new OutlineGeoSt[16];
            Element = new int[16];
            Point = new CorePointSt[16];
            TblColorH = new CoreTable();
            TblColorS = new CoreTable();
            TblColorL = new CoreTable();
        }

        //**************************************************************
        // オブジェクトのコピー
        //**************************************************************
        public void Copy(CoreOutline obj)
        {
            // ジオメトリのコピー
            NumberOfGeo = obj.NumberOfGeo;
            // The array grows to exactly the count only when it is too small, and it never
            // shrinks. For example, with capacity 16, a source with 20 records gives a length of
            // 20. A source with 5 leaves the length at 16, and slots 5 to 15 keep their old
            // contents.
            if (NumberOfGeo > Geo.Length)
                Array.Resize(ref Geo, NumberOfGeo);
            for (int i = 0; i < NumberOfGeo; i++)
            {
                // Slots from construction or Resize are null, so a record is created here. Each
                // record is filled through its own Copy, so this outline does not share the
                // source's Geo objects.
                if (Geo[i] == null) Geo[i] = new OutlineGeoSt();
                Geo[i].Copy(obj.Geo[i]);
            }
            // 要素のコピー
            NumberOfElement = obj.NumberOfElement;
            if (NumberOfElement > Element.Length)
                Array.Resize(ref Element, NumberOfElement);
            // This copies exactly the count, so the source array must hold at least that many
            // entries.
            Array.Copy(obj.Element, Element, NumberOfElement);
            // 点列のコピー
            NumberOfPoint = obj.NumberOfPoint;
            if (NumberOfPoint > Point.Length)
                Array.Resize(ref Point, NumberOfPoint);
            Array.Copy(obj.Point, Point, NumberOfPoint);

            IsBezier = obj.IsBezier;
            Alpha = obj.Alpha;
            MapTh = obj.MapTh; MapSx = obj.MapSx; MapSy = obj.MapSy; MapMx = obj.MapMx; MapMy = obj.MapMy;
            FractalP = obj.FractalP; FractalD = obj.FractalD;
            // The tables are filled in place, so the existing table objects are kept.
            TblColorH.Copy(obj.TblColorH);
            TblColorS.Copy(obj.TblColorS);
            TblColorL.Copy(obj.TblColorL);
        }

    }   // CoreOutline
}   // BRANENO.Lib.Outline
