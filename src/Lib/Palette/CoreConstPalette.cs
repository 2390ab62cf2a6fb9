/*
 * Reduces a bitmap to a fixed palette of 43 colors, codes 0 to 42, spread over six lightness
 * bands, each with a gray entry and evenly spaced hues. It also snaps any HSL triple to the entry
 * of its band that has the nearest hue. The constructor fills PalR, PalG and PalB through the
 * shared Color object and sets CodeWight. SetHsl reads those arrays and leaves the chosen entry's
 * RGB in Color, where callers read the snapped color back.
 */
using MxS = BRANENO.Lib.MathEx.CoreMath;

namespace BRANENO.Lib.Palette
{
	public class CoreConstPalette
	{
		/// <summary>
		/// 定型PALの範囲
		/// </summary>
		public const int CONST_PALETTE_RANGE = 43;
		/// <summary>
		/// 比較用
		/// </summary>
		private int[] CONST_PALETTE_THL = new int[] { 15 , 59 , 105 , 151 , 197 , 241 , 256 };
		/// <summary>
		/// 色空間
		/// </summary>
		public Color.CoreColorXYZ Color = new Color.CoreColorXYZ( Lib.Color.CoreColorXYZ.Mode.RECT );
		/// <summary>
		/// 赤
		/// </summary>
		public int[] PalR = new int[256];
		/// <summary>
		/// 緑
		/// </summary>
		public int[] PalG = new int[256];
		/// <summary>
		/// 青
		/// </summary>
		public int[] PalB = new int[256];
		/// <summary>
		/// 重み
		/// </summary>
		public byte[] CodeWight = new byte[256];

		/// <summary>
		/// 初期化
		/// </summary>
		public CoreConstPalette()
		{
			int code;
			int g;
			int h;
			int l;
			int s;

			// 色を登録する
			for ( code = 0 ; code < CONST_PALETTE_RANGE ; code++ )
			{
				g = 0;
				h = g;
				l = g;
				s = g;
				if ( code >= 1 ) {
					if ( code < 5 ) {
						// Each band uses the middle lightness between its two thresholds: here 15
						// + 128 * (59 - 15) / 256 = 37. The same formula gives 82, 128, 174 and
						// 219 for the later bands, matching SetHsl.
						l = CONST_PALETTE_THL[0] + ( 128 * ( CONST_PALETTE_THL[1] - CONST_PALETTE_THL[0] ) / 256 );
						if ( code == 1 ) {
							h = s = 0;
						} else {
							// Codes 2 to 4 take hues 0, 84 and 168 at full saturation. The first
							// code of every band, here 1, is that band's gray with hue and
							// saturation 0.
							h = ( code - 2 ) * 84;
							s = 255;
						}
					} else if ( code < 12 ) {
						l = CONST_PALETTE_THL[1] + ( 128 * ( CONST_PALETTE_THL[2] - CONST_PALETTE_THL[1] ) / 256 );
						if ( code == 5 ) {
							h = s = 0;
						} else {
							h = ( code - 6 ) * 42;
							s = 255;
						}
					} else if ( code < 31 ) {
						// The middle band holds gray code 12, six hues 42 apart at saturation 170
						// in codes 13 to 18, and twelve hues 21 apart at saturation 255 in codes
						// 19 to 30.
						l = 128;
						if ( code == 12 ) {
							h = s = 0;
						} else {
							if ( code < 19 ) {
								h = ( code - 13 ) * 42;
								s = 170;
							} else {
								h = ( code - 19 ) * 21;
								s = 255;
							}
						}
					} else if ( code < 38 ) {
						l = CONST_PALETTE_THL[3] + ( 128 * ( CONST_PALETTE_THL[4] - CONST_PALETTE_THL[3] ) / 256 );
						if ( code == 31 ) {
							h = s = 0;
						} else {
							h = ( code - 32 ) * 42;
							s = 255;
						}
					} else if ( code < 42 ) {
						l = CONST_PALETTE_THL[4] + ( 128 * ( CONST_PALETTE_THL[5] - CONST_PALETTE_THL[4] ) / 256 );
						if ( code == 38 ) {
							h = s = 0;
						} else {
							h = ( code - 39 ) * 84;
							s = 255;
						}
					} else {
						// Code 42 is white; code 0 skips every branch and keeps hue, saturation
						// and lightness at 0.
						l = 255;
					}
				}
				// The band values go through the color object's tables before SetHsl, and the
				// resulting RGB becomes the palette entry.
				h = Color.TblXyzToHslH[h];
				l = Color.TblXyzToHslL[l];
				s = Color.TblXyzToHslS[s];
				Color.SetHsl( h , s , l );
				PalR[code] = Color.R;
				PalG[code] = Color.G;
				PalB[code] = Color.B;
			}

			// 重み付けの情報を登録する。
			SetCodeWight( 2 , 255 , true );
			// The first call cleared all 43 weights, so every code not listed here keeps weight 0.
			SetCodeWight( 6 , 255 );
			SetCodeWight( 7 , 128 );
			SetCodeWight( 12 , 128 );
			SetCodeWight( 13 , 255 );
			SetCodeWight( 14 , 255 );
			SetCodeWight( 20 , 128 );
			SetCodeWight( 31 , 128 );
			SetCodeWight( 32 , 255 );
			SetCodeWight( 33 , 255 );
			SetCodeWight( 38 , 128 );
			SetCodeWight( 39 , 255 );
			SetCodeWight( 40 , 128 );
			SetCodeWight( 41 , 128 );
			SetCodeWight( 42 , 128 );

		}
		/// <summary>
		/// Hslから定形Colorコードに変換して、スペクトル色を登録する。
		/// </summary>
		/// <param name="h">色相</param>
		/// <param name="s">彩度</param>
		/// <param name="l">明度</param>
		/// <returns></returns>
		public int SetHsl( int h , int s , int l )
		{
			int code;
			int oh;

			//
			if ( l < CONST_PALETTE_THL[0] ) {
				code = 0;
				s = h = l = 0;
			} else {
				if ( l < CONST_PALETTE_THL[1] ) {
					l = CONST_PALETTE_THL[0] + ( 128 * ( CONST_PALETTE_THL[1] - CONST_PALETTE_THL[0] ) / 256 );
					// In each band, saturation below 64 selects the gray code; otherwise
					// saturation is forced to the band's value and the hue is rounded to the
					// nearest slot.
					if ( s < 64 ) {
						h = s = 0;
						code = 1;
					} else {
						s = 255;
						// Adding half a slot before dividing rounds to the nearest hue: h = 130
						// gives (130 + 42) / 84 = 2, so hue 168 and code 4.
						oh = MxS.Circular( ( h + 42 ) / 84 , 3 );
						h = oh * 84;
						code = 2 + oh;
					}
				} else if ( l < CONST_PALETTE_THL[2] ) {
					l = CONST_PALETTE_THL[1] + ( 128 * ( CONST_PALETTE_THL[2] - CONST_PALETTE_THL[1] ) / 256 );
					if ( s < 64 ) {
						h = s = 0;
						code = 5;
					} else {
						s = 255;
						oh = MxS.Circular( ( h + 21 ) / 42 , 6 );
						h = oh * 42;
						code = 6 + oh;
					}
				} else if ( l < CONST_PALETTE_THL[3] ) {
					l = 128;
					if ( s < 64 ) {
						h = s = 0;
						code = 12;
					} else {
						// A second cut at 160 chooses between the six hues at saturation 170 and
						// the twelve hues 21 apart. For example, h = 100 with s = 200 gives (100 +
						// 10) / 21 = 5, so code 24.
						if ( s < 160 ) {
							s = 170;
							oh = MxS.Circular( ( h + 21 ) / 42 , 6 );
							h = oh * 42;
							code = 13 + oh;
						} else {
							s = 255;
							oh = MxS.Circular( ( h + 10 ) / 21 , 12 );
							h = oh * 21;
							code = 19 + oh;
						}
					}
				} else if ( l < CONST_PALETTE_THL[4] ) {
					l = CONST_PALETTE_THL[3] + ( 128 * ( CONST_PALETTE_THL[4] - CONST_PALETTE_THL[3] ) / 256 );
					if ( s < 64 ) {
						code = 31;
						h = s = 0;
					} else {
						s = 255;
						oh = MxS.Circular( ( h + 21 ) / 42 , 6 );
						h = oh * 42;
						code = 32 + oh;
					}
				} else if ( l < CONST_PALETTE_THL[5] ) {
					l = CONST_PALETTE_THL[4] + ( 128 * ( CONST_PALETTE_THL[5] - CONST_PALETTE_THL[4] ) / 256 );
					if ( s < 64 ) {
						code = 38;
						h = s = 0;
					} else {
						s = 255;
						oh = MxS.Circular( ( h + 42 ) / 84 , 3 );
						h = oh * 84;
						code = 39 + oh;
					}
				} else {
					h = s = 0;
					l = 255;
					code = 42;
				}
			}
			Color.SetRgb( PalR[code] , PalG[code] , PalB[code] );

			//
			return code;
		}
		/// <summary>
		/// コードに重みを設定する。
		/// </summary>
		/// <param name="code">コード</param>
		/// <param name="wight">重み</param>
		/// <param name="isFirst">初期化</param>
		public void SetCodeWight( int code , byte wight , bool isFirst = false )
		{

			// 
			MxS.MinMaxLimit( ref code , 0 , 42 );

			// 
			if ( isFirst ) {
				// isFirst zeroes the weights of codes 0 to 42 before the given code is set;
				// entries 43 to 255 are left as they are.
				for ( int e = 0 ; e < CONST_PALETTE_RANGE ; e++ )
				{
					CodeWight[e] = 0;
				}
			}

			//
			CodeWight[code] = wight;
		}

	}
}
