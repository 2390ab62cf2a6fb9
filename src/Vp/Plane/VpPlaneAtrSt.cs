/*
 * Holds two byte attributes, Focus and Edge.
 */
namespace BRANENO.Vp.Plane
{
  public struct VpPlaneAtrSt
  {
    public byte Focus;
    public byte Edge;
  }
}
