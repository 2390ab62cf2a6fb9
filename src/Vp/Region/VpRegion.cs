/*
 * Segments a layer into connected regions of equal code byte and records each region's pixels as
 * horizontal runs, with an averaged color and a focus score. The region touching the image border
 * most becomes the background. Exe picks channel offsets for the real or abstract layout, clears
 * the work channel and starts RegionFill at each unvisited pixel; RegionFill grows a region from a
 * seed stack that RegionFillSearch feeds. On the real layer, Exe then runs Paint, Blur or both
 * according to the Func bits, and both read the Region and Stroke arrays built here.
 */
using System;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Color;
using BRANENO.Lib.Geometric;

namespace BRANENO.Vp.Region
{
		public class VpRegionParam
		{
		public BRANENO.Vp.Base.VpCommonParam Common;  //. description of image
		/// <summary>
		/// Tested against FUNC_BIT_PAINT and FUNC_BIT_BLUR; when TblWight is valid, its entry at a
		/// region's focus, plus one, is the blend weight out of 256 in Paint.
		/// </summary>
		public int Func;  //. 0x0001=paint, 0x0002=blur
		public BRANENO.Lib.Table.CoreTable TblWight;  //. for paint and blur
		public VpRegionParam ()
		{
		}
		}
	
	public class VpRegion
	{
	/// <summary>
	/// Marks pixels already assigned to a region; RegionFill writes the whole work byte as this
	/// value, which clears the other two flag bits on visited pixels.
	/// </summary>
	public const int BIT_DONE = 0x80;  //. work=1:done, 0:not done
	public const int BIT_OBJ = 0x40;  //. work=1:for object recog, 0:not
	public const int BIT_PROC = 0x20;  //.  //.= 1:process permit, 0:not
	public const int FUNC_BIT_NON = 0;
	public const int FUNC_BIT_PAINT = 1;
	public const int FUNC_BIT_BLUR = 2;
	public int NumberOfRegion;  //. total number of region
	public int NumberOfStroke;  //. total number of stroke
	/// <summary>
	/// Depth of the seed stack in RegionFill; it is meaningful only during a single fill.
	/// </summary>
	public int NumberOfSeed;  //. number of seed tentatively
	public VpRegionSt[] Region;  //. array of VpRegionSt
	public CoreStrokeSt[] Stroke;  //. array of CoreStrokeSt
	public CorePointSt[] Seed;  //. array of CorePointSt tentative
	public CoreBitmapLayer Target;  //. base layer
	public CoreRect Boundary;  //. rect of target
	public bool IsReal;  //.  //.= true:Vp, false:Vq
	public int SizeX;  //. image size of width
	public int SizeY;  //. image size of height
	public int SizeP;  //. pitch byte number
	public int SizeL;  //. line byte number
	public int SizeR;  //. region byte number
	public int IndexCode;  //. region code
	public int IndexFocus;  //. focus
	public int IndexEdge;  //. not used
	public int IndexTex;  //. not used
	public int IndexRed;  //. common red
	public int IndexGreen;  //. common green
	public int IndexBlue;  //. common blue
	public int IndexWork;  //. common work

	public CoreColorSt BackColor;  //. averaged color of background
	/// <summary>
	/// Region with the largest border contact count, chosen in RegionFill; BackColor copies its
	/// average color.
	/// </summary>
	public int BackIndex;  //. index of background
	private int MaxOutside;
	public int[] HistgramFocus;  //. 1: focus point analysis
	public VpRegion (bool isReal)
	{
		IsReal = isReal;
		Region = new VpRegionSt[100];
		Stroke = new CoreStrokeSt[100];
		Seed = new CorePointSt[100];
		Boundary = new CoreRect ();
		HistgramFocus = new int[256];
	}

	public unsafe void Exe (VpRegionParam param)
	{
		NumberOfRegion = NumberOfStroke = 0;
		// The byte offsets of the code, focus, color and work channels inside each pixel differ
		// between the two layer layouts.
		if (IsReal) {
			Target = param.Common.Canvas;
			IndexCode = 6;
			IndexFocus = 9;
			IndexEdge = 7;
			IndexTex = 8;
			IndexRed = 5;
			IndexGreen = 4;
			IndexBlue = 3;
			IndexWork = 10;
		} else {
			Target = param.Common.Abstract;
			IndexCode = 3;
			IndexFocus = 7;
			IndexEdge = 5;
			IndexTex = 6;
			IndexRed = 2;
			IndexGreen = 1;
			IndexBlue = 0;
			IndexWork = 9;
		}
		SizeX = Target.SizeX;
		SizeY = Target.SizeY;
		SizeL = Target.SizeL;
		SizeP = Target.SizeP;
		SizeR = Target.SizeR;
		BackIndex = 0;
		MaxOutside = 0;
		NumberOfRegion = 0;
		NumberOfStroke = 0;
		int i = 0,j,k;
		for (; i < 256; i++) {
			HistgramFocus [i] = 0;
		}
		// Clears the work channel so every pixel starts unvisited.
		Target.Set (0, IndexWork, null);
		fixed (byte *ptr=&Target.Bitmap[0]) {
			// Rows are visited in pairs from the top and bottom edges toward the middle; the
			// BIT_DONE check skips pixels an earlier fill already took, including rows reached
			// twice near the middle.
			for (j = 0; j <= SizeY / 2; j++) {
				for (i = 0; i < SizeX; i++) {
					byte *q = ptr + Target.GetIndex (i, j, 0);
					if ((q [IndexWork] & BIT_DONE) == 0)
						RegionFill (i, j, q [IndexCode]);
					k = SizeY - 1 - j;
					q = ptr + Target.GetIndex (i, k, 0);
					if ((q [IndexWork] & BIT_DONE) == 0)
						RegionFill (i, k, q [IndexCode]);
				}
			}
		}
		BackColor.R = Region [BackIndex].R;
		BackColor.G = Region [BackIndex].G;
		BackColor.B = Region [BackIndex].B;
		BackColor.A = Region [BackIndex].A;

		// Cancellation is checked only once segmentation is complete, before the optional paint
		// and blur passes.
		param.Common.CancelToken.ThrowIfCancellationRequested ();
		if (IsReal) {
			if ((param.Func & VpRegion.FUNC_BIT_PAINT) != 0) {
				this.Paint (param);
			}
			if ((param.Func & VpRegion.FUNC_BIT_BLUR) != 0) {
				this.Blur (param);
			}
		}
	}

	public unsafe void RegionFill (int x, int y, int code)
	{
		// Starts the stack with the given pixel. Each pop extends a horizontal run left and right
		// over unvisited pixels of the same code, marks it, sums its colors and focus, records it
		// as a stroke, and queues runs on the rows above and below.
		NumberOfSeed = 1;
		Seed [0].x = x;
		Seed [0].y = y;
		int n, red = 0, green = 0, blue = 0, pixels = 0, sumFocus = 0, outside = 0, start;
		int i,a,b,c,d;
		start = NumberOfStroke;
		Boundary.InitBound ();

        fixed (byte* ptr = &Target.Bitmap[0])
        {
            while (NumberOfSeed > 0)
            {
                NumberOfSeed--;
                a = Seed[NumberOfSeed].x;
                b = Seed[NumberOfSeed].y;
                byte* p = ptr + Target.GetIndex(0, b, 0);
                // The same pixel can be pushed more than once, so a seed already marked done is
                // skipped here.
                if (((p + (a * SizeP))[IndexWork] & BIT_DONE) == 0)
                {
                    byte* q0 = p + ((a - 1) * SizeP);
                    for (i = a - 1; i >= 0; i--)
                    {
                        if ((q0[IndexWork] & BIT_DONE) != 0 || q0[IndexCode] != code)
                            break;
                        q0 -= SizeP;
                    }
                    // c and d end as the first and last columns of the run, both inclusive.
                    c = i + 1;
                    q0 = p + ((a + 1) * SizeP);
                    for (i = a + 1; i < SizeX; i++)
                    {
                        if ((q0[IndexWork] & BIT_DONE) != 0 || q0[IndexCode] != code)
                            break;
                        q0 += SizeP;
                    }
                    d = i - 1;
                    q0 = p + (c * SizeP);
                    for (i = c; i <= d; i++)
                    {
                        q0[IndexWork] = (byte)BIT_DONE;
                        sumFocus += (int)q0[IndexFocus];
                        red += (int)q0[IndexRed];
                        green += (int)q0[IndexGreen];
                        blue += (int)q0[IndexBlue];
                        q0 += SizeP;
                    }
                    pixels += d - c + 1;
                    Boundary.SetBound(c, b);
                    Boundary.SetBound(d, b);
                    if (NumberOfStroke >= this.Stroke.Length)
                    {
                        Array.Resize(ref this.Stroke, NumberOfStroke + 1000);
                    }
                    this.Stroke[NumberOfStroke].x1 = c;
                    this.Stroke[NumberOfStroke].x2 = d;
                    this.Stroke[NumberOfStroke].y = b;
                    NumberOfStroke++;
                    // Border contact counts one for each run end on the left or right edge, plus
                    // the full run length on the top or bottom row; a 50-pixel run on row 0
                    // starting at column 0 adds 51.
                    if (c == 0)
                        outside++;
                    if (d == SizeX - 1)
                        outside++;
                    if (b == 0 || b == SizeY - 1)
                        outside += d - c + 1;
                    if (b > 0)
                    {
                        RegionFillSearch(c, d, b - 1, code);
                    }
                    if (b < SizeY - 1)
                    {
                        RegionFillSearch(c, d, b + 1, code);
                    }
                }
            }
        }
		if (pixels > 0) {
			Boundary.FixBound ();
			// Regions touching the border get a lower focus score; with 100 pixels, a focus sum of
			// 10000 and outside 5, the divisor is 100 + 5 * 10 = 150, so n is 66 instead of 100.
			if (outside == 0)
				n = sumFocus / pixels;
			else
				n = sumFocus / (pixels+ (int)((double)outside * Math.Sqrt ((double)pixels)));
			if (NumberOfRegion >= this.Region.Length) {
				Array.Resize (ref this.Region, NumberOfRegion + 1000);
			}
			this.Region [NumberOfRegion].x1 = Boundary.x1;
			this.Region [NumberOfRegion].y1 = Boundary.y1;
			this.Region [NumberOfRegion].x2 = Boundary.x2;
			this.Region [NumberOfRegion].y2 = Boundary.y2;
			this.Region [NumberOfRegion].R = (byte)(red / pixels);
			this.Region [NumberOfRegion].G = (byte)(green / pixels);
			this.Region [NumberOfRegion].B = (byte)(blue / pixels);
			this.Region [NumberOfRegion].A = (byte)255;
			this.Region [NumberOfRegion].Focus = (byte)n;
			this.Region [NumberOfRegion].Code = (byte)code;
			this.Region [NumberOfRegion].Pixels = pixels;
			this.Region [NumberOfRegion].NumberOfStroke = NumberOfStroke - start;
			this.Region [NumberOfRegion].IndexStroke = start;
			// The divisor is never below pixels, so n never exceeds the largest focus byte and
			// stays inside the 256-entry histogram.
			HistgramFocus [n] += pixels;
			// The strict comparison keeps the earliest region when two regions tie.
			if (outside > MaxOutside) {
				MaxOutside = outside;
				BackIndex = NumberOfRegion;
			}
			NumberOfRegion++;
		} else {
			// Nothing was filled, so the stroke count returns to its value at entry.
			NumberOfStroke = start;
		}
	}

	/// <summary>
	/// Scans columns x1 to x2 of row y and pushes one seed at the start of each maximal run of
	/// unvisited pixels with the given code; RegionFill later extends each run past x1 or x2 on its
	/// own.
	/// </summary>
	public unsafe void RegionFillSearch (int x1, int x2, int y, int code)
	{
		bool inRun = false;
        int x;

        fixed (byte* ptr = &Target.Bitmap[0])
        {
            byte* p = ptr + Target.GetIndex(x1, y, 0);
            for (x = x1; x <= x2; x++)
            {
                if (!inRun)
                {
                    if ((p[IndexWork] & BIT_DONE) == 0 && p[IndexCode] == code)
                    {
                        inRun = true;
                        if (NumberOfSeed >= Seed.Length)
                        {
                            Array.Resize(ref this.Seed, NumberOfSeed + 1000);
                        }
                        Seed[NumberOfSeed].x = x;
                        Seed[NumberOfSeed].y = y;
                        NumberOfSeed++;
                    }
                }
                else
                {
                    if ((p[IndexWork] & BIT_DONE) != 0 || p[IndexCode] != code)
                        inRun = false;
                }
                p += SizeP;
            }
        }
    }

	public unsafe void Paint (VpRegionParam param)
	{
		if ( IsReal) {
			int i, j, k, l;
			int r, g, b;
			byte *p;
			fixed (byte *ptr=&Target.Bitmap[0]) {
				for (i = 0; i < NumberOfRegion; i++) {
					r = Region [i].R;
					g = Region [i].G;
					b = Region [i].B;

					// Blends each pixel toward the region average by k/256; a table value of 127
					// gives k = 128, so a channel at 100 in a region averaging 200 becomes 150.
					if (param.TblWight.IsValid) {
						k = param.TblWight.Tbl [(int)this.Region [i].Focus] + 1;
						for (j = Region [i].IndexStroke; j < Region [i].IndexStroke + Region [i].NumberOfStroke; j++) {
							p = ptr + Target.GetIndex (Stroke [j].x1, Stroke [j].y, 0);
							for (l = Stroke[j].x1; l <= Stroke[j].x2; l++) {
								p [2] = (byte)(p [2] + (r - p [2]) * k / 256);
								p [1] = (byte)(p [1] + (g - p [1]) * k / 256);
								p [0] = (byte)(p [0] + (b - p [0]) * k / 256);
								p += SizeP;
							}
						}
					} else {
						// Without a valid table, the region is filled flat with its average color.
						for (j = Region [i].IndexStroke; j < Region [i].IndexStroke + Region [i].NumberOfStroke; j++) {
							p = ptr + Target.GetIndex (Stroke [j].x1, Stroke [j].y, 0);
							for (k = Stroke [j].x1; k <= Stroke [j].x2; k++) {
								p [2] = (byte)r;
								p [1] = (byte)g;
								p [0] = (byte)b;
								p += SizeP;
							}
						}
					}
				}
			}
		}
	}
        
	/// <summary>
	/// For each region, builds a mask of its pixels in channel 10, widens the bounding box by a
	/// sixteenth of its size on each side, and resamples the region's content over the wider box.
	/// Pixels whose source point lands on the mask take 200/256 of the resampled color.
	/// </summary>
	public unsafe void Blur (VpRegionParam param)
	{
		CoreRect rect0 = new CoreRect ();
		CoreRect rect1 = new CoreRect ();
		byte* p, q;
		int i, j, k, l, n, m, red1, green1, blue1, red2, green2, blue2, red3, green3, blue3, xx, yy;
		if (IsReal) {
			fixed (byte *ptr=&Target.Bitmap[0]) {
				for (i = 0; i < NumberOfRegion; i++) {
					rect0.Set (Region [i].x1, Region [i].y1, Region [i].x2, Region [i].y2);
					rect1.x1 = rect0.x1 - rect0.Width () / 16;
					rect1.y1 = rect0.y1 - rect0.Height () / 16;
					rect1.x2 = rect0.x2 + rect0.Width () / 16;
					rect1.y2 = rect0.y2 + rect0.Height () / 16;
					// Clears channel 10 over the box, then marks the region's own strokes with
					// 255; in the real layout this is the work channel, so the done flags from
					// segmentation are overwritten here.
					Target.Set (0, 10, rect0);
					for (j = Region [i].IndexStroke; j < Region [i].IndexStroke + Region [i].NumberOfStroke; j++) {
						q = ptr + Target.GetIndex (Stroke [j].x1, Stroke [j].y, 10);
						for (k = Stroke [j].x1; k <= Stroke [j].x2; k++) {
							q [0] = 255;
							q += SizeP;
						}
					}
					xx = 200;
					for (j = rect1.y1; j < rect1.y2; j++) {
						if (j >= 0 && j < SizeY) {
						// Maps row j of the widened box back into the original box in 8.8 fixed
						// point: the high part picks the source row, and the low byte yy is the
						// fraction toward the next row.
						l = 256 * (rect0.y2 - rect0.y1) * (j - rect1.y1) / (rect1.y2 - rect1.y1);
						yy = l & 255;
						l = l / 256 + rect0.y1;
						for (k = rect1.x1; k < rect1.x2; k++) {
							if (k >= 0 && k < SizeX) {
								// The same mapping for columns; with rect0 spanning x 0 to 160 and
								// rect1 spanning -10 to 170, column 0 gives m = 256 * 160 * 10 /
								// 180 = 2275, which is source column 8 with fraction 227.
								m = 256 * (rect0.x2 - rect0.x1) * (k - rect1.x1) / (rect1.x2 - rect1.x1);
								n = m & 255;
								m = m / 256 + rect0.x1;
								p = ptr + Target.GetIndex (m, l, 0);
								if (p [10] != 0) {
									// Bilinear interpolation over the source pixel, its right
									// neighbor (SizeP bytes on) and the two pixels one line below
									// (SizeL bytes on).
									red1 = p [2] + (p [SizeP + 2] - p [2]) * n / 256;
									green1 = p [1] + (p [SizeP + 1] - p [1]) * n / 256;
									blue1 = p [0] + (p [SizeP] - p [0]) * n / 256;
									red2 = p [SizeL + 2] + (p [SizeL + SizeP + 2] - p [SizeL + 2]) * n / 256;
									green2 = p [SizeL + 1] + (p [SizeL + SizeP + 1] - p [SizeL + 1]) * n / 256;
									blue2 = p [SizeL] + (p [SizeL + SizeP] - p [SizeL]) * n / 256;
									red3 = red1 + (red2 - red1) * yy / 256;
									green3 = green1 + (green2 - green1) * yy / 256;
									blue3 = blue1 + (blue2 - blue1) * yy / 256;
									q = ptr + Target.GetIndex (k, j, 0);
									// Blends about 78% (200/256) of the sample into the
									// destination pixel.
									q [2] = (byte)(q [2] + (red3 - q [2]) * xx / 256);
									q [1] = (byte)(q [1] + (green3 - q [1]) * xx / 256);
									q [0] = (byte)(q [0] + (blue3 - q [0]) * xx / 256);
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
}
