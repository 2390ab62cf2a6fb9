/*
 * Holds the serializable desktop settings and the data for drawing a title sign and an info panel.
 * Array sizes come from constants brought in by the static using of AppVp6Desktop, such as MaxSlot
 * and MaxFocusRect. The Vp6DesktopSetting constructor fills in per-slot defaults, the focus arrays
 * and the sample motif path. TitleInfo only holds bitmaps, text and font settings.
 */
using static BRANENO.App.Vp6Desktop.AppVp6Desktop;
using System;
using System.Drawing;
using System.Windows.Forms;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.VkHook;
using BRANENO.Lib.Graphix;

namespace BRANENO.App.Vp6Desktop
{
    [Serializable]
    public class Vp6DesktopSetting
    {
        public int VersionSetting = 1;
        public int IsRegistered = 0;
        public int TimesExe;
        public string UserName;
        public string KeyCode;
        public Version NewVersion;
        public string PathUpdater;

        public int NumberOfRack;
        public int IndexRack;
        /// <summary>
        /// Every per-slot array is allocated with MaxSlot entries in its field initializer, which
        /// runs before the constructor body, so the constructor loop can index each one from 0 to
        /// MaxSlot-1.
        /// </summary>
        public int[] RackIndexSlot = new int[MaxSlot];
        public int[] SlotIndexPainter = new int[MaxSlot];
        public SLOT_STATUS[] SlotStatus = new SLOT_STATUS[MaxSlot];
        /// <summary>
        /// Each slot has 8 request values. The constructor sets index 0 to 0 and indexes 1 to 5 to
        /// 50, so indexes 6 and 7 keep the default 0.
        /// </summary>
        public int[,] SlotRequest = new int[MaxSlot, 8];
        public bool[] SlotSignature = new bool[MaxSlot];
        public int[] ScoreRegisterd = new int[MaxSlot];
        public string[] ScoreTitle = new string[MaxSlot];
        public string[] ScoreDescription = new string[MaxSlot];
        public string[] ScoreAuthor = new string[MaxSlot];
        public string[] ScoreCopyright = new string[MaxSlot];
        public string[] ScoreUrl = new string[MaxSlot];
        public string[] ScoreBaseAgent = new string[MaxSlot];
        /// <summary>
        /// The constructor never sets ScoreExtention or ScoreFolder, so both stay null until
        /// assigned elsewhere.
        /// </summary>
        public string[] ScoreExtention;
        public string ScoreFolder;

        public string MotifFolder;
        public string PathMotif;
        public string PathPaint;
        public int PaintMotifSizeX;
        public int PaintMotifSizeY;
        public uint MotifSoftID;
        public int PaintLimitX;
        public int PaintLimitY;

        public int NumberOfFocusRect;
        public Rectangle[] FocusRect;
        public int[] FocusRotation;

        public bool[] IsDoneMessage;

        public bool IsViewMaterial;

        public Rectangle WindowMain;
        public bool IsWindowMainMaximized;
        public Rectangle WindowPainters;
        public bool IsWindowPaintersMaximized;
        public Rectangle WindowMaterial;
        public bool IsWindowMaterialMaximized;
        public Rectangle WindowPainting;


        public Vp6DesktopSetting()
        {
            // The rack count starts at MaxPainter rather than at 0.
            NumberOfRack = MaxPainter;
            for (int i = 0; i < MaxSlot; ++i)
            {
                SlotStatus[i] = SLOT_STATUS.Regular;
                SlotRequest[i, 0] = 0;
                for (int j = 1; j <= 5; ++j)
                {
                    SlotRequest[i, j] = 50;
                }
                // The score strings are set to empty so that per-slot text is not null after
                // construction.
                ScoreTitle[i] = "";
                ScoreDescription[i] = "";
                ScoreAuthor[i] = "";
                ScoreCopyright[i] = "";
                ScoreUrl[i] = "";
                ScoreBaseAgent[i] = "";
            }
            NumberOfFocusRect = 0;
            // NumberOfFocusRect starts at 0, while both focus arrays are allocated with
            // MaxFocusRect entries.
            FocusRect = new Rectangle[MaxFocusRect];
            FocusRotation = new int[MaxFocusRect];
            string path;
            string pathex;
            CoreFileDT.MakePath(out path, CoreFileDT.LocationType.AppDataRoot);
            CoreFileDT.MakePath(out pathex, CoreFileDT.LocationType.Assets);
            // With an AppDataRoot folder of C:\Data, PathMotif becomes C:\Data\SampleMotif.jpg.
            PathMotif = string.Format("{0}\\SampleMotif.jpg", path);
            IsViewMaterial = true;
            IsDoneMessage = new bool[MaxDoneMessage];


        }
    }
    /// <summary>
    /// Has no constructor or methods, so every field starts at its type default.
    /// </summary>
    public class TitleInfo
    {
        public Bitmap SignBitmap;

        public string SignText;

        public string SignFontName;

        public System.Drawing.FontStyle SignFontStyle;

        public System.Drawing.Color SignFontColor;

        public System.Drawing.Bitmap SignBackBitmap;

        public System.Drawing.Bitmap InfoBitmap;

        public string InfoText;

        public string InfoFontName;

        public System.Drawing.FontStyle InfoFontStyle;

        public System.Drawing.Color InfoFontColor;

        public System.Drawing.Bitmap InfoBackBitmap;

    }
}
