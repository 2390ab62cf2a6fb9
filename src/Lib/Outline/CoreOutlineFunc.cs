/*
 * Loads simple SVG files line by line into the inherited outline store and writes the store back
 * out as SVG paths. In that store, Geo entries own ranges of Element entries, and each Element
 * owns a run of Point entries laid out as one start point followed by triples of control, control
 * and end point. Parsing helpers pull numbers, hex colours and attributes out of raw text, and
 * AddGeo, AddElement, AddPoint and FinishGeo must be called in that nesting order so that each
 * Geo's element count is fixed when the next Geo starts. DrawLayer maps the outline through its
 * rotation, scale and offset into bitmap space, flattens each cubic segment into PointPolygon and
 * hands it to CorePolygon for filling. The remaining methods rebuild or move the stored points:
 * flattening curves, fitting into the BASE_OUTLINE square, noise, spiral, radial, bilinear and
 * smoothing deformations, spikes, and appending a transformed outline.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using BRANENO.Lib.Color;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Polygon;

namespace BRANENO.Lib.Outline
{
    /// <summary>
    /// Instance state such as the pen position, the flattening buffer and the bounds is reused from
    /// call to call, so each operation overwrites what the previous one left there.
    /// </summary>
    public class CoreOutlineFunc : CoreOutline
    {
        /// <summary>
        /// Polygon filler that receives each flattened element from DrawLayer through Decode.
        /// </summary>
        CorePolygon PolygonControl;
        /// <summary>
        /// Bounding box of every point accepted into PointPolygon; AddPointPolygon grows it and
        /// ClearModified resets it.
        /// </summary>
        CoreRect Modified;
        /// <summary>
        /// Path of the last file passed to LoadSVG; it is only used to label the overflow messages.
        /// </summary>
        string PathFile;
        /// <summary>
        /// Box around the sampled curve points. GetPolygonPoint rebuilds it, and AdjustScale uses
        /// it to normalise coordinates.
        /// </summary>
        CoreRect Bound;
        /// <summary>
        /// Current pen position while path or polygon data is parsed; relative commands add to it.
        /// </summary>
        float SvgPosX, SvgPosY;
        /// <summary>
        /// Second control point of the previous C or S command, which a following S reflects
        /// through the pen position.
        /// </summary>
        float SvgAncX, SvgAncY;
        /// <summary>
        /// Set only by C and S, and cleared by M, L, H, V and Z, so an S that follows any of those
        /// uses the pen position as its first control point.
        /// </summary>
        bool SvgIsAnc;
        /// <summary>
        /// Scratch colour used to convert a fill to HSL and back when a colour table is active.
        /// </summary>
        CoreColor Color;
        /// <summary>
        /// Id of the most recent g element; AddGeo falls back to it for shapes that have no id of
        /// their own.
        /// </summary>
        string GroupId;
        /// <summary>
        /// Angle lookup that DeformRadialCore uses for the angle index and its sine and cosine
        /// tables.
        /// </summary>
        CoreAngle Angle;
        /// <summary>
        /// Flattened polygon buffer filled by AddPointPolygon. It starts with 16 entries and grows
        /// by 100 when needed.
        /// </summary>
        CorePointSt[] PointPolygon;
        /// <summary>
        /// Count of valid PointPolygon entries. DrawLayer resets it for each element, and
        /// GetPolygonPoint resets it on each call.
        /// </summary>
        int NumberOfPointPolygon;
        /// <summary>
        /// Noise fields that DeformMesh samples per point for horizontal and vertical displacement.
        /// </summary>
        FractalNoise DeformNoiseX, DeformNoiseY;
        /// <summary>
        /// Random source for the corner offsets of DeformQuad.
        /// </summary>
        RandomMD Noise;

        /// <summary>
        /// Creates the helper objects once. The inherited Geo, Element and Point arrays are grown
        /// on demand by AddGeo, AddElement and AddPoint.
        /// </summary>
        public CoreOutlineFunc()
        {
            PathFile = "";
            Modified = new CoreRect();
            Bound = new CoreRect();

            Color = new CoreColor(eCoreColorFlag.COLOR);
            Angle = new CoreAngle();
            PolygonControl = new CorePolygon();
            PointPolygon = new CorePointSt[16];
            DeformNoiseX = new FractalNoise();
            DeformNoiseY = new FractalNoise();
            Noise = new RandomMD();

            GroupId = "";
        }

        /// <summary>
        /// Empties the outline without shrinking its arrays: counts go to zero so later Add calls
        /// overwrite old entries. The mapping returns to identity (scale 1, no rotation or offset),
        /// alpha becomes fully opaque, all three colour tables are switched off and the bounds are
        /// reset.
        /// </summary>
        public void Clear()
        {
            NumberOfGeo = NumberOfElement = NumberOfPoint = 0;
            Alpha = 255;
            MapSx = MapSy = 1.0;
            MapTh = MapMx = MapMy = 0.0;
            TblColorH.IsValid = false;
            TblColorS.IsValid = false;
            TblColorL.IsValid = false;
            GroupId = "";
            Bound.InitBound();
        }

        /// <summary>
        /// Reads the first integer at or after start, skipping any non-numeric characters before
        /// it. A '-' is accepted only as the first collected character, and the first unaccepted
        /// character after that ends the number. next receives the index just past the last
        /// character used; when nothing is found, next is start+1 and the result is 0. Example:
        /// "ab-12,7" read from 0 collects "-12", returns -12 and sets next to 5.
        /// </summary>
        public static int ToI(string str, int start, out int next)
        {
            string substr = "";
            int flag = 0;
            int value = 0;

            next = start + 1;

            for (int i = start; i < str.Length; i++) {
                char character = str[i];
                if ((character >= '0' && character <= '9') || (flag == 0 && character == '-')) {
                    substr += character.ToString();
                    next = i + 1;
                    flag++;
                }
                else if (flag > 0) {
                    break;
                }
            }

            if (flag > 0) {
                value = Convert.ToInt32(substr);
            }

            return value;
        }

        /// <summary>
        /// Same as the three-argument form, for callers that do not need the end index.
        /// </summary>
        public static int ToI(string str, int start)
        {
            int next = 0;

            return ToI(str, start, out next);
        }

        /// <summary>
        /// Parses the hexadecimal digits inside the window of count characters from start, cut at
        /// the end of the string. Any other character in the window is skipped rather than ending
        /// the read, and a window with no hex digit gives 0. Example: "#1a2b3c" with start 1 and
        /// count 2 reads "1a" and returns 26.
        /// </summary>
        public static int ToH(string str, int start, int count)
        {
            string substr = "";
            int value = 0;

            for (int i = start; i < Math.Min(start + count, str.Length); i++) {
                char character = str[i];
                if ((character >= '0' && character <= '9') || (character >= 'A' && character <= 'F' || character >= 'a' && character <= 'f')) {
                    substr += character.ToString();
                }
            }

            if (substr.Length > 0) {
                value = Convert.ToInt32(substr, 16);
            }

            return value;
        }

        /// <summary>
        /// Reads the first decimal number at or after start, with the same skipping rules as ToI
        /// plus one allowed '.'. The invariant culture means '.' is always the separator. Because a
        /// second '.' or a '-' after digits ends the number, packed path data splits correctly:
        /// "1.5.25-3" yields 1.5 (next on the second '.'), then 0.25, then -3 on successive calls.
        /// </summary>
        public static float ToF(string str, int start, out int next)
        {
            string substr = "";
            int flag = 0;
            int period = 0;
            float value = 0.0f;

            next = start + 1;

            for (int i = start; i < str.Length; i++) {
                char character = str[i];
                if ((character >= '0' && character <= '9') || (period == 0 && character == '.') || (flag == 0 && character == '-')) {
                    substr += character.ToString();
                    next = i + 1;
                    flag++;
                    if (character == '.') {
                        period++;
                    }
                }
                else if (flag > 0) {
                    break;
                }
            }

            if (flag > 0) {
                value = Convert.ToSingle(substr, CultureInfo.InvariantCulture);
            }

            return value;
        }

        /// <summary>
        /// Convenience overload that discards the end index.
        /// </summary>
        public static float ToF(string str, int start)
        {
            int next = 0;

            return ToF(str, start, out next);
        }

        /// <summary>
        /// Recognises only g, path, polygon, rect, circle and ellipse tags inside an svg block,
        /// using plain substring searches on each text line rather than an XML parser. Attributes
        /// are read only from the line that holds their tag, while path and points data may
        /// continue over following lines. Returns false only when the file does not exist, and true
        /// otherwise even if no shape was found. When at least one Geo was read, the outline is
        /// normalised by AdjustScale and copied into copy if one is given.
        /// </summary>
        public bool LoadSVG(string filename, CoreOutline copy = null)
        {
            bool isOk = false;
            bool isSvg = false;
            bool isPath = false;
            bool isPolygon = false;
            bool isLine = false;

            if (System.IO.File.Exists(filename)) {
                PathFile = string.Copy(filename);
                using (StreamReader sr = new StreamReader(filename)) {
                    string line;
                    // 1行ずつ読み込む
                    while ((line = sr.ReadLine()) != null) {
                        // Each svg start resets the pen state and clears everything read so far,
                        // so only the last svg block in a file is kept.
                        if (line.IndexOf("<svg ") >= 0) {
                            isSvg = true;
                            SvgPosX = SvgPosY = SvgAncX = SvgAncY = 0;
                            SvgIsAnc = false;

                            Clear();
                        }
                        if (isSvg) {
                            // A group contributes only its id, which later shapes inherit; its
                            // colours and stroke width are discarded.
                            if (line.IndexOf("<g ") >= 0) {
                                GetSvgAtr(line, out GroupId, out _, out _, out _);
                            }
                            // A new path first closes the previous Geo's element range with
                            // FinishGeo and then opens its own Geo; the path data adds its
                            // elements through its M commands.
                            if (line.IndexOf("<path ") >= 0) {
                                isPath = true;
                                if (NumberOfGeo > 0) {
                                    FinishGeo();
                                }
                                GetSvgAtr(line, out string id, out CoreColorSt colFill, out CoreColorSt colStroke, out int widthStroke);
                                AddGeo(id, colFill, colStroke, widthStroke);
                            }
                            // isPath stays set until a line containing "/>", so path data spread
                            // over several lines keeps being read. The offset 4 skips the space,
                            // d, = and quote of the d attribute marker.
                            if (isPath) {
                                int start = line.IndexOf(" d=\"");
                                if (start >= 0) {
                                    isLine = true;
                                }
                                // Lines after the one holding the d attribute are passed whole.
                                // The data ends at the first line containing a quote followed by
                                // "/>".
                                if (isLine) {
                                    string str;
                                    if (start >= 0) {
                                        str = line.Substring(start + 4);
                                    }
                                    else {
                                        str = string.Copy(line);
                                    }
                                    LoadSVGPath(str);
                                    if (str.IndexOf("\"/>") >= 0) {
                                        isLine = false;
                                    }
                                }
                                if (line.IndexOf("/>") >= 0) {
                                    isPath = false;
                                }
                            }

                            // Polygons follow the same pattern as paths: close the previous Geo,
                            // then open a new one with this tag's attributes.
                            if (line.IndexOf("<polygon ") >= 0) {
                                isPolygon = true;
                                if (NumberOfGeo > 0) {
                                    FinishGeo();
                                }
                                GetSvgAtr(line, out string id, out CoreColorSt colFill, out CoreColorSt colStroke, out int widthStroke);
                                AddGeo(id, colFill, colStroke, widthStroke);
                            }
                            if (isPolygon) {
                                // Unlike a path, a polygon opens its single element here, when the
                                // points attribute starts. ClosePolygon adds the closing straight
                                // segment once the attribute ends. The offset 9 skips the points
                                // marker, including its opening quote.
                                int start = line.IndexOf(" points=\"");
                                if (start >= 0) {
                                    isLine = true;
                                    AddElement();
                                }
                                if (isLine) {
                                    string str;
                                    if (start >= 0) {
                                        str = line.Substring(start + 9);
                                    }
                                    else {
                                        str = string.Copy(line);
                                    }
                                    LoadSVGPolygon(str, true);
                                    if (str.IndexOf("\"/>") >= 0) {
                                        ClosePolygon();
                                        isLine = false;
                                    }
                                }
                                if (line.IndexOf("/>") >= 0) {
                                    isPolygon = false;
                                }
                            }
                            // A rectangle becomes one element of 13 points: the corner (x, y) and
                            // then four straight segments clockwise in screen coordinates. Each
                            // segment is written as control, control and end, with the first
                            // control on the segment's start and the second on its end, so the
                            // curve code treats it like any other cubic.
                            if (line.IndexOf("<rect ") >= 0) {
                                if (NumberOfGeo > 0) {
                                    FinishGeo();
                                }
                                GetSvgAtr(line, out string id, out CoreColorSt colFill, out CoreColorSt colStroke, out int widthStroke);
                                AddGeo(id, colFill, colStroke, widthStroke);
                                GetSvgRectAtr(line, out float x, out float y, out float width, out float height);
                                AddElement();
                                AddPoint(x, y);
                                AddPoint(x, y, x + width, y, x + width, y);
                                AddPoint(x + width, y, x + width, y + height, x + width, y + height);
                                AddPoint(x + width, y + height, x, y + height, x, y + height);
                                AddPoint(x, y + height, x, y, x, y);
                            }
                            // A circle becomes four cubic quarter arcs: from the top point to the
                            // right, bottom, left and back to the top. The handles are 0.55228 of
                            // the radius, the usual ratio for approximating a quarter circle with
                            // one cubic. Example: cx 50, cy 50, r 10 gives start (50,40) and a
                            // first arc with controls (55.52,40) and (60,44.48) ending at (60,50),
                            // all truncated to integers by AddPoint.
                            if (line.IndexOf("<circle ") >= 0) {
                                if (NumberOfGeo > 0) {
                                    FinishGeo();
                                }
                                GetSvgAtr(line, out string id, out CoreColorSt colFill, out CoreColorSt colStroke, out int widthStroke);
                                AddGeo(id, colFill, colStroke, widthStroke);
                                GetSvgCircleAtr(line, out float x, out float y, out float width, out float height);
                                float d = (float)(width * 0.55228);
                                AddElement();
                                AddPoint(x, y - width);
                                AddPoint(x + d, y - width, x + width, y - d, x + width, y);
                                AddPoint(x + width, y + d, x + d, y + width, x, y + width);
                                AddPoint(x - d, y + width, x - width, y + d, x - width, y);
                                AddPoint(x - width, y - d, x - d, y - width, x, y - width);
                            }
                            // Same four arcs as the circle, with rx scaling the horizontal handles
                            // and ry the vertical ones. An ellipse without ry gets a height of 0,
                            // so every point lies on y = cy.
                            if (line.IndexOf("<ellipse ") >= 0) {
                                if (NumberOfGeo > 0) {
                                    FinishGeo();
                                }
                                GetSvgAtr(line, out string id, out CoreColorSt colFill, out CoreColorSt colStroke, out int widthStroke);
                                AddGeo(id, colFill, colStroke, widthStroke);
                                GetSvgCircleAtr(line, out float x, out float y, out float width, out float height);
                                float d1 = (float)(width * 0.55228); float d2 = (float)(height * 0.55228);
                                AddElement();
                                AddPoint(x, y - height);
                                AddPoint(x + d1, y - height, x + width, y - d2, x + width, y);
                                AddPoint(x + width, y + d2, x + d1, y + height, x, y + height);
                                AddPoint(x - d1, y + height, x - width, y + d2, x - width, y);
                                AddPoint(x - width, y - d2, x - d1, y - height, x, y - height);
                            }
                            // The closing tag only stops shape recognition; any later lines are
                            // still read but ignored.
                            if (line.IndexOf("/svg>") >= 0) {
                                isSvg = false;
                            }
                        }
                    }
                    // The last Geo was never followed by another shape, so its element count is
                    // fixed here, before scaling.
                    if (NumberOfGeo > 0) {
                        FinishGeo();
                        AdjustScale();
                        if (copy != null) {
                            copy.Copy(this);
                        }
                    }
                    isOk = true;
                }
            }
            else {
                return false;
            }

            return isOk;
        }

        /// <summary>
        /// Pulls the id, colours and stroke width from one tag line. Every search begins with a
        /// space, so, for example, the opacity search cannot match inside fill-opacity. Missing
        /// colours default to opaque black, a missing stroke width gives 0, and an empty or absent
        /// id comes back as an empty string.
        /// </summary>
        public void GetSvgAtr(string str, out string id, out CoreColorSt colFill, out CoreColorSt colStroke, out int widthStroke)
        {
            int start = str.IndexOf(" id=\"");
            if (start >= 0) {
                start = start + 5;
                int end = str.IndexOf("\"", start);
                if (end - start > 0) {
                    id = str.Substring(start, end - start);
                }
                else {
                    id = "";
                }
            }
            else {
                id = "";
            }
            colFill.R = 0;
            colFill.G = 0;
            colFill.B = 0;
            colFill.A = 255;
            colStroke.R = 0;
            colStroke.G = 0;
            colStroke.B = 0;
            colStroke.A = 255;
            start = str.IndexOf(" opacity=\"");
            // The opacity attribute sets both alphas first, so fill-opacity and stroke-opacity,
            // read afterwards, override it. A value of 0.5 gives (byte)127.5, that is 127.
            if (start >= 0) {
                colFill.A = colStroke.A = (byte)(ToF(str, start + 10) * 255);
            }
            start = str.IndexOf(" fill=\"#");
            // Only the six-digit #rrggbb form is read: each channel takes two hex characters after
            // the '#', so #ff8000 gives 255, 128 and 0. Named colours, rgb() values and style
            // attributes leave the black default in place.
            if (start >= 0) {
                colFill.R = (byte)ToH(str, start + 8, 2);
                colFill.G = (byte)ToH(str, start + 10, 2);
                colFill.B = (byte)ToH(str, start + 12, 2);
            }
            start = str.IndexOf(" fill-opacity=\"");
            if (start >= 0) {
                colFill.A = (byte)(ToF(str, start + 15) * 255);
            }
            start = str.IndexOf(" stroke=\"#");
            if (start >= 0) {
                colStroke.R = (byte)ToH(str, start + 10, 2);
                colStroke.G = (byte)ToH(str, start + 12, 2);
                colStroke.B = (byte)ToH(str, start + 14, 2);
            }
            start = str.IndexOf(" stroke-opacity=\"");
            if (start >= 0) {
                colStroke.A = (byte)(ToF(str, start + 17) * 255);
            }
            widthStroke = 0;
            // The search text stops at the = sign, so start+15 lands one character past it, where
            // the opening quote sits. ToI then scans ahead to the first digit, and the result
            // passes through a byte cast before it is stored.
            start = str.IndexOf(" stroke-width=");
            if (start >= 0) {
                widthStroke = (byte)ToI(str, start + 15);
            }
        }

        /// <summary>
        /// Reads the x, y, width and height of a rect tag, each defaulting to 0. The leading spaces
        /// stop the x search from matching inside rx and the width search from matching inside
        /// stroke-width.
        /// </summary>
        public void GetSvgRectAtr(string str, out float fx, out float fy, out float width, out float height)
        {
            fx = 0;
            int start = str.IndexOf(" x=\"");
            if (start >= 0) {
                fx = ToF(str, start + 4);
            }
            fy = 0;
            start = str.IndexOf(" y=\"");
            if (start >= 0) {
                fy = ToF(str, start + 4);
            }
            width = 0;
            start = str.IndexOf(" width=\"");
            if (start >= 0) {
                width = ToF(str, start + 8);
            }
            height = 0;
            start = str.IndexOf(" height=\"");
            if (start >= 0) {
                height = ToF(str, start + 9);
            }
        }

        /// <summary>
        /// Reads the centre and radii of a circle or ellipse tag. Both r and rx fill width, and rx
        /// is read last, so it wins when both appear. height comes only from ry, so a circle yields
        /// a height of 0.
        /// </summary>
        public void GetSvgCircleAtr(string str, out float fx, out float fy, out float width, out float height)
        {
            fx = 0;
            int start = str.IndexOf(" cx=\"");
            if (start >= 0) {
                fx = ToF(str, start + 5);
            }
            fy = 0;
            start = str.IndexOf(" cy=\"");
            if (start >= 0) {
                fy = ToF(str, start + 5);
            }
            width = 0;
            start = str.IndexOf(" r=\"");
            if (start >= 0) {
                width = ToF(str, start + 4);
            }
            start = str.IndexOf(" rx=\"");
            if (start >= 0) {
                width = ToF(str, start + 5);
            }
            height = 0;
            start = str.IndexOf(" ry=\"");
            if (start >= 0) {
                height = ToF(str, start + 5);
            }
        }

        /// <summary>
        /// Turns SVG path data into the cubic triples stored in Point. M opens a new element with
        /// one start point. L, H and V add straight segments whose two controls sit on the
        /// segment's ends. C supplies its own controls, and S reflects the previous second control.
        /// Lower-case commands are relative to SvgPosX and SvgPosY, which persist across calls, so
        /// data continued on the next line keeps its place.
        /// </summary>
        public void LoadSVGPath(string data)
        {
            int i = 0;
            char character;
            char lastCommand = '\0';

            while (i < data.Length) {
                character = data[i];

                if (character == '\0') {
                    break;
                }
                if (character == ' ' || character == '\t' || character == '\r' || character == '\n') {
                    i++;
                    continue;
                }

                // A number where a command letter is expected means an implicit repeat: i stays on
                // the number so the command's parser reads it, and the previous command is reused.
                // After M the repeat is L (l after m), so "M10 10 20 20" adds start (10,10) and
                // then a straight segment to (20,20).
                if (Char.IsDigit(character) || character == '-' || character == '.') {
                    character = lastCommand;
                }
                else {
                    i++;
                }

                float x1, y1;
                float x2, y2;
                float x, y;
                bool isCom = false;
                // Each M or m starts a new element in the current Geo. A relative m is measured
                // from the pen position, which is where the previous subpath ended or where its Z
                // moved the pen.
                if (character == 'M' || character == 'm') {
                    isCom = true;
                    SvgIsAnc = false;
                    AddElement();
                    lastCommand = (character == 'm') ? 'l' : 'L';
                    x = ToF(data, i, out i);
                    y = ToF(data, i, out i);
                    if (character == 'm') {
                        x += SvgPosX;
                        y += SvgPosY;
                    }
                    SvgPosX = x;
                    SvgPosY = y;
                    AddPoint(x, y);
                }
                else if (character == 'L' || character == 'l') {
                    isCom = true;
                    SvgIsAnc = false;
                    lastCommand = character;
                    x = ToF(data, i, out i);
                    y = ToF(data, i, out i);
                    if (character == 'l') {
                        x += SvgPosX;
                        y += SvgPosY;
                    }
                    // The straight segment is stored as old pen position, end, end, so the stored
                    // triple runs from the pen to the end point like any cubic.
                    AddPoint(SvgPosX, SvgPosY, x, y, x, y);
                    SvgPosX = x;
                    SvgPosY = y;
                }
                else if (character == 'H' || character == 'h') {
                    isCom = true;
                    SvgIsAnc = false;
                    lastCommand = character;
                    x = ToF(data, i, out i);
                    if (character == 'h') {
                        x += SvgPosX;
                    }
                    AddPoint(SvgPosX, SvgPosY, x, SvgPosY, x, SvgPosY);
                    SvgPosX = x;
                }
                else if (character == 'V' || character == 'v') {
                    isCom = true;
                    SvgIsAnc = false;
                    lastCommand = character;
                    y = ToF(data, i, out i);
                    if (character == 'v') {
                        y += SvgPosY;
                    }
                    AddPoint(SvgPosX, SvgPosY, SvgPosX, y, SvgPosX, y);
                    SvgPosY = y;
                }
                else if (character == 'C' || character == 'c') {
                    isCom = true;
                    lastCommand = character;
                    x1 = ToF(data, i, out i);
                    y1 = ToF(data, i, out i);
                    x2 = ToF(data, i, out i);
                    y2 = ToF(data, i, out i);
                    x = ToF(data, i, out i);
                    y = ToF(data, i, out i);
                    if (character == 'c') {
                        x1 += SvgPosX;
                        y1 += SvgPosY;
                        x2 += SvgPosX;
                        y2 += SvgPosY;
                        x += SvgPosX;
                        y += SvgPosY;
                    }
                    SvgPosX = x;
                    SvgPosY = y;
                    SvgIsAnc = true;
                    SvgAncX = x2;
                    SvgAncY = y2;
                    AddPoint(x1, y1, x2, y2, x, y);
                }
                else if (character == 'S' || character == 's') {
                    isCom = true;
                    lastCommand = character;
                    x2 = ToF(data, i, out i);
                    y2 = ToF(data, i, out i);
                    x = ToF(data, i, out i);
                    y = ToF(data, i, out i);
                    if (character == 's') {
                        x2 += SvgPosX;
                        y2 += SvgPosY;
                        x += SvgPosX;
                        y += SvgPosY;
                    }
                    // Example: with the pen at (10,0) after a C whose second control was (5,0),
                    // the first control becomes (15,0).
                    if (SvgIsAnc) {
                        x1 = SvgPosX + (SvgPosX - SvgAncX);
                        y1 = SvgPosY + (SvgPosY - SvgAncY);
                    }
                    else {
                        x1 = SvgPosX;
                        y1 = SvgPosY;
                    }
                    SvgPosX = x;
                    SvgPosY = y;
                    SvgIsAnc = true;
                    SvgAncX = x2;
                    SvgAncY = y2;
                    AddPoint(x1, y1, x2, y2, x, y);
                }
                else if (character == 'Z' || character == 'z') {
                    isCom = true;
                    SvgIsAnc = false;
                    SvgPosX = Point[Element[NumberOfElement - 1]].x;
                    SvgPosY = Point[Element[NumberOfElement - 1]].y;
                }
                else if (character == '"' || character == '/' || character == '>' || !isCom) {
                    break;
                }
            }
        }

        /// <summary>
        /// Adds coordinate pairs from polygon points data to the element opened last. The element's
        /// first pair becomes its start point, and each later pair becomes a straight segment from
        /// the pen, stored as pen, point, point. The first-pair test compares NumberOfPoint with
        /// the element's start, so a continuation line adds segments rather than a second start.
        /// Commas and whitespace separate values, and a quote ends the data.
        /// </summary>
        public void LoadSVGPolygon(string data, bool isFirstline)
        {
            int i = 0;
            float fx, fy;
            char character;

            int firstPoint = Element[NumberOfElement - 1];

            while (i < data.Length) {
                character = data[i];

                if (character == '\0' || character == '"') {
                    break;
                }
                if (character == ' ' || character == ',' || character == '\t' || character == '\r' || character == '\n') {
                    i++;
                    continue;
                }

                fx = ToF(data, i, out i);
                fy = ToF(data, i, out i);

                if (NumberOfPoint == firstPoint) {
                    AddPoint(fx, fy);
                    SvgPosX = fx;
                    SvgPosY = fy;
                }
                else {
                    AddPoint(SvgPosX, SvgPosY, fx, fy, fx, fy);
                    SvgPosX = fx;
                    SvgPosY = fy;
                }
            }
        }

        /// <summary>
        /// Adds the last straight segment, from the pen back to the element's first point, and
        /// moves the pen there. For points A, B, C the element ends up with segments A-B, B-C and
        /// C-A. An element must already be open.
        /// </summary>
        public void ClosePolygon()
        {
            int firstPoint = Element[NumberOfElement - 1];
            AddPoint(SvgPosX, SvgPosY, Point[firstPoint].x, Point[firstPoint].y, Point[firstPoint].x, Point[firstPoint].y);
            SvgPosX = Point[firstPoint].x;
            SvgPosY = Point[firstPoint].y;
        }

        /// <summary>
        /// Writes each Geo as one path element, with its fill colour as #RRGGBB and its fill alpha
        /// as the opacity value; stroke data is not written. Each element becomes an M to its start
        /// point, one C per stored triple and a closing z. Coordinates are mapped from the
        /// BASE_OUTLINE square to sizeX by sizeY and printed with two decimals in the invariant
        /// culture. Returns true once the file is written; StreamWriter exceptions are not caught.
        /// </summary>
        public bool SaveSVG(string filename, int sizeX, int sizeY)
        {
            string str;
            using (StreamWriter outputFile = new StreamWriter(filename, false)) {
                str = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
                outputFile.WriteLine(str);
                str = string.Format("<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">\r\n");
                outputFile.WriteLine(str);
                str = string.Format("<svg  version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}px\" height=\"{1}px\">\r\n", sizeX, sizeY);
                outputFile.WriteLine(str);
                int numGeo, numElement;
                int firstPoint = 0;
                for (int i = 0; i < NumberOfGeo; i++) {
                    str = string.Format(CultureInfo.InvariantCulture, "<path opacity=\"{0:0.00}\" fill=\"#{1:X2}{2:X2}{3:X2}\" ", Geo[i].ColorFill.A / 255.0, Geo[i].ColorFill.R, Geo[i].ColorFill.G, Geo[i].ColorFill.B);
                    outputFile.WriteLine(str);
                    str = string.Format(" d=\"");
                    numGeo = Geo[i].NumberOfElement;
                    int ptElement = Geo[i].PointOfElement;
                    for (int j = 0; j < numGeo; j++) {
                        firstPoint = Element[ptElement + j];
                        // An element's point count is the distance to the next element's start, or
                        // to NumberOfPoint for the last element. The same rule is used everywhere
                        // elements are walked.
                        if (ptElement + j + 1 < NumberOfElement) {
                            numElement = Element[ptElement + j + 1] - firstPoint;
                        }
                        else {
                            numElement = NumberOfPoint - firstPoint;
                        }
                        // Example: with sizeX 800, a point at half of BASE_OUTLINE is written as
                        // 400.00.
                        str = string.Format(CultureInfo.InvariantCulture, "{0}M{1:0.00},{2:0.00}", str, (double)sizeX * Point[firstPoint].x / BASE_OUTLINE, (double)sizeY * Point[firstPoint].y / BASE_OUTLINE);
                        // k steps over the triples: with 13 points, as for a rectangle or circle,
                        // k takes the values 0, 3, 6 and 9, giving four C commands that end at
                        // indices 3, 6, 9 and 12. The modulo only wraps an index when the count is
                        // not one more than a multiple of three.
                        for (int k = 0; k < numElement - 1; k = k + 3) {
                            int i2 = (k + 1) % numElement;
                            int i3 = (k + 2) % numElement;
                            int i4 = (k + 3) % numElement;
                            double x2 = (double)sizeX * Point[firstPoint + i2].x / BASE_OUTLINE;
                            double y2 = (double)sizeY * Point[firstPoint + i2].y / BASE_OUTLINE;
                            double x3 = (double)sizeX * Point[firstPoint + i3].x / BASE_OUTLINE;
                            double y3 = (double)sizeY * Point[firstPoint + i3].y / BASE_OUTLINE;
                            double x4 = (double)sizeX * Point[firstPoint + i4].x / BASE_OUTLINE;
                            double y4 = (double)sizeY * Point[firstPoint + i4].y / BASE_OUTLINE;
                            str = string.Format(CultureInfo.InvariantCulture, "{0}C{1:0.00},{2:0.00} {3:0.00},{4:0.00} {5:0.00},{6:0.00}", str, x2, y2, x3, y3, x4, y4);
                        }
                        str = string.Format("{0}z", str);
                    }
                    str = string.Format("{0}\"/>\r\n", str);
                    outputFile.WriteLine(str);
                }
                str = string.Format("</svg>\r\n");
                outputFile.WriteLine(str);
            }
            return true;
        }

        // Geoを追加
        public bool AddGeo(string id, CoreColorSt colFill, CoreColorSt colStroke, int widthStroke)
        {
            // The Geo array grows one slot at a time when full. Entries left over from before a
            // Clear are reused rather than replaced, which is why only null slots get a new
            // object.
            if (NumberOfGeo + 1 > Geo.Length) {
                Array.Resize(ref Geo, NumberOfGeo + 1);
            }
            if (Geo[NumberOfGeo] == null) {
                Geo[NumberOfGeo] = new OutlineGeoSt();
            }
            // A shape without an id inherits the id of the most recent g element.
            if (string.IsNullOrEmpty(id)) {
                id = GroupId;
            }
            Geo[NumberOfGeo].Id = string.Copy(id);
            Geo[NumberOfGeo].PointOfElement = NumberOfElement;
            // This count is provisional: FinishGeo replaces it with the real number of elements
            // once the next Geo starts or loading ends. PointOfElement marks where this Geo's
            // elements begin.
            Geo[NumberOfGeo].NumberOfElement = 1;

            Geo[NumberOfGeo].ColorFill = colFill;
            Geo[NumberOfGeo].ColorStroke = colStroke;
            Geo[NumberOfGeo].WidthStroke = widthStroke;
            NumberOfGeo++;
            // Past MAX_OUTLINE_GEO the Geo is still stored and counted; the message box and the
            // false return are the only signal.
            if (NumberOfGeo > MAX_OUTLINE_GEO) {
                MessageBox.Show(string.Format("over geo: {0} in {1}", NumberOfGeo, PathFile));
                return false;
            }
            return true;
        }

        // Geoを終了
        public void FinishGeo()
        {
            // Sets the newest Geo's element count to every element added since its PointOfElement.
            // A second call before more elements are added recomputes the same value.
            int geo = NumberOfGeo - 1;
            if (geo >= 0) {
                Geo[geo].NumberOfElement = NumberOfElement - Geo[geo].PointOfElement;
            }
        }

        // Elementを追加
        public bool AddElement()
        {
            // Stores the current NumberOfPoint as the new element's first point index, so the
            // element's points are whatever AddPoint adds next. The array grows one slot at a
            // time, and past MAX_OUTLINE_ELEMENTS the element is kept and a message is shown.
            if (NumberOfElement + 1 > Element.Length) {
                Array.Resize(ref Element, NumberOfElement + 1);
            }
            Element[NumberOfElement] = NumberOfPoint;
            NumberOfElement++;
            if (NumberOfElement > MAX_OUTLINE_ELEMENTS) {
                MessageBox.Show(string.Format("over elements: {0} in {1}", NumberOfElement, PathFile));
                return false;
            }
            return true;
        }

        // Pointを追加
        public void AddPoint(float x1, float y1, float x2, float y2, float x3, float y3)
        {
            // Appends one cubic step in storage order: first control, second control, then end
            // point.
            AddPoint(x1, y1);
            AddPoint(x2, y2);
            AddPoint(x3, y3);
        }

        public bool AddPoint(float fx, float fy)
        {
            // Coordinates are cast to int, which truncates toward zero: 55.52 becomes 55 and -0.7
            // becomes 0. The point array grows one slot at a time.
            if (NumberOfPoint + 1 > Point.Length) {
                Array.Resize(ref Point, NumberOfPoint + 1);
            }
            Point[NumberOfPoint].x = (int)fx;
            Point[NumberOfPoint].y = (int)fy;
            NumberOfPoint++;
            // As with Geo and Element, the point is kept even after the limit message.
            if (NumberOfPoint > MAX_OUTLINE_POINTS) {
                MessageBox.Show(string.Format("over points: {0} in {1}", NumberOfPoint, PathFile));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fits the outline into the BASE_OUTLINE square. GetPolygonPoint samples the curves to
        /// measure Bound, the longer side is scaled to BASE_OUTLINE, and the shorter side is
        /// centred. Example: a box 200 wide and 100 high gives a ratio of BASE_OUTLINE/200, so the
        /// width fills the square and the height, now half of it, starts a quarter of the way down.
        /// Math.Max(1, ...) avoids dividing by zero for a zero-size box. PointPolygon is
        /// overwritten as a side effect.
        /// </summary>
        public void AdjustScale()
        {
            GetPolygonPoint(0, null);
            double ratio = (double)BASE_OUTLINE / Math.Max(1, Math.Max(Bound.Width(), Bound.Height()));
            double sx = ratio * Bound.Width();
            double sy = ratio * Bound.Height();
            double ox = (BASE_OUTLINE - sx) * 0.5;
            double oy = (BASE_OUTLINE - sy) * 0.5;
            for (int i = 0; i < NumberOfPoint; i++) {
                Point[i].x = (int)(ox + ratio * (Point[i].x - Bound.x1));
                Point[i].y = (int)(oy + ratio * (Point[i].y - Bound.y1));
            }
            Bound.Set((int)ox, (int)oy, (int)(ox + sx), (int)(oy + sy));
        }

        // デバック用の出力
        public void DispGeoData()
        {
            int i;
            int numElement, numPoint;
            int firstPoint;

            // Shows one message box for the totals, one per Geo with its colours, stroke width and
            // element range, and one per element with its point count and first point index, so a
            // large outline opens many dialogs.
            MessageBox.Show(string.Format("NumberOfGeo:{0} NumberOfElement: {1} NumberOfPoint: {2}", NumberOfGeo, NumberOfElement, NumberOfPoint));
            for (int j = 0; j < NumberOfGeo; j++) {
                numElement = Geo[j].NumberOfElement;
                int ptElement = Geo[j].PointOfElement;
                MessageBox.Show(string.Format("Geo:{0} colF: {1} {2} {3} colS:{4} {5} {6} widthStroke:{7} numElement:{8} pointElement:{9}",
                    j + 1, Geo[j].ColorFill.R, Geo[j].ColorFill.G, Geo[j].ColorFill.B, Geo[j].ColorStroke.R, Geo[j].ColorStroke.G, Geo[j].ColorStroke.B, Geo[j].WidthStroke, numElement, ptElement));
                for (i = 0; i < numElement; i++) {
                    firstPoint = Element[ptElement + i];
                    if (ptElement + i + 1 < NumberOfElement) {
                        numPoint = Element[ptElement + i + 1] - firstPoint;
                    }
                    else {
                        numPoint = NumberOfPoint - firstPoint;
                    }
                    MessageBox.Show(string.Format("Element:{0} numPoint: {1} indexPoint: {2}", i + 1, numPoint, firstPoint));
                }
            }
        }

        // 文字レイヤを描画関数
        public void DrawLayer(OutlineDrawSt param)
        {
            // Draws this outline with its own mapping.
            DrawLayer(this, param);
        }

        /// <summary>
        /// Draws obj, or this outline when obj is null, into the bitmap of param. A resolution of 0
        /// or less falls back to 10 pixels. With Repeat above 1 the outline is drawn Repeat times
        /// around a ring, and the five mapping values are restored afterwards, so obj's mapping
        /// ends as it began.
        /// </summary>
        public void DrawLayer(CoreOutline obj, OutlineDrawSt param)
        {
            if (obj == null) {
                obj = this;
            }
            double resolution = param.Resolution;
            if (resolution <= 0) {
                resolution = 10.0;
            }
            int repeat = param.Repeat;
            if (repeat > 1) {
                double saveTh = obj.MapTh;
                double saveSx = obj.MapSx;
                double saveSy = obj.MapSy;
                double saveMx = obj.MapMx;
                double saveMy = obj.MapMy;
                for (int i = 0; i < repeat; i++) {
                    // 6.2831852 is 2π, so with Repeat 4 the copies sit at 0, 90, 180 and 270
                    // degrees. The scale divisor is at least 1; with RepeatS 1 and Repeat 4 each
                    // copy gets a quarter of the saved scale. Each copy is moved RepeatR times the
                    // saved scale along its own angle.
                    double wth = 6.2831852 * i / repeat;
                    obj.MapTh = saveTh + wth;
                    obj.MapSx = saveSx / Math.Max(1, param.RepeatS * repeat);
                    obj.MapSy = saveSy / Math.Max(1, param.RepeatS * repeat);
                    obj.MapMx = saveMx + Math.Cos(wth) * param.RepeatR * saveSx;
                    obj.MapMy = saveMy + Math.Sin(wth) * param.RepeatR * saveSy;
                    DrawLayer(obj, param.PolygonParam, resolution, param.IsRvsY);
                }
                obj.MapTh = saveTh;
                obj.MapSx = saveSx;
                obj.MapSy = saveSy;
                obj.MapMx = saveMx;
                obj.MapMy = saveMy;
            }
            else {
                DrawLayer(obj, param.PolygonParam, resolution, param.IsRvsY);
            }
        }

        public void DrawLayer(CorePolygonParam param, double resolution, bool isRvsY)
        {
            DrawLayer(this, param, resolution, isRvsY);
        }

        /// <summary>
        /// Maps every point of obj through one affine transform into bitmap pixels. Each element's
        /// cubic segments are flattened into PointPolygon and passed to PolygonControl.Decode one
        /// element at a time, with flags marking the first and last element of its Geo. Geos with a
        /// fill alpha of 0 or less are skipped. The next element refills the same PointPolygon
        /// array.
        /// </summary>
        public void DrawLayer(CoreOutline obj, CorePolygonParam param, double resolution, bool isRvsY)
        {
            int numGeo, numElement;
            int firstPoint;
            int x, y;
            double cx0, cx1, cx2, cx3;
            double cy0, cy1, cy2, cy3;
            double t, dt, fx, w2, w3, w4;
            double scaleAll;
            double cs, sn;
            double mapSx, mapSy;
            double mx, my;
            double a11, a12, a13;
            double a21, a22, a23;
            double center = BASE_OUTLINE * 0.5;

            // scaleAll fits the BASE_OUTLINE square into the bitmap's smaller side; a 1000 by 500
            // bitmap gives 500/BASE_OUTLINE.
            scaleAll = Math.Min(param.Bitmap.SizeX, param.Bitmap.SizeY) / (double)BASE_OUTLINE;
            sn = Math.Sin(obj.MapTh);
            cs = Math.Cos(obj.MapTh);
            mapSx = scaleAll * obj.MapSx;
            mapSy = scaleAll * obj.MapSy;
            // These offsets put the square's centre at the bitmap's centre, shifted by MapMx and
            // MapMy in units of the fitted square.
            mx = param.Bitmap.SizeX * 0.5 - center + scaleAll * obj.MapMx * BASE_OUTLINE;
            my = param.Bitmap.SizeY * 0.5 - center + scaleAll * obj.MapMy * BASE_OUTLINE;
            // a11 to a23 rotate by MapTh and scale by MapSx and MapSy about the square's centre,
            // then translate. Worked through, the point (center, center) lands at (SizeX/2 +
            // scaleAll·MapMx·BASE_OUTLINE, SizeY/2 + scaleAll·MapMy·BASE_OUTLINE).
            a11 = mapSx * cs;
            a12 = mapSy * -sn;
            a13 = -center * mapSx * cs + center * mapSy * sn + center + mx;
            a21 = mapSx * sn;
            a22 = mapSy * cs;
            a23 = -center * mapSx * sn - center * mapSy * cs + center + my;

            for (int k = 0; k < obj.NumberOfGeo; k++) {
                // When any HSL table is valid, the fill is converted to HSL, each valid table
                // remaps its channel by lookup, and the result is converted back. Channels without
                // a valid table pass through unchanged.
                if (obj.TblColorH.IsValid || obj.TblColorS.IsValid || obj.TblColorL.IsValid) {
                    Color.SetRgb(obj.Geo[k].ColorFill.R, obj.Geo[k].ColorFill.G, obj.Geo[k].ColorFill.B);
                    int valueH = Color.H;
                    if (obj.TblColorH.IsValid) {
                        valueH = obj.TblColorH.Tbl[Color.H];
                    }
                    int valueS = Color.S;
                    int valueL = Color.L;
                    if (obj.TblColorS.IsValid) {
                        valueS = obj.TblColorS.Tbl[Color.S];
                    }
                    if (obj.TblColorL.IsValid) {
                        valueL = obj.TblColorL.Tbl[Color.L];
                    }
                    Color.SetHsl(valueH, valueS, valueL);
                    param.ColorR = Color.R;
                    param.ColorG = Color.G;
                    param.ColorB = Color.B;
                }
                else {
                    param.ColorR = obj.Geo[k].ColorFill.R;
                    param.ColorG = obj.Geo[k].ColorFill.G;
                    param.ColorB = obj.Geo[k].ColorFill.B;
                }
                param.ColorA = obj.Geo[k].ColorFill.A;
                if (param.ColorA <= 0) {
                    continue;
                }
                numGeo = obj.Geo[k].NumberOfElement;
                int ptElement = obj.Geo[k].PointOfElement;
                for (int i = 0; i < numGeo; i++) {
                    // The buffer is emptied per element, so each Decode call sees only this
                    // element's points.
                    NumberOfPointPolygon = 0;
                    firstPoint = obj.Element[ptElement + i];
                    if (ptElement + i + 1 < obj.NumberOfElement) {
                        numElement = obj.Element[ptElement + i + 1] - firstPoint;
                    }
                    else {
                        numElement = obj.NumberOfPoint - firstPoint;
                    }
                    for (int j = 0; j < numElement - 1; j = j + 3) {
                        int i2 = (j + 1) % numElement;
                        int i3 = (j + 2) % numElement;
                        int i4 = (j + 3) % numElement;
                        x = obj.Point[firstPoint + j].x; y = obj.Point[firstPoint + j].y;
                        int x2 = obj.Point[firstPoint + i2].x; int y2 = obj.Point[firstPoint + i2].y;
                        int x3 = obj.Point[firstPoint + i3].x; int y3 = obj.Point[firstPoint + i3].y;
                        int x4 = obj.Point[firstPoint + i4].x; int y4 = obj.Point[firstPoint + i4].y;

                        cx0 = a11 * x + a12 * y + a13;
                        cy0 = a21 * x + a22 * y + a23;
                        cx1 = a11 * x2 + a12 * y2 + a13;
                        cy1 = a21 * x2 + a22 * y2 + a23;
                        cx2 = a11 * x3 + a12 * y3 + a13;
                        cy2 = a21 * x3 + a22 * y3 + a23;
                        cx3 = a11 * x4 + a12 * y4 + a13;
                        cy3 = a21 * x4 + a22 * y4 + a23;
                        // The segment is sampled only when DistancePointToLimitedLine puts either
                        // control point more than resolution from the line between the segment's
                        // ends. Otherwise only the start point is kept.
                        var d00 = BRANENO.Lib.Geometric.CoreGeometric.DistancePointToLimitedLine(cx1, cy1, cx0, cy0, cx3, cy3);
                        var d10 = BRANENO.Lib.Geometric.CoreGeometric.DistancePointToLimitedLine(cx2, cy2, cx0, cy0, cx3, cy3);
                        if (d00 > resolution || d10 > resolution) {
                            dt = 0.1;
                            // t steps by 0.1 from 0 while it is below 1. AddPointPolygon drops any
                            // sample that is within resolution of the last accepted point on both
                            // axes.
                            for (t = 0; t < 1.0; t = t + dt) {
                                double w1 = (1 - t) * (1 - t) * (1 - t);
                                w2 = 3 * (1 - t) * (1 - t) * t;
                                w3 = 3 * (1 - t) * t * t;
                                w4 = t * t * t;
                                fx = w1 * cx0 + w2 * cx1 + w3 * cx2 + w4 * cx3;
                                var fy = w1 * cy0 + w2 * cy1 + w3 * cy2 + w4 * cy3;
                                x = (int)fx;
                                y = (int)fy;
                                // With isRvsY the row is flipped to SizeY-1-y, so in a 500-row
                                // bitmap y 0 becomes 499.
                                if (isRvsY) {
                                    y = param.Bitmap.SizeY - 1 - y;
                                }
                                AddPointPolygon(x, y, (int)resolution);
                            }
                        }
                        else {
                            x = (int)cx0;
                            y = (int)cy0;
                            if (isRvsY) {
                                y = param.Bitmap.SizeY - 1 - y;
                            }
                            // Passing -1 skips the distance test, so the start point of a flat
                            // segment is always kept.
                            AddPointPolygon(x, y, -1);
                        }
                    }
                    param.PolygonData = PointPolygon;
                    param.NumberOfPoint = NumberOfPointPolygon;
                    PolygonControl.Decode(param, i == 0, i == numGeo - 1, false);
                }
            }
        }

        // 復元エリアの境界をチェック
        private bool AddPointPolygon(int x, int y, int resolution)
        {
            // Accepts the point when resolution is negative, when the buffer is empty, or when the
            // point moved more than resolution on either axis from the last accepted point.
            // Example: with the last point at (10,10) and resolution 2, (11,13) is kept because dy
            // is 3, while (12,11) is dropped.
            if (resolution < 0 || NumberOfPointPolygon <= 0 || Math.Abs(x - PointPolygon[NumberOfPointPolygon - 1].x) > resolution || Math.Abs(y - PointPolygon[NumberOfPointPolygon - 1].y) > resolution) {
                // The buffer grows by 100 slots while one slot is still free, so a single add
                // never runs past its end.
                if (NumberOfPointPolygon + 1 >= PointPolygon.Length) {
                    Array.Resize(ref PointPolygon, NumberOfPointPolygon + 100);
                }
                PointPolygon[NumberOfPointPolygon].x = x;
                PointPolygon[NumberOfPointPolygon].y = y;
                NumberOfPointPolygon++;
                // Past MAX_OUTLINE_POINTS the point is kept and counted, but Modified is not
                // extended to include it.
                if (NumberOfPointPolygon > MAX_OUTLINE_POINTS) {
                    MessageBox.Show(string.Format("over points polygon: {0}", NumberOfPointPolygon));
                    return false;
                }
                Modified.SetBound(x, y);
            }
            return true;
        }

        /// <summary>
        /// Resets the area covered by points accepted through AddPointPolygon.
        /// </summary>
        private void ClearModified()
        {
            Modified.InitBound();
        }

        // 変換関数
        public void ExpandBezier(CoreOutline obj, float resolution)
        {
            // Rebuilds obj's curves as runs of sampled points: this outline is cleared, IsBezier
            // is set to false, the points are refilled from obj, normalised by AdjustScale and
            // copied back into obj. A resolution of 0 or less returns before anything changes.
            // When obj has no Geo, or has 5000 or more points, this outline is still cleared but
            // obj is not touched.
            if (resolution <= 0) {
                return;
            }
            Clear();
            IsBezier = false;
            if (obj.NumberOfGeo > 0 && obj.NumberOfPoint < 5000) {
                // 曲線の分割
                int numGeo, numElement;
                int firstPoint;
                for (int i = 0; i < obj.NumberOfGeo; i++) {
                    AddGeo(obj.Geo[i].Id, obj.Geo[i].ColorFill, obj.Geo[i].ColorStroke, obj.Geo[i].WidthStroke);
                    numGeo = obj.Geo[i].NumberOfElement;
                    int ptElement = obj.Geo[i].PointOfElement;
                    for (int j = 0; j < numGeo; j++) {
                        AddElement();
                        firstPoint = obj.Element[ptElement + j];
                        if (ptElement + j + 1 < obj.NumberOfElement) {
                            numElement = obj.Element[ptElement + j + 1] - firstPoint;
                        }
                        else {
                            numElement = obj.NumberOfPoint - firstPoint;
                        }
                        float x, y;
                        x = obj.Point[firstPoint].x;
                        y = obj.Point[firstPoint].y;
                        AddPoint(x, y);
                        for (int k = 0; k < numElement - 1; k = k + 3) {
                            int i2 = (k + 1) % numElement;
                            int i3 = (k + 2) % numElement;
                            int i4 = (k + 3) % numElement;
                            float cx0, cy0, cx1, cy1, cx2, cy2, cx3, cy3;
                            cx0 = obj.Point[firstPoint + k].x;
                            cy0 = obj.Point[firstPoint + k].y;
                            cx1 = obj.Point[firstPoint + i2].x;
                            cy1 = obj.Point[firstPoint + i2].y;
                            cx2 = obj.Point[firstPoint + i3].x;
                            cy2 = obj.Point[firstPoint + i3].y;
                            cx3 = obj.Point[firstPoint + i4].x;
                            cy3 = obj.Point[firstPoint + i4].y;
                            // 制御点間の距離を求める
                            var d0 = BRANENO.Lib.Geometric.CoreGeometric.Distance(cx0, cy0, cx1, cy1);
                            float d1 = BRANENO.Lib.Geometric.CoreGeometric.Distance(cx1, cy1, cx2, cy2);
                            float d2 = BRANENO.Lib.Geometric.CoreGeometric.Distance(cx2, cy2, cx3, cy3);
                            // 曲線の長さを求める
                            float len = d0 + d1 + d2;
                            // 短い場合は分割を省略
                            if (len > resolution) {
                                // The t step is resolution divided by the control polygon's
                                // length, which is never shorter than the curve, so samples land
                                // roughly every resolution units. Example: a length of 100 with
                                // resolution 10 gives a step of 0.1. A short segment keeps only
                                // its start point.
                                len = resolution / len;
                                float w2;
                                for (float t = 0; t < 1.0; t = t + len) {
                                    float w1 = (1 - t) * (1 - t) * (1 - t);
                                    w2 = 3 * (1 - t) * (1 - t) * t;
                                    float w3 = 3 * (1 - t) * t * t;
                                    float w4 = t * t * t;
                                    float cx = w1 * cx0 + w2 * cx1 + w3 * cx2 + w4 * cx3;
                                    float cy = w1 * cy0 + w2 * cy1 + w3 * cy2 + w4 * cy3;
                                    AddPoint(cx, cy);
                                }
                            }
                            else {
                                AddPoint(cx0, cy0);
                            }
                        }
                        // FinishGeo runs after every element, so the current Geo's count is always
                        // up to date; repeated calls only recompute it.
                        FinishGeo();
                    }
                }
                // AdjustScale runs before the copy back, so obj ends up fitted to the BASE_OUTLINE
                // square.
                AdjustScale();
                FinishGeo();
                obj.Copy(this);
            }
        }

        /// <summary>
        /// Samples every cubic segment of this outline into PointPolygon, dropping samples within 2
        /// units of the previous one on both axes. Bound grows by every sample, dropped ones
        /// included. When numPoint and buffer are given, numPoint samples spread evenly by index
        /// are copied out. With isOpen, the last three points of each element, that is one segment,
        /// are left out.
        /// </summary>
        private void GetPolygonPoint(int numPoint, CorePointSt[] buffer, double resolution = 10.0, bool isOpen = false)
        {
            Bound.InitBound();
            NumberOfPointPolygon = 0;
            int numGeo, numElement;
            int firstPoint;
            double t, dt;
            double xMax, xMin, yMax, yMin;
            double x, y;
            double x0, y0, x1, y1, x2, y2, x3, y3;
            double w2, w3, w4;
            int lastPoint;

            for (int k = 0; k < NumberOfGeo; k++) {
                numGeo = Geo[k].NumberOfElement;
                int ptElement = Geo[k].PointOfElement;
                for (int i = 0; i < numGeo; i++) {
                    firstPoint = Element[ptElement + i];
                    if (ptElement + i + 1 < NumberOfElement) {
                        numElement = Element[ptElement + i + 1] - firstPoint;
                    }
                    else {
                        numElement = NumberOfPoint - firstPoint;
                    }
                    if (isOpen) {
                        numElement -= 3;
                    }
                    for (int j = 0; j < numElement - 1; j = j + 3) {
                        int i2 = (j + 1) % numElement;
                        int i3 = (j + 2) % numElement;
                        int i4 = (j + 3) % numElement;
                        x0 = Point[firstPoint + j].x;
                        y0 = Point[firstPoint + j].y;
                        x1 = Point[firstPoint + i2].x;
                        y1 = Point[firstPoint + i2].y;
                        x2 = Point[firstPoint + i3].x;
                        y2 = Point[firstPoint + i3].y;
                        x3 = Point[firstPoint + i4].x;
                        y3 = Point[firstPoint + i4].y;
                        xMax = Math.Max(x0, Math.Max(x1, Math.Max(x2, x3)));
                        xMin = Math.Min(x0, Math.Min(x1, Math.Min(x2, x3)));
                        yMax = Math.Max(y0, Math.Max(y1, Math.Max(y2, y3)));
                        yMin = Math.Min(y0, Math.Min(y1, Math.Min(y2, y3)));
                        // The t step is resolution over the width plus height of the segment's
                        // control box, clamped to 0.01..0.5. A 40 by 60 box gives 0.1, and a
                        // 2000-wide box would give 0.005 and is raised to 0.01. A zero-size box
                        // divides to infinity and is capped at 0.5.
                        dt = Math.Max(0.01, Math.Min(0.5, resolution / ((xMax - xMin) + (yMax - yMin))));
                        for (t = 0; t < 1.0; t = t + dt) {
                            var w1 = (1 - t) * (1 - t) * (1 - t);
                            w2 = 3 * (1 - t) * (1 - t) * t;
                            w3 = 3 * (1 - t) * t * t;
                            w4 = t * t * t;
                            x = w1 * x0 + w2 * x1 + w3 * x2 + w4 * x3;
                            y = w1 * y0 + w2 * y1 + w3 * y2 + w4 * y3;
                            AddPointPolygon((int)x, (int)y, 2);
                            Bound.SetBound((int)x, (int)y);
                        }
                    }
                }
            }
            Bound.FixBound();
            // 中身を切り出して、バッファにコピー
            if (numPoint > 0 && buffer != null) {
                for (int i = 0; i < numPoint; i++) {
                    // Example: with 300 samples and numPoint 100, indices 0, 3, 6 and so on up to
                    // 297 are copied. buffer must hold at least numPoint entries.
                    lastPoint = (NumberOfPointPolygon * i / numPoint);
                    buffer[i].x = PointPolygon[lastPoint].x;
                    buffer[i].y = PointPolygon[lastPoint].y;
                }
            }
        }

        // 変形処理
        void DeformMesh(CoreOutline obj, double fracDim, double scale, int smooth, uint seed)
        {
            // scale is a fraction of the BASE_OUTLINE side; a scale that truncates to 0 leaves
            // every point untouched.
            int iScale = (int)(scale * BASE_OUTLINE);
            if (iScale > 0) {
                // Both noise fields are built over the full BASE_OUTLINE square with the same
                // fractal dimension, seed and smoothing before any point moves.
                DeformNoiseX.Setup(fracDim, 255);
                DeformNoiseX.New(BASE_OUTLINE, BASE_OUTLINE, false, seed);
                DeformNoiseX.Smooth(smooth);
                DeformNoiseY.Setup(fracDim, 255);
                DeformNoiseY.New(BASE_OUTLINE, BASE_OUTLINE, false, seed);
                DeformNoiseY.Smooth(smooth);
                for (int i = 0; i < obj.NumberOfPoint; i++) {
                    int x = obj.Point[i].x;
                    int y = obj.Point[i].y;
                    // A noise value of 128 leaves a coordinate in place. With iScale 100, a value
                    // of 192 moves it by 100·64/256 = 25 and a value of 64 moves it by -25, using
                    // integer division.
                    int dx = iScale * (DeformNoiseX.Get(x, y) - 128) / 256;
                    int dy = iScale * (DeformNoiseY.Get(x, y) - 128) / 256;
                    obj.Point[i].x = x + dx;
                    obj.Point[i].y = y + dy;
                }
            }
        }

        /// <summary>
        /// Applies the spiral to all points of obj.
        /// </summary>
        public void DeformSpiral(CoreOutline obj, double rotation, double centerX, double centerY)
        {
            DeformSpiralCore(obj, 0, obj.NumberOfPoint, rotation, centerX, centerY);
        }

        /// <summary>
        /// Rotates points offP to offP+numP-1 about a centre given as fractions of BASE_OUTLINE.
        /// The angle grows linearly with distance and reaches rotation radians at half the square's
        /// side. Example: with rotation 1, a point a quarter side from the centre turns by 0.5
        /// radians, while the centre itself stays fixed.
        /// </summary>
        public void DeformSpiralCore(CoreOutline obj, int offP, int numP, double rotation, double centerX, double centerY)
        {
            double x, y;
            double mX = centerX * BASE_OUTLINE;
            double mY = centerY * BASE_OUTLINE;
            double cs, sn;
            double th;
            double radius = BASE_OUTLINE * 0.5;
            for (int i = 0; i < numP; i++) {
                x = obj.Point[offP + i].x - mX;
                y = obj.Point[offP + i].y - mY;
                th = rotation * Math.Sqrt(x * x + y * y) / radius;
                cs = Math.Cos(th);
                sn = Math.Sin(th);
                obj.Point[offP + i].x = (int)(mX + x * cs - y * sn);
                obj.Point[offP + i].y = (int)(mY + x * sn + y * cs);
            }
        }

        /// <summary>
        /// Applies the radial wave to all points of obj.
        /// </summary>
        public void DeformRadial(CoreOutline obj, double scale, int numWave)
        {
            DeformRadialCore(obj, 0, obj.NumberOfPoint, scale, numWave);
        }

        /// <summary>
        /// Scales each point's distance from the square's centre by 1 - scale·(0.5·s + 0.5). s is
        /// the sine table entry at the point's angle index times numWave, masked into 0..255. For s
        /// between -1 and 1 the factor runs from 1 down to 1 - scale, so scale 0.2 pulls points in
        /// by up to 20 percent. A numWave below 1 is raised to 1.
        /// </summary>
        public void DeformRadialCore(CoreOutline obj, int offP, int numP, double scale, int numWave)
        {
            double x, y;
            double cx = BASE_OUTLINE * 0.5;
            double cy = BASE_OUTLINE * 0.5;
            double cs, sn;
            int iAngle;
            double r;
            numWave = Math.Max(1, numWave);

            for (int i = 0; i < numP; i++) {
                x = obj.Point[offP + i].x - cx;
                y = obj.Point[offP + i].y - cy;
                // The point is rebuilt from the table cosine and sine of its angle index, so its
                // direction is limited to the table's steps as well as its radius being changed.
                iAngle = Angle.GetAngle((int)x, (int)y);
                cs = Angle.Cos[iAngle];
                sn = Angle.Sin[iAngle];
                r = Math.Sqrt(x * x + y * y) * (1.0 - scale * (0.5 * Angle.Sin[(iAngle * numWave) & 0xff] + 0.5));
                obj.Point[offP + i].x = (int)(cx + r * cs);
                obj.Point[offP + i].y = (int)(cy + r * sn);
            }
        }

        /// <summary>
        /// Moves every point by an offset blended from eight values drawn from Noise with scale,
        /// some of them negated. Coordinates are normalised by BASE_OUTLINE, the values are
        /// interpolated along x in pairs and those results along y, and the sum is scaled back. A
        /// seed of 0 continues the current random sequence instead of reseeding.
        /// </summary>
        void DeformQuad(CoreOutline obj, double scale, uint seed)
        {
            if (seed != 0) {
                Noise.Randomize(seed);
            }
            double x, y;
            double dx0y0 = Noise.RandomDouble(scale);
            double dx1y0 = Noise.RandomDouble(scale);
            double dx0y1 = -Noise.RandomDouble(scale);
            double dx1y1 = Noise.RandomDouble(scale);
            double dy0y0 = Noise.RandomDouble(scale);
            double dy1y0 = -Noise.RandomDouble(scale);
            double dy0y1 = -Noise.RandomDouble(scale);
            double dy1y1 = -Noise.RandomDouble(scale);
            double dx0y, dx1y;
            double dy0y, dy1y;
            double disX, disY;
            for (int i = 0; i < obj.NumberOfPoint; i++) {
                x = obj.Point[i].x / (double)BASE_OUTLINE;
                y = obj.Point[i].y / (double)BASE_OUTLINE;
                dx0y = dx0y0 + (dx0y1 - dx0y0) * x;
                dx1y = dx1y0 + (dx1y1 - dx1y0) * x;
                dy0y = dy0y0 + (dy0y1 - dy0y0) * x;
                dy1y = dy1y0 + (dy1y1 - dy1y0) * x;
                disX = dx0y + (dy0y - dx0y) * y;
                disY = dx1y + (dy1y - dx1y) * y;
                obj.Point[i].x = (int)((x + disX) * BASE_OUTLINE);
                obj.Point[i].y = (int)((y + disY) * BASE_OUTLINE);
            }
        }

        // 溶解変形
        public void DeformMelt(CoreOutline obj, int wight, int numLoops, int parity)
        {
            int numGeo, numElement;
            int firstPoint;
            // Each element is smoothed separately, so its points are blended only with points of
            // the same element.
            for (int i = 0; i < obj.NumberOfGeo; i++) {
                numGeo = obj.Geo[i].NumberOfElement;
                int ptElement = obj.Geo[i].PointOfElement;
                for (int j = 0; j < numGeo; j++) {
                    firstPoint = obj.Element[ptElement + j];
                    if (ptElement + j + 1 < obj.NumberOfElement) {
                        numElement = obj.Element[ptElement + j + 1] - firstPoint;
                    }
                    else {
                        numElement = obj.NumberOfPoint - firstPoint;
                    }
                    DeformMeltCore(obj, firstPoint, numElement, wight, numLoops, parity);
                }
            }
        }

        /// <summary>
        /// Each pass moves every point wight/256 of the way toward the midpoint of the neighbours
        /// CoreMath.Circular gives for j-1 and j+1, in place and with integer arithmetic. Example
        /// with wight 128: a point at (0,0) with neighbours (10,0) and (10,10) moves to (5,2).
        /// Control and end points are treated alike. Updates are in place, so each sweep sees
        /// neighbours already moved earlier in it; the sweep direction alternates, starting from
        /// the one parity picks.
        /// </summary>
        public void DeformMeltCore(CoreOutline obj, int offP, int numP, int wight, int numLoops, int parity = 0)
        {
            int prevP, nextP;
            for (int i = 0; i < numLoops; i++) {
                if (((i + parity) & 1) == 1) {
                    for (int j = 0; j < numP; j++) {
                        prevP = CoreMath.Circular(j - 1, numP);
                        nextP = CoreMath.Circular(j + 1, numP);
                        obj.Point[offP + j].x += ((obj.Point[offP + prevP].x + obj.Point[offP + nextP].x) / 2 - obj.Point[offP + j].x) * wight / 256;
                        obj.Point[offP + j].y += ((obj.Point[offP + prevP].y + obj.Point[offP + nextP].y) / 2 - obj.Point[offP + j].y) * wight / 256;
                    }
                }
                else {
                    for (int j = numP - 1; j >= 0; j--) {
                        prevP = CoreMath.Circular(j - 1, numP);
                        nextP = CoreMath.Circular(j + 1, numP);
                        obj.Point[offP + j].x += ((obj.Point[offP + prevP].x + obj.Point[offP + nextP].x) / 2 - obj.Point[offP + j].x) * wight / 256;
                        obj.Point[offP + j].y += ((obj.Point[offP + prevP].y + obj.Point[offP + nextP].y) / 2 - obj.Point[offP + j].y) * wight / 256;
                    }
                }
            }
        }

        // トゲ状化
        void TransSpike(CoreOutline obj, double amp, double power)
        {
            double x, y;
            double nextX, nextY;
            double dx, dy;
            double avgX, avgY;
            double x1, y1;
            double x2, y2;
            double nx, ny;
            double robbX1, robbY1;
            double cx, cy;

            // Rebuilds obj into this outline, copying every point and adding a spike after each
            // first control point (k % 3 == 1). An obj with no Geo, or with 16666 or more points,
            // is left alone. Otherwise the result is normalised and copied back into obj.
            if (obj.NumberOfGeo > 0 && obj.NumberOfPoint < 16666) {
                Clear();
                int numGeo, numElement;
                int firstPoint;
                for (int i = 0; i < obj.NumberOfGeo; i++) {
                    AddGeo(obj.Geo[i].Id, obj.Geo[i].ColorFill, obj.Geo[i].ColorStroke, obj.Geo[i].WidthStroke);
                    numGeo = obj.Geo[i].NumberOfElement;
                    int ptElement = obj.Geo[i].PointOfElement;
                    for (int j = 0; j < numGeo; j++) {
                        AddElement();
                        firstPoint = obj.Element[ptElement + j];
                        if (ptElement + j + 1 < obj.NumberOfElement) {
                            numElement = obj.Element[ptElement + j + 1] - firstPoint;
                        }
                        else {
                            numElement = obj.NumberOfPoint - firstPoint;
                        }
                        for (int k = 0; k < numElement; k++) {
                            x = obj.Point[firstPoint + k].x;
                            y = obj.Point[firstPoint + k].y;
                            AddPoint((float)x, (float)y);
                            if (k % 3 == 1) {
                                int nextP = (k + 3) % numElement;
                                nextX = obj.Point[firstPoint + nextP].x;
                                nextY = obj.Point[firstPoint + nextP].y;
                                // (dy, dx) is the vector to the point three ahead, turned by a
                                // right angle, so the peak cx, cy sits amp times that vector's
                                // length to one side of the midpoint. Example: from (0,0) to
                                // (10,0) with amp 0.5, the midpoint is (5,0) and the peak is
                                // (5,-5).
                                dx = x - nextX;
                                dy = nextY - y;
                                avgX = (x + nextX) * 0.5;
                                avgY = (y + nextY) * 0.5;
                                cx = (float)(avgX + dy * amp);
                                cy = (float)(avgY + dx * amp);

                                // The flanking points start halfway between each end and the peak,
                                // and power pulls them toward the midpoint: 0 leaves them at those
                                // halfway points and 1 puts both on the midpoint. In the example,
                                // power 0 gives (2.5,-2.5) and (7.5,-2.5).
                                x1 = (x + cx) * 0.5;
                                y1 = (y + cy) * 0.5;
                                x2 = (float)(x1 + (avgX - x1) * power);
                                y2 = (float)(y1 + (avgY - y1) * power);
                                robbX1 = (nextX + cx) * 0.5;
                                robbY1 = (nextY + cy) * 0.5;
                                nx = (float)(robbX1 + (avgX - robbX1) * power);
                                ny = (float)(robbY1 + (avgY - robbY1) * power);
                                // Three points per spike keep the element's count one more than a
                                // multiple of three whenever the source's was, so the triple-based
                                // walkers still line up.
                                AddPoint((float)x2, (float)y2, (float)cx, (float)cy, (float)nx, (float)ny);
                            }
                        }
                    }
                    // FinishGeo runs once per source Geo, after all of its elements are added.
                    FinishGeo();
                }
                AdjustScale();
                FinishGeo();
                obj.Copy(this);
            }
        }

        // 文字データを追記
        void Append(CoreOutline obj)
        {
            // Appends obj's Geos, elements and points after this outline's own, shifting indices
            // and moving the points through obj's mapping. Each counter is raised only after its
            // block is written, so Geo positions use the old NumberOfElement and element starts
            // the old NumberOfPoint. Example: appending to 4 elements and 50 points turns obj's
            // element start 0 into 50 and its first PointOfElement 0 into 4.
            Array.Resize(ref Geo, NumberOfGeo + obj.NumberOfGeo);
            Array.Copy(obj.Geo, 0, Geo, NumberOfGeo, obj.NumberOfGeo);
            // Each appended Geo is a new object filled by Copy, so the two outlines do not share
            // Geo objects.
            for (int i = 0; i < obj.NumberOfGeo; i++) {
                Geo[NumberOfGeo + i] = new OutlineGeoSt();
                Geo[NumberOfGeo + i].Copy(obj.Geo[i]);
                Geo[NumberOfGeo + i].PointOfElement += NumberOfElement;
            }
            NumberOfGeo += obj.NumberOfGeo;

            Array.Resize(ref Element, NumberOfElement + obj.NumberOfElement);
            for (int i = 0; i < obj.NumberOfElement; i++) {
                Element[NumberOfElement + i] = NumberOfPoint + obj.Element[i];
            }
            NumberOfElement += obj.NumberOfElement;

            Array.Resize(ref Point, NumberOfPoint + obj.NumberOfPoint);

            double sinTh, cosTh;
            double cx, cy;
            double sx, sy;
            double sMx, sMy;
            double c00, c01, cox, c10, c11, coy;
            double tx, ty;

            // Uses the same rotation, scale and offset as the drawing transform, but stays in
            // BASE_OUTLINE units with no bitmap fitting. The square's centre moves to the centre
            // plus MapMx and MapMy times BASE_OUTLINE.
            sinTh = Math.Sin(obj.MapTh);
            cosTh = Math.Cos(obj.MapTh);

            cx = BASE_OUTLINE * 0.5;
            cy = BASE_OUTLINE * 0.5;
            sx = obj.MapSx;
            sy = obj.MapSy;
            sMx = obj.MapMx * BASE_OUTLINE;
            sMy = obj.MapMy * BASE_OUTLINE;

            c00 = sx * cosTh;
            c01 = sy * -sinTh;
            cox = -cx * sx * cosTh + cy * sy * sinTh + cx + sMx;
            c10 = sx * sinTh;
            c11 = sy * cosTh;
            coy = -cx * sx * sinTh - cy * sy * cosTh + cy + sMy;

            for (int i = 0; i < obj.NumberOfPoint; i++) {
                tx = c00 * obj.Point[i].x + c01 * obj.Point[i].y + cox;
                ty = c10 * obj.Point[i].x + c11 * obj.Point[i].y + coy;
                // The transformed coordinates are truncated to int, as in AddPoint.
                Point[NumberOfPoint + i].x = (int)tx;
                Point[NumberOfPoint + i].y = (int)ty;
            }
            NumberOfPoint += obj.NumberOfPoint;
        }
    }
}
