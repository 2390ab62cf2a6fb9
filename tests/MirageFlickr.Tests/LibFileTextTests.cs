/*
 * Tests picture-folder path building, file load, save and resource load, ANSI byte-string number
 * parsing and formatting, Unicode string copy, and image-grid layout in a tiny PictureBox. The
 * file test points XDG_CONFIG_HOME at a temporary folder whose user-dirs.dirs names a pics
 * subfolder there. Picture lookups therefore land in that folder, and the finally block restores
 * the variable and deletes the folder.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BRANENO.Lib.ControlDT;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.String;
using Xunit;

namespace MirageFlickr.Tests
{
    public class LibFileTextTests
    {
        [Fact]
        public void CoreFileDT_PicturePathsSaveAndResourceLoad()
        {
            // A fresh Guid-named folder keeps parallel or repeated runs from meeting each other's
            // files.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The old value is kept so the finally block can put it back; if it was unset, setting
            // null removes the variable again.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "pics"));
                File.WriteAllText(Path.Combine(folder, "user-dirs.dirs"), "XDG_PICTURES_DIR=\"" + folder + "/pics\"\n");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);     // Mono's My Pictures
                File.WriteAllBytes(Path.Combine(folder, "pics", "sign.png"), new byte[] { 1, 2, 3, 4, 5 });

                // Both overloads must resolve, the full file name and the base name plus
                // extension, and the second one gives the path that is loaded.
                Assert.True(CoreFileDT.MakePath(out string path, "sign.png", CoreFileDT.LocationType.Picture));
                Assert.True(CoreFileDT.MakePath(out path, "sign", "png", CoreFileDT.LocationType.Picture));

                var fdt = new CoreFileDT();                                           // 5 bytes into the 16-byte buffer
                Assert.True(fdt.Load(path));
                string copy = Path.Combine(folder, "copy.png");
                // The copy must hold exactly the 5 loaded bytes, not the whole buffer.
                Assert.True(fdt.Save(copy));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(copy));

                Assert.True(fdt.LoadResource(typeof(CoreFileDT).Assembly, "MirageFlickr.Assets.Up.png"));
                // A missing resource name must return false, not throw.
                Assert.False(fdt.LoadResource(typeof(CoreFileDT).Assembly, "MirageFlickr.Assets.NoSuch.png"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                // An IOException while cleaning up is ignored so it cannot fail the test.
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void CoreAnsiText_NumbersStopAtTheTerminatorAndKeepTheirOffset()
        {
            var values = new int[3];
            // Parsing splits on commas and stops at the NUL byte, filling all three slots.
            CoreAnsiText.StringToArray(values, Encoding.ASCII.GetBytes("1,2,3\0"), 3);
            Assert.Equal(new[] { 1, 2, 3 }, values);
            // C# has no octal escapes, so "\07" is NUL followed by '7'. Parsing must stop at the
            // NUL and give 42, not 427.
            Assert.Equal(42, CoreAnsiText.StringToInt(Encoding.ASCII.GetBytes("42\07")));

            byte[] buff = Encoding.ASCII.GetBytes("ab:\0\0\0\0\0");
            // The number is written after the "ab:" prefix, at offset 3, and Length counts bytes
            // up to the first NUL, so 5 bytes read back as "ab:42".
            CoreAnsiText.IntToString(buff, 42, 0, 3);
            Assert.Equal("ab:42", Encoding.ASCII.GetString(buff, 0, CoreAnsiText.Length(buff)));
            buff = Encoding.ASCII.GetBytes("ab:\0\0\0\0\0");
            // A whole double is written with no decimal part.
            CoreAnsiText.DoubleToString(buff, 2, 0, 3);
            Assert.Equal("ab:2", Encoding.ASCII.GetString(buff, 0, CoreAnsiText.Length(buff)));

            string dst = "old";
            CoreUnicodeText.Copy(ref dst, "new");
            Assert.Equal("new", dst);
        }

        [Fact]
        public void CoreGuiSelectImage_LayoutInABoxTooSmallForAnyImage()
        {
            using (var picture = new PictureBox { Width = 3, Height = 2 })
            {
                var select = new CoreGuiSelectImage();
                select.Setup(picture, 1, 4, 3, 10, 1, 0);                           // one 4:3 image, space 1
                select.MakeLayout();
                // The box is too small to hold the image plus spacing, so the computed image width
                // must drop to 0.
                Assert.Equal(0, select.ImageSize.Width);
            }
        }
    }
}
