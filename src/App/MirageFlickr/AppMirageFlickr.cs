/*
 * Drives one fetch-and-paint cycle: NextAsync writes search options under a lock, then runs
 * MineMotif on a pool task. MineMotif asks CoreFlickr for a photo, downloads it into a layer with
 * LoadMotif, rejects flat images through CheckValidImage and paints the result with ExeVp using a
 * weighted random painter. Finished results go into a fixed-size history that GetData reads,
 * newest last. Callers share the flags IsWorking, IsFinishPaint and IsCancel: they poll them, call
 * Cancel, and may wait with WaitForCancelWork. Settings round-trip through BinaryFormatter, and
 * LoadSetting also prepares the painter slots and asset cache through InitVpScore, which ExeVp
 * later draws on.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.BitmapDT;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.LayerEx;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Base;
using BRANENO.Lib.FlickrEx;
using BRANENO.App.Vp6Desktop;
using System.Windows.Forms;
using FlickrNet;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace BRANENO.App.MirageFlickr
{
  /// <summary>
  /// Persisted as a whole by BinaryFormatter, so every field type must stay serializable, and
  /// renaming or removing fields affects reading files saved by earlier runs.
  /// </summary>
  [Serializable]
  public class FlickrMirageSetting
  {
    public bool IsRegistered;
    public int TimesExe;

    public FlickrOAuthInfo OAuthInfo;
    public bool IsPersonalMode;
    public FlickrPublicSite PublicSite;
    public FlickrPersonalSite PersonalSite;
    public int IntervalFrame;
    public FlickrResolution Resolution;
    public int IntervalFull;

    public string KeyWord;
    public ContentTypeSearch ContentType;
    public SafetyLevel Safety;

    public bool IsBrowse;
    public bool IsUpload;
    public bool IsPostMirage;
    public bool IsFavorite;
    public List<string> ListMineAlbums;
    public string CollectionID;
    public string AlbumID;
    public string AlbumTitle;
    public string UploadAlbumTitle;

    public int AppearPainterTotal;
    /// <summary>
    /// Per-painter multiplier; SetupAppearPainter reads only the first 17 of the 32 entries and
    /// multiplies each by the built-in weight, so 0 disables a painter.
    /// </summary>
    public int[] AppearPainter;
    public int IndexPainter;
    public FlickrMineData DataMotif;
    public Bitmap BitmapMotif;
    public Bitmap BitmapPaint;

    public int WindowPosX;
    public int WindowPosY;
    public int WindowSizeX;
    public int WindowSizeY;
    public bool IsWindowMaximized;

    public string ShowedBranenoNews;

    /// <summary>
    /// Defaults enable every painter, so AppearPainterTotal ends at 32, one per entry.
    /// </summary>
    public FlickrMirageSetting()
    {
      IsRegistered = false;
      TimesExe = 0;

      IsPersonalMode = false;
      OAuthInfo = new FlickrOAuthInfo();
      PublicSite = FlickrPublicSite.All;
      PersonalSite = FlickrPersonalSite.All;
      IntervalFrame = 5;
      Resolution = FlickrResolution.P1024;
      IntervalFull = 15;

      KeyWord = "";
      ContentType = ContentTypeSearch.PhotosOnly;
      Safety = SafetyLevel.Safe;

      IsBrowse = true;
      IsUpload = true;
      IsPostMirage = false;
      IsFavorite = false;
      CollectionID = "";
      AlbumID = "";
      AlbumTitle = "";
      UploadAlbumTitle = "Mirage";

      IndexPainter = 0;
      AppearPainterTotal = 0;
      AppearPainter = new int[32];
      for (int i = 0; i < AppearPainter.Length; i++)
      {
        AppearPainter[i] = 1;
        AppearPainterTotal += AppearPainter[i];
      }
    }
  }

  /// <summary>
  /// One finished result; History and GetData pass these fields by reference, so callers share the
  /// layers rather than receiving copies.
  /// </summary>
  public class FlickrMirageData
  {
    public int IndexPainter;
    public FlickrMineData DataMotif;
    public CoreBitmapLayer LayerMotif;
    public CoreBitmapLayer LayerPaint;
  }

  public class AppMirageFlickr
  {
    public const int RegistDigit = 8;
    public const int RegistMagicA = 672;
    public const int RegistMagicB = 2;

    public const string ExeName = "MirageFlickr.exe";
    public const string ResName = "MirageFlickr.ResourceBraneno";
    public const string ApiKey = "YOUR_FLICKR_API_KEY";
    public const string ApiSecret = "YOUR_FLICKR_API_SECRET";

    public const string RegkeyIEVer = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
    public const string PrefixTag = "mirage";
    public const string MirageGroupID = "2866927@N22";

    public const int NumberOfRegular = 17;
    public const int NumberOfPainter = 17;
    /// <summary>
    /// Built-in relative weights for the 17 painters; with every painter enabled they sum to 88, so
    /// each of indices 13 to 15 is drawn with weight 10 out of 88.
    /// </summary>
    int[] AppearProbPainter = { 5, 5, 2, 5, 5, 8, 5, 2, 2, 2, 2, 5, 5, 10, 10, 10, 5 };

    public string PathAppData;
    public FlickrMirageSetting SettingMirage;
    public CoreFlickr Flickr;
    /// <summary>
    /// Shared with the worker task: IsWorking blocks a second run, IsFinishPaint reports that a new
    /// history entry exists, and IsCancel asks the run to stop.
    /// </summary>
    public bool IsWorking;
    public bool IsFinishPaint;
    public bool IsCancel;
    public FlickrMirageData NewData;

    /// <summary>
    /// Filled entries occupy 0 to NumberOfHistory-1, oldest first; every slot is pre-created in the
    /// constructor so its fields can be assigned directly.
    /// </summary>
    FlickrMirageData[] History;
    WebClient Client;
    int NumberOfHistoryMax;
    public int NumberOfHistory;
    int Count;

    public List<string> HistoryAuthor;

    public AppVp6Desktop AppVp;
    public CancellationTokenSource CancelToken;

    VpSettingSt Setting;
    RandomMD Random;
    /// <summary>
    /// Eight request values, all reset to 50 before each painting and handed to the painter through
    /// Setting.
    /// </summary>
    int[] Request;
    /// <summary>
    /// Effective weights, flag times built-in weight; AppearPainterTotal is their sum and drives
    /// the draw in ExeVp.
    /// </summary>
    int[] AppearPainter;
    int AppearPainterTotal;

    /// <summary>
    /// Builds all working objects up front; the history array is filled with empty entries and
    /// painter weights are computed from default settings before any file is loaded.
    /// </summary>
    public AppMirageFlickr(string apiKey, string apiSecret, int numHistoryMax = 5)
    {
      CoreFileDT.MakePath(out PathAppData, CoreFileDT.LocationType.AppDataRoot);

      NumberOfHistoryMax = numHistoryMax;
      SettingMirage = new FlickrMirageSetting();
      Flickr = new CoreFlickr(apiKey, apiSecret, GetFlickrNetCacheFile());
      NewData = new FlickrMirageData();
      History = new FlickrMirageData[NumberOfHistoryMax];
      Client = new WebClient();
      Random = new RandomMD();
      Setting = new VpSettingSt();
      Request = new int[8];
      AppearPainter = new int[32];
      HistoryAuthor = new List<string>();

      NumberOfHistory = 0;
      for(int i=0; i<NumberOfHistoryMax; i++)
      {
        History[i] = new FlickrMirageData();
      }

      SetupAppearPainter(true);

      AppVp = new AppVp6Desktop();
    }

    /// <summary>
    /// Cuts the per-user app data path at the assembly-name folder and appends
    /// FlickrNet\responseCache.dat, so a path ending in \Company\AssemblyName\Version becomes
    /// \Company\FlickrNet\responseCache.dat.
    /// </summary>
    string GetFlickrNetCacheFile()
    {
      try
      {
        string path = Application.LocalUserAppDataPath;
        System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
        string appName = string.Format(@"\{0}", asm.GetName().Name);
        int pos = path.IndexOf(appName, 0, StringComparison.OrdinalIgnoreCase);
        // The folder must be found past the start of the path; if it is not found, or the cache
        // file does not exist, null is returned and CoreFlickr receives null.
        if (pos > 0)
        {
          path = path.Substring(0, pos);
          path += @"\FlickrNet\responseCache.dat";
          if (File.Exists(path))
          {
            return path;
          }
        }
      }
      catch(Exception e)
      {
        Console.WriteLine(string.Format("GetFlickrNetCacheFile/AppMirageFlickr exception:{0}", e.Message));
      }
      return null;
    }

    /// <summary>
    /// Copies the live CoreFlickr state into SettingMirage first, so the file reflects current
    /// search options rather than those last loaded; any failure is only logged.
    /// </summary>
    public void SaveSetting(string path)
    {
      try
      {
        BinaryFormatter bf = new BinaryFormatter();
        FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);

        SettingMirage.IsPersonalMode = Flickr.IsPersonalMode;
        SettingMirage.OAuthInfo = Flickr.OAuthInfo;
        SettingMirage.PublicSite = Flickr.PublicSite;
        SettingMirage.PersonalSite = Flickr.PersonalSite;
        SettingMirage.Resolution = Flickr.Resolution;
        SettingMirage.KeyWord = Flickr.OptionSearch.Text;
        SettingMirage.ContentType = Flickr.OptionSearch.ContentType;
        SettingMirage.Safety = Flickr.OptionSearch.SafeSearch;
        SettingMirage.ListMineAlbums = Flickr.ListMineAlbums;

        bf.Serialize(fs, SettingMirage);
        fs.Close();
      }
      catch(Exception e)
      {
        Console.WriteLine(string.Format("SaveSettingMirage/AppMirageFlickr exception:{0}", e.Message));
      }
    }

    public void LoadSetting(string path)
    {
      // Runs before the file is read, so slot setup happens even when the file is missing or
      // unreadable.
      InitVpScore();

      try
      {
        BinaryFormatter bf = new BinaryFormatter();
        object obj;
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
          obj = bf.Deserialize(fs);
          fs.Close();
        }
        // A successful read replaces SettingMirage wholesale; on failure the current object stays
        // in use, which is the defaults on a first load.
        if (obj != null)
        {
          SettingMirage = (FlickrMirageSetting)obj;
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(string.Format("LoadSettingMirage/AppMirageFlickr exception:{0}", e.Message));
      }

      try
      {
        // Stored credentials are reapplied and SetupOAuth called only when the setting holds them.
        if(SettingMirage.OAuthInfo != null)
        {
          Flickr.OAuthInfo = SettingMirage.OAuthInfo;
          Flickr.SetupOAuth();
        }

        Flickr.IsPersonalMode = SettingMirage.IsPersonalMode;
        Flickr.PublicSite = SettingMirage.PublicSite;
        Flickr.PersonalSite = SettingMirage.PersonalSite;
        Flickr.Resolution = SettingMirage.Resolution;

        Flickr.OptionSearch.ContentType = SettingMirage.ContentType;
        Flickr.OptionSearch.SafeSearch = SettingMirage.Safety;

        // A null album list, as the defaults have, leaves CoreFlickr's current list in place.
        if (SettingMirage.ListMineAlbums != null)
        {
          Flickr.ListMineAlbums = SettingMirage.ListMineAlbums;
        }

        // No fallback here: the weights come straight from the loaded flags.
        SetupAppearPainter(false);
      }
      catch (Exception e)
      {
        Console.WriteLine(string.Format("LoadSettingMirage/AppMirageFlickr exception part2:{0}", e.Message));
      }
    }

    /// <summary>
    /// Slots are installed only when the Slot1 folder is missing. Then 17 racks map one-to-one onto
    /// slots 0 to 16, slots 16 to 31 are marked Score, and each rack's slot gets an override entry
    /// named after its painter; slot 16 falls in both ranges.
    /// </summary>
    void InitVpScore()
    {
      if (!Directory.Exists(string.Format("{0}\\Slot{1}", PathAppData, 1)))
      {
        AppVp.InstallSlot();
      }

      AppVp.LoadSetting(AppVp.PathAppData + "\\setting.dat");

      AppVp.SettingApp.NumberOfRack = 17;
      for (int i = 16; i < 32; i++)
      {
        AppVp.SettingApp.SlotStatus[i] = AppVp6Desktop.SLOT_STATUS.Score;
      }
      AppVp.SetupVpCache("MirageFlickr.Assets");
      for (int r = 0; r < AppVp.SettingApp.NumberOfRack; r++)
      {
        AppVp.SettingApp.RackIndexSlot[r] = r;
        int slot = AppVp.SettingApp.RackIndexSlot[r];
        int painter = AppVp.SettingApp.SlotIndexPainter[slot];
        AppVp.Manager.InitOverride(
          slot,
          painter,
          AppVp.Vp.GetPainterName(painter),
          AppVp.Vp.GetPainterDescription(painter),
          true);
      }

      AppVp.SetupOverrideVpCache();
    }

    /// <summary>
    /// Search options are written under the lock, then MineMotif runs on a pool task outside it; a
    /// null keyword or null tags are assigned as null and replace the previous values.
    /// </summary>
    public Task NextAsync(string keyword=null, string tags = null)
    {
      lock (this)
      {
        try
        {
          Flickr.OptionSearch.Text = keyword;
          Flickr.OptionSearch.Tags = tags;

          switch (Count & 1)
          {
            case 0:
              Flickr.OptionSearch.SortOrder = PhotoSearchSortOrder.DatePostedDescending;
              break;
            case 1:
              Flickr.OptionSearch.SortOrder = PhotoSearchSortOrder.DatePostedAscending;
              break;
            default:
              Flickr.OptionSearch.SortOrder = PhotoSearchSortOrder.DatePostedDescending;
              break;
          }
          Count++;
          Flickr.OptionSearch.SortOrder = PhotoSearchSortOrder.DatePostedDescending;

          // Personal mode searches only the signed-in user's photos ("me") with no license list
          // and PrivacyFilter.None; public mode clears the user, limits results to the two
          // attribution Creative Commons licenses, and sets the Commons flag only for
          // FlickrPublicSite.Commons.
          if (Flickr.IsPersonalMode)
          {
            Flickr.OptionSearch.UserId = "me";
            Flickr.OptionSearch.IsCommons = false;
            Flickr.OptionSearch.Licenses.Clear();
            Flickr.OptionSearch.PrivacyFilter = PrivacyFilter.None;
          }
          else
          {
            Flickr.OptionSearch.UserId = null;
            Flickr.OptionSearch.IsCommons = (Flickr.PublicSite == FlickrPublicSite.Commons);
            Flickr.OptionSearch.Licenses.Clear();
            Flickr.OptionSearch.Licenses.Add(LicenseType.AttributionCC);
            Flickr.OptionSearch.Licenses.Add(LicenseType.AttributionShareAlikeCC);
          }
        }
        catch(Exception e)
        {
          Console.WriteLine(string.Format("NextAsync/AppMirageFlickr:{0}", e.Message));
        }
      }

      // The task completes when MineMotif returns, including when it returns early because work is
      // already running; callers check IsFinishPaint for an actual result.
      return Task.Run(() => { MineMotif(); return; } );
    }

    /// <summary>
    /// Returns at once if this instance or CoreFlickr is already mining. IsCancel is checked after
    /// mining and again after painting, so a cancelled run leaves IsFinishPaint false and adds
    /// nothing to History.
    /// </summary>
    void MineMotif()
    {
      try
      {
        // Two tasks started together must not both pass the check, so it is made with the set
        // under the lock.
        lock (this)
        {
          if (IsWorking)
          {
            return;
          }
          if (Flickr.IsMineWorking)
          {
            return;
          }

          IsWorking = true;
        }
        IsFinishPaint = false;
        IsCancel = false;

        // Album mining needs at least one listed album; personal mode with an empty list uses
        // public mining instead.
        if (Flickr.IsPersonalMode && (Flickr.ListMineAlbums.Count > 0))
        {
          Flickr.MineAlbum();
        }
        else
        {
          Flickr.MinePublic(HistoryAuthor);
        }

        if (IsCancel)
        {
          IsWorking = false;
          IsFinishPaint = false;
          return;
        }

        if (Flickr.IsValid)
        {
          // Fresh objects are created on every run because History holds references to the objects
          // from earlier runs.
          NewData.DataMotif = new FlickrMineData();
          NewData.LayerMotif = new CoreBitmapLayer(10);
          NewData.LayerPaint = new CoreBitmapLayer(10);

          Flickr.CopyMineData(NewData.DataMotif);

          if (LoadMotif())
          {
            NewData.IndexPainter = ExeVp();
            if (IsCancel)
            {
              IsWorking = false;
              IsFinishPaint = false;
              return;
            }

            // Updated under the lock GetData reads with, so it never returns a half-shifted entry.
            lock (this)
            {
              // When History is full, the oldest entry at 0 is dropped by shifting each later entry
              // down one place; with capacity 5, entries 1 to 4 move to 0 to 3 and the new result
              // lands at 4.
              if (NumberOfHistory >= NumberOfHistoryMax)
              {
                History[0].IndexPainter = 0;
                History[0].DataMotif = null;
                History[0].LayerMotif = null;
                History[0].LayerPaint = null;
                for (int i = 0; i < (NumberOfHistory - 1); i++)
                {
                  History[i].IndexPainter = History[i + 1].IndexPainter;
                  History[i].DataMotif = History[i + 1].DataMotif;
                  History[i].LayerMotif = History[i + 1].LayerMotif;
                  History[i].LayerPaint = History[i + 1].LayerPaint;
                }
              }
              else
              {
                NumberOfHistory++;
              }

              History[NumberOfHistory - 1].IndexPainter = NewData.IndexPainter;
              History[NumberOfHistory - 1].DataMotif = NewData.DataMotif;
              History[NumberOfHistory - 1].LayerMotif = NewData.LayerMotif;
              History[NumberOfHistory - 1].LayerPaint = NewData.LayerPaint;
            }

            // Set only on full success; IsWorking is cleared after the catch, so it also resets
            // after an exception.
            IsFinishPaint = true;
          }
        }
      }
      catch(Exception e)
      {
        Console.WriteLine(string.Format("MineMotif/AppMirageFlickr:{0}", e.Message));
      }
      IsWorking = false;
    }

    /// <summary>
    /// An index of -1 means the newest entry. References, not layers, are copied under the lock; an
    /// out-of-range index or an empty history returns false and leaves data untouched.
    /// </summary>
    public bool GetData(FlickrMirageData data, int index=-1)
    {
      try
      {
        if(index < 0)
        {
          index = NumberOfHistory - 1;
        }

        if((index>=0) && (index < NumberOfHistory))
        {
          lock (this)
          {
            data.IndexPainter = History[index].IndexPainter;
            data.DataMotif = History[index].DataMotif;
            data.LayerMotif = History[index].LayerMotif;
            data.LayerPaint = History[index].LayerPaint;
          }
          return true;
        }
      }
      catch(Exception e)
      {
        Console.WriteLine(string.Format("GetData/AppMirageFlickr:{0}", e.Message));
      }
      return false;
    }

    public void Randomize()
    {
      // Seeds from the low 32 bits of the current time; or-ing in 1 keeps the seed odd, so it is
      // never zero.
      Random.Randomize((uint)((DateTime.Now.ToBinary() & 0xFFFFFFFFL) | 1L));
    }

    /// <summary>
    /// Polls IsWorking once a second for up to count seconds and returns either way, so callers
    /// cannot tell a stop from a timeout.
    /// </summary>
    public void WaitForCancelWork(int count=10)
    {
      for(int i=0; i<count; i++)
      {
        if (IsWorking == false)
        {
          break;
        }
        Thread.Sleep(1000);
        Console.WriteLine("wait for stop");
      }
    }

    /// <summary>
    /// Downloads ImageUrl synchronously with the shared WebClient and decodes it, refusing images
    /// under 100 pixels in either dimension. Accepted images are copied into a 3-channel layer and
    /// must pass CheckValidImage; a missing URL or any exception gives false.
    /// </summary>
    bool LoadMotif()
    {
      try
      {
        bool done = false;
        if (NewData.DataMotif != null && NewData.DataMotif.ImageUrl!=null && NewData.DataMotif.ImageUrl.Length > 0)
        {
          Bitmap bmp;
          using (Stream st = Client.OpenRead(NewData.DataMotif.ImageUrl))
          {
            bmp = new Bitmap(st);
            st.Close();
          }

          if (bmp.Width >= 100 && bmp.Height >= 100) 
          {
            NewData.LayerMotif.Setup(bmp.Width, bmp.Height, 3, false);

            CoreBitmapLayerDT.Input(NewData.LayerMotif, bmp, null, 0, 0, null, true);

            done = CheckValidImage(NewData.LayerMotif);
          }
          bmp.Dispose();
          bmp = null;
        }
        return done;
      }
      catch(Exception e)
      {
        Console.WriteLine(string.Format("exception LoadMotif/AppMirageFlickr:{0}", e.Message));
      }
      return false;
    }

    /// <summary>
    /// Accepts an image unless two horizontal lines are each one flat colour; the lines sit at 1/8
    /// and 7/8 of the height and span the middle three quarters of the width. For width 800 the
    /// span is x 100 to 699, with each pixel compared to the pixel at 100. Bytes 0, 1 and 2 are
    /// read as B, G and R.
    /// </summary>
    unsafe bool CheckValidImage(CoreBitmapLayer layer)
    {
      try
      {
        int i;
        int x1, x2;
        int y1, y2;
        int cr, cg, cb;
        byte* p;

        fixed (byte* pData = &layer.Bitmap[0])
        {
          x1 = (layer.SizeX / 8);
          x2 = (layer.SizeX * 7) / 8;
          y1 = (layer.SizeY / 8);
          p = pData + layer.GetIndex(x1, y1, 0);
          cr = *(p + 2);
          cg = *(p + 1);
          cb = *(p);
          // SizeP is the byte step from one pixel to the next along a row.
          p += layer.SizeP;

          for (i = x1 + 1; i < x2; i++)
          {
            if ((p[2] != cr) || (p[1] != cg) || (p[0] != cb))
            {
              return true;
            }
            p += layer.SizeP;
          }

          // Reached only when the top line was a single colour.
          y2 = layer.SizeY * 7 / 8;
          p = pData + layer.GetIndex(x1, y2, 0);
          cr = *(p + 2);
          cg = *(p + 1);
          cb = *(p);
          p += layer.SizeP;

          for (i = x1 + 1; i < x2; i++)
          {
            if ((p[2] != cr) || (p[1] != cg) || (p[0] != cb))
            {
              return true;
            }
            p += layer.SizeP;
          }
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(string.Format("exception CheckValidImage/AppMirageFlickr:{0}", e.Message));
      }
      return false;
    }

    /// <summary>
    /// Returns the chosen painter index, or -1 either when no painter is enabled, in which case the
    /// paint layer is a plain copy of the motif, or when an exception occurs.
    /// </summary>
    int ExeVp()
    {
      try
      {
        CoreRect[] focusRect = new CoreRect[8];
        for (int i = 0; i < 8; i++)
        {
          Request[i] = 50;
        }

        int index;
        // Weighted draw: the running total of positive weights is compared with the random value,
        // and the first index whose total reaches it wins. With weights 5, 5, 2 and a draw of 7,
        // index 0 gives 5 and index 1 gives 10, so index 1 is chosen.
        if (AppearPainterTotal > 0)
        {
          int appear = Random.RandomInt(AppearPainterTotal);
          int total = 0;
          for (index = 0; index < NumberOfPainter; index++)
          {
            if (AppearPainter[index] > 0)
            {
              total += AppearPainter[index];
              if (total >= appear)
              {
                break;
              }
            }
          }
        }
        else
        {
          NewData.LayerPaint.Setup(NewData.LayerMotif);
          return -1;
        }
        // If the loop ends without a match, index is left at NumberOfPainter; this clamps it to
        // the last painter.
        CoreMath.MaxLimit(ref index, NumberOfPainter - 1);

        CoreBitmapLayer dstLayer = NewData.LayerPaint;
        dstLayer.Setup(NewData.LayerMotif);

        string chapter = AppVp.Vp.GetPainterName(index);
        AppVp.Vp.SetOverride(null);
        // Non-regular slots paint from their override chapter, named "Slot" plus the one-based
        // slot number plus "_OR", so index 3 loads Slot4_OR.vps.
        if(AppVp.SettingApp.SlotStatus[index] != AppVp6Desktop.SLOT_STATUS.Regular)
        {
          chapter = AppVp.GetSlotName(index);
          chapter = string.Format("Slot{0}", index + 1);
          chapter += "_OR";
          AppVp.Vp.SetOverride(chapter);
          AppVp.Vp.OR_TestViewMode = VpBase.OR_TestView.Non;
        }

        // Load failures only show a message box; painting still proceeds.
        if (!AppVp.File.FileData.LoadCache(string.Format("{0}.vps", chapter)))
        {
          MessageBox.Show(string.Format("LoadCache error:{0}", string.Format("{0}.vps", chapter)));
        }
        if (!AppVp.Manager.LoadSourceCore(AppVp.File.FileData))
        {
          MessageBox.Show(string.Format("LoadSourceCore error"));
        }

        // A new token is created for each painting, and Cancel signals this one.
        CancelToken = new CancellationTokenSource();
        Setting.FileData = AppVp.File.FileData;
        Setting.Canvas = dstLayer;
        Setting.SizeCanvasX = dstLayer.SizeX;
        Setting.SizeCanvasY = dstLayer.SizeY;
        // Channel indices 2, 1 and 0 match the B, G, R byte order that CheckValidImage reads.
        Setting.IndexLayerR = 2;
        Setting.IndexLayerG = 1;
        Setting.IndexLayerB = 0;
        Setting.SizeAbstract = 400;
        Setting.Triming = 0;
        Setting.IndexMaterial = 0;
        Setting.Request = Request;
        Setting.NumberOfFocusRect = 0;
        Setting.FocusRect = focusRect;
        Setting.RequireMakeAbstract = true;
        Setting.ProcOnDevelop = AppVp.Manager;
        Setting.CancelToken = CancelToken.Token;
        AppVp.Vp.Entry(Setting);

        return index;
      }
      catch(Exception e)
      {
        Console.WriteLine(string.Format("exception ExeVp/AppMirageFlickr:{0}", e.Message));
      }
      return -1;
    }

    /// <summary>
    /// Each of the first 17 painters gets a weight of its flag times its built-in weight; with the
    /// default flags of 1 the total is 88. When isRequireSelect is set and the total is not
    /// positive, every painter's flag is set back to 1 and the weights recomputed.
    /// </summary>
    public void SetupAppearPainter(bool isRequireSelect)
    {
      try
      {
        AppearPainterTotal = 0;
        for (int i = 0; i < NumberOfPainter; i++)
        {
          AppearPainter[i] = SettingMirage.AppearPainter[i] * AppearProbPainter[i];
          AppearPainterTotal += AppearPainter[i];
        }
        if (isRequireSelect && (AppearPainterTotal <= 0))
        {
          for (int i = 0; i < NumberOfPainter; i++)
          {
            SettingMirage.AppearPainter[i] = 1;
            AppearPainter[i] = SettingMirage.AppearPainter[i] * AppearProbPainter[i];
            AppearPainterTotal += AppearPainter[i];
          }
        }
      }
      catch(Exception e)
      {
        Console.WriteLine(string.Format("exception SetupAppearPainter/AppMirageFlickr:{0}", e.Message));
      }
    }

    /// <summary>
    /// Sets IsCancel only once and cancels the current painting token, both under the lock;
    /// MineMotif clears IsCancel at the start of the next run.
    /// </summary>
    public void Cancel()
    {
      lock(this)
      {
        if (IsCancel == false)
        {
          IsCancel = true;
          if (CancelToken != null)
          {
            CancelToken.Cancel();
          }
        }
      }
    }
  }
}
