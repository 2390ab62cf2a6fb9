/*
 * Four colour bytes laid out explicitly at offsets 0 to 3 in R, G, B, A order, so the struct is
 * exactly four bytes with no padding.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace BRANENO.Lib.Color
{
  [StructLayout(LayoutKind.Explicit, Pack = 1)]
  public struct CoreColorSt
  {
    [FieldOffset(0)]
    public byte R;

    [FieldOffset(1)]
    public byte G;

    [FieldOffset(2)]
    public byte B;

    [FieldOffset(3)]
    public byte A;
  }
}
