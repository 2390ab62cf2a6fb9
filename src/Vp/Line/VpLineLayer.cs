/*
 * Indexes a run of points by start and count, with one RGBA colour.
 */
namespace BRANENO.Vp.Line
{
  public struct VpLineLayer
  {
    public int IndexPoint;
    public int NumberOfPoint;
    public byte R, G, B, A;
  }
}
