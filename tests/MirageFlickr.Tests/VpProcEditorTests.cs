using System.IO;
using System.Linq;
using System.Text;
using BRANENO.Lib.Argument;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.File;
using BRANENO.Lib.FileDT;
using BRANENO.Vp.Brush;
using BRANENO.Vp.Proc;
using Xunit;
using static BRANENO.Vp.Proc.VpProcManager;

namespace MirageFlickr.Tests
{
    public class VpProcEditorTests
    {
        static VpProcSt Proc(VpProcEditor ed, int code)
        {
            var st = new VpProcSt { ProcedureCode = code };
            ed.Default(st);
            return st;
        }

        static VpProcEditor List(params int[] codes)
        {
            var ed = new VpProcEditor();
            foreach (int c in codes)
            {
                ed.PointOfProcedure = ed.NumberOfProcedure;   // append
                ed.Insert(Proc(ed, c));
            }
            return ed;
        }

        static bool Load(VpProcEditor ed, byte[] bytes)
        {
            var fd = new CoreFileData();
            fd.Alloc(bytes.Length);
            bytes.CopyTo(fd.Data, 0);
            return ed.LoadSourceCore(fd);
        }

        static string Fields(object o) =>
            string.Join("|", o.GetType().GetFields().Select(f => f.FieldType.IsArray ? "" : f.Name + "=" + f.GetValue(o)));

        [Fact]
        public void SaveAndLoad_KeepHeaderEveryFieldAndTableExpand()
        {
            var ed = List(1, 5, 2, 12);
            ed.Header.Title = "My painter";
            ed.Header.Description = "two\nlines";
            ed.Header.CodeSign = "abc=";
            ed.Header.SignatureScale = 750;
            var low = ed.Procedure[1];
            low.ParamInt[1, 0] = 8; low.ParamInt[1, 2] = 15; low.CategoryInt[1] = 3; low.NameInt[1] = "Max pal";
            low.ParamTable[0, 2, 1] = -1;                                  // an invalid range
            low.TableExpand[0, 1, 7] = 99;                                 // a score edit
            ed.Procedure[2].NameProc = "Colour map";
            ed.Procedure[3].NumberOfInt = 27;                              // counts other than the schema's
            ed.Procedure[3].ParamInt[26, 1] = -5;
            string path = Path.GetTempFileName();
            ed.SaveSource(path);
            var fdt = new CoreFileDT();
            fdt.Load(path);

            var back = new VpProcEditor();
            Assert.True(back.LoadSourceCore(fdt.FileData));
            Assert.Equal(Fields(ed.Header), Fields(back.Header));
            Assert.Equal(ed.NumberOfProcedure, back.NumberOfProcedure);
            for (int i = 0; i < ed.NumberOfProcedure; i++)
            {
                VpProcSt a = ed.Procedure[i], b = back.Procedure[i];
                Assert.Equal(Fields(a), Fields(b));
                for (int j = 0; j < a.NumberOfInt; j++)
                {
                    Assert.Equal(a.NameInt[j] + a.CategoryInt[j], b.NameInt[j] + b.CategoryInt[j]);
                    for (int r = 0; r < 3; r++) Assert.Equal(a.ParamInt[j, r], b.ParamInt[j, r]);
                }
                for (int j = 0; j < a.NumberOfTable; j++)
                {
                    Assert.Equal(a.NameTable[j] + a.CategoryTable[j], b.NameTable[j] + b.CategoryTable[j]);
                    for (int r = 0; r < 3; r++)
                        for (int k = 0; k < 256; k++)
                        {
                            if (k < 4) Assert.Equal(a.ParamTable[j, r, k], b.ParamTable[j, r, k]);
                            Assert.Equal(a.TableExpand[j, r, k], b.TableExpand[j, r, k]);
                        }
                }
            }
            Assert.Equal(99, back.Procedure[1].TableExpand[0, 1, 7]);

            // the header also travels as a CoreArgument (score binary block); empty strings come back empty
            var args = new CoreArgument();
            args.SetStart();
            ed.Header.Url = "";
            ed.SetHeader(args);
            var fd = new CoreFileData();
            args.SaveCore(fd);
            var args2 = new CoreArgument();
            Assert.True(args2.LoadCore(fd));
            back.Header.Url = "stale";
            back.GetHeader(args2);
            Assert.Equal(Fields(ed.Header), Fields(back.Header));
        }

        [Fact]
        public void LoadSourceCore_ReadsAHandWrittenListWithDefaultsAndComputedTables()
        {
            var ed = new VpProcEditor();
            Assert.True(Load(ed, Encoding.ASCII.GetBytes(
                "VPS1\n# Low then Filter\nH Title Sample one\nP 5\nI 1 8 12 15\nT 0 0 50 0 100  0 50 0 100  0 50 0 100\nP 11\n")));
            Assert.Equal(2, ed.NumberOfProcedure);
            Assert.Equal("Sample one", ed.Header.Title);
            var low = ed.Procedure[0];
            Assert.Equal("Low", low.NameProc);
            Assert.Equal(4, low.ParamInt[0, 1]);
            Assert.Equal(new[] { 8, 12, 15 }, new[] { low.ParamInt[1, 0], low.ParamInt[1, 1], low.ParamInt[1, 2] });
            Assert.Equal(0, low.TableExpand[0, 1, 0]);                    // linear 0..100%
            Assert.Equal(255, low.TableExpand[0, 1, 255]);
            Assert.Equal(255, low.TableExpand[1, 1, 0]);                  // Default's flat Filter table
            Assert.Equal(12, ed.Procedure[1].NumberOfInt);
        }

        [Theory]
        [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 })]
        [InlineData(new byte[] { 1, 2, 3, 255, 0, 10, 86, 80 })]
        public void LoadSourceCore_RefusesDataThatIsNoProcedureList(byte[] bytes)
        {
            var ed = List(1, 5);
            Assert.False(Load(ed, bytes));
            Assert.Equal(0, ed.NumberOfProcedure);
        }

        [Theory]
        [InlineData("VPS1\nP 16\n")]                         // unknown kind
        [InlineData("VPS1\nI 0 1 2 3\n")]                    // value before any procedure
        [InlineData("VPS1\nP 6\nI 1 1 1 1\n")]               // past the kind's count
        [InlineData("VPS1\nP 5\nT 0 0 50 0\n")]              // short table
        [InlineData("VPS1\nP 5\nE 0 1 300\n")]               // not a byte
        [InlineData("VPS1\nH Colour red\n")]                 // no such header field
        public void LoadSourceCore_RefusesMalformedLines(string text)
        {
            var ed = new VpProcEditor();
            Assert.False(Load(ed, Encoding.ASCII.GetBytes(text)));
            Assert.Equal(0, ed.NumberOfProcedure);
        }

        [Fact]
        public void InsertAndDel_KeepOrderAndCounts()
        {
            var ed = new VpProcEditor();
            ed.SetPoint(0);                                    // empty list: SetPoint gives -1
            ed.Insert(Proc(ed, 10));
            ed.SetPoint(0);
            var brush = Proc(ed, 12);
            ed.Insert(brush);
            ed.SetPoint(1);
            ed.Insert(Proc(ed, 13));
            Assert.Equal(1, ed.PointOfProcedure);
            Assert.Equal(new[] { 12, 13, 10 }, ed.Procedure.Take(ed.NumberOfProcedure).Select(p => p.ProcedureCode));
            Assert.NotSame(brush, ed.Procedure[0]);
            ed.SetPoint(0);
            ed.Del();
            Assert.Equal(new[] { 13, 10 }, ed.Procedure.Take(ed.NumberOfProcedure).Select(p => p.ProcedureCode));
            Assert.Equal(PROC_MAX, ed.Procedure.Length);

            var big = new VpProcEditor();                      // past PROC_MAX the list grows
            Assert.True(Load(big, Encoding.ASCII.GetBytes("VPS1\n" + string.Concat(Enumerable.Repeat("P 9\n", PROC_MAX + 2)))));
            big.SetPoint(3);
            big.Insert(Proc(big, 1));
            Assert.Equal(PROC_MAX + 3, big.NumberOfProcedure);
            Assert.Equal(9, big.Procedure[PROC_MAX + 2].ProcedureCode);
        }

        [Fact]
        public void Default_GivesEachKindItsModuleSchema()
        {
            var ed = new VpProcEditor();
            int[] ints = { 2, 12, 9, 23, 6, 1, 18, 30, 7, 6, 12, 26, 11, 7, 4 };
            int[] tables = { 1, 18, 1, 3, 2, 1, 6, 3, 1, 7, 8, 2, 4, 5, 7 };
            for (int code = 1; code < PROC_NUM; code++)
            {
                var st = Proc(ed, code);
                Assert.Equal(ed.NameProc[code], st.NameProc);
                Assert.Equal(ints[code - 1], st.NumberOfInt);
                Assert.Equal(tables[code - 1], st.NumberOfTable);
            }
            // indices the score's DefineOverride names
            Assert.Equal("FocusDiffusion", Proc(ed, 1).NameInt[1]);
            Assert.Equal("Relax", Proc(ed, 3).NameInt[8]);
            Assert.Equal("Scale", Proc(ed, 4).NameInt[11]);
            Assert.Equal("AddL", Proc(ed, 12).NameInt[22]);
            Assert.Equal("MinVariance", Proc(ed, 13).NameTable[0]);
            var brush = Proc(ed, 12);
            Assert.Equal(REQUEST_INVALID, brush.CategoryInt[0]);       // name index is no request value
            Assert.Equal(REQUEST_TOUCH, brush.CategoryInt[5]);
            Assert.Equal(255, brush.TableExpand[1, 1, 0]);             // Texture flat 100%, computed
        }

        [Fact]
        public void BrushEncode_DecodesBackThroughTheBrsFile()
        {
            var layer = new CoreBitmapLayer(3);
            layer.Setup(300, 6, 3);
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 300; x++)
                {
                    int i = layer.GetIndex(x, y, 0);
                    layer.Bitmap[i + 1] = (byte)(x % 3 == 0 ? 200 : 64);        // columns: Y runs
                    layer.Bitmap[i + 2] = (byte)(y < 2 ? 0 : 252);              // rows of 300: X runs past 255
                }
            var brush = new VpBrush();
            brush.Encode(layer, 252);
            Assert.Equal(new[] { 0, 2, 1 }, new[] { brush.Head.DirH, brush.Head.DirT, brush.Head.DirM });
            var fd = new CoreFileData();
            brush.SaveCore(fd);
            fd.AddIntoCache("t.brs", fd.Data, fd.Data.Length);           // the Set* calls leave Size alone

            var back = new VpBrush();
            Assert.True(back.Load(fd, "t.brs", new CoreBitmapLayer(3), 50, 2));
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 300; x++)
                {
                    int i = back.Bitmap.GetIndex(x, y, 0), k = layer.GetIndex(x, y, 0);
                    Assert.Equal(layer.Bitmap[k + 1] | 1, back.Bitmap.Bitmap[i + 1]);
                    Assert.Equal(layer.Bitmap[k + 2] == 0 ? 0 : 253, back.Bitmap.Bitmap[i + 2]);
                }
        }
    }
}
