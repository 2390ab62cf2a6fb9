/*
 * Paints brush strokes onto a canvas layer whose pixels span several bytes: source colour is read
 * from bytes 3 to 5, the result is blended into bytes 0 to 2, and byte 6 holds a palette code.
 * SetupBrush calls Setup, loads a brush image and packs it into per-line runs of weight and
 * texture bytes centred on the brush's covered pixels, then fills the contrast, texture,
 * colour-shift and wave tables. Scan and Trace then draw with that state, and both do nothing
 * while BrushPixel is 0. Scan stamps the brush on a jittered grid, averaging the source colour
 * under each stamp before painting it back. Trace follows edges between palette regions and paints
 * the brush along each traced path, reusing the wave arrays as its path buffer.
 */
using System;

using BRANENO.Lib.MathEx;

using VpBrush = BRANENO.Vp.Brush.VpBrush;

namespace BRANENO.Vp.Stroke
{	public class VpStroke
	{	// variable
		/// <summary>
		/// Added to the image ID when Setup seeds the random generator.
		/// </summary>
		private const int RandomMagic = 0x7F;
		/// <summary>
		/// Sum of all stored run lengths; Setup resets it, so a SetupBrush that returns -1 leaves
		/// it at 0 and Scan and Trace draw nothing.
		/// </summary>
		public int BrushPixel;
		/// <summary>
		/// Byte 7 of each pixel feeds edge strength in Trace; byte 9 is checked against ScanMinF
		/// and ScanMaxF and indexes the skip-probability and texture tables.
		/// </summary>
		private Lib.Bitmap.CoreBitmapLayer Canvas;
		private int SizeX, SizeY;
		/// <summary>
		/// Extent of the covered brush area taken from StatX and StatY; Scan derives its grid step
		/// from it and SetSinWave its amplitude.
		/// </summary>
		private int BrushSizeX, BrushSizeY;
		/// <summary>
		/// Wave table length, BRUSH_WAVE entries per brush line; Scan picks a random start that
		/// leaves room for BrushIndexNum more entries.
		/// </summary>
		private int BrushRunWaveNum;
		private int BrushIndexNum, BrushIndexStart;
		/// <summary>
		/// BrushIsXrun is true when the brush is taller than wide; its runs then lie along X, one
		/// per row.
		/// </summary>
		private bool BrushIsXrun, DoAntiAlias, DoMasking, DoOverMask, DoHCL, DoEsc;
		private bool IsValidTblTexture;
		private int ModeContrast,
			ScanMinF, ScanMaxF, ScanMinL, ScanMaxL, ScanRandomRGB,
			ScanRandomHue, ScanRandomChroma, ScanRandomLightUp, ScanRandomLightDown, ScanAddHue, ScanAddChroma, ScanAddLight,
			EscCode, EscWight, EscTexture;

		// instance
		private VpBrush Brush = new VpBrush();
		private Lib.Bitmap.CoreBitmapLayer LayerBrush = new Lib.Bitmap.CoreBitmapLayer(10);
		/// <summary>
		/// Scratch RGB/HSL converter shared by Scan and both Twist methods; every use starts with
		/// SetRgb before H, S or L are read.
		/// </summary>
		private Lib.Color.CoreColor Color = new Lib.Color.CoreColor(Lib.Color.eCoreColorFlag.COLOR);
		private Lib.Noise.RandomMD Random = new Lib.Noise.RandomMD();
		/// <summary>
		/// Collect the coordinates of covered brush pixels; dividing their Sum by BrushPixel gives
		/// the centre used to place the runs.
		/// </summary>
		private CoreStat StatX = new CoreStat(), StatY = new CoreStat();

		// array
		private byte[] BrushCode = new byte[256];
		/// <summary>
		/// BrushCode stores two bytes per run pixel, weight then texture, with runs packed back to
		/// back in line order, so every walk through it must step two bytes per run pixel, drawn or
		/// not. These arrays hold, per line, the run start, length, a per-stamp skip mark and the
		/// wave offset.
		/// </summary>
		private int[]
			BrushRunStart = new int[256], BrushRunLength = new int[256], BrushRunSkip = new int[256], BrushRunWave = new int[256];
		/// <summary>
		/// Sub-pixel part of each wave offset in 256ths, used by anti-aliasing.
		/// </summary>
		private byte[] BrushRunWaveFrac = new byte[256];
		/// <summary>
		/// Per palette code, whether its lightness lies in ScanMinL..ScanMaxL; only such codes get
		/// edge marks in Trace.
		/// </summary>
		private bool[] PalValid = new bool[256];
		/// <summary>
		/// Rebuilt by every Scan: variance limits are squared and tripled to match a three-channel
		/// variance, and skip probabilities are in 1/65536 units.
		/// </summary>
		private int[] TblMaxVariance = new int[256], TblMinVariance = new int[256], TblSkipProb = new int[256];
		private byte[] TblContrast = new byte[256], TblTexture = new byte[256];
		/// <summary>
		/// Hue, chroma and lightness remaps; the U and D variants add or subtract the random hue or
		/// light amount and Scan uses them in a 2x2 pattern.
		/// </summary>
		private byte[]
			TblColorH = new byte[256], TblColorC = new byte[256], TblColorL = new byte[256],
			TblColorHU = new byte[256], TblColorHD = new byte[256], TblColorLU = new byte[256], TblColorLD = new byte[256];
		/// <summary>
		/// Offsets added to the summed R+G+B lightness, read as a 4x4 pattern; Scan divides them by
		/// DitherDivide into Dither.
		/// </summary>
		private int[] DitherBase = new int[] { -382, 26, -280, 128, 230, -178, 332, -76, -230, 178, -332, 76, 382, -26, 280, -128 };
		private int[] Dither = new int[16];

		/// <summary>
		/// SetSinWave fills 4, 2 and 1 lines' worth of entries in three segments, seven per line in
		/// total.
		/// </summary>
		public const int BRUSH_WAVE = 7;

		/// <summary>
		/// Each direction fixes the sign of the X and Y grid step and the corner, half a brush
		/// outside the canvas, that the grid starts from.
		/// </summary>
		public const int DOWN_RIGHT = 0;
		public const int UP_RIGHT = 1;
		public const int DOWN_LEFT = 2;
		public const int UP_LEFT = 3;

		/// <summary>
		/// MASK_ON limits both sampling and painting to pixels sharing the stamp's code; MASK_OVER
		/// limits only the sampling.
		/// </summary>
		public const int MASK_OFF = 0;
		public const int MASK_ON = 1;
		public const int MASK_OVER = 2;

		public const int TWIST_OFF = 0;
		public const int TWIST_TOP = 1;
		public const int TWIST_BOTTOM = 2;
		public const int TWIST_BOTH = 3;

		/// <summary>
		/// CONTRAST_RGB maps each averaged channel through TblContrast; CONTRAST_LIGHT maps only
		/// the HSL lightness.
		/// </summary>
		public const int CONTRAST_OFF = 0;
		public const int CONTRAST_RGB = 1;
		public const int CONTRAST_LIGHT = 2;

		/// <summary>
		/// Resets BrushPixel, reseeds the generator from the image ID and caches the canvas and its
		/// size; SetupBrush calls it first.
		/// </summary>
		public void Setup( Base.VpCommonParam param )
		{	BrushPixel = 0;
			Random.Randomize( param.ImageID + RandomMagic );

			Canvas = param.Canvas;
			SizeX = param.Canvas.SizeX;
			SizeY = param.Canvas.SizeY;
		}
		/// <summary>
		/// Returns 0 once the brush runs and per-stroke tables are built, or -1 when the brush
		/// fails to load or no pixel passes the coverage test.
		/// </summary>
		public unsafe int SetupBrush( VpStrokeBrushParam param )
		{	int i, j, ns, ne, x, lx, ly, SizeR, RunEnd, RunStart, BrushDensity, px, py, RunLength,
				pc, pcp, NumberOfV;
			double ScalePower;
			byte* pb, pt;

			Setup( param.Common );

			ScalePower = param.ScalePower / 1000.0;

			// Brush radius is (canvas SizeR times Scale/1000) raised to ScalePower/1000; SizeR
			// 500, Scale 200 and ScalePower 1000 give 100.
			SizeR = (int)System.Math.Pow( (double)param.Common.Canvas.SizeR * param.Scale / 1000.0, ScalePower );

			// A failed load returns -1 with BrushPixel still 0 from Setup.
			if (!Brush.Load( param.Common.FileData, param.Name + ".brs", LayerBrush, SizeR, param.MinLength )) return ( -1 );

			lx = LayerBrush.SizeX; ly = LayerBrush.SizeY;
			// Runs follow the shorter side: a 20 by 40 brush gets 40 horizontal runs of at most 20
			// pixels.
			if (lx < ly) { BrushIsXrun = true; BrushIndexNum = ly; }
			else { BrushIsXrun = false; BrushIndexNum = lx; }
			BrushRunWaveNum = BrushIndexNum * BRUSH_WAVE;

			// Two bytes per brush pixel is the most the packed runs can need.
			CoreMath.InitArray( ref BrushCode, (byte)0, 2 * lx * ly );
			CoreMath.InitArray( ref BrushRunStart, 0, BrushIndexNum );
			CoreMath.InitArray( ref BrushRunLength, 0, BrushIndexNum );
			CoreMath.InitArray( ref BrushRunSkip, 0, BrushIndexNum );

			CoreMath.InitArray( ref BrushRunWave, 0, BrushRunWaveNum );
			CoreMath.InitArray( ref BrushRunWaveFrac, (byte)0, BrushRunWaveNum );

			// Weight scale is clamped to 0..256 and texture gain has only a floor of 0; Wight 50
			// gives 128, so a coverage byte of 200 stores weight 100.
			NumberOfV = CoreMath.MinMax( 256 * param.Wight / 100, 0, 256 );
			BrushDensity = CoreMath.Max( 0, 256 * param.TexPow / 100 );
			if (BrushIsXrun) { ns = ly; ne = lx; }
			else { ns = lx; ne = ly; }
			StatX.Init(); StatY.Init();
			fixed (byte * p00 = &LayerBrush.Bitmap[0], p10 = &BrushCode[0])
			{	BrushPixel = 0; px = py = 0;
				pt = p10;
				for (i = 0; i < ns; i++)
				{	if (BrushIsXrun) py = i; else px = i;

					RunStart = ne; RunEnd = 0;
					// Find the first and last pixel along the line whose coverage byte exceeds 32;
					// a line with none keeps RunStart = ne and RunEnd = 0, so its length clamps to
					// 0 and nothing is stored.
					for (j = 0; j < ne; j++)
					{	if (BrushIsXrun) px = j; else py = j;
						pb = p00 + LayerBrush.GetIndex(px, py, 0);
						if (pb[2] > 32)
						{	CoreMath.MaxLimit( ref RunStart, j );
							CoreMath.MinLimit( ref RunEnd, j );
							StatX.Set( px ); StatY.Set( py );
						}
					}
					RunLength = CoreMath.Max(0, RunEnd - RunStart + 1);

					// Every pixel between the first and last covered one is stored, including weak
					// pixels inside the run.
					for (j = RunStart; j <= RunEnd; j++)
					{	if (BrushIsXrun) px = j; else py = j;
						pb = p00 + LayerBrush.GetIndex(px, py, 0);

						pc = NumberOfV * pb[2] / 256;

						// Texture stays centred on 128 and is scaled around it: with TexPow 50 a
						// texture byte of 228 becomes 128 + 100*128/256 = 178, then clamped to
						// 0..255.
						pcp = (128 + (pb[1] - 128)*BrushDensity / 256 );
						CoreMath.MinMaxLimit( ref pcp, 0, 255 );

						*pt++ = (byte)pc; *pt++ = (byte)pcp;
					}

					BrushRunLength[i] = RunLength;
					BrushRunStart[i] = RunStart;
					BrushPixel += RunLength;
				}
			}

			// Run starts are shifted to be relative to the centroid along the runs, and
			// BrushIndexStart places the lines around it, so stamps are centred on their position.
			if (BrushPixel <= 0) { return ( -1 ); }
			else if (BrushPixel > 0)
			{	px = StatX.Sum / BrushPixel; py = StatY.Sum / BrushPixel;
				if (BrushIsXrun) { BrushIndexStart = -py; }
				else { BrushIndexStart = -px; }
				for (i = 0; i < BrushIndexNum; i++) if (BrushIsXrun) BrushRunStart[i] -= px; else BrushRunStart[i] -= py;
				BrushSizeX = StatX.Length(); BrushSizeY = StatY.Length();
			}

			// MASK_OVER turns on both DoMasking and DoOverMask.
			DoAntiAlias = param.DoAntiAlias != 0;
			DoMasking = param.MaskingMode != 0;
			DoOverMask = param.MaskingMode == MASK_OVER;

			ModeContrast = param.ContrastMode;

			EscCode = param.Common.Palette.BackCode; EscWight = param.EscWight; EscTexture = param.EscTexture;
			// Background-code adjustments only apply when masking supplies a stamp code to compare
			// with.
			DoEsc = (DoMasking) && ((EscWight != 0) || (EscTexture != 0));

			ScanMinF = param.MinF; ScanMaxF = param.MaxF;
			// Scan compares these with R+G+B plus dither, Trace with palette and averaged
			// lightness; MinL 0 gives -382 and each step adds 6.
			ScanMinL = param.MinL * 6 - 382; ScanMaxL = param.MaxL * 6 - 382;

			ScanRandomRGB = CoreMath.Max( 0, param.RandRGB );
			ScanRandomHue = CoreMath.Max( 0, param.RandH );
			ScanRandomChroma = CoreMath.Max( 0, param.RandC );
			ScanRandomLightUp = CoreMath.Max( 0, param.RandLU );
			ScanRandomLightDown = CoreMath.Max( 0, param.RandLD );
			ScanAddHue = param.AddH; ScanAddChroma = param.AddC; ScanAddLight = param.AddL;

			// The tables are built only if some hue, chroma or light shift is set; otherwise they
			// are identity maps and DoHCL stays false, so the HSL round trip is skipped.
			if ((ScanRandomHue != 0) || (ScanRandomChroma != 0) || (ScanRandomLightUp != 0) || (ScanRandomLightDown != 0) || (ScanAddHue != 0) || (ScanAddChroma != 0) || (ScanAddLight != 0))
			{	DoHCL = true;
				for (i = 0; i < 256; i++)
				{	TblColorH[i] = (byte)CoreMath.Circular( i + ScanAddHue, 252 );
					x = i + ScanAddChroma; CoreMath.MinMaxLimit( ref x, 0, 255 ); TblColorC[i] = (byte)x;
					x = i + ScanAddLight; CoreMath.MinMaxLimit( ref x, 0, 255 ); TblColorL[i] = (byte)x;
					TblColorHU[i] = (byte)CoreMath.Circular( i + ScanAddHue + ScanRandomHue, 252 );
					TblColorHD[i] = (byte)CoreMath.Circular( i + ScanAddHue - ScanRandomHue, 252 );
					x = i + ScanAddLight + ScanRandomLightUp; CoreMath.MinMaxLimit( ref x, 0, 255 ); TblColorLU[i] = (byte)x;
					x = i + ScanAddLight - ScanRandomLightDown; CoreMath.MinMaxLimit( ref x, 0, 255 ); TblColorLD[i] = (byte)x;
				}
			}
			else { DoHCL = false;
				for (i = 0; i < 256; i++)
				{	TblColorH[i] = TblColorC[i] = TblColorL[i] = TblColorHU[i] = TblColorHD[i] = TblColorLU[i] = TblColorLD[i] = (byte)i; }
			}

			// Contrast and texture tables are copied into local arrays read by Scan and Trace.
			param.TblContrast.Out( TblContrast );
			param.TblTexture.Out( TblTexture );
			IsValidTblTexture = param.TblTexture.IsValid;
			// Without a positive WaveAmp the wave table stays zero from InitArray, so runs are not
			// displaced.
			if (param.WaveAmp > 0)
			{	SetSinWave( param.WaveAmp * 0.01, param.WaveFrq * 0.01 ); }

			return ( 0 );
		}
		/// <summary>
		/// Fills the wave table with a sine whose amplitude decays over three segments: 4 lines'
		/// worth from amp to amp/2, 2 from amp/2 to amp/4, and 1 from amp/4 to amp/8. Each segment
		/// advances the phase by the whole frq times 6.28, so shorter segments oscillate faster per
		/// entry, and the phase carries on between segments.
		/// </summary>
		public void SetSinWave( double amp, double frq )
		{	int i, k, ns, ne;
			double sp, fr, ra, a1, a2;

			// amp arrives as a fraction and is scaled by the brush's extent along its runs.
			if (BrushIsXrun) amp *= BrushSizeX; else amp *= BrushSizeY;
			frq *= 6.28;

			sp = 0; ns = 0; ne = BrushIndexNum * 4; a1 = amp; a2 = amp * 0.5;
			fr = frq / (ne - ns);
			for (i = ns; i < ne; i++)
			{	ra = (a1 + (a2 - a1)*(i - ns) / (ne - ns)) * System.Math.Sin( sp );
				// Integer part by truncation, fraction in 256ths measured from Floor: 2.25 gives 2
				// and 64, while -2.25 gives -2 and 192.
				BrushRunWave[i] = (int)ra;
				k = (int)(256.0 * (ra - System.Math.Floor( ra )));
				BrushRunWaveFrac[i] = (byte)k;
				sp += fr;
			}
			ns = ne; ne += BrushIndexNum * 2; a1 = a2; a2 = amp * 0.25; fr = frq / (ne - ns);
			for (i = ns; i < ne; i++)
			{	ra = (a1 + (a2 - a1)*(i - ns) / (ne - ns)) * System.Math.Sin( sp );
				BrushRunWave[i] = (int)ra;
				k = (int)(256 * (ra - System.Math.Floor( ra )));
				BrushRunWaveFrac[i] = (byte)k;
				sp += fr;
			}
			ns = ne; ne += BrushIndexNum; a1 = a2; a2 = amp * 0.125; fr = frq / (ne - ns);
			for (i = ns; i < ne; i++)
			{	ra = (a1 + (a2 - a1)*(i - ns) / (ne - ns)) * System.Math.Sin( sp );
				BrushRunWave[i] = (int)ra;
				k = (int)(256 * (ra - System.Math.Floor( ra )));
				BrushRunWaveFrac[i] = (byte)k;
				sp += fr;
			}
		}
		/// <summary>
		/// For each accepted grid point it walks the brush footprint once to average source colour,
		/// then, if the stamp passes the filters, adjusts that colour and walks the same footprint
		/// again, blending it into the output bytes with each brush pixel's weight and texture.
		/// </summary>
		public unsafe void Scan( VpStrokeScanParam param )
		{	int i, j, m, n, x, y, ix, iy, pa, pb, pc, pd, pg, pj, pk, nd, ne, ipx, ipy, ipz, CountH, CountV,
				StepX, StepY, RandX, RandY, SizeR, AddX, AddY, StartX, EndX, StartY, EndY, PosX, PosY, CenterX, CenterY,
				SkipVector, NoiseF, RunNum, PixNum, SumF, SumR, SumG, SumB, MinF, MaxF, AvgR, AvgG, AvgB, Light,
				Wave, Frac, Weight, Texture, vr, vg, vb;
			long StatV;
			byte* pt, pPix;

			SkipVector = param.SkipVector;
			NoiseF = param.NoiseF;
			// Grid step is a percentage of brush size, at least 1 pixel, and jitter a percentage
			// of the step.
			StepX = CoreMath.Max(1, BrushSizeX * param.StepX / 100);
			StepY = CoreMath.Max(1, BrushSizeY * param.StepY / 100);
			RandX = StepX * param.RandX / 100; RandY = StepY * param.RandY / 100;
			if (BrushPixel <= 0) { return; }
			SizeR = CoreMath.Max( 1, param.DitherDivide );
			// DitherDivide below 1 counts as 1.
			for (ix = 0; ix < 16; ix++) { Dither[ix] = DitherBase[ix] / SizeR; }
			// Probabilities are in 1/65536 units compared with 16-bit random values; Probably 100
			// gives 65536, so every grid point is stamped.
			ipy = (int)(65536.0 * param.Probably / 100); ipz = 65536 * param.MinSkipProb / 100;
			ipx = 65536 * param.MaxSkipProb / 100;
			for (ix = 0; ix < 256; ix++)
			{	TblSkipProb[ix] = ipz + (ipx - ipz) * param.TblSkipProb.Tbl[ix] / 256;
				if (param.TblMinVariance.IsValid) TblMinVariance[ix] = param.TblMinVariance.Tbl[ix] * param.TblMinVariance.Tbl[ix] * 3; else TblMinVariance[ix] = 0;
				// An invalid max table or an entry of 255 means no upper variance limit.
				if (param.TblMaxVariance.IsValid && param.TblMaxVariance.Tbl[ix] < 255) TblMaxVariance[ix] = param.TblMaxVariance.Tbl[ix] * param.TblMaxVariance.Tbl[ix] * 3; else TblMaxVariance[ix] = int.MaxValue;
			}
			// The grid starts half a brush outside one edge and ends half a brush past the other,
			// so stamps reach the border; any other direction draws nothing.
			switch (param.Direction)
			{	case UP_RIGHT:
					AddX = StepX; StartX = -BrushSizeX / 2; EndX = SizeX + BrushSizeX / 2;
					AddY = StepY; StartY = -BrushSizeY / 2; EndY = SizeY + BrushSizeY / 2; break;
				case DOWN_LEFT:
					AddX = -StepX; StartX = SizeX + BrushSizeX / 2; EndX = -BrushSizeX / 2;
					AddY = -StepY; StartY = SizeY + BrushSizeY / 2; EndY = -BrushSizeY / 2; break;
				case UP_LEFT:
					AddX = -StepX; StartX = SizeX + BrushSizeX / 2; EndX = -BrushSizeX / 2;
					AddY = StepY; StartY = -BrushSizeY / 2; EndY = SizeY + BrushSizeY / 2; break;
				case DOWN_RIGHT:
					AddX = StepX; StartX = -BrushSizeX / 2; EndX = SizeX + BrushSizeX / 2;
					AddY = -StepY; StartY = SizeY + BrushSizeY / 2; EndY = -BrushSizeY / 2; break;
				default:
					return;
			}
			// Grid points per axis including both ends: width 100, BrushSizeX 20 and step 10 give
			// |110 - (-10)|/10 + 1 = 13.
			CountH = System.Math.Abs( EndX - StartX ) / StepX + 1; CountV = System.Math.Abs( EndY - StartY ) / StepY + 1;
			CenterX = SizeX / 2; CenterY = SizeY / 2;
			// pj -1 lets every pixel pass the code test; it changes only when DoMasking.
			pj = -1;

			fixed (byte* pp00 = &Canvas.Bitmap[0], p10 = &BrushCode[0])
			{	PosY = StartY;
				for (i = 0; i < CountV; i++)
				{	PosX = StartX;
					for (j = 0; j < CountH; j++)
					{	if (Random.RandomShift( 16 ) <= ipy)
						{	pa = PosX + RandX * Random.RandomInt( 256 ) / 512 - RandX / 4;
							pb = PosY + RandY * Random.RandomInt( 256 ) / 512 - RandY / 4;
							// Random wave start chosen so pc + m stays below BrushRunWaveNum for
							// every line m.
							pc = (BrushRunWaveNum - BrushIndexNum) * Random.RandomShift( 16 ) / 65536;
							m = CoreMath.MinMax( pa, 0, SizeX - 1 ); n = CoreMath.MinMax( pb, 0, SizeY - 1 );
							if (param.TblPeripheralProb.IsValid)
							{	pd = CoreMath.Min( 255, 256 * System.Math.Abs( pa - CenterX ) / SizeX + 256 * System.Math.Abs( pb - CenterY ) / SizeY );
								if (Random.RandomInt( 256 ) > param.TblPeripheralProb.Tbl[pd]) { goto L1; }
							}
							// The clamped centre pixel supplies the skip probability and, when
							// masking, the stamp code pj.
							pPix = pp00 + Canvas.GetIndex( m, n, 0 );
							pk = pPix[9]; pg = TblSkipProb[pk];
							if (DoMasking) { pj = pPix[6]; }
							StatV = 0L; RunNum = nd = MaxF = PixNum = SumF = SumB = SumG = SumR = 0; MinF = 255;
							// Marks are cleared only when skipping can happen; with pg 0 none are
							// set and the drawing pass tests pg first, so stale marks are ignored.
							if (pg > 0) { for (m = 0; m < BrushIndexNum; m++) BrushRunSkip[m] = 0; }
							for (m = 0; m < BrushIndexNum; m++)
							{	if ((m > 0) && (BrushRunSkip[m - 1] == 0) && (Random.RandomShift( 16 ) < pg))
								{	BrushRunSkip[m] = 1; nd++; }
								else if (BrushIsXrun)
								{	y = pb + BrushIndexStart - nd + m;
									if ((y >= 0) && (y < SizeY))
									{	ix = CoreMath.Max( 0, pa + BrushRunStart[m] + BrushRunWave[pc + m] - nd * SkipVector );
										iy = CoreMath.Min( SizeX, ix + BrushRunLength[m] );
										pPix = pp00 + Canvas.GetIndex( ix, y, 0 );
										for (x = ix; x < iy; x++)
										{	ne = pPix[9]; if ((ne < ScanMinF) || (ne > ScanMaxF)) goto L1;
											if ((pj < 0) || (pPix[6] == pj))
											{	vb = pPix[3]; vg = pPix[4]; vr = pPix[5]; SumB += vb; SumG += vg; SumR += vr;
												StatV += vb * vb + vg * vg + vr * vr; PixNum++; SumF += ne;
												CoreMath.MinLimit( ref MaxF, ne ); CoreMath.MaxLimit( ref MinF, ne );
											}
											pPix += Canvas.SizeP;
										}
									}
								}
								else
								{	x = pa + BrushIndexStart - nd + m;
									if ((x >= 0) && (x < SizeX))
									{	iy = CoreMath.Max( 0, pb + BrushRunStart[m] + BrushRunWave[pc + m] - nd * SkipVector );
										ix = CoreMath.Min( SizeY, iy + BrushRunLength[m] );
										for (y = iy; y < ix; y++)
										{	pPix = pp00 + Canvas.GetIndex( x, y, 0 );
											ne = pPix[9]; if ((ne < ScanMinF) || (ne > ScanMaxF)) goto L1;
											if ((pj < 0) || (pPix[6] == pj))
											{	vb = pPix[3]; vg = pPix[4]; vr = pPix[5]; SumB += vb; SumG += vg; SumR += vr;
												StatV += vb * vb + vg * vg + vr * vr; PixNum++; SumF += ne;
												CoreMath.MinLimit( ref MaxF, ne ); CoreMath.MaxLimit( ref MinF, ne );
											}
										}
									}
								}
								// RunNum ends equal to BrushIndexNum whenever the loop completes.
								RunNum++;
							}
							if (PixNum > 0)
							{	AvgR = SumR / PixNum; AvgG = SumG / PixNum; AvgB = SumB / PixNum;
								// Dither is picked by the low two bits of the column and row
								// counters.
								Light = AvgR + AvgG + AvgB + Dither[((j & 3) + (((i & 3) << 2)))];
								if ((Light >= ScanMinL) && (Light <= ScanMaxL))
								{	pk = SumF / PixNum;
									if (NoiseF > 0) { pk += Random.RandomPlusMinus( NoiseF ); CoreMath.MinMaxLimit( ref pk, 0, 255 ); }
									if ((param.TblMinVariance.IsValid) || (param.TblMaxVariance.IsValid))
									{	StatV = (StatV - (long)PixNum * ((AvgB * AvgB) + (AvgG * AvgG) + (AvgR * AvgR))) / PixNum;
										if ((StatV > TblMaxVariance[MaxF]) || (StatV < TblMinVariance[MinF])) { goto L1; }
									}
									if (ModeContrast == CONTRAST_RGB) { AvgR = TblContrast[AvgR]; AvgG = TblContrast[AvgG]; AvgB = TblContrast[AvgB]; }
									else if (ModeContrast == CONTRAST_LIGHT)
									{	Color.SetRgb( AvgR, AvgG, AvgB ); Color.SetHsl( Color.H, Color.S, TblContrast[Color.L] );
										AvgR = Color.R; AvgG = Color.G; AvgB = Color.B;
									}
									if (DoHCL)
									{	Color.SetRgb( AvgR, AvgG, AvgB ); pd = ( (j & 1) + ( ( (i & 1) << 1 ) ) );
										switch (pd)
										{	case 0: Color.H = TblColorHU[Color.H]; Color.S = TblColorC[Color.S]; Color.L = TblColorL[Color.L]; break;
											case 1: Color.H = TblColorH[Color.H]; Color.S = TblColorC[Color.S]; Color.L = TblColorLU[Color.L]; break;
											case 2: Color.H = TblColorH[Color.H]; Color.S = TblColorC[Color.S]; Color.L = TblColorLD[Color.L]; break;
											case 3: Color.H = TblColorHD[Color.H]; Color.S = TblColorC[Color.S]; Color.L = TblColorL[Color.L]; break;
										}
										Color.SetHsl( Color.H, Color.S, Color.L ); AvgR = Color.R; AvgG = Color.G; AvgB = Color.B;
									}
									// Random noise can push channels outside 0..255; the clamp
									// after adding texture brings them back.
									if (ScanRandomRGB > 0)
									{	AvgR += Random.RandomPlusMinus( ScanRandomRGB ); AvgG += Random.RandomPlusMinus( ScanRandomRGB ); AvgB += Random.RandomPlusMinus( ScanRandomRGB ); }
									// The drawing pass restarts nd and the BrushCode pointer and
									// replays the same skip marks.
									nd = 0; pt = p10;

									for (m = 0; m < RunNum; m++)
									{	if ((pg > 0) && (BrushRunSkip[m] != 0)) { nd++; pt += BrushRunLength[m] * 2; continue; }
										if (BrushIsXrun)
										{	y = pb + BrushIndexStart - nd + m;
											if ((y >= 0) && (y < SizeY))
											{	Wave = BrushRunWave[pc + m]; Frac = BrushRunWaveFrac[pc + m];
												ix = pa + BrushRunStart[m] + Wave - nd * SkipVector; iy = ix + BrushRunLength[m];
												for (x = ix; x < iy; x++)
												{	pPix = pp00 + Canvas.GetIndex( x, y, 0 );
													if ((x >= 0) && (x < SizeX))
													{	if ((DoOverMask) || (pj < 0) || (pPix[6] == pj))
														{	Weight = *pt; Texture = pt[1];
															// Anti-aliasing shifts the brush by the wave
															// fraction: with Wave at least 0 each pixel blends
															// toward its left neighbour by Frac/256, otherwise
															// toward its right one by (256 - Frac)/256; the
															// first, respectively last, pixel of the run is left
															// as is.
															if (DoAntiAlias)
															{	if (Wave >= 0)
																{	if (x > ix)
																	{	Weight += ((pt[( -2 )] - Weight) * Frac / 256); Texture += ((pt[( -1 )] - Texture) * Frac / 256); }
																}
																else if (x < iy - 1)
																{	Weight += ((pt[2] - Weight) * (256 - Frac) / 256); Texture += ((pt[3] - Texture) * (256 - Frac) / 256); }
															}
															// Texture becomes signed around 0 and is scaled by
															// TblTexture at the pixel's byte 9.
															Texture -= 128;
															if (IsValidTblTexture) { Texture = Texture * TblTexture[pPix[9]] / 256; }
															// When pj equals the background code, positive
															// EscTexture and EscWight weaken texture and weight;
															// otherwise negative ones do. EscWight 64 leaves
															// weight*192/256, three quarters.
															if (DoEsc)
															{	if (pj == EscCode)
																{	if (EscTexture > 0) { Texture = Texture * (256 - EscTexture) / 256; }
																	if (EscWight > 0) { Weight = Weight * (256 - EscWight) / 256; }
																}
																else
																{	if (EscTexture < 0) { Texture = Texture * (256 + EscTexture) / 256; }
																	if (EscWight < 0) { Weight = Weight * (256 + EscWight) / 256; }
																}
															}
															// Texture offsets all three channels alike, clamped,
															// and each output byte moves toward the target by
															// Weight/256; weight is at most 255, so output 0
															// with target 255 reaches 254.
															vr = CoreMath.MinMax( AvgR + Texture, 0, 255 ); vg = CoreMath.MinMax( AvgG + Texture, 0, 255 ); vb = CoreMath.MinMax( AvgB + Texture, 0, 255 );
															*pPix = (byte)( *pPix + (vb - *pPix) * Weight / 256 );
															pPix[1] = (byte)( pPix[1] + (vg - pPix[1]) * Weight / 256 );
															pPix[2] = (byte)( pPix[2] + (vr - pPix[2]) * Weight / 256 );
														}
													}
													// pt advances for every run pixel, on canvas or not,
													// so the next pixel reads its own bytes.
													pt += 2;
												}
											}
											else { pt += BrushRunLength[m] * 2; }
										}
										else
										{	x = pa + BrushIndexStart - nd + m;
											if ((x >= 0) && (x < SizeX))
											{	Wave = BrushRunWave[pc + m]; Frac = BrushRunWaveFrac[pc + m];
												iy = pb + BrushRunStart[m] + Wave - nd * SkipVector; ix = iy + BrushRunLength[m];
												for (y = iy; y < ix; y++)
												{	pPix = pp00 + Canvas.GetIndex( x, y, 0 );
													if ((y >= 0) && (y < SizeY))
													{	if ((DoOverMask) || (pj < 0) || (pPix[6] == pj))
														{	Weight = *pt; Texture = pt[1];
															if (DoAntiAlias)
															{	if (Wave >= 0)
																{	if (y > iy)
																	{	Weight += ((pt[( -2 )] - Weight) * Frac / 256); Texture += ((pt[( -1 )] - Texture) * Frac / 256); }
																}
																else if (y < ix - 1)
																{	Weight += ((pt[2] - Weight) * (256 - Frac) / 256); Texture += ((pt[3] - Texture) * (256 - Frac) / 256); }
															}
															Texture -= 128;
															if (IsValidTblTexture) { Texture = Texture * TblTexture[pPix[9]] / 256; }
															if (DoEsc)
															{	if (pj == EscCode)
																{	if (EscTexture > 0) { Texture = Texture * (256 - EscTexture) / 256; }
																	if (EscWight > 0) { Weight = Weight * (256 - EscWight) / 256; }
																}
																else
																{	if (EscTexture < 0) { Texture = Texture * (256 + EscTexture) / 256; }
																	if (EscWight < 0) { Weight = Weight * (256 + EscWight) / 256; }
																}
															}
															vr = CoreMath.MinMax( AvgR + Texture, 0, 255 ); vg = CoreMath.MinMax( AvgG + Texture, 0, 255 ); vb = CoreMath.MinMax( AvgB + Texture, 0, 255 );
															*pPix = (byte)( *pPix + (vb - *pPix) * Weight / 256 );
															pPix[1] = (byte)( pPix[1] + (vg - pPix[1]) * Weight / 256 );
															pPix[2] = (byte)( pPix[2] + (vr - pPix[2]) * Weight / 256 );
														}
													}
													pt += 2;
												}
											}
											else { pt += BrushRunLength[m] * 2; }
										}
									}
								}
							}
							// Every early exit for a stamp lands here; the grid position still
							// advances.
							L1:;
						}
						PosX += AddX;
					}
					PosY += AddY;
				}
			}
		}
		/// <summary>
		/// Picks the tracer matching the brush's run direction; nothing happens without brush
		/// pixels.
		/// </summary>
		public void Trace( VpStrokeTraceParam param )
		{	if (BrushPixel > 0)
			{	if (BrushIsXrun) TwistX( param );
				else TwistY( param );
			}
		}
		/// <summary>
		/// Marks pixels whose left or right neighbour is farther than Diff in the palette distance
		/// table, follows each mark down the image to build a path, paints horizontal brush runs
		/// along it, and finally clears the marks. The path lives in BrushRunWave and
		/// BrushRunWaveFrac, overwriting the wave from SetupBrush.
		/// </summary>
		public unsafe void TwistX( VpStrokeTraceParam param )
		{	int i, j, m, n, pa, pc, pd, pe, pf, pg, pm, pq, pr, px, py, ix, na, nb, nc, nj, nk, ixp, NS, color,
				r, g, b, EdgeHit, diff;
			byte* pb, pt, pPix;
			// Marks are cleared on the first ixp path points, Step in 256ths of the brush length,
			// so they start no trace of their own.
			ixp = BrushIndexNum * param.Step / 256;
			for (i = 0; i < param.Common.Palette.NumberOfColor; i++)
			{	if ((param.Common.Palette.PalL[i] >= ScanMinL) && (param.Common.Palette.PalL[i] <= ScanMaxL)) { PalValid[i] = true; }
				else { PalValid[i] = false; }
			}
			// A code equal to NumberOfColor is never valid.
			PalValid[param.Common.Palette.NumberOfColor] = false;
			// Distance rows are 256 wide, so pt[code] is the distance from pc to code.
			fixed (byte* pp00 = &Canvas.Bitmap[0], pp10 = &BrushCode[0], pp20 = &param.Common.Palette.Distance[0,0])
			{	for (j = 1; j < SizeY - 1; j++)
					for (pPix = pp00 + Canvas.GetIndex( 1, j, 0 ), i = 1; i < SizeX - 1; i++)
					{	if (pPix[9] >= ScanMinF)
						{	pc = pPix[6] & (~192);
							if (PalValid[pc])
							{	pt = pp20 + pc * 256;
								if ( ((param.Mode & 1) != 0) && (pt[(pPix - Canvas.SizeP)[6] & (~192)] > param.Diff ) ) pPix[6] = ( byte )( pPix[6] | 64 );
								if ( ((param.Mode & 2) != 0) && (pt[(pPix + Canvas.SizeP)[6] & (~192)] > param.Diff ) ) pPix[6] = ( byte )( pPix[6] | 128 );
							}
						}
						pPix += Canvas.SizeP;
					}
				for (j = 1; j < SizeY - 1; j++)
					for (i = 1; i < SizeX - 1; i++)
					{	pPix = pp00 + Canvas.GetIndex( i, j, 0 );
						pf = pPix[6];
						if ((pf & 192) != 0)
						{	px = i; py = j; EdgeHit = 0; pPix[6] = ( byte )( pPix[6] & (~192) );
							BrushRunWave[0] = 0; nj = 1;
							// Each step moves one row down and searches up to 5 pixels right then
							// left for a pixel whose byte 6, code and mark bits together, equals
							// the start's. The trace ends at the bottom, on no match, or after
							// BrushIndexNum points.
							for (m = 1; m < BrushIndexNum; m++)
							{	py++; if (py >= SizeY) break;
								pPix += Canvas.SizeL;
								for (n = 0; n <= 5; n++)
								{	if ((px + n < SizeX) && ((pPix + n * Canvas.SizeP)[6] == pf)) { px += n; pPix += n * Canvas.SizeP; BrushRunWave[m] = px - i; goto L1; }
									if ((px - n >= 0) && ((pPix - n * Canvas.SizeP)[6] == pf)) { px -= n; pPix -= n * Canvas.SizeP; BrushRunWave[m] = px - i; goto L1; }
								}
								break;
								// EdgeHit sums byte 7 along the path for the edge table.
								L1:if (param.TblEdge.IsValid) EdgeHit += pPix[7]; if (m < ixp) pPix[6] = ( byte )( pPix[6] & (~192) );
								nj++;
							}
							// Paths under 3 points are dropped. Strength starts at 256 and is
							// multiplied by (1 + table)/256 for length, indexed by
							// 255*nj/BrushIndexNum, and for mean edge; 127 and 127 give 128 then
							// 64, and below 25 the path is dropped.
							if (nj >= 3)
							{	nk = 256;
								if (param.TblLength.IsValid) nk = nk * ( 1 + param.TblLength.Tbl[255 * nj / BrushIndexNum] ) / 256;
								if (param.TblEdge.IsValid) nk = nk * ( 1 + param.TblEdge.Tbl[EdgeHit / nj] ) / 256;
								if (nk >= 25)
								{	for (m = 0; m < nj; m++) BrushRunWave[m] *= 256; for (n = 0; n < param.Smooth; n++)
										for (m = 1; m < nj - 1; m++) BrushRunWave[m] = (BrushRunWave[m - 1] + BrushRunWave[m + 1]) / 2;
									for (m = 0; m < nj; m++)
									{	BrushRunWaveFrac[m] = (byte)( BrushRunWave[m] & 255 );
										BrushRunWave[m] /= 256;
									}
									// With bit 128 the run ends on the traced pixel and extends
									// left; otherwise it starts one pixel to its left. pa takes
									// the code on the marked side of the pixel the trace stopped
									// at.
									if ((pf & 128) != 0)
									{	for (m = 0; m < nj; m++) BrushRunWave[m] -= (BrushRunLength[m] - 1);
										pa = (pPix + Canvas.SizeP)[6] & (~192);
									}
									else
									{	for (m = 0; m < nj; m++) BrushRunWave[m] -= 1;
										pa = (pPix - Canvas.SizeP)[6] & (~192);
									}
									pc = pf & (~192);
									pt = pp20 + pc * 256;
									pm = pq = pr = pe = 0;
									// Averages source colour over the footprint, counting only
									// pixels within Diff of the stroke's code unless DoOverMask.
									for (m = 0; m < nj; m++)
									{	py = j + m;
										if ((py >= 0) && (py < SizeY))
										{	ix = CoreMath.Max( 0, i + BrushRunWave[m] ); NS = CoreMath.Min( SizeX, ix + BrushRunLength[m] );
											pPix = pp00 + Canvas.GetIndex( ix, py, 0 );
											for (n = ix; n < NS; n++)
											{	if ((DoOverMask) || (pt[pPix[6] & (~192)] <= param.Diff))
												{	pr += pPix[3]; pq += pPix[4]; pe += pPix[5]; pm++; }
												pPix += Canvas.SizeP;
											}
										}
									}
									if (pm > 0)
									{	pd = pe / pm; pf = pq / pm; pg = pr / pm;
										nb = (pd * 77 + pf * 151 + pg * 28) / 256;
										if ((nb >= ScanMinL) && (nb <= ScanMaxL))
										{	if (param.TblContrastRgb.IsValid)
											{	diff = pd - param.Common.Palette.PalR[pa];
												if (diff >= 0) pd = CoreMath.Min( pd + param.TblContrastRgb.Tbl[diff], 255 );
												else pd = CoreMath.Max( pd - param.TblContrastRgb.Tbl[( -diff )], 0 );
												diff = pf - param.Common.Palette.PalG[pa];
												if (diff >= 0) pf = CoreMath.Min( pf + param.TblContrastRgb.Tbl[diff], 255 );
												else pf = CoreMath.Max( pf - param.TblContrastRgb.Tbl[( -diff )], 0 );
												diff = pg - param.Common.Palette.PalB[pa];
												if (diff >= 0) pg = CoreMath.Min( pg + param.TblContrastRgb.Tbl[diff], 255 );
												else pg = CoreMath.Max( pg - param.TblContrastRgb.Tbl[( -diff )], 0 );
											}
											// Same push for HSL lightness against the palette
											// lightness of pa.
											if (param.TblContrastHsl.IsValid)
											{	Color.SetRgb( pd, pf, pg );
												diff = Color.L - param.Common.Palette.PalL[pa];
												if (diff >= 0) color = CoreMath.Min( Color.L + param.TblContrastHsl.Tbl[diff], 255 );
												else color = CoreMath.Max( Color.L - param.TblContrastHsl.Tbl[( -diff )], 0 );
												Color.SetHsl( Color.H, Color.S, color );
												pd = Color.R; pf = Color.G; pg = Color.B;
											}
											if (ModeContrast == CONTRAST_RGB) { pd = TblContrast[pd]; pf = TblContrast[pf]; pg = TblContrast[pg]; }
											else if (ModeContrast == CONTRAST_LIGHT)
											{	Color.SetRgb( pd, pf, pg ); Color.SetHsl( Color.H, Color.S, TblContrast[Color.L] );
												pd = Color.R; pf = Color.G; pg = Color.B;
											}
											// Only the base tables apply here; the random U and D
											// variants are used by Scan alone.
											if (DoHCL)
											{	Color.SetRgb( pd, pf, pg ); Color.SetHsl( TblColorH[Color.H], TblColorC[Color.S], TblColorL[Color.L] );
												pd = Color.R; pf = Color.G; pg = Color.B;
											}
											// pb walks BrushCode in step with the path; brush line
											// m is painted on row j+m.
											pb = pp10;
											for (m = 0; m < nj; m++)
											{	py = j + m;
												if ((py >= 0) && (py < SizeY))
												{	ix = i + BrushRunWave[m]; NS = ix + BrushRunLength[m]; b = BrushRunWaveFrac[m];
													pPix = pp00 + Canvas.GetIndex( ix, py, 0 );
													for (n = ix; n < NS; n++)
													{	if ( (n >= 0) && (n < SizeX))
														{	if ((DoOverMask) || (pt[pPix[6] & (~192)] <= param.Diff))
															{	r = *pb; g = pb[1];
																if (DoAntiAlias)
																{	if (BrushRunWave[m] >= 0)
																	{	if (n > ix) { r += ((pb[( -2 )] - r) * b / 256); g += ((pb[( -1 )] - g) * b / 256); }
																	}
																	else if (n < NS - 1) { r += ((pb[2] - r) * (256 - b) / 256); g += ((pb[3] - g) * (256 - b) / 256); }
																}
																g -= 128;
																if (IsValidTblTexture) { g = g * TblTexture[pPix[9]] / 256; }
																// Weight is scaled by path strength, so nk 128 and
																// weight 255 give 128; TblStep then shapes it along
																// the path, indexed by 256*m/nj.
																r = nk * (r + 1) / 256;
																if (param.TblStep.IsValid) r = r * ( 1 + param.TblStep.Tbl[256 * m / nj] ) / 256;
																// Here the stroke's own code pc is compared with the
																// background code.
																if (DoEsc)
																{	if (pc == EscCode)
																	{	if (EscTexture > 0) { g = g * (256 - EscTexture) / 256; }
																		if (EscWight > 0) { r = r * (256 - EscWight) / 256; }
																	}
																	else
																	{	if (EscTexture < 0) { g = g * (256 + EscTexture) / 256; }
																		if (EscWight < 0) { r = r * (256 + EscWight) / 256; }
																	}
																}
																na = pd + g; nb = pf + g; nc = pg + g;
																// Channels are in range before texture, so only the
																// side texture moves toward is clamped.
																if (g > 0) { CoreMath.MaxLimit( ref na, 255 ); CoreMath.MaxLimit( ref nb, 255 ); CoreMath.MaxLimit( ref nc, 255 ); }
																else { CoreMath.MinLimit( ref na, 0 ); CoreMath.MinLimit( ref nb, 0 ); CoreMath.MinLimit( ref nc, 0 ); }
																// Bytes 2, 1 and 0 receive red, green and blue.
																pPix[2] = (byte)( pPix[2] + (na - pPix[2]) * r / 256 );
																pPix[1] = (byte)( pPix[1] + (nb - pPix[1]) * r / 256 );
																*pPix = (byte)( *pPix + ( nc - *pPix ) * r / 256 );
															}
														}
														// Both pointers advance for every run pixel, on
														// canvas or not, to stay aligned with BrushCode.
														pPix += Canvas.SizeP;
														pb += 2;
													}
												}
												else { pb += BrushRunLength[m] * 2; }
											}
										}
									}
								}
							}
						}
					}
				// Clears every remaining mark so byte 6 holds plain codes afterwards.
				for (j = 1; j < SizeY - 1; j++)
					for (pPix = pp00 + Canvas.GetIndex( 1, j, 0 ), i = 1; i < SizeX - 1; i++, pPix += Canvas.SizeP) pPix[6] = ( byte )( pPix[6] & (~192) );
			}
		}
		/// <summary>
		/// The transpose of TwistX: marks pixels whose upper or lower neighbour differs, traces
		/// each mark rightward with vertical brush runs, and paints with the same colour and weight
		/// rules.
		/// </summary>
		public unsafe void TwistY( VpStrokeTraceParam param )
		{	int i, j, m, n, pa, pc, pd, pe, pf, pg, pm, pq, pr, px, py, ix, na, nb, nc, nj, nk, ixp, NS, color,
				r, g, b, EdgeHit, diff;
			byte* pb, pt, pPix;
			ixp = BrushIndexNum * param.Step / 256;
			for (i = 0; i < param.Common.Palette.NumberOfColor; i++)
			{	if ((param.Common.Palette.PalL[i] >= ScanMinL) && (param.Common.Palette.PalL[i] <= ScanMaxL)) { PalValid[i] = true; }
				else { PalValid[i] = false; }
			}
			PalValid[param.Common.Palette.NumberOfColor] = false;
			fixed (byte* pp00 = &Canvas.Bitmap[0], pp10 = &BrushCode[0], pp20 = &param.Common.Palette.Distance[0,0])
			{	for (j = 1; j < SizeY - 1; j++)
					for (pPix = pp00 + Canvas.GetIndex( 1, j, 0 ), i = 1; i < SizeX - 1; i++)
					{	if (pPix[9] >= ScanMinF)
						{	pc = pPix[6] & (~192);
							if (PalValid[pc])
							{	pt = pp20 + pc * 256;
								// Bit 64 marks a differing pixel above, bit 128 one below.
								if ( ((param.Mode & 1) != 0) && (pt[(pPix - Canvas.SizeL)[6] & (~192)] > param.Diff ) ) pPix[6] = ( byte )( pPix[6] | 64 );
								if ( ((param.Mode & 2) != 0) && (pt[(pPix + Canvas.SizeL)[6] & (~192)] > param.Diff ) ) pPix[6] = ( byte )( pPix[6] | 128 );
							}
						}
						pPix += Canvas.SizeP;
					}
				// Scanned column by column, bottom row first.
				for (i = 1; i < SizeX - 1; i++)
					for (j = SizeY - 2; j >= 1; j--)
					{	pPix = pp00 + Canvas.GetIndex( i, j, 0 );
						pf = pPix[6];
						if ((pf & 192) != 0)
						{	px = i; py = j; EdgeHit = 0; pPix[6] = ( byte )( pPix[6] & (~192) );
							BrushRunWave[0] = 0; nj = 1;
							// Each step moves one column right and searches up to 5 rows down then
							// up for a pixel with the same byte 6.
							for (m = 1; m < BrushIndexNum; m++)
							{	px++; if (px >= SizeX) break;
								pPix += Canvas.SizeP;
								for (n = 0; n <= 5; n++)
								{	if ((py + n < SizeY) && ((pPix + n * Canvas.SizeL)[6] == pf)) { py += n; pPix += n * Canvas.SizeL; BrushRunWave[m] = py - j; goto L1; }
									if ((py - n >= 0) && ((pPix - n * Canvas.SizeL)[6] == pf)) { py -= n; pPix -= n * Canvas.SizeL; BrushRunWave[m] = py - j; goto L1; }
								}
								break;
								L1:if (param.TblEdge.IsValid) EdgeHit += pPix[7]; if (m < ixp) pPix[6] = ( byte )( pPix[6] & (~192) );
								nj++;
							}
							if (nj >= 3)
							{	nk = 256;
								if (param.TblLength.IsValid) nk = nk * ( 1 + param.TblLength.Tbl[255 * nj / BrushIndexNum] ) / 256 ;
								if (param.TblEdge.IsValid) nk = nk * ( 1 + param.TblEdge.Tbl[EdgeHit / nj] ) / 256 ;
								if (nk >= 25)
								{	for (m = 0; m < nj; m++) BrushRunWave[m] *= 256; for (n = 0; n < param.Smooth; n++)
										for (m = 1; m < nj - 1; m++) BrushRunWave[m] = (BrushRunWave[m - 1] + BrushRunWave[m + 1]) / 2;
									for (m = 0; m < nj; m++)
									{	BrushRunWaveFrac[m] = (byte)( BrushRunWave[m] & 255 );
										BrushRunWave[m] /= 256;
									}
									// With bit 128 the vertical run ends on the traced pixel and
									// extends upward; otherwise it starts one row above.
									if ((pf & 128) != 0)
									{	for (m = 0; m < nj; m++) BrushRunWave[m] -= (BrushRunLength[m] - 1);
										pa = (pPix + Canvas.SizeL)[6] & (~192);
									}
									else
									{	for (m = 0; m < nj; m++) BrushRunWave[m] -= 1;
										pa = (pPix - Canvas.SizeL)[6] & (~192);
									}
									pc = pf & (~192);
									pt = pp20 + pc * 256;
									pm = pq = pr = pe = 0;
									for (m = 0; m < nj; m++)
									{	px = i + m;
										if ((px >= 0) && (px < SizeX))
										{	ix = CoreMath.Max( 0, j + BrushRunWave[m] ); NS = CoreMath.Min( SizeY, ix + BrushRunLength[m] );
											for (n = ix; n < NS; n++)
											{	pPix = pp00 + Canvas.GetIndex( px, n, 0 );
												if ((DoOverMask) || (pt[pPix[6] & (~192)] <= param.Diff))
												{	pr += pPix[3]; pq += pPix[4]; pe += pPix[5]; pm++; }
											}
										}
									}
									if (pm > 0)
									{	pd = pe / pm; pf = pq / pm; pg = pr / pm;
										nb = (pd * 77 + pf * 151 + pg * 28) / 256;
										if ((nb >= ScanMinL) && (nb <= ScanMaxL))
										{	if (param.TblContrastRgb.IsValid)
											{	diff = pd - param.Common.Palette.PalR[pa];
												if (diff >= 0) pd = CoreMath.Min( pd + param.TblContrastRgb.Tbl[diff], 255 );
												else pd = CoreMath.Max( pd - param.TblContrastRgb.Tbl[( -diff )], 0 );
												diff = pf - param.Common.Palette.PalG[pa];
												if (diff >= 0) pf = CoreMath.Min( pf + param.TblContrastRgb.Tbl[diff], 255 );
												else pf = CoreMath.Max( pf - param.TblContrastRgb.Tbl[( -diff )], 0 );
												diff = pg - param.Common.Palette.PalB[pa];
												if (diff >= 0) pg = CoreMath.Min( pg + param.TblContrastRgb.Tbl[diff], 255 );
												else pg = CoreMath.Max( pg - param.TblContrastRgb.Tbl[( -diff )], 0 );
											}
											if (param.TblContrastHsl.IsValid)
											{	Color.SetRgb( pd, pf, pg );
												diff = Color.L - param.Common.Palette.PalL[pa];
												if (diff >= 0) color = CoreMath.Min( Color.L + param.TblContrastHsl.Tbl[diff], 255 );
												else color = CoreMath.Max( Color.L - param.TblContrastHsl.Tbl[( -diff )], 0 );
												Color.SetHsl( Color.H, Color.S, color );
												pd = Color.R; pf = Color.G; pg = Color.B;
											}
											if (ModeContrast == CONTRAST_RGB) { pd = TblContrast[pd]; pf = TblContrast[pf]; pg = TblContrast[pg]; }
											else if (ModeContrast == CONTRAST_LIGHT)
											{	Color.SetRgb( pd, pf, pg ); Color.SetHsl( Color.H, Color.S, TblContrast[Color.L] );
												pd = Color.R; pf = Color.G; pg = Color.B;
											}
											if (DoHCL)
											{	Color.SetRgb( pd, pf, pg ); Color.SetHsl( TblColorH[Color.H], TblColorC[Color.S], TblColorL[Color.L] );
												pd = Color.R; pf = Color.G; pg = Color.B;
											}
											pb = pp10;
											for (m = 0; m < nj; m++)
											{	px = i + m;
												if ( (px >= 0) && (px < SizeX))
												{	ix = j + BrushRunWave[m]; NS = ix + BrushRunLength[m]; b = BrushRunWaveFrac[m];
													for (n = ix; n < NS; n++)
													{	if ( (n >= 0) && (n < SizeY))
														{	pPix = pp00 + Canvas.GetIndex( px, n, 0 );
															if ((DoOverMask) || (pt[pPix[6] & (~192)] <= param.Diff))
															{	r = *pb; g = pb[1];
																if (DoAntiAlias)
																{	if (BrushRunWave[m] >= 0)
																	{	if (n > ix) { r += ((pb[( -2 )] - r) * b / 256); g += ((pb[( -1 )] - g) * b / 256); }
																	}
																	else if (n < NS - 1) { r += ((pb[2] - r) * (256 - b) / 256); g += ((pb[3] - g) * (256 - b) / 256); }
																}
																g -= 128;
																if (IsValidTblTexture) { g = g * TblTexture[pPix[9]] / 256; }
																r = nk * (r + 1) / 256;
																if (param.TblStep.IsValid) r = r * ( 1 + param.TblStep.Tbl[256 * m / nj] ) / 256;
																if (DoEsc)
																{	if (pc == EscCode)
																	{	if (EscTexture > 0) { g = g * (256 - EscTexture) / 256; }
																		if (EscWight > 0) { r = r * (256 - EscWight) / 256; }
																	}
																	else
																	{	if (EscTexture < 0) { g = g * (256 + EscTexture) / 256; }
																		if (EscWight < 0) { r = r * (256 + EscWight) / 256; }
																	}
																}
																na = pd + g; nb = pf + g; nc = pg + g;
																if (g > 0) { CoreMath.MaxLimit( ref na, 255 ); CoreMath.MaxLimit( ref nb, 255 ); CoreMath.MaxLimit( ref nc, 255 ); }
																else { CoreMath.MinLimit( ref na, 0 ); CoreMath.MinLimit( ref nb, 0 ); CoreMath.MinLimit( ref nc, 0 ); }
																pPix[2] = (byte)( pPix[2] + (na - pPix[2]) * r / 256 );
																pPix[1] = (byte)( pPix[1] + (nb - pPix[1]) * r / 256 );
																*pPix = (byte)( *pPix + ( nc - *pPix ) * r / 256 );
															}
														}
														pb += 2;
													}
												}
												else { pb += BrushRunLength[m] * 2; }
											}
										}
									}
								}
							}
						}
					}
				// Clears every remaining mark so byte 6 holds plain codes afterwards.
				for (j = 1; j < SizeY - 1; j++)
					for (pPix = pp00 + Canvas.GetIndex( 1, j, 0 ), i = 1; i < SizeX - 1; i++, pPix += Canvas.SizeP) pPix[6] = ( byte )( pPix[6] & (~192) );
			}
		}
	}
	
}
