/*
 * Tests SVG path parsing, SVG save and reload, outline copy and append, and the spike transform.
 * Load writes a temporary SVG with one red path per argument, loads it and deletes the file.
 * Points flattens an outline's points into x, y pairs, and Invoke calls non-public CoreOutlineFunc
 * methods by name through reflection. The culture tests switch the thread to de-DE, where the
 * decimal separator is a comma, to show that number reading and writing ignore the culture; the
 * old culture is restored in finally.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BRANENO.Lib.Outline;
using Xunit;

namespace MirageFlickr.Tests
{
    public class LibOutlineTests
    {
        /// <summary>
        /// Only the first NumberOfPoint entries are used.
        /// </summary>
        static int[] Points(CoreOutline o) => o.Point.Take(o.NumberOfPoint).SelectMany(p => new[] { p.x, p.y }).ToArray();

        static CoreOutlineFunc Load(params string[] paths)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "<svg version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" width=\"400px\" height=\"400px\">\n" +
                    string.Concat(paths.Select(d => "<path fill=\"#FF0000\" d=\"" + d + "\"/>\n")) + "</svg>\n");
                var o = new CoreOutlineFunc();
                Assert.True(o.LoadSVG(file));
                return o;
            }
            finally { File.Delete(file); }
        }

        static void Invoke(CoreOutlineFunc o, string name, params object[] args) =>
            typeof(CoreOutlineFunc).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        [Fact]
        public void LoadSVGPath_ImplicitRelativeAndClosedSubpathsInAnyCulture()
        {
            var o = new CoreOutlineFunc();
            // The number -50 follows 40 with no space, and .5 has no leading digit, yet both must
            // start new numbers. The extra lineto coordinates carry on as further linetos.
            o.LoadSVGPath("M10 20L30 40-50 60 .5 70");              // implicit lineto led by '-' and '.'
            // The expected list reads as each straight segment adding two control points equal to
            // its ends and then the end point. The .5 becomes 0, so coordinates are truncated to
            // integers.
            Assert.Equal(new[] { 10, 20, 10, 20, 30, 40, 30, 40, 30, 40, -50, 60, -50, 60, -50, 60, 0, 70, 0, 70 }, Points(o));

            o = new CoreOutlineFunc();
            // With a relative moveto, the pair 5 5 is a relative lineto from (10, 20), giving (15,
            // 25).
            o.LoadSVGPath("m10 20 5 5");                             // pairs after m are relative lineto
            Assert.Equal(new[] { 10, 20, 10, 20, 15, 25, 15, 25 }, Points(o));

            o = new CoreOutlineFunc();
            o.LoadSVGPath("M10 20L30 40zm5 5");                      // after z the point is the subpath start
            Assert.Equal(2, o.NumberOfElement);
            // After z the current point goes back to the subpath start (10, 20), so m5 5 lands at
            // (15, 25). Element[1] is a point index, hence doubled to skip x, y pairs.
            Assert.Equal(new[] { 15, 25 }, Points(o).Skip(2 * o.Element[1]).ToArray());

            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // In de-DE, "2.5" must still read as 2.5, and 10.5 and 20.25 truncate to 10 and
                // 20.
                Assert.Equal(2.5f, CoreOutlineFunc.ToF("2.5", 0));
                o = new CoreOutlineFunc();
                o.LoadSVGPath("M10.5 20.25");
                Assert.Equal(new[] { 10, 20 }, Points(o));
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
        }

        [Fact]
        public void SaveSVG_CurvesReadBackTheSameInAnyCulture()
        {
            CoreOutlineFunc o = Load("M100,100C300,0 1300,0 1500,100L1500,1500L100,1500z");
            string file = Path.GetTempFileName();
            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            try
            {
                foreach (string culture in new[] { "en-US", "de-DE" })
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
                    // Each culture writes the file anew, and reading it back must give the same
                    // point count with each coordinate within 2.
                    Assert.True(o.SaveSVG(file, CoreOutline.BASE_OUTLINE, CoreOutline.BASE_OUTLINE));
                    var back = new CoreOutlineFunc();
                    Assert.True(back.LoadSVG(file));
                    Assert.Equal(o.NumberOfPoint, back.NumberOfPoint);
                    Assert.All(Points(o).Zip(Points(back), (a, b) => Math.Abs(a - b)), d => Assert.InRange(d, 0, 2));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = old;
                File.Delete(file);
            }
        }

        [Fact]
        public void CopyAndAppend_KeepFractalParametersAndLeaveTheSourceShapes()
        {
            CoreOutlineFunc src = Load("M0,0L100,0L100,100z");
            src.FractalP = 0.5;
            src.FractalD = 1.5;
            var copy = new CoreOutline();
            // Copy must carry over both fractal parameters.
            copy.Copy(src);
            Assert.Equal(0.5, copy.FractalP);
            Assert.Equal(1.5, copy.FractalD);

            CoreOutlineFunc dst = Load("M0,0L50,0L50,50z");
            // Append is non-public, so it is called by reflection.
            Invoke(dst, "Append", src);
            Assert.Equal(2, dst.NumberOfGeo);
            // The appended shape's PointOfElement becomes 1 in dst, while src keeps 0, so Append
            // changes only its own copy.
            Assert.Equal(1, dst.Geo[1].PointOfElement);
            Assert.Equal(0, src.Geo[0].PointOfElement);
        }

        [Fact]
        public void LoadSVGAndTransSpike_ScaleEveryShapeAndSubpathIntoTheOutline()
        {
            const string twoSquares = "M0,0L100,0L100,100L0,100zM200,200L300,200L300,300L200,300z";
            CoreOutlineFunc o = Load(twoSquares);
            // Both subpaths of the single path go into the first shape, as two elements.
            Assert.Equal(2, o.Geo[0].NumberOfElement);
            // Loading scales the 400px SVG coordinates so that every one lies within
            // 0..BASE_OUTLINE.
            Assert.All(Points(o), v => Assert.InRange(v, 0, CoreOutline.BASE_OUTLINE));

            o = Load(twoSquares, "M0,300L50,300L50,350z");
            // TransSpike runs on a fresh instance and changes the outline passed in. Each shape
            // keeps its element count, 2 and 1, and every coordinate stays within 0..BASE_OUTLINE.
            Invoke(new CoreOutlineFunc(), "TransSpike", o, 0.2, 0.5);
            Assert.Equal(new[] { 2, 1 }, new[] { o.Geo[0].NumberOfElement, o.Geo[1].NumberOfElement });
            Assert.All(Points(o), v => Assert.InRange(v, 0, CoreOutline.BASE_OUTLINE));
        }
    }
}
