/*
 * Edits the slideshow settings in a dialog. When the form is shown, the current state of the
 * shared Flickr core and the Mirage settings is copied into the controls; on OK the control values
 * are written back: public or personal mode, filters, intervals, resolution and painter flags.
 * Personal mode needs an OAuth sign-in, started from buttonOA, after which album and collection
 * metadata is enumerated asynchronously. UpdateControls is the hub that every event calls: when
 * the album or collection tab is visible and its metadata is ready, it starts a background loop
 * that downloads each thumbnail and hands it to the UI thread through Invoke, so the ImageList and
 * ListView grow in the same order, each item keeping its metadata index. The IsDownload…Ready
 * flags and an item-count check keep lists that already match the metadata from being reloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using System.Reflection;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using FlickrNet;
using BRANENO.App.MirageFlickr;
using BRANENO.Lib.ControlDT;
using BRANENO.Lib.FlickrEx;

namespace MirageFlickr
{
    /// <summary>
    /// FormSetting
    /// </summary>
    public class FormSetting : Form
    {
        /// <summary>
        /// Localized strings are read by key from here: NotReadyAlbum, PersonalText, OAuthNG,
        /// MessageRegistOk and the Url entries. They come from the named resource set in the
        /// assembly that contains FormMirageFlickr.
        /// </summary>
        ResourceManager LocRM = new ResourceManager(AppMirageFlickr.ResName, typeof(FormMirageFlickr).Assembly);
        /// <summary>
        /// Shared application object that owns SettingMirage, AppVp and NumberOfHistory. The dialog
        /// writes into it directly rather than into a copy.
        /// </summary>
        AppMirageFlickr Mirage;
        /// <summary>
        /// Alias for Mirage.Flickr, taken once in the constructor. Every mode, filter, OAuth and
        /// album field the dialog reads or writes lives on this object.
        /// </summary>
        CoreFlickr Flickr;
        /// <summary>
        /// Both thumbnail loops use this one client on a thread-pool thread to open each thumbnail
        /// URL as a stream.
        /// </summary>
        WebClient Client = new WebClient();
        /// <summary>
        /// Set when a thumbnail loop starts and cleared when it ends. A loop that begins while it
        /// is set returns at once and adds nothing to its list.
        /// </summary>
        bool IsWorking = false;
        /// <summary>
        /// The last thumbnail loop asked for. Each new loop is chained after it, so the loops, which
        /// share Client, run one after another and none is skipped.
        /// </summary>
        Task TaskThumb = Task.CompletedTask;
        /// <summary>
        /// Up and down arrow images for buttonVpList. They are loaded from embedded resources in
        /// FormSetting_Shown and swapped whenever the painter list opens or closes.
        /// </summary>
        Image ImageButtonU;
        Image ImageButtonD;
        Image ImageVP;
        int TabSelected = 0;
        /// <summary>
        /// Set to true at the end of every album download pass, even when some thumbnails failed.
        /// UpdateControls combines it with an item-count comparison to decide whether to download
        /// again.
        /// </summary>
        bool IsDownloadAlbumReady = false;
        bool IsDownloadCollectionReady = false;
        /// <summary>
        /// Personal-mode flag as it was when the dialog opened. buttonOK_Click compares against it
        /// to reset the history count only when the mode really changes.
        /// </summary>
        bool IsPersonalModeBak;

        // デリゲート
        private delegate void UpdateListViewAlbumDelegate(int total, int index, Image thumbnail, string title, bool isSelected);
        /// <summary>
        /// Signatures used with Control.Invoke so that the worker-thread loops can add an image and
        /// an item on the UI thread. Argument order is total, index, thumbnail, title, isSelected.
        /// </summary>
        private delegate void UpdateListViewCollectionDelegate(int total, int index, Image thumbnail, string title, bool isSelected);

        // ------------
        // Controls
        // ------------
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Item i of this checked list corresponds to Mirage.SettingMirage.AppearPainter[i]; both
        /// Shown and OK rely on that index match. It behaves as a drop-down toggled by buttonVpList
        /// and pictureVP.
        /// </summary>
        private System.Windows.Forms.CheckedListBox listBoxPainter;
        private System.Windows.Forms.ComboBox comboTime;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboSafe;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox comboContent;
        private System.Windows.Forms.Label label5;
        /// <summary>
        /// Each item keeps the index of its Flickr.ListCollection entry in Tag, since a failed
        /// thumbnail leaves no item. buttonOK_Click turns selected items into collection indices.
        /// </summary>
        private System.Windows.Forms.ListView listViewCollection;
        private System.Windows.Forms.Button buttonOA;
        private System.Windows.Forms.Label labelCollection;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.ImageList imageListCollection;
        private System.Windows.Forms.ToolTip toolTipSetting;
        private System.Windows.Forms.ComboBox comboReso;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.CheckBox checkCommons;
        private System.Windows.Forms.Button buttonVpList;
        /// <summary>
        /// Inside personal mode, index 0 means all of the user's photos with the P filters, 1 means
        /// chosen albums and 2 means chosen collections. UpdateControls and buttonOK_Click both
        /// switch on this index.
        /// </summary>
        private System.Windows.Forms.TabControl tabSite;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.Button buttonHelp;
        private System.Windows.Forms.LinkLabel linkLabelCommons;
        /// <summary>
        /// Index 0 is public mode and index 1 is personal mode. A change fires
        /// tabMode_SelectedIndexChanged, which can open the registration dialog.
        /// </summary>
        private System.Windows.Forms.TabControl tabMode;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.TabPage tabPage5;
        /// <summary>
        /// Each item keeps the index of its Flickr.AlbumInfo entry in Tag. buttonOK_Click maps
        /// selected items to AlbumInfo[].PhotosetId.
        /// </summary>
        private System.Windows.Forms.ListView listViewAlbum;
        private System.Windows.Forms.ImageList imageListAlbum;
        private System.Windows.Forms.Label labelAlbum;
        private System.Windows.Forms.ComboBox comboFull;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label labelAuth;
        private System.Windows.Forms.Label label9;
        /// <summary>
        /// Personal-mode copies of the safety and content combos with the same item order. Both
        /// modes write into the single Flickr.OptionSearch.
        /// </summary>
        private System.Windows.Forms.ComboBox comboSafeP;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox comboContentP;
        private System.Windows.Forms.PictureBox pictureVP;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label labelCC;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label10;

        // ------------
        // Event
        // ------------

        /// <summary>
        /// Constructor
        /// </summary>
        public FormSetting(AppMirageFlickr mirage)
        {
            // Must run first, because every later member reads the designer-created controls.
            InitializeComponent();

            Mirage = mirage;
            // Mirage.Flickr is read only here, so it must already be set when the dialog is
            // constructed.
            Flickr = Mirage.Flickr;
        }

        /// <summary>
        /// FormShown
        /// </summary>
        private async void FormSetting_Shown(object sender, EventArgs e)
        {
            // Authorization Check
            bool isAuth = (Flickr.OAuthInfo != null) && (Flickr.OAuthInfo.Nsid.Length > 0);

            // Select Image
            Assembly Myassembly = Assembly.GetExecutingAssembly(); 
            // Manifest resource names are the default namespace plus the folder path, e.g.
            // MirageFlickr.Assets.Up.png. A wrong name makes GetManifestResourceStream return
            // null, and Image.FromStream then throws.
            ImageButtonU = Image.FromStream( Myassembly.GetManifestResourceStream("MirageFlickr.Assets.Up.png") );
            ImageButtonD = Image.FromStream( Myassembly.GetManifestResourceStream("MirageFlickr.Assets.Down.png") );
            ImageVP = Image.FromStream( Myassembly.GetManifestResourceStream("MirageFlickr.Assets.VP_Bunner.png") );
 
            // Set Image
            buttonVpList.Image = ImageButtonD;
            pictureVP.Image = ImageVP;

            // 現在の設定値をコントロールに反映する
            IsPersonalModeBak = Flickr.IsPersonalMode;
            // Assigning index 1 raises tabMode_SelectedIndexChanged. In an unregistered install
            // that opens FormRegist during Shown, and a failed registration puts the tab back to
            // 0.
            if (true == Flickr.IsPersonalMode)
            {
                tabMode.SelectedIndex = 1;
            }
            else
            {
                tabMode.SelectedIndex = 0;
            }

            // Commons
            if (Flickr.PublicSite == FlickrPublicSite.Commons)
            {
                // The checkbox is only ever set here, never cleared. Any other PublicSite value
                // leaves it at its designer state.
                checkCommons.Checked = true;
            }

            // Personal Site
            switch (Flickr.PersonalSite)
            {
                case FlickrPersonalSite.Album      : tabSite.SelectedIndex = 1; break;
                case FlickrPersonalSite.Collection : tabSite.SelectedIndex = 2; break;
                default                            : tabSite.SelectedIndex = 0; break;
            }

            // Time Frame
            switch (Mirage.SettingMirage.IntervalFrame)
            {
                // Stored interval values map to combo positions, and buttonOK_Click holds the
                // inverse table. For example, IntervalFrame 30 selects index 3, and OK turns index
                // 3 back into 30. Any unlisted value falls to index 0, i.e. 5.
                case 5  : comboTime.SelectedIndex = 0; break;
                case 10 : comboTime.SelectedIndex = 1; break;
                case 15 : comboTime.SelectedIndex = 2; break;
                case 30 : comboTime.SelectedIndex = 3; break;
                case 60 : comboTime.SelectedIndex = 4; break;
                default : comboTime.SelectedIndex = 0; break;
            }

            // Time Full
            switch (Mirage.SettingMirage.IntervalFull)
            {
                case  5 : comboFull.SelectedIndex = 0; break;
                case 10 : comboFull.SelectedIndex = 1; break;
                case 15 : comboFull.SelectedIndex = 2; break;
                case 30 : comboFull.SelectedIndex = 3; break;
                case 60 : comboFull.SelectedIndex = 4; break;
                // 0 is a valid full-screen interval and sits at the last position, index 5.
                // buttonOK_Click maps index 5 back to 0, so both tables must stay in the same
                // order.
                case  0 : comboFull.SelectedIndex = 5; break;
                default : comboFull.SelectedIndex = 0; break;
            }

            // Resolution
            comboReso.SelectedIndex = Math.Max(0, (int)Flickr.Resolution);

            // Safe & Content
            comboSafe.SelectedIndex    = Math.Max(0, (int)Flickr.OptionSearch.SafeSearch - 1);
            // The same shift applies to ContentTypeSearch, where None = 0 and PhotosOnly = 1. For
            // example, All (7) gives index 6, the last item, which OK maps back to All.
            comboContent.SelectedIndex = Math.Max(0, (int)Flickr.OptionSearch.ContentType - 1);
            // Personal combos start from the same values as the public ones because both modes
            // share one OptionSearch.
            comboSafeP.SelectedIndex    = comboSafe.SelectedIndex;
            comboContentP.SelectedIndex = comboContent.SelectedIndex;

            // Painter
            listBoxPainter.Items.Clear();
            // Adds 17 painter names and checks each entry whose AppearPainter flag is nonzero. The
            // list position equals the flag index that buttonOK_Click writes back.
            for (int i = 0; i < AppMirageFlickr.NumberOfPainter; i++)
            {
                listBoxPainter.Items.Add(Mirage.AppVp.Vp.GetPainterName(i), (Mirage.SettingMirage.AppearPainter[i] != 0) );
            }

            // Album & Collection ImageSize-W = 48,48
            imageListAlbum.ImageSize = new Size(48, 48);
            listViewAlbum.LargeImageList = imageListAlbum;
            listViewAlbum.SmallImageList = imageListAlbum;
            listViewAlbum.Clear();

            imageListCollection.ImageSize = new Size(48, 48);
            listViewCollection.LargeImageList = imageListCollection;
            listViewCollection.SmallImageList = imageListCollection;
            listViewCollection.Clear();

            // The first refresh happens before any network wait, so mode-dependent controls are
            // correct even when enumeration is slow or skipped.
            UpdateControls();
            if (true == isAuth)
            {
                // Enumeration only runs when signed in and not already done. Each await resumes on
                // the UI thread and is followed by UpdateControls, so a visible album or
                // collection tab starts its thumbnail download as soon as its metadata arrives.
                if (false == Flickr.IsAlbumInfoReady)
                {
                    // Album enumeratio
                    await Flickr.EnumAlbumAsync();
                    UpdateControls();
                }

                if (false == Flickr.IsCollectionInfoReady)
                {
                    // Collection enumeration
                    await Flickr.EnumCollectionAsync();
                    UpdateControls();
                }
            }
        }

        /// <summary>
        /// Update Controlls
        /// </summary>
        private void UpdateControls()
        {
            // Authorization Check
            bool isAuth = (Flickr.OAuthInfo != null) && (Flickr.OAuthInfo.Nsid.Length > 0);

            // Only personal mode with a valid Nsid does real work here; public mode merely hides
            // the sign-in button.
            if (tabMode.SelectedIndex > 0)
            {
                // Personal Mode
                if (true == isAuth)
                {
                    // Auth
                    buttonOA.Visible    = false;
                    labelAuth.Visible   = false;
                    TabSelected = tabSite.SelectedIndex;
                    switch (tabSite.SelectedIndex)
                    {
                        case 1: // Album
                            // The download is started but not awaited. UpdateControls returns
                            // immediately while the list fills through Invoke calls.
                            if (true == Flickr.IsAlbumInfoReady)
                            {
                                // A reload happens when no pass has finished yet, or when the item
                                // count differs from AlbumInfo. For example, if one of 5
                                // thumbnails failed, the list holds 4 items and the next tab visit
                                // reloads all 5.
                                if ((true != IsDownloadAlbumReady) || (listViewAlbum.Items.Count != Flickr.AlbumInfo.Count))
                                {
                                    DownloadThumbAlbumAsync();
                                }
                            }
                            else
                            {
                                labelAlbum.Text = LocRM.GetString("NotReadyAlbum");
                            }
                            // The not-ready text stays visible only until album metadata exists.
                            // After that the list view shows through.
                            labelAlbum.Visible  = !Flickr.IsAlbumInfoReady;
                        break;

                        // Collections follow the same rules as albums, using
                        // IsCollectionInfoReady, IsDownloadCollectionReady and
                        // ListCollection.Count.
                        case 2: // Collection
                            // ダウンロードが終わっていなかったらダウンロードする
                            if (true == Flickr.IsCollectionInfoReady)
                            {
                                if ((true != IsDownloadCollectionReady) || (listViewCollection.Items.Count != Flickr.ListCollection.Count))
                                {
                                    DownloadThumbCollectionAsync();
                                }
                            }
                            else
                            {
                                labelCollection.Text = LocRM.GetString("NotReadyCollection");
                            }
                            labelCollection.Visible  = !Flickr.IsCollectionInfoReady;
                        break;
                    }
                }
                else
                {
                    // Not Auth
                    if (0 != tabSite.SelectedIndex)
                    {
                        // Viewがまだ摂られていない場合、TabPage2,3のタブインデックスが定まってないため
                        tabSite.SelectedIndex = 0;
                    }
                    // Without sign-in, the tab is forced back to page 0 and labelAuth is stretched
                    // over that page's whole client area to cover the filter combos. Resetting the
                    // tab index raises tabSite_SelectedIndexChanged, which re-enters this method
                    // with index 0.
                    labelAuth.Text      = LocRM.GetString("PersonalText");
                    labelAuth.Bounds    = tabPage1.ClientRectangle;
                    labelAuth.Visible   = true;
                    buttonOA.Visible    = true;
                }
            }
            else 
            {
                // Public Mode
                buttonOA.Visible    = false;
            }
        }

        /// <summary>
        /// [OK]ボタン
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Authorization Check
            bool isAuth = (Flickr.OAuthInfo != null) && (Flickr.OAuthInfo.Nsid.Length > 0);

            // Personal mode without a sign-in is refused: a message is shown and the dialog stays
            // open with nothing written.
            if ((tabMode.SelectedIndex > 0) && (false == isAuth))
            {
                MessageBox.Show(this, LocRM.GetString("PersonalText"));
                return;
            }

            // Flickrの編集Mode
            Flickr.IsPersonalMode = isAuth && (1 == tabMode.SelectedIndex);
            // A mode switch sets NumberOfHistory to 0. Staying in the same mode keeps it.
            if (Flickr.IsPersonalMode != IsPersonalModeBak)
            {
                Mirage.NumberOfHistory = 0;
            }

            if (true == Flickr.IsPersonalMode)
            {
                // パーソナルモード
                Flickr.ListMineAlbums.Clear();
                // ListMineAlbums was just emptied and is refilled from the current selection. On
                // page 0 it stays empty and the P filter combos are applied instead.
                switch (tabSite.SelectedIndex)
                {
                    case 1  : // Album
                        Flickr.PersonalSite = FlickrPersonalSite.Album;
                        // Each selected item gives the AlbumInfo index it was built from.
                        for (int i = 0; i < listViewAlbum.SelectedIndices.Count; i++)
                        {
                            int selIndex = (int)listViewAlbum.Items[listViewAlbum.SelectedIndices[i]].Tag;
                            Flickr.ListMineAlbums.Add(Flickr.AlbumInfo[selIndex].PhotosetId);
                        }
                        // A null AlbumID means the albums to show come from ListMineAlbums rather
                        // than a single album.
                        Flickr.AlbumID = null;  // Albumから選択
                    break;

                    case 2  : // Collection
                        Flickr.PersonalSite = FlickrPersonalSite.Collection;

                        // Clear Selected
                        for(int i = 0; i < Flickr.ListCollection.Count; i++)
                        {
                            // Every collection is unmarked first, so only those picked now keep
                            // Selected. That flag is what the collection loop uses to preselect
                            // items the next time the list is built.
                            Flickr.ListCollection[i].Selected = false;
                        }

                        // Add Album
                        for (int i = 0; i < listViewCollection.SelectedIndices.Count; i++)
                        {
                            int selIndex = (int)listViewCollection.Items[listViewCollection.SelectedIndices[i]].Tag;
                            // Every album ID of each selected collection is added. Selected is set
                            // inside the inner loop, so a collection with no albums is never
                            // marked. For example, picking collections with 3 and 0 albums yields
                            // 3 IDs and one marked collection.
                            for (int j = 0; j < Flickr.ListCollection[selIndex].AlbumID.Count; j++)
                            {
                                Flickr.ListMineAlbums.Add(Flickr.ListCollection[selIndex].AlbumID[j]);
                                Flickr.ListCollection[selIndex].Selected = true;
                            }
                        }
                        Flickr.AlbumID = null;  // Collectionから選択
                    break;

                    default:
                        // Page 0 of personal mode covers all of the user's photos, filtered by the
                        // personal combos.
                        Flickr.PersonalSite = FlickrPersonalSite.All;

                        // Set Safe & Content
                        switch (comboSafeP.SelectedIndex)
                        {
                            // This is the inverse of the Shown mapping: index 0, 1, 2 becomes
                            // Safe, Moderate, Restricted, and anything else falls back to Safe.
                            case 0: Flickr.OptionSearch.SafeSearch = SafetyLevel.Safe; break;
                            case 1: Flickr.OptionSearch.SafeSearch = SafetyLevel.Moderate; break;
                            case 2: Flickr.OptionSearch.SafeSearch = SafetyLevel.Restricted; break;
                            default: Flickr.OptionSearch.SafeSearch = SafetyLevel.Safe; break;
                        }
                        switch (comboContentP.SelectedIndex)
                        {
                            // Index k becomes the ContentTypeSearch value k+1, from PhotosOnly to
                            // All; an out-of-range index falls back to All.
                            case 0: Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosOnly; break;
                            case 1: Flickr.OptionSearch.ContentType = ContentTypeSearch.ScreenshotsOnly; break;
                            case 2: Flickr.OptionSearch.ContentType = ContentTypeSearch.OtherOnly; break;
                            case 3: Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosAndScreenshots; break;
                            case 4: Flickr.OptionSearch.ContentType = ContentTypeSearch.ScreenshotsAndOthers; break;
                            case 5: Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosAndOthers; break;
                            case 6: Flickr.OptionSearch.ContentType = ContentTypeSearch.All; break;
                            default: Flickr.OptionSearch.ContentType = ContentTypeSearch.All; break;
                        }
                    break;
                }
            }
            else
            {
                // 通常モード
                if (true == checkCommons.Checked)
                {
                    // Public mode chooses only between commons-only and all public photos, then
                    // applies the public filter combos.
                    Flickr.PublicSite = FlickrPublicSite.Commons;
                }
                else
                {
                    Flickr.PublicSite = FlickrPublicSite.All;
                }

                // Set Safe & Content
                switch (comboSafe.SelectedIndex)
                {
                    case 0: Flickr.OptionSearch.SafeSearch = SafetyLevel.Safe; break;
                    case 1: Flickr.OptionSearch.SafeSearch = SafetyLevel.Moderate; break;
                    case 2: Flickr.OptionSearch.SafeSearch = SafetyLevel.Restricted; break;
                    default: Flickr.OptionSearch.SafeSearch = SafetyLevel.Safe; break;
                }
                switch (comboContent.SelectedIndex)
                {
                    case 0: Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosOnly; break;
                    case 1: Flickr.OptionSearch.ContentType = ContentTypeSearch.ScreenshotsOnly; break;
                    case 2: Flickr.OptionSearch.ContentType = ContentTypeSearch.OtherOnly; break;
                    case 3: Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosAndScreenshots; break;
                    case 4: Flickr.OptionSearch.ContentType = ContentTypeSearch.ScreenshotsAndOthers; break;
                    case 5: Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosAndOthers; break;
                    case 6: Flickr.OptionSearch.ContentType = ContentTypeSearch.All; break;
                    default: Flickr.OptionSearch.ContentType = ContentTypeSearch.All; break;
                }
            }

            // Frame Interval
            switch (comboTime.SelectedIndex)
            {
                // These are the inverse tables of those in FormSetting_Shown, and must be kept in
                // step with the combo item order from the resources.
                case 0: Mirage.SettingMirage.IntervalFrame = 5; break;
                case 1: Mirage.SettingMirage.IntervalFrame = 10; break;
                case 2: Mirage.SettingMirage.IntervalFrame = 15; break;
                case 3: Mirage.SettingMirage.IntervalFrame = 30; break;
                case 4: Mirage.SettingMirage.IntervalFrame = 60; break;
                default: Mirage.SettingMirage.IntervalFrame = 5; break;
            }

            // Full Interval
            switch (comboFull.SelectedIndex)
            {
                case 0: Mirage.SettingMirage.IntervalFull = 5; break;
                case 1: Mirage.SettingMirage.IntervalFull = 10; break;
                case 2: Mirage.SettingMirage.IntervalFull = 15; break;
                case 3: Mirage.SettingMirage.IntervalFull = 30; break;
                case 4: Mirage.SettingMirage.IntervalFull = 60; break;
                case 5: Mirage.SettingMirage.IntervalFull = 0; break;
                default: Mirage.SettingMirage.IntervalFull = 5; break;
            }

            // Resolution (Small & Medium)
            Flickr.Resolution = (FlickrResolution)(comboReso.SelectedIndex);

            // Painter
            for(int i=0; i<AppMirageFlickr.NumberOfPainter; i++)
            {
                // All 17 flags are cleared first, so an unchecked painter ends as 0. Then each
                // checked index is set to 1.
                Mirage.SettingMirage.AppearPainter[i] = 0;
            }
            for(int i=0; i<listBoxPainter.CheckedIndices.Count; i++)
            {
                int index = listBoxPainter.CheckedIndices[i];
                Mirage.SettingMirage.AppearPainter[index] = 1;
            }

            // Close
            Close();
        }

        /// <summary>
        /// [Cancel]button
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Nothing from the controls is written on Cancel. Changes already made directly on
            // Flickr, such as a completed sign-in, remain.
            Close();
        }

        /// <summary>
        /// [Personal Mode -> Apply]ボタン/// </summary>
        private async void buttonOA_Click(object sender, EventArgs e)
        {
            // OAuth set
            await Flickr.OAuthRequest();
            // The OAuth steps run in order, and each failure message carries its step number. Step
            // 1 fails when the request token step left RequestUrl empty; step 2 when
            // AccessVerifier is null after the browser dialog; step 3 when the verifier is empty;
            // step 4 when no access token came back.
            if (0 < Flickr.RequestUrl.Length )
            {
                FormOA formOA = new FormOA(Flickr);
                // The sign-in page opens in FormOA's web view as a modal dialog. Afterwards the
                // verifier is read back from Flickr.AccessVerifier.
                formOA.webViewOA.Navigate( Flickr.RequestUrl );
                formOA.ShowDialog(this);
                formOA.Dispose();
                if ( (null != Flickr) && (null != Flickr.AccessVerifier) )
                {
                    if (0 < Flickr.AccessVerifier.Length)
                    {
                        // OAuth Request
                        await Flickr.OAuthAccess();
                        // Once a token exists, SetupOAuth runs before UpdateControls, so the
                        // refresh already sees an authorized account. Enumeration then follows the
                        // same pattern as in FormSetting_Shown.
                        if (0 < Flickr.OAuthInfo.Token.Length)
                        {
                            // Account Setting
                            Flickr.SetupOAuth();

                            UpdateControls();
                            if (false == Flickr.IsAlbumInfoReady)
                            {
                                // Album enumeration
                                await Flickr.EnumAlbumAsync();
                                UpdateControls();
                            }
                            if (false == Flickr.IsCollectionInfoReady)
                            {
                                // Collection enumeration
                                await Flickr.EnumCollectionAsync();
                                UpdateControls();
                            }
                        }
                        else
                        {
                            // バリデータなし
                            MessageBox.Show(this, LocRM.GetString("OAuthNG") + "(process 4)");
                        }
                    }
                    else
                    {
                        // バリデータなし
                        MessageBox.Show(this, LocRM.GetString("OAuthNG") + "(process 3)");
                    }
                }
                else
                {
                    // Webブラウザが起動できず、ユーザーが認証していない。バリデータなし
                    MessageBox.Show(this, LocRM.GetString("OAuthNG") + "(process 2)");
                }
            }
            else
            {
                // リクエストTokenがとれなかった。
                MessageBox.Show(this, LocRM.GetString("OAuthNG") + "(process 1)");
            }

            return;
        }

        /// <summary>
        /// Download Album thumbnail
        /// </summary>
        private Task DownloadThumbAlbumAsync()
        {
            // The list is cleared and the wait cursor set on the UI thread before the loop moves
            // to the thread pool. The hand cursor is restored by the update method when it
            // receives the last item.
            listViewAlbum.Clear();
            listViewAlbum.Cursor = Cursors.WaitCursor;
            return TaskThumb = TaskThumb.ContinueWith(t => DownloadThumbAlbum(), TaskScheduler.Default);
        }
        private void DownloadThumbAlbum()
        {
            // Returns immediately when another thumbnail loop, for either list, is still running;
            // TaskThumb starts each loop only after the one before it ended.
            if (true == IsWorking) return;
            IsWorking = true;

            // Invoke is synchronous: the worker waits until the UI thread has added the image and
            // item. Only after that are the bitmap and thumbnail disposed.
            UpdateListViewAlbumDelegate UpdateDelegate = new UpdateListViewAlbumDelegate(this.UpdateListViewAlbum);
            this.Invoke((MethodInvoker)delegate { listViewAlbum.Clear(); imageListAlbum.Images.Clear(); });
            if (true == Flickr.IsAlbumInfoReady)
            {
                // Album enumeration
                for (int i = 0; i < Flickr.AlbumInfo.Count; i++)
                {
                    try
                    {
                        // Load image file
                        string url = Flickr.AlbumInfo[i].PhotosetSquareThumbnailUrl;
                        // The thumbnail is downloaded through the shared WebClient and decoded
                        // into a bitmap. The stream is closed once the bitmap has been built.
                        Stream imgStream = Client.OpenRead(url);
                        Bitmap bitmap = new Bitmap(imgStream);
                        imgStream.Close();

                        // The downloaded bitmap is reduced to the 48x48 image-list size,
                        // positioned with PosType.Center.
                        Image thumbnail = CoreThumbnail.CreateThumbnail(bitmap, imageListCollection.ImageSize.Width, imageListCollection.ImageSize.Height, 0, false, CoreThumbnail.PosType.Center, true);

                        // Set item
                        bool isSelected = false;
                        // An album is preselected when its PhotosetId matches an ID saved in
                        // ListMineAlbums, the list that buttonOK_Click filled last time.
                        for (int j = 0; j < Flickr.ListMineAlbums.Count; j++)
                        {
                            if (0 == string.Compare(Flickr.ListMineAlbums[j], Flickr.AlbumInfo[i].PhotosetId))
                            {
                                isSelected = true;
                                break;
                            }
                        }
                        // The argument order must match UpdateListViewAlbumDelegate. The title
                        // shows the album name with its photo count in parentheses.
                        this.Invoke(UpdateDelegate, new object[] {
                                Flickr.AlbumInfo.Count, i, thumbnail,
                                Flickr.AlbumInfo[i].Title + " (" + Flickr.AlbumInfo[i].NumberOfPhotos + ")", isSelected
                            });

                        // 後始末
                        bitmap.Dispose();
                        thumbnail.Dispose();
                    }

                    // 例外処理
                    catch (Exception e)
                    {
                        // A failed download or decode is written to the console and that album is
                        // skipped. The loop continues, so the list can end up shorter than
                        // AlbumInfo.
                        System.Console.WriteLine("DownloadThumb/Collection exception" + e.Message);
                    }
                }
            }
            IsWorking = false;
            // The ready flag is set even after failures; the count check in UpdateControls is what
            // triggers a retry.
            IsDownloadAlbumReady = true;
        }

        /// <summary>
        /// Collection TargetAlbum thumbnail async
        /// </summary>
        private Task DownloadThumbCollectionAsync()
        {
            listViewCollection.Clear();
            listViewCollection.Cursor = Cursors.WaitCursor;
            return TaskThumb = TaskThumb.ContinueWith(t => DownloadThumbCollection(), TaskScheduler.Default);
        }
        private void DownloadThumbCollection()
        {
            // Shares the IsWorking guard with the album loop, so a collection pass cannot begin
            // while an album pass runs.
            if (true == IsWorking) return;
            IsWorking = true;

            UpdateListViewCollectionDelegate UpdateDelegate = new UpdateListViewCollectionDelegate(this.UpdateListViewCollection);
            this.Invoke((MethodInvoker)delegate { listViewCollection.Clear(); imageListCollection.Images.Clear(); });
            if (true == Flickr.IsCollectionInfoReady)
            {
                // Collection enumeration
                for (int i = 0; i < Flickr.ListCollection.Count; i++)
                {
                    try
                    {
                        // サムネイルファイル
                        string url = Flickr.ListCollection[i].UrlThumbnail;
                        // Collection thumbnails come from UrlThumbnail. Preselection uses each
                        // collection's Selected flag instead of searching ListMineAlbums.
                        Stream imgStream = Client.OpenRead(url);
                        Bitmap bitmap = new Bitmap(imgStream);
                        imgStream.Close();

                        Image thumbnail = CoreThumbnail.CreateThumbnail(bitmap, imageListCollection.ImageSize.Width, imageListCollection.ImageSize.Height, 0, false, CoreThumbnail.PosType.Center, true);

                        // アイテム追加
                        this.Invoke(UpdateDelegate, new object[] {
                                Flickr.ListCollection.Count, i, thumbnail,
                                Flickr.ListCollection[i].Title + " (" + Flickr.ListCollection[i].NumberOfPhotos + ")",
                                Flickr.ListCollection[i].Selected
                            });

                        // 後始末
                        bitmap.Dispose();
                        thumbnail.Dispose();
                    }

                    // 例外処理
                    catch (Exception e)
                    {
                        // As in the album loop, a failed collection is logged and skipped, leaving
                        // the list shorter than ListCollection.
                        System.Console.WriteLine("DownloadThumb/Collection exception" + e.Message);
                    }
                }
            }
            IsWorking = false;
            IsDownloadCollectionReady = true;
        }

        /// <summary>
        /// Update This List
        /// </summary>
        private void UpdateListViewCollection(int total, int index, Image thumbnail, string title, bool isSelected)
        {
            // Runs on the UI thread through Invoke. The image is appended and the new item shows it,
            // keeping index, its place in the metadata, in Tag.
            imageListCollection.Images.Add(thumbnail);
            ListViewItem item = listViewCollection.Items.Add(title, imageListCollection.Images.Count - 1);
            item.Tag = index;
            if (isSelected)
            {
                item.Selected = true;
            }

            // Only the item whose index is the last one (total - 1) focuses the list and switches
            // the cursor from wait back to hand.
            if (index >= (total-1))
            {
                listViewCollection.Focus();
                listViewCollection.Cursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Update Mine Album List
        /// </summary>
        private void UpdateListViewAlbum(int total, int index, Image thumbnail, string title, bool isSelected)
        {
            // Same behaviour as the collection version, for the album list and imageListAlbum.
            imageListAlbum.Images.Add(thumbnail);
            ListViewItem item = listViewAlbum.Items.Add(title, imageListAlbum.Images.Count - 1);
            item.Tag = index;
            if (isSelected)
            {
                item.Selected = true;
            }

            if (index >= (total-1))
            {
                listViewAlbum.Focus();
                listViewAlbum.Cursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Mode(Public/Personal)Change
        /// </summary>
        private void tabMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Personal mode requires registration. The modal FormRegist runs, and if registration
            // still fails the tab returns to 0. That reassignment raises this handler again with
            // index 0, which skips this block and just refreshes.
            if ((false == Mirage.SettingMirage.IsRegistered) && (1 == tabMode.SelectedIndex))
            {
                FormRegist FormBorRegist = new FormRegist(Mirage);
                FormBorRegist.ShowDialog(this);
                FormBorRegist.Dispose();

                // Result
                if (true == Mirage.SettingMirage.IsRegistered)
                {
                    MessageBox.Show(this, LocRM.GetString("MessageRegistOk"));
                }
                else
                {
                    tabMode.SelectedIndex = 0;
                }
            }

            // Update
            UpdateControls();
        }

        /// <summary>
        /// listBoxPainter Visible Switch
        /// </summary>
        private void buttonVpList_Click(object sender, EventArgs e)
        {
            // Opening sizes the list to PreferredHeight so every painter entry shows; closing
            // shrinks it back to 16 and hides it. The arrow image follows the state.
            if (false == listBoxPainter.Visible)
            {
                listBoxPainter.Visible = true;
                listBoxPainter.Height = listBoxPainter.PreferredHeight;
                buttonVpList.Image = ImageButtonU;
            }
            else
            {
                listBoxPainter.Height = 16;
                listBoxPainter.Visible = false;
                buttonVpList.Image = ImageButtonD;
            }
        }

        /// <summary>
        /// listBoxPainter Visible OFF when mouseleave
        /// </summary>
        private void listBoxPainter_MouseLeave(object sender, EventArgs e)
        {
            // Leaving the list with the mouse hides it without resetting Height. The next button
            // click sees Visible as false and opens it again at PreferredHeight.
            if (true == listBoxPainter.Visible)
            {
                listBoxPainter.Visible = false;
                buttonVpList.Image = ImageButtonD;
            }
        }

        /// <summary>
        /// pictureVP Click -> listBoxPainter Visible Switch
        /// </summary>
        private void pictureVP_Click(object sender, EventArgs e)
        {
            // Clicking the banner picture behaves exactly like the arrow button.
            buttonVpList_Click(sender, e);
        }

        /// <summary>
        /// tabSite
        /// </summary>
        private void tabSite_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Switching to the album or collection page triggers UpdateControls, which starts that
            // page's thumbnail download when needed.
            UpdateControls();
        }

        /// <summary>
        /// Help Evnet
        /// </summary>
        private void buttonHelp_Click(object sender, EventArgs e)
        {
            // Webブラウザでオンラインヘルプのページを開く
            CoreBrowser.ExeBrowser(LocRM.GetString("UrlHelp"), null);
        }

        /// <summary>
        /// Profect Image Event
        /// </summary>
        private void pictureProject_Click(object sender, EventArgs e)
        {
            // Webブラウザでプロジェクトサイトを開く
            CoreBrowser.ExeBrowser(LocRM.GetString("UrlProject"), null);
        }

        /// <summary>
        /// LinkLabel
        /// </summary>
        private void linkLabelCommons_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The link is marked visited before the commons page URL, read from the resources, is
            // opened in the browser.
            linkLabelCommons.LinkVisited = true;

            // Webブラウザで上伝えリンクを開く
            CoreBrowser.ExeBrowser(LocRM.GetString("UrlCommons"), null);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The components container holds the image lists and the tooltip. Child controls are
            // disposed by base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSetting));
            this.listBoxPainter = new System.Windows.Forms.CheckedListBox();
            this.comboTime = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.comboSafe = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.comboContent = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.listViewCollection = new System.Windows.Forms.ListView();
            this.buttonOA = new System.Windows.Forms.Button();
            this.labelCollection = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.imageListCollection = new System.Windows.Forms.ImageList(this.components);
            this.toolTipSetting = new System.Windows.Forms.ToolTip(this.components);
            this.comboReso = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.checkCommons = new System.Windows.Forms.CheckBox();
            this.buttonVpList = new System.Windows.Forms.Button();
            this.tabSite = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.labelAuth = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.comboSafeP = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.comboContentP = new System.Windows.Forms.ComboBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.labelAlbum = new System.Windows.Forms.Label();
            this.listViewAlbum = new System.Windows.Forms.ListView();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.linkLabelCommons = new System.Windows.Forms.LinkLabel();
            this.tabMode = new System.Windows.Forms.TabControl();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.label10 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.labelCC = new System.Windows.Forms.Label();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.comboFull = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.pictureVP = new System.Windows.Forms.PictureBox();
            this.imageListAlbum = new System.Windows.Forms.ImageList(this.components);
            this.tabSite.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabMode.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.tabPage5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureVP)).BeginInit();
            this.SuspendLayout();
            // 
            // listBoxPainter
            // 
            resources.ApplyResources(this.listBoxPainter, "listBoxPainter");
            this.listBoxPainter.CheckOnClick = true;
            this.listBoxPainter.FormattingEnabled = true;
            this.listBoxPainter.Name = "listBoxPainter";
            this.toolTipSetting.SetToolTip(this.listBoxPainter, resources.GetString("listBoxPainter.ToolTip"));
            this.listBoxPainter.MouseLeave += new System.EventHandler(this.listBoxPainter_MouseLeave);
            // 
            // comboTime
            // 
            resources.ApplyResources(this.comboTime, "comboTime");
            this.comboTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboTime.FormattingEnabled = true;
            this.comboTime.Items.AddRange(new object[] {
            resources.GetString("comboTime.Items"),
            resources.GetString("comboTime.Items1"),
            resources.GetString("comboTime.Items2"),
            resources.GetString("comboTime.Items3"),
            resources.GetString("comboTime.Items4")});
            this.comboTime.Name = "comboTime";
            this.toolTipSetting.SetToolTip(this.comboTime, resources.GetString("comboTime.ToolTip"));
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            this.toolTipSetting.SetToolTip(this.label2, resources.GetString("label2.ToolTip"));
            // 
            // comboSafe
            // 
            resources.ApplyResources(this.comboSafe, "comboSafe");
            this.comboSafe.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboSafe.FormattingEnabled = true;
            this.comboSafe.Items.AddRange(new object[] {
            resources.GetString("comboSafe.Items"),
            resources.GetString("comboSafe.Items1"),
            resources.GetString("comboSafe.Items2")});
            this.comboSafe.Name = "comboSafe";
            this.toolTipSetting.SetToolTip(this.comboSafe, resources.GetString("comboSafe.ToolTip"));
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            this.toolTipSetting.SetToolTip(this.label4, resources.GetString("label4.ToolTip"));
            // 
            // comboContent
            // 
            resources.ApplyResources(this.comboContent, "comboContent");
            this.comboContent.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboContent.FormattingEnabled = true;
            this.comboContent.Items.AddRange(new object[] {
            resources.GetString("comboContent.Items"),
            resources.GetString("comboContent.Items1"),
            resources.GetString("comboContent.Items2"),
            resources.GetString("comboContent.Items3"),
            resources.GetString("comboContent.Items4"),
            resources.GetString("comboContent.Items5"),
            resources.GetString("comboContent.Items6")});
            this.comboContent.Name = "comboContent";
            this.toolTipSetting.SetToolTip(this.comboContent, resources.GetString("comboContent.ToolTip"));
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            this.toolTipSetting.SetToolTip(this.label5, resources.GetString("label5.ToolTip"));
            // 
            // listViewCollection
            // 
            resources.ApplyResources(this.listViewCollection, "listViewCollection");
            this.listViewCollection.Name = "listViewCollection";
            this.toolTipSetting.SetToolTip(this.listViewCollection, resources.GetString("listViewCollection.ToolTip"));
            this.listViewCollection.UseCompatibleStateImageBehavior = false;
            // 
            // buttonOA
            // 
            resources.ApplyResources(this.buttonOA, "buttonOA");
            this.buttonOA.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonOA.Name = "buttonOA";
            this.toolTipSetting.SetToolTip(this.buttonOA, resources.GetString("buttonOA.ToolTip"));
            this.buttonOA.UseVisualStyleBackColor = true;
            this.buttonOA.Click += new System.EventHandler(this.buttonOA_Click);
            // 
            // labelCollection
            // 
            resources.ApplyResources(this.labelCollection, "labelCollection");
            this.labelCollection.BackColor = System.Drawing.SystemColors.Window;
            this.labelCollection.Cursor = System.Windows.Forms.Cursors.AppStarting;
            this.labelCollection.Name = "labelCollection";
            this.toolTipSetting.SetToolTip(this.labelCollection, resources.GetString("labelCollection.ToolTip"));
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonCancel.Name = "buttonCancel";
            this.toolTipSetting.SetToolTip(this.buttonCancel, resources.GetString("buttonCancel.ToolTip"));
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonOK.Name = "buttonOK";
            this.toolTipSetting.SetToolTip(this.buttonOK, resources.GetString("buttonOK.ToolTip"));
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // imageListCollection
            // 
            this.imageListCollection.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            resources.ApplyResources(this.imageListCollection, "imageListCollection");
            this.imageListCollection.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // comboReso
            // 
            resources.ApplyResources(this.comboReso, "comboReso");
            this.comboReso.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboReso.FormattingEnabled = true;
            this.comboReso.Items.AddRange(new object[] {
            resources.GetString("comboReso.Items"),
            resources.GetString("comboReso.Items1"),
            resources.GetString("comboReso.Items2")});
            this.comboReso.Name = "comboReso";
            this.toolTipSetting.SetToolTip(this.comboReso, resources.GetString("comboReso.ToolTip"));
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            this.toolTipSetting.SetToolTip(this.label7, resources.GetString("label7.ToolTip"));
            // 
            // checkCommons
            // 
            resources.ApplyResources(this.checkCommons, "checkCommons");
            this.checkCommons.Name = "checkCommons";
            this.toolTipSetting.SetToolTip(this.checkCommons, resources.GetString("checkCommons.ToolTip"));
            this.checkCommons.UseVisualStyleBackColor = true;
            // 
            // buttonVpList
            // 
            resources.ApplyResources(this.buttonVpList, "buttonVpList");
            this.buttonVpList.Name = "buttonVpList";
            this.toolTipSetting.SetToolTip(this.buttonVpList, resources.GetString("buttonVpList.ToolTip"));
            this.buttonVpList.UseVisualStyleBackColor = true;
            this.buttonVpList.Click += new System.EventHandler(this.buttonVpList_Click);
            // 
            // tabSite
            // 
            resources.ApplyResources(this.tabSite, "tabSite");
            this.tabSite.Controls.Add(this.tabPage1);
            this.tabSite.Controls.Add(this.tabPage2);
            this.tabSite.Controls.Add(this.tabPage3);
            this.tabSite.Name = "tabSite";
            this.tabSite.SelectedIndex = 0;
            this.toolTipSetting.SetToolTip(this.tabSite, resources.GetString("tabSite.ToolTip"));
            this.tabSite.SelectedIndexChanged += new System.EventHandler(this.tabSite_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Controls.Add(this.labelAuth);
            this.tabPage1.Controls.Add(this.label8);
            this.tabPage1.Controls.Add(this.label9);
            this.tabPage1.Controls.Add(this.comboSafeP);
            this.tabPage1.Controls.Add(this.label6);
            this.tabPage1.Controls.Add(this.comboContentP);
            this.tabPage1.Name = "tabPage1";
            this.toolTipSetting.SetToolTip(this.tabPage1, resources.GetString("tabPage1.ToolTip"));
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // labelAuth
            // 
            resources.ApplyResources(this.labelAuth, "labelAuth");
            this.labelAuth.BackColor = System.Drawing.Color.PeachPuff;
            this.labelAuth.Name = "labelAuth";
            this.toolTipSetting.SetToolTip(this.labelAuth, resources.GetString("labelAuth.ToolTip"));
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            this.toolTipSetting.SetToolTip(this.label8, resources.GetString("label8.ToolTip"));
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            this.toolTipSetting.SetToolTip(this.label9, resources.GetString("label9.ToolTip"));
            // 
            // comboSafeP
            // 
            resources.ApplyResources(this.comboSafeP, "comboSafeP");
            this.comboSafeP.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboSafeP.FormattingEnabled = true;
            this.comboSafeP.Items.AddRange(new object[] {
            resources.GetString("comboSafeP.Items"),
            resources.GetString("comboSafeP.Items1"),
            resources.GetString("comboSafeP.Items2")});
            this.comboSafeP.Name = "comboSafeP";
            this.toolTipSetting.SetToolTip(this.comboSafeP, resources.GetString("comboSafeP.ToolTip"));
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            this.toolTipSetting.SetToolTip(this.label6, resources.GetString("label6.ToolTip"));
            // 
            // comboContentP
            // 
            resources.ApplyResources(this.comboContentP, "comboContentP");
            this.comboContentP.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboContentP.FormattingEnabled = true;
            this.comboContentP.Items.AddRange(new object[] {
            resources.GetString("comboContentP.Items"),
            resources.GetString("comboContentP.Items1"),
            resources.GetString("comboContentP.Items2"),
            resources.GetString("comboContentP.Items3"),
            resources.GetString("comboContentP.Items4"),
            resources.GetString("comboContentP.Items5"),
            resources.GetString("comboContentP.Items6")});
            this.comboContentP.Name = "comboContentP";
            this.toolTipSetting.SetToolTip(this.comboContentP, resources.GetString("comboContentP.ToolTip"));
            // 
            // tabPage2
            // 
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Controls.Add(this.labelAlbum);
            this.tabPage2.Controls.Add(this.listViewAlbum);
            this.tabPage2.Name = "tabPage2";
            this.toolTipSetting.SetToolTip(this.tabPage2, resources.GetString("tabPage2.ToolTip"));
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // labelAlbum
            // 
            resources.ApplyResources(this.labelAlbum, "labelAlbum");
            this.labelAlbum.Cursor = System.Windows.Forms.Cursors.AppStarting;
            this.labelAlbum.Name = "labelAlbum";
            this.toolTipSetting.SetToolTip(this.labelAlbum, resources.GetString("labelAlbum.ToolTip"));
            // 
            // listViewAlbum
            // 
            resources.ApplyResources(this.listViewAlbum, "listViewAlbum");
            this.listViewAlbum.Name = "listViewAlbum";
            this.toolTipSetting.SetToolTip(this.listViewAlbum, resources.GetString("listViewAlbum.ToolTip"));
            this.listViewAlbum.UseCompatibleStateImageBehavior = false;
            // 
            // tabPage3
            // 
            resources.ApplyResources(this.tabPage3, "tabPage3");
            this.tabPage3.Controls.Add(this.labelCollection);
            this.tabPage3.Controls.Add(this.listViewCollection);
            this.tabPage3.Name = "tabPage3";
            this.toolTipSetting.SetToolTip(this.tabPage3, resources.GetString("tabPage3.ToolTip"));
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // buttonHelp
            // 
            resources.ApplyResources(this.buttonHelp, "buttonHelp");
            this.buttonHelp.Name = "buttonHelp";
            this.toolTipSetting.SetToolTip(this.buttonHelp, resources.GetString("buttonHelp.ToolTip"));
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            // 
            // linkLabelCommons
            // 
            resources.ApplyResources(this.linkLabelCommons, "linkLabelCommons");
            this.linkLabelCommons.Name = "linkLabelCommons";
            this.linkLabelCommons.TabStop = true;
            this.toolTipSetting.SetToolTip(this.linkLabelCommons, resources.GetString("linkLabelCommons.ToolTip"));
            this.linkLabelCommons.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelCommons_LinkClicked);
            // 
            // tabMode
            // 
            resources.ApplyResources(this.tabMode, "tabMode");
            this.tabMode.Controls.Add(this.tabPage4);
            this.tabMode.Controls.Add(this.tabPage5);
            this.tabMode.Name = "tabMode";
            this.tabMode.SelectedIndex = 0;
            this.toolTipSetting.SetToolTip(this.tabMode, resources.GetString("tabMode.ToolTip"));
            this.tabMode.SelectedIndexChanged += new System.EventHandler(this.tabMode_SelectedIndexChanged);
            // 
            // tabPage4
            // 
            resources.ApplyResources(this.tabPage4, "tabPage4");
            this.tabPage4.Controls.Add(this.label10);
            this.tabPage4.Controls.Add(this.label1);
            this.tabPage4.Controls.Add(this.labelCC);
            this.tabPage4.Controls.Add(this.linkLabelCommons);
            this.tabPage4.Controls.Add(this.checkCommons);
            this.tabPage4.Controls.Add(this.comboContent);
            this.tabPage4.Controls.Add(this.label5);
            this.tabPage4.Controls.Add(this.comboSafe);
            this.tabPage4.Controls.Add(this.label4);
            this.tabPage4.Name = "tabPage4";
            this.toolTipSetting.SetToolTip(this.tabPage4, resources.GetString("tabPage4.ToolTip"));
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Name = "label10";
            this.toolTipSetting.SetToolTip(this.label10, resources.GetString("label10.ToolTip"));
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            this.toolTipSetting.SetToolTip(this.label1, resources.GetString("label1.ToolTip"));
            // 
            // labelCC
            // 
            resources.ApplyResources(this.labelCC, "labelCC");
            this.labelCC.Name = "labelCC";
            this.toolTipSetting.SetToolTip(this.labelCC, resources.GetString("labelCC.ToolTip"));
            // 
            // tabPage5
            // 
            resources.ApplyResources(this.tabPage5, "tabPage5");
            this.tabPage5.Controls.Add(this.tabSite);
            this.tabPage5.Name = "tabPage5";
            this.toolTipSetting.SetToolTip(this.tabPage5, resources.GetString("tabPage5.ToolTip"));
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // comboFull
            // 
            resources.ApplyResources(this.comboFull, "comboFull");
            this.comboFull.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboFull.FormattingEnabled = true;
            this.comboFull.Items.AddRange(new object[] {
            resources.GetString("comboFull.Items"),
            resources.GetString("comboFull.Items1"),
            resources.GetString("comboFull.Items2"),
            resources.GetString("comboFull.Items3"),
            resources.GetString("comboFull.Items4"),
            resources.GetString("comboFull.Items5")});
            this.comboFull.Name = "comboFull";
            this.toolTipSetting.SetToolTip(this.comboFull, resources.GetString("comboFull.ToolTip"));
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            this.toolTipSetting.SetToolTip(this.label3, resources.GetString("label3.ToolTip"));
            // 
            // pictureVP
            // 
            resources.ApplyResources(this.pictureVP, "pictureVP");
            this.pictureVP.Name = "pictureVP";
            this.pictureVP.TabStop = false;
            this.toolTipSetting.SetToolTip(this.pictureVP, resources.GetString("pictureVP.ToolTip"));
            this.pictureVP.Click += new System.EventHandler(this.pictureVP_Click);
            // 
            // imageListAlbum
            // 
            this.imageListAlbum.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            resources.ApplyResources(this.imageListAlbum, "imageListAlbum");
            this.imageListAlbum.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // FormSetting
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonOA);
            this.Controls.Add(this.listBoxPainter);
            this.Controls.Add(this.pictureVP);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboFull);
            this.Controls.Add(this.buttonVpList);
            this.Controls.Add(this.tabMode);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.comboReso);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboTime);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSetting";
            this.ShowInTaskbar = false;
            this.toolTipSetting.SetToolTip(this, resources.GetString("$this.ToolTip"));
            this.Shown += new System.EventHandler(this.FormSetting_Shown);
            this.tabSite.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabMode.ResumeLayout(false);
            this.tabPage4.ResumeLayout(false);
            this.tabPage4.PerformLayout();
            this.tabPage5.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureVP)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
