/*
 * Applies a greyscale material texture and colour noise to a canvas. Setup copies the parameters,
 * reloads the source texture from "<Name>.mat" when the name changes, and builds a square Material
 * tile, the warp noise and the per-code affine tables. Size stays 0 when no valid source exists,
 * which makes the painting steps fall back or skip. PreProcess fills channels 0..2 with a flat
 * colour or the tinted tile and blends channels 3..5 back in. PostProcess shifts lightness and
 * saturation by how far each tile value lies from the median Head.M, then adds HSL noise. Setup
 * must run first, since the other steps use the Canvas, Size and tables it sets.
 */
using System;
using static BRANENO.Lib.MathEx.CoreMath;

namespace BRANENO.Vp.Material
{
	public class VpMaterial
	{
		public const int PreFlat = 1;
		public const int PreMaterial = 2;
		public const int PostNon = 0;
		/// <summary>
		/// Weights at or below this value leave a pixel unchanged in PreProcess and PostProcess.
		/// </summary>
		public const int PostTrans = 16;
		/// <summary>
		/// Added to ImageID to seed the five noise fields with offsets 0 to 4, giving each field
		/// its own seed tied to the image.
		/// </summary>
		private const int RandomMagic = 53;
		private const int Margin = 5;

		public VpMaterialParam Param = new VpMaterialParam();
		public Lib.Bitmap.CoreBitmapLayer Canvas;
		public VpMaterialHeadSt Head;
		/// <summary>
		/// Square tile of side Size that PostProcess and Paint sample; Source keeps the texture as
		/// loaded or made.
		/// </summary>
		public Lib.Bitmap.CoreBitmapLayer Material = new Lib.Bitmap.CoreBitmapLayer(Margin);
		public Lib.Bitmap.CoreBitmapLayer Source = new Lib.Bitmap.CoreBitmapLayer(Margin);
		public bool IsValidSource;
		/// <summary>
		/// Tile side in pixels; 0 means there is no usable texture.
		/// </summary>
		public int Size;
		/// <summary>
		/// Copy of the blend weight between channels 0..2 and 3..5 that PreProcess uses.
		/// </summary>
		private int Wight;
		private string Name = "";
		private Lib.Color.CoreColor Color = new Lib.Color.CoreColor(Lib.Color.eCoreColorFlag.COLOR);
		private Lib.Table.CoreTable Table = new Lib.Table.CoreTable();
		private Lib.Noise.FractalNoise NoiseX = new Lib.Noise.FractalNoise();
		private Lib.Noise.FractalNoise NoiseY = new Lib.Noise.FractalNoise();
		private Lib.Noise.FractalNoise NoiseH = new Lib.Noise.FractalNoise();
		private Lib.Noise.FractalNoise NoiseS = new Lib.Noise.FractalNoise();
		private Lib.Noise.FractalNoise NoiseL = new Lib.Noise.FractalNoise();
		private Lib.Table.CoreTable TblLightD = new Lib.Table.CoreTable();
		private Lib.Table.CoreTable TblLightU = new Lib.Table.CoreTable();
		private Lib.Table.CoreTable TblChromaD = new Lib.Table.CoreTable();
		private Lib.Table.CoreTable TblChromaU = new Lib.Table.CoreTable();
		private Lib.Geometric.CoreAngle Angle = new Lib.Geometric.CoreAngle();
		/// <summary>
		/// Per-code rotation and shifts, filled by Setup for codes below NumberOfPalette and
		/// indexed in PostProcess by the code in channel 6.
		/// </summary>
		private int[] AffineAngle = new int[256];
		private int[] AffineMoveX = new int[256];
		private int[] AffineMoveY = new int[256];

		public VpMaterial()
		{
			Clear();
		}

		/// <summary>
		/// Resets to no texture, a white tint and median 128.
		/// </summary>
		public void Clear()
		{
			Size = 0;
			IsValidSource = false;
			Name = "";
			Head.Power = 0;
			Head.Scale = 0;
			Head.Frequency = 0;
			Head.Blot = 100;
			Head.WaveF = 0;
			Head.WaveA = 0;
			Head.Thickness = 0;
			Head.SizeX = 0;
			Head.SizeY = 0;
			Head.MaxV = 0;
			Head.MinV = 0;
			Head.R = 255;
			Head.G = 255;
			Head.B = 255;
			Head.M = 128;
		}

		public void Setup(VpMaterialParam param)
		{
			Param.Copy(param);
			Canvas = param.Common.Canvas;
			Wight = param.Wight;
			// Load runs only when the name changes, so repeated Setup calls with the same name
			// keep the source already loaded.
			if (Name.CompareTo(param.Name) != 0) {
				IsValidSource = false;
				Name = param.Name;
				if (Name.Length > 0) {
					Load(param.Common.FileData, string.Format("{0}.mat", Name));
				}
			}
			Size = 0;
			if (IsValidSource && Canvas.SizeR > 0 && Source.SizeX > 0 && Source.SizeY > 0) {
				// Tile size scales with the canvas: Param.Scale 100, SizeR 1200 and Head.Scale 100
				// give 100 * 1200 * 100 / 120000 = 100. The long cast keeps the triple product
				// from overflowing int.
				int newSize = (int)((long)Param.Scale * Canvas.SizeR * Head.Scale / 120000);
				MinLimit(ref newSize, 8);
				// Rounds down to a multiple of Frequency, then keeps at least two periods; for
				// example, Frequency 3 turns 100 into 99.
				if (Head.Frequency > 1) {
					newSize = (newSize / Head.Frequency) * Head.Frequency;
				}
				newSize = Max(2 * Head.Frequency, newSize);
				if (newSize == Size) return;
				Size = newSize;
				Material.Setup(newSize, newSize);
				Material.Copy(Source, 0, 0, null, 0, null, null);
				NoiseX.Setup(Head.WaveF / 100.0, 255);
				NoiseY.Setup(Head.WaveF / 100.0, 255);
				// The x and y warps get different seeds derived from the same image.
				NoiseX.New(Canvas.SizeX, Canvas.SizeY, false, param.Common.ImageID + RandomMagic);
				NoiseY.New(Canvas.SizeX, Canvas.SizeY, false, param.Common.ImageID + RandomMagic + 1);
				int numberOfPalette = param.Common.Palette.NumberOfPalette;
				for (int code = 0; code < numberOfPalette; code++) {
					// Rotation and shift grow linearly with the code. With six codes, CodeRotation
					// 90 gives code 3 an angle of 45, and SizeX 600 with CodeMoveX 128 gives it a
					// shift of 600 * 128 / 256 * 3 / 6 = 150.
					AffineAngle[code] = (Param.CodeRotation * code / numberOfPalette);
					AffineMoveX[code] = (Canvas.SizeX * Param.CodeMoveX / 256 * code / numberOfPalette);
					AffineMoveY[code] = (Canvas.SizeY * Param.CodeMoveY / 256 * code / numberOfPalette);
				}
			}
		}

		/// <summary>
		/// Builds the base colour in channels 0..2 and blends the pixel's channels 3..5 back in.
		/// </summary>
		public unsafe void PreProcess()
		{
			// The base is filled unless Wight is 256 or more and there is no copy table. The low
			// three bits of Function pick flat colour or the material tile; any other value acts
			// as flat.
			if (Wight < 256 || Param.TblCopy.IsValid) {
				switch (Param.Function & 0x07) {
				case VpMaterial.PreFlat:
					Canvas.Set(Param.R, 2, 1);
					Canvas.Set(Param.G, 1, 1);
					Canvas.Set(Param.B, 0, 1);
					break;
				case VpMaterial.PreMaterial:
					if (Size > 0) {
						Paint();
					}
					else {
						Canvas.Set(255, 0, 3);
					}
					break;
				default:
					Canvas.Set(Param.R, 2, 1);
					Canvas.Set(Param.G, 1, 1);
					Canvas.Set(Param.B, 0, 1);
					break;
				}
			}
			if (Wight > 0 || Param.TblCopy.IsValid) {
				if (Param.TblCopy.IsValid) {
					fixed (byte* pCanvas = &Canvas.Bitmap[0]) {
						for (int y = 0; y < Canvas.SizeY; y++) {
							byte* p1 = pCanvas + Canvas.GetIndex(0, y, 0);
							for (int x = 0; x < Canvas.SizeX; x++) {
								// Per-pixel weight from channel 9: weight 255 becomes 256 and
								// copies channels 3..5 fully, while 16 or less leaves the base as
								// it is.
								int weight = Param.TblCopy.Tbl[p1[9]];
								if (weight > VpMaterial.PostTrans) {
									weight++;
									p1[0] = (byte)(p1[0] + ((p1[3] - p1[0]) * weight / 256));
									p1[1] = (byte)(p1[1] + ((p1[4] - p1[1]) * weight / 256));
									p1[2] = (byte)(p1[2] + ((p1[5] - p1[2]) * weight / 256));
								}
								p1 += Canvas.SizeP;
							}
						}
					}
				}
				else {
					// Without a table, the single Wight value goes to CopyChannel for the whole
					// canvas.
					Canvas.CopyChannel(0, 3, 3, Wight, null, null);
				}
			}
		}

		public unsafe void PostProcess()
		{
			int x;
			int y;
			int index;
			int indexM;
			int weight;
			int materialWeight;
			int b, g, r;
			int d;
			int dm, dp, ds, f, h, l, m, q, s, w, z;
			bool isAffine = false;
			// Texture shading needs a tile; the noise stage below runs either way.
			if (Size > 0) {
				// Spans below and above the median, kept at least 1 so the divisions stay valid;
				// for example, M 128 with MinV 28 gives mUp 100.
				int mUp = Max(1, Head.M - Head.MinV);
				int mDwn = Max(1, Head.MaxV - Head.M);
				int hue = Param.Hue;
				// Shift strengths are scaled by Head.Power percent. Values darker than the median
				// use the negated VecDL and VecDS, and brighter ones use VecBL and VecBS.
				int vecLightD = Param.VecBL * Head.Power / 100;
				int vecLightU = -Param.VecDL * Head.Power / 100;
				int vecChromaD = Param.VecBS * Head.Power / 100;
				int vecChromaU = -Param.VecDS * Head.Power / 100;
				int eWight = Param.EscWight;
				int escCode = Param.Common.Palette.BackCode;
				double curveP = (double)Param.CurveP * 0.001;
				double curveM = (double)Param.CurveM * 0.01;
				if (Param.CodeRotation != 0 || Param.CodeMoveX != 0 || Param.CodeMoveY != 0) {
					isAffine = true;
				}
				// All four shaping tables start as the same sigmoid of CurveP / 1000 and CurveM /
				// 100.
				Table.Sigmoid(curveP, curveM, 0.0, 1.0);
				TblLightD.Copy(Table);
				TblLightU.Copy(Table);
				TblChromaD.Copy(Table);
				TblChromaU.Copy(Table);
				fixed (byte* pCanvas = &Canvas.Bitmap[0], pMaterial = &Material.Bitmap[0]) {
					for (y = 0; y < Canvas.SizeY; y++) {
						byte* p1 = pCanvas + Canvas.GetIndex(0, y, 0);
						for (x = 0; x < Canvas.SizeX; x++) {
							d = (int)p1[9];
							weight = (int)Param.TblWight.Tbl[d];
							if (weight > VpMaterial.PostTrans) {
								// A positive EscWight weakens pixels whose code is the palette's
								// BackCode, and a negative one weakens all other pixels; EscWight
								// 64 turns weight 200 into 200 * 192 / 256 = 150.
								if (eWight != 0) {
									m = (int)p1[6];
									if (eWight > 0) {
										if (m == escCode) {
											weight = (weight * (256 - eWight) / 256);
										}
									}
									else {
										if (m != escCode) {
											weight = (weight * (256 + eWight) / 256);
										}
									}
								}
								// Checked again because the escape scaling can push the weight
								// down to the threshold or below.
								if (weight > VpMaterial.PostTrans) {
									b = (int)p1[0];
									g = (int)p1[1];
									r = (int)p1[2];
									Color.SetRgb(r, g, b);
									index = x;
									indexM = y;
									// Each code samples the tile rotated and shifted by its own
									// table entries.
									if (isAffine) {
										s = (int)p1[6];
										index = (Angle.CosX(AffineAngle[s], x) - Angle.SinX(AffineAngle[s], y) + AffineMoveX[s]);
										indexM = (Angle.SinX(AffineAngle[s], x) + Angle.CosX(AffineAngle[s], y) + AffineMoveY[s]);
									}
									// Noise shifts the lookup by WaveA / 256 of the noise value,
									// and Circular keeps the index within the tile size.
									index = Circular(index + Head.WaveA * NoiseX.SmoothGet(x, y) / 256, Material.SizeX);
									indexM = Circular(indexM + Head.WaveA * NoiseY.SmoothGet(x, y) / 256, Material.SizeY);
									materialWeight = pMaterial[Material.GetIndex(index, indexM, 0)];
									if (materialWeight < Head.M) {
										// Distance from the median scaled to 0..255 to index the
										// shaping table; with mUp 100, a value 50 below M gives l
										// = 127.
										l = MinMax(255 * (Head.M - materialWeight) / mUp, 0, 255);
										dp = vecLightU * TblLightD.Tbl[l] / 256;
										ds = vecChromaU * TblChromaD.Tbl[l] / 256;
									}
									else {
										l = MinMax(255 * (materialWeight - Head.M) / mDwn, 0, 255);
										dp = vecLightD * TblLightU.Tbl[l] / 256;
										ds = vecChromaD * TblChromaU.Tbl[l] / 256;
									}
									h = Color.H;
									s = MinMax(Color.S + ds, 0, 255);
									f = MinMax(Color.L + dp, 0, 255);
									// The hue comes from the pixel colour moved hue / 256 of the
									// way toward the material tint, while s and f keep the shaded
									// values.
									if (hue > 0) {
										q = r + ((Head.R - r) * hue / 256);
										w = g + ((Head.G - g) * hue / 256);
										z = b + ((Head.B - b) * hue / 256);
										Color.SetRgb(q, w, z);
										h = Color.H;
									}
									Color.SetHsl(h, s, f);
									// The result is blended into the original colour by weight /
									// 256.
									p1[2] = (byte)(r + ((Color.R - r) * weight / 256));
									p1[1] = (byte)(g + ((Color.G - g) * weight / 256));
									p1[0] = (byte)(b + ((Color.B - b) * weight / 256));
								}
							}
							p1 += Canvas.SizeP;
						}
					}
				}
			}
			// Noise runs when any of the three powers is positive; the fields are rebuilt on each
			// call with seed offsets 2 to 4.
			if (Param.NoisePowH > 0 || Param.NoisePowS > 0 || Param.NoisePowL > 0) {
				NoiseH.Setup(Param.NoiseDimH * 0.01, 255);
				NoiseS.Setup(Param.NoiseDimS * 0.01, 255);
				NoiseL.Setup(Param.NoiseDimL * 0.01, 255);
				NoiseH.New(Canvas.SizeX, Canvas.SizeY, false, Param.Common.ImageID + RandomMagic + 2);
				NoiseS.New(Canvas.SizeX, Canvas.SizeY, false, Param.Common.ImageID + RandomMagic + 3);
				NoiseL.New(Canvas.SizeX, Canvas.SizeY, false, Param.Common.ImageID + RandomMagic + 4);
				fixed (byte* pCanvas = &Canvas.Bitmap[0]) {
					for (y = 0; y < Canvas.SizeY; y++) {
						byte* p1 = pCanvas + Canvas.GetIndex(0, y, 0);
						for (x = 0; x < Canvas.SizeX; x++) {
							d = (int)p1[9];
							weight = (int)Param.TblNoise.Tbl[d];
							if (weight > VpMaterial.PostTrans) {
								b = (int)p1[0];
								g = (int)p1[1];
								r = (int)p1[2];
								Color.SetRgb(r, g, b);
								// Each noise value is centred on 128 and scaled by its power /
								// 256, and the hue wraps modulo 252.
								dm = Circular(Color.H + (NoiseH.Get(x, y) - 128) * Param.NoisePowH / 256, 252);
								ds = Limited(Color.S + (NoiseS.Get(x, y) - 128) * Param.NoisePowS / 256, 256);
								dp = Limited(Color.L + (NoiseL.Get(x, y) - 128) * Param.NoisePowL / 256, 256);
								Color.SetHsl(dm, ds, dp);
								p1[2] = (byte)(r + ((Color.R - r) * weight / 256));
								p1[1] = (byte)(g + ((Color.G - g) * weight / 256));
								p1[0] = (byte)(b + ((Color.B - b) * weight / 256));
							}
							p1 += Canvas.SizeP;
						}
					}
				}
			}
		}

		/// <summary>
		/// Tiles the material over channels 0..2, tinted by the Head colour; a tile value m gives
		/// Head.R * m / 256, so a tint of 255 with m 128 gives 127.
		/// </summary>
		public unsafe void Paint()
		{
			int x;
			int y;
			int indexX;
			int indexY;
			if (Size > 0) {
				int b, g, m, r;
				fixed (byte* pCanvas = &Canvas.Bitmap[0], pMaterial = &Material.Bitmap[0]) {
					for (y = 0; y < Canvas.SizeY; y++) {
						byte* p1 = pCanvas + Canvas.GetIndex(0, y, 0);
						for (x = 0; x < Canvas.SizeX; x++) {
							// Uses the same noise warp as PostProcess, but wraps with % and
							// applies no per-code affine mapping.
							indexX = (x + (Head.WaveA * NoiseX.SmoothGet(x, y) / 256)) % Material.SizeX;
							indexY = (y + (Head.WaveA * NoiseY.SmoothGet(x, y) / 256)) % Material.SizeY;
							m = pMaterial[Material.GetIndex(indexX, indexY, 0)];
							b = Head.B * m / 256;
							g = Head.G * m / 256;
							r = Head.R * m / 256;
							p1[0] = (byte)b;
							p1[1] = (byte)g;
							p1[2] = (byte)r;
							p1 += Canvas.SizeP;
						}
					}
				}
			}
			else {
				Canvas.Set(255, 0, 3);
			}
		}

		/// <summary>
		/// Builds Source from channel 0 of a bitmap smaller than 1024 pixels per side and records
		/// its size, value range and median. It returns false and changes nothing when the size is
		/// out of range.
		/// </summary>
		public unsafe bool Make(Lib.Bitmap.CoreBitmapLayer bitmap)
		{
			int x, y, index;
			int[] hist = new int[256];
			if (bitmap.SizeX > 0 && bitmap.SizeX < 1024 && bitmap.SizeY > 0 && bitmap.SizeY < 1024) {
				Source.Setup(bitmap.SizeX, bitmap.SizeY);
				Head.SizeX = bitmap.SizeX;
				Head.SizeY = bitmap.SizeY;
				Head.MaxV = 0;
				Head.MinV = 255;
				fixed (byte* pSource = &Source.Bitmap[0], pBitmap = &bitmap.Bitmap[0]) {
					for (y = 0; y < bitmap.SizeY; y++) {
						byte* p = pSource + Source.GetIndex(0, y, 0);
						byte* p1 = pBitmap + bitmap.GetIndex(0, y, 0);
						for (x = 0; x < bitmap.SizeX; x++) {
							index = (int)p1[0];
							MaxLimit(ref Head.MinV, index);
							MinLimit(ref Head.MaxV, index);
							p[0] = (byte)index;
							hist[index]++;
							p1 += bitmap.SizeP;
							p += Source.SizeP;
						}
					}
				}
				// Median: walks the histogram until half the pixels are counted; a 4 x 4 image
				// stops at the first value where the running count reaches 8.
				int zero = (bitmap.SizeX * bitmap.SizeY) / 2;
				for (index = 0; index < 256; index++) {
					zero -= hist[index];
					if (zero <= 0) break;
				}
				Head.M = (byte)index;
				// Size 0 keeps the painting steps from using a stale tile until Setup sizes it
				// again.
				Size = 0;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads a .mat file with eleven Int32 header fields, then tint R, G, B and median M as
		/// bytes, then SizeX * SizeY bytes of texture. IsValidSource is set only when all of it
		/// fits.
		/// </summary>
		public unsafe bool Load(Lib.File.CoreFileData file, string filename)
		{
			int x, y;
			IsValidSource = false;
			if (file.LoadCache(filename) == false) return false;
			file.InitPointer(0);
			Head.Power = file.GetInt32();
			Head.Scale = file.GetInt32();
			Head.Frequency = file.GetInt32();
			Head.Blot = file.GetInt32();
			Head.WaveF = file.GetInt32();
			Head.WaveA = file.GetInt32();
			Head.Thickness = file.GetInt32();
			Head.SizeX = file.GetInt32();
			Head.SizeY = file.GetInt32();
			// MinV is stored before MaxV in the file.
			Head.MinV = file.GetInt32();
			Head.MaxV = file.GetInt32();
			Head.R = file.GetByte();
			Head.G = file.GetByte();
			Head.B = file.GetByte();
			Head.M = file.GetByte();
			if (Head.SizeX > 0 && Head.SizeX < 1024 && Head.SizeY > 0 && Head.SizeY < 1024
				&& file.Data != null && file.Data.Length >= 48 + Head.SizeX * Head.SizeY) {
				Source.Setup(Head.SizeX, Head.SizeY);
				fixed (byte* pSource = &Source.Bitmap[0], pBitmap = &file.Data[0]) {
					byte* psrc = pBitmap + 48;
					// Copies one byte per pixel, starting each row at its GetIndex position.
					for (y = 0; y < Head.SizeY; y++) {
						byte* p = pSource + Source.GetIndex(0, y, 0);
						for (x = 0; x < Head.SizeX; x++) {
							*p++ = *psrc++;
						}
					}
				}
				IsValidSource = true;
				return true;
			}
			return false;
		}
	}
}
