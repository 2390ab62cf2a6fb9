using System;
using System.Drawing;
using System.Drawing.Drawing2D;


namespace BRANENO.Lib.ControlDT
{
	/**
		@brief	サムネイル画像を作成するクラスです。
	*/
	public static class CoreThumbnail
	{
		/**	@brief	サムネイル内の画像の位置です。	*/
		public enum PosType
		{
			Center,		/**< @brief	中央	*/
		}


		/**
			@brief		サムネイル画像を作成します。
			@return		サムネイル画像。
			@param[in]	source		元の画像。
			@param[in]	width		サムネイルの幅。
			@param[in]	height		サムネイルの高さ。
			@param[in]	margin		周囲の余白(ピクセル)。
			@param[in]	isEnlarge	元より大きく拡大するかのフラグ。
			@param[in]	pos			画像の位置。
			@param[in]	isTrim		枠いっぱいに拡大してはみ出しを切り取るかのフラグ(false なら全体を収める)。
		*/
		public static Image CreateThumbnail( System.Drawing.Bitmap source, int width, int height, int margin, bool isEnlarge, PosType pos, bool isTrim )
		{
			System.Drawing.Bitmap thumbnail = new System.Drawing.Bitmap( width, height );
			int areaX = Math.Max( 1, width - margin * 2 );
			int areaY = Math.Max( 1, height - margin * 2 );

			double scaleX = (double)areaX / source.Width;
			double scaleY = (double)areaY / source.Height;
			double scale = isTrim ? Math.Max( scaleX, scaleY ) : Math.Min( scaleX, scaleY );
			if(!isEnlarge && scale > 1.0) scale = 1.0;

			int sx = (int)(source.Width * scale + 0.5);
			int sy = (int)(source.Height * scale + 0.5);
			int x = margin;
			int y = margin;
			if(pos == PosType.Center)
			{
				x += (areaX - sx) / 2;
				y += (areaY - sy) / 2;
			}

			Graphics g = Graphics.FromImage( thumbnail );
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.SetClip( new Rectangle( margin, margin, areaX, areaY ) );
			g.DrawImage( source, new Rectangle( x, y, sx, sy ) );
			g.Dispose();
			return thumbnail;
		}


		/**
			@brief		画像の中央に別の画像を重ねて描きます。
			@return		なし。
			@param[in]	bitmap		描き込まれる画像。
			@param[in]	overlay		重ねる画像。
			@param[in]	scale		重ねる画像の大きさ(%)。
		*/
		public static void OverwriteBitmap( System.Drawing.Bitmap bitmap, System.Drawing.Bitmap overlay, int scale )
		{
			int sx = overlay.Width * scale / 100;
			int sy = overlay.Height * scale / 100;

			Graphics g = Graphics.FromImage( bitmap );
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.DrawImage( overlay, new Rectangle( (bitmap.Width - sx) / 2, (bitmap.Height - sy) / 2, sx, sy ) );
			g.Dispose();
		}
	}
}
