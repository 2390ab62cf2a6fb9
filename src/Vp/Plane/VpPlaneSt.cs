/*
 * One plane: its pixel count, a run of elements, integer bounds, colour, and per-plane byte
 * attributes.
 */
namespace BRANENO.Vp.Plane
{
  public struct VpPlaneSt
  {
    public int Pixels;
    public int NumberOfElement;
    public int IndexElement;
    public int x1;
    public int y1;
    public int x2;
    public int y2;
    public byte R, G, B, A, Code, Focus, Edge, Texture;
  }
}
