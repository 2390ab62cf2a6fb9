/*
 * Three controls draw onto the Image of a WinForms PictureBox and turn mouse input into edits.
 * CoreGuiTable edits a byte lookup table of at least 256 entries through a short list of control
 * points. CoreGuiProb shows a byte array as vertical bars and lets the user drag a bar's height.
 * CoreGuiSelectImage arranges a number of equal tiles in a centred grid and reports which tile is
 * hovered or clicked. Each class needs its Setup call before any Draw or mouse method, because
 * those methods read the PictureBox and arrays that Setup stores.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.BitmapDT;


namespace BRANENO.Lib.ControlDT
{
	/**
		@brief	Core GUI のテーブル制御(画像に埋め込む)のクラスです。
	*/
	public class CoreGuiTable
	{
		/**	@brief	内容が変更されたかのフラグです。	*/
		public bool			IsModified;


		/// <summary>
		/// Caps the control point arrays; AddPoint and the insertion branches check against it so
		/// no index reaches 16.
		/// </summary>
		const int			MaxControlPoint = 16;	/**< @brief	制御点の最大個数。				*/
		/// <summary>
		/// Used both as the distance threshold in pixels or table units and as the number of
		/// subdivision passes in SetupControlPoint.
		/// </summary>
		const int			MinDistancePoint = 4;	/**< @brief	制御点の最小間隔。				*/


		/// <summary>
		/// Control points are kept sorted by x from 0 to 255; the first and last always sit at x 0
		/// and 255.
		/// </summary>
		private int[]		ControlPointX = new int[MaxControlPoint];	/**< @brief	制御点の x 座標(内部値)	*/
		private int[]		ControlPointY = new int[MaxControlPoint];	/**< @brief	制御点の y 座標(内部値)	*/

		/// <summary>
		/// Set in Setup from the PictureBox size and adjusted by CorrectProportion to the image's
		/// proportions; mouse positions are made relative to its x1/y1.
		/// </summary>
		private CoreRect	RectImage = new CoreRect();		/**< @brief	表示矩形(表示値)				*/
		private PictureBox	ControlPicture;					/**< @brief	表示に使用する PictureBox		*/
		private byte[]		Data;							/**< @brief	編集対象のデータ				*/
		private int			NumberOfControlPoint;			/**< @brief	制御点の個数					*/
		/// <summary>
		/// -1 means no point is being edited; Draw, EditMouseDrag and EditMouseUp all check it.
		/// </summary>
		private int			IndexEdit;						/**< @brief	編集中の制御点のインデックス	*/
		private Point		OrgMousePos;					/**< @brief	移動前の位置					*/


		/**
			@brief		セットアップ処理を行います。
			@return		なし。
			@param[in]	picture		表示に使用する PictureBox。
			@param[in]	table		編集対象のデータ(画像に埋め込む)。
		*/
		public void Setup( PictureBox picture, byte[] table )
		{
			// Both Data[0] and Data[255] are read later, so table must hold at least 256 entries.
			ControlPicture = picture;
			Data = table;
			RectImage.Set( 0, 0, ControlPicture.Width, ControlPicture.Height );
			RectImage.CorrectProportion( ControlPicture.Image.Width, ControlPicture.Image.Height, CoreRect.ProportionType.Normal );
			SetupControlPoint();
			IsModified = false;
			Draw( true );
		}


		/**
			@brief		制御点のセットアップ処理を行います。
			@return		なし。
		*/
		private void SetupControlPoint()
		{
			int i, j;

			// Rebuilds the points from Data alone: start with the two ends, then make 4 passes
			// that each split every segment at most once. Starting from 2 points, the counts can
			// grow to 3, 5, 9 and then stop at 16 because of MaxControlPoint.
			IndexEdit = -1;
			NumberOfControlPoint = 2;
			ControlPointX[0] = 0;
			ControlPointY[0] = Data[0];
			ControlPointX[1] = 255;
			ControlPointY[1] = Data[255];

			for(i = 0; i < MinDistancePoint; i++)
			{
				for(j = 0; j < NumberOfControlPoint - 1; j++)
				{
					if(SetupControlPointCore(j) == true)
					{
						// Skips over the point just inserted at j+1, so the next split is tried on
						// the next original segment rather than on the new half.
						j++;
					}
				}
			}
		}


		/**
			@brief		制御点をセットアップ処理を行います。
			@return		制御点を追加したなら true。
			@param[in]	index	最初の制御点のインデックス。
		*/
		private bool SetupControlPointCore( int index )
		{
			// Out-of-range indexes and a full array both fall through to false.
			if(NumberOfControlPoint < MaxControlPoint && index >= 0 && index < NumberOfControlPoint - 1)
			{
				int i;
				int xMax, yMax;
				int x0, y0;
				int x1, y1;
				int y;
				double distance;
				double distanceMax;

				x0 = ControlPointX[index];
				// Segment ends are read from Data, not from ControlPointY, so the split is judged
				// against the current table values.
				y0 = Data[x0];
				x1 = ControlPointX[index + 1];
				y1 = Data[x1];
				if(x1 - x0 > MinDistancePoint)
				{
					// Starting at MinDistancePoint means only a sample farther than 4 from the
					// segment, as reported by DistancePointToLimitedLine, can become a new point.
					// If none is, xMax stays -1 and nothing is added.
					distanceMax = MinDistancePoint;
					xMax = yMax = -1;
					// Only samples from x0+2 through x1-3 are tested, keeping a new point at least
					// 2 away from each end.
					for(i = x0 + 2; i < x1 - 2; i++)
					{
						y = Data[i];
						distance = CoreGeometric.DistancePointToLimitedLine( i, y, x0, y0, x1, y1 );
						if(distance > distanceMax)
						{
							distanceMax = distance;
							xMax = i;
							yMax = y;
						}
					}
					if(xMax >= 0)
					{
						AddPoint( index, xMax, yMax );
						return true;
					}
				}
			}
			return false;
		}


		/**
			@brief		制御点の追加処理を行います。
			@return		なし。
			@param[in]	index	追加する制御点のインデックス。
			@param[in]	x		x 座標。
			@param[in]	y		y 座標。
		*/
		private void AddPoint( int index, int x, int y )
		{
			// Inserts the point right after index by shifting later entries up one slot. Example:
			// with 3 points and index 0, entries 1 and 2 move to 2 and 3 and the new point lands
			// at 1.
			if(NumberOfControlPoint < MaxControlPoint)
			{
				for(int j = NumberOfControlPoint; j > index + 1; j--)
				{
					ControlPointX[j] = ControlPointX[j - 1];
					ControlPointY[j] = ControlPointY[j - 1];
				}
				ControlPointX[index + 1] = x;
				ControlPointY[index + 1] = y;
				NumberOfControlPoint++;
			}
		}


		/**
			@brief		制御点の削除処理を行います。
			@return		なし。
			@param[in]	index	削除する制御点のインデックス。
		*/
		private void DelPoint( int index )
		{
			// The two end points are never removed; removal shifts later entries down and clears
			// the edit index, since the removed slot no longer names the same point.
			if(index > 0 && index < NumberOfControlPoint - 1)
			{
				for(int j = index; j < NumberOfControlPoint - 1; j++)
				{
					ControlPointX[j] = ControlPointX[j + 1];
					ControlPointY[j] = ControlPointY[j + 1];
				}
				NumberOfControlPoint--;
				IndexEdit = -1;
			}
		}


		/**
			@brief		描画処理を行います。
			@return		なし。
			@param[in]	isRedraw	再描画するかのフラグ。
		*/
		public void Draw( bool isRedraw = false )
		{
			Graphics g = Graphics.FromImage( ControlPicture.Image );
			int sx = ControlPicture.Image.Width;
			int sy = ControlPicture.Image.Height;

			g.Clear( System.Drawing.Color.White );
			Pen pen2 = new Pen( System.Drawing.Color.Gray, 1.0f );
			g.DrawRectangle( pen2, 0, 0, sx - 1, sy - 1 );
			pen2.Dispose();

			int i, j, yy;
			int y0, y1;
			pen2 = new Pen( System.Drawing.Color.Black, 1.0f );
			// Table values 0 to 255 map from the bottom row upward: with sy 256, value 0 gives row
			// 255 and value 255 gives row 0.
			y1 = sy - 1 - sy * Data[0] / 256;
			for(i = 1; i < sx; i++)
			{
				y0 = y1;
				// Maps each image column to a table index from 0 to 255; with sx 512, column 300
				// reads Data[150].
				j = 256 * i / sx;
				y1 = sy - 1 - sy * Data[j] / 256;
				g.DrawLine( pen2, i - 1, y0, i, y1 );
			}
			pen2.Dispose();

			// Control points appear as 6-pixel blue dots centred on their display position.
			int px = 6;
			int x, y;
			for(j = 0; j < NumberOfControlPoint; j++)
			{
				x = PointDataToDispX( j );
				y = PointDataToDispY( j );
				g.FillEllipse( Brushes.Blue, x - px / 2, y - px / 2, px, px );
			}
			// The segments on either side of the point being edited are drawn in blue; an end
			// point has only one neighbour.
			if(IndexEdit >= 0)
			{
				pen2 = new Pen( System.Drawing.Color.Blue, 1.0f );
				if(IndexEdit > 0)
				{
					x = PointDataToDispX( IndexEdit );
					y = PointDataToDispY( IndexEdit );
					j = PointDataToDispX( IndexEdit - 1 );
					yy = PointDataToDispY( IndexEdit - 1 );
					g.DrawLine( pen2, x, y, j, yy );
				}
				if(IndexEdit < NumberOfControlPoint - 1)
				{
					x = PointDataToDispX( IndexEdit );
					y = PointDataToDispY( IndexEdit );
					j = PointDataToDispX( IndexEdit + 1 );
					yy = PointDataToDispY( IndexEdit + 1 );
					g.DrawLine( pen2, x, y, j, yy );
				}
				pen2.Dispose();
			}
			g.Dispose();
			if(isRedraw == true)
			{
				ControlPicture.Refresh();
			}
		}


		/**
			@brief		テーブルデータの x 座標から表示位置を算出します。
			@return		表示位置(画面上の小数点座標を丸めた値)。
			@param[in]	index	対象点のインデックス。
		*/
		private int PointDataToDispX( int index )
		{
			// Out-of-range indexes are clamped to the first or last point instead of failing.
			CoreMath.MinMaxLimit( ref index, 0, NumberOfControlPoint - 1 );
			// Example: image width 200 and x 128 give column 100.
			return ControlPicture.Image.Width * ControlPointX[index] / 256;
		}


		/**
			@brief		テーブルデータの y 座標から表示位置を算出します。
			@return		表示位置(画面上の小数点座標を丸めた値)。
			@param[in]	index	対象点のインデックス。
		*/
		private int PointDataToDispY( int index )
		{
			CoreMath.MinMaxLimit( ref index, 0, NumberOfControlPoint - 1 );
			return ControlPicture.Image.Height - 1 - ControlPicture.Image.Height * ControlPointY[index] / 256;
		}


		/**
			@brief		クリック処理を行います。
			@return		制御点のインデックス。
			@param[in]	pointScreen		画面位置。
		*/
		public int EditMouseDown( Point pointScreen )
		{
			// The grab radius is a Manhattan distance under 10 pixels, and the nearest point
			// within it wins. Failing that, a click within 4 of any segment inserts a new point
			// after that segment's start, and it becomes the edited point.
			Point pointControl = ControlPicture.PointToClient( pointScreen );

			IndexEdit = -1;
			OrgMousePos = pointScreen;
			if(RectImage.Width() > 0 && RectImage.Height() > 0)
			{
				int y0, y1;
				int x0, x1;
				// Click coordinates are made relative to RectImage's corner so they compare with
				// the image-space positions from PointDataToDispX/Y.
				int x = pointControl.X - RectImage.x1;
				int y = pointControl.Y - RectImage.y1;
				int i, j, distance;

				distance = 10;
				for(j = 0; j < NumberOfControlPoint; j++)
				{
					x0 = PointDataToDispX( j );
					y0 = PointDataToDispY( j );
					i = Math.Abs( x0 - x ) + Math.Abs( y0 - y );
					if(i < distance)
					{
						distance = i;
						IndexEdit = j;
					}
				}
				if(IndexEdit >= 0)		// そこに制御点があるならそれを編集
				{
					return IndexEdit;
				}

				if(NumberOfControlPoint < MaxControlPoint)
				{
					for(i = 0; i < NumberOfControlPoint - 1; i++)
					{
						x0 = PointDataToDispX( i );
						y0 = PointDataToDispY( i );
						x1 = PointDataToDispX( i + 1 );
						y1 = PointDataToDispY( i + 1 );
						if(CoreGeometric.DistancePointToLimitedLine( x, y, x0, y0, x1, y1 ) < MinDistancePoint)
						{
							IndexEdit = i + 1;
							// The new point takes the data coordinates under the click. Its x is
							// not checked against its neighbours here; EditMouseUp removes it if
							// it ends out of order.
							AddPoint( i, PointDispToDataX( pointControl.X ), PointDispToDataY( pointControl.Y ) );
							return IndexEdit;
						}
					}
				}
			}

			return -1;
		}


		/**
			@brief		ドラッグ処理を行います。
			@return		なし。
			@param[in]	pointScreen		画面位置。
		*/
		public void EditMouseDrag( Point pointScreen )
		{
			// Dragging only moves the control point; Data stays unchanged until EditMouseUp.
			if(IndexEdit >= 0)
			{
				Point pointControl = ControlPicture.PointToClient( pointScreen );
	
				if(IndexEdit > 0 && IndexEdit < NumberOfControlPoint - 1)		// 両端でないならば
				{
					// End points keep x 0 and 255 and move only vertically.
					ControlPointX[IndexEdit] = PointDispToDataX( pointControl.X );
				}

				ControlPointY[IndexEdit] = PointDispToDataY( pointControl.Y );

				Draw( true );
			}
		}


		/**
			@brief		表示位置からテーブルデータの x 座標を算出します。
			@return		テーブルデータの x 座標。
			@param[in]	x		表示位置の x 座標。
		*/
		private int PointDispToDataX( int x )
		{
			// Example: RectImage x1 10, width 200, and x 110 give 256*100/200 = 128. Results are
			// clamped to 0..255, and a zero width is treated as 1 to avoid division by zero.
			return Math.Min( 255, Math.Max( 0, 256 * (x - RectImage.x1) / Math.Max( 1, RectImage.Width() ) ) );
		}


		/**
			@brief		表示位置からテーブルデータの y 座標を算出します。
			@return		テーブルデータの y 座標。
			@param[in]	y		表示位置の y 座標。
		*/
		private int PointDispToDataY( int y )
		{
			// The y axis is flipped, so the top edge gives 256 and is clamped to 255, and the
			// bottom edge gives 0.
			return Math.Min( 255, Math.Max( 0, 256 - 256 * (y - RectImage.y1) / Math.Max( 1, RectImage.Height() ) ) );
		}


		/**
			@brief		マウスのアップ処理を行います。
			@return		なし。
		*/
		public void EditMouseUp()
		{
			int i, j, k;

			if(IndexEdit >= 0)
			{
				// An interior point dragged to or past a neighbour's x is dropped. That keeps x
				// strictly increasing, so the interpolation divisor below is never zero for the
				// edited segments.
				if(IndexEdit > 0 && IndexEdit < NumberOfControlPoint - 1)		// 両端でないならば
				{
					if(ControlPointX[IndexEdit] <= ControlPointX[IndexEdit - 1] || ControlPointX[IndexEdit] >= ControlPointX[IndexEdit + 1])
					{
						DelPoint( IndexEdit );		// 位置が範囲外なら削除
					}
				}

				for(i = 0; i < NumberOfControlPoint - 1; i++)
				{
					// Each segment fills Data[x0] up to but not including Data[x1] by integer
					// linear interpolation. Example: points (0,0) and (100,200) give Data[50] =
					// 100. The last entry is written separately.
					for(j = ControlPointX[i]; j < ControlPointX[i + 1]; j++)		// 線分で値を補完しながら移動させる
					{
						k = ControlPointY[i] + (j - ControlPointX[i]) * (ControlPointY[i + 1] - ControlPointY[i]) / (ControlPointX[i + 1] - ControlPointX[i]);
						Data[j] = (byte)Math.Min( 255, Math.Max( 0, k ) );
					}
				}
				Data[255] = (byte)Math.Min( 255, Math.Max( 0, ControlPointY[NumberOfControlPoint - 1] ) );

				// The points are rebuilt from the new table, so the user's exact points are not
				// kept; only those that the subdivision finds again remain.
				SetupControlPoint();
				IndexEdit = -1;
				Draw( true );
				IsModified = true;
			}
		}
	}


	/**
		@brief	Core GUI の確率テーブル制御のクラスです。
	*/
	public class CoreGuiProb
	{
		private PictureBox				ControlPicture;		/**< @brief	表示に使用する PictureBox		*/
		private System.Drawing.Bitmap	Bitmap;				/**< @brief	確率テーブル表示用画像			*/
		public byte[]					Prob;				/**< @brief	編集対象の確率テーブル			*/
		public int						Range;				/**< @brief	対象範囲						*/
		public int						State;				/**< @brief	対象状態番号					*/


		/**
			@brief		セットアップ処理を行います。
			@return		なし。
			@param[in]	picture		表示に使用する PictureBox。
		*/
		public void Setup( PictureBox picture )
		{
			ControlPicture = picture;
			// A 32-bit ARGB bitmap the size of the PictureBox replaces its Image, so the
			// transparent clear in Draw shows the control's background.
			Bitmap = new System.Drawing.Bitmap( picture.Width, picture.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb );
			ControlPicture.Image = Bitmap;
		}


		/**
			@brief		設定処理を行います。
			@return		なし。
			@param[in]	range	対象とする確率テーブルの個数。
			@param[in]	prob	対象の確率テーブル。
			@param[in]	state	現在の状態番号。
		*/
		public void Set( int range, byte[] prob, int state )
		{
			Range = range;
			Prob = prob;
			// State is clamped to 0..range-1; a range of 0 or less yields 0.
			State = Math.Max( 0, Math.Min( state, range - 1 ) );
			Draw( true );
		}


		/**
			@brief		描画処理を行います。
			@return		なし。
			@param[in]	isRedraw	再描画するかのフラグ。
		*/
		public void Draw( bool isRedraw = false )
		{
			Graphics g = Graphics.FromImage( ControlPicture.Image );
			int sx = ControlPicture.Image.Width;
			int sy = ControlPicture.Image.Height;

			g.Clear( System.Drawing.Color.FromArgb( 0, 0, 0, 0 ) );

			if(Range > 0)
			{
				Pen pen0 = new Pen( System.Drawing.Color.FromArgb( 255, 0, 100, 255 ), 1.0f );
				Pen pen1 = new Pen( System.Drawing.Color.FromArgb( 255, 0, 50, 255 ), 1.0f );
				Pen pen2 = new Pen( System.Drawing.Color.FromArgb( 255, 255, 100, 0 ), 1.0f );
				int i, j, k;
				int index = -1;

				k = sy - 1 - sy * Prob[0] / 256;
				for(i = 0; i < sx; i++)
				{
					// Each image column maps to entry Range*i/sx. Because index remembers the
					// previous column's entry, only the first column of each entry gets the darker
					// colour, which separates adjacent bars.
					j = Range * i / sx;
					k = sy - 1 - sy * Prob[j] / 256;
					if(j == State)
					{
						g.DrawLine( pen2, i, k, i, sy - 1 );	// 現状態は橙
					}
					else if(j != index)
					{
						g.DrawLine( pen1, i, k, i, sy - 1 );	// 初めての状態は濃青
					}
					else
					{
						g.DrawLine( pen0, i, k, i, sy - 1 );	// 既に描画した状態は淡青
					}
					index = j;
				}
				pen0.Dispose();
				pen1.Dispose();
				pen2.Dispose();
			}
			g.Dispose();
			if(isRedraw == true)
			{
				ControlPicture.Refresh();
			}
		}


		/**
			@brief		クリック処理を行います。
			@return		なし。
			@param[in]	pointScreen		画面位置。
		*/
		public void EditMouseDown( Point pointScreen )
		{
			Point pointControl = ControlPicture.PointToClient( pointScreen );

			// Selects the entry under the mouse's x, clamped to the valid range, without changing
			// any value.
			int i = Range * pointControl.X / ControlPicture.Image.Width;
			State = Math.Max( 0, Math.Min( i, Range - 1 ) );
			Draw( true );
		}


		/**
			@brief		ドラッグ処理を行います。
			@return		なし。
			@param[in]	pointScreen		画面位置。
		*/
		public void EditMouseDrag( Point pointScreen )
		{
			Point pointControl = ControlPicture.PointToClient( pointScreen );
			int i = Range * pointControl.X / ControlPicture.Image.Width;
			// The height becomes a byte value with the top at 255; with height 100, y 50 gives
			// 255-128 = 127. Out-of-range results are clamped, and the entry is chosen from x as
			// in EditMouseDown.
			int j = 255 - 256 * pointControl.Y / ControlPicture.Image.Height;
			State = Math.Max( 0, Math.Min( i, Range - 1 ) );
			Prob[State] = (byte)Math.Max( 0, Math.Min( j, 255 ) );
			Draw( true );
		}
	}


	/**
		@brief	Core GUI の画像を試着する表示制御のクラスです。
	*/
	public class CoreGuiSelectImage
	{
		private PictureBox									ControlPicture;		/**< @brief	表示に使用する PictureBox		*/
		private CoreBitmapLayer[]							LayerImage;			/**< @brief	表示画像のレイヤ				*/
		private System.Drawing.Bitmap						BitmapCanvas;		/**< @brief	表示画像をタイルで結合したキャンバス	*/
		private System.Drawing.Size							SizeImage;			/**< @brief	元画像サイズ					*/
		private System.Drawing.Size							SizeImageAdjust;	/**< @brief	実表示画像サイズ(小さ過ぎなら補正)	*/
		private CoreRect[]									RectImage;			/**< @brief	実表示位置						*/
		private bool[]										IsReadyImage;		/**< @brief	表示準備完了のフラグ			*/
		private int											NumberOfImage;		/**< @brief	画像の総数						*/
		private int											IndexOfImage;		/**< @brief	編集中の画像のインデックス		*/
		private int											IndexOfOrgImage;	/**< @brief	元の画像のインデックス			*/

		public System.Drawing.Size ImageSize		{ get { return SizeImage;			} }	/// 座標用。
		public System.Drawing.Size ImageSizeAdjust	{ get { return SizeImageAdjust;		} }	/// 実表示用。
		public int Index							{ get { return IndexOfImage;		} }	/// 編集に使用。

		/// <summary>
		/// Grid column and row counts, top-left offset of the centred grid, cell pitch including
		/// spacing, print aspect, spacing and minimum generated size, all filled by Setup and
		/// MakeLayout.
		/// </summary>
		private int NumListX;
		private int NumListY;
		private int PosListX;
		private int PosListY;
		private int SizeListX;
		private int SizeListY;
		private int AspectX;
		private int AspectY;
		private int Space;
		private int MinImageSize;


		/**
			@brief		セットアップ処理を行います。
			@return		なし。
			@param[in]	picture			表示に使用する PictureBox。
			@param[in]	space			印刷小画像間のスペース。
			@param[in]	aspectX			印刷の横縦比。
			@param[in]	aspectY			印刷の横縦比。
			@param[in]	minImageSize	生成する小画像の最小の大きさ。
			@param[in]	numberOfImage	表示する小画像の総数。
			@param[in]	indexOfImage	編集中の画像のインデックス。
		*/
		public void Setup( PictureBox picture, int space, int aspectX, int aspectY, int minImageSize,
			int numberOfImage, int indexOfImage )
		{
			ControlPicture = picture;
			// A blank canvas is created only when the PictureBox has no image yet, since Draw
			// paints onto that image.
			if(ControlPicture.Image == null)
			{
				System.Drawing.Bitmap canvas = new System.Drawing.Bitmap( ControlPicture.Width, ControlPicture.Height );
				ControlPicture.Image = canvas;
			}

			Space = space;
			AspectX = aspectX;
			AspectY = aspectY;
			MinImageSize = minImageSize;
			NumberOfImage = numberOfImage;
			IndexOfImage = indexOfImage;
			IndexOfOrgImage = indexOfImage;

			// One layer, rectangle and ready flag per tile; the rectangles stay empty until
			// MakeLayout places them.
			LayerImage = new CoreBitmapLayer[NumberOfImage];
			RectImage = new CoreRect[NumberOfImage];
			IsReadyImage = new bool[NumberOfImage];
			for(int i = 0; i < NumberOfImage; i++)
			{
				RectImage[i] = new CoreRect();
				LayerImage[i] = new CoreBitmapLayer( 10 );	// CoreBitmapTextTable を使うオーナードローを使用する場合は 10 にする
			}
		}


		/**
			@brief		全体クリア処理を行います。
			@return		なし。
		*/
		public void Clear()
		{
			// The canvas holds the composed tiles; Draw copies it onto the PictureBox image before
			// adding frames.
			BitmapCanvas = new System.Drawing.Bitmap( ControlPicture.Width, ControlPicture.Height );
			Graphics gCanvas = Graphics.FromImage( BitmapCanvas );
			gCanvas.Clear( System.Drawing.Color.White );
			gCanvas.Dispose();

			CoreBitmapControl.SetBitmap( ControlPicture, BitmapCanvas );
			Draw( true );
		}


		/**
			@brief		レイアウトを作成します(編集前に呼び出す)。
			@return		再描画に必要な処理なら true。
		*/
		public bool MakeLayout()
		{
			if(ControlPicture == null)
			{
				return false;
			}

			int i;
			int numListXY;
			int areaMax = -1;

			int oldSizeX = this.SizeImage.Width;
			int oldSizeY = this.SizeImage.Height;
			// Tries each column count i from 1 to the image count, with rows = ceil(N/i), and
			// keeps the first layout whose aspect-corrected cell has the largest area. Example: 5
			// images on a 600x400 box with space 5 gives, for i 2, 3 rows and a raw cell of 290 by
			// 123 before correction.
			for(i = 1; i <= NumberOfImage; i++)
			{
				numListXY = NumberOfImage / i;
				if(NumberOfImage % i > 0)
				{
					numListXY++;
				}

				CoreRect rectSize = new CoreRect( 0, 0, ControlPicture.Width / i - 2 * Space, ControlPicture.Height / numListXY - 2 * Space );
				int sizeX, sizeY;
				int area;

				rectSize.CorrectProportion( AspectX, AspectY, CoreRect.ProportionType.Normal );

				sizeX = rectSize.Width();
				sizeY = rectSize.Height();
				area = sizeX * sizeY;
				if(area > areaMax)
				{
					areaMax = area;
					NumListX = i;
					NumListY = numListXY;
					SizeImage.Width = sizeX;
					SizeImage.Height = sizeY;
					SizeListX = sizeX + 2 * Space;
					SizeListY = sizeY + 2 * Space;
				}
			}

			// Centres the grid; each tile rectangle is then inset by Space inside its cell.
			PosListX = (ControlPicture.Width - NumListX * SizeListX) / 2;
			PosListY = (ControlPicture.Height - NumListY * SizeListY) / 2;
			int col, row;
			int xx, yy;

			for(i = 0; i < NumberOfImage; i++)
			{
				col = i % NumListX;
				row = i / NumListX;
				xx = PosListX + col * SizeListX;
				yy = PosListY + row * SizeListY;
				RectImage[i].Set( xx + Space, yy + Space, xx + SizeListX - Space, yy + SizeListY - Space );

				IsReadyImage[i] = false;
			}

			SizeImageAdjust = SizeImage;
			// The adjusted size only grows when both sides are below MinImageSize, and then
			// becomes a MinImageSize square fitted to the aspect.
			if(SizeImage.Width < MinImageSize && SizeImage.Height < MinImageSize)
			{
				CoreRect rectSize = new CoreRect( 0, 0, MinImageSize, MinImageSize );
				rectSize.CorrectProportion( AspectX, AspectY, CoreRect.ProportionType.Normal );
				SizeImageAdjust.Width = rectSize.Width();
				SizeImageAdjust.Height = rectSize.Height();
			}

			Clear();
			// When the tile size is unchanged, layers that already match their rectangle are
			// redrawn and false tells the caller no new images are needed. Otherwise true asks the
			// caller to supply every tile through SetImage.
			if(SizeImage.Width == oldSizeX && SizeImage.Height == oldSizeY)
			{
				for(i = 0; i < NumberOfImage; i++)
				{
					if(LayerImage[i] != null && LayerImage[i].SizeX == RectImage[i].Width() && LayerImage[i].SizeY == RectImage[i].Height())
					{
						CoreBitmapLayerDT.Output( LayerImage[i], BitmapCanvas, RectImage[i], 0, 0, null, true );
						IsReadyImage[i] = true;
					}
				}
				CoreBitmapControl.SetBitmap( ControlPicture, BitmapCanvas );
				Draw( true );
				return false;
			}

			return true;
		}


		/**
			@brief		画像を設定します。
			@return		なし。
			@param[in]	index	小画像のインデックス。
			@param[in]	layer	小画像の実データ。
		*/
		public void SetImage( int index, CoreBitmapLayer layer )
		{
			// Indexes outside 0..count-1 are ignored. Draw is called without a refresh, so the
			// change appears on the next refresh.
			if(index >= 0 && index < NumberOfImage)
			{
				LayerImage[index].Setup( RectImage[index].Width(), RectImage[index].Height(), 3, false );	// ここからリサンプリングしながらコピー
				LayerImage[index].Copy( layer, 0, 0, null, 0, null, null );
				CoreBitmapLayerDT.Output( LayerImage[index], BitmapCanvas, RectImage[index], 0, 0, null, true );
				CoreBitmapControl.SetBitmap( ControlPicture, BitmapCanvas );
				IsReadyImage[index] = true;
				Draw();
			}
		}


		/**
			@brief		描画処理を行います。
			@return		なし。
			@param[in]	isRedraw	再描画するかのフラグ。
		*/
		public void Draw( bool isRedraw = false )
		{
			Graphics g = Graphics.FromImage( ControlPicture.Image );
			g.DrawImage( BitmapCanvas, 0, 0 );

			int i;
			bool isWithCursor = false;
			// The hover frame follows the current cursor position, not any point passed to the
			// mouse methods, and only the first tile containing it is framed.
			Point pointCursor = Cursor.Position;
			pointCursor = ControlPicture.PointToClient( pointCursor );
			for(i = 0; i < NumberOfImage; i++)
			{
				if(RectImage[i].In( pointCursor.X, pointCursor.Y ) == true)	//	カーソルの下
				{
					Pen pen2 = new Pen( System.Drawing.Color.DodgerBlue, Space );
					g.DrawRectangle( pen2, RectImage[i].x1 - Space, RectImage[i].y1 - Space, RectImage[i].Width() + 2 * Space, RectImage[i].Height() + 2 * Space );
					pen2.Dispose();
					isWithCursor = true;
					break;
				}
			}

			i = IndexOfOrgImage;
			if(i >= 0 && i < NumberOfImage && IsReadyImage[i] == true)
			{
				// The original tile's frame is thick while no tile is hovered and thins to 1 pixel
				// when one is, so the hover frame stands out. It is drawn only after that tile's
				// image is ready.
				int space = Space;
				if(isWithCursor == true)
				{
					space = 1;
				}
				Pen pen2 = new Pen( System.Drawing.Color.DodgerBlue, space );
				g.DrawRectangle( pen2, RectImage[i].x1 - Space, RectImage[i].y1 - Space, RectImage[i].Width() + 2 * Space, RectImage[i].Height() + 2 * Space );
				pen2.Dispose();
			}

			g.Dispose();
			if(isRedraw == true)
			{
				ControlPicture.Refresh();
			}
		}


		/**
			@brief		マウスの移動処理を行います。
			@return		なし。
			@param[in]	pointScreen		画面位置。
		*/
		public void EditMouseMove( Point pointScreen )
		{
			Point pointControl = ControlPicture.PointToClient( pointScreen );

			// The index falls back to the original tile when the mouse is over no tile; in that
			// case no redraw happens.
			IndexOfImage = IndexOfOrgImage;
			for(int i = 0; i < NumberOfImage; i++)
			{
				if(RectImage[i].In( pointControl.X, pointControl.Y ) == true)	//	指定位置の下
				{
					IndexOfImage = i;
					Draw( true );
					return;
				}
			}
		}


		/**
			@brief		クリック処理を行います。
			@return		画像のインデックス。
			@param[in]	pointScreen		画面位置。
		*/
		public int EditMouseClick( Point pointScreen )
		{
			Point pointControl = ControlPicture.PointToClient( pointScreen );

			// A click outside every tile leaves the index as last set by Setup, EditMouseMove or
			// an earlier click.
			for(int i = 0; i < NumberOfImage; i++)
			{
				if(RectImage[i].In( pointControl.X, pointControl.Y ) == true)	//	指定位置の下
				{
					IndexOfImage = i;
					break;
				}
			}

			return IndexOfImage;
		}
	}
}
