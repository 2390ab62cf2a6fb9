/*
 * Repaints a canvas as a quadtree mosaic of flat blocks. Setup stores the destination and prepares
 * a source layer for sampling colors, plus a blurred focus layer. Exe or Flat then sets the depth
 * limits and a focus threshold and starts the recursive Divide on the whole canvas. Divide splits
 * the shared Area into quadrants until a depth, size or focus rule stops it, then fills the block
 * with one source color. Setup must run before Exe or Flat.
 */
using System;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Table;
using BRANENO.Lib.MathEx;

namespace BRANENO.Vp.Progress
{
    public class VpProgBase
    {
        private CoreBitmapLayer Canvas;
		private int LevelMin;
		private int LevelMax;
		private int ThFocus;
		private CoreBitmapLayer Source = new CoreBitmapLayer(0);
		private CoreBitmapLayer Abstract = new CoreBitmapLayer(0);
		private CoreRect Area = new CoreRect ();
		private CoreTable TblProgress = new CoreTable ();
		public VpProgBase()
		{
		}

		public void Setup(CoreBitmapLayer dst,CoreBitmapLayer src, CoreBitmapLayer abst)
		{
			Canvas = dst;
			if (src != null) {
				Source.Setup (src);
			} else {
				Source.Setup (dst);
			}
			if (abst != null) {
				// The abstract layer is blurred after it is copied, so the focus samples in Divide
				// read smoothed values.
				Abstract.Setup (abst);
				Abstract.Blur (Abstract.SizeR / 8, 7, 9, null);
			}
			TblProgress.Sigmoid (0.02, 0, 0, 1);
		}

		public void Exe(int percent)
		{
			// For example, percent 50 gives LevelMin 3, LevelMax 4 and ThFocus 128 - 96 = 32; a
			// higher percent allows deeper splits and lowers the bar a block must miss to be
			// filled.
			LevelMin = 1 + 4 * percent / 100;  //.  //.= 1 - 5
			LevelMax = 1 + 7 * percent / 100;  //.  //.= 1 - 8
			ThFocus = 128+(-192 * percent) / 100;  //.  //.= 128 - -64
			Area.Set (0, 0, Canvas.SizeX, Canvas.SizeY);
			Divide (0);
		}

		public void Flat(int percent)
		{
			LevelMin = 1;
			LevelMax = 1 + 8 * percent / 100;
			// A ThFocus of 0 skips the focus test in Divide, so blocks split evenly until they
			// pass LevelMax or shrink to 2 pixels.
			ThFocus = 0;
			Area.Set (0, 0, Canvas.SizeX, Canvas.SizeY);
			Divide (0);
		}

		/// <summary>
		/// Area is one shared field that each recursive call overwrites, so its bounds are read
		/// into locals first and each quadrant is set just before its own call.
		/// </summary>
		public unsafe void Divide(int level)
		{
			int i, j;
			int left, top, right, bottom,xc,yc,xd,yd,xe,ye;
			byte rr, gg, bb;
			bool doFill = false;

			left = Area.x1;
			top = Area.y1;
			right = Area.x2;
			bottom = Area.y2;
			xc = Area.CenterX ();
			yc = Area.CenterY ();
			// Inner sample points at 10% and 90% of the block's width and height; together with
			// the center they give five focus samples.
			xd = left + (right - left) * 10 / 100;
			yd = top + (bottom - top) * 10 / 100;
			xe = left + (right - left) * 90 / 100;
			ye = top + (bottom - top) * 90 / 100;
			// Blocks shallower than LevelMin always split, whatever their focus.
			if (level >= LevelMin) {
				if (level > LevelMax || Area.Width () <= 2 || Area.Height () <= 2) {
					doFill = true;
				} else if (ThFocus > 0) {
					fixed (byte *ptr=&Abstract.Bitmap[0]) {
						// Averages channel 7 of the abstract layer at the five points, scaled from
						// canvas to abstract coordinates; an average below ThFocus fills the block
						// whole instead of splitting it.
						if ((ptr [Abstract.GetIndex (Abstract.SizeX * xc / Canvas.SizeX, Abstract.SizeY * yc / Canvas.SizeY, 7)]
						+ ptr [Abstract.GetIndex (Abstract.SizeX * xd / Canvas.SizeX, Abstract.SizeY * yd / Canvas.SizeY, 7)]
						+ ptr [Abstract.GetIndex (Abstract.SizeX * xe / Canvas.SizeX, Abstract.SizeY * yd / Canvas.SizeY, 7)]
						+ ptr [Abstract.GetIndex (Abstract.SizeX * xd / Canvas.SizeX, Abstract.SizeY * ye / Canvas.SizeY, 7)]
						+ ptr [Abstract.GetIndex (Abstract.SizeX * xe / Canvas.SizeX, Abstract.SizeY * ye / Canvas.SizeY, 7)]) / 5 < ThFocus) {
							doFill = true;
						}
					}
				}
			}
			if (doFill) {
				fixed (byte *ptr=&Canvas.Bitmap[0]) {
					fixed (byte *ptr2=&Source.Bitmap[0]) {
						// A single color, taken from the source pixel under the block center,
						// paints every pixel of the block; bytes 0, 1 and 2 hold blue, green and
						// red.
						byte* p2 = ptr2 + Source.GetIndex (Source.SizeX * xc / Canvas.SizeX, Source.SizeY * yc / Canvas.SizeY, 0);
						rr = p2 [2];
						gg = p2 [1];
						bb = p2 [0];
						for (j = top; j < bottom; j++) {
							byte* p = ptr + Canvas.GetIndex (left, j, 0);
							for (i = left; i < right; i++) {
								p [2] = rr;
								p [1] = gg;
								p [0] = bb;
								p += Canvas.SizeP;
							}
						}
					}
				}
			} else {
				Area.Set (left, top, xc, yc);
				Divide (level + 1);
				Area.Set (xc, top, right, yc);
				Divide (level + 1);
				Area.Set (left, yc, xc, bottom);
				Divide (level + 1);
				Area.Set (xc, yc, right, bottom);
				Divide (level + 1);
			}
		}
    }
}
