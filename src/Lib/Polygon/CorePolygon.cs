/*
 * Fills polygons into a layered byte bitmap with anti-aliasing, scan-converting on a grid
 * AjagScale times finer than the pixels. Decode turns one contour's vertices into edge records in
 * Fill, optionally through Expand, which replaces each corner with segments along a quadratic
 * curve. Several contours can be gathered between an isFirst call and an isLast call, and the last
 * call runs FillPolygon. FillPolygon walks every sub-scanline, keeps the edges crossing it in Act,
 * and adds each span's sub-pixel widths to per-column counters in Ajag. At each pixel-row boundary
 * it blends those coverages into the layers chosen in Param.
 */
using System;
using MxS = BRANENO.Lib.MathEx.CoreMath;
using GeoS = BRANENO.Lib.Geometric.CoreGeometric;

namespace BRANENO.Lib.Polygon
{
	internal class CorePolygon
	{
		/// <summary>
		/// ポリゴンパラメータ
		/// </summary>
		private CorePolygonParam Param;
		/// <summary>
		/// 境界矩形
		/// </summary>
		private Geometric.CoreRect Boundary = new Geometric.CoreRect();
		/// <summary>
		/// 走査線データ
		/// </summary>
		private CorePolygonFillSt[] Fill = new CorePolygonFillSt[1000];
		/// <summary>
		/// 走査線数
		/// </summary>
		private int NumberOfFill;
		/// <summary>
		/// アクティブ走査線データ
		/// </summary>
		private CorePolygonActSt[] Act = new CorePolygonActSt[100];
		/// <summary>
		/// アクティブ走査線数
		/// </summary>
		private int NumberOfAct;
		/// <summary>
		/// ジャギー補正用バッファ
		/// </summary>
		private int[] Ajag = new int[1000];
		/// <summary>
		/// ジャギー補正量
		/// </summary>
		private int AjagScale;
		/// <summary>
		/// ジャギー補正用マスク
		/// </summary>
		private int AjagMask;
		/// <summary>
		/// ジャギー補正量
		/// </summary>
		private int AjagTotal;
		/// <summary>
		/// ジャギー補正込のサイズ
		/// </summary>
		private int AjagSizeX;
		/// <summary>
		/// ジャギー補正込のサイズ
		/// </summary>
		private int AjagSizeY;
		/// <summary>
		/// 走査線データ
		/// </summary>
		public struct CorePolygonFillSt
		{
			/// <summary>
			/// 始点x
			/// </summary>
			public int x;
			/// <summary>
			/// 始点y
			/// </summary>
			public int y;
			/// <summary>
			/// 終点xまでの相対座標
			/// </summary>
			public int dx;
			/// <summary>
			/// 終点yまでの相対座標
			/// </summary>
			public int dy;
			/// <summary>
			/// 			交点の符号
			/// </summary>
			public int sign;
		}
		/// <summary>
		/// アクティブ走査線データ
		/// </summary>
		public struct CorePolygonActSt
		{
			/// <summary>
			/// 現在のイテレーション座標x
			/// </summary>
			public int ax;
			/// <summary>
			/// 残量y
			/// </summary>
			public int ay;
			/// <summary>
			/// Bresenham法のx方向の変化量
			/// </summary>
			public int adx;
			/// <summary>
			/// Bresenham法のy方向の変化量
			/// </summary>
			public int ady;
			/// <summary>
			/// Bresenham法の誤差
			/// </summary>
			public int ae;
			/// <summary>
			/// 			直線のxとyの大きさの入替えフラグ
			/// </summary>
			public int aic;
			/// <summary>
			/// x方向の符号
			/// </summary>
			public int axs;
			/// <summary>
			/// 順序付け
			/// </summary>
			public int aox;
		}
		/// <summary>
		/// ポリゴン生成（走査線データ登録）
		/// </summary>
		/// <param name="param">描画パラメータ</param>
		/// <param name="isFirst">最初の キー 制御点</param>
		/// <param name="isLast">最後の キー 制御点</param>
		/// <param name="isExpand">滑らかさ補正フラグ</param>
		public void Decode( CorePolygonParam param , bool isFirst , bool isLast , bool isExpand = false )
		{
			int offset;
			int numPoint;
			int moveX;
			int moveY;
			int indexPrev;
			int i;
			int indexStart;
			int indexEnd;
			int indexNext;
			int x0;
			int y0;
			int x1;
			int y1;
			int x2;
			int y2;
			int scale;
			int x3;
			int y3;

			// 
			Param = param;
			
			if ( isFirst ) {
				Boundary.InitBound();
				NumberOfFill = 0;
			}

			offset = Param.OffsetData;

			// ジャギー補正の座標サイズを決める。
			AjagScale = MxS.MinMax( Param.AjagScale , 1 , 16 );
			// AjagMask picks the sub-pixel part of a coordinate with &. With AjagScale 4 the mask
			// is 3, AjagTotal 16 is one fully covered pixel, and a 100-pixel-wide bitmap spans 400
			// sub-pixel columns.
			AjagMask = AjagScale - 1;
			AjagTotal = AjagScale * AjagScale;
			AjagSizeX = AjagScale * Param.Bitmap.SizeX;
			AjagSizeY = AjagScale * Param.Bitmap.SizeY;

			// 
			moveX = Param.MoveX;
			moveY = Param.MoveY;
			// With IsScaled the vertices are taken as already on the sub-pixel grid. Otherwise
			// MoveX and MoveY are added and the sum is multiplied by AjagScale: x 10, MoveX 2 and
			// scale 4 give 48.
			if ( Param.IsScaled ) {
				scale = 1;
			} else {
				scale = AjagScale;
			}

			//
			numPoint = Param.NumberOfPoint;
			// Fewer than three points add no edges. The four-point window keeps the vertices
			// before and after each edge, so the vertex test in AddLine can see the neighbours.
			// Each pass adds the edge from x1,y1 to x2,y2 and slides the window on by one vertex,
			// so the last pass adds the closing edge.
			if ( numPoint > 2 ) {
				indexPrev = offset + MxS.Circular( -1 , numPoint );
				indexStart = offset;
				indexEnd = offset + MxS.Circular( 1 , numPoint );
				indexNext = offset + MxS.Circular( 2 , numPoint );
				x0 = (Param.PolygonData[indexPrev].x + moveX) * scale;
				y0 = (Param.PolygonData[indexPrev].y + moveY) * scale;
				x1 = (Param.PolygonData[indexStart].x + moveX) * scale;
				y1 = (Param.PolygonData[indexStart].y + moveY) * scale;
				x2 = (Param.PolygonData[indexEnd].x + moveX) * scale;
				y2 = (Param.PolygonData[indexEnd].y + moveY) * scale;
				x3 = (Param.PolygonData[indexNext].x + moveX) * scale;
				y3 = (Param.PolygonData[indexNext].y + moveY) * scale;
				for ( i = 0 ; i < numPoint ; i++ ) {
					Boundary.SetBound( x1 , y1 );
					if ( isExpand ) {
						Expand( x0 , y0 , x1 , y1 , x2 , y2 , x3 , y3 );
					} else {
						AddLine( x0 , y0 , x1 , y1 , x2 , y2 , x3 , y3 );
					}
					indexNext = offset + MxS.Circular( i + 3 , numPoint );
					x0 = x1;
					y0 = y1;
					x1 = x2;
					y1 = y2;
					x2 = x3;
					y2 = y3;
					x3 = (Param.PolygonData[indexNext].x + moveX) * scale;
					y3 = (Param.PolygonData[indexNext].y + moveY) * scale;
				}

			}

			// 
			if ( isLast ) {
				// The extra AjagScale rows let the scan reach one more multiple of AjagScale,
				// which is where the last pixel row's coverage gets written.
				if ( Boundary.x1 <= Boundary.x2 && Boundary.y1 <= Boundary.y2 ) {
					Boundary.y2 += AjagScale;
					FillPolygon();
				}
			}

		}
		/// <summary>
		/// ポリゴン滑らかさ補正
		/// </summary>
		/// <param name="x0">頂点x1</param>
		/// <param name="y0">頂点y1</param>
		/// <param name="x1">頂点x2</param>
		/// <param name="y1">頂点y2</param>
		/// <param name="x2">頂点x3</param>
		/// <param name="y2">頂点y3</param>
		/// <param name="x3">頂点x4</param>
		/// <param name="y3">頂点y4</param>
		public void Expand( int x0 , int y0 , int x1 , int y1 , int x2 , int y2 , int x3 , int y3 )
		{
			int[] pointX = new int[256];
			int[] pointY = new int[256];
			int index;
			int numStep = 5;
			int step;
			int numInner = 2 * numStep + 1;
			int numCurve = 2 + numInner;
			int numPoint = numCurve + 2;

			// With numStep 5 there are 15 points: 0 and 14 are the outer vertices, 1 to 7 sample
			// the curve around P1, and 8 to 13 sample the curve around P2.
			pointX[0] = x0;
			pointY[0] = y0;
			pointX[numPoint - 1] = x3;
			pointY[numPoint - 1] = y3;

			index = 0;
			double fx0 = x0;
			double fy0 = y0;
			double fx1 = x1;
			double fy1 = y1;
			double fx2 = x2;
			double fy2 = y2;
			double fx3 = x3;
			double fy3 = y3;

			// 中央P1の外側の内挿
			double startX;
			double startY;
			double endX;
			double endY;
			double slopeX;
			double slopeY;
			double cosine = GeoS.AngleInnerProduct( fx0 , fy0 , fx1 , fy1 , fx2 , fy2 );
			// The cosine from AngleInnerProduct is mapped onto 0.5 to 1.0: -0.9 or lower gives
			// 0.5, -0.8 or higher gives 1.0, and -0.85 gives 0.75. At 0.5 the curve joins the
			// midpoints of the two edges; at 1.0 start and end both sit on P1, leaving the corner
			// as it is.
			double ratio = 0.5 + 0.5 * ( cosine - (-0.9) ) / ( 1.0 - 0.9 );
			ratio = MxS.MinMax( ratio , 0.5 , 1.0 );
			startX = fx0 + ( fx1 - fx0 ) * ratio;
			startY = fy0 + ( fy1 - fy0 ) * ratio;
			endX = fx2 + ( fx1 - fx2 ) * ratio;
			endY = fy2 + ( fy1 - fy2 ) * ratio;

			// start + slope·t + curve·t² is the quadratic Bezier from start to end with P1 as
			// control point, expanded in powers of t and sampled at t = 0, 1/6, …, 1.
			slopeX = 2.0 * ( fx1 - startX );
			slopeY = 2.0 * ( fy1 - startY );
			double curveX = startX - 2.0 * fx1 + endX;
			double curveY = startY - 2.0 * fy1 + endY;
			step = 0;
			while ( step < numStep + 2 )
			{
				ratio = (double)( step ) / (double)( numStep + 1 );
				pointX[1 + step] = (int)( startX + slopeX * ratio + curveX * ratio * ratio );
				pointY[1 + step] = (int)( startY + slopeY * ratio + curveY * ratio * ratio );
				step++;
			}

			// 中央P2の外側の内挿
			double start2X;
			double start2Y;
			double end2X;
			double end2Y;
			double slope2X;
			double slope2Y;
			cosine = GeoS.AngleInnerProduct( fx1 , fy1 , fx2 , fy2 , fx3 , fy3 );
			ratio = 0.5 + 0.5 * ( cosine - (-0.9) ) / ( 1.0 - 0.9 );
			ratio = MxS.MinMax( ratio , 0.5 , 1.0 );
			start2X = fx1 + ( fx2 - fx1 ) * ratio;
			start2Y = fy1 + ( fy2 - fy1 ) * ratio;
			end2X = fx3 + ( fx2 - fx3 ) * ratio;
			end2Y = fy3 + ( fy2 - fy3 ) * ratio;
			slope2X = 2.0 * ( fx2 - start2X );
			slope2Y = 2.0 * ( fy2 - start2Y );
			double curve2X = start2X - 2.0 * fx2 + end2X;
			double curve2Y = start2Y - 2.0 * fy2 + end2Y;
			// This curve starts at t = 1/6, so index 7 keeps the first curve's end. With both
			// ratios 0.5, that end is the midpoint of P1 and P2, which is also this curve's start.
			step = 1;
			while ( step < numStep + 2 )
			{
				ratio = (double)( step ) / (double)( numStep + 1 );
				pointX[1 + numStep + 1 + step] = (int)( start2X + slope2X * ratio + curve2X * ratio * ratio );
				pointY[1 + numStep + 1 + step] = (int)( start2Y + slope2Y * ratio + curve2Y * ratio * ratio );
				step++;
			}

			// 逐次内挿
			index = 1;
			while ( index < numStep + 2 )
			{
				AddLine( pointX[( index ) + 0] , pointY[( index ) + 0] , pointX[( index ) + 1] , pointY[( index ) + 1] , pointX[( index ) + 2] , pointY[( index ) + 2] , pointX[( index ) + 3] , pointY[( index ) + 3] );
				index++;
			}

		}
		/// <summary>
		/// ポリゴン辺追加（走査線データ登録）
		/// </summary>
		/// <param name="x0">外部制御点x1</param>
		/// <param name="y0">外部制御点y1</param>
		/// <param name="x1">頂点x1</param>
		/// <param name="y1">頂点y1</param>
		/// <param name="x2">頂点x2</param>
		/// <param name="y2">頂点y2</param>
		/// <param name="x3">外部制御点x2</param>
		/// <param name="y3">外部制御点y2</param>
		public void AddLine( int x0 , int y0 , int x1 , int y1 , int x2 , int y2 , int x3 , int y3 )
		{
			int a;
			int b;
			int c;
			int e;
			int g;
			int h;

			// 水平は無視
			if ( y1 == y2 ) {
				return;
			}

			// 上端側の端点を左側にする。
			if ( y1 < y2 ) {
				// b ends up as the y of the edge's larger-y end, with a and c the y of the
				// vertices on either side of it. The else branch also swaps the ends so that x1,y1
				// is the smaller-y end and dy is positive.
				a = y1;
				b = y2;
				c = y3;
			} else {
				a = y0;
				b = y1;
				c = y2;
				h = x1;
				x1 = x2;
				x2 = h;
				h = y1;
				y1 = y2;
				y2 = h;
			}

			e = x2 - x1;
			g = y2 - y1;

			// 頂点の場合
			if ( (b > a && b > c) || (b < a && b < c) ) {
				// Sign 0 marks a lower end with both neighbours at smaller y, so the edge keeps
				// that last sub-scanline and the two edges there give a pair of crossings. Sign 1
				// ends the edge one sub-scanline early, so a vertex the outline passes through is
				// counted once, by the next edge, which starts there.
				h = 0;
			} else {
				h = 1;
			}

			// 走査線データ登録
			if ( NumberOfFill >= Fill.Length ) {
				Array.Resize( ref Fill , NumberOfFill + 1000 );
			}
			Fill[NumberOfFill].x = x1;
			Fill[NumberOfFill].y = y1;
			Fill[NumberOfFill].dx = e;
			Fill[NumberOfFill].dy = g;
			Fill[NumberOfFill].sign = h;
			NumberOfFill++;
		}
		/// <summary>
		/// ポリゴン描画（CG処理）
		/// </summary>
		public unsafe void FillPolygon()
		{
			int a;
			int b;
			int e;
			int g;
			int h;
			int k;
			int l;
			int m;
			int p;
			int q;
			int r;
			int s;
			int v;
			int alpha;
			int mox;

			// 
			int w = Param.Bitmap.SizeX;
			// w and x are the bitmap width and height in pixels. y and z below track the smallest
			// and largest pixel column touched since the last row was written.
			int x = Param.Bitmap.SizeY;

			// 
			if ( w > Ajag.Length ) {
				Array.Resize( ref Ajag , w );
			}

			// ジャギー補正バッファクリア
			e = 0;
			while ( e < w )
			{
				Ajag[e] = 0;
				e++;
			}
			int y = Int32.MaxValue;
			int z = Int32.MinValue;
			fixed ( byte* pB = &Param.Bitmap.Bitmap[0] ) {

				// 走査線をy++しながらスキャンする。
				NumberOfAct = 0;
				for ( g = Boundary.y1 ; g <= Boundary.y2 ; g++ )
				{

					// 走査線が始点と一致しているかをチェックする。
					b = 0;
					while ( b < NumberOfFill )
					{

						// 走査線が始点と一致している場合は、アクティブ走査線にデータを加える。
						if ( g == Fill[b].y ) {
							if ( NumberOfAct >= Act.Length ) {
								Array.Resize( ref Act , NumberOfAct + 100 );
							}
							Act[NumberOfAct].ax = Fill[b].x;
							Act[NumberOfAct].ay = Fill[b].dy - Fill[b].sign;
							Act[NumberOfAct].adx = Math.Abs( Fill[b].dx );
							Act[NumberOfAct].ady = Math.Abs( Fill[b].dy );
							if ( Fill[b].dx == 0 ) {
								Act[NumberOfAct].axs = 0;
							} else {
								if ( Fill[b].dx > 0 )
									Act[NumberOfAct].axs = 1;
								else
									Act[NumberOfAct].axs = -1;
							}

							// xとyの距離を比較してデータを整列、この時Bresenham法で必要となる変数も求める。
							if ( Act[NumberOfAct].ady > Act[NumberOfAct].adx ) {
								Act[NumberOfAct].aic = 1;
								l = Act[NumberOfAct].adx;
								Act[NumberOfAct].adx = Act[NumberOfAct].ady;
								Act[NumberOfAct].ady = l;
							} else {
								Act[NumberOfAct].aic = 0;
							}
							Act[NumberOfAct].ae = Act[NumberOfAct].ady + Act[NumberOfAct].ady - Act[NumberOfAct].adx;
							NumberOfAct++;
						}

						// 次の項目へ
						b++;
					}

					// xでソートする。
					if ( NumberOfAct != 0 ) {
						// aox is built as a separate sorted list of the active x values by
						// insertion, while the edges keep their own order: ax values 7, 3, 5 give
						// aox 3, 5, 7.
						Act[0].aox = Act[0].ax;
						b = 1;
						while ( b < NumberOfAct )
						{
							// 挿入ソート
							a = 0;
							while ( a <= b )
							{
								if ( Act[b].ax < Act[a].aox ) {
									mox = b - 1;
									while ( mox >= a )
									{
										Act[mox + 1].aox = Act[mox].aox;
										mox--;
									}
									Act[a].aox = Act[b].ax;
									break;
								}
								a++;
							}
							if ( a > b ) {
								Act[b].aox = Act[b].ax;
							}

							// 次の項目へ
							b++;
						}

						// xの昇順に2つずつ取り出す。
						b = 0;
						// Sorted crossings are taken two at a time as a span's start and end,
						// clipped to the sub-pixel width.
						while ( b < NumberOfAct )
						{
							h = Act[b].aox;
							k = Act[b + 1].aox;
							h = MxS.Max( 0 , h );
							k = MxS.Min( AjagSizeX - 1 , k );
							if ( k >= h && g >= 0 && g <= AjagSizeY ) {
								q = h / AjagScale;
								r = k / AjagScale;
								y = MxS.Min( q , y );
								z = MxS.Max( r , z );
								// Coverage is added in sub-pixel units. With scale 4, h = 5 and k
								// = 14 give columns 1 to 3: column 1 gets 4 - 1 = 3, column 2 gets
								// 4 and column 3 gets 2. When both ends share a column, it gets k
								// - h.
								if ( AjagMask > 0 ) {
									s = h & AjagMask;
									v = k & AjagMask;
									if ( q < r ) {
										Ajag[q] += AjagScale - s;
										Ajag[r] += v;
										m = q + 1;
										while ( m < r )
										{
											Ajag[m] += AjagScale;
											m++;
										}
									} else {
										Ajag[q] += v - s;
									}
								} else {
									m = q;
									while ( m <= r )
									{
										Ajag[m]++;
										m++;
									}
								}
							}

							b += 2;
						}
					}

					// アクティブ走査線をチェックして、必要の無くなったものは削除する。
					b = 0;
					while ( b < NumberOfAct )
					{
						// Each edge uses up one row per sub-scanline. An edge whose count goes
						// negative is removed by shifting the later ones down, and b steps back so
						// the moved edge is not skipped.
						Act[b].ay--;

						// データ削除
						if ( Act[b].ay < 0 ) {
							l = b;
							while ( l < NumberOfAct - 1 )
							{
								Act[l] = Act[l + 1];
								l++;
							}
							NumberOfAct -= 1;
							b--;

							// 交点の割り出し（Bresenham法で高速化）
						} else {
							// A steep edge moves at most one x step per pass and leaves after one
							// pass. A shallow edge steps x on every pass, and the pass where its
							// error reaches zero or more is its last.
							l = 0;
							while ( l == 0 )
							{
								if ( Act[b].ae >= 0 ) {
									if ( Act[b].aic == 1 ) {
										Act[b].ax += Act[b].axs;
									} else {
										l = 1;
									}
									Act[b].ae = Act[b].ae - 2 * Act[b].adx;
								}
								if ( Act[b].aic == 1 ) {
									l = 1;
								} else {
									Act[b].ax += Act[b].axs;
								}
								Act[b].ae = Act[b].ae + 2 * Act[b].ady;
							}
						}

						// 次の項目へ
						b++;
					}


					// ジャギー補正処理
					if ( (g & AjagMask) == 0 && y <= z ) {
						p = g / AjagScale - 1;
						p = MxS.MinMax( p , 0 , x - 1 );
						byte* pAlpha;
						if ( Param.IndexLayerRGB < 0 ) {

							// Alpha塗りつぶし
							if ( Param.IndexLayerAlpha >= 0 ) {
								// Full coverage sets the alpha layer to ColorA, and partial
								// coverage moves it part way: 0 toward 200 at 8 of 16 gives 100.
								pAlpha = pB + Param.Bitmap.GetIndex( y , p , Param.IndexLayerAlpha );
								e = y;
								while ( e <= z )
								{
									*(pAlpha) = (byte)(*pAlpha + (Param.ColorA - *pAlpha) * MxS.Min( Ajag[e] , AjagTotal ) / AjagTotal);
									pAlpha += Param.Bitmap.SizeP;
									Ajag[e] = 0;
									e++;
								}
							}

						} else if ( Param.IndexLayerAlpha < 0 ) {

							// RGB塗りつぶし
							pAlpha = pB + Param.Bitmap.GetIndex( y , p , Param.IndexLayerRGB );
							e = y;
							while ( e <= z )
							{
								alpha = Param.ColorA * MxS.Min( Ajag[e] , AjagTotal ) / AjagTotal;
								if ( alpha > 0 ) {
									// The increment lets ColorA 255 at full coverage reach 256, so
									// the division by 256 lands exactly on the paint color.
									alpha++;
									int colorB = Param.ColorB;
									int colorR;
									int colorG = Param.ColorG;
									int dstB;
									colorR = Param.ColorR;
									int dstR;
									int dstG;
									dstB = ( pAlpha )[0];
									dstG = ( pAlpha )[1];
									dstR = ( pAlpha )[2];

									// 黒で塗る場合、下地が黒なら白で塗る。
									if ( Param.ColorR == 0 && Param.ColorG == 0 && Param.ColorB == 0 ) {
										if ( dstR < 1 && dstG < 1 && dstB < 1 ) {
											colorB = colorG = colorR = 255;
										}
									}

									( pAlpha )[0] =
										(byte)(  //B
											 dstB +
											( colorB - dstB ) * alpha / 256
											 );
									( pAlpha )[1] =
										(byte)(
											 dstG +
											( colorG - dstG ) * alpha / 256
											 );
									( pAlpha )[2] =
										(byte)(
											 dstR +
											( colorR - dstR ) * alpha / 256
											 );

								}
								pAlpha += Param.Bitmap.SizeP;
								Ajag[e] = 0;
								e++;
							}

						} else {

							// RGB塗りつぶし
							pAlpha = pB + Param.Bitmap.GetIndex( y , p , 0 );
							e = y;
							while ( e <= z )
							{
								// Without that increment, ColorA 255 at full coverage moves a
								// channel 255/256 of the way, so 0 toward 255 ends at 254.
								alpha = Param.ColorA * MxS.Min( Ajag[e] , AjagTotal ) / AjagTotal;
								( pAlpha )[Param.IndexLayerRGB] = (byte)(
									 ( pAlpha )[Param.IndexLayerRGB] +
									( Param.ColorB - ( pAlpha )[Param.IndexLayerRGB] ) * alpha / 256
									 );
								( pAlpha + Param.IndexLayerRGB )[1] = (byte)(
									 ( pAlpha + Param.IndexLayerRGB )[1] +
									( Param.ColorG - ( pAlpha + Param.IndexLayerRGB )[1] ) * alpha / 256
									 );
								( pAlpha + Param.IndexLayerRGB )[2] = (byte)(
									 ( pAlpha + Param.IndexLayerRGB )[2] +
									( Param.ColorR - ( pAlpha + Param.IndexLayerRGB )[2] ) * alpha / 256
									 );
								// A negative Code keeps the larger of the stored and new alpha.
								// Otherwise the layer takes Code as a label wherever alpha exceeds
								// 128, which at ColorA 255 means at least 9 of 16 sub-pixels.
								if ( Param.Code < 0 ) {
									( pAlpha )[Param.IndexLayerAlpha] = (byte)(Math.Max( alpha , (int)( pAlpha )[Param.IndexLayerAlpha] ));
								} else {
									if ( alpha > 128 )
										( pAlpha )[Param.IndexLayerAlpha] = (byte)Param.Code;
								}
								pAlpha += Param.Bitmap.SizeP;
								Ajag[e] = 0;
								e++;
							}
						}

						y = Int32.MaxValue;
						z = Int32.MinValue;
					}
				}
			}
		}
	}
}
