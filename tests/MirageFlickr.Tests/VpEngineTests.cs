using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BRANENO.App.MirageFlickr;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.File;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.Table;
using BRANENO.Vp.Base;
using BRANENO.Vp.Blur;
using BRANENO.Vp.Low;
using BRANENO.Vp.Proc;
using Xunit;

namespace MirageFlickr.Tests
{
    public class VpEngineTests
    {
        // a horizontal colour gradient with a dark square in it
        static CoreBitmapLayer Photo(int w, int h)
        {
            var layer = new CoreBitmapLayer(10);
            layer.Setup(w, h, 3);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool square = x > w / 3 && x < w / 2 && y > h / 3 && y < 2 * h / 3;
                    int i = layer.GetIndex(x, y, 0);
                    layer.Bitmap[i] = (byte)(square ? 20 : 255 * x / w);
                    layer.Bitmap[i + 1] = (byte)(square ? 30 : 255 * y / h);
                    layer.Bitmap[i + 2] = (byte)(square ? 40 : 200);
                }
            return layer;
        }

        static bool Same(CoreBitmapLayer a, CoreBitmapLayer b)
        {
            for (int y = 0; y < a.SizeY; y++)
                for (int x = 0; x < a.SizeX; x++)
                    for (int k = 0; k < 3; k++)
                        if (a.Bitmap[a.GetIndex(x, y, k)] != b.Bitmap[b.GetIndex(x, y, k)])
                            return false;
            return true;
        }

        // runs a .vps text through VpBase.Entry on canvas (a copy of the 64x48 photo when null)
        static CoreBitmapLayer Paint(string vps, int[] request, CancellationToken token,
            IProgress<int> progress = null, CoreBitmapLayer canvas = null)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(vps);
            var fd = new CoreFileData();
            fd.Alloc(bytes.Length);
            bytes.CopyTo(fd.Data, 0);
            var list = new VpProcEditor();
            Assert.True(list.LoadSourceCore(fd));
            if (canvas == null)
            {
                canvas = new CoreBitmapLayer(10);
                canvas.Setup(Photo(64, 48));
            }
            var setting = new VpSettingSt
            {
                FileData = fd, Canvas = canvas, SizeCanvasX = canvas.SizeX, SizeCanvasY = canvas.SizeY,
                IndexLayerB = 0, IndexLayerG = 1, IndexLayerR = 2, SizeAbstract = 64,
                Request = request, FocusRect = new CoreRect[8], RequireMakeAbstract = true,
                ProcOnDevelop = list, Progress = progress, CancelToken = token
            };
            new VpBase().Entry(setting);
            return canvas;
        }

        class CancelOnReport : IProgress<int>
        {
            public CancellationTokenSource Source = new CancellationTokenSource();
            public int Reports;
            public void Report(int percent) { Reports++; Source.Cancel(); }
        }

        // J3: with one painter enabled in the settings, ExeVp draws that one; each of the 17 turns the
        // photo into a painting of its own. The 17th paints from its slot's Slot17_OR.vps, which a
        // first run must fill from Mirage.vps before the slot folders enter the cache. Mono takes
        // the app data root from XDG_CONFIG_HOME, so the run writes into a fresh temporary folder.
        [Fact]
        public void J3_EachOfThe17PaintersPaintsItsOwnPaintingAndOnlyTheEnabledOneIsDrawn()
        {
            string appData = Path.Combine(Path.GetTempPath(), "VpEngineTests" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            try
            {
                var app = new AppMirageFlickr("key", "secret");
                app.LoadSetting(Path.Combine(app.PathAppData, "none.dat"));
                MethodInfo exeVp = typeof(AppMirageFlickr).GetMethod("ExeVp", BindingFlags.NonPublic | BindingFlags.Instance);
                CoreBitmapLayer photo = Photo(160, 120);
                var paintings = new CoreBitmapLayer[17];
                for (int p = 0; p < 17; p++)
                {
                    for (int i = 0; i < 32; i++)
                        app.SettingMirage.AppearPainter[i] = (i == p) ? 1 : 0;
                    app.SetupAppearPainter(false);
                    app.NewData.LayerMotif = photo;
                    app.NewData.LayerPaint = paintings[p] = new CoreBitmapLayer(10);
                    Assert.Equal(p, (int)exeVp.Invoke(app, null));
                    Assert.Equal(photo.SizeX, paintings[p].SizeX);
                    Assert.False(Same(photo, paintings[p]), "painter " + p);
                    for (int q = 0; q < p; q++)
                        Assert.False(Same(paintings[q], paintings[p]), "painters " + q + " and " + p);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                if (Directory.Exists(appData))
                    Directory.Delete(appData, true);
            }
        }

        [Fact]
        public void Entry_CancelStops_AndAnEmptyListLeavesThePhoto()
        {
            const string list = "VPS1\nP 1\nP 5\nI 1 3 3 3\nP 11\nI 3 2 2 2\n";
            int[] normal = { 50, 50, 50, 50, 50, 50, 50, 50 };
            CoreBitmapLayer photo = Photo(64, 48);
            Assert.True(Same(photo, Paint("VPS1\n", normal, CancellationToken.None)));
            Assert.False(Same(photo, Paint(list, normal, CancellationToken.None)));

            var progress = new CancelOnReport();
            var canvas = new CoreBitmapLayer(10);
            canvas.Setup(photo);
            Assert.ThrowsAny<OperationCanceledException>(() => Paint(list, normal, progress.Source.Token, progress, canvas));
            Assert.Equal(1, progress.Reports);
            Assert.True(Same(photo, canvas));
        }

        // a uniform canvas of VpBase's layout (12 channels, margin 10) stays uniform up to its borders:
        // Filter's slit scan on a canvas shorter than the stroke (no direction stays inside) keeps
        // the colour, Low's symmetric filter keeps the palette code
        [Fact]
        public void Modules_KeepAUniformCanvasUniformUpToItsBorders()
        {
            var canvas = new CoreBitmapLayer(10);
            canvas.Setup(12, 9, 12);
            canvas.Set(90, 0, 6);
            canvas.Set(4, 6);
            var common = new VpCommonParam { Canvas = canvas };
            var t = new CoreTable();
            new VpBlur().Exe(new VpBlurParam { Common = common, SlickLoop = 1, SlickDir = 8, SlickLen = 40, SlickCapa = 255,
                TblWight = t, TblBlurLH = t, TblBlurRgbL = t, TblBlurRgbH = t, TblSoftCapa = t, TblSlickLen = t, TblSlickCapa = t, TblSpot = t });
            new VpLow().Symmetric(new VpLowParam { Common = common, FilterSymmetric = 1, TblFilter = t });
            for (int y = 0; y < canvas.SizeY; y++)
                for (int x = 0; x < canvas.SizeX; x++)
                {
                    Assert.Equal(90, canvas.Bitmap[canvas.GetIndex(x, y, 2)]);
                    Assert.Equal(4, canvas.Bitmap[canvas.GetIndex(x, y, 6)]);
                }
        }

        // Ground paints the flat colour of ints 2-4 (category material, request 1): a request below
        // 50 interpolates between the subtle and the normal range, from 50 between the normal and
        // the intense one; the other categories' requests do not move it.
        [Theory]
        [InlineData(25, 60)]
        [InlineData(75, 160)]
        public void Entry_TakesEachValueFromTheRangeItsRequestPicks(int request, int red)
        {
            const string ground = "VPS1\nP 4\nI 2 10 110 210\nT 0 0 -1 0 0  0 -1 0 0  0 -1 0 0\n";
            CoreBitmapLayer canvas = Paint(ground, new[] { 0, request, 0, 100, 0, 100, 0, 0 }, CancellationToken.None);
            Assert.Equal(red, canvas.Bitmap[canvas.GetIndex(5, 5, 2)]);
            Assert.Equal(255, canvas.Bitmap[canvas.GetIndex(40, 30, 1)]);
        }
    }
}
