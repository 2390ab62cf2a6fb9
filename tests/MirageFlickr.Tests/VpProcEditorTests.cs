/*
 * Tests for VpProcEditor and VpProcScore: loading "VPS1" text lists of procedures, saving and
 * reloading them, refusing broken input, and reading a value back from a drawn score bitmap. Each
 * test builds its input as ASCII bytes and passes it to LoadSourceCore, then checks the header and
 * procedure fields. Every test makes its own editor, so no state is shared between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.File;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Vp.Proc;
using BRANENO.Vp.Score;
using Xunit;
using static BRANENO.Vp.Proc.VpProcManager;

namespace MirageFlickr.Tests
{
    public class VpProcEditorTests
    {
        /// <summary>
        /// Allocates a CoreFileData the size of the array and copies the bytes in, so tests can
        /// load text from memory without going through a file.
        /// </summary>
        static bool Load(VpProcEditor ed, byte[] bytes)
        {
            var fd = new CoreFileData();
            fd.Alloc(bytes.Length);
            bytes.CopyTo(fd.Data, 0);
            return ed.LoadSourceCore(fd);
        }

        /// <summary>
        /// Joins "name=value" for each public field and leaves an empty entry for array fields, so
        /// one string comparison checks every scalar field while the tests compare arrays element
        /// by element.
        /// </summary>
        static string Fields(object o) =>
            string.Join("|", o.GetType().GetFields().Select(f => f.FieldType.IsArray ? "" : f.Name + "=" + f.GetValue(o)));

        [Fact]
        public void SaveAndLoad_KeepHeaderEveryFieldAndTableExpand()
        {
            var ed = new VpProcEditor();
            // The four P lines become procedures 0 to 3, and Procedure[1] is the kind-5 entry,
            // which the next test shows is named Low.
            Assert.True(Load(ed, Encoding.ASCII.GetBytes("VPS1\nP 1\nP 5\nP 2\nP 12\n")));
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
            // The reload reads the saved text back through CoreFileDT, so the round trip covers
            // both the writer and the file path.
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
                    // Joining name and category checks both values in one assert.
                    Assert.Equal(a.NameInt[j] + a.CategoryInt[j], b.NameInt[j] + b.CategoryInt[j]);
                    for (int r = 0; r < 3; r++) Assert.Equal(a.ParamInt[j, r], b.ParamInt[j, r]);
                }
                for (int j = 0; j < a.NumberOfTable; j++)
                {
                    Assert.Equal(a.NameTable[j] + a.CategoryTable[j], b.NameTable[j] + b.CategoryTable[j]);
                    for (int r = 0; r < 3; r++)
                        for (int k = 0; k < 256; k++)
                        {
                            // Only the first four ParamTable values of each row are compared,
                            // while all 256 TableExpand entries are compared.
                            if (k < 4) Assert.Equal(a.ParamTable[j, r, k], b.ParamTable[j, r, k]);
                            Assert.Equal(a.TableExpand[j, r, k], b.TableExpand[j, r, k]);
                        }
                }
            }
            // This confirms that the hand-edited expanded entry survived the reload and was not
            // replaced by values rebuilt from ParamTable.
            Assert.Equal(99, back.Procedure[1].TableExpand[0, 1, 7]);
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
            // With the row "0 50 0 100", the expansion starts at 0 at index 0 and ends at 255 at
            // index 255.
            Assert.Equal(0, low.TableExpand[0, 1, 0]);                    // linear 0..100%
            Assert.Equal(255, low.TableExpand[0, 1, 255]);
            Assert.Equal(255, low.TableExpand[1, 1, 0]);                  // Default's flat Filter table
            Assert.Equal(12, ed.Procedure[1].NumberOfInt);
        }

        [Fact]
        public void LoadSourceCore_RefusesDataThatIsNoProcedureList()
        {
            var ed = new VpProcEditor();
            Assert.True(Load(ed, Encoding.ASCII.GetBytes("VPS1\nP 1\nP 5\n")));
            // This load runs after a good load has succeeded, and the check below shows that the
            // failing load also drops the procedures loaded before.
            Assert.False(Load(ed, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }));
            Assert.Equal(0, ed.NumberOfProcedure);
        }

        /// <summary>
        /// Each line breaks one rule, and the whole text must be refused with no procedures left
        /// behind.
        /// </summary>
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

        // Get and Copy take procedures no list has named yet
        [Fact]
        public void GetAndCopy_TakeProceduresThatWereNeverNamed()
        {
            var ed = new VpProcEditor();
            var st = new VpProcSt();
            ed.Get(st);
            Assert.Equal("", st.NameProc);
            st.NameProc = "Low";
            // Copy overwrites st's name with the blank source's empty name, so it writes into the
            // instance it is called on.
            st.Copy(new VpProcSt());
            Assert.Equal("", st.NameProc);
        }

        // a score drawn with the score's own pieces: the header class, and Low's class with its
        // P_LowFlat value box (a bar of 20 out of 50) whose top-left pixel has gone to the frame
        [Fact]
        public void DecodeScore_ReadsAValueBoxWhoseFrameMissesACornerPixel()
        {
            var score = new VpProcScore(new CoreFileDT(), Path.GetTempPath());
            for (int i = 0; i < VpProcScore.NumberOfProperty; i++)
            {
                // Layer 0 is filled with the index i and layer 1 with 200, so each class and
                // property picture differs from the others.
                var pict = new CoreBitmapLayer(2);
                pict.Setup(6, 6, 3);
                pict.Set(i, 0);
                pict.Set(200, 1);
                score.SetupPictClass(i, pict);
                score.SetupPictProperty(i, pict);
            }
            // Loads one Low procedure so that the decoded value has a procedure to land in.
            Assert.True(Load(score, Encoding.ASCII.GetBytes("VPS1\nP 5\n")));
            CoreBitmapLayer layer = score.BitmapScore;
            // Sets up a 200 by 200 score with six layers and fills layer 3 with 255 as the
            // background.
            layer.Setup(200, 200, 6);
            layer.Set(255, 0, 3);
            // Draws the header class (0) and Low's class (5) at their positions on the score.
            score.EncodeAddClass(0, 30, 30, 1, 0, 190);
            score.EncodeAddClass(5, 170, 75, 1, 0, 90);
            var box = new CoreBitmapLayer(10);
            box.Setup(VpProcScore.ScoreVolumeSizeX, VpProcScore.ScoreVolumeSizeY, 4);
            box.Set(255, 3);
            // Draws a bar of 20 out of 50 into the value box, and the property is then looked up
            // by its name in TextProperty.
            score.EncodeBar(box, null, 20, 50);
            score.EncodeAddProperty(false, Array.IndexOf(score.TextProperty, "P_LowFlat"), box, 0, 74, out _, out _);
            layer.Set(VpProcScore.ColorProperty, 0, 3, new CoreRect(26, 32, 27, 33));
            Assert.True(score.DecodeScore(false));
            // The bar's 20 ends up in the middle slot of int 4 of the first procedure.
            Assert.Equal(20, score.Procedure[0].ParamInt[4, 1]);
        }
    }
}
