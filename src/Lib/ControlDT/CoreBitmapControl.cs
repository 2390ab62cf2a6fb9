using System;
using System.Windows.Forms;


namespace BRANENO.Lib.ControlDT
{
	/**
		@brief	PictureBox に画像を表示するクラスです。
	*/
	public static class CoreBitmapControl
	{
		/**
			@brief		PictureBox に画像を設定して再描画します。
			@return		なし。
			@param[in]	picture		表示に使用する PictureBox。
			@param[in]	bitmap		表示する画像(null なら消去)。
		*/
		public static void SetBitmap( PictureBox picture, System.Drawing.Bitmap bitmap )
		{
			picture.Image = bitmap;
			picture.Invalidate();
		}
	}
}
