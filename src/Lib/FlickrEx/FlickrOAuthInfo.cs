/*
 * The signed-in Flickr account that OAuthAccess fills in: token and token secret for signing,
 * the account's NSID and its user and full names. Kept in setting.dat; every field starts empty.
 */
using System;

namespace BRANENO.Lib.FlickrEx
{
	[Serializable]
	public class FlickrOAuthInfo
	{
		public string Token = "";
		public string Secret = "";
		public string Nsid = "";
		public string Name = "";
		public string Fullname = "";
	}
}
