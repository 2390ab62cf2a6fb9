/*
 * One photo chosen by CoreFlickr's mining, as CopyMineData hands it on and setting.dat keeps it;
 * every field starts empty.
 */
using System;

namespace BRANENO.Lib.FlickrEx
{
	[Serializable]
	public class FlickrMineData
	{
		public string ID = "";
		public string Secret = "";
		public string ImageUrl = "";
		public string Title = "";
		public string Description = "";
		public string DateTaken = "";
		public string AuthorName = "";
		public string AuthorUrl = "";
		public string LicenseCode = "";
	}
}
