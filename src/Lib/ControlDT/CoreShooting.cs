using System;
using System.Drawing;
using System.Windows.Forms;


namespace BRANENO.Lib.ControlDT
{
	/**
		@brief	PictureBox にシャッターを切る効果を描くクラスです。
	*/
	public class CoreShooting
	{
		private PictureBox	PictureShoot;	/**< @brief	効果を描く PictureBox		*/
		private int			NumberOfStep;	/**< @brief	効果の段数					*/
		private int			Step;			/**< @brief	現在の段					*/


		/**
			@brief		セットアップ処理を行います。
			@return		なし。
			@param[in]	picture		効果を描く PictureBox。
			@param[in]	steps		効果の段数。
		*/
		public void Setup( PictureBox picture, int steps )
		{
			PictureShoot = picture;
			NumberOfStep = steps;
			Step = 0;
		}


		/**
			@brief		現在の段を設定します(別スレッドから呼べます)。
			@return		なし。
			@param[in]	step	段(0 から段数まで)。
		*/
		public void SetStep( int step )
		{
			Step = step;
		}


		/**
			@brief		現在の段の効果を描きます(UI スレッドで呼びます)。
						前半でシャッターが上下から閉じ、後半で開き、最後の段で元の表示に戻ります。
			@return		なし。
		*/
		public void Draw()
		{
			if(PictureShoot == null || NumberOfStep <= 0) return;

			PictureShoot.Refresh();
			if(Step >= NumberOfStep) return;

			int half = NumberOfStep / 2;
			int close = (Step <= half) ? Step : NumberOfStep - Step;
			int sx = PictureShoot.Width;
			int sy = PictureShoot.Height * close / Math.Max( 1, half ) / 2;

			Graphics g = PictureShoot.CreateGraphics();
			g.FillRectangle( Brushes.Black, 0, 0, sx, sy );
			g.FillRectangle( Brushes.Black, 0, PictureShoot.Height - sy, sx, sy );
			g.Dispose();
		}
	}
}
