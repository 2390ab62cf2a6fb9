/*
 * Renders lists of outline shapes, each made of filled polygon or Bezier figures, onto a
 * PictureBox through an off-screen bitmap. Setup must run first: it builds the matrix that maps
 * 1600 by 1600 outline coordinates into the control, a back buffer, a background copy of the
 * picture and a texture brush. Draw repaints the background plus one or all outlines into the
 * buffer and copies it to the control, while DrawBack paints an outline permanently into the
 * background; both rely on DrawCore, which recolors each figure's fill through the outline's hue
 * table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BRANENO.Lib.Outline;
using BRANENO.Lib.Color;


namespace BRANENO.Lib.ControlDT
{
    /// <summary>点特定:pointオブジェクト内部の座標対応データを管理する</summary>
    public class CoreOutlineMonitor
    {
        /// <summary>図形データ</summary>
        private List<CoreOutline> Obj;
        /// <summary>描画対象Gui</summary>
        private PictureBox ControlPicture;
        /// <summary>アンチエイリアス</summary>
        private bool IsAntiAlias;
        /// <summary>描画原点X座標</summary>
        private int Cx;
        /// <summary>描画原点Y座標</summary>
        private int Cy;
        /// <summary>半径(原点から横方向画面端まで)</summary>
        private int R;
        /// <summary>画面の短い方の半分</summary>
        private int SizeFrame;
        /// <summary>座標変換用の行列=ビューポート変換込み</summary>
        private Matrix Mat;
        /// <summary>元の画像</summary>
        private System.Drawing.Bitmap OrgBitmap;
        /// <summary>図形データの表示領域 </summary>
        private System.Drawing.Bitmap Bitmap;
        private Image Texture;
        private Brush TextureBr;
        private CoreColor Color = new CoreColor(eCoreColorFlag.COLOR);

        /// <summary>初期化</summary>
        public void Setup(PictureBox picture, List<CoreOutline> obj, bool isAntiAlias)
        {
            ControlPicture = picture;
            Obj = obj;
            IsAntiAlias = isAntiAlias;
            Cx = ControlPicture.Width / 2;
            Cy = ControlPicture.Height / 2;
            R = (int)Math.Sqrt(Cx * Cx + Cy * Cy);
            // SizeFrame is the control's shorter side, the side of the square that outline
            // coordinates are scaled into.
            SizeFrame = Math.Min(ControlPicture.Width, ControlPicture.Height);
            // Operations are appended, so points are first shifted so that 800,800 becomes the
            // origin, then scaled by SizeFrame / 1600, then moved to the control's center; on an
            // 800 by 600 control the scale is 0.375 and 1600,800 maps to 700,300.
            Mat = new Matrix();
            Mat.Translate(-800f, -800f, MatrixOrder.Append);
            Mat.Scale(SizeFrame / 1600.0f, SizeFrame / 1600.0f, MatrixOrder.Append);
            Mat.Translate(Cx, Cy, MatrixOrder.Append);

            // The buffer matches the control size and is replaced on each Setup after the old one
            // is disposed.
            if (this.Bitmap != null) { this.Bitmap.Dispose(); };
            this.Bitmap = new System.Drawing.Bitmap(ControlPicture.Width, ControlPicture.Height);

            if (OrgBitmap != null) { OrgBitmap.Dispose(); };
            // Without a picture image the background is a plain beige bitmap of the control's
            // size.
            if (ControlPicture.Image != null)
            {
                OrgBitmap = new System.Drawing.Bitmap(ControlPicture.Image);
            }
            else
            {
                OrgBitmap = new System.Drawing.Bitmap(ControlPicture.Width, ControlPicture.Height);
                Graphics grp = Graphics.FromImage(OrgBitmap);
                grp.Clear(System.Drawing.Color.Beige);
                grp.Dispose();
            }
            if (TextureBr != null) { TextureBr.Dispose(); };
            if (Texture != null) { Texture.Dispose(); };
            // The texture file is given as a relative path, so it is resolved against the current
            // working directory; the old brush and image are disposed first.
            Texture = new System.Drawing.Bitmap("texture.png");
            TextureBr = new TextureBrush(Texture);
        }

        /// <summary>画面描画</summary>
        public void Draw(List<CoreOutline> obj, int indexObj = -1)
        {
            // Each call rebuilds the whole frame in the buffer: background, then all outlines when
            // indexObj is negative or only that one otherwise, before the buffer is copied onto
            // the control in one step.
            Graphics grp = Graphics.FromImage(this.Bitmap);
            if (IsAntiAlias)
            {
                grp.SmoothingMode = SmoothingMode.AntiAlias;
            }

            if (OrgBitmap != null)
            {
                grp.DrawImage(OrgBitmap, 0, 0);
            }

            for (int i = 0; i < obj.Count; i++)
            {
                if ((indexObj < 0) || (i == indexObj))
                {
                    DrawCore(grp, obj, i);
                }
            }
            grp.Dispose();

            grp = ControlPicture.CreateGraphics();
            grp.DrawImage(this.Bitmap, 0, 0);
            grp.Dispose();
        }

        /// <summary>図形を描いたものを描画データの原本に合成描画</summary>
        public void DrawBack(List<CoreOutline> obj, int indexObj)
        {
            // Drawing into OrgBitmap makes the outline part of the background, so later Draw calls
            // show it without drawing it again.
            Graphics grp = Graphics.FromImage(OrgBitmap);
            if (IsAntiAlias)
            {
                grp.SmoothingMode = SmoothingMode.AntiAlias;
            }
            DrawCore(grp, obj, indexObj);
            grp.Dispose();
        }


        /// <summary>図形描画本体</summary>
        public void DrawCore(Graphics grp, List<CoreOutline> objList, int indexObj)
        {
            GraphicsPath gp = new GraphicsPath();
            gp.FillMode = FillMode.Alternate;
            CoreOutline obj = objList[indexObj];
            int numberOfElement;
            int pointOfElement;
            int numberOfPoint;
            // Each figure group gets its own fill: its RGB color is converted to hue, saturation
            // and lightness, the hue is remapped through TblColorH, and the color is rebuilt with
            // the original alpha.
            for (int j = 0; j < obj.NumberOfGeo; j++)
            {
                Color.SetRgb(
                    obj.Geo[j].ColorFill.R,
                    obj.Geo[j].ColorFill.G,
                    obj.Geo[j].ColorFill.B
                    );

                int h = obj.TblColorH.Tbl[Color.H];
                Color.SetHsl(h,
                    Color.S,
                    Color.L);

                SolidBrush br = new SolidBrush(System.Drawing.Color.FromArgb(
                    obj.Geo[j].ColorFill.A,
                    Color.R,
                    Color.G,
                    Color.B)
                    );
                numberOfElement = obj.Geo[j].NumberOfElement;
                pointOfElement = obj.Geo[j].PointOfElement;

                gp.Reset();
                gp.StartFigure();

                // Element holds start indices into Point; a polygon runs up to the next start, or
                // to NumberOfPoint for the last entry, so starts 0 and 12 with 20 points give
                // polygons of 12 and 8 points.
                for (int k = 0; k < numberOfElement; k++) //ポリゴンは二つ以上の座標集合  
                {
                    int startIndex = obj.Element[pointOfElement + k];
                    if ((pointOfElement + k + 1) < obj.NumberOfElement)
                    {
                        numberOfPoint = obj.Element[pointOfElement + k + 1] - startIndex;
                    }
                    else
                    {
                        numberOfPoint = obj.NumberOfPoint - startIndex;
                    }
                    Point[] points = new Point[numberOfPoint];
                    for (int l = 0; l < numberOfPoint; l++)
                    {
                        points[l].X = obj.Point[startIndex + l].x;
                        points[l].Y = obj.Point[startIndex + l].y;
                    }

                    // AddBeziers needs one point plus a multiple of three, so Bezier outlines have
                    // to be stored with such counts.
                    if (obj.IsBezier)
                    {
                        gp.AddBeziers(points);
                    }
                    else
                    {
                        gp.AddPolygon(points);
                    }
                    gp.CloseFigure();
                }
                // All polygons of a group share one path with alternate fill, so overlapping areas
                // such as inner rings stay unfilled; the path is built in outline units and only
                // transformed to pixels before filling.
                gp.Transform(Mat);
                // Very dark colors, with lightness below 16, are filled with the texture instead
                // of the solid brush.
                if (Color.L < 16)
                {
                    grp.FillPath(TextureBr, gp);
                }
                else
                {
                    grp.FillPath(br, gp);
                }
                br.Dispose();
            }
            gp.Dispose();
        }
    }
}
