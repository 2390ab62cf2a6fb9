/*
 * One colour held both as RGB and as HSL in int fields. SetRgb fills H, S, L from R, G, B and
 * SetHsl fills R, G, B from H, S, L.
 * Ranges: R, G, B, S, L are 0..255; H is 0..251, 42 steps per 60 degrees (red 0, yellow 42,
 * green 84, cyan 126, blue 168, magenta 210), which is why callers wrap hues with Circular(h, 252).
 */
using System;

namespace BRANENO.Lib.Color
{
  public class CoreColor
  {
    protected const int HUE_RANGE = 252;
    protected const int HUE_SECTOR = HUE_RANGE / 6;

    public int R;
    public int G;
    public int B;
    public int H;
    public int S;
    public int L;

    public CoreColor(eCoreColorFlag flag)
    {
      SetRgb(0, 0, 0);
    }

    public virtual void SetRgb(int r, int g, int b)
    {
      R = r;
      G = g;
      B = b;
      RgbToHsl(r, g, b, out H, out S, out L);
    }

    public virtual void SetHsl(int h, int s, int l)
    {
      H = h;
      S = s;
      L = l;
      HslToRgb(h, s, l, out R, out G, out B);
    }

    protected static void RgbToHsl(int r, int g, int b, out int h, out int s, out int l)
    {
      int max = Math.Max(r, Math.Max(g, b));
      int min = Math.Min(r, Math.Min(g, b));
      int d = max - min;
      l = (max + min + 1) / 2;
      if (d == 0)
      {
        h = s = 0;
        return;
      }
      s = (int)Math.Round(255.0 * d / (255 - Math.Abs(max + min - 255)));
      double sector;
      if (max == r)
      {
        sector = (double)(g - b) / d;
      }
      else if (max == g)
      {
        sector = 2.0 + (double)(b - r) / d;
      }
      else
      {
        sector = 4.0 + (double)(r - g) / d;
      }
      h = (int)Math.Round(sector * HUE_SECTOR);
      h = ((h % HUE_RANGE) + HUE_RANGE) % HUE_RANGE;
    }

    protected static void HslToRgb(int h, int s, int l, out int r, out int g, out int b)
    {
      h = ((h % HUE_RANGE) + HUE_RANGE) % HUE_RANGE;
      double c = (255 - Math.Abs(2 * l - 255)) * s / 255.0;
      double sector = (double)h / HUE_SECTOR;
      double x = c * (1.0 - Math.Abs(sector % 2.0 - 1.0));
      double m = l - c / 2.0;
      double rr, gg, bb;
      switch ((int)sector)
      {
        case 0: rr = c; gg = x; bb = 0; break;
        case 1: rr = x; gg = c; bb = 0; break;
        case 2: rr = 0; gg = c; bb = x; break;
        case 3: rr = 0; gg = x; bb = c; break;
        case 4: rr = x; gg = 0; bb = c; break;
        default: rr = c; gg = 0; bb = x; break;
      }
      r = ToByte(rr + m);
      g = ToByte(gg + m);
      b = ToByte(bb + m);
    }

    protected static int ToByte(double v)
    {
      return (int)Math.Max(0.0, Math.Min(255.0, Math.Round(v)));
    }
  }
}
