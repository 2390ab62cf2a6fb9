/*
 * Holds the scan settings for one stroke pass as a plain record of public fields with no behaviour
 * of its own. The bracketed ranges in its comments are documentation only, since nothing here
 * checks or clamps a value.
 */
using System.Windows;

using BRANENO.Lib.Analysis;
using BRANENO.Lib.Model;
using BRANENO.Lib.Table;

using BRANENO.Vp.Base;


namespace BRANENO.Vp.Stroke
{
    /// <summary>
    /// 走査変数の変動
    /// </summary>
    public class VpStrokeScanParam
    {
        /// <summary>基本情報</summary>
        public VpCommonParam Common;

        /// <summary>[0～2] 0:横方向走査　1:縦方向走査</summary>
        public int Direction;

        /// <summary>[0～100%] ブラシ走査で間引く確率</summary>
        public int Probably;

        /// <summary>[0～4] 走査ピッチ: 走査する間隔の小さい順に 0～4</summary>
        public int StepX;

        /// <summary>
        /// Sits beside StepX with no range of its own, and nothing in this record ties the two
        /// values together.
        /// </summary>
        public int StepY;

        /// <summary>[0～4] 位置のランダム: 1～4段階、1:0の数の少ないランダム 4:0の数の多いランダム</summary>
        public int RandX;

        /// <summary>
        /// Paired with RandX by position only, with no check between them.
        /// </summary>
        public int RandY;

        /// <summary>[0～100%]　ブラシの消臭確率の最小値: ブラシ走査の最幼の時の間引く確率</summary>
        public int MinSkipProb;

        /// <summary>
        /// No rule here keeps MinSkipProb at or below this value.
        /// </summary>
        public int MaxSkipProb;

        /// <summary>
        /// No range is documented or enforced for this field.
        /// </summary>
        public int NoiseF;

        /// <summary>[1～128] ブロック走査する時の分類数</summary>
        public int DitherDivide;

        /// <summary>[±1] 重複するブラシ配置の走査ベクトル</summary>
        public int SkipVector;

        /// <summary>[0～127 MIDI] ブラシ簿分配の上限値を、スキャンパスの長さによって加減し最適に近づける分布。</summary>
        public CoreTable TblMaxVariance;

        /// <summary>[0～127 MIDI] ブラシ簿分配の下限値を、スキャンパスの長さによって加減し最適に近づける分布。</summary>
        public CoreTable TblMinVariance;

        /// <summary>[0～100％] 間引く確率を配分: スキャンパスの長さによって、間引く確率の＋－する</summary>
        public CoreTable TblSkipProb;

        /// <summary>[+-128] 描線先端への分配</summary>
        public CoreTable TblPeripheralProb;
    }


}
