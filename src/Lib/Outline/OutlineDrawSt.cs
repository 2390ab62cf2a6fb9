namespace BRANENO.Lib.Outline {
	/// <summary>
	/// 輪郭の描画パラメータ
	/// </summary>
	public class OutlineDrawSt {
		/// <summary>
		/// ポリゴン
		/// </summary>
		public Polygon.CorePolygonParam PolygonParam;
		/// <summary>
		/// 解像度
		/// </summary>
		public double Resolution;
		/// <summary>
		/// Y軸反転
		/// </summary>
		public bool IsRvsY;
		/// <summary>
		/// リピート数
		/// </summary>
		public int Repeat;
		/// <summary>
		/// リピート率
		/// </summary>
		public double RepeatR;
		/// <summary>
		/// リピート縮小率
		/// </summary>
		public double RepeatS;
		public OutlineDrawSt() {
			PolygonParam = new Polygon.CorePolygonParam();
		}
	}
}
