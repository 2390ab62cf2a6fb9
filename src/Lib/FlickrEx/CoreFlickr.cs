/*
 * Wraps a FlickrNet client to pick random photos, either from public search results or from
 * albums, and to enumerate collections and albums. It also adds photos to albums, groups and
 * favourites, and runs the OAuth 1.0 request, authorise and access handshake by hand. Each Mine
 * method clears and refills the shared MineData, is guarded by IsMineWorking, and reports success
 * through IsValid; callers then take a snapshot with CopyMineData. For the handshake, OAuthRequest
 * runs first, then the user authorises RequestUrl and supplies AccessVerifier, then OAuthAccess
 * fills OAuthInfo, and SetupOAuth hands those tokens to the FlickrNet client. The network methods
 * catch exceptions and log them to the console rather than throwing them.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text;
using System.Net;
using System.Web;
using BRANENO.Lib.OAuth;
using System.Threading.Tasks;
using System.Collections.Generic;
using FlickrNet;
using BRANENO.Lib.Noise;


namespace BRANENO.Lib.FlickrEx
{
	public class CoreFlickr
	{
		// API基本情報 
		public string ApiKey;
		/// <summary>
		/// The consumer key and secret sign every hand-built OAuth request below and are also given
		/// to the FlickrNet client at construction.
		/// </summary>
		public string ApiSecret;
		public Flickr FlickrNet;
		/// <summary>
		/// Path of a cache file that DeleteFlickrNetCacheFile removes after a failed public or
		/// small search.
		/// </summary>
		public string FlickrNetCacheFile;
		/// <summary>
		/// Filled by OAuthAccess; its token and secret reach the client only through SetupOAuth,
		/// and its Nsid gates EnumCollection.
		/// </summary>
		public FlickrOAuthInfo OAuthInfo;

		// URL認証情報
		public string RequestToken;
		/// <summary>
		/// RequestToken and RequestSecret come from OAuthRequest and sign the OAuthAccess call;
		/// RequestUrl is the page the user must open to authorise.
		/// </summary>
		public string RequestSecret;
		public string RequestUrl;
		/// <summary>
		/// AccessVerifier must be set from the authorisation step before OAuthAccess runs;
		/// AccessToken is sent there as the oauth_token query value.
		/// </summary>
		public string AccessToken;
		public string AccessVerifier;

		// オプション
		public bool IsPersonalMode;
		public FlickrPublicSite PublicSite;
		public FlickrPersonalSite PersonalSite;

		// マイニング
		public FlickrMineData MineData;
		/// <summary>
		/// Shared search options: the constructor sets the filters and licences, and each Mine call
		/// overwrites PerPage, Page and Extras before searching.
		/// </summary>
		public PhotoSearchOptions OptionSearch;
		/// <summary>
		/// Chooses which large URL extras are requested; P2048 asks for both the 2048 and 1600
		/// sizes, so the 1600 size can stand in when 2048 is absent.
		/// </summary>
		public FlickrResolution Resolution;
		/// <summary>
		/// Re-entry flag shared by MinePublic, MineSmall and MineAlbum; a call that finds it set
		/// returns at once with IsValid false.
		/// </summary>
		public bool IsMineWorking;
		/// <summary>
		/// Set true only after a Mine call has filled MineData; CopyMineData refuses to copy while
		/// it is false.
		/// </summary>
		public bool IsValid;
		/// <summary>
		/// Cleared when all six page sizes of a public or small search report zero pages.
		/// </summary>
		public bool IsSearchAvailable;

		// Album
		public bool IsAlbumInfoReady;
		public bool IsEnumAlbumWorking;
		/// <summary>
		/// Album IDs that MineAlbum draws from at random.
		/// </summary>
		public List<string> ListMineAlbums;
		public string AlbumID;
		public string AlbumTitle;
		/// <summary>
		/// Album list from EnumAlbum, searched by title in CreateAndPutIntoAlbum.
		/// </summary>
		public PhotosetCollection AlbumInfo;
		/// <summary>
		/// Photos of the album currently cached for MineAlbum; it starts as an empty collection, so
		/// MineAlbum with no album selected finds zero photos and returns.
		/// </summary>
		public PhotosetPhotoCollection AlbumPhotoInfo;
		/// <summary>
		/// ID of the album whose photos are in AlbumPhotoInfo; while AlbumID equals it, MineAlbum
		/// reuses the cached photos instead of fetching again.
		/// </summary>
		private string ReadyAlbumID;
		private int NumPhotoInAlbum;
		/// <summary>
		/// DivideAlbum is the number of MineAlbum calls before switching album, recomputed from the
		/// album's photo count after each fetch; CounterAlbum counts calls since the last switch.
		/// </summary>
		private int DivideAlbum;
		private int CounterAlbum;

		// Collection
		public bool IsCollectionInfoReady;
		public bool IsEnumCollectionWorking;
		/// <summary>
		/// Collections holding at least one album with photos, built by EnumCollection; nested
		/// collections come before their parents.
		/// </summary>
		public List<FlickrCollectionData> ListCollection;
		public string CollectionID;

		// 乱数
		private RandomMD Random;

		//------------------------------------------------------------------------------
		//! @brief		初期化 
		//------------------------------------------------------------------------------
		public CoreFlickr(string apiKey, string apiSecret, string flickrNetCacheFile)
		{
			ApiKey = apiKey;
			ApiSecret = apiSecret;
			FlickrNetCacheFile = flickrNetCacheFile;
			FlickrNet = new Flickr(ApiKey, ApiSecret);
			AlbumPhotoInfo = new PhotosetPhotoCollection();

			OptionSearch = new PhotoSearchOptions();
			OAuthInfo = new FlickrOAuthInfo();

			// 乱数
			Random = new RandomMD();

			MineData = new FlickrMineData();
			ListMineAlbums = new List<string>();
			ListCollection = new List<FlickrCollectionData>();
			
			IsSearchAvailable = true;

			// DEFAULT!!
			// 公開＆パブリック＆画像だけ、ライセンスもOK
			OptionSearch.PrivacyFilter = PrivacyFilter.PublicPhotos;
			OptionSearch.SafeSearch = SafetyLevel.Safe;
			OptionSearch.ContentType = ContentTypeSearch.PhotosOnly;

			// The licence list is cleared first so that only the two attribution licences remain
			// allowed.
			OptionSearch.Licenses.Clear();
			OptionSearch.Licenses.Add(LicenseType.AttributionCC);
			OptionSearch.Licenses.Add(LicenseType.AttributionShareAlikeCC);

			OptionSearch.SortOrder = PhotoSearchSortOrder.DatePostedDescending;

			// DivideAlbum matters only until MineAlbum first loads an album, which recomputes it;
			// if AlbumID is preset, the first switch comes on the fourth call.
			DivideAlbum = 4;
		}

		public void SetupOAuth()
		{
			// Must run after OAuthAccess, or after OAuthInfo is filled some other way, so that
			// calls needing the user's permission are signed with the access token.
			FlickrNet.OAuthAccessToken = OAuthInfo.Token;
			FlickrNet.OAuthAccessTokenSecret = OAuthInfo.Secret;
		}

		public void DeleteFlickrNetCacheFile()
		{
			Console.WriteLine(string.Format("*** DeleteFlickrNetCacheFile:{0}", FlickrNetCacheFile));
			// Deletes only when the file exists, so repeated calls after failures do nothing.
			if (System.IO.File.Exists(FlickrNetCacheFile))
			{
				System.IO.File.Delete(FlickrNetCacheFile);
				Console.WriteLine("done.");
			}
		}





		//------------------------------------------------------------------------------
		//! @brief		Barnterest Mine 
		//------------------------------------------------------------------------------
		public Task MinePublicAsync()
		{
			// Runs the search on a thread-pool thread; completion of the task does not mean a
			// photo was found, which callers check through IsValid.
			return Task.Run(() => MinePublic());
		}
		
		public void MinePublic()
		{
			// IsValid is cleared even when the call is rejected as busy; the running call sets it
			// again if it succeeds.
			IsValid = false;

			if (IsMineWorking)
			{
				return;
			}
			IsMineWorking = true;

			try
			{
				// The text fields are blanked first; ID and Secret keep their previous values
				// until a photo is found.
				MineData.ImageUrl = "";
				MineData.Title = "";
				MineData.Description = "";
				MineData.DateTaken = "";
				MineData.AuthorName = "";
				MineData.AuthorUrl = "";
				MineData.LicenseCode = "";
				
				OptionSearch.PerPage = 10;
				// These extras make the search return upload date, taken date, owner name and
				// licence with each photo.
				OptionSearch.Extras = PhotoSearchExtras.DateUploaded | PhotoSearchExtras.DateTaken | PhotoSearchExtras.OwnerName | PhotoSearchExtras.License;
				if (Resolution == FlickrResolution.P2048)
				{
					OptionSearch.Extras = OptionSearch.Extras | PhotoSearchExtras.Large2048Url | PhotoSearchExtras.Large1600Url;
				}
				if (Resolution == FlickrResolution.P1600)
				{
					OptionSearch.Extras = OptionSearch.Extras | PhotoSearchExtras.Large1600Url;
				}


				PhotoCollection photoCollection;

				// 言語が分からないので適当にトライ＆エラー
				for (int i = 0; i < 6; i++)
				{
					// Page sizes are tried from 500 down to 1, and the first search that reports
					// at least one page is used.
					switch (i)
					{
						case 0: OptionSearch.PerPage = 500; break;
						case 1: OptionSearch.PerPage = 100; break;
						case 2: OptionSearch.PerPage = 50; break;
						case 3: OptionSearch.PerPage = 10; break;
						case 4: OptionSearch.PerPage = 5; break;
						case 5: OptionSearch.PerPage = 1; break;
						default: OptionSearch.PerPage = 1; break;
					}
					photoCollection = FlickrNet.PhotosSearch(OptionSearch);
					// Pages is the result's total page count; the second search fetches one random
					// page of it.
					if (photoCollection.Pages > 0)
					{
						// Math.Max keeps the page at 1 or above whatever RandomInt returns; for
						// example, a draw of 0 becomes page 1.
						OptionSearch.Page = Math.Max(1, Math.Abs(Random.RandomInt(photoCollection.Pages)));
						photoCollection = FlickrNet.PhotosSearch(OptionSearch);

						// The photo index comes from RandomInt over the fetched page's Count.
						int index = Random.RandomInt(photoCollection.Count);
						MineData.ID = photoCollection[index].PhotoId;
						MineData.Secret = photoCollection[index].Secret;

						// The largest available URL wins: 2048, then 1600, then the standard large
						// size. The 2048 and 1600 URLs are present only when Resolution requested
						// them.
						if (photoCollection[index].Large2048Url != null)
						{
							MineData.ImageUrl = photoCollection[index].Large2048Url;
						}
						else if (photoCollection[index].Large1600Url != null)
						{
							MineData.ImageUrl = photoCollection[index].Large1600Url;
						}
						else
						{
							MineData.ImageUrl = photoCollection[index].LargeUrl;
						}

						if (photoCollection[index].Title !=null)
							MineData.Title = photoCollection[index].Title;

						if (photoCollection[index].Description != null)
							MineData.Description = photoCollection[index].Description;

						// DateTaken is formatted with the current culture's short date pattern.
						MineData.DateTaken = photoCollection[index].DateTaken.ToShortDateString();
						if (photoCollection[index].DateTaken.Year>1900)
						{
							if (photoCollection[index].DateTaken.Year < 2100)
								MineData.DateTaken = photoCollection[index].DateTaken.ToShortDateString();
						}

						if (photoCollection[index].OwnerName != null)
							MineData.AuthorName = photoCollection[index].OwnerName;

						if (photoCollection[index].WebUrl != null)
							MineData.AuthorUrl = photoCollection[index].WebUrl;
						
						// The licence enum is stored as its integer value in text; for example, an
						// enum value of 4 becomes "4".
						MineData.LicenseCode = ((int)photoCollection[index].License).ToString();
						IsValid = true;

						// 有効データを見つけたのでループを抜ける
						IsMineWorking = false;
						return;
					}
				}
				// Reached only when every page size returned zero pages, which means the search
				// has no results under the current options.
				IsSearchAvailable = false;
			}
			catch (Exception e)
			{
				// Any API failure ends the attempt with IsValid false and removes the cache file.
				Console.WriteLine(string.Format("MinePublic exception:{0} ", e.Message));

				DeleteFlickrNetCacheFile();
			}
			IsMineWorking = false;
		}

		/// <summary>
		/// Makes the same pick as MinePublic(), but redraws the index to avoid photos whose owner
		/// name appears in historyAuthor.
		/// </summary>
		public void MinePublic(List<string> historyAuthor)
		{
			IsValid = false;
			if (IsMineWorking)
			{
				return;
			}
			IsMineWorking = true;

			try
			{
				MineData.ImageUrl = "";
				MineData.Title = "";
				MineData.Description = "";
				MineData.DateTaken = "";
				MineData.AuthorName = "";
				MineData.AuthorUrl = "";
				MineData.LicenseCode = "";
				
				OptionSearch.PerPage = 10;
				OptionSearch.Extras = PhotoSearchExtras.DateUploaded | PhotoSearchExtras.DateTaken | PhotoSearchExtras.OwnerName | PhotoSearchExtras.License;
				if (Resolution == FlickrResolution.P2048)
				{
					OptionSearch.Extras = OptionSearch.Extras | PhotoSearchExtras.Large2048Url | PhotoSearchExtras.Large1600Url;
				}
				if (Resolution == FlickrResolution.P1600)
				{
					OptionSearch.Extras = OptionSearch.Extras | PhotoSearchExtras.Large1600Url;
				}

				PhotoCollection photoCollection;

				// 言語が分からないので適当にトライ＆エラー
				for (int i = 0; i < 6; i++)
				{
					switch (i)
					{
						case 0: OptionSearch.PerPage = 500; break;
						case 1: OptionSearch.PerPage = 100; break;
						case 2: OptionSearch.PerPage = 50; break;
						case 3: OptionSearch.PerPage = 10; break;
						case 4: OptionSearch.PerPage = 5; break;
						case 5: OptionSearch.PerPage = 1; break;
						default: OptionSearch.PerPage = 1; break;
					}
					photoCollection = FlickrNet.PhotosSearch(OptionSearch);
					if (photoCollection.Pages > 0)
					{
						OptionSearch.Page = Math.Max(1, Math.Abs(Random.RandomInt(photoCollection.Pages)));
						photoCollection = FlickrNet.PhotosSearch(OptionSearch);

						int index = Random.RandomInt(photoCollection.Count);
						if (historyAuthor != null)
						{
							// Makes up to min(Count, 20) draws. A draw with a null owner is
							// skipped, and if every draw's owner is in the history, the last drawn
							// index is used anyway.
							for (int k = 0; k < Math.Min(photoCollection.Count,20); k++)
							{
								index = Random.RandomInt(photoCollection.Count);
								if (photoCollection[index].OwnerName != null)
								{
									int count = 0;
									// count reaches historyAuthor.Count only when no entry matches
									// the owner, using case-sensitive ordinal comparison. For
									// example, history ["a","b"] and owner "c" gives count 2, so
									// the photo is accepted; owner "b" breaks at count 1 and
									// another draw follows. An empty history accepts the first
									// draw that has an owner.
									for (int j = 0; j < historyAuthor.Count; j++)
									{
										if (photoCollection[index].OwnerName.Equals(historyAuthor[j]))
											break;
										count++;
									}
									if (count >= historyAuthor.Count)
									{
										break;
									}
								}
							}
						}
						MineData.ID = photoCollection[index].PhotoId;
						MineData.Secret = photoCollection[index].Secret;

						if (photoCollection[index].Large2048Url != null)
						{
							MineData.ImageUrl = photoCollection[index].Large2048Url;
						}
						else if (photoCollection[index].Large1600Url != null)
						{
							MineData.ImageUrl = photoCollection[index].Large1600Url;
						}
						else
						{
							MineData.ImageUrl = photoCollection[index].LargeUrl;
						}

						if (photoCollection[index].Title != null)
							MineData.Title = photoCollection[index].Title;

						if (photoCollection[index].Description != null)
							MineData.Description = photoCollection[index].Description;

						MineData.DateTaken = photoCollection[index].DateTaken.ToShortDateString();
						if (photoCollection[index].DateTaken.Year > 1900)
						{
							if (photoCollection[index].DateTaken.Year < 2100)
								MineData.DateTaken = photoCollection[index].DateTaken.ToShortDateString();
						}

						if (photoCollection[index].OwnerName != null)
							MineData.AuthorName = photoCollection[index].OwnerName;

						if (photoCollection[index].WebUrl != null)
							MineData.AuthorUrl = photoCollection[index].WebUrl;
						
						MineData.LicenseCode = ((int)photoCollection[index].License).ToString();

						IsValid = true;
						IsMineWorking = false;
						return;
					}
				}
				IsSearchAvailable = false;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("MinePublic exception:{0} ", e.Message));
				DeleteFlickrNetCacheFile();
			}
			IsMineWorking = false;
		}

		/// <summary>
		/// Copies MineData field by field into the caller's object, as new string instances, under
		/// a lock on this instance; returns false and leaves data untouched when there is no valid
		/// pick.
		/// </summary>
		public bool CopyMineData(FlickrMineData data)
		{
			if (IsValid)
			{
				lock (this)
				{
					data.ID = string.Copy(MineData.ID);
					data.Secret = string.Copy(MineData.Secret);
					data.ImageUrl = string.Copy(MineData.ImageUrl);
					data.Title = string.Copy(MineData.Title);
					data.Description = string.Copy(MineData.Description);
					data.DateTaken = string.Copy(MineData.DateTaken);
					data.AuthorName = string.Copy(MineData.AuthorName);
					data.AuthorUrl = string.Copy(MineData.AuthorUrl);
					data.LicenseCode = string.Copy(MineData.LicenseCode);
				}
				return true;
			}
			return false;
		}
		//------------------------------------------------------------------------------
		//! @brief		Barnterest small Mine 
		//------------------------------------------------------------------------------
		public Task MineSmallAsync()
		{
			// Background variant of MineSmall, with the same IsValid contract.
			return Task.Run(() => MineSmall());
		}

		public void MineSmall()
		{
			IsValid = false;

			if (IsMineWorking)
			{
				return;
			}
			IsMineWorking = true;

			try
			{
				MineData.ImageUrl = "";
				MineData.Title = "";
				MineData.Description = "";
				MineData.DateTaken = "";
				MineData.AuthorName = "";
				MineData.AuthorUrl = "";
				MineData.LicenseCode = "";
				
				OptionSearch.PerPage = 10;

				// Only owner name, licence and the 320-pixel URL are requested, so DateTaken stays
				// empty for small picks.
				OptionSearch.Extras = PhotoSearchExtras.OwnerName | PhotoSearchExtras.License;
				OptionSearch.Extras = OptionSearch.Extras | PhotoSearchExtras.Small320Url;

				PhotoCollection photoCollection;

				// 言語が分からないので適当にトライ＆エラー
				for (int i = 0; i < 6; i++)
				{
					switch (i)
					{
						case 0: OptionSearch.PerPage = 500; break;
						case 1: OptionSearch.PerPage = 100; break;
						case 2: OptionSearch.PerPage = 50; break;
						case 3: OptionSearch.PerPage = 10; break;
						case 4: OptionSearch.PerPage = 5; break;
						case 5: OptionSearch.PerPage = 1; break;
						default: OptionSearch.PerPage = 1; break;
					}
					photoCollection = FlickrNet.PhotosSearch(OptionSearch);
					if (photoCollection.Pages > 0)
					{
						OptionSearch.Page = Math.Max(1, Math.Abs(Random.RandomInt(photoCollection.Pages)));
						photoCollection = FlickrNet.PhotosSearch(OptionSearch);

						int index = Random.RandomInt(photoCollection.Count);
						MineData.ID = photoCollection[index].PhotoId;
						MineData.Secret = photoCollection[index].Secret;
						// The image URL here is always the 320-pixel size, with no fallback to
						// other sizes.
						MineData.ImageUrl = photoCollection[index].Small320Url;
						if (MineData.ImageUrl.Length <= 0)
						{
							Console.WriteLine("***Invalid URL detected***");
						}

						if (photoCollection[index].Title != null)
							MineData.Title = photoCollection[index].Title;

						if (photoCollection[index].Description != null)
							MineData.Description = photoCollection[index].Description;

						if (photoCollection[index].OwnerName != null)
							MineData.AuthorName = photoCollection[index].OwnerName;

						if (photoCollection[index].WebUrl != null)
							MineData.AuthorUrl = photoCollection[index].WebUrl;
						
						MineData.LicenseCode = ((int)photoCollection[index].License).ToString();

						IsValid = true;
						IsMineWorking = false;
						return;
					}
				}
				IsSearchAvailable = false;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("MinePublic exception:{0} ", e.Message));
				DeleteFlickrNetCacheFile();
			}
			IsMineWorking = false;
		}


		//------------------------------------------------------------------------------
		//! @brief		Collection of Barnterest Enum 
		//------------------------------------------------------------------------------
		public Task EnumCollectionAsync()
		{
			return Task.Run(() => EnumCollection());
		}

		/// <summary>
		/// Rebuilds ListCollection from scratch, then walks each collection's tree to total the
		/// photos in its albums and drop collections that end up empty.
		/// </summary>
		public void EnumCollection()
		{
			if (IsEnumCollectionWorking)
			{
				return;
			}
			IsEnumCollectionWorking = true;
			IsCollectionInfoReady = false;

			try
			{
				ListCollection.Clear();

				// Without a user NSID from OAuthAccess no collections are listed, yet
				// IsCollectionInfoReady still becomes true with an empty list.
				if (OAuthInfo.Nsid.Length > 0)
				{
					EnumCollectionTree(0, "", OAuthInfo.Nsid);
				}


				for (int i = 0; i < ListCollection.Count; i++)
				{
					// The tree below each collection lists its sets. Each set's info call adds
					// that set's photo count, and the thumbnail is taken from a set while the
					// collection's thumbnail is still empty.
					var subCollections = FlickrNet.CollectionsGetTree(ListCollection[i].CollectionID, OAuthInfo.Nsid);
					ListCollection[i].NumberOfPhotos = 0;

					for (int j = 0; j < subCollections.Count; j++)
					{

						for (int k = 0; k < subCollections[j].Sets.Count; k++)
						{
							var albumID = subCollections[j].Sets[k].SetId;
							ListCollection[i].AlbumID.Add(albumID);
							var photoSet = FlickrNet.PhotosetsGetInfo(albumID);
							ListCollection[i].NumberOfPhotos += photoSet.NumberOfPhotos;
							if (ListCollection[i].UrlThumbnail.Length <= 0)
							{
								ListCollection[i].UrlThumbnail = photoSet.PhotosetThumbnailUrl;
							}
						}


					}
					// Empty collections are removed in place, and i steps back so that the element
					// sliding into slot i is still checked; for example, removing index 2 of 5
					// makes the old index 3 the new index 2.
					if ((ListCollection[i].AlbumID.Count <= 0) ||(ListCollection[i].NumberOfPhotos<=0))
					{
						ListCollection.RemoveAt(i);
						i--;
					}
				}
				// Set only when the whole pass completes; an exception leaves it false.
				IsCollectionInfoReady = true;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("EnumCollection exception:{0} ", e.Message));
			}
			IsEnumCollectionWorking = false;
		}

		/// <summary>
		/// Recursive depth-first walk in which children are visited and added before their parent.
		/// Level 0 uses the parameterless tree call, and the check stops descent past level 8, so
		/// at most nine levels are listed. The catch covers one call, so a failure drops that
		/// level's remaining entries while the caller's loop continues.
		/// </summary>
		public void EnumCollectionTree(int level, string collectionID, string userId)
		{
			try
			{
				if (level > 8)
					return;

				CollectionCollection collections;
				if (level <= 0)
				{
					collections = FlickrNet.CollectionsGetTree();
				}
				else
				{
					collections = FlickrNet.CollectionsGetTree(collectionID, userId);
				}

				for (int i = 0; i < collections.Count; i++)
				{
					for (int j = 0; j < collections[i].Collections.Count; j++)
					{
						EnumCollectionTree(level + 1, collections[i].Collections[j].CollectionId, userId);
					}
					FlickrCollectionData data = new FlickrCollectionData(collections[i].CollectionId, collections[i].Title);
					ListCollection.Add(data);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("EnumCollectionTree exception:{0} ", e.Message));
			}
		}





		//------------------------------------------------------------------------------
		//! @brief		My Photors Enum 
		//	\n			-mine からアルバムを使用する場合、まずアルバムスキャンを先に行う
		//------------------------------------------------------------------------------
		public Task EnumAlbumAsync()
		{
			return Task.Run(() => EnumAlbum());
		}

		/// <summary>
		/// Fetches the album list into AlbumInfo in one call; IsAlbumInfoReady becomes true only if
		/// that call succeeds.
		/// </summary>
		public void EnumAlbum()
		{
			if (IsEnumAlbumWorking)
			{
				return;
			}
			IsEnumAlbumWorking = true;
			IsAlbumInfoReady = false;

			try
			{
				AlbumInfo = FlickrNet.PhotosetsGetList();

				IsAlbumInfoReady = true;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("EnumAlbum exception:{0} ", e.Message));
			}
			IsEnumAlbumWorking = false;
		}

		//------------------------------------------------------------------------------
		//! @brief		Barnterest Mine with Album 
		//------------------------------------------------------------------------------
		public Task MineAlbumAsync()
		{
			return Task.Run(() => MineAlbum());
		}

		public void MineAlbum()
		{
			IsValid = false;

			if (IsMineWorking)
			{
				return;
			}
			IsMineWorking = true;

			try
			{
				var scanalbumID = "";

				// The album choice is revisited when no album is set, or once every DivideAlbum
				// calls. For example, a 20-photo album sets DivideAlbum to 3, so counts 1 and 2
				// stay on it, and count 3 picks a new album and resets the counter.
				CounterAlbum++;
				if ((AlbumID == null) || ((CounterAlbum % DivideAlbum) == 0))
				{
					if (ListMineAlbums.Count > 0)
					{
						// 最大で８回リトライ
						for (int i = 0; i < 8; i++)
						{
							// Up to eight random draws try to land on an album other than the
							// current one. With a single album or no current album, the first draw
							// is taken; if all eight draws repeat the current album, it stays.
							int index = Random.RandomInt(ListMineAlbums.Count);
							scanalbumID = ListMineAlbums[index];
							if ((AlbumID == null) || (ListMineAlbums.Count<2)||(scanalbumID != AlbumID))
							{
								AlbumID = ListMineAlbums[index];
								break;
							}
						}
					}
					CounterAlbum = 0;
				}
				// Photos are fetched only when the album has changed since the last fetch;
				// otherwise the cached AlbumPhotoInfo is reused.
				if ((AlbumID != null) && (AlbumID != ReadyAlbumID))
				{
					PhotoSearchExtras optionalInfo = PhotoSearchExtras.None;
					optionalInfo = optionalInfo | PhotoSearchExtras.License;
					optionalInfo = optionalInfo | PhotoSearchExtras.DateTaken;

					if (Resolution == FlickrResolution.P2048)
					{
						optionalInfo = optionalInfo | PhotoSearchExtras.Large2048Url | PhotoSearchExtras.Large1600Url;
					}
					if (Resolution == FlickrResolution.P1600)
					{
						optionalInfo = optionalInfo | PhotoSearchExtras.Large1600Url;
					}
					if (optionalInfo != PhotoSearchExtras.None)
					{
						AlbumPhotoInfo = FlickrNet.PhotosetsGetPhotos(AlbumID, optionalInfo);
					}
					else
					{
						AlbumPhotoInfo = FlickrNet.PhotosetsGetPhotos(AlbumID);
					}
					ReadyAlbumID = AlbumID;
				}

				NumPhotoInAlbum = AlbumPhotoInfo.Count;
				// An empty album, or no album at all, ends the call with IsValid false and leaves
				// DivideAlbum unchanged.
				if (NumPhotoInAlbum <= 0)
				{
					IsMineWorking = false;
					return;
				}

				AlbumTitle = AlbumPhotoInfo.Title;
				// DivideAlbum grows with album size: up to 4 photos gives 1, so the album switches
				// every call; 5 to 16 gives 2, 17 to 32 gives 3, and more than 32 gives 4.
				DivideAlbum = 1;
				if (NumPhotoInAlbum > 4)
				{
					DivideAlbum = 2;
					if (NumPhotoInAlbum > 16)
					{
						DivideAlbum = 3;
						if (NumPhotoInAlbum > 32)
						{
							DivideAlbum = 4;
						}
					}
				}


				int indexIn = Random.RandomInt(NumPhotoInAlbum);
				MineData.ID = AlbumPhotoInfo[indexIn].PhotoId;
				MineData.Secret = AlbumPhotoInfo[indexIn].Secret;

				if (AlbumPhotoInfo[indexIn].Title != null)
					MineData.Title = AlbumPhotoInfo[indexIn].Title;
				else
					MineData.Title = "";

				if (AlbumPhotoInfo[indexIn].Description != null)
					MineData.Description = AlbumPhotoInfo[indexIn].Description;
				else
					MineData.Description = "";

				// Years outside 1901 to 2099 are treated as unknown and stored as an empty string.
				if ((AlbumPhotoInfo[indexIn].DateTaken.Year > 1900) && (AlbumPhotoInfo[indexIn].DateTaken.Year < 2100))
					MineData.DateTaken = AlbumPhotoInfo[indexIn].DateTaken.ToShortDateString();
				else
					MineData.DateTaken = "";

				// なんか空が帰ってくる
				MineData.AuthorName = "";
				MineData.AuthorUrl = AlbumPhotoInfo[indexIn].WebUrl;

				MineData.LicenseCode = ((int)AlbumPhotoInfo[indexIn].License).ToString();

				// Uses the same size fallback as the public search: 2048, then 1600, then the
				// standard large URL.
				MineData.ImageUrl = AlbumPhotoInfo[indexIn].Large2048Url;
				if (MineData.ImageUrl == null)
				{
					MineData.ImageUrl = AlbumPhotoInfo[indexIn].Large1600Url;
					if (MineData.ImageUrl == null)
						MineData.ImageUrl = AlbumPhotoInfo[indexIn].LargeUrl;
				}

				IsValid = true;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("MineAlbum exception:{0} ", e.Message));
			}
			IsMineWorking = false;
		}





		//------------------------------------------------------------------------------
		//! @brief		to mine album 
		//------------------------------------------------------------------------------
		public void PutIntoAlbum(string albumID, string photoId)
		{
			// Adds the photo only when OAuthInfo holds both a token and a secret; otherwise it
			// does nothing and reports nothing.
			if ((OAuthInfo.Token.Length > 0) && (OAuthInfo.Secret.Length > 0))
			{
				try
				{
					// 共有アカウントの場合はエラーが発生
					FlickrNet.PhotosetsAddPhoto(albumID, photoId);
				}
				catch (Exception e)
				{
					Console.WriteLine(string.Format("PutIntoAlbum exception:{0} ", e.Message));
				}
			}
		}

		/// <summary>
		/// Returns true when the photo ends up in an album titled albumTitle; returns false when
		/// album enumeration is busy elsewhere or any call fails.
		/// </summary>
		public bool CreateAndPutIntoAlbum(string albumTitle, string albumDescription, string photoID)
		{
			try
			{
				// If album info is missing, EnumAlbum runs synchronously here; if a background
				// enumeration is busy, this call gives up instead of waiting.
				if (!IsAlbumInfoReady)
				{
					if (IsEnumAlbumWorking)
						return false;
					EnumAlbum();
				}
				var albumID = "";
				bool found = false;
				for (int i = 0; i < AlbumInfo.Count; i++)
				{
					// The title match ignores case, and the first match wins when several albums
					// share a title.
					if (string.Compare(AlbumInfo[i].Title, albumTitle, true) == 0)
					{
						albumID = AlbumInfo[i].PhotosetId;
						found = true;
						break;
					}
				}

				if (!found)
				{
					// create album
					var createResponse = FlickrNet.PhotosetsCreate(albumTitle, albumDescription, photoID);
					albumID = createResponse.PhotosetId;

					// 情報は最新にしておく
					EnumAlbum();
				}

				// put into album (a new album already holds the photo as its primary)
				if (found)
					FlickrNet.PhotosetsAddPhoto(albumID, photoID);
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("CreateAndPutIntoAlbum exception:{0} ", e.Message));
			}
			return false;
		}


		//------------------------------------------------------------------------------
		//! @brief		to group 
		//------------------------------------------------------------------------------
		public string GetGroupID(string url)
		{
			try
			{
				// Returns the group ID for a group page URL, or an empty string if the lookup
				// fails.
				return FlickrNet.UrlsLookupGroup(url);
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("GetGroupID exception:{0} ", e.Message));
			}
			return "";
		}

		public bool JoinIntoGroup(string groupID)
		{
			try
			{
				// Returns true on success; any API error is logged and gives false.
				FlickrNet.GroupsJoin(groupID);
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("JoinIntoGroup exception:{0} ", e.Message));
			}
			return false;
		}
		public bool PostIntoGroup(string photoID, string groupID)
		{
			try
			{
				// Adds a photo to a group's pool of photos.
				FlickrNet.GroupsPoolsAdd(photoID, groupID);
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("PostIntoGroup exception:{0} ", e.Message));
			}
			return false;
		}


		/// <summary>
		/// Failures are only logged, and the caller gets no result.
		/// </summary>
		public void PostIntoFavorite(string photoID)
		{
			try
			{
				// Adds a photo to a the current user's list of favourites.
				FlickrNet.FavoritesAdd(photoID);
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("PostIntoFavorite exception:{0} ", e.Message));
			}
		}





		/// <summary>
		/// GETs the URL and returns the body decoded as UTF-8, or an empty string on any failure.
		/// HTTP error statuses count as failures because HttpWebRequest raises them as
		/// WebException.
		/// </summary>
		private async Task<string> GetWebRequest(string url)
		{
			try
			{
				HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
				HttpWebResponse response = (HttpWebResponse)await http.GetResponseAsync();
				StreamReader stream = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
				string result = stream.ReadToEnd();
				stream.Close();
				response.Close();
				return result;
			}
			catch (Exception e)
			{
				Console.WriteLine(string.Format("GetWebRequest exception:{0} ", e.Message));
			}
			return "";
		}

		/// <summary>
		/// First leg of the handshake: signs a GET to the request-token endpoint with the consumer
		/// key and callback, parses the form-encoded reply, and builds the authorise URL with write
		/// permission.
		/// </summary>
		public async Task OAuthRequest()
		{
			OAuthBase oAuth = new OAuthBase();
			var uri = "https://www.flickr.com/services/oauth/request_token";
			string nonce = oAuth.GenerateNonce();
			string timeStamp = oAuth.GenerateTimeStamp();
			string signature;
			string normalizedUrl;

			Uri requestUri = new Uri(uri);
			string callbackUrl = "http://www.oauth-callback.example";
			string sig = oAuth.GenerateSignature(requestUri, ApiKey, ApiSecret, string.Empty, string.Empty, "GET", timeStamp, nonce, callbackUrl, string.Empty, OAuthBase.SignatureTypes.HMACSHA1, out normalizedUrl, out signature);
			// The signature is URL-encoded because it is placed raw into the query string, and
			// base64 output can contain '+', '/' and '='.
			signature = oAuth.UrlEncode(sig);

			string url = uri + "?oauth_nonce=" + nonce + "&oauth_timestamp=" + timeStamp + "&oauth_consumer_key=" + ApiKey + "&oauth_signature_method=HMAC-SHA1&oauth_version=1.0&oauth_signature=" + signature + "&oauth_callback=" + callbackUrl;
			string response = await GetWebRequest(url);
			// The reply is parsed as key=value pairs split on '&'. An empty reply from a failed
			// request leaves both tokens empty, and RequestUrl then carries an empty token.
			string[] requestParam = response.Split('&');
			RequestToken = string.Empty;
			RequestSecret = string.Empty;
			for (int i = 0; i < requestParam.Length; i++)
			{
				string[] keys = requestParam[i].Split('=');
				switch (keys[0])
				{
					case "oauth_token":
						RequestToken = keys[1];
						break;
					case "oauth_token_secret":
						RequestSecret = keys[1];
						break;
				}
			}
			RequestUrl = string.Format("https://www.flickr.com/services/oauth/authorize?oauth_token={0}&perms=write", RequestToken);
			return;
		}

		/// <summary>
		/// Second leg: exchanges the request token, its secret and the verifier for the access
		/// token. It then pulls the full name, token, secret, NSID and username from the reply into
		/// OAuthInfo.
		/// </summary>
		public async Task OAuthAccess()
		{
			OAuthBase oAuth = new OAuthBase();
			var uri = "https://www.flickr.com/services/oauth/access_token";
			string nonce = oAuth.GenerateNonce();
			string timeStamp = oAuth.GenerateTimeStamp();
			string signature;
			string normalizedUrl;

			Uri requestUri = new Uri(uri);
			string sig = oAuth.GenerateSignature(requestUri, ApiKey, ApiSecret, RequestToken, RequestSecret, "GET", timeStamp, nonce, string.Empty, AccessVerifier, OAuthBase.SignatureTypes.HMACSHA1, out normalizedUrl, out signature);
			signature = oAuth.UrlEncode(sig);

			string url = uri + "?oauth_nonce=" + nonce + "&oauth_timestamp=" + timeStamp + "&oauth_verifier=" + AccessVerifier + "&oauth_consumer_key=" + ApiKey + "&oauth_signature_method=HMAC-SHA1&oauth_version=1.0&oauth_token=" + AccessToken + "&oauth_signature=" + signature;
			string response = await GetWebRequest(url);

			// Keys missing from the reply, as after a failed request, come back as empty strings.
			MineParam(response, "fullname=", "&", out OAuthInfo.Fullname);
			MineParam(response, "oauth_token=", "&", out OAuthInfo.Token);
			MineParam(response, "oauth_token_secret=", "&", out OAuthInfo.Secret);
			MineParam(response, "user_nsid=", "&", out OAuthInfo.Nsid);
			MineParam(response, "username=", "&", out OAuthInfo.Name);

			return;
		}

		/// <summary>
		/// Finds the first occurrence of key, takes the text up to the next '&amp;' or to the end,
		/// and URL-decodes it. For example, text "a=1&amp;oauth_token=x%2By&amp;b=2" with key
		/// "oauth_token=" yields "x+y"; a missing key yields an empty string.
		/// </summary>
		public static void MineParam(string text, string key, string separator, out string value)
		{
			value = string.Empty;

			int pos1 = text.IndexOf(key);
			if (pos1 >= 0)
			{
				int pos2 = pos1 + key.Length;
				int pos3 = text.IndexOf("&", pos2);
				if (pos3 > 0)
				{
					value = text.Substring(pos2, pos3 - pos2);
				}
				else
				{
					value = text.Substring(pos2);
				}
				value = HttpUtility.UrlDecode(value);
			}
			return;
		}

		/// <summary>
		/// Appends OAuth parameters, signed with the user's access token, to a URL that must
		/// already contain a query string, since the first added parameter is joined with '&amp;'.
		/// </summary>
		private string MakeAuthRequest(string requestUrl)
		{
			OAuthBase oAuth = new OAuthBase();
			string nonce = oAuth.GenerateNonce();
			string timeStamp = oAuth.GenerateTimeStamp();
			string signature;
			string normalizedUrl;

			Uri requestUri = new Uri(requestUrl);
			string sig = oAuth.GenerateSignature(requestUri, ApiKey, ApiSecret, OAuthInfo.Token, OAuthInfo.Secret, "GET", timeStamp, nonce, string.Empty, string.Empty, OAuthBase.SignatureTypes.HMACSHA1, out normalizedUrl, out signature);
			signature = oAuth.UrlEncode(sig);

			return requestUrl + "&oauth_nonce=" + nonce + "&oauth_timestamp=" + timeStamp + "&oauth_consumer_key=" + ApiKey + "&oauth_signature_method=HMAC-SHA1&oauth_version=1.0&oauth_token=" + OAuthInfo.Token + "&oauth_signature=" + signature;
		}
		//============================================================================

		private static string getXmlElement(XDocument doc, string xpath)
		{
			// Returns the text of the first element matching the XPath, or an empty string when
			// none matches.
			var elem = doc.XPathSelectElement(xpath);
			if (elem != null)
				return elem.Value;
			return "";
		}

		/// <summary>
		/// Maps a null element to an empty string.
		/// </summary>
		private static string getXmlElement(XElement elem)
		{
			if (elem == null)
				return "";
			else
				return elem.Value;
		}

		private static string getXmlAtr(XDocument doc, string xpath, string atr)
		{
			// Returns an empty string when either the element or the attribute is missing.
			var elem = doc.XPathSelectElement(xpath);
			if (elem != null)
			{
				var attr = elem.Attribute(atr);
				if (attr != null)
					return attr.Value;
			}
			return "";
		}

		private static string getXmlAtr(XElement elem, string atr)
		{
			// elem must not be null here, unlike in the other overloads; only a missing attribute
			// maps to an empty string.
			var attr = elem.Attribute(atr);
			if (attr == null)
				return "";
			else
				return attr.Value;
		}

	}
}
