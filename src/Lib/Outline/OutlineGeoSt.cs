namespace BRANENO.Lib.Outline {
	/// <summary>
	/// 輪郭の外枠の情報
	/// </summary>
	public class OutlineGeoSt {
		/// <summary>
		/// ID
		/// </summary>
		public string Id;
		/// <summary>
		/// Elementの数
		/// </summary>
		public int NumberOfElement;
		/// <summary>
		/// Element内の頂点数
		/// </summary>
		public int PointOfElement;
		/// <summary>
		/// 塗りつぶし色
		/// </summary>
		public BRANENO.Lib.Color.CoreColorSt ColorFill;
		/// <summary>
		/// 線色
		/// </summary>
		public BRANENO.Lib.Color.CoreColorSt ColorStroke;
		/// <summary>
		/// 線幅
		/// </summary>
		public int WidthStroke;
		/// <summary>
		/// コピー
		/// </summary>
		/// <param name="obj"></param>
		public void Copy( OutlineGeoSt obj ) {
			this.Id = string.Copy( obj.Id );
			this.NumberOfElement = obj.NumberOfElement;
			this.PointOfElement = obj.PointOfElement;
			this.ColorFill = obj.ColorFill;
			this.ColorStroke = obj.ColorStroke;
			this.WidthStroke = obj.WidthStroke;
		}
	}
}
