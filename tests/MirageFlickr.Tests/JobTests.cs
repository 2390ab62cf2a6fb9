using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
        readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string OldCatalogue = Environment.GetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE");
        readonly string OldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        const string RedBoat = "Red boat\r\nby Ann", OldOak = "Old oak\r\nby Bob";

        public JobTests()
        {
            Directory.CreateDirectory(Folder);
            Photo("harbour.jpg", Color.Red, Color.Blue);
            Photo("tree.jpg", Color.Green, Color.Yellow);
            File.WriteAllText(Path.Combine(Folder, "photos.tsv"),
                "1\t10@N01\tAnn\tRed boat\tMorning in the harbour\tsea boat\t4\t2020-05-01\t0\t1\t1\t1\tharbour.jpg\n" +
                "2\t11@N01\tBob\tOld oak\tIn the park\ttree\t5\t2019-10-12\t0\t1\t1\t1\ttree.jpg\n" +
                "3\t12@N01\tCid\tOak painted\tA mirage\ttree mirage\t4\t2019-10-13\t0\t1\t1\t1\ttree.jpg\n");
            Environment.SetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE", Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE", OldCatalogue);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", OldConfig);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        void Photo(string name, Color from, Color to)
        {
            using (Bitmap bitmap = new Bitmap(320, 240))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.FillRectangle(new LinearGradientBrush(new Rectangle(0, 0, 320, 240), from, to, 45f), 0, 0, 320, 240);
                g.FillEllipse(Brushes.White, 80, 60, 160, 120);
                bitmap.Save(Path.Combine(Folder, name), ImageFormat.Jpeg);
            }
        }

        static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        static string Text(string name)
        {
            return new System.Resources.ResourceManager("MirageFlickr.ResourceBraneno", typeof(FormMirageFlickr).Assembly).GetString(name);
        }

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
            FormMirageFlickr form = new FormMirageFlickr(false);
            form.Show();
            return form;
        }

        static void Close(FormMirageFlickr form)
        {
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
            int i = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (i < steps.Length && top != null && top.GetType().Name == steps[i].type)
                {
                    Action<Form> act = steps[i++].act;
                    top.BeginInvoke((Action)(() => act(top)));
                }
                if (i == steps.Length) timer.Stop();
            };
            timer.Start();
        }

        static (string, Action<Form>) On<T>(Action<T> act) where T : Form
        {
            return (typeof(T).Name, f => act((T)f));
        }

        static (string, Action<Form>) Message(List<string> seen)
        {
            return ("MessageBoxForm", f => { seen.Add(Get<string>(f, "msgbox_text")); f.Close(); });
        }

        [Fact]
        public void J1_StartShowsTheWaitRingAndOnFirstRunTheConcept()
        {
            FormMirageFlickr form = Start();
            Assert.Equal(Text("MessageWait"), Get<Label>(form, "labelWait").Text);
            Assert.True(Get<PictureBox>(form, "pictureProgRing").Visible);
            Assert.NotNull(Get<PictureBox>(form, "pictureProgRing").Image);
            Label title = Get<Label>(form, "labelTitle");
            Assert.True(title.Visible);
            Assert.Equal(Text("Concept"), title.Text);
            Assert.Same(Get<PictureBox>(form, "pictureBoxMotif"), Get<PictureBox>(form, "pictureProgRing").Parent);
            Close(form);
        }

        [Fact]
        public void J2_SlideshowShowsAPaintingOfACataloguePhotoWithItsMotifAndLicence()
        {
            FormMirageFlickr form = Start();
            Assert.True(Pump(() => Get<PictureBox>(form, "pictureBoxPaint").Image != null && Info(form).Length > 0));
            Assert.Contains(Info(form), new[] { RedBoat, OldOak });
            Assert.NotNull(Get<PictureBox>(form, "pictureBoxMotif").Image);
            Assert.Same(Get<Image>(form, Info(form) == RedBoat ? "ImageCC_BY" : "ImageCC_BY_SA"), Get<PictureBox>(form, "pictureBoxCC").Image);
            Close(form);
        }

        [Fact]
        public void J4_KeywordBringsOnlyMatchingPhotosAndNoMatchShowsMotifNotFound()
        {
            FormMirageFlickr form = Start();
            Get<TextBox>(form, "textBoxKeyword").Text = "oak";
            Assert.True(Pump(() => Info(form).Length > 0));
            Assert.Equal(OldOak, Info(form));
            FlickrMirageData data = new FlickrMirageData();
            for (int i = 0; i < form.MirageFlickr.NumberOfHistory; i++)
            {
                form.MirageFlickr.GetData(data, i);
                Assert.Equal("Old oak", data.DataMotif.Title);
            }

            Get<TextBox>(form, "textBoxKeyword").Text = "volcano";
            Label wait = Get<Label>(form, "labelWait");
            Assert.True(Pump(() => wait.Text == Text("MotifNotFound") && wait.Visible));
            Assert.Null(Get<PictureBox>(form, "pictureBoxPaint").Image);
            Close(form);
        }

        [Fact]
        public void J5_PrevWalksBackAndPausesNextWalksForwardAndResumes()
        {
            FormMirageFlickr form = Start();
            Assert.True(Pump(() => Get<int>(form, "PointOfHistory") >= 1 && !Get<bool>(form, "IsTransition")));
            int newest = Get<int>(form, "PointOfHistory");
            FlickrMirageData history = new FlickrMirageData();

            Get<Button>(form, "buttonPrev").PerformClick();
            Assert.Equal(newest - 1, Get<int>(form, "PointOfHistory"));
            form.MirageFlickr.GetData(history, newest - 1);
            Assert.Same(history.DataMotif, Get<FlickrMirageData>(form, "MirageData").DataMotif);
            Assert.False(Get<bool>(form, "IsPoling"));

            Get<Button>(form, "buttonNext").PerformClick();
            Assert.Equal(newest, Get<int>(form, "PointOfHistory"));
            form.MirageFlickr.GetData(history, newest);
            Assert.Same(history.DataMotif, Get<FlickrMirageData>(form, "MirageData").DataMotif);
            while (Get<int>(form, "PointOfHistory") < form.MirageFlickr.NumberOfHistory - 1)
                Get<Button>(form, "buttonNext").PerformClick();
            Assert.False(Get<bool>(form, "IsPoling"));
            Get<Button>(form, "buttonNext").PerformClick();
            Assert.True(Get<bool>(form, "IsPoling"));
            Close(form);
        }

        [Fact]
        public void J6_SettingsOkAppliesIntervalResolutionAndPaintersCancelLeavesThem()
        {
            FormMirageFlickr form = Start();
            OnDialogs(On<FormSetting>(f =>
            {
                Get<ComboBox>(f, "comboTime").SelectedIndex = 1;
                Get<ComboBox>(f, "comboReso").SelectedIndex = 2;
                CheckedListBox painters = Get<CheckedListBox>(f, "listBoxPainter");
                for (int i = 0; i < painters.Items.Count; i++)
                    painters.SetItemChecked(i, i == 3);
                Get<Button>(f, "buttonOK").PerformClick();
            }));
            Get<Button>(form, "buttonSetting").PerformClick();
            FlickrMirageSetting setting = form.MirageFlickr.SettingMirage;
            Assert.Equal(10, setting.IntervalFrame);
            Assert.Equal(FlickrResolution.P2048, form.MirageFlickr.Flickr.Resolution);
            Assert.Equal(Enumerable.Range(0, 17).Select(i => i == 3 ? 1 : 0), setting.AppearPainter.Take(17));

            Assert.True(Pump(() => Get<PictureBox>(form, "pictureBoxPaint").Image != null && !Get<bool>(form, "IsTransition")));
            Assert.Equal(3, Get<FlickrMirageData>(form, "MirageData").IndexPainter);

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
            Assert.Equal(new[] { Text("MessageNoRegist"), Text("MessageRegistNg") }, messages);
            Assert.Equal(0, tab);
            Assert.False(form.MirageFlickr.SettingMirage.IsRegistered);
            Close(form);
        }

        // Mono 6.8 on 64 bits never reads Maximized back from X (it passes _NET_WM_STATE as 32-bit
        // items where Xlib takes longs), and Xvfb has no window manager: the maximized layout and
        // full screen (and the close and normal buttons shown there) cannot run here, only the
        // maximize button's own part.
        [Fact]
        public void J8_MaxTakesTheBorderAway()
        {
            FormMirageFlickr form = Start();
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            Get<Button>(form, "buttonMax").PerformClick();
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Close(form);
        }

        [Fact]
        public void J11_ClosingAndStartingAgainRestoresBoundsKeywordAndLastPainting()
        {
            FormMirageFlickr form = Start();
            form.SetBounds(40, 30, 720, 560);
            Get<TextBox>(form, "textBoxKeyword").Text = "oak";
            Assert.True(Pump(() => Info(form) == OldOak && !Get<bool>(form, "IsTransition")));
            Close(form);

            form = Start();
            Assert.Equal(new Rectangle(40, 30, 720, 560), form.Bounds);
            Assert.Equal("oak", Get<TextBox>(form, "textBoxKeyword").Text);
            Assert.Equal(OldOak, Info(form));
            Assert.NotNull(Get<PictureBox>(form, "pictureBoxPaint").Image);
            Assert.Equal(1, form.MirageFlickr.SettingMirage.TimesExe);
            Assert.False(Get<Label>(form, "labelTitle").Visible);
            Close(form);
        }
    }
}
