/*
 * Indexes a run of planes by start and count, with one integer attribute.
 */
namespace BRANENO.Vp.Plane
{
  public struct VpPlaneLayerSt
  {
    public int IndexPlane;
    public int NumberOfPlane;
    public int Atr;
  }
}
