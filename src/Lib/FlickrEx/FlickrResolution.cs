/*
 * The three resolution choices kept in the settings, which default to P1024.
 */
namespace BRANENO.Lib.FlickrEx
{
  public enum FlickrResolution
  {
    P1024,
    P1600,
    P2048,
  }
}
