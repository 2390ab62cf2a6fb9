/*
 * Reduces a bitmap's colors to a small palette by clustering sampled pixels in the XYZ space of a
 * shared color object. It then labels every pixel with its cluster code and can paint the palette
 * colors back. Setup must run first: it fills the cluster model, the palette arrays with one extra
 * white entry at index NumberOfColor, and the pairwise distance table. MakeCode writes codes into
 * a byte layer and counts them in Histgram. MakeBackCode, or a mask given to MakeCode, sets
 * BackCode, which PaintCode renders as white. Color and Data are scratch state reused by every
 * call.
 */
using System;
using MxS = BRANENO.Lib.MathEx.CoreMath;
using BmpS = BRANENO.Lib.Bitmap.CoreBitmapLayer;

namespace BRANENO.Lib.Palette
{
	public class CorePalette
	{
		/// <summary>
		/// 色数
		/// </summary>
		public int NumberOfColor;
		/// <summary>
		/// パレット数
		/// </summary>
		public int NumberOfPalette;
		/// <summary>
		/// 背景コード
		/// </summary>
		public int BackCode;
		/// <summary>
		/// 区別
		/// </summary>
		public byte[] Data = new byte[8];
		/// <summary>
		/// R
		/// </summary>
		public int[] PalR = new int[256];
		/// <summary>
		/// G
		/// </summary>
		public int[] PalG = new int[256];
		/// <summary>
		/// B
		/// </summary>
		public int[] PalB = new int[256];
		/// <summary>
		/// H
		/// </summary>
		public int[] PalH = new int[256];
		/// <summary>
		/// S
		/// </summary>
		public int[] PalS = new int[256];
		/// <summary>
		/// L
		/// </summary>
		public int[] PalL = new int[256];
		/// <summary>
		/// ヒストグラム
		/// </summary>
		public int[] Histgram = new int[256];
		/// <summary>
		/// 色間距離
		/// </summary>
		public byte[,] Distance = new byte[256 , 256];
		/// <summary>
		/// 最大距離
		/// </summary>
		public int MaxDistance;
		/// <summary>
		/// 色空間
		/// </summary>
		private Color.CoreColorXYZ Color = new Color.CoreColorXYZ( Lib.Color.CoreColorXYZ.Mode.RECT );
		/// <summary>
		/// クラスター
		/// </summary>
		private Clustering.CoreClustering Cluster = new Clustering.CoreClustering();
		/// <summary>
		/// 定型パレット
		/// </summary>
		private CoreConstPalette ConstPalette = new CoreConstPalette();

		/// <summary>
		/// 初期化
		/// </summary>
		/// <param name="bitmap">ビットマップ</param>
		/// <param name="colors">色数</param>
		/// <param name="layerR">Rレイヤ</param>
		/// <param name="layerG">Gレイヤ</param>
		/// <param name="layerB">Bレイヤ</param>
		/// <param name="step">ステップ</param>
		/// <param name="minDist">最小距離</param>
		/// <param name="loops">反復回数</param>
		/// <param name="merge">併合率</param>
		/// <param name="reso">微小回数</param>
		/// <param name="useConstPalette">定型パレット使用フラグ</param>
		public unsafe void Setup( BmpS bitmap , int colors , int layerR = 2 , int layerG = 1 , int layerB = 0 , int step = 1 , int minDist = 16 , int loops = 20 , int merge = 2 , int reso = 2 , bool useConstPalette = false )
		{
			int a;
			int b;
			int c;

			// 色数を制限する。
			MxS.MinMaxLimit( ref colors , 2 , 255 );
			// The color count is held to 2 through 255 so the white background entry at index
			// NumberOfColor still fits a byte code. step, from 1 to 16, is the pixel stride used
			// when sampling.
			MxS.MinMaxLimit( ref step , 1 , 16 );

			// 
			Cluster.Setup( 3 , 0 , colors , bitmap.SizeX / step * (bitmap.SizeY / step) , minDist , 1 , false );

			// サンプル登録
			fixed ( byte* pB = &bitmap.Bitmap[0] ) {
				// Sampling takes every step-th pixel in both directions, moving pArray by SizeP
				// bytes per pixel times step. With step 2, a 100 by 80 image gives 50 * 40 = 2000
				// samples.
				b = 0;
				while ( b < bitmap.SizeY )
				{
					byte* pArray = pB + bitmap.GetIndex( 0 , b , 0 );
					a = 0;
					while ( a < bitmap.SizeX )
					{
						Color.SetRgb( pArray[layerR] , pArray[layerG] , pArray[layerB] );
						// With useConstPalette, each sample is first snapped to the fixed palette
						// through its HSL, and the snapped color's XYZ is clustered instead of the
						// pixel's own.
						if ( useConstPalette ) {
							ConstPalette.SetHsl( Color.HH , Color.SS , Color.LL );
							Data[0] = (byte)(ConstPalette.Color.X);
							Data[1] = (byte)(ConstPalette.Color.Y);
							Data[2] = (byte)(ConstPalette.Color.Z);
						} else {
							Data[0] = (byte)(Color.X);
							Data[1] = (byte)(Color.Y);
							Data[2] = (byte)(Color.Z);
						}
						Cluster.AddSample( Data );
						pArray += bitmap.SizeP * step;
						a += step;
					}
					b += step;
				}
			}

			//　クラスタリング実行
			Cluster.Exe( loops , merge , reso );

			//
			NumberOfColor = Cluster.NumberOfCluster;
			// One extra palette slot holds the white background entry written just below.
			NumberOfPalette = NumberOfColor + 1;
			c = 0;
			while ( c < NumberOfColor )
			{
				Color.SetXyz( (int)(Cluster.GetCluster( c , 0 )) , (int)(Cluster.GetCluster( c , 1 )) , (int)(Cluster.GetCluster( c , 2 )) );
				PalR[c] = Color.R;
				PalG[c] = Color.G;
				PalB[c] = Color.B;
				PalH[c] = Color.H;
				PalS[c] = Color.S;
				PalL[c] = Color.L;
				c++;
			}

			// 背景色を登録する。
			PalR[c] = 255;
			PalG[c] = 255;
			PalB[c] = 255;
			PalH[c] = 0;
			PalS[c] = 0;
			PalL[c] = 255;

			//　色間距離を登録する。
			MaxDistance = 0;
			// The table covers codes 0 through NumberOfColor. The diagonal and the background
			// entry's row and column stay 0. Other cells hold the square root of Color.Distance
			// capped at 255, so a root of 300 is stored as 255; MaxDistance is the largest of
			// those cells.
			b = 0;
			while ( b <= NumberOfColor )
			{
				if ( b < NumberOfColor ) {
					Color.SetRgb( PalR[b] , PalG[b] , PalB[b] );
					a = 0;
					while ( a <= NumberOfColor )
					{
						if ( a < NumberOfColor && a != b ) {
							Distance[b , a] = (byte)(MxS.Min( 255 , (int)(Math.Sqrt( Color.Distance(PalR[a] , PalG[a] , PalB[a] ) )) ));
							MaxDistance = MxS.Max( MaxDistance , (int)(Distance[b , a]) );
						} else {
							Distance[b , a] = 0;
						}
						a++;
					}
				} else {
					a = 0;
					while ( a <= NumberOfColor )
					{
						Distance[b , a] = 0;
						a++;
					}
				}
				b++;
			}

			//	ヒストグラムクリア
			c = 0;
			while ( c < NumberOfPalette )
			{
				Histgram[c] = 0;
				c++;
			}

		}
		/// <summary>
		/// 色からコードを取得する。
		/// </summary>
		/// <param name="r">R</param>
		/// <param name="g">G</param>
		/// <param name="b">B</param>
		/// <returns></returns>
		public int GetCode( int r , int g , int b )
		{

			//
			Color.SetRgb( r , g , b );
			// The code is the cluster label for the color's XYZ, so this is only meaningful after
			// Setup, and it overwrites the shared Color and Data.
			Data[0] = (byte)(Color.X);
			Data[1] = (byte)(Color.Y);
			Data[2] = (byte)(Color.Z);
			return Cluster.GetLabel( Data );
		}
		/// <summary>
		/// コードの作成を行う。
		/// </summary>
		/// <param name="bitmap">ビットマップ</param>
		/// <param name="layerCode">コードレイヤ</param>
		/// <param name="layerR">Rレイヤ</param>
		/// <param name="layerG">Gレイヤ</param>
		/// <param name="layerB">Bレイヤ</param>
		/// <param name="layerMask">マスクレイヤ</param>
		public unsafe void MakeCode( BmpS bitmap , int layerCode , int layerR , int layerG , int layerB , int layerMask = -1 )
		{
			int a;
			int b;
			int c;

			// Histgramクリア
			c = 0;
			while ( c < NumberOfPalette )
			{
				Histgram[c] = 0;
				c++;
			}

			// 
			fixed ( byte* pB = &bitmap.Bitmap[0] ) {
				b = 0;
				while ( b < bitmap.SizeY )
				{
					byte* pArray = pB + bitmap.GetIndex( 0 , b , 0 );
					a = 0;
					while ( a < bitmap.SizeX )
					{
						// Without a mask layer every pixel gets its cluster code. With one, pixels
						// whose mask byte is 0 get NumberOfColor, the white background entry, and
						// are counted in Histgram at that index.
						if ( layerMask < 0 ) {
							Color.SetRgb( pArray[layerR] , pArray[layerG] , pArray[layerB] );
							Data[0] = (byte)(Color.X);
							Data[1] = (byte)(Color.Y);
							Data[2] = (byte)(Color.Z);
							c = Cluster.GetLabel( Data );
						} else {
							if ( pArray[layerMask] > 0 ) {
								Color.SetRgb( pArray[layerR] , pArray[layerG] , pArray[layerB] );
								Data[0] = (byte)(Color.X);
								Data[1] = (byte)(Color.Y);
								Data[2] = (byte)(Color.Z);
								c = Cluster.GetLabel( Data );
							} else {
								c = NumberOfColor;
							}
						}
						( pArray + layerCode )[0] = (byte)c;
						Histgram[c]++;
						pArray += bitmap.SizeP;
						a++;
					}
					b++;
				}
				// Only a masked run sets BackCode here; otherwise the value from MakeBackCode or
				// an earlier call stays.
				if ( layerMask >= 0 ) {
					BackCode = NumberOfColor;
				}
			}
		}
		/// <summary>
		/// コードからRGBを取得する。
		/// </summary>
		/// <param name="bitmap">ビットマップ</param>
		/// <param name="layerCode">コードレイヤ</param>
		/// <param name="layerR">Rレイヤ</param>
		/// <param name="layerG">Gレイヤ</param>
		/// <param name="layerB">Bレイヤ</param>
		public unsafe void PaintCode( BmpS bitmap , int layerCode , int layerR , int layerG , int layerB )
		{
			int a;
			int b;
			int c;
			fixed ( byte* pB = &bitmap.Bitmap[0] ) {
				b = 0;
				while ( b < bitmap.SizeY )
				{
					byte* pArray = pB + bitmap.GetIndex( 0 , b , 0 );
					a = 0;
					while ( a < bitmap.SizeX )
					{
						// Pixels whose code equals BackCode are painted white instead of their
						// palette color. After MakeBackCode this whitens the most common border
						// cluster.
						c = ( pArray + layerCode )[0];
						if ( c != BackCode ) {
							( pArray + layerR )[0] = (byte)PalR[c];
							( pArray + layerG )[0] = (byte)PalG[c];
							( pArray + layerB )[0] = (byte)PalB[c];
						} else {
							( pArray + layerR )[0] = 255;
							( pArray + layerG )[0] = 255;
							( pArray + layerB )[0] = 255;
						}
						pArray += bitmap.SizeP;
						a++;
					}
					b++;
				}
			}
		}
		/// <summary>
		/// 背景コードの取得を行う。
		/// </summary>
		/// <param name="bitmap">ビットマップ</param>
		/// <param name="layerCode">コードレイヤ</param>
		public unsafe void MakeBackCode( BmpS bitmap , int layerCode )
		{

			//
			int a;
			int b;
			int c;
			int maxCount;
			int* count = stackalloc int[256];
			// BackCode stays 0 if no border pixel holds a code below NumberOfColor.
			BackCode = 0;
			c = 0;
			while ( c < NumberOfColor )
			{
				count[c] = 0;
				c++;
			}
			fixed ( byte* pB = &bitmap.Bitmap[0] ) {

				// 上下左右の端のもの
				byte* p1 = pB + bitmap.GetIndex( 0 , 0 , 0 );
				// The top and bottom rows are counted in full, then the left and right pixel of
				// every row, so each corner counts twice. For example, a 4 by 3 image tallies 8 +
				// 6 = 14 samples.
				byte* p0 = pB + bitmap.GetIndex( 0 , bitmap.SizeY - 1 , 0 );
				a = 0;
				while ( a < bitmap.SizeX )
				{
					count[p1[layerCode]]++;
					count[p0[layerCode]]++;
					p1 += bitmap.SizeP;
					p0 += bitmap.SizeP;
					a++;
				}
				b = 0;
				while ( b < bitmap.SizeY )
				{
					p1 = pB + bitmap.GetIndex( 0 , b , 0 );
					count[p1[layerCode]]++;
					p1 = pB + bitmap.GetIndex( bitmap.SizeX - 1 , b , 0 );
					count[p1[layerCode]]++;
					b++;
				}
			}

			// 最多のもの
			maxCount = 0;
			c = 0;
			while ( c < NumberOfColor )
			{
				// The strict comparison keeps the lowest code among ties. Only codes below
				// NumberOfColor compete, so a mask's background code is never picked.
				if ( count[c] > maxCount ) {
					maxCount = count[c];
					BackCode = c;
				}
				c++;
			}
		}
		/// <summary>
		/// 色間距離の取得
		/// </summary>
		/// <param name="code1">コード1</param>
		/// <param name="code2">コード2</param>
		/// <returns></returns>
		public byte GetDistance( int code1 , int code2 )
		{

			//
			return Distance[code1 , code2];
		}

	}
}
