/*
 * Runs the main window of a viewer that asks an AppMirageFlickr engine for a painted picture (the
 * paint) made from a fetched photo (the motif), shows both, and wipes from one paint to the next.
 * A one-second timer drives the cycle: while polling, it requests the next picture once the
 * keyword has been still for over 3 seconds and the engine is idle, and once the engine reports a
 * finished paint and the frame interval has passed it starts Transition on a worker thread, which
 * sends its drawing back to the UI thread through Invoke. MirageData, BitmapPaint, BitmapMotif and
 * the Is* flags are shared by that worker and the UI handlers. Settings loaded in Shown and saved
 * in FormClosing carry the last picture pair, window bounds and run count across runs. MakeLayout
 * places the controls for the normal and maximized states, and FullScreenPercent slides the
 * maximized layout into full screen after idle time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Reflection;
using System.Resources;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using BRANENO.Lib.BitmapDT;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Wipe;
using BRANENO.Lib.Table;
using BRANENO.Lib.ControlDT;
using BRANENO.App.MirageFlickr;
using BRANENO.Vp.Base;

namespace MirageFlickr
{
    public class FormMirageFlickr : System.Windows.Forms.Form
    {
        public ResourceManager LocRM; // catalog of localized string resource 

        public AppMirageFlickr MirageFlickr; // mirage of the motif and painter
        /// <summary>
        /// Picture pair now on screen: painter index, motif data and layers. GetData fills it in
        /// Transition and in Prev/Next, and Shown restores it from the settings.
        /// </summary>
        private FlickrMirageData MirageData;

        /// <summary>
        /// Layer the wipe animates over. After each transition it is set up from the new paint's
        /// layer, so the next wipe starts from what is shown. Transition only wipes when it is
        /// larger than 10 in both sizes, so the 1x1 setup after an exhausted search skips the wipe.
        /// </summary>
        private CoreBitmapLayer LayerTransition;
        /// <summary>
        /// Bitmap shown in pictureBoxPaint. UpdatePaint and UpdateTransition replace it and dispose
        /// the one it replaces. Null means there is nothing to show, and Upload and
        /// UpdateTransition check for that.
        /// </summary>
        private Bitmap BitmapPaint = null;
        /// <summary>
        /// Bitmap shown in pictureBoxMotif, replaced and disposed the same way as BitmapPaint.
        /// </summary>
        private Bitmap BitmapMotif;

        /// <summary>
        /// License badges that UpdatePaint picks by the motif's license code. ImageCC_NoKnown is
        /// both the startup image and the fallback.
        /// </summary>
        private Image ImageCC_All;
        private Image ImageCC_BY_NC_SA;
        private Image ImageCC_BY_NC;
        private Image ImageCC_BY_NC_ND;
        private Image ImageCC_BY;
        private Image ImageCC_BY_SA;
        private Image ImageCC_BY_ND;
        private Image ImageCC_NoKnown;
        private Image ImageCC_USGav;
        private Image ImageCC_PD0;
        private Image ImageCC_PDW;

        /// <summary>
        /// The setting button switches between these two images on each tick while polling outside
        /// full screen, so it blinks once a second.
        /// </summary>
        private Image ImageSetting;
        private Image ImageSettingA;

        /// <summary>
        /// One signature image per painter index, loaded by painter name in the constructor.
        /// SignPainter draws the entry for MirageData.IndexPainter.
        /// </summary>
        private Image[] ImageArtist;

        /// <summary>
        /// 0 is the plain maximized layout and 100 is full screen, where the paint covers the whole
        /// client width. Values in between occur only while MakeFullScreen slides, and
        /// SetControlState treats any nonzero value as full screen.
        /// </summary>
        private int FullScreenPercent = 0;
        /// <summary>
        /// Index into the engine's picture history of the pair shown now. Transition sets it to the
        /// last entry, and Prev/Next move it one step at a time.
        /// </summary>
        private int PointOfHistory = 0;

        /// <summary>
        /// When polling began or the last picture appeared. timerFlow_Tick waits IntervalFrame
        /// seconds from this moment before it starts a transition.
        /// </summary>
        private DateTime TimeOpen;
        /// <summary>
        /// Time of the last keyword edit. A search is requested only after more than 3 seconds have
        /// passed since it.
        /// </summary>
        private DateTime TimeKeyin;
        /// <summary>
        /// Start of the idle period that leads to full screen after IntervalFull seconds while
        /// maximized. Mouse moves over 20 px and key presses reset it.
        /// </summary>
        private DateTime TimeMaximized;
        /// <summary>
        /// When full screen began. OnMouseMove ignores activity for one second after it.
        /// </summary>
        private DateTime TimeFullScreen;

        /// <summary>
        /// Set in Shown. Until then MakeLayout returns at once, so resize events during
        /// construction place nothing.
        /// </summary>
        private bool IsReady = false;
        /// <summary>
        /// True when the loaded OAuth info has a nonempty Nsid. Upload requires it.
        /// </summary>
        private bool IsAuthed = false;

        /// <summary>
        /// Lets StartPolling skip the restart steps when polling is already on. timerFlow_Tick
        /// advances pictures only while it is set.
        /// </summary>
        private bool IsPolling = false;
        /// <summary>
        /// Set by the worker running Transition. If FormClosing clears it from the UI thread, the
        /// wipe loop breaks early. Prev, Next and Upload do nothing while it is set.
        /// </summary>
        private bool IsTransition = false;
        /// <summary>
        /// Set when the upload dialog returns OK, so the next TransitionAsync appends the uploaded
        /// notice to the title. Transition clears it.
        /// </summary>
        private bool IsUploaded = false;

        // Mono's X11 driver reads a maximized window back as Normal; while the window system
        // says Normal, the state this form last asked for stands.
        private FormWindowState StateAsked = FormWindowState.Normal;
        /// <summary>
        /// Hides Form.WindowState only inside this class. Every check here sees the asked state,
        /// while code outside reads the base property.
        /// </summary>
        private new FormWindowState WindowState
        {
            get { return base.WindowState == FormWindowState.Normal ? StateAsked : base.WindowState; }
            set { StateAsked = value; base.WindowState = value; }
        }

        /// <summary>
        /// Set after the settings dialog closes. Transition lays the form out again once the next
        /// picture is shown, and MakeLayout clears the flag.
        /// </summary>
        private bool IsRequireLayout = false;
        /// <summary>
        /// Set when a close was put off for a running transition. The next timer tick calls Close
        /// again.
        /// </summary>
        private bool IsRequireClose = false;

        /// <summary>
        /// Tracks whether Cursor.Hide is in effect, so MakeFullScreen keeps Hide and Show calls
        /// balanced.
        /// </summary>
        private bool IsCursorShow = true;

        /// <summary>
        /// Computes the wipe over LayerTransition. UpdateTransition copies its LayerPaint to the
        /// screen after each step.
        /// </summary>
        private CoreWipeImage Wipe;
        /// <summary>
        /// Easing table filled in the constructor. Transition reads indices 256*t/20 for t from 0
        /// to 19, that is 0 to 243, and treats each value as progress on a 0..256 scale.
        /// </summary>
        private CoreTable TblWipe;

        private Icon IconApp;

        /// <summary>
        /// Spinner and wait label shown while no picture is ready. StartPolling starts it, and
        /// TransitionAsync stops it.
        /// </summary>
        private CoreProgressRing WaitRing;
        /// <summary>
        /// Short animation played on a picture box before the browser or the upload dialog opens.
        /// </summary>
        private CoreShooting Shooting;

        /// <summary>
        /// Reference mouse position. A move counts as activity only when it goes more than 20 px
        /// from here on either axis.
        /// </summary>
        private Point PointLastMouse = new Point();

        /// <summary>
        /// Fetches the news text once at startup. Its completion event is raised on the UI thread
        /// that started the download.
        /// </summary>
        private WebClient DownloadClient;

        private System.ComponentModel.IContainer components;
        private PictureBox pictureBoxPaint;
        private TextBox textBoxKeyword;
        private Button buttonNext;
        private Button buttonPrev;
        private Timer timerFlow;
        private Label labelTitle;
        private PictureBox pictureBoxCC;
        private PictureBox pictureBoxMotif;
        private Label labelInfo;
        private PictureBox pictureBoxTelrarex;
        private PictureBox pictureBoxSearch;
        private Button buttonSetting;
        private Button buttonNormal;
        private Button buttonMax;
        private Button buttonClose;
        private ToolTip toolTipMain;
        private PictureBox pictureProgRing;
        private PictureBox pictureAlbum;
        private Label labelAlbum;
        private Label labelDate;
        private Label labelClock;
        private ToolTip toolTipBalloon;
        private Label labelWait;

        /// <summary>
        /// Creates the engine, the drawing helpers and every bundled image from manifest resources,
        /// and moves the overlays onto pictureBoxPaint. Settings and pictures are not loaded until
        /// Shown.
        /// </summary>
        public FormMirageFlickr(bool isScreenSaver)
        {
            //
            // This is required for support of the Windwos Form Designer.
            //
            InitializeComponent();

            LocRM = new ResourceManager(AppMirageFlickr.ResName, Assembly.GetExecutingAssembly());

            MirageFlickr = new AppMirageFlickr(AppMirageFlickr.ApiKey, AppMirageFlickr.ApiSecret, 5);
            MirageData = new FlickrMirageData();
            LayerTransition = new CoreBitmapLayer(10);

            Wipe = new CoreWipeImage();
            TblWipe = new CoreTable();
            WaitRing = new CoreProgressRing(pictureProgRing, pictureBoxPaint, labelWait, 2, 100);

            Shooting = new CoreShooting();

            DownloadClient = new WebClient();
            DownloadClient.DownloadStringCompleted +=
                new DownloadStringCompletedEventHandler(DownloadClient_DownloadStringCompleted);

            //initialize images
            Assembly ass = Assembly.GetExecutingAssembly();

            // Resource names are the default namespace, the folder and the file name joined by
            // dots. A name that does not match an embedded file makes construction fail at
            // startup.
            IconApp = new Icon(ass.GetManifestResourceStream("MirageFlickr.Assets.mirage.ico"));

            ImageCC_All = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.allrights_s.png"));
            ImageCC_BY_NC_SA = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.by-nc-sa_s.png"));
            ImageCC_BY_NC = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.by-nc_s.png"));
            ImageCC_BY_NC_ND = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.by-nc-nd_s.png"));
            ImageCC_BY = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.by_s.png"));
            ImageCC_BY_SA = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.by-sa_s.png"));
            ImageCC_BY_ND = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.by-nd_s.png"));
            ImageCC_NoKnown = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.no_known_s.png"));
            ImageCC_USGav = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.us_gav_s.png"));
            ImageCC_PD0 = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.cc-zero_s.png"));
            ImageCC_PDW = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.publicdomain_s.png"));
            // Starts with a badge so the code in MakeLayout and SignPainter that divides by this
            // image's size always has one.
            pictureBoxCC.Image = ImageCC_NoKnown;

            VpBase vp = this.MirageFlickr.AppVp.Vp;

            // Each painter name from GetPainterName needs a matching PNG under Assets.
            ImageArtist = new Image[AppMirageFlickr.NumberOfPainter];
            for (int i = 0; i < AppMirageFlickr.NumberOfPainter; i++)
            {
                string name = vp.GetPainterName(i);
                ImageArtist[i] = Image.FromStream(ass.GetManifestResourceStream(string.Format("MirageFlickr.Assets.{0}.png", name)));
            }

            pictureBoxTelrarex.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.telrarex.png"));
            pictureBoxSearch.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.search.png"));
            pictureAlbum.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.album.png"));

            buttonClose.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.close.png"));
            buttonNormal.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.normal.png"));
            buttonMax.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.max.png"));
            buttonPrev.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.prev.png"));
            buttonNext.Image = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.next.png"));
            ImageSetting = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.setting.png"));
            ImageSettingA = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.settingA.png"));
            buttonSetting.Image = ImageSetting;

            //initialize variables
            IsCursorShow = true;
            FullScreenPercent = 0;

            labelTitle.Visible = false;
            // With pictureBoxPaint as parent, these transparent overlays show the paint behind
            // them, and their bounds in MakeLayout are relative to the paint box.
            labelTitle.Parent = pictureBoxPaint;
            pictureProgRing.Parent = pictureBoxPaint;
            labelWait.Parent = pictureBoxPaint;

            // Fills the easing table that Transition samples.
            TblWipe.Sigmoid(0.01, 1.0, 0.0, 1.0);
        }

        /// <summary>
        /// Shows the fetched news in a balloon over the home image for 5 seconds, but only when it
        /// differs from the last text shown. That text is kept in the settings, so the same news is
        /// not shown again after a restart. Cancelled or failed downloads are ignored.
        /// </summary>
        private void DownloadClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                string news = e.Result;
                if (news != null && news.Length > 0 && (string.Compare(news, this.MirageFlickr.SettingMirage.ShowedBranenoNews) != 0))
                {
                    this.MirageFlickr.SettingMirage.ShowedBranenoNews = news;
                    this.toolTipBalloon.Show(news, pictureBoxTelrarex, 5000);
                }
            }
        }

        /// <summary>
        /// Startup after the window first appears. It loads settings, restores bounds and the
        /// maximized state, lays out, restores the last picture pair, then starts polling, or
        /// closes when there is no network. It also creates the running one-second timer after the
        /// settings are loaded.
        /// </summary>
        private void FormMirageFlickr_Shown(object sender, EventArgs e)
        {
            // Set first so MakeLayout, reached here and through the size change from Maximize,
            // actually places controls.
            IsReady = true;

            // Settings are stored in the per-user application data folder. This load must come
            // before everything below that reads SettingMirage.
            this.MirageFlickr.LoadSetting(Application.UserAppDataPath + "\\setting.dat");
            this.IsAuthed = ((this.MirageFlickr.Flickr.OAuthInfo != null) && (this.MirageFlickr.Flickr.OAuthInfo.Nsid.Length > 0));

            // A zero size means no bounds were saved yet, so the designer's bounds stay.
            if (this.MirageFlickr.SettingMirage.WindowSizeX > 0 && this.MirageFlickr.SettingMirage.WindowSizeY > 0)
            {
                this.SetBounds(
                    this.MirageFlickr.SettingMirage.WindowPosX, this.MirageFlickr.SettingMirage.WindowPosY,
                    this.MirageFlickr.SettingMirage.WindowSizeX, this.MirageFlickr.SettingMirage.WindowSizeY);
            }
            if (this.MirageFlickr.SettingMirage.IsWindowMaximized)
            {
                this.Maximize();
            }

            MakeLayout();

            textBoxKeyword.Text = MirageFlickr.SettingMirage.KeyWord;

            // The previous run's pair is restored only when the motif data and both bitmaps were
            // saved. If any part is missing, the window stays empty until the first transition.
            if (this.MirageFlickr.SettingMirage.DataMotif != null
                && this.MirageFlickr.SettingMirage.BitmapMotif != null
                && this.MirageFlickr.SettingMirage.BitmapPaint != null)
            {
                MirageData.IndexPainter = this.MirageFlickr.SettingMirage.IndexPainter;
                MirageData.DataMotif = this.MirageFlickr.SettingMirage.DataMotif;

                BitmapMotif = this.MirageFlickr.SettingMirage.BitmapMotif;
                BitmapPaint = this.MirageFlickr.SettingMirage.BitmapPaint;

                this.MirageFlickr.Flickr.AlbumTitle = this.MirageFlickr.SettingMirage.AlbumTitle;

                // The first wipe then starts from the restored paint that is on screen.
                LayerTransition.Setup(BitmapPaint.Width, BitmapPaint.Height, 3, false);
                CoreBitmapLayerDT.Input(LayerTransition, BitmapPaint, null, 0, 0, null, true);
            }

            // Returns at once when nothing was restored, because MirageData.DataMotif is still
            // null.
            UpdatePaint();

            // With a network, the news fetch runs in the background while polling starts. Without
            // one, a message is shown and the form closes.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                DownloadClient.DownloadStringAsync(new Uri(LocRM.GetString("UrlNews")));
                StartPolling();
            }
            else
            {
                MessageBox.Show(this, LocRM.GetString("MessageInet"));
                Close();
            }

            // The timer ticks every second. The rules in timerFlow_Tick compare DateTime.Now with
            // stored times, so the tick only limits how late a step can fire.
            timerFlow = new Timer();
            timerFlow.Enabled = true;
            timerFlow.Interval = 1000;
            timerFlow.Tick += new EventHandler(timerFlow_Tick);
            timerFlow.Start();

            // Counting startup as a keystroke and as the start of maximized idle delays the first
            // search by 3 seconds and full screen by IntervalFull.
            TimeKeyin = DateTime.Now;
            TimeMaximized = DateTime.Now;

            UpdateSetting();

            // On the first run (TimesExe still 0) the title shows the concept text, and the wait
            // ring moves to the motif box. timerFlow_Tick moves it back when the first frame
            // interval ends.
            if (MirageFlickr.SettingMirage.TimesExe == 0)
            {
                labelTitle.Text = LocRM.GetString("Concept");
                labelTitle.Visible = true;
                WaitRing.SetParent(pictureBoxMotif);
            }
        }

        /// <summary>
        /// Saves the state on every close attempt. If a transition is running, it then cancels this
        /// close, clears IsTransition so the worker's wipe loop breaks, and lets the next tick
        /// retry through IsRequireClose. A close that is put off therefore saves the settings
        /// twice.
        /// </summary>
        private void FormMirageFlickr_FormClosing(object sender, FormClosingEventArgs e)
        {
            StopPolling();
            timerFlow.Stop();
            // A close put off by a running transition is counted once, at its first try.
            if (!IsRequireClose) MirageFlickr.SettingMirage.TimesExe++;
            MirageFlickr.SettingMirage.BitmapMotif = this.BitmapMotif;
            MirageFlickr.SettingMirage.BitmapPaint = this.BitmapPaint;
            MirageFlickr.SettingMirage.DataMotif = this.MirageData.DataMotif;
            MirageFlickr.SettingMirage.IndexPainter = this.MirageData.IndexPainter;
            MirageFlickr.SettingMirage.AlbumTitle = this.labelAlbum.Text;

            // Bounds are stored only in the normal state, so the size restored next time is the
            // normal window size, not the screen size.
            if (FormWindowState.Normal == this.WindowState)
            {
                MirageFlickr.SettingMirage.WindowPosX = this.Bounds.Left;
                MirageFlickr.SettingMirage.WindowPosY = this.Bounds.Top;
                MirageFlickr.SettingMirage.WindowSizeX = this.Bounds.Width;
                MirageFlickr.SettingMirage.WindowSizeY = this.Bounds.Height;
            }
            MirageFlickr.SettingMirage.IsWindowMaximized = (FormWindowState.Maximized == this.WindowState);
            MirageFlickr.SaveSetting(Application.UserAppDataPath + "\\setting.dat");

            if (IsTransition)
            {
                IsTransition = false;
                IsRequireClose = true;
                e.Cancel = true;
                // The timer was stopped above. Restarting it lets the next tick see IsRequireClose
                // and call Close again.
                timerFlow.Start();
            }
        }
        /// <summary>
        /// Sets tooltips in the normal window state: the paint and title get the upload hint in
        /// personal mode and the browse hint otherwise. When maximized they are cleared, so no
        /// tooltip appears over the large picture. The motif box always gets the browse hint.
        /// </summary>
        private void UpdateSetting()
        {
            string tipBrowse = this.LocRM.GetString("TipBrowse");
            string tipUpload = this.LocRM.GetString("TipUplaod");

            if (FormWindowState.Normal == this.WindowState)
            {
                if (MirageFlickr.Flickr.IsPersonalMode)
                {
                    toolTipMain.SetToolTip(pictureBoxPaint, tipUpload);
                    toolTipMain.SetToolTip(labelTitle, tipUpload);
                }
                else
                {
                    toolTipMain.SetToolTip(pictureBoxPaint, tipBrowse);
                    toolTipMain.SetToolTip(labelTitle, tipBrowse);
                }
            }
            else
            {
                toolTipMain.SetToolTip(pictureBoxPaint, "");
                toolTipMain.SetToolTip(labelTitle, "");
            }
            toolTipMain.SetToolTip(pictureBoxMotif, tipBrowse);
        }

        /// <summary>
        /// Begins a new search cycle: it shows the wait ring, marks the paint unfinished, enables
        /// search again and calls Randomize on the engine. When polling is already on, it only
        /// restarts the frame interval by resetting TimeOpen.
        /// </summary>
        private void StartPolling()
        {
            if (!IsPolling)
            {
                IsPolling = true;
                labelWait.Text = LocRM.GetString("MessageWait");
                WaitRing.Start();
                MirageFlickr.IsFinishPaint = false;
                MirageFlickr.Flickr.IsSearchAvailable = true;
    
                MirageFlickr.Randomize();
            }
            TimeOpen = DateTime.Now;
        }

        /// <summary>
        /// Cancels engine work and resets TimeOpen every time. On the first run (TimesExe 0) the
        /// wait ring keeps turning.
        /// </summary>
        private void StopPolling()
        {
            IsPolling = false;
            if (MirageFlickr.SettingMirage.TimesExe > 0) WaitRing.Stop();
            MirageFlickr.Cancel();
            TimeOpen = DateTime.Now;
        }

        /// <summary>
        /// Runs each second and drives the cycle. It starts a transition when the frame interval
        /// has passed and a paint is finished, requests the next picture when the engine is idle
        /// and unfinished, and handles an exhausted search. It also enters full screen after
        /// maximized idle, blinks the setting button, updates the clock and retries a close that
        /// was put off. Exceptions are only logged, and a pending close is still tried.
        /// </summary>
        private void timerFlow_Tick(object sender, EventArgs e)
        {
            try
            {
                if (IsPolling)
                {
                    double time = (DateTime.Now - TimeOpen).TotalSeconds;
                    // Example: with IntervalFrame 30 and TimeOpen at 12:00:00, every tick from
                    // 12:00:30 on qualifies. If the paint is not finished yet, the transition
                    // waits for a later tick.
                    if (!IsTransition && time >= MirageFlickr.SettingMirage.IntervalFrame)
                    {
                        if (MirageFlickr.SettingMirage.TimesExe == 0)
                        {
                            WaitRing.Stop();
                            WaitRing.SetParent(pictureBoxPaint);
                        }
                        if (MirageFlickr.IsFinishPaint)
                        {
                            // Not awaited, so ticks go on while the worker runs. IsTransition,
                            // which the worker sets, keeps later ticks from starting another
                            // transition.
                            TransitionAsync();
                        }
                    }
                    // A new request is made only while no finished paint is waiting and the engine
                    // reports it is not working.
                    if (!MirageFlickr.IsFinishPaint && !MirageFlickr.IsWorking)
                    {
                        if ((DateTime.Now - TimeKeyin).TotalSeconds > 3)
                        {
                            if (MirageFlickr.Flickr.IsSearchAvailable)
                            {
                                if (BitmapPaint != null && MirageFlickr.SettingMirage.TimesExe > 0)
                                    labelTitle.Visible = false;

                                // The keyword is passed unless personal mode has own albums, in
                                // which case null is passed. An empty keyword also passes null.
                                if (textBoxKeyword.Text.Length > 0 && !(MirageFlickr.Flickr.IsPersonalMode && MirageFlickr.Flickr.ListMineAlbums.Count > 0))
                                {
                                    MirageFlickr.NextAsync(textBoxKeyword.Text, "-mirage");
                                }
                                else
                                {
                                    MirageFlickr.NextAsync(null, "-mirage");
                                }
                            }
                            else
                            {
                                // Search exhausted: clears both pictures and the labels, shrinks
                                // the transition layer to 1x1, stops polling and shows the
                                // not-found message with the wait ring.
                                BitmapPaint = null;
                                pictureBoxPaint.Image = null;
                                BitmapMotif = null;
                                pictureBoxMotif.Image = null;
                                pictureBoxCC.Image = ImageCC_NoKnown;
                                labelTitle.Text = "";
                                labelInfo.Text = "";
                                LayerTransition.Setup(1, 1, 3, false);

                                StopPolling();

                                labelWait.Text = LocRM.GetString("MotifNotFound");
                                labelWait.Visible = true;
                                pictureProgRing.Visible = true;
                            }
                        }
                    }
                    // Runs only in the plain layout, not in full screen or while it slides.
                    if (FullScreenPercent <= 0)
                    {
                        if (FormWindowState.Maximized == this.WindowState && MirageFlickr.SettingMirage.IntervalFull > 0)
                        {
                            // Example: with IntervalFull 60, a maximized window with no key press
                            // and no move over 20 px since TimeMaximized goes full screen on the
                            // first tick after 60 seconds. IntervalFull 0 turns this off.
                            if ((DateTime.Now - TimeMaximized).TotalSeconds > MirageFlickr.SettingMirage.IntervalFull)
                            {
                                MakeFullScreen(true);
                            }
                        }
                        if (buttonSetting.Image == ImageSetting)
                            buttonSetting.Image = ImageSettingA;
                        else
                            buttonSetting.Image = ImageSetting;
                    }
                }
                labelClock.Text = DateTime.Now.ToShortTimeString();

                if (IsRequireClose)
                {
                    Close();
                }
            }
            catch (Exception expt)
            {
                Console.WriteLine(string.Format("timerFlow_Tick exception:{0} ", expt.Message));
                if (IsRequireClose)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Turns MirageData into what is on screen. It renders the paint and motif layers into new
        /// bitmaps when they are nonempty, sets the labels for the mode, and outside personal mode
        /// picks the badge and signs the paint. It then swaps the bitmaps into the boxes and
        /// disposes the old ones. It runs on the UI thread, called directly or through Invoke from
        /// Transition. An empty layer keeps the current bitmap.
        /// </summary>
        private void UpdatePaint()
        {
            try
            {
                if (MirageData.DataMotif == null) return;

                labelTitle.Visible = false;

                // Released once the picture boxes show their successors.
                Bitmap bitmapPaintOld = BitmapPaint;
                Bitmap bitmapMotifOld = BitmapMotif;

                CoreBitmapLayer layer = MirageData.LayerPaint;
                if (layer != null && layer.SizeX > 0 && layer.SizeY > 0)
                {
                    BitmapPaint = new Bitmap(layer.SizeX, layer.SizeY);
                    CoreBitmapLayerDT.Output(layer, BitmapPaint, null, 0, 0, null, true);
                }

                // Personal mode shows the title with the date taken and the album name. Other
                // modes show the title with the author.
                if (MirageFlickr.Flickr.IsPersonalMode)
                {
                    labelTitle.Text = MirageData.DataMotif.Title + "\r\n" + MirageData.DataMotif.DateTaken;
                    labelInfo.Text = MirageData.DataMotif.Title;
                    this.labelAlbum.Text = MirageFlickr.Flickr.AlbumTitle;
                }
                else
                {
                    labelTitle.Text = MirageData.DataMotif.Title + "\r\nby " + MirageData.DataMotif.AuthorName;
                    labelInfo.Text = MirageData.DataMotif.Title + "\r\nby " + MirageData.DataMotif.AuthorName;
                }
                labelDate.Text = MirageData.DataMotif.DateTaken;

                layer = MirageData.LayerMotif;
                if (layer != null && layer.SizeX > 0 && layer.SizeY > 0)
                {
                    BitmapMotif = new Bitmap(layer.SizeX, layer.SizeY);
                    CoreBitmapLayerDT.Output(layer, BitmapMotif, null, 0, 0, null, true);
                }

                // Codes are compared as strings. Each of "0" through "10" picks one bundled badge,
                // and any other value, null included, falls back to ImageCC_NoKnown.
                if (!MirageFlickr.Flickr.IsPersonalMode)
                {
                    Image image;
                    switch (MirageData.DataMotif.LicenseCode)
                    {
                        case "0":
                            image = ImageCC_All;
                            break;
                        case "1":
                            image = ImageCC_BY_NC_SA;
                            break;
                        case "2":
                            image = ImageCC_BY_NC;
                            break;
                        case "3":
                            image = ImageCC_BY_NC_ND;
                            break;
                        case "4":
                            image = ImageCC_BY;
                            break;
                        case "5":
                            image = ImageCC_BY_SA;
                            break;
                        case "6":
                            image = ImageCC_BY_ND;
                            break;
                        case "7":
                            image = ImageCC_NoKnown;
                            break;
                        case "8":
                            image = ImageCC_USGav;
                            break;
                        case "9":
                            image = ImageCC_PD0;
                            break;
                        case "10":
                            image = ImageCC_PDW;
                            break;
                        default:
                            image = ImageCC_NoKnown;
                            break;
                    }
                    pictureBoxCC.Image = image;

                    // The signature is drawn into BitmapPaint itself, and SignPainter needs
                    // pictureBoxCC.Image, which was set just above.
                    if (MirageData.LayerPaint != null)
                    {
                        SignPainter();
                    }
                }
                // The new bitmaps go into the boxes before the old ones are disposed, so a box
                // never shows a disposed image.
                CoreBitmapControl.SetBitmap(pictureBoxPaint, BitmapPaint);
                CoreBitmapControl.SetBitmap(pictureBoxMotif, BitmapMotif);
                // An old bitmap that is still current, because no new layer was rendered, is kept.
                if (bitmapPaintOld != null && bitmapPaintOld != BitmapPaint) bitmapPaintOld.Dispose();
                if (bitmapMotifOld != null && bitmapMotifOld != BitmapMotif) bitmapMotifOld.Dispose();
            }
            catch (Exception expt)
            {
                MessageBox.Show(this, string.Format("timerFlow_Tick exception:{0} ", expt.Message));
                ErrorReport(string.Format("exception updatePaint:{0} ", expt.Message));
            }
        }

        /// <summary>
        /// Draws onto BitmapPaint. The painter's signature goes at the bottom right and, outside
        /// personal mode, the license badge at the bottom left. Between them goes a one-line
        /// caption of white text over a black shadow shifted 2 px.
        /// </summary>
        private void SignPainter()
        {
            bool isPersonal = MirageFlickr.Flickr.IsPersonalMode;

            // drawing
            Graphics graphics = Graphics.FromImage(BitmapPaint);
            int x, y, width, height;
            int offsetRight;

            if (MirageData.IndexPainter >= 0)
            {
                y = 18;
                // Here width and height hold the left and top corner, not a size. The signature is
                // 18 px high with its width from the image's aspect ratio. Example: a 90x30 image
                // gives x = 18*90/30 = 54, drawn at (BitmapPaint.Width-54, BitmapPaint.Height-20).
                x = y * ImageArtist[MirageData.IndexPainter].Width / ImageArtist[MirageData.IndexPainter].Height;
                width = BitmapPaint.Width - x;
                height = BitmapPaint.Height - y - 2;
                Rectangle recArt = new Rectangle(width, height, x, y);
                graphics.DrawImage(ImageArtist[MirageData.IndexPainter], recArt);
                offsetRight = width;
            }
            else offsetRight = BitmapPaint.Width;

            x = 0;
            if (!isPersonal)
            {
                y = 20;
                // The badge is 20 px high with its width from the image's aspect ratio. In
                // personal mode x stays 0, so the caption starts at the left edge.
                x = y * this.pictureBoxCC.Image.Width / this.pictureBoxCC.Image.Height;
                width = 0;
                height = BitmapPaint.Height - y;
                Rectangle recCC = new Rectangle(width, height, x, y);
                graphics.DrawImage(pictureBoxCC.Image, recCC);
            }
            width = x;
            x = offsetRight - width;

            // The caption box runs from the badge's right edge to the signature's left edge over
            // the full height. Far line alignment puts the text at the bottom. The shadow is drawn
            // first, 2 px right and down, so the white text lies on top.
            Rectangle rec1 = new Rectangle(width, 0, x, BitmapPaint.Height);
            Rectangle rec2 = new Rectangle(width + 2, 2, x, BitmapPaint.Height);
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Far;
            string text = "Mirage on:" + MirageData.DataMotif.Title + " by " + MirageData.DataMotif.AuthorName;
            Font font = new Font("Times New Roman", 12, FontStyle.Bold);
            graphics.DrawString(text, font, Brushes.Black, rec2, format);
            graphics.DrawString(text, font, Brushes.White, rec1, format);
            font.Dispose();
            graphics.Dispose();
        }

        /// <summary>
        /// Runs on the UI thread. It stops the wait ring, shows the current title over the paint,
        /// adding the uploaded notice if the last upload succeeded, and then runs Transition on a
        /// thread-pool thread.
        /// </summary>
        public Task TransitionAsync()
        {
            WaitRing.Stop();
            if (BitmapPaint != null)
            {
                if (IsUploaded) labelTitle.Text += "\n\n" + LocRM.GetString("Uploaded");
                labelTitle.Visible = true;
            }
            return Task.Run(() => Transition());
        }

        /// <summary>
        /// Worker body. It runs 20 wipe steps over LayerTransition and pushes each to the screen.
        /// Unless it was interrupted, it then fetches entry -1 into MirageData, makes that paint
        /// the next wipe's start, points PointOfHistory at the last entry and shows it. The flags
        /// at the end are reset in every case.
        /// </summary>
        private void Transition()
        {
            // thread target for transition

            IsTransition = true;

            // Invoke blocks until the UI thread has run the delegate, so each wipe step is on
            // screen before the next one is computed.
            UpdatePaintDelegate funcP = new UpdatePaintDelegate(UpdatePaint);
            UpdateTransitionDelegate funcT = new UpdateTransitionDelegate(UpdateTransition);
            MakeLayoutDelegate funcM = new MakeLayoutDelegate(MakeLayout);

            if (LayerTransition.SizeX > 10 && LayerTransition.SizeY > 10)
            {
                // The radii scale with SizeR per mille, with a floor of 2. Example: SizeR 1000
                // gives 4 to 100, and SizeR 300 gives max(2,1)=2 to 30.
                int fromRadiusR = Math.Max(2, 4 * LayerTransition.SizeR / 1000);
                int toRadiusR = Math.Max(2, 100 * LayerTransition.SizeR / 1000);

                Wipe.Setup(LayerTransition, 0.1, 255, 255, 255);

                for (int t = 0; t < 20; t++)
                {
                    // tt is eased progress on a 0..256 scale. inn grows from 4 toward 128, and r
                    // grows from fromRadiusR toward toRadiusR. Example: tt 128 with radii 4 to 100
                    // gives inn 4+62=66 and r 4+96*128/256=52.
                    int tt = TblWipe.Tbl[256 * t / 20];
                    int inn = 4 + 124 * tt / 256;
                    int r = fromRadiusR + (toRadiusR - fromRadiusR) * tt / 256;
                    Wipe.Exe(r, inn, 128, 256, 200);
                    // Checked after each step is computed, so a close that clears IsTransition
                    // stops the wipe before the next Invoke.
                    if (!IsTransition) break;
                    Invoke(funcT);
                }
            }
            // Skipped when the wipe was interrupted or the engine no longer reports a finished
            // paint.
            if (IsTransition && MirageFlickr.IsFinishPaint)
            {
                MirageFlickr.GetData(MirageData, -1);
                LayerTransition.Setup(MirageData.LayerPaint);
                PointOfHistory = MirageFlickr.NumberOfHistory - 1;
                Invoke(funcP);
                // The frame interval restarts when the new picture appears.
                TimeOpen = DateTime.Now;
                // A layout asked for by the settings dialog is done here, after the new picture is
                // shown.
                if (IsRequireLayout) Invoke(funcM);
            }
            IsTransition = false;
            // Clearing IsFinishPaint lets a later tick request the next picture.
            MirageFlickr.IsFinishPaint = false;
            IsUploaded = false;
        }

        /// <summary>
        /// One wipe step on the UI thread. It copies Wipe.LayerPaint into BitmapPaint, making a new
        /// bitmap only when the size differs, and Refresh paints the box at once. It does nothing
        /// if the transition was cancelled or there is no paint.
        /// </summary>
        private void UpdateTransition()
        {
            if (!IsTransition || Wipe.LayerPaint == null || BitmapPaint == null) return;

            CoreBitmapLayer layer = Wipe.LayerPaint;
            if (layer.SizeX > 0 && layer.SizeY > 0)
            {
                if (layer.SizeX != BitmapPaint.Width || layer.SizeY != BitmapPaint.Height)
                {
                    BitmapPaint.Dispose();
                    BitmapPaint = new Bitmap(layer.SizeX, layer.SizeY);
                }
                CoreBitmapLayerDT.Output(layer, BitmapPaint, null, 0, 0, null, true);

                if (pictureBoxPaint != null)
                {
                    CoreBitmapControl.SetBitmap(pictureBoxPaint, BitmapPaint);
                    pictureBoxPaint.Refresh();
                }
            }
        }

        /// <summary>
        /// Sets up the shot effect on the UI thread and runs its steps on the thread pool. Task.Run
        /// unwraps the task returned by ShootingDraw, so awaiting callers continue only after the
        /// last step.
        /// </summary>
        public Task ShootingDrawAsync(PictureBox picture)
        {
            Shooting.Setup(picture, 12);
            return Task.Run(() => ShootingDraw(picture));
        }

        /// <summary>
        /// Steps 0 to 12, that is 13 steps, each drawn through Invoke and followed by a 20 ms
        /// delay, for at least about 260 ms in total.
        /// </summary>
        private async Task ShootingDraw(PictureBox picture)
        {
            ShootingDelegate funcS = new ShootingDelegate(UpdateShooting);
            Shooting.Setup(picture, 12);
            for (int step = 0; step <= 12; step++)
            {
                Shooting.SetStep(step);
                Invoke(funcS);
                await Task.Delay(20);
            }
        }
        private void UpdateShooting()
        {
            Shooting.Draw();
        }

        /// <summary>
        /// Sets control visibility. In full screen or while sliding (any nonzero FullScreenPercent)
        /// everything except the paint, title, clock, wait ring and max button is hidden. Otherwise
        /// close, normal and clock show only when maximized and max only when not. The album pair
        /// replaces the search pair in personal mode with own albums, and personal mode shows the
        /// date instead of the badge.
        /// </summary>
        private void SetControlState()
        {
            bool isFull = FullScreenPercent > 0;
            bool isTrans = FullScreenPercent != 0 && FullScreenPercent != 100;
            bool isMaxi = this.WindowState == FormWindowState.Maximized;
            bool isPersonal = MirageFlickr.Flickr.IsPersonalMode;
            bool isMyAlbum = (isPersonal && MirageFlickr.Flickr.ListMineAlbums.Count > 0);

            if (isFull || isTrans)
            {
                buttonClose.Visible = false;
                buttonSetting.Visible = false;
                buttonNormal.Visible = false;

                pictureBoxSearch.Visible = false;
                textBoxKeyword.Visible = false;

                pictureAlbum.Visible = false;
                labelAlbum.Visible = false;

                pictureBoxMotif.Visible = false;
                pictureBoxCC.Visible = false;
                labelDate.Visible = false;
                labelInfo.Visible = false;
                pictureBoxTelrarex.Visible = false;

                buttonPrev.Visible = false;
                buttonNext.Visible = false;
            }
            else
            {
                buttonClose.Visible = isMaxi;
                buttonNormal.Visible = isMaxi;
                buttonMax.Visible = !isMaxi;
                labelClock.Visible = isMaxi;
                buttonSetting.Visible = true;

                pictureBoxSearch.Visible = !isMyAlbum;
                textBoxKeyword.Visible = !isMyAlbum;

                pictureAlbum.Visible = isMyAlbum;
                labelAlbum.Visible = isMyAlbum;

                pictureBoxMotif.Visible = true;
                pictureBoxCC.Visible = !isPersonal;
                labelDate.Visible = isPersonal;
                labelInfo.Visible = true;
                pictureBoxTelrarex.Visible = true;

                buttonPrev.Visible = true;
                buttonNext.Visible = true;
            }
        }

        /// <summary>
        /// Places every control from ClientSize for the current window state, without changing any
        /// picture. Maximized: the paint fills the left, widened by FullScreenPercent, and a column
        /// on the right holds the motif, badge, search and info, with the window buttons on top.
        /// Normal: the paint takes the top, and a strip below holds the motif box, the search row,
        /// info, badge and home image. It does nothing before Shown.
        /// </summary>
        private void MakeLayout()
        {
            if (!IsReady) return;

            SetControlState();

            int offset = 4, width, height, x, y, w, h;

            int clientWidth = ClientSize.Width, clientHeight = ClientSize.Height;

            if (FormWindowState.Maximized == this.WindowState)
            {
                ControlBox = false;
                this.Text = "";

                offset = 2;

                width = pictureBoxMotif.Width;
                w = clientWidth - width - offset;
                // Example: client width 1920, motif box 320 wide and offset 2 give w 1598. At 50%
                // w becomes 1598+322*50/100 = 1759, and at 100% it is 1920, which pushes the right
                // column off screen.
                w += (clientWidth - w) * FullScreenPercent / 100;
                h = clientHeight;
                x = 0;
                y = 0;
                pictureBoxPaint.Bounds = new Rectangle(x, y, w, h);

                // The title keeps a clock-width margin on each side.
                width = w - this.labelClock.Width * 2;
                x = labelClock.Width;
                labelTitle.Bounds = new Rectangle(x, y, width, h);

                width = pictureProgRing.Width;
                height = pictureProgRing.Height;
                x = (w - width) / 2;
                y = (h - (height + this.labelWait.Bounds.Height)) / 2;
                pictureProgRing.Bounds = new Rectangle(x, y, width, height);

                width = pictureBoxPaint.Bounds.Width;
                height = labelWait.Bounds.Height;
                x = pictureBoxPaint.Bounds.Left;
                y = pictureProgRing.Bounds.Bottom;
                labelWait.Bounds = new Rectangle(x, y, width, height);

                width = buttonPrev.Width;
                height = buttonPrev.Height;
                x = 0;
                y = (h - height) / 2;
                buttonPrev.Bounds = new Rectangle(x, y, width, height);
                x = w - width;
                buttonNext.Bounds = new Rectangle(x, y, width, height);

                width = pictureBoxMotif.Width;
                height = pictureBoxMotif.Height;
                x = offset + w;
                y = (clientHeight - height) / 2;
                pictureBoxMotif.Bounds = new Rectangle(x, y, width, height);

                // The badge height follows the badge image's aspect ratio at the motif box's
                // width.
                height = width * this.pictureBoxCC.Image.Height / this.pictureBoxCC.Image.Width;
                x = offset + w;
                y = pictureBoxMotif.Bounds.Bottom + offset;
                pictureBoxCC.Bounds = new Rectangle(x, y, width, height);

                // Window buttons take the search image's width and the close button's height.
                // Close is placed at the right edge and normal to its left, and the setting button
                // sits at the paint's right edge.
                width = pictureBoxSearch.Image.Width;
                height = pictureBoxSearch.Image.Height;
                y = offset;

                height = buttonClose.Height;
                x = clientWidth - width;
                buttonClose.Bounds = new Rectangle(x, y, width, height);

                x -= width;
                buttonNormal.Bounds = new Rectangle(x, y, width, height);

                x = w;
                buttonSetting.Bounds = new Rectangle(x, y, width, height);

                width = this.labelClock.Width;
                if (this.FullScreenPercent == 0)
                {   // center
                    // In the plain layout the clock is centred between the setting and normal
                    // buttons. Once full screen starts it moves to the right edge, over the paint,
                    // since MakeFullScreen moves it onto pictureBoxPaint.
                    x = buttonSetting.Bounds.Right + (buttonNormal.Bounds.Left - buttonSetting.Bounds.Right - width) / 2;
                }
                else
                {
                    x = clientWidth - width;
                }
                labelClock.Bounds = new Rectangle(x, y, width, height);

                width = pictureBoxSearch.Image.Width;
                height = pictureBoxSearch.Image.Height;
                x = w;
                // The search row sits just above the motif box. The keyword box fills the rest of
                // the width and is centred on the search image's height.
                y = pictureBoxMotif.Bounds.Top - height - offset;
                pictureBoxSearch.Bounds = new Rectangle(x, y, width, height);
                x = pictureBoxSearch.Bounds.Right + offset;
                height = textBoxKeyword.Height;
                width = clientWidth - x;
                y += (pictureBoxSearch.Image.Height - height) / 2;
                textBoxKeyword.Bounds = new Rectangle(x, y, width, height);

                width = pictureBoxMotif.Width - offset * 2;
                // The home image gets the column width minus margins, keeps its current aspect
                // ratio, and sits at the bottom.
                height = width * this.pictureBoxTelrarex.Height / this.pictureBoxTelrarex.Width;
                x = w;
                y = clientHeight - height - offset;
                pictureBoxTelrarex.Bounds = new Rectangle(x, y, width, height);

                x = offset + w;
                width = pictureBoxMotif.Width;
                y = pictureBoxCC.Bounds.Bottom + offset;
                // Info fills the space between the badge and the home image. It is top-aligned
                // here and bottom-aligned in the normal layout.
                height = pictureBoxTelrarex.Bounds.Top - y - offset * 2;
                labelInfo.Bounds = new Rectangle(x, y, width, height);
                labelInfo.TextAlign = ContentAlignment.TopLeft;
            }
            else
            {
                ControlBox = true;
                this.Text = this.LocRM.GetString("AppTitle");

                offset = 4;

                int sizeMotifY = pictureBoxMotif.Height;
                int sizeMotifX = pictureBoxMotif.Width;

                w = clientWidth;
                // The paint gets all the height above the motif strip.
                h = clientHeight - sizeMotifY - offset;
                pictureBoxPaint.Bounds = new Rectangle(0, 0, w, h);

                // The title spans the width between the prev and next buttons.
                width = w - buttonPrev.Width - buttonNext.Width;
                x = buttonPrev.Width;
                labelTitle.Bounds = new Rectangle(x, 0, width, h);

                width = pictureProgRing.Width;
                height = pictureProgRing.Height;
                x = (w - width) / 2;
                y = (h - (height + this.labelWait.Bounds.Height)) / 2;
                pictureProgRing.Bounds = new Rectangle(x, y, width, height);

                width = pictureBoxPaint.Bounds.Width;
                height = labelWait.Bounds.Height;
                x = pictureBoxPaint.Bounds.Left;
                y = pictureProgRing.Bounds.Bottom;
                labelWait.Bounds = new Rectangle(x, y, width, height);

                x = offset / 2;
                y = h + offset / 2;
                pictureBoxMotif.Bounds = new Rectangle(x, y, sizeMotifX, sizeMotifY);

                width = pictureBoxSearch.Image.Width;
                height = pictureBoxSearch.Image.Height;
                x = sizeMotifX + offset;
                pictureBoxSearch.Bounds = new Rectangle(x, y, width, height);

                // The max and setting buttons sit at the right end of the search row, sized like
                // the search image.
                x = clientWidth - width;
                buttonMax.Bounds = new Rectangle(x, y, width, height);

                x -= width;
                buttonSetting.Bounds = new Rectangle(x, y, width, height);

                x = sizeMotifX + offset + width;
                width = buttonSetting.Bounds.Left - pictureBoxSearch.Bounds.Right - offset;
                height = textBoxKeyword.Height;
                y += (pictureBoxSearch.Image.Height - height) / 2;
                textBoxKeyword.Bounds = new Rectangle(x, y, width, height);

                // The badge is 24 px high at the bottom, with its width from its image. The home
                // image shares that height and sits at the bottom right.
                height = 24;
                width = height * this.pictureBoxCC.Image.Width / this.pictureBoxCC.Image.Height;
                x = sizeMotifX + offset;
                y = clientHeight - height;
                pictureBoxCC.Bounds = new Rectangle(x, y, width, height);

                width = height * this.pictureBoxTelrarex.Width / this.pictureBoxTelrarex.Height;
                x = clientWidth - width;
                pictureBoxTelrarex.Bounds = new Rectangle(x, y, width, height);

                x = sizeMotifX + offset;
                y = pictureBoxSearch.Bounds.Bottom + offset;
                width = clientWidth - sizeMotifX - offset * 2;
                height = pictureBoxTelrarex.Bounds.Top - y - offset;
                labelInfo.Bounds = new Rectangle(x, y, width, height);
                labelInfo.TextAlign = ContentAlignment.BottomLeft;

                width = buttonPrev.Width;
                height = buttonPrev.Height;
                x = 0;
                y = (h - height) / 2;
                buttonPrev.Bounds = new Rectangle(x, y, width, height);
                x += clientWidth - width;
                buttonNext.Bounds = new Rectangle(x, y, width, height);
            }

            // The album pair takes the search pair's place and the date takes the badge's, because
            // SetControlState shows only one of each pair.
            pictureAlbum.Bounds = this.pictureBoxSearch.Bounds;
            labelAlbum.Bounds = this.textBoxKeyword.Bounds;

            labelDate.Bounds = this.pictureBoxCC.Bounds;

            IsRequireLayout = false;
        }

        private void FormMirageFlickr_SizeChanged(object sender, EventArgs e)
        {
            MakeLayout();
        }

        /// <summary>
        /// Pauses polling while the modal settings dialog edits the engine's settings. It then
        /// refreshes the tooltips and the auth state, calls SetupAppearPainter(false), asks for a
        /// new layout after the next transition and resumes polling, which randomizes again.
        /// </summary>
        private void buttonSetting_Click(object sender, EventArgs e)
        {
            StopPolling();
            FormSetting fs = new FormSetting(this.MirageFlickr);
            fs.ShowDialog(this);
            fs.Dispose();
            UpdateSetting();

            this.IsAuthed = this.MirageFlickr.Flickr.OAuthInfo != null && this.MirageFlickr.Flickr.OAuthInfo.Nsid.Length > 0;

            MirageFlickr.SetupAppearPainter(false);
            IsRequireLayout = true;

            StartPolling();
        }

        /// <summary>
        /// Each keystroke cancels and restarts polling and resets TimeKeyin, so the search waits
        /// until typing has paused for more than 3 seconds.
        /// </summary>
        private void textBoxKeyword_TextChanged(object sender, EventArgs e)
        {
            StopPolling();
            StartPolling();
            TimeKeyin = DateTime.Now;
        }

        /// <summary>
        /// Steps forward in the history when not at the last entry. At the last entry it calls
        /// StartPolling, which only restarts the frame interval if polling is already on.
        /// </summary>
        private void buttonNext_Click(object sender, EventArgs e)
        {
            if (IsTransition) return;

            if (PointOfHistory < MirageFlickr.NumberOfHistory - 1)
            {
                PointOfHistory++;

                MirageFlickr.GetData(MirageData, PointOfHistory);

                UpdatePaint();
            }
            else
            {
                StartPolling();
            }
        }

        /// <summary>
        /// Steps back in the history after stopping polling, so the older picture stays until
        /// polling resumes.
        /// </summary>
        private void buttonPrev_Click(object sender, EventArgs e)
        {
            if (IsTransition) return;

            if (PointOfHistory > 0)
            {
                StopPolling();

                if (IsTransition) return;

                PointOfHistory--;

                MirageFlickr.GetData(MirageData, PointOfHistory);

                UpdatePaint();
            }
        }

        private void pictureBoxSearch_Click(object sender, EventArgs e)
        {
            textBoxKeyword.Focus();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void buttonMax_Click(object sender, EventArgs e)
        {
            Maximize();
        }
        /// <summary>
        /// Removes the border before maximizing so the window covers the screen. The resize reaches
        /// MakeLayout through SizeChanged, and the full-screen idle countdown starts now.
        /// </summary>
        public void Maximize()
        {
            if (FormWindowState.Maximized != this.WindowState)
            {
                this.FormBorderStyle = FormBorderStyle.None;
                this.WindowState = FormWindowState.Maximized;
                TimeMaximized = DateTime.Now;
                UpdateSetting();
            }
        }
        private void buttonNormal_Click(object sender, EventArgs e)
        {
            Normalize();
        }
        /// <summary>
        /// Restores the sizable border and the application icon. As with Maximize, SizeChanged lays
        /// the form out again.
        /// </summary>
        public void Normalize()
        {
            if (this.WindowState != FormWindowState.Normal)
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                Icon = IconApp;
                UpdateSetting();
            }
        }
        /// <summary>
        /// Returns early when there is no motif or paint, or a transition is running. Polling
        /// pauses during the shot effect and the modal upload dialog, and an OK result sets
        /// IsUploaded for the next title. Without authentication a message is shown instead. Being
        /// async void, the caller goes on at the first await.
        /// </summary>
        private async void Upload()
        {
            if (MirageData.DataMotif == null || MirageData == null || BitmapPaint == null || IsTransition) return;

            StopPolling();
            if (IsAuthed)
            {
                await ShootingDrawAsync(pictureBoxPaint);
                FormUpload fu = new FormUpload(MirageFlickr, MirageData, BitmapPaint);
                IsUploaded = fu.ShowDialog(this) == DialogResult.OK;
                fu.Dispose();
            }
            else
            {
                MessageBox.Show(this, LocRM.GetString("UpAuth"));
            }
            StartPolling();
        }
        private void labelTitle_Click(object sender, EventArgs e)
        {
            OnPaintClick(sender, e);
        }

        private void pictureBoxPaint_Click(object sender, EventArgs e)
        {
            OnPaintClick(sender, e);
        }

        /// <summary>
        /// In full screen a click only leaves full screen, treated as a non-move event. Otherwise
        /// personal mode uploads when the setting allows it, and other modes act as a click on the
        /// motif box.
        /// </summary>
        private void OnPaintClick(object sender, EventArgs e)
        {
            if (FullScreenPercent > 0)
            {
                OnMouseMove(false);
                return;
            }
            if (MirageFlickr.Flickr.IsPersonalMode)
            {
                if (MirageFlickr.SettingMirage.IsUpload) Upload();
            }
            else
            {
                this.pictureBoxMotif_Click(sender, e);
            }
        }
        /// <summary>
        /// Opens url in the browser. With isBack the window is made topmost meanwhile, otherwise it
        /// first returns to the normal state. Failures are logged and shown, and TopMost is cleared
        /// in every case.
        /// </summary>
        public void ExeBrowser(string url, bool isBack = false)
        {
            if (isBack)
            {
                TopMost = true;
            }
            else
            {
                Normalize();
            }
            try
            {
                CoreBrowser.Open(url);
            }
            catch (Exception expt)
            {
                string text = LocRM.GetString("ErBrowse") + "\n" + expt.Message;
                ErrorReport(string.Format("ErBrowse:{0} ", expt.Message));
                MessageBox.Show(this, text);
            }
            TopMost = false;
        }
        /// <summary>
        /// Acts only when browsing is enabled and the motif has an author URL. The shot effect
        /// plays on the motif box before the browser opens.
        /// </summary>
        private async void pictureBoxMotif_Click(object sender, EventArgs e)
        {
            if (MirageFlickr.SettingMirage.IsBrowse && MirageData.DataMotif != null
                && MirageData.DataMotif.AuthorUrl != null && MirageData.DataMotif.AuthorUrl.Length > 0)
            {
                await ShootingDrawAsync(pictureBoxMotif);
                ExeBrowser(MirageData.DataMotif.AuthorUrl);
            }
        }

        private void pictureBoxCC_Click(object sender, EventArgs e)
        {
            ExeBrowser(LocRM.GetString("UrlCC"));
        }

        private void pictureBoxTelrarex_Click(object sender, EventArgs e)
        {
            ExeBrowser(LocRM.GetString("UrlHome"));
        }

        /// <summary>
        /// Slides between the maximized layout and full screen, in steps of 10% going in and 50%
        /// going out, calling MakeLayout after each. Going in hides the cursor and moves a gray
        /// clock onto the paint, and going out restores both. Being async void, ticks and mouse
        /// events can run between steps.
        /// </summary>
        private async void MakeFullScreen(bool isFull)
        {
            if (isFull)
            {
                TimeFullScreen = DateTime.Now;
                labelClock.ForeColor = Color.DarkGray;
                labelClock.Parent = pictureBoxPaint;
                UpdateSetting();
                if (IsCursorShow)
                {
                    IsCursorShow = false;
                    Cursor.Hide();
                }
            }
            else
            {
                labelClock.ForeColor = Color.White;
                labelClock.Parent = this;
                if (!IsCursorShow)
                {
                    IsCursorShow = true;
                    Cursor.Show();
                }
            }

            int step;
            if (isFull) step = 10;
            else step = 50;
            // Going in sets 0, 10, ..., 100; going out sets 100, 50, 0.
            for (int per = 0; per <= 100; per += step)
            {
                if (isFull)
                {
                    FullScreenPercent = per;
                }
                else
                {
                    FullScreenPercent = 100 - per;
                }
                MakeLayout();
                await Task.Delay(1);
            }
            // The mouse position at entry becomes the reference, so only a later move of more than
            // 20 px leaves full screen. Resetting TimeMaximized restarts the idle countdown.
            if (isFull)
                PointLastMouse = Control.MousePosition;
            TimeMaximized = DateTime.Now;
        }

        /// <summary>
        /// KeyPreview is on, so a key pressed in any control reaches here and counts as activity.
        /// </summary>
        private void FormMirageFlickr_KeyDown(object sender, KeyEventArgs e)
        {
            OnMouseMove(false);
        }

        private void pictureBoxPaint_MouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove();
        }

        private void labelTitle_MouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove();
        }

        private void FormMirageFlickr_MouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove();
        }
        /// <summary>
        /// Acts only when maximized. In full screen, once a second has passed since entry, a key
        /// press (isMove false) or a move over 20 px from PointLastMouse on either axis leaves it.
        /// In the plain maximized layout the same activity moves the reference point and restarts
        /// the idle countdown. Example: from (500,300), a move to (515,318) is ignored, while
        /// (521,300) counts.
        /// </summary>
        private void OnMouseMove(bool isMove = true)
        {
            // processing when mouse moves

            if (FormWindowState.Maximized == this.WindowState)
            {
                if (this.FullScreenPercent > 0)
                {
                    if ((DateTime.Now - TimeFullScreen).TotalSeconds > 1)
                    {
                        if (!isMove || ((Math.Abs(Control.MousePosition.X - PointLastMouse.X) > 20)
                                        || (Math.Abs(Control.MousePosition.Y - PointLastMouse.Y) > 20)))
                        {
                            MakeFullScreen(false);
                        }
                    }
                }
                else
                {
                    if (!isMove || ((Math.Abs(Control.MousePosition.X - PointLastMouse.X) > 20)
                                    || (Math.Abs(Control.MousePosition.Y - PointLastMouse.Y) > 20)))
                    {
                        PointLastMouse = Control.MousePosition;
                        TimeMaximized = DateTime.Now;
                    }
                }
            }
        }
        /// <summary>
        /// Writes errors to the console only.
        /// </summary>
        private void ErrorReport(string text)
        {
            Console.WriteLine(string.Format("Exception / Main.{0}", text));
        }

        /// <summary>
        /// Parameterless delegates that worker code passes to Control.Invoke to run on the UI
        /// thread.
        /// </summary>
        private delegate void UpdatePaintDelegate();
        private delegate void UpdateTransitionDelegate();
        private delegate void MakeLayoutDelegate();
        private delegate void ShootingDelegate();

        private void labelClock_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Disposes the designer's component container, which holds the designer timer and both
        /// tooltips.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built control tree. Most sizes, texts and positions come from the form's
        /// resources through ApplyResources, and MakeLayout overrides the positions later. The
        /// first control added, labelWait, is the topmost in z-order.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMirageFlickr));
            this.pictureBoxPaint = new System.Windows.Forms.PictureBox();
            this.textBoxKeyword = new System.Windows.Forms.TextBox();
            this.buttonNext = new System.Windows.Forms.Button();
            this.buttonPrev = new System.Windows.Forms.Button();
            this.timerFlow = new System.Windows.Forms.Timer(this.components);
            this.labelTitle = new System.Windows.Forms.Label();
            this.pictureBoxCC = new System.Windows.Forms.PictureBox();
            this.pictureBoxMotif = new System.Windows.Forms.PictureBox();
            this.labelInfo = new System.Windows.Forms.Label();
            this.pictureBoxTelrarex = new System.Windows.Forms.PictureBox();
            this.pictureBoxSearch = new System.Windows.Forms.PictureBox();
            this.buttonSetting = new System.Windows.Forms.Button();
            this.buttonNormal = new System.Windows.Forms.Button();
            this.buttonMax = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.toolTipMain = new System.Windows.Forms.ToolTip(this.components);
            this.labelDate = new System.Windows.Forms.Label();
            this.pictureAlbum = new System.Windows.Forms.PictureBox();
            this.labelAlbum = new System.Windows.Forms.Label();
            this.pictureProgRing = new System.Windows.Forms.PictureBox();
            this.labelClock = new System.Windows.Forms.Label();
            this.labelWait = new System.Windows.Forms.Label();
            this.toolTipBalloon = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPaint)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxCC)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxMotif)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTelrarex)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSearch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureAlbum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureProgRing)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxPaint
            // 
            this.pictureBoxPaint.BackColor = System.Drawing.Color.White;
            this.pictureBoxPaint.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.pictureBoxPaint, "pictureBoxPaint");
            this.pictureBoxPaint.Name = "pictureBoxPaint";
            this.pictureBoxPaint.TabStop = false;
            this.pictureBoxPaint.Click += new System.EventHandler(this.pictureBoxPaint_Click);
            this.pictureBoxPaint.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBoxPaint_MouseMove);
            // 
            // textBoxKeyword
            // 
            resources.ApplyResources(this.textBoxKeyword, "textBoxKeyword");
            this.textBoxKeyword.BackColor = System.Drawing.Color.Black;
            this.textBoxKeyword.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxKeyword.ForeColor = System.Drawing.Color.White;
            this.textBoxKeyword.Name = "textBoxKeyword";
            this.textBoxKeyword.TextChanged += new System.EventHandler(this.textBoxKeyword_TextChanged);
            // 
            // buttonNext
            // 
            this.buttonNext.BackColor = System.Drawing.Color.Black;
            this.buttonNext.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.buttonNext, "buttonNext");
            this.buttonNext.ForeColor = System.Drawing.Color.White;
            this.buttonNext.Name = "buttonNext";
            this.toolTipMain.SetToolTip(this.buttonNext, resources.GetString("buttonNext.ToolTip"));
            this.buttonNext.UseVisualStyleBackColor = false;
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
            // 
            // buttonPrev
            // 
            this.buttonPrev.BackColor = System.Drawing.Color.Black;
            this.buttonPrev.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.buttonPrev, "buttonPrev");
            this.buttonPrev.ForeColor = System.Drawing.Color.White;
            this.buttonPrev.Name = "buttonPrev";
            this.toolTipMain.SetToolTip(this.buttonPrev, resources.GetString("buttonPrev.ToolTip"));
            this.buttonPrev.UseVisualStyleBackColor = false;
            this.buttonPrev.Click += new System.EventHandler(this.buttonPrev_Click);
            // 
            // timerFlow
            // 
            this.timerFlow.Interval = 5000;
            this.timerFlow.Tick += new System.EventHandler(this.timerFlow_Tick);
            // 
            // labelTitle
            // 
            resources.ApplyResources(this.labelTitle, "labelTitle");
            this.labelTitle.BackColor = System.Drawing.Color.Transparent;
            this.labelTitle.Cursor = System.Windows.Forms.Cursors.Hand;
            this.labelTitle.ForeColor = System.Drawing.Color.Black;
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Click += new System.EventHandler(this.labelTitle_Click);
            this.labelTitle.MouseMove += new System.Windows.Forms.MouseEventHandler(this.labelTitle_MouseMove);
            // 
            // pictureBoxCC
            // 
            resources.ApplyResources(this.pictureBoxCC, "pictureBoxCC");
            this.pictureBoxCC.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBoxCC.Name = "pictureBoxCC";
            this.pictureBoxCC.TabStop = false;
            this.toolTipMain.SetToolTip(this.pictureBoxCC, resources.GetString("pictureBoxCC.ToolTip"));
            this.pictureBoxCC.Click += new System.EventHandler(this.pictureBoxCC_Click);
            // 
            // pictureBoxMotif
            // 
            resources.ApplyResources(this.pictureBoxMotif, "pictureBoxMotif");
            this.pictureBoxMotif.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxMotif.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxMotif.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBoxMotif.Name = "pictureBoxMotif";
            this.pictureBoxMotif.TabStop = false;
            this.toolTipMain.SetToolTip(this.pictureBoxMotif, resources.GetString("pictureBoxMotif.ToolTip"));
            this.pictureBoxMotif.Click += new System.EventHandler(this.pictureBoxMotif_Click);
            // 
            // labelInfo
            // 
            resources.ApplyResources(this.labelInfo, "labelInfo");
            this.labelInfo.Name = "labelInfo";
            // 
            // pictureBoxTelrarex
            // 
            resources.ApplyResources(this.pictureBoxTelrarex, "pictureBoxTelrarex");
            this.pictureBoxTelrarex.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBoxTelrarex.Name = "pictureBoxTelrarex";
            this.pictureBoxTelrarex.TabStop = false;
            this.toolTipMain.SetToolTip(this.pictureBoxTelrarex, resources.GetString("pictureBoxTelrarex.ToolTip"));
            this.pictureBoxTelrarex.Click += new System.EventHandler(this.pictureBoxTelrarex_Click);
            // 
            // pictureBoxSearch
            // 
            resources.ApplyResources(this.pictureBoxSearch, "pictureBoxSearch");
            this.pictureBoxSearch.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBoxSearch.Name = "pictureBoxSearch";
            this.pictureBoxSearch.TabStop = false;
            this.toolTipMain.SetToolTip(this.pictureBoxSearch, resources.GetString("pictureBoxSearch.ToolTip"));
            this.pictureBoxSearch.Click += new System.EventHandler(this.pictureBoxSearch_Click);
            // 
            // buttonSetting
            // 
            this.buttonSetting.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.buttonSetting.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonSetting.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonSetting, "buttonSetting");
            this.buttonSetting.Name = "buttonSetting";
            this.toolTipMain.SetToolTip(this.buttonSetting, resources.GetString("buttonSetting.ToolTip"));
            this.buttonSetting.UseVisualStyleBackColor = false;
            this.buttonSetting.Click += new System.EventHandler(this.buttonSetting_Click);
            // 
            // buttonNormal
            // 
            this.buttonNormal.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonNormal.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonNormal, "buttonNormal");
            this.buttonNormal.Name = "buttonNormal";
            this.toolTipMain.SetToolTip(this.buttonNormal, resources.GetString("buttonNormal.ToolTip"));
            this.buttonNormal.UseVisualStyleBackColor = false;
            this.buttonNormal.Click += new System.EventHandler(this.buttonNormal_Click);
            // 
            // buttonMax
            // 
            this.buttonMax.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonMax.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonMax, "buttonMax");
            this.buttonMax.Name = "buttonMax";
            this.toolTipMain.SetToolTip(this.buttonMax, resources.GetString("buttonMax.ToolTip"));
            this.buttonMax.UseVisualStyleBackColor = false;
            this.buttonMax.Click += new System.EventHandler(this.buttonMax_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonClose.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.Name = "buttonClose";
            this.toolTipMain.SetToolTip(this.buttonClose, resources.GetString("buttonClose.ToolTip"));
            this.buttonClose.UseVisualStyleBackColor = false;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // labelDate
            // 
            resources.ApplyResources(this.labelDate, "labelDate");
            this.labelDate.Name = "labelDate";
            this.toolTipMain.SetToolTip(this.labelDate, resources.GetString("labelDate.ToolTip"));
            // 
            // pictureAlbum
            // 
            resources.ApplyResources(this.pictureAlbum, "pictureAlbum");
            this.pictureAlbum.Name = "pictureAlbum";
            this.pictureAlbum.TabStop = false;
            this.toolTipMain.SetToolTip(this.pictureAlbum, resources.GetString("pictureAlbum.ToolTip"));
            // 
            // labelAlbum
            // 
            resources.ApplyResources(this.labelAlbum, "labelAlbum");
            this.labelAlbum.Name = "labelAlbum";
            // 
            // pictureProgRing
            // 
            this.pictureProgRing.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.pictureProgRing, "pictureProgRing");
            this.pictureProgRing.Name = "pictureProgRing";
            this.pictureProgRing.TabStop = false;
            // 
            // labelClock
            // 
            resources.ApplyResources(this.labelClock, "labelClock");
            this.labelClock.BackColor = System.Drawing.Color.Transparent;
            this.labelClock.ForeColor = System.Drawing.Color.White;
            this.labelClock.Name = "labelClock";
            this.labelClock.Click += new System.EventHandler(this.labelClock_Click);
            // 
            // labelWait
            // 
            this.labelWait.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.labelWait, "labelWait");
            this.labelWait.ForeColor = System.Drawing.Color.Black;
            this.labelWait.Name = "labelWait";
            // 
            // toolTipBalloon
            // 
            this.toolTipBalloon.IsBalloon = true;
            // 
            // FormMirageFlickr
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.labelWait);
            this.Controls.Add(this.labelClock);
            this.Controls.Add(this.labelDate);
            this.Controls.Add(this.labelAlbum);
            this.Controls.Add(this.pictureAlbum);
            this.Controls.Add(this.pictureProgRing);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.buttonMax);
            this.Controls.Add(this.buttonNormal);
            this.Controls.Add(this.buttonSetting);
            this.Controls.Add(this.pictureBoxTelrarex);
            this.Controls.Add(this.pictureBoxSearch);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.pictureBoxCC);
            this.Controls.Add(this.buttonPrev);
            this.Controls.Add(this.buttonNext);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.textBoxKeyword);
            this.Controls.Add(this.pictureBoxPaint);
            this.Controls.Add(this.pictureBoxMotif);
            this.ForeColor = System.Drawing.Color.White;
            this.KeyPreview = true;
            this.Name = "FormMirageFlickr";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMirageFlickr_FormClosing);
            this.Shown += new System.EventHandler(this.FormMirageFlickr_Shown);
            this.SizeChanged += new System.EventHandler(this.FormMirageFlickr_SizeChanged);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMirageFlickr_KeyDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FormMirageFlickr_MouseMove);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPaint)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxCC)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxMotif)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTelrarex)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSearch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureAlbum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureProgRing)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
