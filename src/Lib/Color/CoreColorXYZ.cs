/*
 * A CoreColor that also holds the colour in a perceptual colour space: CIE L*a*b* (sRGB, D65
 * white), reached through CIE XYZ. R, G, B, H, S, L are as in CoreColor.
 *
 * HH, SS, LL: the colour's hue, saturation and lightness in that space, on the scales of H, S, L:
 *   HH 0..251 is the a*b* hue angle turned so that pure red is 0 (42 steps per 60 degrees),
 *   SS 0..255 is 255 * C* / (100 - |2 L* - 100|) (chroma over the room lightness leaves, like
 *   HSL saturation; at most 255),
 *   LL 0..255 is L* * 2.55.
 * X, Y, Z: the coordinates the colour is clustered and compared in, 0..255 each, by Mode:
 *   RECT (1): X = a* + 128, Y = b* + 128, Z = LL (rectangular),
 *   HCL  (2): X = HH, Y = C* scaled so that the most chromatic sRGB colour (blue) is 255, Z = LL.
 * ScaleZ: Z differences times ScaleZ / 256 are in the units of the Y differences.
 * TblXyzToHslH/S/L map an HH, SS, LL value to the H, S, L value of CoreColor's HSL that gives the
 * nearest HH, SS, LL (H at full saturation and mid lightness, S averaged over all hues at mid
 * lightness, L on greys), so colours chosen on the perceptual scales can be built with SetHsl.
 * Distance is the squared CIE76 colour difference (delta E squared).
 */
using System;

namespace BRANENO.Lib.Color
{
  public class CoreColorXYZ : CoreColor
  {
    public enum Mode
    {
      RECT = 1,
      HCL = 2,
    }

    private const double WHITE_X = 0.95047;
    private const double WHITE_Z = 1.08883;
    private const double SCALE_L = 2.55;
    private const double EPSILON = 6.0 / 29.0;

    private static readonly double[] Linear = new double[256];
    private static readonly double HueRed;
    private static readonly double ChromaMax;
    private static readonly byte[] TblH = new byte[256];
    private static readonly byte[] TblS = new byte[256];
    private static readonly byte[] TblL = new byte[256];

    public int X;
    public int Y;
    public int Z;
    public int HH;
    public int SS;
    public int LL;
    public int ScaleZ;
    public byte[] TblXyzToHslH = TblH;
    public byte[] TblXyzToHslS = TblS;
    public byte[] TblXyzToHslL = TblL;

    private readonly Mode Form;
    private double LabL;
    private double LabA;
    private double LabB;

    static CoreColorXYZ()
    {
      double a, b, l;
      for (int i = 0; i < 256; i++)
      {
        double c = i / 255.0;
        Linear[i] = c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
      }
      RgbToLab(255, 0, 0, out l, out a, out b);
      HueRed = Math.Atan2(b, a);
      RgbToLab(0, 0, 255, out l, out a, out b);
      ChromaMax = Math.Sqrt(a * a + b * b);

      // perceptual value reached by each HSL value
      int[] hueOf = new int[HUE_RANGE];
      double[] chromaOf = new double[256];
      int[] lightOf = new int[256];
      int r, g, bl, hh, ss, ll;
      for (int h = 0; h < HUE_RANGE; h++)
      {
        HslToRgb(h, 255, 128, out r, out g, out bl);
        Polar(r, g, bl, out hh, out ss, out ll);
        hueOf[h] = hh;
      }
      for (int s = 0; s < 256; s++)
      {
        double sum = 0.0;
        for (int h = 0; h < HUE_RANGE; h++)
        {
          HslToRgb(h, s, 128, out r, out g, out bl);
          Polar(r, g, bl, out hh, out ss, out ll);
          sum += ss;
        }
        chromaOf[s] = sum / HUE_RANGE;
        Polar(s, s, s, out hh, out ss, out ll);
        lightOf[s] = ll;
      }

      // nearest HSL value for each perceptual value
      for (int v = 0; v < 256; v++)
      {
        int bestH = 0, bestS = 0, bestL = 0;
        for (int h = 1; h < HUE_RANGE; h++)
        {
          if (HueGap(hueOf[h], v) < HueGap(hueOf[bestH], v)) bestH = h;
        }
        for (int s = 1; s < 256; s++)
        {
          if (Math.Abs(chromaOf[s] - v) < Math.Abs(chromaOf[bestS] - v)) bestS = s;
          if (Math.Abs(lightOf[s] - v) < Math.Abs(lightOf[bestL] - v)) bestL = s;
        }
        TblH[v] = (byte)bestH;
        TblS[v] = (byte)bestS;
        TblL[v] = (byte)bestL;
      }
    }

    public CoreColorXYZ(Mode mode) : base(eCoreColorFlag.COLOR)
    {
      Form = mode;
      ScaleZ = (int)Math.Round(256.0 / SCALE_L * (mode == Mode.HCL ? 255.0 / ChromaMax : 1.0));
      SetRgb(0, 0, 0);
    }

    public override void SetRgb(int r, int g, int b)
    {
      base.SetRgb(r, g, b);
      SetLab();
    }

    public override void SetHsl(int h, int s, int l)
    {
      base.SetHsl(h, s, l);
      SetLab();
    }

    public void SetXyz(int x, int y, int z)
    {
      double l = z / SCALE_L;
      double a, b;
      if (Form == Mode.HCL)
      {
        double angle = x * 2.0 * Math.PI / HUE_RANGE + HueRed;
        double chroma = y * ChromaMax / 255.0;
        a = chroma * Math.Cos(angle);
        b = chroma * Math.Sin(angle);
      }
      else
      {
        a = x - 128;
        b = y - 128;
      }

      double fy = (l + 16.0) / 116.0;
      double vx = WHITE_X * LabInverse(fy + a / 500.0);
      double vy = LabInverse(fy);
      double vz = WHITE_Z * LabInverse(fy - b / 200.0);
      base.SetRgb(
        Gamma(3.2406 * vx - 1.5372 * vy - 0.4986 * vz),
        Gamma(-0.9689 * vx + 1.8758 * vy + 0.0415 * vz),
        Gamma(0.0557 * vx - 0.2040 * vy + 1.0570 * vz));
      SetLab();
    }

    public int Distance(int r, int g, int b)
    {
      double l, a, bb;
      RgbToLab(r, g, b, out l, out a, out bb);
      l -= LabL;
      a -= LabA;
      bb -= LabB;
      return (int)Math.Round(l * l + a * a + bb * bb);
    }

    private void SetLab()
    {
      RgbToLab(R, G, B, out LabL, out LabA, out LabB);
      PolarOfLab(LabL, LabA, LabB, out HH, out SS, out LL);
      if (Form == Mode.HCL)
      {
        X = HH;
        Y = ToByte(Math.Sqrt(LabA * LabA + LabB * LabB) * 255.0 / ChromaMax);
      }
      else
      {
        X = ToByte(LabA + 128.0);
        Y = ToByte(LabB + 128.0);
      }
      Z = LL;
    }

    private static void RgbToLab(int r, int g, int b, out double l, out double a, out double bb)
    {
      double lr = Linear[r], lg = Linear[g], lb = Linear[b];
      double fx = LabCurve((0.4124 * lr + 0.3576 * lg + 0.1805 * lb) / WHITE_X);
      double fy = LabCurve(0.2126 * lr + 0.7152 * lg + 0.0722 * lb);
      double fz = LabCurve((0.0193 * lr + 0.1192 * lg + 0.9505 * lb) / WHITE_Z);
      l = 116.0 * fy - 16.0;
      a = 500.0 * (fx - fy);
      bb = 200.0 * (fy - fz);
    }

    private static void Polar(int r, int g, int b, out int hh, out int ss, out int ll)
    {
      double l, a, bb;
      RgbToLab(r, g, b, out l, out a, out bb);
      PolarOfLab(l, a, bb, out hh, out ss, out ll);
    }

    private static void PolarOfLab(double l, double a, double b, out int hh, out int ss, out int ll)
    {
      hh = (int)Math.Round((Math.Atan2(b, a) - HueRed) * HUE_RANGE / (2.0 * Math.PI));
      hh = ((hh % HUE_RANGE) + HUE_RANGE) % HUE_RANGE;
      double room = 100.0 - Math.Abs(2.0 * l - 100.0);
      ss = room > 0.0 ? ToByte(255.0 * Math.Sqrt(a * a + b * b) / room) : 0;
      ll = ToByte(l * SCALE_L);
    }

    private static int HueGap(int h1, int h2)
    {
      int d = Math.Abs(h1 - h2) % HUE_RANGE;
      return Math.Min(d, HUE_RANGE - d);
    }

    private static double LabCurve(double t)
    {
      return t > EPSILON * EPSILON * EPSILON ? Math.Pow(t, 1.0 / 3.0) : t / (3.0 * EPSILON * EPSILON) + 4.0 / 29.0;
    }

    private static double LabInverse(double t)
    {
      return t > EPSILON ? t * t * t : 3.0 * EPSILON * EPSILON * (t - 4.0 / 29.0);
    }

    private static int Gamma(double c)
    {
      c = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(Math.Max(c, 0.0), 1.0 / 2.4) - 0.055;
      return ToByte(c * 255.0);
    }
  }
}
