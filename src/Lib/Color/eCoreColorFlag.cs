/*
 * Colour model of a CoreColor. COLOR (= 1, the value callers also pass as an int) is full-colour
 * RGB with its HSL form.
 */
namespace BRANENO.Lib.Color
{
  public enum eCoreColorFlag
  {
    COLOR = 1,
  }
}
