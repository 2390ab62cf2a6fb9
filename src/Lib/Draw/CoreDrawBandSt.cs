/*
 * Holds an integer offset and a count of data items.
 */
namespace BRANENO.Lib.Draw
{
  public struct CoreDrawBandSt
  {
    public int Offset;
    public int NumberOfData;
  }
}
