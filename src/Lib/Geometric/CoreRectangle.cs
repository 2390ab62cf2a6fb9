/*
 * Converts between CoreRect (x1, y1, x2, y2; x2, y2 exclusive) and
 * System.Drawing.Rectangle (X, Y, Width, Height).
 */
namespace BRANENO.Lib.Geometric
{
  public static class CoreRectangle
  {
    public static void SetRect(ref System.Drawing.Rectangle dst, CoreRect src)
    {
      dst = new System.Drawing.Rectangle(src.x1, src.y1, src.Width(), src.Height());
    }
    public static void SetRect(CoreRect dst, System.Drawing.Rectangle src)
    {
      dst.Set(src.Left, src.Top, src.Right, src.Bottom);
    }
  }
}
