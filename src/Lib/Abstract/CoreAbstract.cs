/*
 * Turns a source bitmap into a downscaled analysis image in which each pixel keeps several byte
 * layers in one CoreBitmapLayer: smoothed colour, a palette code, and skin, texture, edge, focus
 * and mask weights. Setup runs the stages in a fixed order, and each stage reads layers written by
 * earlier ones. It stops after the stages chosen by the level, or when the progress object refuses
 * a step. The focus stages build a focus map and up to 36 peak points, the aware stage picks
 * high-scoring rectangles from focus profiles, and the mask stage floods the image into regions
 * and thresholds them into a foreground mask. The WORK layers, the Stroke and Seed stacks and the
 * Radius tables are scratch state shared by all stages, so each stage depends on the order Setup
 * uses.
 */
using static BRANENO.Lib.MathEx.CoreMath;
using BRANENO.Lib.Table;
using BRANENO.Lib.Color;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Palette;
using System;
using BRANENO.Lib.ProgBase;

namespace BRANENO.Lib.Abstract
{
	/// <summary>
	/// After Setup, the public fields expose the sizes and results (aware rects, focus points,
	/// focus rects, mask score); all pixel data lives in Abstract.
	/// </summary>
	public class CoreAbstract
	{
		/// <summary>
		/// Stage levels for Setup. Each level runs its own stages plus those of every lower level,
		/// so LEVEL_MASK runs everything.
		/// </summary>
		public const int LEVEL_FOCUS = 1;
		public const int LEVEL_AWARE = 2;
		public const int LEVEL_MASK = 3;

		/// <summary>
		/// Passed to the CoreBitmapLayer constructor, and also used as the first argument of Blur
		/// in MakeFocus and MakeFocusPoint.
		/// </summary>
		public const int LAYER_MARGIN = 8;

		/// <summary>
		/// Layers stored per pixel. The pointer loops reach layer n of a pixel at offset n from its
		/// base and move to the next pixel by Abstract.SizeP. Colours sit in blue, green, red order
		/// in layers 0 to 2.
		/// </summary>
		public const int NUM_LAYER = 12;
		public const int LAYER_BLUE	= 0;
		public const int LAYER_GREEN = 1;
		public const int LAYER_RED = 2;
		public const int LAYER_CODE = 3;
		public const int LAYER_SKIN	= 4;
		public const int LAYER_EDGE = 5;
		public const int LAYER_TEXTURE = 6;
		public const int LAYER_FOCUS = 7;
		public const int LAYER_MASK	= 8;
		/// <summary>
		/// WORK1 to WORK3 are scratch layers that many stages overwrite, as blur scratch, visited
		/// marks or staging. The only WORK1 content that is used after its stage is the mask that
		/// MakeContour copies out.
		/// </summary>
		public const int LAYER_WORK1 = 9;
		public const int LAYER_WORK2 = 10;
		public const int LAYER_WORK3 = 11;

		/// <summary>
		/// Flag bits kept in the code layer. BIT_FLAG1 marks pixels already taken by RegionFill and
		/// is cleared again by SetupRegion. BIT_FLAG2 is set by SetMaskIntoCode. MASK_CODE keeps
		/// the low six bits, which are enough for MAX_CODE codes.
		/// </summary>
		public const int BIT_FLAG1 = 128;
		public const int BIT_FLAG2 = 64;
		public const int MASK_CODE = 0x3f;
		/// <summary>
		/// MAX_CODE is the palette size given to Palette.Setup. MAX_RECT bounds AwareRect and
		/// FocusRect. MAX_ELEMENT bounds the profile peaks per axis and is also the Blur argument
		/// for the contrast step in MakeFocus.
		/// </summary>
		public const int MAX_CODE = 48;
		public const int MAX_RECT = 8;
		public const int MAX_ELEMENT = 16;

		/// <summary>
		/// Focus points are found per cell of a 6 by 6 grid, which is why FocusPoint has 36 slots.
		/// </summary>
		public const int NUM_FOCUS_GRID = 6;

		/// <summary>
		/// RegionFill divides a summed pair of Radius3 values (0..510) by 64, giving distance bands
		/// 0..7 that a region may not cross.
		/// </summary>
		public const int RADIUS_DIVIDE = 64;

		public const int CONTOUR_BACK = 0;
		public const int CONTOUR_FORE = 1;

		/// <summary>
		/// Holds every layer. Setup resizes it to SizeX by SizeY with NUM_LAYER layers.
		/// </summary>
		public CoreBitmapLayer Abstract = new CoreBitmapLayer(LAYER_MARGIN);
		public CorePalette Palette = new CorePalette();

		/// <summary>
		/// Size is the requested box side and also the length of the Radius tables; only a change
		/// of Size rebuilds those tables. SizeX and SizeY are the fitted abstract dimensions, and
		/// SizeR is their diagonal.
		/// </summary>
		public int Size;
		public int SizeR;
		public int SizeX;
		public int SizeY;

		/// <summary>
		/// Setup sets this to 1, and it is replaced by Abstract.GetSoftImageID of the red layer
		/// once MakeDir finishes.
		/// </summary>
		public uint ImageID;

		/// <summary>
		/// Set by MakeContour to the best contour score divided by one percent of the pixel count,
		/// plus one.
		/// </summary>
		public int MaskScore;

		/// <summary>
		/// Peak positions from MakeAware. Row 0 holds x positions and row 1 holds y positions, each
		/// sorted by position after selection.
		/// </summary>
		public int NumberOfAwareRect;
		public int[] NumberOfAwareElement = new int[2];
		public AbstractElementSt[,] AwareElement = new AbstractElementSt[2, MAX_ELEMENT];
		/// <summary>
		/// Union of the kept aware rects, or the whole image when no rect scored above zero.
		/// </summary>
		public CoreRect AwareWholeRect = new CoreRect();
		public CoreRectSt[] AwareRect = new CoreRectSt[MAX_RECT];
		public int[] ScoreAwareRect = new int[MAX_RECT];

		/// <summary>
		/// Filled in grid row order, one entry per cell that has a qualifying peak.
		/// </summary>
		public int NumberOfFocusPoint;
		public CorePointSt[] FocusPoint = new CorePointSt[36];

		public int NumberOfFocusRect;
		/// <summary>
		/// Focus rects are kept in abstract coordinates, and rotation is in degrees. FocusRectScale
		/// is passed to CoreRect.Scale before each rect is applied.
		/// </summary>
		public CoreRect[] FocusRect = new CoreRect[MAX_RECT];
		public int[] FocusRotation = new int[MAX_RECT];
		public int FocusRectScale;

		/// <summary>
		/// Eight neighbour directions, clockwise from east with y pointing down; the even indices
		/// are the four axis directions that MakeTexture uses. VecP holds the same steps as byte
		/// offsets and is filled in Setup, because it depends on the bitmap layout.
		/// </summary>
		private int[] VecX = new int[] { 1, 1, 0, -1, -1, -1, 0, 1 };
		private int[] VecY = new int[] { 0, 1, 1, 1, 0, -1, -1, -1 };
		private int[] VecP = new int[8];

		private int Level;

		private const int BitDone = 0x80;

		/// <summary>
		/// Shared converter. MakeSkin reads HSL from it, and MakeEdge measures colour distances
		/// from the pixel loaded into it.
		/// </summary>
		private CoreColorXYZ Color = new CoreColorXYZ(CoreColorXYZ.Mode.RECT);

		private CoreTable Table = new CoreTable();
		private CoreConstPalette	ConstPalette = new CoreConstPalette();

		/// <summary>
		/// Cubic and quadratic distance-from-centre profiles over 0..Size-1: 255 at both ends and 0
		/// in the middle. Summing the x and y entries gives a border weight used by the focus,
		/// aware and region code.
		/// </summary>
		private byte[] Radius3 = new byte[400];
		private byte[] Radius2 = new byte[400];
		
		/// <summary>
		/// Lookup tables for MakeFocus. All but FocusTblSpecify are built once in the constructor;
		/// FocusTblSpecify is rebuilt each time focus rects are applied.
		/// </summary>
		private byte[] FocusTblDistD = new byte[256];
		private byte[] FocusTblDistU = new byte[256];
		private byte[] FocusTblTexture = new byte[256];
		private byte[] FocusTblEdge = new byte[256];
		private byte[] FocusTblCorH = new byte[256];
		private byte[] FocusTblCorL = new byte[256];
		private byte[] FocusTblSpecify = new byte[256];

		/// <summary>
		/// Regions, spans and the seed stack for the scanline flood fills. SkinFill restarts the
		/// span list at zero on each call, while RegionFill appends to it. So after SetupRegion,
		/// each region's strokes are the slice starting at IndexStroke, and ScoreContour needs them
		/// to stay intact. All three arrays grow by 1000 when full.
		/// </summary>
		private int NumberOfRegion;
		private AbstractRegionSt[] Region = new AbstractRegionSt[1000];
		private int NumberOfStroke;
		private CoreStrokeSt[] Stroke = new CoreStrokeSt[1000];
		private int NumberOfSeed;
		private CorePointSt[] Seed = new CorePointSt[1000];
		/// <summary>
		/// Gaussian weight over the foreground share of the image; SetupRegion builds it and
		/// ScoreContour reads it.
		/// </summary>
		private CoreTable TableSpace = new CoreTable();
		/// <summary>
		/// Clears the counters, builds the six fixed focus tables and allocates the FocusRect
		/// objects that Setup later writes coordinates into.
		/// </summary>
		public CoreAbstract()
		{
			int index;

			NumberOfAwareRect = 0;
			NumberOfAwareElement[0] = 0;
			NumberOfAwareElement[1] = 0;
			NumberOfFocusPoint = 0;
			NumberOfStroke = 0;
			NumberOfSeed = 0;

			Table.IsValid = true;

			// Each Sigmoid call reshapes the shared Table and Out copies it into an array, so
			// every Sigmoid must be followed by its Out before the next Sigmoid.
			Table.Sigmoid( 0.010, 1.0, 0.0, 1.0 );
			Table.Out( FocusTblDistD );
			Table.Sigmoid( 0.010, 0.0, 0.0, 1.0 );
			Table.Out( FocusTblDistU );
			Table.Sigmoid( 0.040, 0.2, 1.0, 0.1 );
			Table.Out( FocusTblTexture );
			Table.Sigmoid( 0.040, 0.5, 1.0, 0.5 );
			Table.Out( FocusTblEdge );
			Table.Sigmoid( 0.030, 0.3, 0.0, 1.0 );
			Table.Out( FocusTblCorH );
			Table.Sigmoid( 0.030, 1.0, 0.0, 1.0 );
			Table.Out( FocusTblCorL );

			FocusRectScale = 800;
			for( index=0; index<MAX_RECT; index++ ){
				FocusRect[index] = new CoreRect();
			}
		}
		/// <summary>
		/// Fits the original into a box of side size and copies it in by nearest neighbour. It then
		/// rescales any focus rects and runs the analysis stages up to level. With a progress
		/// object, each stage group reports a step, and a false return from Step skips all
		/// remaining stages for this image. Without a progress object, every stage for the level
		/// runs.
		/// </summary>
		public void Setup( CoreBitmapLayer original, int level = CoreAbstract.LEVEL_MASK, int size = 400, int numberOfFocusRect = 0, CoreRect[] focusRect = null, int[] focusRotation = null, CoreProgBase progress = null )
		{
			int index;
			CoreRect rect = new CoreRect();

			Level = level;
			ImageID = 1;

			// The size by size rect, passed through CorrectProportion with the original's
			// dimensions, gives the abstract size, with each side floored at 10. Example: SizeX
			// 400 and SizeY 300 give SizeR 500.
			rect.Set( 0, 0, size, size );
			rect.CorrectProportion( original.SizeX, original.SizeY );
			// The floor of 10 ensures every pixel has at least one direction in MakeDir whose
			// fourth step stays inside the image, either east or west.
			SizeX = Max( 10, rect.Width() );
			SizeY = Max( 10, rect.Height() );
			SizeR = (int)System.Math.Sqrt( SizeX*SizeX + SizeY*SizeY );

			Abstract.Setup( SizeX, SizeY, CoreAbstract.NUM_LAYER );
			Abstract.CopyNearest( original, 3, 0 );
			NumberOfAwareRect = 0;
			NumberOfFocusPoint = 0;
			NumberOfStroke = 0;
			NumberOfSeed = 0;

			NumberOfFocusRect = 0;
			if( focusRect != null ){
				// At most MAX_RECT rects are taken. focusRect, and focusRotation when it is given,
				// must hold at least that many entries.
				NumberOfFocusRect = Min( MAX_RECT, numberOfFocusRect );
				for( index=0; index<NumberOfFocusRect; index++ ){
					// Coordinates are scaled from original to abstract pixels with integer
					// division. Example: x1 of 800 in a 1600-wide original becomes 200 when SizeX
					// is 400.
					FocusRect[index].x1 = SizeX * focusRect[index].x1 / original.SizeX;
					FocusRect[index].y1 = SizeY * focusRect[index].y1 / original.SizeY;
					FocusRect[index].x2 = SizeX * focusRect[index].x2 / original.SizeX;
					FocusRect[index].y2 = SizeY * focusRect[index].y2 / original.SizeY;
					if( focusRotation != null ){
						FocusRotation[index] = focusRotation[index];
					}
					else{
						FocusRotation[index] = 0;
					}
				}
			}
			// The Radius tables depend only on Size, so they are rebuilt only when Size changes;
			// their length only ever grows.
			if( size != Size ){
				int i;
				int center;
				double g;
				double max;

				Size = size;
				if( Size > Radius2.Length ){
					Array.Resize( ref Radius3, Size );
					Array.Resize( ref Radius2, Size );
				}
				// Radius3[i] = 255*|i-center|^3/center^3, capped at 255. For Size 400 (center
				// 200): i=0 gives 255, i=100 gives 31 and i=200 gives 0.
				g = 3.0f;
				center = Size/2;
				max = System.Math.Pow( (double)center, g );
				for( i=0; i<Size; i++ ){
					Radius3[i] = (byte)Min( 255.0, (255*System.Math.Pow( (double)System.Math.Abs( i-center ), g )/max) );
				}
				// The same profile with power 2. For Size 400, both i=100 and i=300 give 63.
				g = 2.0f;
				center = Size/2;
				max = System.Math.Pow( (double)center, g );
				for( i=0; i<Size; i++ ){
					Radius2[i] = (byte)Min( 255.0, (255*System.Math.Pow( (double)System.Math.Abs( i-center ), g )/max) );
				}
			}
			// Byte offsets of the eight neighbours. They are valid only for the current bitmap
			// layout, so they are recomputed after each Abstract.Setup.
			for( index=0; index<VecX.Length; index++ ){
				VecP[index] = VecX[index]*Abstract.SizeP + VecY[index]*Abstract.SizeL;
			}
			// Registers how many Step calls the chosen level will make: three for direction, code
			// and skin, three more for the focus group, one for aware and one for mask.
			if( progress != null ){
				progress.NumberOfCalls += 3;
				if( Level >= CoreAbstract.LEVEL_FOCUS ){
					progress.NumberOfCalls += 3;
				}
				if( Level >= CoreAbstract.LEVEL_AWARE ){
					progress.NumberOfCalls += 1;
				}
				if( Level >= CoreAbstract.LEVEL_MASK ){
					progress.NumberOfCalls += 1;
				}
			}

			MakeDir();
			if( progress != null ){
				if( progress.Step() != true ){
					return;
				}
			}

			MakeCode();
			if( progress != null ){
				if( progress.Step() != true ){
					return;
				}
			}

			MakeSkin();
			if( progress != null ){
				if( progress.Step() != true ){
					return;
				}
			}

			// Texture must come before edge, because MakeEdge subtracts the texture layer from its
			// raw edge strength.
			if( Level >= CoreAbstract.LEVEL_FOCUS ){
				MakeTexture();
				MakeEdge();			
				if( progress != null ){
					if( progress.Step() != true ){
						return;
					}
				}
			
				// CodeSymmetric12 and CodeMajor rework the code layer after texture and edge have
				// read it, and before MakeFocus compares neighbour codes through Palette.Distance.
				Abstract.CodeSymmetric12(CoreAbstract.LAYER_GREEN, CoreAbstract.LAYER_CODE, CoreAbstract.LAYER_WORK1, null);
				Abstract.CodeMajor(CoreAbstract.LAYER_GREEN, CoreAbstract.LAYER_CODE, Palette.NumberOfPalette, null);
				if( progress != null ){
					if( progress.Step() != true ){
						return;
					}
				}

				// MakeFocusPoint reads the finished focus layer, so it must follow MakeFocus.
				MakeFocus();
				MakeFocusPoint();
				if( progress != null ){
					if( progress.Step() != true ){
						return;
					}
				}
			}
			// Because levels are cumulative, the focus, edge and code layers that MakeAware reads
			// are always in place here.
			if( Level >= CoreAbstract.LEVEL_AWARE ){
				MakeAware();
				if( progress != null ){
					if( progress.Step() != true ){
						return;
					}
				}
			}
			// SetupRegion must come before MakeContour: it builds the regions and strokes that
			// every ScoreContour call paints.
			if( Level >= CoreAbstract.LEVEL_MASK ){
				SetupRegion();
				MakeContour();
				if( progress != null ){
					progress.Step();
					return;
				}
			}
		}

		/// <summary>
		/// Reads one layer at a canvas position by scaling the canvas coordinates to the abstract
		/// size and clamping them to the image. Example: on an 800-wide canvas with SizeX 400,
		/// x=799 maps to 399. Both canvas sizes must be non-zero.
		/// </summary>
		public int GetValue( int x, int y, int indexLayer, int sizeCanvasX, int sizeCanvasY )
		{
			int cx;
			int cy;

			cx = SizeX*x/sizeCanvasX;
			cy = SizeY*y/sizeCanvasY;
			cx = MinMax( cx, 0, SizeX-1 );
			cy = MinMax( cy, 0, SizeY-1 );
			return( Abstract.Bitmap[Abstract.GetIndex( cx, cy, indexLayer )] );
		}

		/// <summary>
		/// Direction-adaptive smoothing of the colour layers. For each pixel it takes the 5-sample
		/// line starting at the pixel along each of the eight directions and keeps the line whose
		/// summed R, G and B variance is smallest. The pixel is replaced by that line's mean
		/// colour. A line lying along an edge has lower variance than one crossing it, so edges
		/// survive.
		/// </summary>
		public unsafe void MakeDir()
		{
			int x,y;
			int vecX;
			int vecY;
			int index;
			int i;
			int score;
			int minscore;
			int count,countSq;
			int valR,valG,valB;
			int sumR,sumG,sumB;
			int sumRR,sumGG,sumBB;
			int dirR,dirG,dirB;
			byte* pbArray;
			byte* pbArray2;

			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				count = 5;
				countSq = count * count;
				dirB = dirG = dirR = 0;
				for( y=0; y<SizeY; y++ ){
					pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						minscore = int.MaxValue;
						for( index=0; index<VecX.Length; index++ ){
							// Only directions whose fourth step stays inside the image are tried.
							// The samples run from the pixel itself out to that fourth step.
							vecX = x+4*VecX[index];
							vecY = y+4*VecY[index];
							if( vecX >= 0 && vecX < SizeX && vecY >= 0 && vecY < SizeY ){
								sumR = sumG = sumB = 0;
								sumRR = sumGG = sumBB = 0;
								pbArray2 = pbArray;
								for( i=0; i<=4; i++ ){
									valR = pbArray2[LAYER_RED];
									valG = pbArray2[LAYER_GREEN];
									valB = pbArray2[LAYER_BLUE];
									sumR += valR;
									sumG += valG;
									sumB += valB;
									sumRR += valR*valR;
									sumGG += valG*valG;
									sumBB += valB*valB;
									pbArray2 += VecP[index];
								}
								// Variance times 256, computed from the sum and the sum of
								// squares. Example: values 10,10,10,10,20 give 256*800/5 -
								// 256*3600/25 = 40960 - 36864 = 4096, which is 16*256, with mean
								// 12.
								sumRR = 256*sumRR/count - 256*sumR*sumR/countSq;
								sumGG = 256*sumGG/count - 256*sumG*sumG/countSq;
								sumBB = 256*sumBB/count - 256*sumB*sumB/countSq;
								sumR /= count;
								sumG /= count;
								sumB /= count;
								score = sumRR + sumGG + sumBB;
								if( score < minscore ){
									minscore = score;
									dirR = sumR;
									dirG = sumG;
									dirB = sumB;
								}
							}
						}
						// Results go to the work layers first, because the lines of later pixels
						// must still read this pixel's original colour. The second loop then
						// copies them back to blue, green and red.
						pbArray[LAYER_WORK1] = (byte)dirB;
						pbArray[LAYER_WORK2] = (byte)dirG;
						pbArray[LAYER_WORK3] = (byte)dirR;
						pbArray += Abstract.SizeP;
					}
				}
				for( y=0; y<SizeY; y++ ){
					pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						*pbArray = pbArray[LAYER_WORK1];
						pbArray[LAYER_GREEN] = pbArray[LAYER_WORK2];
						pbArray[LAYER_RED] = pbArray[LAYER_WORK3];
						pbArray += Abstract.SizeP;
					}
				}
				ImageID = Abstract.GetSoftImageID(LAYER_RED);
			}
		}

		/// <summary>
		/// Palette.Setup is given MAX_CODE and the three colour layers, MakeCode writes each
		/// pixel's code into LAYER_CODE, and MakeBackCode then works on that layer. Codes must fit
		/// in MASK_CODE's six bits, because the top two bits act as flags later.
		/// </summary>
		public void MakeCode()
		{
			Palette.Setup( Abstract, MAX_CODE, LAYER_RED, LAYER_GREEN, LAYER_BLUE, 1, MAX_ELEMENT, 20, 2, 2, true );
			Palette.MakeCode( Abstract, LAYER_CODE, LAYER_RED, LAYER_GREEN, LAYER_BLUE, -1 );
			Palette.MakeBackCode( Abstract, LAYER_CODE );
		}

		/// <summary>
		/// Builds the skin weight layer. Each pixel's HSL colour selects a ConstPalette entry whose
		/// CodeWight becomes the weight, and pixels weighted 0xff are counted. The layer is then
		/// dilated and eroded. SkinFill keeps, clears or fills each connected patch of equal
		/// weight, and the result is blurred.
		/// </summary>
		public unsafe void MakeSkin()
		{
			int x,y;
			int code;
			int spaceDetected;
			int radius;
			int radiusInside;
			byte* pbArray;

			spaceDetected = 0;
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( y=0; y<SizeY; y++ ){
					pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						Color.SetRgb( pbArray[LAYER_RED], pbArray[LAYER_GREEN], pbArray[LAYER_BLUE] );
						code = ConstPalette.SetHsl( Color.HH, Color.SS, Color.LL );
						pbArray[LAYER_SKIN] = ConstPalette.CodeWight[code];
						if( ConstPalette.CodeWight[code] == 0xff ){
							spaceDetected++;
						}
						pbArray += Abstract.SizeP;
					}
				}
			}
			// Erosion is two pixels smaller than dilation, so areas grow by about two pixels while
			// small gaps close. radius scales with the diagonal and is clamped to 6..24: SizeR 500
			// gives 12*500/480 = 12.
			radiusInside = 2;
			radius = MinMax( 12*SizeR/480, 6, 16+8 );
			Abstract.Dilation( radius, LAYER_SKIN, LAYER_WORK1 );
			Abstract.Erosion( radius-radiusInside, LAYER_SKIN, LAYER_WORK1 );
			// WORK1 is cleared to serve as SkinFill's visited mark. Pixels already filled as part
			// of an earlier patch are skipped, and pixels with weight 0 never start a fill.
			Abstract.Set( 0, LAYER_WORK1 );
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( y=0; y<SizeY; y++ ){
					for( x=0; x<SizeX; x++ ){
						pbArray = bpArray0 + Abstract.GetIndex( x, y, 0 );
						if( *(pbArray + LAYER_WORK1) == 0 ){
							code = *(pbArray + LAYER_SKIN);
							if( code != 0 ){
								SkinFill( x, y, code, spaceDetected );
							}
						}
					}
				}
			}
			Abstract.Blur( 5, LAYER_SKIN, LAYER_WORK1 );
		}

		/// <summary>
		/// Scanline flood fill of the 4-connected patch of pixels that share skin weight code,
		/// starting at (x,y). It records the patch as strokes, sums the weights of the pixels that
		/// stop each span, and tracks the patch's bounds, size and contact with the image border.
		/// It then rewrites the patch through SkinFillStroke when one of the rules below applies.
		/// </summary>
		public unsafe void SkinFill( int x, int y, int code, int spaceDetected )
		{
			// Lines at 20% and 80% of each side mark the central band that a full-weight patch
			// must reach into to be kept.
			int xFocusLine1 = SizeX*20/100;
			int yFocusLine1 = SizeY*20/100;
			int xFocusLine2 = SizeX*80/100;
			int yFocusLine2 = SizeY*80/100;
			int i;
			int x1,x2;
			int seedX,seedY;
			int val;
			int val1;
			int val2;
			CoreRect rect = new CoreRect();

			NumberOfStroke = 0;
			NumberOfSeed = 1;
			Seed[0].x = x;
			Seed[0].y = y;
			// val sums the weights of pixels that end a span on the left or right. val1 counts the
			// patch pixels. val2 counts border contact: one per span touching the left or right
			// edge, plus the full width of any span on the top or bottom row.
			val1 = val2 = val = 0;
			rect.InitBound();
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				while( NumberOfSeed > 0 ){
					NumberOfSeed--;
					seedX = Seed[NumberOfSeed].x;
					seedY = Seed[NumberOfSeed].y;
					byte* pbArray0 = bpArray0 + Abstract.GetIndex( seedX, seedY, 0 );
					// A seed may have been covered by another span since it was pushed, so it is
					// checked again before use.
					if( *(pbArray0 + LAYER_WORK1) == 0 ){
						*(pbArray0 + LAYER_WORK1) = 255;
						byte* pbArray = pbArray0 - Abstract.SizeP;
						for( i=seedX-1; i>=0; i-- ){
							// A span ends at a different weight or at an already visited pixel,
							// and that pixel's weight is added to val. At the image edge the loop
							// simply runs out and nothing is added.
							if( *(pbArray + LAYER_SKIN) != code ||( *(pbArray + LAYER_WORK1) ) != 0 ){
								val +=  *(pbArray + LAYER_SKIN);
								break;
							}
							*(pbArray + LAYER_WORK1) = 255;
							pbArray -= Abstract.SizeP;
						}
						x1 = i+1;
						pbArray = pbArray0 + Abstract.SizeP;
						for( i=seedX+1; i<SizeX; i++ ){
							if( *(pbArray + LAYER_SKIN) != code ||( *(pbArray + LAYER_WORK1) ) != 0 ){
								val +=  *(pbArray + LAYER_SKIN);
								break;
							}
							*(pbArray + LAYER_WORK1) = 255;
							pbArray += Abstract.SizeP;
						}
						x2 = i-1;
						Stroke[NumberOfStroke].x1 = x1;
						Stroke[NumberOfStroke].x2 = x2;
						Stroke[NumberOfStroke].y = seedY;
						NumberOfStroke++;
						if( NumberOfStroke >= Stroke.Length ){
							Array.Resize( ref Stroke, NumberOfStroke+1000 );
						}
						rect.SetBound( x1, seedY );
						rect.SetBound( x2, seedY );
						val1 += x2 - x1 + 1;
						if( x1 <= 0 ){
							val2 ++;
						}
						if( x2 >= SizeX - 1 ){
							val2 ++;
						}
						if( seedY <= 0 || seedY >= SizeY - 1 ){
							val2 += x2 - x1 + 1;
						}
						if( seedY > 0 ){
							SkinFillSearch( x1, x2, seedY-1, code );
						}
						if( seedY < SizeY - 1 ){
							SkinFillSearch( x1, x2, seedY+1, code );
						}
					}
				}
			}
			if( NumberOfStroke > 0 ){
				rect.FixBound();
				// A full-weight patch is cleared when its bounds lie wholly outside the central
				// band on some side. It is also cleared when its border contact exceeds
				// (width+height)/2 while it covers less than half of all full-weight pixels.
				if( code == 255 ){
					if( rect.x2 < xFocusLine1 || rect.x1 > xFocusLine2 || rect.y2 < yFocusLine1 || rect.y1 > yFocusLine2 ){
						SkinFillStroke( 0 );
						return;
					}
					if( val2 > (rect.Width() + rect.Height())/2 && val1 < spaceDetected/2 ){
						SkinFillStroke( 0 );
						return;
					}
				}
				else{
					// Any other patch becomes 255 when the mean weight at its span ends is above
					// 130 and its bounds stay off the border; otherwise it becomes 0. Each span
					// has two ends, hence NumberOfStroke*2. Example: 3 spans whose end weights sum
					// to 900 give 150, so the patch is filled.
					if( (val/(NumberOfStroke*2)) <= 130 || rect.x1 <= 0 || rect.x2 >= SizeX || rect.y1 <= 0 || rect.y2 >= SizeY ){
						val = 0;
					}
					else{
						val = 255;
					}
					SkinFillStroke( (byte)val );
				}
			}
		}
		/// <summary>
		/// Scans row y from x1 to x2 and pushes one seed at the first pixel of each run of
		/// unvisited pixels with weight code. The rest of the run is left to the span scan in
		/// SkinFill.
		/// </summary>
		public unsafe void SkinFillSearch( int x1, int x2, int y, int code )
		{
			int i;
			bool flagSeed;

			flagSeed = false;
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				byte* pbArray = bpArray0 + Abstract.GetIndex( x1, y, 0 );
				for( i=x1; i<=x2; i++ ){
					if( flagSeed == false ){
						if( *(pbArray + LAYER_SKIN) == code && ( *(pbArray + LAYER_WORK1) ) == 0 ){
							flagSeed = true;
							Seed[NumberOfSeed].x = i;
							Seed[NumberOfSeed].y = y;
							NumberOfSeed++;
							if( NumberOfSeed >= Seed.Length ){
								Array.Resize( ref Seed, NumberOfSeed+1000 );
							}
						}
					}
					else{
						if( *(pbArray + LAYER_SKIN) != code || ( *(pbArray + LAYER_WORK1) ) != 0 ){
							flagSeed = false;
						}
					}
					pbArray += Abstract.SizeP;
				}
			}
		}
		/// <summary>
		/// Writes val over every span recorded by the last SkinFill.
		/// </summary>
		public unsafe void SkinFillStroke( byte val )
		{
			int i,j;

			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( j=0; j<NumberOfStroke; j++ ){
					byte* pbArray = bpArray0 + Abstract.GetIndex( Stroke[j].x1, Stroke[j].y, 0 );
					for( i=Stroke[j].x1; i<=Stroke[j].x2; i++ ){
						*( pbArray + LAYER_SKIN ) = val;
						pbArray += Abstract.SizeP;
					}
				}
			}
		}

		/// <summary>
		/// Measures how busy the code layer is. Along each axis direction whose eighth step stays
		/// inside the image, it counts how many of 8 samples equal the centre code and how many
		/// code changes occur. The direction with the most matches (the first one on ties) gives
		/// the texture, stored as 255*changes/8, so 4 changes give 127. A pixel with no usable
		/// direction or no matching sample gets 0.
		/// </summary>
		public unsafe void MakeTexture()
		{
			int x,y;
			int vecX;
			int vecY;
			int stepX;
			int stepY;
			int stepP;
			int same;
			int changes;
			int maxSame;
			int texture;
			int first;
			int prev;
			int dirIndex;
			int i;
			byte* pbArray;
			byte* pbArray2;

			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( y=0; y<SizeY; y++ ){
					pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						texture = maxSame = 0;
						for( dirIndex=0; dirIndex<4; dirIndex++ ){
							// dirIndex*2 selects east, south, west and north in turn.
							stepX = VecX[dirIndex+dirIndex];
							stepY = VecY[dirIndex+dirIndex];
							stepP = VecP[dirIndex+dirIndex];
							vecX = x + 8*stepX;
							vecY = y + 8*stepY;
							if( vecX >= 0 && vecX < SizeX && vecY >= 0 && vecY < SizeY ){
								changes = same = 0;
								pbArray2 = pbArray + stepP + LAYER_CODE;
								first = pbArray[LAYER_CODE];
								prev = first;
								for( i=1; i<=8; i++ ){
									if( *pbArray2 == first ){
										same++;
									}
									if( *pbArray2 != prev ){
										changes++;
										prev = *pbArray2;
									}
									pbArray2 += stepP;
								}
								if( same > maxSame ){
									maxSame = same;
									texture = changes;
								}
							}
						}
						pbArray[LAYER_TEXTURE] = (byte)(255*texture/8);
						pbArray += Abstract.SizeP;
					}
				}
			}

			Abstract.Blur( 2, LAYER_TEXTURE, LAYER_WORK1 );
			Abstract.OpenClosing( 1, LAYER_TEXTURE, LAYER_WORK1 );
			Abstract.Blur( 4, LAYER_TEXTURE, LAYER_WORK1 );
		}

		/// <summary>
		/// First pass: the raw edge is the square root of the largest colour distance to the eight
		/// neighbours minus the texture layer, clamped to 0..255, so busy texture suppresses edges.
		/// Second pass, on interior pixels only: for each direction it gathers the pixel and up to
		/// six steps along it, takes the mean of the direction with the lowest variance, and maps
		/// that mean through a sigmoid table.
		/// </summary>
		public unsafe void MakeEdge()
		{
			int x,y;
			int vecX;
			int vecY;
			int dirIndex;
			int i;
			int site;
			int index;
			int center;
			int sum;
			int sumSq;
			int count;
			int average;
			int variance;
			int minVariance;
			byte* pbArray;
			byte* pbArray2;
			CoreTable table = new CoreTable();

			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( y=0; y<SizeY; y++ ){
					pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						index = 0;
						// Layer 0 is blue, read here through *pbArray.
						Color.SetRgb( pbArray[LAYER_RED], pbArray[LAYER_GREEN], *pbArray );
						for( dirIndex=0; dirIndex<VecX.Length; dirIndex++ ){
							vecX = (x + VecX[dirIndex]);
							vecY = (y + VecY[dirIndex]);
							if( vecX >= 0 && vecX < SizeX && vecY >= 0 && vecY < SizeY ){
								pbArray2 = pbArray + VecP[dirIndex];
								site = Color.Distance( pbArray2[LAYER_RED], pbArray2[LAYER_GREEN], *pbArray2 );
								if( site > index ){
									index = site;
								}
							}
						}
						// Example: a largest distance of 2500 gives 50; with texture 20 the edge
						// becomes 30.
						site = (int)System.Math.Sqrt(index) - pbArray[LAYER_TEXTURE];
					   pbArray[LAYER_EDGE] = (byte)MinMax(site, 0, 255);
					   pbArray += Abstract.SizeP;
					}
				}

				table.Sigmoid( 0.060, 0.1, 0.0, 1.0 );
				for( y=1; y<SizeY-1; y++ ){
					pbArray = bpArray0 + Abstract.GetIndex( 1, y, 0 );
					for( x=1; x<SizeX-1; x++ ){
						index = 0;
						minVariance = int.MaxValue;
						center = pbArray[LAYER_EDGE];
						for( dirIndex=0; dirIndex < VecX.Length; dirIndex++){
							count = 1;
							sum = center;
							sumSq = center * center;
							vecX = (x + VecX[dirIndex]);
							vecY = (y + VecY[dirIndex]);
							pbArray2 = pbArray + VecP[dirIndex];
							// Each step is bounds-checked before it is read, so near the border a
							// direction may give fewer than seven samples. count starts at 1 for
							// the centre.
							for(i=1; i<7; i++){
								if( vecX < 0 || vecX >= SizeX || vecY < 0 || vecY >= SizeY ){
									break;
								}
								site = pbArray2[LAYER_EDGE];
								sum += site;
								sumSq += site * site;
								count ++;
								vecX += VecX[dirIndex];
								vecY += VecY[dirIndex];
								pbArray2 += VecP[dirIndex];
							}
							average = sum/count;
							variance = 256*sumSq/count - 256*sum*sum/(count*count);
							if( variance < minVariance ){
								minVariance = variance;
								index = average;
							}
						}
						// The outermost rows and columns keep the raw values from the first pass.
						pbArray[LAYER_EDGE] = table.Tbl[index];
						pbArray += Abstract.SizeP;
					}
				}
		   }
		}

		/// <summary>
		/// Builds the focus layer. Each pixel is seeded with a border weight, high near the image
		/// edge and quartered on skin. Four forward-and-backward sweeps then spread high values
		/// inward, each step damped by the colour distance between neighbouring codes, the texture
		/// and the blurred edge. After the second sweep the map is inverted and stretched, so areas
		/// the border could not reach through similar colours become high. A contrast step and
		/// radius-dependent tables shape the result, and focus rects, if any, compress the map and
		/// add a boost inside each rect.
		/// </summary>
		public unsafe void MakeFocus()
		{
			int x,y;
			int pass;
			int index;
			int code;
			int site;
			int value;
			int neighbor;
			int weightTexture;
			int weightEdge;
			int min,max;
			int distance;
			int radius;
			const int sinDelta = 32768;
			byte* pbArray;
			byte* pbArray2;

			// WORK1 holds the edge layer blurred by Blur with LAYER_MARGIN, and serves as the edge
			// term of the propagation.
			Abstract.CopyChannel(LAYER_WORK1, LAYER_EDGE, 1);
			Abstract.Blur(LAYER_MARGIN, LAYER_WORK1, LAYER_WORK2);

			fixed( byte* bpArray0 = &Abstract.Bitmap[0] )
			fixed( byte* bpRadius3 = &Radius3[0] )
			fixed( byte* bpTexture = &FocusTblTexture[0] )
			fixed( byte* bpEdge = &FocusTblEdge[0] )
			fixed( byte* bpCorH = &FocusTblCorH[0] )
			fixed( byte* bpCorL = &FocusTblCorL[0] )
			fixed( byte* bpDistD = &FocusTblDistD[0] )
			fixed( byte* bpDistU = &FocusTblDistU[0] ){
				for( y=0; y<SizeY; y++ ){
					pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						// Seed value: the summed Radius3 values, 0 at the centre and capped at 255
						// toward the corners. Skin pixels get a quarter, so 200 becomes 50.
						radius = Min( 255, bpRadius3[Size*x/SizeX] + bpRadius3[Size*y/SizeY] );
						if( pbArray[LAYER_SKIN] > 128 ){
							value = radius*64/256;
						}
						else{
							value = radius;
						}
						pbArray[LAYER_FOCUS] = (byte)value;
						pbArray += Abstract.SizeP;
					}
				}
				max = 0;
				min = 256;
				// Dividing by MaxDistance+1 keeps the table index 256*d/distance below 256, as
				// long as every Palette.Distance entry is at most MaxDistance.
				distance = Palette.MaxDistance + 1;
				// Each pass sweeps from top-left to bottom-right using the left and upper
				// neighbours, then back using the right and lower ones. Passes 0 and 1 use
				// FocusTblDistD; passes 2 and 3 use FocusTblDistU.
				for(pass=0; pass<4; pass++){
					for(y=1; y<(SizeY-1); y++){
						pbArray = bpArray0 + Abstract.GetIndex( 1, y, 0 );
						for(x=1; x<(SizeX-1); x++){
							value = pbArray[LAYER_FOCUS];
							code = pbArray[LAYER_CODE];
							// Weights run from 1 to 256, so multiplying by one and dividing by 256
							// scales a term by at most one. Skin lowers the edge weight to
							// 240/256.
							weightTexture = bpTexture[pbArray[LAYER_TEXTURE]] + 1;
							weightEdge = bpEdge[pbArray[LAYER_WORK1]] + 1;
							if( pbArray[LAYER_SKIN] > 128 ){
								weightEdge = weightEdge * 240/256;
							}
							pbArray2 = pbArray - Abstract.SizeP;
							neighbor = *(pbArray2 + LAYER_FOCUS);
							if( neighbor > value ){
								index = *(pbArray2 + LAYER_CODE);
								if( pass < 2 ){
									// A neighbour can raise this pixel only when it is higher.
									// site = 256 - table*weightTexture/256, then scaled by
									// weightEdge. Example: table value 128 with both weights at
									// 256 gives site 128, so a neighbour of 200 can raise the
									// pixel to 100.
									site = 256 - bpDistD[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								else{
									site = 256 - bpDistU[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								site = site*weightEdge/256;
								value = Max( value, neighbor*site/256 );
							}
							pbArray2 = pbArray - Abstract.SizeL;
							neighbor = *(pbArray2 + LAYER_FOCUS);
							if( neighbor > value ){
								index = *(pbArray2 + LAYER_CODE);
								if( pass < 2 ){
									site = 256 - bpDistD[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								else{
									site = 256 - bpDistU[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								site = site*weightEdge/256;
								value = Max( value, neighbor*site/256 );
							}
							pbArray[LAYER_FOCUS] = (byte)value;
							pbArray += Abstract.SizeP;
						}
					}

					// min and max are taken only over the backward sweep, whose pixels exclude the
					// last row and column.
					min = 256;
					max = 0;
					for(y=(SizeY-2); y>=0; y--){
						pbArray = bpArray0 + Abstract.GetIndex( SizeX-2, y, 0 );
						for(x=(SizeX-2); x>=0; x--){
							code = pbArray[LAYER_CODE];
							value = pbArray[LAYER_FOCUS];
							weightTexture = bpTexture[pbArray[LAYER_TEXTURE]] + 1;
							weightEdge = bpEdge[pbArray[LAYER_WORK1]] + 1;
							if( pbArray[LAYER_SKIN] > 128 ){
								weightEdge = weightEdge * 240/256;
							}
							pbArray2 = pbArray + Abstract.SizeP;
							neighbor = *(pbArray2 + LAYER_FOCUS);
							if( neighbor > value ){
								index = *(pbArray2 + LAYER_CODE);
								if( pass < 2 ){
									site = 256 - bpDistD[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								else{
									site = 256 - bpDistU[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								site = site*weightEdge/256;
								value = Max( value, neighbor*site/256 );
							}
							pbArray2 = pbArray + Abstract.SizeL;
							neighbor = *(pbArray2 + LAYER_FOCUS);
							if( neighbor > value ){
								index = *(pbArray2 + LAYER_CODE);
								if( pass < 2 ){
									site = 256 - bpDistD[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								else{
									site = 256 - bpDistU[256*Palette.Distance[code, index]/distance]*weightTexture/256;
								}
								site = site*weightEdge/256;
								value = Max( value, neighbor*site/256 );
							}
							pbArray[LAYER_FOCUS] = (byte)value;
							min = Min( min, value );
							max = Max( max, value );
							pbArray -= Abstract.SizeP;
						}
					}
					// After pass 1 the map is inverted and stretched: the highest value becomes 0
					// and the lowest 255. A flat map becomes all 0.
					if(pass == 1){
						for(y=0; y<SizeY; y++){
							pbArray = bpArray0 + Abstract.GetIndex( 0, y, LAYER_FOCUS );
							for(x=0; x<SizeX; x++){
								if( max - min > 0 ){
									*pbArray = (byte)(255-255*(*pbArray-min)/(max-min));
								}
								else{
									*pbArray = 0;
								}
								pbArray += Abstract.SizeP;
							}
						}
						min = 0;
						max = 255;
					 }
				}
				// WORK1 becomes the focus layer blurred by Blur with MAX_ELEMENT, for the contrast
				// step below.
				Abstract.CopyChannel(LAYER_WORK1, LAYER_FOCUS, 1);
				Abstract.Blur(CoreAbstract.MAX_ELEMENT, LAYER_WORK1, LAYER_WORK2);

				// Each value is stretched to 0..255 from the last pass's range. It is then pushed
				// away from its blurred surroundings by a factor that falls from about 1 at the
				// centre to 0 at radius 255. Finally it is mapped through a blend of FocusTblCorH
				// at the centre and FocusTblCorL toward the border. Example: stretched 200,
				// blurred 150 and radius 0 give 200+50*255/256 = 249.
				if( max - min > 0 ){
					for(y=0; y<SizeY; y++){
						pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
						for(x=0; x<SizeX; x++){
							radius = Min( 255, bpRadius3[Size*x/SizeX] + bpRadius3[Size*y/SizeY] );
							site = 255*(pbArray[LAYER_FOCUS]-min)/(max-min);
							site = site + (site-pbArray[LAYER_WORK1])*(255-radius)/256;
							site = MinMax( site, 0, 255 );
							pbArray[LAYER_FOCUS] = (byte)(bpCorH[site] + (bpCorL[site]-bpCorH[site])*radius/256);
							pbArray += Abstract.SizeP;
						}
					}
				}

				// With focus rects, the whole layer first goes through a sigmoid whose last
				// argument falls from 0.6 for one rect to 0.2 for four or more; two rects give
				// about 0.47. A second table then supplies the boost added inside each rect.
				if( NumberOfFocusRect > 0 ){
					double weight = 0.6 + (0.2 - 0.6) * Min( NumberOfFocusRect-1, 3 ) / 3.0;
					Table.Sigmoid( 0.03, 1.0, 0.0, weight );
					Table.Out( FocusTblSpecify );
					Abstract.Table( LAYER_FOCUS, FocusTblSpecify, null );
					Table.Sigmoid( 0.16, 1.0, 0.0, 1.0 );
					Table.Out( FocusTblSpecify );

					for( index=0; index<NumberOfFocusRect; index++ ){
						CoreRect rect = new CoreRect( FocusRect[index] );
						rect.Scale( FocusRectScale );
						int x1 = rect.x1;
						int y1 = rect.y1;
						int x2 = rect.x2;
						int y2 = rect.y2;
						int width = x2-x1+1;
						int height = y2-y1+1;
						int cx = (x1+x2)/2;
						int cy = (y1+y2)/2;
						int nx1;
						int ny1;

						int ux1 = x1;
						int uy1 = y1;
						int ux2 = x2;
						int uy2 = y2;

						int sinNum = 0;
						int cosNum = 0;
						// Rotation uses fixed point with 32768 as one, with angle =
						// degrees*6.28/360. The bounding box of the four rotated corners limits
						// which pixels are visited.
						if( FocusRotation[index] != 0 ){
							double angle = FocusRotation[index]*6.28/360.0;
							sinNum = (int)(sinDelta*System.Math.Sin(angle));
							cosNum = (int)(sinDelta*System.Math.Cos(angle));
							ux1 = cx + ((x1-cx) * cosNum - (y1-cy) * sinNum )/sinDelta;
							uy1 = cy + ((x1-cx) * sinNum + (y1-cy) * cosNum )/sinDelta;
							nx1 = cx + ((x2-cx) * cosNum - (y1-cy) * sinNum )/sinDelta;
							ny1 = cy + ((x2-cx) * sinNum + (y1-cy) * cosNum )/sinDelta;
							ux1 = Min( ux1, nx1 );
							ux2 = Max( ux2, nx1 );
							uy1 = Min( uy1, ny1 );
							uy2 = Max( uy2, ny1 );
							nx1 = cx + ((x2-cx) * cosNum - (y2-cy) * sinNum )/sinDelta;
							ny1 = cy + ((x2-cx) * sinNum + (y2-cy) * cosNum )/sinDelta;
							ux1 = Min( ux1, nx1 );
							ux2 = Max( ux2, nx1 );
							uy1 = Min( uy1, ny1 );
							uy2 = Max( uy2, ny1 );
							nx1 = cx + ((x1-cx) * cosNum - (y2-cy) * sinNum )/sinDelta;
							ny1 = cy + ((x1-cx) * sinNum + (y2-cy) * cosNum )/sinDelta;
							ux1 = Min( ux1, nx1 );
							ux2 = Max( ux2, nx1 );
							uy1 = Min( uy1, ny1 );
							uy2 = Max( uy2, ny1 );
						}
						// The box is clipped to the image, and the loops stop before ux2 and uy2.
						ux1 = Max( ux1, 0 );
						ux2 = Min( ux2, SizeX );
						uy1 = Max( uy1, 0 );
						uy2 = Min( uy2, SizeY );
						for( y=uy1; y<uy2; y++ ){
							pbArray = bpArray0 + Abstract.GetIndex( ux1, y, LAYER_FOCUS );
							for( x=ux1; x<ux2; x++ ){
								// Each pixel is rotated about the rect centre with the same sin
								// and cos, then tested against the unrotated rect.
								if( FocusRotation[index] != 0 ){
									nx1 = cx + ((x-cx) * cosNum - (y-cy) * sinNum )/sinDelta;
									ny1 = cy + ((x-cx) * sinNum + (y-cy) * cosNum )/sinDelta;
								}
								else{
									nx1 = x;
									ny1 = y;
								}
								if( nx1 >= x1 && nx1 < x2 && ny1 >= y1 && ny1 < y2 ){
									// Inside the rect, site is 255 at its centre and falls toward
									// 0 at its sides and corners through Radius2. The
									// FocusTblSpecify boost is added, saturating at 255. Example:
									// width 100, Size 400 and nx1-x1 = 50 give index 200 and a
									// zero Radius2 term.
									site = 255 - Min( 255, Radius2[Size*(nx1-x1)/width] + Radius2[Size * (ny1-y1)/height] );
									*pbArray = (byte)Min( 255, *pbArray + FocusTblSpecify[site] );
								}
								pbArray += Abstract.SizeP;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds at most one focus point per cell of a 6 by 6 grid. In each cell it takes the
		/// highest value of the focus layer blurred by Blur with LAYER_MARGIN, provided that value
		/// is at least 240. The point is the average position of all pixels in the cell that hold
		/// exactly that value.
		/// </summary>
		public unsafe void MakeFocusPoint()
		{
			int x,y;
			int[,] average1x;
			int[,] average1y;
			int[,] average1;
			int[,] counter;
			average1x = new int[NUM_FOCUS_GRID,NUM_FOCUS_GRID];
			average1y = new int[NUM_FOCUS_GRID,NUM_FOCUS_GRID];
			average1 = new int[NUM_FOCUS_GRID,NUM_FOCUS_GRID];
			counter = new int[NUM_FOCUS_GRID,NUM_FOCUS_GRID];

			int nx,ny;
			int val;
			const int pile = 15;

			Abstract.CopyChannel(LAYER_WORK1, LAYER_FOCUS, 1);
			Abstract.Blur(LAYER_MARGIN, LAYER_WORK1, LAYER_WORK2);

			for( ny=0; ny<CoreAbstract.NUM_FOCUS_GRID; ny++ ){
				for( nx=0; nx<CoreAbstract.NUM_FOCUS_GRID; nx++ ){
					average1x[nx,ny] = 0;
					average1y[nx,ny] = 0;
					average1[nx,ny] = 0;
					counter[nx,ny] = 0;
				}
			}
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] )
			{
				for( y=0; y<SizeY; y++ ){
					// Cell index is 6*y/SizeY, so with SizeY 300, y=150 lies in cell row 3.
					ny = CoreAbstract.NUM_FOCUS_GRID*y/SizeY;
					byte* pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						nx = CoreAbstract.NUM_FOCUS_GRID*x/SizeX;
						val = pbArray[LAYER_WORK1];
						// A higher value restarts the average and an equal one adds to it. Values
						// below 240 never count, so a cell without a bright enough peak yields no
						// point.
						if( val >= 255 - pile ){
							if( val > average1[nx,ny] ){
								average1x[nx,ny] = x;
								average1y[nx,ny] = y;
								average1[nx,ny] = val;
								counter[nx,ny] = 1;
							}
							else if( val == average1[nx,ny] ){
								average1x[nx,ny] += x;
								average1y[nx,ny] += y;
								counter[nx,ny]++;
							}
						}
						pbArray += Abstract.SizeP;
					}
				}
			}

			NumberOfFocusPoint = 0;
			for( ny=0; ny<CoreAbstract.NUM_FOCUS_GRID; ny++ ){
				for( nx=0; nx<CoreAbstract.NUM_FOCUS_GRID; nx++ ){
					if( counter[nx,ny] > 0 ){
						FocusPoint[NumberOfFocusPoint].x = average1x[nx,ny] / counter[nx,ny];
						FocusPoint[NumberOfFocusPoint].y = average1y[nx,ny] / counter[nx,ny];
						NumberOfFocusPoint++;
					}
				}
			}
		}

		/// <summary>
		/// Picks rectangles that stand out in the focus map. For each column and each row it takes
		/// the maximum focus, scores positions by their jump against the neighbouring profile
		/// values, and keeps up to 16 separated peaks per axis. Every pair of x peaks with every
		/// pair of y peaks spans a candidate rect. Each candidate is scored by how its rounded
		/// inner area differs from its outline in focus, edge and code histogram, and the best ones
		/// are kept with near-duplicates suppressed.
		/// </summary>
		public unsafe void MakeAware()
		{
			int x, y;
			int i, j;
			int index;
			int margin;
			int score;
			int minScore;
			int maxScore;
			int indexX1, indexX2;
			int indexY1, indexY2;
			int x1, y1, x2, y2;
			int width, height;
			int radiusY;
			int focusIn, edgeIn, countIn;
			int focusOut, edgeOut, countOut;
			int codeDiff;
			int val;
			bool flagNext;
			bool flagSkip;
			byte* pbArray;
			// The code histograms and the two profiles live on the stack; the profiles need SizeX
			// and SizeY ints.
			int* pnCount1 = stackalloc int[256];
			int* pnCount2 = stackalloc int[256];
			int* pnProfileX = stackalloc int[SizeX];
			int* pnProfileY = stackalloc int[SizeY];

			fixed (byte* bpArray0 = &Abstract.Bitmap[0]) {
				for (x = 0; x < SizeX; x++) {
					val = 0;
					for (y = 0; y < SizeY; y++) {
						pbArray = bpArray0 + Abstract.GetIndex(x, y, 0);
						val = Max(val, pbArray[LAYER_FOCUS]);
					}
					pnProfileX[x] = val;
				}
				for (y = 0; y < SizeY; y++) {
					pbArray = bpArray0 + Abstract.GetIndex(0, y, 0);
					val = 0;
					for (x = 0; x < SizeX; x++) {
						val = Max(val, pbArray[LAYER_FOCUS]);
						pbArray += Abstract.SizeP;
					}
					pnProfileY[y] = val;
				}

				// Peaks closer together than margin (at least 5, otherwise Size/50) compete, and
				// only the better one survives.
				margin = Max(5, Size / 50);
				minScore = 0;
				NumberOfAwareElement[0] = 0;
				for (i = 0; i < CoreAbstract.MAX_ELEMENT; i++) {
					AwareElement[0, i].Score = 0;
					AwareElement[0, i].Pos = 0;
				}
				for (x = margin; x < SizeX - margin - 1; x++) {
					// Score = the larger jump to an adjacent profile value, plus a bias of
					// profile/SizeY, which is 0 whenever SizeY exceeds 255.
					score = Max(System.Math.Abs(pnProfileX[x] - pnProfileX[x - 1]), System.Math.Abs(pnProfileX[x] - pnProfileX[x + 1])) + pnProfileX[x] / SizeY;
					// The list stays sorted by descending score. A candidate is tried while the
					// list is not full, or when it beats the last entry (minScore). An entry
					// within margin blocks it, unless the candidate scores higher, in which case
					// that entry is removed first.
					if (score > minScore || NumberOfAwareElement[0] < CoreAbstract.MAX_ELEMENT) {
						flagSkip = false;
						for (i = 0; i < NumberOfAwareElement[0]; i++) {
							if (System.Math.Abs(x - AwareElement[0, i].Pos) < margin) {
								if (score <= AwareElement[0, i].Score) {
									flagSkip = true;
								}
								else {
									for (j = i; j < NumberOfAwareElement[0] - 1; j++) {
										AwareElement[0, j] = AwareElement[0, j + 1];
									}
									NumberOfAwareElement[0]--;
								}
								break;
							}
						}
						if (flagSkip == false) {
							// The insertion point is the first entry with a lower score. Lower
							// entries shift down, and when the list is full the last one drops;
							// with no lower entry the candidate is appended while room remains.
							for (i = 0; i < NumberOfAwareElement[0]; i++) {
								if (score > AwareElement[0, i].Score) {
									for (j = Min(NumberOfAwareElement[0], CoreAbstract.MAX_ELEMENT - 1); j > i; j--) {
										AwareElement[0, j] = AwareElement[0, j - 1];
									}
									break;
								}
							}
							if (i < CoreAbstract.MAX_ELEMENT) {
								AwareElement[0, i].Score = score;
								AwareElement[0, i].Pos = x;
								if (NumberOfAwareElement[0] < CoreAbstract.MAX_ELEMENT) {
									NumberOfAwareElement[0]++;
								}
								minScore = AwareElement[0, NumberOfAwareElement[0] - 1].Score;
							}
						}
					}
				}
				// From the sixth entry on, the list is cut at the first peak scoring below a tenth
				// of the best, so up to five peaks always survive.
				for (i = 5; i < NumberOfAwareElement[0]; i++) {
					if (AwareElement[0, i].Score < AwareElement[0, 0].Score / 10) {
						NumberOfAwareElement[0] = i;
						break;
					}
				}
				// Bubble sort by position, so the rect loops below pair each peak only with later
				// positions.
				do {
					flagNext = false;
					for (i = 0; i < NumberOfAwareElement[0] - 1; i++) {
						if (AwareElement[0, i].Pos > AwareElement[0, i + 1].Pos) {
							val = AwareElement[0, i].Pos;
							AwareElement[0, i].Pos = AwareElement[0, i + 1].Pos;
							AwareElement[0, i + 1].Pos = val;
							val = AwareElement[0, i].Score;
							AwareElement[0, i].Score = AwareElement[0, i + 1].Score;
							AwareElement[0, i + 1].Score = val;
							flagNext = true;
						}
					}
				} while (flagNext);

				minScore = 0;
				NumberOfAwareElement[1] = 0;
				for (i = 0; i < CoreAbstract.MAX_ELEMENT; i++) {
					AwareElement[1, i].Score = 0;
					AwareElement[1, i].Pos = 0;
				}
				for (y = margin; y < SizeY - margin - 1; y++) {
					score = Max(System.Math.Abs(pnProfileY[y] - pnProfileY[y - 1]), System.Math.Abs(pnProfileY[y] - pnProfileY[y + 1])) + pnProfileY[y] / SizeX;
					if (score > minScore || NumberOfAwareElement[1] < CoreAbstract.MAX_ELEMENT) {
						flagSkip = false;
						for (i = 0; i < NumberOfAwareElement[1]; i++) {
							if (System.Math.Abs(y - AwareElement[1, i].Pos) < margin) {
								if (score <= AwareElement[1, i].Score) {
									flagSkip = true;
								}
								else {
									for (j = i; j < NumberOfAwareElement[1] - 1; j++) {
										AwareElement[1, j] = AwareElement[1, j + 1];
									}
									NumberOfAwareElement[1]--;
								}
								break;
							}
						}
						if (flagSkip == false) {
							for (i = 0; i < NumberOfAwareElement[1]; i++) {
								if (score > AwareElement[1, i].Score) {
									for (j = Min(NumberOfAwareElement[1], CoreAbstract.MAX_ELEMENT - 1); j > i; j--) {
										AwareElement[1, j] = AwareElement[1, j - 1];
									}
									break;
								}
							}
							if (i < CoreAbstract.MAX_ELEMENT) {
								AwareElement[1, i].Score = score;
								AwareElement[1, i].Pos = y;
								if (NumberOfAwareElement[1] < CoreAbstract.MAX_ELEMENT) {
									NumberOfAwareElement[1]++;
								}
								minScore = AwareElement[1, NumberOfAwareElement[1] - 1].Score;
							}
						}
					}
				}
				for (i = 5; i < NumberOfAwareElement[1]; i++) {
					if (AwareElement[1, i].Score < AwareElement[1, 0].Score / 10) {
						NumberOfAwareElement[1] = i;
						break;
					}
				}
				do {
					flagNext = false;
					for (i = 0; i < NumberOfAwareElement[1] - 1; i++) {
						if (AwareElement[1, i].Pos > AwareElement[1, i + 1].Pos) {
							val = AwareElement[1, i].Pos;
							AwareElement[1, i].Pos = AwareElement[1, i + 1].Pos;
							AwareElement[1, i + 1].Pos = val;
							val = AwareElement[1, i].Score;
							AwareElement[1, i].Score = AwareElement[1, i + 1].Score;
							AwareElement[1, i + 1].Score = val;
							flagNext = true;
						}
					}
				} while (flagNext);

				// Candidate rects must be at least margin wide and high (at least 10, otherwise
				// Size/10). The same margin decides which rects count as near-duplicates.
				margin = Max(10, Size / 10);
				NumberOfAwareRect = 0;
				for (i = 0; i < CoreAbstract.MAX_RECT; i++) {
					ScoreAwareRect[i] = 0;
					AwareRect[i].x1 = 0;
					AwareRect[i].y1 = 0;
					AwareRect[i].x2 = 0;
					AwareRect[i].y2 = 0;
				}
				minScore = maxScore = 0;
				for (indexY1 = 0; indexY1 < NumberOfAwareElement[1]; indexY1++) {
					// Each rect runs from one peak to a later one, widened by 2 pixels on each
					// side.
					y1 = AwareElement[1, indexY1].Pos - 2;
					for (indexY2 = indexY1 + 1; indexY2 < NumberOfAwareElement[1]; indexY2++) {
						y2 = AwareElement[1, indexY2].Pos + 2;
						for (indexX1 = 0; indexX1 < NumberOfAwareElement[0]; indexX1++) {
							x1 = AwareElement[0, indexX1].Pos - 2;
							for (indexX2 = indexX1 + 1; indexX2 < NumberOfAwareElement[0]; indexX2++) {
								x2 = AwareElement[0, indexX2].Pos + 2;
								width = x2 - x1 + 1;
								height = y2 - y1 + 1;
								if (width >= margin && height >= margin) {
									focusIn = edgeIn = countIn = 0;
									focusOut = edgeOut = countOut = 0;
									for (i = 0; i < Palette.NumberOfColor; i++) {
										pnCount1[i] = pnCount2[i] = 0;
									}
									for (y = y1; y <= y2; y++) {
										// Pixels whose two Radius3 terms, taken at their position
										// within the rect, sum below 220 form the rounded inner
										// area. Of the remaining pixels, only those on the rect's
										// outline form the outside sample.
										radiusY = Radius3[Size * (y - y1) / height];
										pbArray = bpArray0 + Abstract.GetIndex(x1, y, 0);
										for (x = x1; x <= x2; x++) {
											if (Radius3[Size * (x - x1) / width] + radiusY < 220) {
												focusIn += pbArray[LAYER_FOCUS];
												edgeIn += pbArray[LAYER_EDGE];
												pnCount1[pbArray[LAYER_CODE]]++;
												countIn++;
											}
											else if (y == y1 || y == y2 || x == x1 || x == x2) {
												focusOut += pbArray[LAYER_FOCUS];
												edgeOut += pbArray[LAYER_EDGE];
												pnCount2[pbArray[LAYER_CODE]]++;
												countOut++;
											}
											pbArray += Abstract.SizeP;
										}
									}
									if (countIn > 0 && countOut > 0) {
										focusIn /= countIn;
										edgeIn /= countIn;
										focusOut /= countOut;
										edgeOut /= countOut;
										codeDiff = 0;
										for (i = 0; i < Palette.NumberOfColor; i++) {
											// codeDiff is the L1 distance between the two code
											// histograms in 1/256 units: 0 for identical
											// histograms and about 512 for disjoint ones.
											codeDiff += System.Math.Abs(256 * pnCount1[i] / countIn - 256 * pnCount2[i] / countOut);
										}
										// Example: focus 180 inside and 60 outside, edge 40 and
										// 20, and codeDiff 100 give 120+20+100 = 240.
										score = focusIn - focusOut + edgeIn - edgeOut + codeDiff;
										if (score > minScore || NumberOfAwareRect < CoreAbstract.MAX_RECT) {
											flagSkip = false;
											for (index = 0; index < NumberOfAwareRect; index++) {
												// An existing rect conflicts when the candidate
												// overlaps it and either is not strictly inside it
												// or has a side within margin of the matching side.
												// Of a conflicting pair, the higher score is kept. A
												// rect nested strictly inside another with every
												// side farther than margin can coexist with it.
												if (x1 <= AwareRect[index].x1 || x2 >= AwareRect[index].x2 || y1 <= AwareRect[index].y1 || y2 >= AwareRect[index].y2 || System.Math.Abs(x1 - AwareRect[index].x1) <= margin || System.Math.Abs(x2 - AwareRect[index].x2) <= margin || System.Math.Abs(y1 - AwareRect[index].y1) <= margin || System.Math.Abs(y2 - AwareRect[index].y2) <= margin) {
													if (x1 < AwareRect[index].x2 && x2 > AwareRect[index].x1 &&
														y1 < AwareRect[index].y2 && y2 > AwareRect[index].y1) {
														if (score <= ScoreAwareRect[index]) {
															flagSkip = true;
														}
														else {
															for (j = index; j < NumberOfAwareRect - 1; j++) {
																ScoreAwareRect[j] = ScoreAwareRect[j + 1];
																AwareRect[j] = AwareRect[j + 1];
															}
															NumberOfAwareRect--;
														}
														break;
													}
												}
											}
											if (flagSkip == false) {
												for (index = 0; index < NumberOfAwareRect; index++) {
													if (score > ScoreAwareRect[index]) {
														for (j = Min(NumberOfAwareRect, CoreAbstract.MAX_RECT - 1); j > index; j--) {
															ScoreAwareRect[j] = ScoreAwareRect[j - 1];
															AwareRect[j] = AwareRect[j - 1];
														}
														break;
													}
												}
												if (index < CoreAbstract.MAX_RECT) {
													ScoreAwareRect[index] = score;
													AwareRect[index].x1 = x1;
													AwareRect[index].y1 = y1;
													AwareRect[index].x2 = x2;
													AwareRect[index].y2 = y2;
													if (NumberOfAwareRect < CoreAbstract.MAX_RECT) {
														NumberOfAwareRect++;
													}
													minScore = ScoreAwareRect[NumberOfAwareRect - 1];
													maxScore = Max(maxScore, score);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// Scores are normalised so the best is 255. From the second rect on, the list is cut
			// at the first score below 30, so the best rect always stays. Example: best 400 and
			// another 40 give 25, which is dropped along with everything after it.
			if( maxScore > 0 ){
			   for( index=0; index<NumberOfAwareRect; index++ ){
				   ScoreAwareRect[index] = 255*ScoreAwareRect[index]/maxScore;
			   }
			   for( index=1; index<NumberOfAwareRect; index++ ){
				   if( ScoreAwareRect[index] < 30 ){
						NumberOfAwareRect = index;
						break;
				   }
			   }

			   AwareWholeRect.x1 = int.MaxValue;
			   AwareWholeRect.y1 = int.MaxValue;
			   AwareWholeRect.x2 = int.MinValue;
			   AwareWholeRect.y2 = int.MinValue;
			   for( index=0; index<NumberOfAwareRect; index++ ){
					AwareWholeRect.x1 = Min( AwareRect[index].x1, AwareWholeRect.x1 );
					AwareWholeRect.y1 = Min( AwareRect[index].y1, AwareWholeRect.y1 );
					AwareWholeRect.x2 = Max( AwareRect[index].x2, AwareWholeRect.x2 );
					AwareWholeRect.y2 = Max( AwareRect[index].y2, AwareWholeRect.y2 );
			   }
			   return;
			}

			// With no positive score there are no rects, and the whole image stands for the aware
			// area.
			NumberOfAwareRect = 0;
			AwareWholeRect.x1 = 0;
			AwareWholeRect.y1 = 0;
			AwareWholeRect.x2 = SizeX;
			AwareWholeRect.y2 = SizeY;
		}
		/// <summary>
		/// Partitions the image into regions. Every pixel whose code is still unflagged starts a
		/// RegionFill, so each pixel ends up in exactly one region. The BIT_FLAG1 marks that served
		/// as visited flags are cleared at the end.
		/// </summary>
		public unsafe void SetupRegion()
		{
			int x,y;
			int code;

			NumberOfRegion = 0;
			NumberOfStroke = 0;
			NumberOfSeed = 0;

			TableSpace.Gauss( 60.0, 0.66, 0.0, 1.0 );
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( y=0; y<SizeY; y++ ){
					byte* pbArray = bpArray0 + Abstract.GetIndex( 0, y, 0 );
					for( x=0; x<SizeX; x++ ){
						code = pbArray[LAYER_CODE];
						if( ((code & BIT_FLAG1)==0) ){
							RegionFill( x, y, code );
						}
						pbArray += Abstract.SizeP;
					}
				}
			}
			Abstract.And( 0x7f, LAYER_CODE );
		}

		/// <summary>
		/// Scanline flood fill of 4-connected pixels with the given code that also lie in the start
		/// pixel's distance band. Visited pixels get BIT_FLAG1, which makes their code differ from
		/// code, so the span scans stop at them. Strokes are appended after those of earlier
		/// regions. The region stores its pixel count, mean texture and focus, and its centroid.
		/// </summary>
		public unsafe void RegionFill( int x, int y, int code )
		{
			int i;
			int x1,x2;
			int seedX,seedY;
			int columnIndex;
			int columnLocational;
			int pixels;
			int textureSigma;
			int focusSigma;
			int gravitySigmaX;
			int gravitySigmaY;

			Region[NumberOfRegion].Status = 0;
			Region[NumberOfRegion].Code = (byte)code;
			Region[NumberOfRegion].IndexStroke = NumberOfStroke;
			NumberOfSeed = 1;
			Seed[0].x = x;
			Seed[0].y = y;
			pixels = textureSigma = focusSigma = gravitySigmaX = gravitySigmaY = 0;
			// Band = (Radius3 of x + Radius3 of y)/64, from 0 to 7. The image centre is band 0 and
			// a corner is band 7, so one colour area is split into concentric bands.
			columnLocational = (Radius3[Size*x/SizeX] + Radius3[Size*y/SizeY])/RADIUS_DIVIDE;

			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				while( NumberOfSeed > 0 ){
					NumberOfSeed--;
					seedX = Seed[NumberOfSeed].x;
					seedY = Seed[NumberOfSeed].y;
					byte* pbArray0 = bpArray0 + Abstract.GetIndex( seedX, seedY, 0 );
					if( (byte)(*(pbArray0 + LAYER_CODE) & BIT_FLAG1) == 0 ){
						columnIndex = Radius3[Size*seedY/SizeY];
						byte* pbArray = pbArray0 - Abstract.SizeP;
						for( i=seedX-1; i>=0; i-- ){
							if( *(pbArray + LAYER_CODE) != code || (Radius3[Size*i/SizeX]+columnIndex)/RADIUS_DIVIDE != columnLocational ){
								break;
							}
							pbArray -= Abstract.SizeP;
						}
						x1 = i+1;
						pbArray = pbArray0 + Abstract.SizeP;
						for( i=seedX+1; i<SizeX; i++ ){
							if( *(pbArray + LAYER_CODE) != code || (Radius3[Size*i/SizeX]+columnIndex)/RADIUS_DIVIDE != columnLocational ){
								break;
							}
							pbArray += Abstract.SizeP;
						}
						x2 = i-1;
						pbArray = bpArray0 + Abstract.GetIndex( x1, seedY, 0 );
						for( i=x1; i<=x2; i++ ){
							*(pbArray + LAYER_CODE) |= BIT_FLAG1;
							textureSigma += *(pbArray + LAYER_TEXTURE);
							focusSigma += *(pbArray + LAYER_FOCUS);
							gravitySigmaX += i;
							gravitySigmaY += seedY;
							pbArray += Abstract.SizeP;
						}
						pixels += x2 - x1 + 1;
						Stroke[NumberOfStroke].x1 = x1;
						Stroke[NumberOfStroke].x2 = x2;
						Stroke[NumberOfStroke].y = seedY;
						NumberOfStroke++;
						if( NumberOfStroke >= Stroke.Length ){
							Array.Resize( ref Stroke, NumberOfStroke+1000 );
						}
						if( seedY > 0 ){
							RegionFillSearch( x1, x2, seedY-1, code, columnLocational );
						}
						if( seedY < SizeY-1 ){
							RegionFillSearch( x1, x2, seedY+1, code, columnLocational );
						}
					}
				}
			}
			if(pixels > 0){
				Region[NumberOfRegion].NumberOfStroke = NumberOfStroke - Region[NumberOfRegion].IndexStroke;
				Region[NumberOfRegion].Pixels = pixels;
				Region[NumberOfRegion].Texture = (byte)(textureSigma/pixels);
				Region[NumberOfRegion].Focus = (byte)(focusSigma/pixels);
				// Integer division: the centroid is the mean x and mean y of all pixels in the
				// region.
				Region[NumberOfRegion].Gravity.x = gravitySigmaX/pixels;
				Region[NumberOfRegion].Gravity.y = gravitySigmaY/pixels;
				NumberOfRegion++;
				if( NumberOfRegion >= Region.Length ){
					Array.Resize( ref Region, NumberOfRegion+1000 );
				}
			}
		}

		/// <summary>
		/// Same seeding as SkinFillSearch, but matching code and band. Flagged pixels no longer
		/// equal code, so they neither seed nor extend a run.
		/// </summary>
		public unsafe void RegionFillSearch( int x1, int x2, int y, int code, int radius )
		{
			int i;
			bool flagSeed;
			int columnIndex;
			byte* pbArray;

			flagSeed = false;
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				columnIndex = Radius3[Size*y/SizeY];
				pbArray = bpArray0 + Abstract.GetIndex( x1, y, 0 );
				for( i=x1; i<=x2; i++ ){
					if( flagSeed == false ){
						if( *(pbArray + LAYER_CODE) == code && (Radius3[Size*i/SizeX]+columnIndex)/RADIUS_DIVIDE == radius ){
							flagSeed = true;
							Seed[NumberOfSeed].x = i;
							Seed[NumberOfSeed].y = y;
							NumberOfSeed++;
							if( NumberOfSeed >= Seed.Length ){
								Array.Resize( ref Seed, NumberOfSeed+1000 );
							}
						}
					}
					else{
						if( *(pbArray + LAYER_CODE) != code || (Radius3[Size*i/SizeX]+columnIndex)/RADIUS_DIVIDE != radius ){
							flagSeed = false;
						}
					}
					pbArray += Abstract.SizeP;
				}
			}
		}
		/// <summary>
		/// Chooses the focus threshold that best splits regions into foreground and background. For
		/// each threshold from 8 to 247, regions with mean focus at or above it become foreground;
		/// when both sides cover more than 1% of the image, ScoreContour scores the split. The best
		/// split is applied and scored again, which leaves its mask in WORK1, and that mask,
		/// smoothed, becomes LAYER_MASK.
		/// </summary>
		public void MakeContour()
		{
			int i,j;
			int sigma1,sigma2;
			int score;
			int val;
			int border;
			int thresholdSpace;

			thresholdSpace = SizeX*SizeY/100;
			val = int.MinValue;
			// If no threshold gives both sides more than 1%, border stays 0 and every region
			// becomes foreground.
			border = 0;
			for( i=8; i<256-8; i++ ){
				sigma2 = sigma1 = 0;
				for( j=0; j<NumberOfRegion; j++ ){
					if( Region[j].Focus >= i ){
						Region[j].Status = 1;
						sigma1 += Region[j].Pixels;
					}
					else{
						Region[j].Status = 0;
						sigma2 += Region[j].Pixels;
					}
				}
				if( sigma2 > thresholdSpace && sigma1 > thresholdSpace ){
					score = ScoreContour();
					if( score > val ){
						val = score;
						border = i;
					}
				}
			}
			for( j=0; j<NumberOfRegion; j++ ){
				if( Region[j].Focus >= border ){
					Region[j].Status = 1;
				}
				else{
					Region[j].Status = 0;
				}
			}
			// This final ScoreContour also paints WORK1, which is why the copy to LAYER_MASK comes
			// after it. Example: a score of 5000 on a 400 by 300 image gives 5000/1201 = 4.
			MaskScore = ScoreContour() / (1+SizeX*SizeY/100);
			Abstract.CopyChannel(LAYER_MASK, LAYER_WORK1, 1);
			Abstract.Gaussian(2, LAYER_MASK);
			// Clears both flag bits from the code layer, leaving only palette codes.
			Abstract.And(MASK_CODE, LAYER_CODE);
		}
		/// <summary>
		/// Sets BIT_FLAG2 in the code of every pixel whose mask value is exactly 0. It relies on
		/// the LAYER_MASK written by MakeContour.
		/// </summary>
		public unsafe void SetMaskIntoCode()
		{
			int i,j;

			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( j=0; j<SizeY; j++ ){
					byte* pbArray = bpArray0 + Abstract.GetIndex( 0, j, 0 );
					for( i=0; i<SizeX; i++ ){
						if( *(pbArray + LAYER_MASK) == 0 ){
							*(pbArray + LAYER_CODE) |= BIT_FLAG2;
						}
						pbArray += Abstract.SizeP;
					}
				}
			}
		}
		/// <summary>
		/// Scores the current Status split. It paints the foreground regions' strokes as 255 into a
		/// cleared WORK1, then combines the mean focus gap between foreground and background, the
		/// edge strength along the mask outline, and the outline length. Returns 0 when either side
		/// is empty.
		/// </summary>
		public unsafe int ScoreContour()
		{
			int i,j,k;
			int x,y;
			int sigma2;
			int sigmaEdge;
			int sigmaFocus2;
			int val2;
			int[] pixelCounter;
			int[] focusCounter;
			pixelCounter = new int[2];
			focusCounter = new int[2];

			Abstract.Set( 0, LAYER_WORK1 );
			for(i=0; i<2; i++){
				pixelCounter[i] = focusCounter[i] = 0;
			}
			fixed( byte* bpArray0 = &Abstract.Bitmap[0] ){
				for( j=0; j<NumberOfRegion; j++ ){
					if( (Region[j].Status & 1) != 0 ){
						i = 1;
						for( k=Region[j].IndexStroke; k<Region[j].IndexStroke+Region[j].NumberOfStroke; k++ ){
							byte* pbArray = bpArray0 + Abstract.GetIndex( Stroke[k].x1, Stroke[k].y, 0 );
							for( x=Stroke[k].x1; x<=Stroke[k].x2; x++ ){
								*(pbArray + LAYER_WORK1) = 255;
								pbArray += Abstract.SizeP;
							}
						}
					}
					else{
						i = 0;
					}
					val2 = Region[j].Pixels;
					pixelCounter[i] += val2;
					focusCounter[i] += Region[j].Focus*val2;
				}
				if( pixelCounter[0] <= 0 || pixelCounter[1] <= 0 ){
					return( 0 );
				}
				// Mean focus of the foreground minus that of the background, each weighted by
				// region pixel counts.
				sigmaFocus2 = focusCounter[1]/pixelCounter[1] - focusCounter[0]/pixelCounter[0];

				sigmaEdge = sigma2 = 0;
				// k counts the 4-neighbours on the other side of the mask. sigma2 totals these as
				// the outline length, and sigmaEdge sums the edge values of outline pixels. The
				// outermost ring of pixels is skipped.
				for( y=1; y<SizeY-1; y++ ){
					byte* pbArray = bpArray0 + Abstract.GetIndex( 1, y, 0 );
					for( x=1; x<SizeX-1; x++ ){
						i = pbArray[LAYER_WORK1];
						k = 0;
						if( *(pbArray+LAYER_WORK1-Abstract.SizeP) != i ){
							k++;
						}
						if( *(pbArray+LAYER_WORK1+Abstract.SizeP) != i ){
							k++;
						}
						if( *(pbArray+LAYER_WORK1-Abstract.SizeL) != i ){
							k++;
						}
						if( *(pbArray+LAYER_WORK1+Abstract.SizeL) != i ){
							k++;
						}
						sigma2 += k;
						if( k > 0 ){
							sigmaEdge += pbArray[LAYER_EDGE];
						}
						pbArray += Abstract.SizeP;
					}
				}
			}
			// Score = (250*focus gap + outline edge - 10*outline length) times the TableSpace
			// weight of the foreground share, divided by 256. Example: half the image in the
			// foreground gives index 127, and a gap of 100, edge 3000 and length 800 give
			// 25000+3000-8000 = 20000 before that weight.
			return( (sigmaFocus2*250 + sigmaEdge - sigma2*10)*TableSpace.Tbl[255*pixelCounter[1]/(SizeX*SizeY)]/256 );
		}
	}
}
