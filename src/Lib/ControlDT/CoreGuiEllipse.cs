/*
 * Lets the user place, move, resize, rotate and delete ellipses over a PictureBox image with the
 * mouse. Ellipse bounds are kept in caller-owned arrays in units of 1/10000 of the displayed image
 * rectangle, with a rotation in degrees for each ellipse. Setup must run first: it snapshots the
 * picture as a clean background, which Draw copies back before redrawing every ellipse with its
 * four handle dots. A press goes to EditMouseDown, which hit-tests handles, centers and interiors
 * or adds a new ellipse, and records the starting state through SetupEditCore. EditMouseDrag then
 * routes to EditMove or EditPoint, and EditMouseUp removes an ellipse dragged off the image or
 * regrows a tiny one.
 */
using System;
using System.Linq;
using BRANENO.Lib.Geometric;
using System.Drawing;
using System.Windows.Forms;


namespace BRANENO.Lib.ControlDT
{
    /// <summary>点特定:pointオブジェクト内部の座標対応データを管理する</summary>
    public class CoreGuiEllipse
    {
        /// <summary>ユーザーが何を編集したかの状態管理域</summary>
        public enum MOUSE_OP { nop, Move, L, R, T, B, Rorate };
        /// <summary>編集したかどうかのフラグ</summary>
        public bool IsModified;
        /// <summary>すでに作成されているオブジェクト数</summary>
        public int NumberOfEllipse;

        /// <summary>図形描画対象のGUI</summary>
        private PictureBox ControlPicture;
        /// <summary>図形描画の元になる画像</summary>
        private System.Drawing.Bitmap OrgBitmap;
        /// <summary>作成可能なオブジェクト数</summary>
        private int MaxEllipse;
        /// <summary>元の画像に対する図形描画領域</summary>
        private CoreRect[] RectEllipse;
        /// <summary>元の画像に対する図形描画角度 </summary>
        private int[] Rotation;
        /// <summary>角度情報管理オブジェクト</summary>
        private CoreAngle Angle = new CoreAngle();
        /// <summary>表示画像上での画像領域</summary>
        private CoreRect RectImage = new CoreRect();

        /// <summary>編集中の情報状態</summary>
        public MOUSE_OP MouseOp;
        /// <summary>編集中のオブジェクトの識別情報</summary>
        private int IndexEdit;
        /// <summary>編集開始時のデータ保管用</summary>
        private Point OrgMousePos;
        /// <summary>編集開始直前の図形データのバックアップデータ</summary>
        private CoreRect OrgFocusRect = new CoreRect();
        /// <summary>編集開始直前の図形データのバックアップデータ</summary>
        private int OrgFocusRotation;
        /// <summary>編集開始直前の図形データの中心のバックアップデータ</summary>
        private Point OrgFocusCenter;

        /// <summary>オブジェクトの初期登録</summary>
        public void Setup(PictureBox picture, int maxEllipse, int numberOfEllipse,
                        CoreRect[] rect, int[] rotation)
        {
            ControlPicture = picture;
            MaxEllipse = maxEllipse;
            // Any earlier snapshot is disposed before the current picture image is copied, so
            // repeated Setup calls do not pile up bitmaps; Draw restores this copy to erase old
            // outlines.
            if (OrgBitmap != null) { OrgBitmap.Dispose(); };
            OrgBitmap = new System.Drawing.Bitmap(ControlPicture.Image);
            // The display area starts as the whole control and is then fitted by CorrectProportion
            // to the bitmap's width and height; every conversion between pixels and 1/10000 units
            // uses this rectangle's size.
            RectImage.Set(0, 0, ControlPicture.Width, ControlPicture.Height);
            RectImage.CorrectProportion(OrgBitmap.Width, OrgBitmap.Height,
                                CoreRect.ProportionType.Normal);

            NumberOfEllipse = numberOfEllipse;
            // The arrays are kept by reference, so every add, edit and delete is visible to the
            // caller; both need room for maxEllipse entries and each RectEllipse slot must already
            // hold an object, since Add and Del write into existing slots.
            RectEllipse = rect;
            Rotation = rotation;
            IsModified = false;
            MouseOp = MOUSE_OP.nop;
            // An IndexEdit of -1 means no ellipse is being edited, which makes EditMouseDrag and
            // EditMouseUp do nothing until a press hits or adds one.
            IndexEdit = -1;
            Draw();
        }

        /// <summary>オブジェクトの描画</summary>
        public void Draw(bool isRedraw = false)
        {
            // Drawing goes into the picture's own image; painting OrgBitmap over it first wipes
            // the ellipses drawn by the previous call.
            Graphics grp = Graphics.FromImage(ControlPicture.Image);
            if (OrgBitmap != null)
            {
                grp.DrawImage(OrgBitmap, 0, 0);
            }
            for (int i = 0; i < NumberOfEllipse; i++)
            {
                // Stored units are scaled to pixels: with an image width of 400, x1 = 2500 gives x
                // = 100, and x2 = 7500 gives w = 300 - 100 = 200.
                int x = RectImage.Width() * RectEllipse[i].x1 / 10000;
                int y = RectImage.Height() * RectEllipse[i].y1 / 10000;
                int w = RectImage.Width() * RectEllipse[i].x2 / 10000 - x;
                int h = RectImage.Height() * RectEllipse[i].y2 / 10000 - y;
                int centerX = x + w / 2;
                int centerY = y + h / 2;
                // The transform is reset for each ellipse so rotations do not accumulate; moving
                // to the center, rotating by Rotation[i] degrees and moving back turns the ellipse
                // and its handles about their own center.
                grp.ResetTransform();
                grp.TranslateTransform(centerX, centerY);
                grp.RotateTransform(Rotation[i]);
                grp.TranslateTransform(-centerX, -centerY);

                grp.DrawEllipse(Pens.White, x, y, w, h);

                // The four dots mark the left, right, top and bottom midpoints, the same spots
                // EditMouseDown tests for the L, R, T and B handles.
                int px = x;
                int py = y + h / 2;
                grp.FillEllipse(Brushes.White, px - 2, py - 2, 4, 4);
                px = x + w;
                py = y + h / 2;
                grp.FillEllipse(Brushes.White, px - 2, py - 2, 4, 4);
                px = x + w / 2;
                py = y;
                grp.FillEllipse(Brushes.White, px - 2, py - 2, 4, 4);
                px = x + w / 2;
                py = y + h;
                grp.FillEllipse(Brushes.White, px - 2, py - 2, 4, 4);

            }
            grp.Dispose();
            // Refresh is only requested when the caller asks for it; Setup draws without it, while
            // every edit path passes true.
            if (isRedraw)
            {
                ControlPicture.Refresh();
            }
        }


        /// <summary>オブジェクト追加</summary>
        private void Add(Point point)
        {
            // Nothing is added once the arrays are full.
            if (NumberOfEllipse < MaxEllipse)
            {
                // The click is converted to stored units relative to the image origin and a 1000
                // by 1000 unit box is centered on it: with origin 0 and width 400, X = 200 gives x
                // = 5000 and a span of 4500 to 5500.
                int x = 10000 * (point.X - RectImage.x1) / RectImage.Width();
                int y = 10000 * (point.Y - RectImage.y1) / RectImage.Height();
                RectEllipse[NumberOfEllipse].x1 = x - 500;
                RectEllipse[NumberOfEllipse].y1 = y - 500;
                RectEllipse[NumberOfEllipse].x2 = x + 500;
                RectEllipse[NumberOfEllipse].y2 = y + 500;
                Rotation[NumberOfEllipse] = 0;
                NumberOfEllipse++;
                IsModified = true;
                Draw(true);
            }
        }

        /// <summary>オブジェクト削除</summary>
        private void Del()
        {
            // Each later ellipse is shifted down one slot, overwriting the one at IndexEdit; the
            // last slot keeps its old data but falls outside NumberOfEllipse.
            for (int i = IndexEdit; i < NumberOfEllipse - 1; i++)
            {
                RectEllipse[i].Set(RectEllipse[i + 1]);
                Rotation[i] = Rotation[i + 1];
            }
            NumberOfEllipse -= 1;
            IsModified = true;
            Draw(true);
        }

        /// <summary>オブジェクトを移動させる</summary>
        public void EditMove(Point pointScreen)
        {
            if ((RectImage.Width() > 0) && (RectImage.Height() > 0))
            {
                // The offset is measured from the press position in screen coordinates and added
                // to the backed-up rectangle rather than the current one, so rounding does not
                // build up over a drag; a 20 pixel move on a 400 pixel wide image gives dx = 500.
                int dx = 10000 * (pointScreen.X - OrgMousePos.X) / RectImage.Width();
                int dy = 10000 * (pointScreen.Y - OrgMousePos.Y) / RectImage.Height();
                if ((dx != 0) || (dy != 0))
                {
                    int x1 = OrgFocusRect.x1 + dx;
                    int y1 = OrgFocusRect.y1 + dy;
                    int x2 = OrgFocusRect.x2 + dx;
                    int y2 = OrgFocusRect.y2 + dy;
                    RectEllipse[IndexEdit].x1 = x1;
                    RectEllipse[IndexEdit].y1 = y1;
                    RectEllipse[IndexEdit].x2 = x2;
                    RectEllipse[IndexEdit].y2 = y2;
                    Draw(true);
                }
            }

        }

        /// <summary>オブジェクトを編集 L,R,T,B</summary>
        public void EditPoint(Point pointScreen)
        {
            if ((RectImage.Width() > 0) && (RectImage.Height() > 0))
            {
                // The pointer is made relative to the image origin, the same frame as
                // OrgFocusCenter.
                Point pointClient = ControlPicture.PointToClient(pointScreen);
                int cx = OrgFocusCenter.X;
                int cy = OrgFocusCenter.Y;
                int px = pointClient.X - RectImage.x1;
                int py = pointClient.Y - RectImage.y1;
                // GetAngle's result is treated as 256 steps per turn and converted to degrees,
                // giving the direction from the ellipse center to the pointer.
                int focusRotation = 360 * Angle.GetAngle(px - cx, py - cy) / 256;
                int rotation = 0;
                // The code places R at 0, B at 90, L at 180 and T at 270 degrees on the unrotated
                // ellipse, so subtracting that gives the rotation that puts the handle under the
                // pointer. The pointer is rotated back by it onto the unrotated axis, the dragged
                // edge is set there and the opposite edge mirrored about the center, which stays
                // fixed. For R with cx = 200, px = 260 and width 400, x2 = 6500 and x1 = 3500.
                switch (MouseOp)
                {
                    case MOUSE_OP.L:
                        rotation = focusRotation - 180;
                        Angle.Rotate(-256 * rotation / 360, ref px, ref py, cx, cy);
                        RectEllipse[IndexEdit].x1 = 10000 * px / RectImage.Width();
                        RectEllipse[IndexEdit].x2 = 10000 * (cx + Math.Abs(cx - px)) / RectImage.Width();
                        break;
                    case MOUSE_OP.R:
                        rotation = focusRotation;
                        Angle.Rotate(-256 * rotation / 360, ref px, ref py, cx, cy);
                        RectEllipse[IndexEdit].x2 = 10000 * px / RectImage.Width();
                        RectEllipse[IndexEdit].x1 = 10000 * (cx - Math.Abs(px - cx)) / RectImage.Width();
                        break;
                    case MOUSE_OP.T:
                        rotation = focusRotation - 270;
                        Angle.Rotate(-256 * rotation / 360, ref px, ref py, cx, cy);
                        RectEllipse[IndexEdit].y1 = 10000 * py / RectImage.Height();
                        RectEllipse[IndexEdit].y2 = 10000 * (cy + Math.Abs(cy - py)) / RectImage.Height();
                        break;
                    case MOUSE_OP.B:
                        rotation = focusRotation - 90;
                        Angle.Rotate(-256 * rotation / 360, ref px, ref py, cx, cy);
                        RectEllipse[IndexEdit].y2 = 10000 * py / RectImage.Height();
                        RectEllipse[IndexEdit].y1 = 10000 * (cy - Math.Abs(cy - py)) / RectImage.Height();
                        break;
                }
                // Dragging a handle therefore both resizes and rotates the ellipse, with the
                // rotation recomputed from the pointer on every call.
                Rotation[IndexEdit] = rotation;
                Draw(true);
            }
        }

        /// <summary>オブジェクトの編集を始める</summary>
        public int EditMouseDown(Point pointScreen)
        {
            // The press position is kept in screen coordinates for EditMove, while hit-testing
            // uses client coordinates.
            Point pointClient = ControlPicture.PointToClient(pointScreen);
            IndexEdit = -1;
            OrgMousePos = pointScreen;
            if ((RectImage.Width() > 0) && (RectImage.Height() > 0))
            {
                // margin holds the best Manhattan distance so far, starting at 10 pixels; each
                // test needs a strictly smaller distance, so a point equally close to two targets
                // keeps the one found first.
                int margin = 10;
                int indexMin = 0;
                MOUSE_OP mouseOp = MOUSE_OP.nop;
                int dist;

                int minContains = int.MaxValue;
                int indexContains = -1;

                for (int i = 0; i < NumberOfEllipse; i++)
                {
                    int px = pointClient.X - RectImage.x1;
                    int py = pointClient.Y - RectImage.y1;
                    int left = RectImage.Width() * RectEllipse[i].x1 / 10000;
                    int top = RectImage.Height() * RectEllipse[i].y1 / 10000;
                    int right = RectImage.Width() * RectEllipse[i].x2 / 10000;
                    int bottom = RectImage.Height() * RectEllipse[i].y2 / 10000;
                    int centerX = (left + right) / 2;
                    int centerY = (top + bottom) / 2;

                    // The pointer is rotated back by the ellipse's rotation about its center, so
                    // handles and the box can be tested against the unrotated bounds.
                    Angle.Rotate((-1 * Rotation[i] * 256 / 360), ref px, ref py, centerX, centerY);

                    dist = Math.Abs(left - px) + Math.Abs(centerY - py);
                    if (dist < margin)
                    {
                        margin = dist;
                        indexMin = i;
                        mouseOp = MOUSE_OP.L;
                    }

                    dist = Math.Abs(right - px) + Math.Abs(centerY - py);
                    if (dist < margin)
                    {
                        margin = dist;
                        indexMin = i;
                        mouseOp = MOUSE_OP.R;
                    }

                    dist = Math.Abs(centerX - px) + Math.Abs(top - py);
                    if (dist < margin)
                    {
                        margin = dist;
                        indexMin = i;
                        mouseOp = MOUSE_OP.T;
                    }

                    dist = Math.Abs(centerX - px) + Math.Abs(bottom - py);
                    if (dist < margin)
                    {
                        margin = dist;
                        indexMin = i;
                        mouseOp = MOUSE_OP.B;
                    }

                    // The center acts as a handle for moving the whole ellipse.
                    dist = Math.Abs(centerX - px) + Math.Abs(centerY - py);
                    if (dist < margin)
                    {
                        margin = dist;
                        indexMin = i;
                        mouseOp = MOUSE_OP.Move;
                    }

                    // Separately, a pointer inside the unrotated bounding box is tracked; among
                    // several containing boxes, the one whose nearest edge is closest to the
                    // pointer wins.
                    if (((px > left) && (px < right)) && ((py > top) && (py < bottom)))
                    {
                        dist = Math.Min(Math.Min(Math.Min(Math.Abs(left - px), Math.Abs(right - px)), Math.Abs(top - py)), Math.Abs(bottom - py));
                        if (dist < minContains)
                        {
                            minContains = dist;
                            indexContains = i;
                        }
                    }
                }
                // Priority is a handle or center within the margin, then a containing ellipse
                // moved as a whole, then a new ellipse whose bottom edge is dragged at once so the
                // same press-and-drag sizes it.
                if (mouseOp != MOUSE_OP.nop)
                {
                    SetupEditCore(indexMin, mouseOp);
                    return (indexMin);
                }
                if (indexContains >= 0)
                {
                    SetupEditCore(indexContains, MOUSE_OP.Move);
                    return (indexContains);
                }

                if (NumberOfEllipse < MaxEllipse)
                {
                    Add(pointClient);
                    SetupEditCore(NumberOfEllipse - 1, MOUSE_OP.B);
                    return (NumberOfEllipse - 1);
                }
            }
            // -1 is returned when nothing was hit and the arrays are full, or when the image
            // rectangle has no area.
            return (-1);
        }
        /// <summary>編集用の基础データ取得</summary>
        private void SetupEditCore(int index, MOUSE_OP op)
        {
            // IsModified is set as soon as an edit starts, even if the mouse never moves.
            IsModified = true;
            IndexEdit = index;
            MouseOp = op;
            // These backups fix the starting state: EditMove offsets from OrgFocusRect, and the
            // center is kept in pixels relative to the image origin, the midpoint of the edges
            // scaled by width / 10000.
            OrgFocusRect.Set(RectEllipse[index]);
            OrgFocusRotation = Rotation[index];
            OrgFocusCenter.X = RectImage.Width() * (RectEllipse[index].x1 + RectEllipse[index].x2) / 20000;
            OrgFocusCenter.Y = RectImage.Height() * (RectEllipse[index].y1 + RectEllipse[index].y2) / 20000;
        }

        /// <summary>オブジェクできの編集を継続</summary>
        public void EditMouseDrag(Point pointScreen)
        {
            if (IndexEdit >= 0)
            {
                // Move goes to EditMove; every other operation is a handle drag.
                if (MouseOp == MOUSE_OP.Move)
                {
                    EditMove(pointScreen);
                }
                else
                {
                    EditPoint(pointScreen);
                }
            }
        }

        /// <summary>オブジェクトの編集終了と後始末</summary>
        public void EditMouseUp()
        {
            if (IndexEdit >= 0)
            {   //画面外は削除
                // An ellipse whose left edge is past 9500, top past 9500, right edge below 500 or
                // bottom below 500 lies almost entirely off the image and is removed.
                if ((RectEllipse[IndexEdit].x1 > 9500)
                    || (RectEllipse[IndexEdit].y1 > 9500)
                    || (RectEllipse[IndexEdit].x2 < 500)
                    || (RectEllipse[IndexEdit].y2 < 500))
                {
                    Del();
                }
                else if ((RectEllipse[IndexEdit].Width() < 500) && (RectEllipse[IndexEdit].Height() < 500))
                {
                    int cx = RectEllipse[IndexEdit].CenterX();
                    int cy = RectEllipse[IndexEdit].CenterY();
                    RectEllipse[IndexEdit].x1 = cx - 500;
                    RectEllipse[IndexEdit].y1 = cy - 500;
                    RectEllipse[IndexEdit].x2 = cx + 500;
                    RectEllipse[IndexEdit].y2 = cy + 500;
                    Draw(true);
                }
            }


        }
    }
}
