using System.Windows;

using BRANENO.Lib.Analysis;
using BRANENO.Lib.Model;
using BRANENO.Lib.Table;

using BRANENO.Vp.Base;


namespace BRANENO.Vp.Stroke
{
    /// <summary>
    /// トレース変数のバリエーション
    /// </summary>
    public class VpStrokeTraceParam
    {
        /// <summary>基本情報</summary>
        public VpCommonParam Common;

        /// <summary>[0～4] トレースモード</summary>
        public int Mode;

        /// <summary>[1～100%] トレースの解析分解能: 値が小さければ分解能は高いが、ノイズの混入が見られる</summary>
        public int Step;

        /// <summary>[0～100%] トレースのスムーズ単位: 値が大きければ、分解能を落としてスムーズになる</summary>
        public int Smooth;

        /// <summary>[0～100%] スキャンの間隔をトレースラインからとります</summary>
        public int Diff;

        /// <summary>[0～100%] RGBS/RBGHL抽出の際の分解良さを決める</summary>
        public int ContrastRGB;

        /// <summary>[0～100%] HSL抽出の際の分解良さを決める</summary>
        public int ContrastS;

        /// <summary>[0～100%] HSL抽出の際の分解良さを決める</summary>
        public int ContrastL;

        /// <summary>[0～100 dot] トレース経路の制御ポイント</summary>
        public CoreTable TblStep;

        /// <summary>[0～100 距離] 経路の分配</summary>
        public CoreTable TblLength;

        /// <summary>[0～127 MIDI] 経路へのスキャンラインの分配（経路に対して垂直方向のスキャンラインのポイント数）</summary>
        public CoreTable TblEdge;

        /// <summary>[0～100 距離] 経路の分割点（分割されたトレース経路が検出された時の値）の配置</summary>
        public CoreTable TblContrastRgb;

        /// <summary>[0～100 距離] 経路の分割点（分割されたトレース経路が検出された時の値）の配置</summary>
        public CoreTable TblContrastHsl;
    }
}
