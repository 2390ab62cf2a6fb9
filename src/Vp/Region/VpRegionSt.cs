/*
 * One region: its pixel count, a run of strokes, integer bounds, colour, and per-region byte
 * attributes.
 */
namespace BRANENO.Vp.Region
{
  public struct VpRegionSt
  {
    public int Pixels;
    public int NumberOfStroke;
    public int IndexStroke;
    public int x1;
    public int y1;
    public int x2;
    public int y2;
    public byte R, G, B, A, Code, Focus, Edge, Texture;
  }
}
