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
			int d;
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
			int w;
			int x;
			int y;
			int z;
			int ae;
			int @as;

			// 
			Param = param;
			
			if ( isFirst ) {
				Boundary.InitBound();
				NumberOfFill = 0;
			}

			d = Param.OffsetData;
			w = Param.Bitmap.SizeX;
			x = Param.Bitmap.SizeY;

			// ジャギー補正の座標サイズを決める。
			AjagScale = MxS.MinMax( Param.AjagScale , 1 , 16 );
			AjagMask = AjagScale - 1;
			AjagTotal = AjagScale * AjagScale;
			AjagSizeX = AjagScale * w;
			AjagSizeY = AjagScale * x;

			// 
			g = Param.MoveX;
			h = Param.MoveY;
			if ( Param.IsScaled ) {
				z = 1;
			} else {
				z = AjagScale;
			}

			//
			e = Param.NumberOfPoint;
			if ( e > 2 ) {
				k = d + MxS.Circular( -1 , e );
				m = d;
				p = d + MxS.Circular( 1 , e );
				q = d + MxS.Circular( 2 , e );
				r = (Param.PolygonData[k].x + g) * z;
				s = (Param.PolygonData[k].y + h) * z;
				v = (Param.PolygonData[m].x + g) * z;
				w = (Param.PolygonData[m].y + h) * z;
				x = (Param.PolygonData[p].x + g) * z;
				y = (Param.PolygonData[p].y + h) * z;
				ae = (Param.PolygonData[q].x + g) * z;
				@as = (Param.PolygonData[q].y + h) * z;
				for ( l = 0 ; l < e ; l++ ) {
					Boundary.SetBound( v , w );
					if ( isExpand ) {
						Expand( r , s , v , w , x , y , ae , @as );
					} else {
						AddLine( r , s , v , w , x , y , ae , @as );
					}
					q = d + MxS.Circular( l + 3 , e );
					r = v;
					s = w;
					v = x;
					w = y;
					x = ae;
					y = @as;
					ae = (Param.PolygonData[q].x + g) * z;
					@as = (Param.PolygonData[q].y + h) * z;
				}

			}

			// 
			if ( isLast ) {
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
			int[] ax = new int[256];
			int[] ay = new int[256];
			int e;
			int h = 5;
			int k;
			int l = 2 * h + 1;
			int m = 2 + l;
			int p = m + 2;

			ax[0] = x0;
			ay[0] = y0;
			ax[p - 1] = x3;
			ay[p - 1] = y3;

			e = 0;
			double q = (double)( x0 );
			double r = (double)( y0 );
			double s = (double)( x1 );
			double v = (double)( y1 );
			double w = (double)( x2 );
			double x = (double)( y2 );
			double y = (double)( x3 );
			double z = (double)( y3 );

			// 中央P1の外側の内挿
			double ae;
			double @as;
			double ag;
			double ah;
			double ap;
			double aq;
			double cp = GeoS.AngleInnerProduct( q , r , s , v , w , x );
			double ar = 0.5 + 0.5 * ( cp - (-0.9) ) / ( 1.0 - 0.9 );
			ar = MxS.MinMax( ar , 0.5 , 1.0 );
			ae = q + ( s - q ) * ar;
			@as = r + ( v - r ) * ar;
			ag = w + ( s - w ) * ar;
			ah = x + ( v - x ) * ar;

			ap = 2.0 * ( s - ae );
			aq = 2.0 * ( v - @as );
			double ai = ae - 2.0 * s + ag;
			double aj = @as - 2.0 * v + ah;
			k = 0;
			while ( k < h + 2 )
			{
				ar = (double)( k ) / (double)( h + 1 );
				ax[1 + k] = (int)( ae + ap * ar + ai * ar * ar );
				ay[1 + k] = (int)( @as + aq * ar + aj * ar * ar );
				k++;
			}

			// 中央P2の外側の内挿
			double ak;
			double al;
			double ao;
			double au;
			double av;
			double aw;
			cp = GeoS.AngleInnerProduct( s , v , w , x , y , z );
			ar = 0.5 + 0.5 * ( cp - (-0.9) ) / ( 1.0 - 0.9 );
			ar = MxS.MinMax( ar , 0.5 , 1.0 );
			ak = s + ( w - s ) * ar;
			al = v + ( x - v ) * ar;
			ao = y + ( w - y ) * ar;
			au = z + ( x - z ) * ar;
			av = 2.0 * ( w - ak );
			aw = 2.0 * ( x - al );
			double at = ak - 2.0 * w + ao;
			double ax0 = al - 2.0 * x + au;
			k = 1;
			while ( k < h + 2 )
			{
				ar = (double)( k ) / (double)( h + 1 );
				ax[1 + h + 1 + k] = (int)( ak + av * ar + at * ar * ar );
				ay[1 + h + 1 + k] = (int)( al + aw * ar + ax0 * ar * ar );
				k++;
			}

			// 逐次内挿
			e = 1;
			while ( e < h + 2 )
			{
				AddLine( ax[( e ) + 0] , ay[( e ) + 0] , ax[( e ) + 1] , ay[( e ) + 1] , ax[( e ) + 2] , ay[( e ) + 2] , ax[( e ) + 3] , ay[( e ) + 3] );
				e++;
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
