/*
 * Plane geometry: distances and the angle between two segments.
 */
namespace BRANENO.Lib.Geometric
{
  public static class CoreGeometric
  {
    public static float Distance(float x0, float y0, float x1, float y1)
    {
      return (float)System.Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
    }

    // Distance from (px, py) to the segment (x0, y0) - (x1, y1).
    public static double DistancePointToLimitedLine(double px, double py, double x0, double y0, double x1, double y1)
    {
      double dx = x1 - x0;
      double dy = y1 - y0;
      double d = dx * dx + dy * dy;
      double t = (d > 0) ? ((px - x0) * dx + (py - y0) * dy) / d : 0.0;
      t = System.Math.Min(1.0, System.Math.Max(0.0, t));
      double qx = x0 + t * dx - px;
      double qy = y0 + t * dy - py;
      return System.Math.Sqrt(qx * qx + qy * qy);
    }

    // Cosine of the angle at (x1, y1) between the segments to (x0, y0) and to (x2, y2):
    // -1 on a straight line, 1 when they fold back.
    public static double AngleInnerProduct(double x0, double y0, double x1, double y1, double x2, double y2)
    {
      double ax = x0 - x1;
      double ay = y0 - y1;
      double bx = x2 - x1;
      double by = y2 - y1;
      double d = System.Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by));
      return (d > 0) ? (ax * bx + ay * by) / d : -1.0;
    }
  }
}
