using TableS = BRANENO.Lib.Table.CoreTable;
using BmpS = BRANENO.Lib.Bitmap.CoreBitmapLayer;

namespace BRANENO.Lib.Palette
{
	/// <summary>
	/// パレットパラメータ
	/// </summary>
	public class CorePaletteParam
	{
		/// <summary>
		/// ビットマップ
		/// </summary>
		public BmpS Bitmap;
		/// <summary>
		/// 色数
		/// </summary>
		public int NumberOfColor;
		/// <summary>
		/// Rレイヤ
		/// </summary>
		public int LayerR;
		/// <summary>
		/// Gレイヤ
		/// </summary>
		public int LayerG;
		/// <summary>
		/// Bレイヤ
		/// </summary>
		public int LayerB;
		/// <summary>
		/// コードレイヤ
		/// </summary>
		public int LayerCode;
		/// <summary>
		/// フォーカスレイヤ
		/// </summary>
		public int LayerFocus;
		/// <summary>
		/// ステップ
		/// </summary>
		public int Step;
		/// <summary>
		/// 最小距離
		/// </summary>
		public int MinDist;
		/// <summary>
		/// 反復回数
		/// </summary>
		public int Loops;
		/// <summary>
		/// 併合率
		/// </summary>
		public int Merge;
		/// <summary>
		/// 微小回数
		/// </summary>
		public int Reso;
		/// <summary>
		/// 定型パレット使用フラグ
		/// </summary>
		public bool UseConstPalette;
		/// <summary>
		/// スポットサイズ最小
		/// </summary>
		public int SpotSizeMin;
		/// <summary>
		/// スポットサイズ最大
		/// </summary>
		public int SpotSizeMax;
		/// <summary>
		/// スポットサイズテーブル
		/// </summary>
		public TableS TblSpotSize;
	}
}
