/*
 * Drives the main window FormMirageFlickr and its FormSetting, FormRegist and FormUpload dialogs
 * through the real WinForms message loop, reading and writing their private fields by reflection.
 * The constructor writes two generated JPEGs and a photos.tsv catalogue into a fresh temporary
 * folder and points MIRAGEFLICKR_CATALOGUE and XDG_CONFIG_HOME at it. Dispose restores both
 * variables and deletes the folder. Each test starts the form with Start, waits on conditions with
 * Pump and ends with Close. A modal dialog is answered by a timer that OnDialogs schedules before
 * the click that opens it, because that click blocks until the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BRANENO.App.MirageFlickr;
using BRANENO.Lib.FlickrEx;
using Xunit;

namespace MirageFlickr.Tests
{
    // The jobs of shared/jobs.md that the main window and its dialogs make reachable, driven through
    // the forms' own handlers over a stand-in catalogue of three photos. Each test has its own
    // settings folder (XDG_CONFIG_HOME, where Mono puts Application.UserAppDataPath).
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and shares no
        /// catalogue or settings with the others.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read by the field initializers, which run before the constructor overwrites the
        /// variables, so Dispose can put the earlier values back.
        /// </summary>
        readonly string OldCatalogue = Environment.GetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE");
        readonly string OldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// Info label texts expected for the first two catalogue rows: the title, a CRLF, then "by"
        /// and the owner's name.
        /// </summary>
        const string RedBoat = "Red boat\r\nby Ann", OldOak = "Old oak\r\nby Bob";

        public JobTests()
        {
            Directory.CreateDirectory(Folder);
            // Both images are 320x240, and the third catalogue row reuses tree.jpg.
            Photo("harbour.jpg", Color.Red, Color.Blue);
            Photo("tree.jpg", Color.Green, Color.Yellow);
            // Tab-separated rows, one per photo, each ending in its image file name. Field 0 is
            // the photo id, field 1 is the owner id that J12 compares against, and field 5 holds
            // the tags.
            File.WriteAllText(Path.Combine(Folder, "photos.tsv"),
                "1\t10@N01\tAnn\tRed boat\tMorning in the harbour\tsea boat\t4\t2020-05-01\t0\t1\t1\t1\tharbour.jpg\n" +
                "2\t11@N01\tBob\tOld oak\tIn the park\ttree\t5\t2019-10-12\t0\t1\t1\t1\ttree.jpg\n" +
                "3\t12@N01\tCid\tOak painted\tA mirage\ttree mirage\t4\t2019-10-13\t0\t1\t1\t1\ttree.jpg\n");
            // The variables are set only after the files exist, so a form started later finds the
            // whole catalogue.
            Environment.SetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE", Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE", OldCatalogue);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", OldConfig);
            // An IOException from the delete is swallowed, so a file still held open does not fail
            // the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        void Photo(string name, Color from, Color to)
        {
            using (Bitmap bitmap = new Bitmap(320, 240))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Fills the image with a 45-degree gradient between the two colours, then draws a
                // white ellipse in the middle.
                g.FillRectangle(new LinearGradientBrush(new Rectangle(0, 0, 320, 240), from, to, 45f), 0, 0, 320, 240);
                g.FillEllipse(Brushes.White, 80, 60, 160, 120);
                bitmap.Save(Path.Combine(Folder, name), ImageFormat.Jpeg);
            }
        }

        static T Get<T>(object o, string name)
        {
            // Reads an instance field, public or not, by its exact name on the runtime type. A
            // name that is not found gives null from GetField, so the call throws a
            // NullReferenceException; a wrong T throws an InvalidCastException.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        static string Text(string name)
        {
            // Looks names up in the program assembly's resource set under the current UI culture,
            // so expected texts follow the same localisation the form uses.
            return new System.Resources.ResourceManager("MirageFlickr.ResourceBraneno", typeof(FormMirageFlickr).Assembly).GetString(name);
        }

        /// <summary>
        /// Runs the message loop in 10 ms steps until done holds or the time runs out, then checks
        /// done once more, so a condition met right at the deadline still counts. The form's
        /// handlers, timers and BeginInvoke callbacks run on this thread only while it pumps.
        /// </summary>
        static bool Pump(Func<bool> done, int seconds = 120)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        static FormMirageFlickr Start()
        {
            // Show, not ShowDialog, returns at once, so the test keeps control and drives the loop
            // itself with Pump.
            FormMirageFlickr form = new FormMirageFlickr(false);
            form.Show();
            return form;
        }

        static void Close(FormMirageFlickr form)
        {
            // Close runs the form's closing handlers. The assertion allows up to 60 s for the form
            // to be disposed, so a hang fails the test instead of stalling it.
            form.Close();
            Assert.True(Pump(() => form.IsDisposed, 60));
        }

        static string Info(FormMirageFlickr form)
        {
            return Get<Label>(form, "labelInfo").Text;
        }

        // While a modal loop runs, does each step on the topmost window once it is of the step's
        // type (MessageBoxForm is Mono's message box); the step runs from the message queue, so it
        // may open the next modal loop itself.
        static void OnDialogs(params (string type, Action<Form> act)[] steps)
        {
            // Index of the next step. It advances only when the topmost visible form has that
            // step's type name, so the steps run strictly in order.
            int i = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // OpenForms lists forms in the order they were opened, so the last visible one is
                // taken as the topmost, normally the current modal dialog.
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (i < steps.Length && top != null && top.GetType().Name == steps[i].type)
                {
                    Action<Form> act = steps[i++].act;
                    // The index moves on before the posted step runs, so the next tick already
                    // waits for the following step's form.
                    top.BeginInvoke((Action)(() => act(top)));
                }
                // The timer stops once every step has been taken; a step whose form never appears
                // leaves it running.
                if (i == steps.Length) timer.Stop();
            };
            timer.Start();
        }

        static (string, Action<Form>) On<T>(Action<T> act) where T : Form
        {
            // Matches forms by simple type name and casts the found form back to T before calling
            // the action.
            return (typeof(T).Name, f => act((T)f));
        }

        static (string, Action<Form>) Message(List<string> seen)
        {
            // Records the message box text from Mono's private msgbox_text field, then closes the
            // box to end its modal loop.
            return ("MessageBoxForm", f => { seen.Add(Get<string>(f, "msgbox_text")); f.Close(); });
        }

        [Fact]
        public void J1_StartShowsTheWaitRingAndOnFirstRunTheConcept()
        {
            FormMirageFlickr form = Start();
            // Checked right after Show with no pumping, so the wait label, the ring image and the
            // concept title are all set up synchronously.
            Assert.Equal(Text("MessageWait"), Get<Label>(form, "labelWait").Text);
            Assert.True(Get<PictureBox>(form, "pictureProgRing").Visible);
            Assert.NotNull(Get<PictureBox>(form, "pictureProgRing").Image);
            Label title = Get<Label>(form, "labelTitle");
            Assert.True(title.Visible);
            Assert.Equal(Text("Concept"), title.Text);
            // The progress ring is a child control of the motif picture box.
            Assert.Same(Get<PictureBox>(form, "pictureBoxMotif"), Get<PictureBox>(form, "pictureProgRing").Parent);
            Close(form);
        }

        [Fact]
        public void J2_SlideshowShowsAPaintingOfACataloguePhotoWithItsMotifAndLicence()
        {
            FormMirageFlickr form = Start();
            // Waits for both the painting and the info text, because the slideshow fills them
            // asynchronously.
            Assert.True(Pump(() => Get<PictureBox>(form, "pictureBoxPaint").Image != null && Info(form).Length > 0));
            // Either of the first two rows may be picked.
            Assert.Contains(Info(form), new[] { RedBoat, OldOak });
            Assert.NotNull(Get<PictureBox>(form, "pictureBoxMotif").Image);
            // Assert.Same requires the badge to be the very image instance the form keeps in its
            // field for that licence.
            Assert.Same(Get<Image>(form, Info(form) == RedBoat ? "ImageCC_BY" : "ImageCC_BY_SA"), Get<PictureBox>(form, "pictureBoxCC").Image);
            Close(form);
        }

        // "painted" matches only the mirage-tagged photo, which the slideshow never shows
        [Fact]
        public void J4_KeywordBringsOnlyMatchingPhotosAndNoMatchShowsMotifNotFound()
        {
            FormMirageFlickr form = Start();
            // Setting Text raises the form's keyword handler, which restarts the search with the
            // new word.
            Get<TextBox>(form, "textBoxKeyword").Text = "oak";
            Assert.True(Pump(() => Info(form).Length > 0));
            Assert.Equal(OldOak, Info(form));
            FlickrMirageData data = new FlickrMirageData();
            // Every entry held in the history is checked, not only the one on screen.
            for (int i = 0; i < form.MirageFlickr.NumberOfHistory; i++)
            {
                form.MirageFlickr.GetData(data, i);
                Assert.Equal("Old oak", data.DataMotif.Title);
            }

            Get<TextBox>(form, "textBoxKeyword").Text = "painted";
            Label wait = Get<Label>(form, "labelWait");
            // With no showable match, the wait label comes back with the MotifNotFound text and
            // the painting is cleared.
            Assert.True(Pump(() => wait.Text == Text("MotifNotFound") && wait.Visible));
            Assert.Null(Get<PictureBox>(form, "pictureBoxPaint").Image);
            Close(form);
        }

        [Fact]
        public void J5_PrevWalksBackAndPausesNextWalksForwardAndResumes()
        {
            FormMirageFlickr form = Start();
            // Needs at least two history entries and no transition running, so that Prev has an
            // entry to go back to.
            Assert.True(Pump(() => Get<int>(form, "PointOfHistory") >= 1 && !Get<bool>(form, "IsTransition")));
            int newest = Get<int>(form, "PointOfHistory");
            FlickrMirageData history = new FlickrMirageData();

            Get<Button>(form, "buttonPrev").PerformClick();
            Assert.Equal(newest - 1, Get<int>(form, "PointOfHistory"));
            form.MirageFlickr.GetData(history, newest - 1);
            // Assert.Same: the form's current data refers to the motif object stored in the
            // history, not to an equal copy.
            Assert.Same(history.DataMotif, Get<FlickrMirageData>(form, "MirageData").DataMotif);
            // Stepping back stops polling for new paintings.
            Assert.False(Get<bool>(form, "IsPolling"));

            Get<Button>(form, "buttonNext").PerformClick();
            Assert.Equal(newest, Get<int>(form, "PointOfHistory"));
            form.MirageFlickr.GetData(history, newest);
            Assert.Same(history.DataMotif, Get<FlickrMirageData>(form, "MirageData").DataMotif);
            // Walks forward to the newest entry; while Next still lands inside the history,
            // polling stays off.
            while (Get<int>(form, "PointOfHistory") < form.MirageFlickr.NumberOfHistory - 1)
                Get<Button>(form, "buttonNext").PerformClick();
            Assert.False(Get<bool>(form, "IsPolling"));
            // One more Next past the newest entry resumes polling.
            Get<Button>(form, "buttonNext").PerformClick();
            Assert.True(Get<bool>(form, "IsPolling"));
            Close(form);
        }

        [Fact]
        public void J6_SettingsOkAppliesIntervalResolutionAndPaintersCancelLeavesThem()
        {
            FormMirageFlickr form = Start();
            // Scheduled before the click, because PerformClick on buttonSetting stays in the
            // dialog's modal loop until the dialog closes.
            OnDialogs(On<FormSetting>(f =>
            {
                Get<ComboBox>(f, "comboTime").SelectedIndex = 1;
                Get<ComboBox>(f, "comboReso").SelectedIndex = 2;
                CheckedListBox painters = Get<CheckedListBox>(f, "listBoxPainter");
                // Only the painter at index 3 stays checked.
                for (int i = 0; i < painters.Items.Count; i++)
                    painters.SetItemChecked(i, i == 3);
                Get<Button>(f, "buttonOK").PerformClick();
            }));
            Get<Button>(form, "buttonSetting").PerformClick();
            FlickrMirageSetting setting = form.MirageFlickr.SettingMirage;
            // Combo index 1 gives an IntervalFrame of 10, and index 2 gives resolution P2048.
            Assert.Equal(10, setting.IntervalFrame);
            Assert.Equal(FlickrResolution.P2048, form.MirageFlickr.Flickr.Resolution);
            // AppearPainter holds 1 for a checked painter and 0 for an unchecked one; its first 17
            // entries are compared.
            Assert.Equal(Enumerable.Range(0, 17).Select(i => i == 3 ? 1 : 0), setting.AppearPainter.Take(17));

            Assert.True(Pump(() => Get<PictureBox>(form, "pictureBoxPaint").Image != null && !Get<bool>(form, "IsTransition")));
            // The next painting is made with the only painter still allowed.
            Assert.Equal(3, Get<FlickrMirageData>(form, "MirageData").IndexPainter);

            // The same setting object is read again after Cancel, so the changed time combo must
            // not reach it.
            OnDialogs(On<FormSetting>(f =>
            {
                Get<ComboBox>(f, "comboTime").SelectedIndex = 4;
                Get<Button>(f, "buttonCancel").PerformClick();
            }));
            Get<Button>(form, "buttonSetting").PerformClick();
            Assert.Equal(10, setting.IntervalFrame);
            Close(form);
        }

        [Fact]
        public void J7_RegistrationRefusesAnEmptyAndAWrongKeyAndTheTabGoesBackToPublic()
        {
            FormMirageFlickr form = Start();
            List<string> messages = new List<string>();
            int tab = -1;
            // Order of answers: switch to the second tab, which opens FormRegist; OK with empty
            // fields brings a message; a name with a wrong key brings a second one; Cancel closes
            // the registration; finally the tab index is read back.
            OnDialogs(
                On<FormSetting>(f => Get<TabControl>(f, "tabMode").SelectedIndex = 1),
                On<FormRegist>(f => Get<Button>(f, "buttonOK").PerformClick()),
                Message(messages),
                On<FormRegist>(f =>
                {
                    Get<TextBox>(f, "textBoxName").Text = "Ann";
                    Get<TextBox>(f, "textBoxKey").Text = "12345678";
                    Get<Button>(f, "buttonOK").PerformClick();
                }),
                Message(messages),
                On<FormRegist>(f => Get<Button>(f, "buttonCancel").PerformClick()),
                On<FormSetting>(f =>
                {
                    tab = Get<TabControl>(f, "tabMode").SelectedIndex;
                    Get<Button>(f, "buttonCancel").PerformClick();
                }));
            Get<Button>(form, "buttonSetting").PerformClick();
            // Both refusal texts must arrive in this order, compared against the localised
            // resource strings.
            Assert.Equal(new[] { Text("MessageNoRegist"), Text("MessageRegistNg") }, messages);
            // Cancelling the registration sets the tab back to index 0, the public page.
            Assert.Equal(0, tab);
            Assert.False(form.MirageFlickr.SettingMirage.IsRegistered);
            Close(form);
        }

        // Max gives the borderless layout with the clock; after IntervalFull idle seconds the form's
        // 1 s timer brings full screen (controls and cursor hidden); a key leaves it; Normal gives
        // the sizable layout back. Xvfb has no window manager to resize the window on maximize and
        // restore (Mono only asks one through _NET_WM_STATE), so the test sets the bounds one would.
        [Fact]
        public void J8_MaxThenIdleFullScreenAKeyLeavesItNormalRestores()
        {
            FormMirageFlickr form = Start();
            Rectangle normal = form.Bounds;
            Get<Button>(form, "buttonMax").PerformClick();
            // The bounds are set right after the click and before any pumping, so the layout that
            // follows sees the full-screen size.
            form.Bounds = Screen.PrimaryScreen.Bounds;
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            // ControlBox is switched off later, from the message loop, so the test pumps until it
            // happens.
            Assert.True(Pump(() => !form.ControlBox, 10));
            Assert.True(Get<Label>(form, "labelClock").Visible);
            Assert.True(Get<Button>(form, "buttonNormal").Visible);
            Assert.False(Get<Button>(form, "buttonMax").Visible);
            // In the wide layout the motif sits to the right of the painting.
            Assert.True(Get<PictureBox>(form, "pictureBoxMotif").Left > Get<PictureBox>(form, "pictureBoxPaint").Right);

            // One idle second is enough for the form's timer to start full screen, after which
            // FullScreenPercent rises to 100.
            form.MirageFlickr.SettingMirage.IntervalFull = 1;
            Assert.True(Pump(() => Get<int>(form, "FullScreenPercent") == 100, 10));
            Assert.False(Get<Button>(form, "buttonSetting").Visible);
            Assert.False(Get<PictureBox>(form, "pictureBoxMotif").Visible);
            Assert.False(Get<bool>(form, "IsCursorShow"));
            // At 100 the painting fills the whole client width.
            Assert.Equal(form.ClientSize.Width, Get<PictureBox>(form, "pictureBoxPaint").Width);

            Thread.Sleep(1100);
            // OnKeyDown is protected, so it is called by reflection to raise KeyDown the way a
            // real key press would.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new KeyEventArgs(Keys.Space) });
            Assert.True(Pump(() => Get<int>(form, "FullScreenPercent") == 0, 10));
            Assert.True(Get<bool>(form, "IsCursorShow"));
            Assert.True(Get<Button>(form, "buttonSetting").Visible);

            Get<Button>(form, "buttonNormal").PerformClick();
            form.Bounds = normal;
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            Assert.True(Pump(() => form.ControlBox, 10));
            Assert.False(Get<Label>(form, "labelClock").Visible);
            Assert.True(Get<Button>(form, "buttonMax").Visible);
            // In the sizable layout the motif sits below the painting instead.
            Assert.True(Get<PictureBox>(form, "pictureBoxMotif").Top > Get<PictureBox>(form, "pictureBoxPaint").Bottom);
            Close(form);
        }

        static void Click(Control control)
        {
            // Raises Click through the protected OnClick, because PictureBox has no PerformClick.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        // The licence badge and the motif open the default browser (xdg-open, here a script first in
        // PATH that records its argument) with the licence page and the author's page; with no
        // browser reachable they show ErBrowse.
        [Fact]
        public void J9_LinksOpenTheBrowserWithTheirUrlAndAFailureShowsErBrowse()
        {
            string bin = Path.Combine(Folder, "bin"), browser = Path.Combine(bin, "xdg-open"), log = Path.Combine(Folder, "browsed.txt");
            Directory.CreateDirectory(bin);
            // A shell script that appends its first argument to the log, one line per call.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> '" + log + "'\n");
            // The script is made executable with chmod, and the test waits for chmod to exit.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod", "+x " + browser) { UseShellExecute = false }).WaitForExit();
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // The script's folder goes first in PATH, so it is found before any installed
            // xdg-open.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
            try
            {
                FormMirageFlickr form = Start();
                Assert.True(Pump(() => Info(form).Length > 0 && !Get<bool>(form, "IsTransition")));
                // A large frame interval keeps the current painting, and so its author URL, in
                // place while the clicks are handled.
                form.MirageFlickr.SettingMirage.IntervalFrame = 1000;
                string author = Get<FlickrMirageData>(form, "MirageData").DataMotif.AuthorUrl;
                List<string> messages = new List<string>();
                // Two message-box handlers are scheduled; none may fire during the first part.
                OnDialogs(Message(messages), Message(messages));
                Click(Get<PictureBox>(form, "pictureBoxCC"));
                Click(Get<PictureBox>(form, "pictureBoxMotif"));
                // Both calls are logged in click order: the licence page first, then the author's
                // page.
                Assert.True(Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 2, 10));
                Assert.Equal(new[] { Text("UrlCC"), author }, File.ReadAllLines(log));
                Assert.Empty(messages);

                File.Delete(browser);
                // PATH now holds only the emptied folder, so no xdg-open is found and both clicks
                // fail.
                Environment.SetEnvironmentVariable("PATH", bin);
                Click(Get<PictureBox>(form, "pictureBoxCC"));
                Click(Get<PictureBox>(form, "pictureBoxMotif"));
                Assert.True(Pump(() => messages.Count == 2, 10));
                // Each message begins with the ErBrowse text and a newline, followed by further
                // text.
                Assert.All(messages, m => Assert.StartsWith(Text("ErBrowse") + "\n", m));
                Close(form);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }

        // The program's strings, but UrlNews at the test's own server.
        class NewsAt : System.Resources.ResourceManager
        {
            readonly string Url;
            public NewsAt(string url) : base("MirageFlickr.ResourceBraneno", typeof(FormMirageFlickr).Assembly) { Url = url; }
            /// <summary>
            /// Every name other than UrlNews is answered from the program's own resource set.
            /// </summary>
            public override string GetString(string name) { return name == "UrlNews" ? Url : base.GetString(name); }
        }

        // At start the text at UrlNews shows in the balloon over the logo and is kept; a second
        // start with the same text shows nothing.
        [Fact]
        public void J10_NewsShowsOnceInTheBalloonOverTheLogo()
        {
            const string news = "MirageFlickr 2 is out";
            // Binding to port 0 gets a free port number, which is released again so HttpListener
            // can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();
            HttpListener http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // Serves the news text to every request until http.Close makes GetContext throw, which
            // ends the loop.
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = http.GetContext();
                        byte[] text = Encoding.UTF8.GetBytes(news);
                        c.Response.OutputStream.Write(text, 0, text.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            try
            {
                // Both starts share the settings folder, so the second one sees the news text the
                // first one saved.
                for (int start = 0; start < 2; start++)
                {
                    // LocRM is replaced before Show, so the news fetched at start comes from this
                    // server.
                    FormMirageFlickr form = new FormMirageFlickr(false) { LocRM = new NewsAt(url + "news.txt") };
                    bool done = false;
                    // Subscribed before Show, so the completion of the download started during
                    // start-up is not missed.
                    Get<WebClient>(form, "DownloadClient").DownloadStringCompleted += (s, e) => done = true;
                    form.Show();
                    Assert.True(Pump(() => done, 30));
                    Assert.Equal(news, form.MirageFlickr.SettingMirage.ShowedBranenoNews);
                    // Mono's ToolTip keeps its window in the private tooltip_window field.
                    Control balloon = Get<Control>(Get<ToolTip>(form, "toolTipBalloon"), "tooltip_window");
                    // The balloon shows the news only on the first start.
                    Assert.Equal(start == 0, balloon.Visible && balloon.Text == news);
                    Close(form);
                }
            }
            finally
            {
                http.Close();
            }
        }

        [Fact]
        public void J11_ClosingAndStartingAgainRestoresBoundsKeywordAndLastPainting()
        {
            FormMirageFlickr form = Start();
            // Non-default bounds and a keyword, both expected back after the restart.
            form.SetBounds(40, 30, 720, 560);
            Get<TextBox>(form, "textBoxKeyword").Text = "oak";
            Assert.True(Pump(() => Info(form) == OldOak && !Get<bool>(form, "IsTransition")));
            Close(form);

            form = Start();
            Assert.Equal(new Rectangle(40, 30, 720, 560), form.Bounds);
            Assert.Equal("oak", Get<TextBox>(form, "textBoxKeyword").Text);
            // Checked without pumping, so the painting and info come from saved state, not from a
            // new search.
            Assert.Equal(OldOak, Info(form));
            Assert.NotNull(Get<PictureBox>(form, "pictureBoxPaint").Image);
            // TimesExe reads 1 on the second start, and the concept title is no longer shown.
            Assert.Equal(1, form.MirageFlickr.SettingMirage.TimesExe);
            Assert.False(Get<Label>(form, "labelTitle").Visible);
            Close(form);
        }

        // Ann's sign-in as registration and sign-in leave it, put in place in code after Shown:
        // no key is made and IsRegistered stays as it is.
        FormMirageFlickr StartSignedInAsAnn()
        {
            // A single account row whose id matches the owner of the first catalogue photo.
            File.WriteAllText(Path.Combine(Folder, "accounts.tsv"), "10@N01\tAnn\tann-token\tann-secret\n");
            FormMirageFlickr form = Start();
            // Waits for IsReady before the OAuth info is filled in, and SetupOAuth is called only
            // after that.
            Assert.True(Pump(() => Get<bool>(form, "IsReady")));
            CoreFlickr flickr = form.MirageFlickr.Flickr;
            flickr.OAuthInfo = new FlickrOAuthInfo { Token = "ann-token", Secret = "ann-secret", Nsid = "10@N01", Name = "Ann" };
            flickr.SetupOAuth();
            return form;
        }

        // Begins behind the registration check: no key is made and IsRegistered stays false. After
        // Shown the program is put into the state that registration and sign-in leave: Ann's OAuth
        // info from accounts.tsv, SetupOAuth, personal mode, and IsAuthed as the settings dialog sets
        // it on closing. Bob's photo matches all but the owner.
        [Fact]
        public void J12_PersonalModePaintsTheAccountsOwnPhotosAndAClickUploadsThePainting()
        {
            FormMirageFlickr form = StartSignedInAsAnn();
            CoreFlickr flickr = form.MirageFlickr.Flickr;
            flickr.IsPersonalMode = true;
            typeof(FormMirageFlickr).GetField("IsAuthed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);
            // A frame interval of 1 fills the history quickly.
            form.MirageFlickr.SettingMirage.IntervalFrame = 1;
            Assert.True(Pump(() => form.MirageFlickr.NumberOfHistory >= 3 && !Get<bool>(form, "IsTransition")));
            FlickrMirageData data = new FlickrMirageData();
            for (int i = 0; i < form.MirageFlickr.NumberOfHistory; i++)
            {
                form.MirageFlickr.GetData(data, i);
                // Photo 1 is the only catalogue photo owned by the signed-in account, so every
                // history entry must be it.
                Assert.Equal("1", data.DataMotif.ID);
            }
            Assert.Equal("Red boat", Info(form));
            // The date label uses the current culture's short date format.
            Assert.Equal(new DateTime(2020, 5, 1).ToShortDateString(), Get<Label>(form, "labelDate").Text);
            // Personal mode with sign-in does not mark the program as registered.
            Assert.False(form.MirageFlickr.SettingMirage.IsRegistered);

            // The upload step pumps inside the dialog's own loop until IsWorking clears, then
            // cancels to close it.
            OnDialogs(On<FormUpload>(f =>
            {
                Get<Button>(f, "buttonUpload").PerformClick();
                Pump(() => !Get<bool>(f, "IsWorking"), 60);
                Get<Button>(f, "buttonCancel").PerformClick();
            }));
            Click(Get<PictureBox>(form, "pictureBoxPaint"));
            // IsUploaded is set once the upload has gone through.
            Assert.True(Pump(() => Get<bool>(form, "IsUploaded"), 60));
            // The painting is appended as the last catalogue row, owned by the account and tagged
            // with PrefixTag.
            string[] photo = File.ReadAllLines(Path.Combine(Folder, "photos.tsv")).Last().Split('\t');
            Assert.Equal(new[] { "10@N01", AppMirageFlickr.PrefixTag }, new[] { photo[1], photo[5] });
            // Exactly one album is created, titled UploadAlbumTitle; its field 4 holds the new
            // photo's id.
            string[] album = File.ReadAllLines(Path.Combine(Folder, "photosets.tsv")).Single().Split('\t');
            Assert.Equal(new[] { "10@N01", form.MirageFlickr.SettingMirage.UploadAlbumTitle, photo[0] }, new[] { album[1], album[2], album[4] });
            Close(form);
        }

        // Behind the registration check as in J12: Ann is signed in in code, IsRegistered is left
        // alone and personal mode off (the dialog opens on its public page, no FormRegist); her last
        // personal choice was an album. The first album's photo is missing and four are large, so a
        // thumbnail pass takes a while; passes asked for while one runs (the album list again, the
        // collection list) follow it. Every item shows its own thumbnail, the saved album is
        // selected, and Cancel keeps the choice.
        [Fact]
        public void J12_SettingsListAlbumsAndCollectionsAndCancelKeepsTheAlbumChoice()
        {
            // A 2400x1800 image, so each thumbnail of it takes noticeable time.
            using (Bitmap bitmap = new Bitmap(2400, 1800))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.FillRectangle(new LinearGradientBrush(new Rectangle(0, 0, 2400, 1800), Color.Navy, Color.Orange, 45f), 0, 0, 2400, 1800);
                bitmap.Save(Path.Combine(Folder, "wide.jpg"), ImageFormat.Jpeg);
            }
            // No file gone.jpg is written, so photo 4 is missing; photo 5 is the large image.
            File.AppendAllText(Path.Combine(Folder, "photos.tsv"),
                "4\t10@N01\tAnn\tGone\t\t\t0\t2020-05-02\t0\t1\t1\t1\tgone.jpg\n" +
                "5\t10@N01\tAnn\tWide\t\t\t0\t2020-05-03\t0\t1\t1\t1\twide.jpg\n");
            // Album 100 holds the missing photo, album 101 holds photo 1, and albums 102 to 105
            // each hold the large photo.
            File.WriteAllText(Path.Combine(Folder, "photosets.tsv"), "100\t10@N01\tGone\t\t4\n101\t10@N01\tSea\t\t1\n" +
                string.Concat(Enumerable.Range(1, 4).Select(i => (101 + i) + "\t10@N01\tWide " + i + "\t\t5\n")));
            // Two collections, which point at albums 101 and 102.
            File.WriteAllText(Path.Combine(Folder, "collections.tsv"), "c1\t10@N01\t\tShore\t101\nc2\t10@N01\t\tWoods\t102\n");
            FormMirageFlickr form = StartSignedInAsAnn();
            CoreFlickr flickr = form.MirageFlickr.Flickr;
            // The saved personal choice is albums, with album 101 chosen.
            flickr.PersonalSite = FlickrPersonalSite.Album;
            flickr.ListMineAlbums.Add("101");

            string[] albums = null, selected = null, collections = null;
            int[] images = null;
            Cursor cursor = null;
            OnDialogs(On<FormSetting>(f =>
            {
                // Album and collection info loads asynchronously after the dialog opens.
                Pump(() => flickr.IsAlbumInfoReady && flickr.IsCollectionInfoReady, 30);
                ListView albumList = Get<ListView>(f, "listViewAlbum"), collectionList = Get<ListView>(f, "listViewCollection");
                MethodInfo album = typeof(FormSetting).GetMethod("DownloadThumbAlbumAsync", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo collection = typeof(FormSetting).GetMethod("DownloadThumbCollectionAsync", BindingFlags.Instance | BindingFlags.NonPublic);
                // the lists get their windows, as on the personal pages a registered user sees
                _ = albumList.Handle;
                _ = collectionList.Handle;
                // Cross-thread checks are turned on so that any list touched off the UI thread
                // throws while the passes run; the flag is static, so finally turns it off again.
                Control.CheckForIllegalCrossThreadCalls = true;
                try
                {
                    album.Invoke(f, null);
                    Pump(() => albumList.Items.Count > 0, 30);
                    // A second album pass is asked for while the first may still be running, then
                    // the collection pass; both have to follow it.
                    album.Invoke(f, null);
                    collection.Invoke(f, null);
                    Pump(() => collectionList.Items.Count == 2 && !Get<bool>(f, "IsWorking"), 60);
                }
                finally
                {
                    Control.CheckForIllegalCrossThreadCalls = false;
                }
                // The results are copied inside the step, while the dialog and its lists are still
                // open.
                albums = albumList.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
                selected = albumList.Items.Cast<ListViewItem>().Where(item => item.Selected).Select(item => item.Text).ToArray();
                images = albumList.Items.Cast<ListViewItem>().Select(item => item.ImageIndex).ToArray();
                collections = collectionList.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
                cursor = collectionList.Cursor;
                Get<Button>(f, "buttonCancel").PerformClick();
            }));
            Get<Button>(form, "buttonSetting").PerformClick();
            // Album 100 is not listed, since its photo is missing; every listed album shows a
            // count of one.
            Assert.Equal(new[] { "Sea (1)", "Wide 1 (1)", "Wide 2 (1)", "Wide 3 (1)", "Wide 4 (1)" }, albums);
            Assert.Equal(new[] { "Sea (1)" }, selected);
            // Each item has its own image index, in item order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, images);
            Assert.Equal(new[] { "Shore (1)", "Woods (1)" }, collections);
            // The collection list shows the hand cursor once its pass is done.
            Assert.Equal(Cursors.Hand, cursor);
            // Cancel leaves the personal site and the chosen album as they were.
            Assert.Equal(FlickrPersonalSite.Album, flickr.PersonalSite);
            Assert.Equal(new[] { "101" }, flickr.ListMineAlbums);
            Close(form);
        }
    }
}
