/*
 * Public source choices; NextAsync sets the Commons search flag only for Commons.
 */
namespace BRANENO.Lib.FlickrEx
{
  public enum FlickrPublicSite
  {
    All,
    Commons,
  }
}
