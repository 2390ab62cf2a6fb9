/*
 * Colour model of a CoreColor. COLOR is full-colour RGB with its HSL form.
 */
namespace BRANENO.Lib.Color
{
  public enum eCoreColorFlag
  {
    COLOR = 1,
  }
}
