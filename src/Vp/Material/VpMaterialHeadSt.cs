/*
 * Material header: integer parameters, a size, a MinV to MaxV range, and four colour bytes R, G, B
 * and M.
 */
namespace BRANENO.Vp.Material
{
  public struct VpMaterialHeadSt
  {
    public int Power;
    public int Scale;
    public int Frequency;
    public int Blot;
    public int WaveF;
    public int WaveA;
    public int Thickness;
    public int SizeX;
    public int SizeY;
    public int MinV;
    public int MaxV;
    public byte R, G, B, M;
  }
}
