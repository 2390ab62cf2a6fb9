/*
 * Stand-in for the FlickrNet library and the Flickr service behind it, neither of which can be had
 * on this machine. It holds only the members MirageFlickr calls and serves them from a catalogue
 * folder on this machine, named by the environment variable MIRAGEFLICKR_CATALOGUE (README,
 * "Stand-ins"). The folder holds the image files and these tab-separated files (lines starting
 * with '#' are comments):
 *   photos.tsv       id, owner NSID, owner name, title, description, tags (space-separated),
 *                    licence number (0-10 as on Flickr), date taken (yyyy-MM-dd), Commons (1/0),
 *                    privacy (1 public, 2 friends, 3 family, 4 friends and family, 5 private),
 *                    safety level (1 safe, 2 moderate, 3 restricted), content type (1 photo,
 *                    2 screenshot, 3 other), image file name; the line order is the posting order
 *   accounts.tsv     NSID, user name, OAuth token, token secret: the accounts that can sign in
 *   photosets.tsv    id, owner NSID, title, description, photo ids (space-separated, primary first)
 *   collections.tsv  id, owner NSID, parent collection id (empty at the top), title, photoset ids
 *   groups.tsv       id, URL, member NSIDs, pool photo ids
 *   favorites.tsv    NSID, photo id
 * The signed-in account is the accounts.tsv line whose token and secret are OAuthAccessToken and
 * OAuthAccessTokenSecret; "me" searches, the account's photosets and collections, and every write
 * need one, else the call throws as the service refuses it. Others' photos are seen only when
 * public. Every photo URL is the file:// URI of its image file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FlickrNet
{
	public enum SafetyLevel { Safe = 1, Moderate = 2, Restricted = 3 }
	public enum ContentTypeSearch { PhotosOnly = 1, ScreenshotsOnly = 2, OtherOnly = 3, PhotosAndScreenshots = 4, ScreenshotsAndOthers = 5, PhotosAndOthers = 6, All = 7 }
	public enum PrivacyFilter { None = 0, PublicPhotos = 1 }
	public enum PhotoSearchSortOrder { DatePostedDescending, DatePostedAscending }
	public enum LicenseType { AttributionCC = 4, AttributionShareAlikeCC = 5 }

	[Flags]
	public enum PhotoSearchExtras { None = 0, License = 1, DateUploaded = 2, DateTaken = 4, OwnerName = 8, Small320Url = 16, Large1600Url = 32, Large2048Url = 64 }

	public class PhotoSearchOptions
	{
		public string Text { get; set; }
		public string Tags { get; set; }
		public string UserId { get; set; }
		public bool IsCommons { get; set; }
		public int Page { get; set; }
		public int PerPage { get; set; }
		public PrivacyFilter PrivacyFilter { get; set; }
		public SafetyLevel SafeSearch { get; set; }
		public ContentTypeSearch ContentType { get; set; }
		public PhotoSearchSortOrder SortOrder { get; set; }
		public PhotoSearchExtras Extras { get; set; }
		public Collection<LicenseType> Licenses { get; } = new Collection<LicenseType>();
	}

	public class Photo
	{
		public string PhotoId { get; set; }
		public string Secret { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public DateTime DateTaken { get; set; }
		public string OwnerName { get; set; }
		public LicenseType License { get; set; }
		public string WebUrl { get; set; }
		public string LargeUrl { get; set; }
		public string Large1600Url { get; set; }
		public string Large2048Url { get; set; }
		public string Small320Url { get; set; }
	}

	public class PhotoCollection : Collection<Photo>
	{
		public int Pages { get; set; }
	}

	public class PhotosetPhotoCollection : Collection<Photo>
	{
		public string Title { get; set; }
	}

	public class Photoset
	{
		public string PhotosetId { get; set; }
		public string Title { get; set; }
		public int NumberOfPhotos { get; set; }
		public string PhotosetThumbnailUrl { get; set; }
		public string PhotosetSquareThumbnailUrl { get; set; }
	}

	public class PhotosetCollection : Collection<Photoset> { }

	public class CollectionSet
	{
		public string SetId { get; set; }
	}

	public class Collection
	{
		public string CollectionId { get; set; }
		public string Title { get; set; }
		public CollectionCollection Collections { get; } = new CollectionCollection();
		public Collection<CollectionSet> Sets { get; } = new Collection<CollectionSet>();
	}

	public class CollectionCollection : Collection<Collection> { }

	public class Flickr
	{
		string Folder;

		public string OAuthAccessToken { get; set; }
		public string OAuthAccessTokenSecret { get; set; }

		public Flickr(string apiKey, string sharedSecret)
		{
			Folder = Environment.GetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE");
		}

		//------------------------------------------------------------------------------
		// search
		//------------------------------------------------------------------------------
		public PhotoCollection PhotosSearch(PhotoSearchOptions options)
		{
			string me = Account()?[0];
			string user = (options.UserId == "me") ? Me()[0] : options.UserId;
			// content type 1..3 as a bit, and the bits each ContentTypeSearch value admits
			int[] admits = { 7, 1, 2, 4, 3, 6, 5, 7 };
			List<string[]> found = new List<string[]>();
			foreach (string[] r in Rows("photos.tsv"))
			{
				List<string> tags = r[5].ToLowerInvariant().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				if (!string.IsNullOrEmpty(user) && r[1] != user)
					continue;
				if (r[9] != "1" && (options.PrivacyFilter == PrivacyFilter.PublicPhotos || r[1] != me))
					continue;
				if (options.SafeSearch != 0 && int.Parse(r[10]) > (int)options.SafeSearch)
					continue;
				if ((admits[(int)options.ContentType] & (1 << (int.Parse(r[11]) - 1))) == 0)
					continue;
				if (options.Licenses.Count > 0 && !options.Licenses.Contains((LicenseType)int.Parse(r[6])))
					continue;
				if (options.IsCommons && r[8] != "1")
					continue;
				// every word of Text somewhere in title, description or tags
				string text = (r[3] + " " + r[4] + " " + r[5]).ToLowerInvariant();
				if (!(options.Text ?? "").ToLowerInvariant().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(w => text.Contains(w)))
					continue;
				// Tags: "-tag" excludes the photos with it; plain tags want at least one of them
				if (!string.IsNullOrEmpty(options.Tags))
				{
					bool wanted = false, hasWanted = false, excluded = false;
					foreach (string t in options.Tags.ToLowerInvariant().Split(','))
					{
						string tag = t.Trim();
						if (tag.StartsWith("-"))
							excluded |= tags.Contains(tag.Substring(1));
						else if (tag.Length > 0)
						{
							wanted = true;
							hasWanted |= tags.Contains(tag);
						}
					}
					if (excluded || (wanted && !hasWanted))
						continue;
				}
				found.Add(r);
			}
			if (options.SortOrder == PhotoSearchSortOrder.DatePostedDescending)
				found.Reverse();

			int perPage = (options.PerPage > 0) ? options.PerPage : 100;
			PhotoCollection result = new PhotoCollection();
			result.Pages = (found.Count + perPage - 1) / perPage;
			foreach (string[] r in found.Skip((Math.Max(1, options.Page) - 1) * perPage).Take(perPage))
				result.Add(ToPhoto(r, options.Extras));
			return result;
		}

		//------------------------------------------------------------------------------
		// photosets
		//------------------------------------------------------------------------------
		public PhotosetCollection PhotosetsGetList()
		{
			string me = Me()[0];
			PhotosetCollection result = new PhotosetCollection();
			foreach (string[] r in Rows("photosets.tsv").Where(r => r[1] == me))
				result.Add(ToPhotoset(r));
			return result;
		}

		public Photoset PhotosetsGetInfo(string photosetId)
		{
			return ToPhotoset(Find("photosets.tsv", photosetId, "Photoset not found"));
		}

		public PhotosetPhotoCollection PhotosetsGetPhotos(string photosetId)
		{
			return PhotosetsGetPhotos(photosetId, PhotoSearchExtras.None);
		}

		public PhotosetPhotoCollection PhotosetsGetPhotos(string photosetId, PhotoSearchExtras extras)
		{
			string[] set = Find("photosets.tsv", photosetId, "Photoset not found");
			PhotosetPhotoCollection result = new PhotosetPhotoCollection();
			result.Title = set[2];
			foreach (string id in Ids(set[4]))
				result.Add(ToPhoto(Find("photos.tsv", id, "Photo not found"), extras));
			return result;
		}

		public Photoset PhotosetsCreate(string title, string description, string primaryPhotoId)
		{
			string me = Me()[0];
			Own(Find("photos.tsv", primaryPhotoId, "Photo not found"), me, "Photo not found");
			string id = NewId("photosets.tsv");
			Append("photosets.tsv", id, me, title, description, primaryPhotoId);
			return PhotosetsGetInfo(id);
		}

		public void PhotosetsAddPhoto(string photosetId, string photoId)
		{
			string me = Me()[0];
			string[] set = Own(Find("photosets.tsv", photosetId, "Photoset not found"), me, "Photoset not found");
			Own(Find("photos.tsv", photoId, "Photo not found"), me, "Photo not found");
			AddId("photosets.tsv", set, 4, photoId);
		}

		//------------------------------------------------------------------------------
		// collections: the given one (or the top ones) of the user (or the signed-in account)
		//------------------------------------------------------------------------------
		public CollectionCollection CollectionsGetTree()
		{
			return CollectionsGetTree(null, null);
		}

		public CollectionCollection CollectionsGetTree(string collectionId, string userId)
		{
			string user = string.IsNullOrEmpty(userId) ? Me()[0] : userId;
			List<string[]> rows = Rows("collections.tsv");
			CollectionCollection result = new CollectionCollection();
			foreach (string[] r in rows.Where(r => r[1] == user && (string.IsNullOrEmpty(collectionId) ? r[2].Length == 0 : r[0] == collectionId)))
				result.Add(ToCollection(r, rows));
			return result;
		}

		//------------------------------------------------------------------------------
		// groups and favourites
		//------------------------------------------------------------------------------
		public string UrlsLookupGroup(string url)
		{
			foreach (string[] r in Rows("groups.tsv"))
				if (r[1].TrimEnd('/') == url.TrimEnd('/'))
					return r[0];
			throw new InvalidOperationException("Group not found");
		}

		public void GroupsJoin(string groupId)
		{
			AddId("groups.tsv", Find("groups.tsv", groupId, "Group not found"), 2, Me()[0]);
		}

		public void GroupsPoolsAdd(string photoId, string groupId)
		{
			string me = Me()[0];
			string[] group = Find("groups.tsv", groupId, "Group not found");
			if (!Ids(group[2]).Contains(me))
				throw new InvalidOperationException("You are not a member of this group");
			Own(Find("photos.tsv", photoId, "Photo not found"), me, "Photo not found");
			AddId("groups.tsv", group, 3, photoId);
		}

		public void FavoritesAdd(string photoId)
		{
			string me = Me()[0];
			Find("photos.tsv", photoId, "Photo not found");
			if (!Rows("favorites.tsv").Any(r => r[0] == me && r[1] == photoId))
				Append("favorites.tsv", me, photoId);
		}

		//------------------------------------------------------------------------------
		// upload: stores the image as <new id><extension> with its catalogue line; returns the id
		//------------------------------------------------------------------------------
		public string UploadPicture(Stream stream, string fileName, string title, string description, string tags, bool isPublic, bool isFamily, bool isFriend)
		{
			string[] account = Me();
			string id = NewId("photos.tsv");
			string file = id + Path.GetExtension(fileName);
			using (FileStream fs = File.Create(Path.Combine(Folder, file)))
			{
				stream.CopyTo(fs);
			}
			int privacy = isPublic ? 1 : (isFriend && isFamily) ? 4 : isFamily ? 3 : isFriend ? 2 : 5;
			Append("photos.tsv", id, account[0], account[1], title, description, tags, "0", DateTime.Now.ToString("yyyy-MM-dd"), "0", privacy.ToString(), "1", "1", file);
			return id;
		}

		//------------------------------------------------------------------------------
		// catalogue files
		//------------------------------------------------------------------------------
		string PathOf(string name)
		{
			if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder))
				throw new InvalidOperationException("Flickr catalogue not reachable: MIRAGEFLICKR_CATALOGUE names no folder");
			return Path.Combine(Folder, name);
		}

		List<string[]> Rows(string name)
		{
			string path = PathOf(name);
			if (!File.Exists(path))
				return new List<string[]>();
			return File.ReadAllLines(path).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToList();
		}

		void Append(string name, params string[] fields)
		{
			string path = PathOf(name);
			string text = File.Exists(path) ? File.ReadAllText(path) : "";
			string line = string.Join("\t", fields.Select(f => (f ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
			File.AppendAllText(path, ((text.Length > 0 && !text.EndsWith("\n")) ? "\n" : "") + line + "\n");
		}

		// adds id to the space-separated list in a column of a row, rewriting that row's line
		void AddId(string name, string[] row, int column, string id)
		{
			if (Ids(row[column]).Contains(id))
				return;
			string[] lines = File.ReadAllLines(PathOf(name));
			for (int i = 0; i < lines.Length; i++)
			{
				string[] r = lines[i].Split('\t');
				if (lines[i].Length > 0 && lines[i][0] != '#' && r[0] == row[0])
				{
					r[column] = (r[column] + " " + id).Trim();
					lines[i] = string.Join("\t", r);
				}
			}
			File.WriteAllLines(PathOf(name), lines);
		}

		string[] Find(string name, string id, string refusal)
		{
			string[] row = Rows(name).FirstOrDefault(r => r[0] == id);
			if (row == null)
				throw new InvalidOperationException(refusal);
			return row;
		}

		static string[] Own(string[] row, string me, string refusal)
		{
			if (row[1] != me)
				throw new InvalidOperationException(refusal);
			return row;
		}

		static string[] Ids(string list)
		{
			return list.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		string NewId(string name)
		{
			long max = 0;
			foreach (string[] r in Rows(name))
			{
				long.TryParse(r[0], out long n);
				max = Math.Max(max, n);
			}
			return (max + 1).ToString();
		}

		// the accounts.tsv line of the signed-in account, or null
		string[] Account()
		{
			if (string.IsNullOrEmpty(OAuthAccessToken))
				return null;
			return Rows("accounts.tsv").FirstOrDefault(a => a[2] == OAuthAccessToken && a[3] == (OAuthAccessTokenSecret ?? ""));
		}

		string[] Me()
		{
			string[] account = Account();
			if (account == null)
				throw new InvalidOperationException("Insufficient permissions: not signed in");
			return account;
		}

		string Url(string file)
		{
			return new Uri(Path.Combine(Folder, file)).AbsoluteUri;
		}

		Photo ToPhoto(string[] r, PhotoSearchExtras extras)
		{
			string url = Url(r[12]);
			DateTime.TryParse(r[7], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime taken);
			return new Photo
			{
				PhotoId = r[0],
				Secret = "",
				Title = r[3],
				Description = r[4],
				WebUrl = url,
				LargeUrl = url,
				OwnerName = extras.HasFlag(PhotoSearchExtras.OwnerName) ? r[2] : null,
				License = extras.HasFlag(PhotoSearchExtras.License) ? (LicenseType)int.Parse(r[6]) : 0,
				DateTaken = extras.HasFlag(PhotoSearchExtras.DateTaken) ? taken : DateTime.MinValue,
				Small320Url = extras.HasFlag(PhotoSearchExtras.Small320Url) ? url : null,
				Large1600Url = extras.HasFlag(PhotoSearchExtras.Large1600Url) ? url : null,
				Large2048Url = extras.HasFlag(PhotoSearchExtras.Large2048Url) ? url : null,
			};
		}

		Photoset ToPhotoset(string[] r)
		{
			string[] ids = Ids(r[4]);
			string thumbnail = (ids.Length > 0) ? Url(Find("photos.tsv", ids[0], "Photo not found")[12]) : null;
			return new Photoset { PhotosetId = r[0], Title = r[2], NumberOfPhotos = ids.Length, PhotosetThumbnailUrl = thumbnail, PhotosetSquareThumbnailUrl = thumbnail };
		}

		Collection ToCollection(string[] r, List<string[]> rows)
		{
			Collection collection = new Collection { CollectionId = r[0], Title = r[3] };
			foreach (string[] child in rows.Where(c => c[2] == r[0]))
				collection.Collections.Add(ToCollection(child, rows));
			foreach (string id in Ids(r[4]))
				collection.Sets.Add(new CollectionSet { SetId = id });
			return collection;
		}
	}
}
