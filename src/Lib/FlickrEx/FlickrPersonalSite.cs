/*
 * Names the personal source choices All, Collection and Album; the settings default to All.
 */
namespace BRANENO.Lib.FlickrEx
{
  public enum FlickrPersonalSite
  {
    All,
    Collection,
    Album,
  }
}
