using BRANENO.Lib.Model;
using BRANENO.Lib.Table;
using BRANENO.Lib.Analysis;

using BRANENO.Vp.Base;

namespace BRANENO.Vp.Stroke
{
    /// <summary>
    /// Brush
    /// </summary>
    public class VpStrokeBrushParam
    {
        /// <summary>基本情報</summary>
        public VpCommonParam Common;

        /// <summary>ブラシの名称</summary>
        public string Name;

        /// <summary> 0:完全なバイナリ,1:アンチエイリアス効果 </summary>
        public int DoAntiAlias;

        /// <summary> 0:通常,1:本文モード,2:余白モード </summary>
        public int MaskingMode;

        /// <summary>[0～100％]　ブラシサイズ（文字サイズに対する%</summary>
        public int Scale;

        /// <summary>[10～100％]　ブラシサイズの累乗% -　累乗を使用してサイズをへらす。</summary>
        public int ScalePower;

        /// <summary> ブラシ生成の最小ステップサイズ[1～100] </summary>
        public int MinLength;

        /// <summary> [0～100％] 傾斜 0:斜め-膨張　50:等幅　100:横線-収縮</summary>
        public int Wight;

        /// <summary>[0～100％] 地肌をの影響を受ける度合い</summary>
        public int TexPow;

        /// <summary>[0～100％] ブラシの歪み振幅</summary>
        public int WaveAmp;

        /// <summary>[0～100％] ブラシの歪み周波数</summary>
        public int WaveFrq;

        /// <summary>[0～127 MIDI] 地肌と置き換えるコントラスト最小値（明るいところ）</summary>
        public int MinF;

        /// <summary>[0～127 MIDI] 地肌と置き換えるコントラスト最大値（暗いところ）</summary>
        public int MaxF;

        /// <summary>[0～127 MIDI]本文が一定以上にしかブラシが乗らないように透明化する明度最低値</summary>
        public int MinL;

        /// <summary>[0～127 MIDI]本文が一定以下にしかブラシが乗らないように透明化する明度最大値</summary>
        public int MaxL;

        /// <summary>[0～4] コントラスト抽出の方法</summary>
        public int ContrastMode;

        /// <summary>[0～100%] RGB分散度-ブラシの色合いにＲＧＢ全体で０～１００％の振り幅でランダム性を持たせる</summary>
        public int RandRGB;

        /// <summary>[0～100%] 色相の分散度: ブラシの色合いに色ＨＳＬのＨの独自で0～１００％の振り幅でランダム性を持たせる</summary>
        public int RandH;

        /// <summary>[0～100%] 彩度の分散度: ブラシの色合いに色ＨＳＬのＳの独自で0～１００％の振り幅でランダム性を持たせる</summary>
        public int RandC;

        /// <summary>[0～100%] 明度L全面の分散度: ブラシの色合いに色ＨＳＬのＬの独自で0～１００％の振り幅でランダム性を持たせる</summary>
        public int RandLU;

        /// <summary>[0～100%] 明度L中心部の分散度: ブラシの色合いに色ＨＳＬのＬの独自で0～１００％の振り幅でランダム性を持たせる</summary>
        public int RandLD;

        /// <summary>[±127]　色相の加減増分: ブラシの色合いに色ＨＳＬのＬの独自で彩度+-１２７でランダム性を持たせる</summary>
        public int AddH;

        /// <summary>[±127]　明度の加減増分: ブラシの色合いに色ＨＳＬのＬの独自で明度+-１２７でランダム性を持たせる</summary>
        public int AddL;

        /// <summary>[±127]　彩度の加減増分: ブラシの色合いに色ＨＳＬのＳの独自で彩度+-１２７でランダム性を持たせる</summary>
        public int AddC;

        /// <summary>[0～100%] 白ブラシをλ波長の単色シフトする</summary>
        public int EscWight;

        /// <summary>[0～100%] 白線を高輝度にして、線の混合で黒くする0:前を黒に上書き 100:前の後ろに引く</summary>
        public int EscTexture;

        /// <summary>[0～64] 白線 x64の配列分配</summary>
        public CoreTable TblContrast;

        /// <summary>[0～64 dot] ブラシ形状 x64の配列のブラシ形状分配</summary>
        public CoreTable TblTexture;
    }
}
