using System;
using BRANENO.Lib;
using BRANENO.Vp.Base;
using BRANENO.Lib.Color;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Table;
using BRANENO.Lib.Count;
using BRANENO.Lib.Dab;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Abstract;
using BRANENO.Lib.Sort;
using BRANENO.Lib.Sample;
using BRANENO.Lib.IO;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Enum;
using BRANENO.Lib.Random;
using BRANENO.Lib.String;

namespace BRANENO.Vp.Detail
{
    /// <summary>
    /// 細密描写のパラメータを格納
    /// </summary>
    public class VpDetailParam
    {
        /// <summary>
        /// 処理中に必要な情報
        /// </summary>
        public VpCommonParam Common;

        public string Name;

        public int Index;

        /// <summary>
        /// 重ね合わせモード
        /// </summary>
        public int ContrastMode;

        /// <summary>
        /// ディテール用のフラクタルノイズの分布
        /// </summary>
        public int FractalDim;

        /// <summary>
        /// ディテール用のフラクタルノイズの強さ
        /// </summary>
        public int FractalPower;

        /// <summary>
        /// 濃さの基準
        /// </summary>
        public CoreTable TblLevel;

        /// <summary>
        /// 筆置き用トーンカーブ
        /// </summary>
        public CoreTable TblBrush;

        /// <summary>
        /// エッジ抽出(遠景部)
        /// </summary>
        public CoreTable TblEdge;

        /// <summary>
        /// エッジ抽出(ディテール部)
        /// </summary>
        public CoreTable TblEdgeFocus;

        /// <summary>
        /// 距離感の指定(遠景部)
        /// </summary>
        public CoreTable TblDist;

        /// <summary>
        /// 距離感の指定(ディテール部)
        /// </summary>
        public CoreTable TblDistFocus;

        /// <summary>
        /// 重ね合わせ調整
        /// </summary>
        public CoreTable TblContrast;
    }
}
