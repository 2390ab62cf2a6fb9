/*
 * One collection of the signed-in account as EnumCollection lists it: the albums under it, their
 * photo count and a thumbnail URL; Selected marks the collections chosen in the settings.
 */
using System.Collections.Generic;

namespace BRANENO.Lib.FlickrEx
{
	public class FlickrCollectionData
	{
		public string CollectionID;
		public string Title;
		public List<string> AlbumID;
		public int NumberOfPhotos;
		public string UrlThumbnail;
		public bool Selected;

		public FlickrCollectionData(string collectionId, string title)
		{
			CollectionID = collectionId;
			Title = title;
			AlbumID = new List<string>();
			UrlThumbnail = "";
		}
	}
}
