using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;


namespace BRANENO.Lib.ControlDT
{
	/**
		@brief	処理中を示す回転するリングのクラスです。
	*/
	public class CoreProgressRing
	{
		private PictureBox	PictureRing;		/**< @brief	リングを描く PictureBox		*/
		private Label		LabelRing;			/**< @brief	リングの下のメッセージ		*/
		private Timer		TimerRing;			/**< @brief	回転用のタイマー			*/
		private int			WidthRing;			/**< @brief	リングの線の太さ			*/
		private int			Angle;				/**< @brief	回転角(度)					*/

		const int			StepAngle = 30;		/**< @brief	1 回の回転角(度)			*/
		const int			SweepAngle = 90;	/**< @brief	回転する弧の角度(度)		*/


		/**
			@brief		コンストラクタです。
			@param[in]	ring		リングを描く PictureBox。
			@param[in]	parent		リングを表示する親のコントロール。
			@param[in]	label		リングの下のメッセージ。
			@param[in]	width		リングの線の太さ。
			@param[in]	interval	回転の間隔(ミリ秒)。
		*/
		public CoreProgressRing( PictureBox ring, PictureBox parent, Label label, int width, int interval )
		{
			PictureRing = ring;
			LabelRing = label;
			WidthRing = width;
			Angle = 0;
			TimerRing = new Timer();
			TimerRing.Interval = interval;
			TimerRing.Tick += new EventHandler( TimerRing_Tick );
			SetParent( parent );
		}


		/**
			@brief		回転を始めて表示します。
			@return		なし。
		*/
		public void Start()
		{
			Draw();
			PictureRing.Visible = true;
			LabelRing.Visible = true;
			PictureRing.BringToFront();
			LabelRing.BringToFront();
			TimerRing.Start();
		}


		/**
			@brief		回転を止めて隠します。
			@return		なし。
		*/
		public void Stop()
		{
			TimerRing.Stop();
			PictureRing.Visible = false;
			LabelRing.Visible = false;
		}


		/**
			@brief		リングとメッセージを別の親の中央に移します。
			@return		なし。
			@param[in]	parent		新しい親のコントロール。
		*/
		public void SetParent( Control parent )
		{
			PictureRing.Parent = parent;
			LabelRing.Parent = parent;

			int x = (parent.Width - PictureRing.Width) / 2;
			int y = (parent.Height - (PictureRing.Height + LabelRing.Height)) / 2;
			PictureRing.Bounds = new Rectangle( x, y, PictureRing.Width, PictureRing.Height );
			LabelRing.Bounds = new Rectangle( 0, PictureRing.Bounds.Bottom, parent.Width, LabelRing.Height );
		}


		/**
			@brief		タイマーごとにリングを回します。
			@return		なし。
		*/
		private void TimerRing_Tick( object sender, EventArgs e )
		{
			Angle = (Angle + StepAngle) % 360;
			Draw();
		}


		/**
			@brief		リングを描きます。
			@return		なし。
		*/
		private void Draw()
		{
			int sx = PictureRing.Width;
			int sy = PictureRing.Height;
			if(sx <= WidthRing * 2 || sy <= WidthRing * 2) return;

			System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap( sx, sy );
			Graphics g = Graphics.FromImage( bitmap );
			g.SmoothingMode = SmoothingMode.AntiAlias;

			int size = Math.Min( sx, sy ) - WidthRing * 2;
			Rectangle rect = new Rectangle( (sx - size) / 2, (sy - size) / 2, size, size );
			Pen pen = new Pen( System.Drawing.Color.LightGray, WidthRing );
			g.DrawEllipse( pen, rect );
			pen.Dispose();
			pen = new Pen( System.Drawing.Color.SteelBlue, WidthRing );
			g.DrawArc( pen, rect, Angle, SweepAngle );
			pen.Dispose();
			g.Dispose();

			Image old = PictureRing.Image;
			PictureRing.Image = bitmap;
			if(old != null) old.Dispose();
		}
	}
}
