#define _DEBUG_DRAW

using System;
using System.Drawing;
using System.Windows.Forms;

using BRANENO.Lib.Geometric;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.BitmapDT;

/* シグネチャ描画 */

namespace BRANENO.Lib.Signature {
//
// シグネチャ描画
//
public class CoreSignatureDraw {
  public enum MouseOpType {          //!< マウス操作
    Out     = 0,                     //!< 外
    Nop     = 1,                     //!< 無し
    Move    = 2,                     //!< 移動
    PointTL = 3,                     //!< 変形 左上
    PointTR = 4,                     //!< 変形 右上
    PointBL = 5,                     //!< 変形 左下
    PointBR = 6,                     //!< 変形 右下
  }
  public enum SignScaleType {        //!< anchor passed to SetupSign (typeAnchor)
    Non     = 0,                     //!< top left
  }
  public int Scale;                  //!< 相対スケール
  public int TypeAnchor;             //!< アンカータイプ
  public int PosX;                   //!< アンカー相対X
  public int PosY;                   //!< アンカー相対Y
  public int Rotation;               //!< 回転
  public int Wight;                  //!< 合成比

  private CoreBitmapLayer LayerCanvas;    //!< キャンバス
  private CoreRect RectCanvas;            //!< キャンバスの矩形
  private double SizeCanvas;              //!< キャンバスのサイズ
  private CoreBitmapLayer LayerSign;      //!< シグネチャ
  public CoreRect RectSign;               //!< シグネチャの矩形
  private double Fx1;                //!< 描画位置の浮動小数点
  private double Fy1;                //!< 描画位置の浮動小数点
  private double Fx2;                //!< 描画位置の浮動小数点
  private double Fy2;                //!< 描画位置の浮動小数点

  private PictureBox   PictureCanvas;     //!< UI用の矩形
  private bool         IsLButtonDown;     //!< マウス左ボタン
  public MouseOpType  MouseOP;           //!< マウス操作状態
  private Point        MouseOrgPoint;    //!< マウスの位置


  public CoreSignatureDraw(){
    LayerSign = new CoreBitmapLayer(ColorType.GrayAlpha);
    RectSign = new CoreRect();
    RectCanvas = new CoreRect();
  }

  //! 署名のセットアップ
  public void SetupSign(CoreBitmapLayer layerSign, int scale=1000, int typeAnchor=0, int posX=100, int posY=100, int rotation=0, int wight=256){

    //シグネチャ
    LayerSign.Setup(layerSign);

    //パラメータセット
    TypeAnchor = Math.Min(6, Math.Max(0, typeAnchor));
    Scale = Math.Min(10000, Math.Max(0, scale));
    PosX = Math.Min(10000, Math.Max(0, posX));
    PosY = Math.Min(10000, Math.Max(0, posY));
    Rotation = Math.Min(256, Math.Max(0, rotation));
    Wight = Math.Min(256, Math.Max(0, wight));

  }

  //! キャンバスのセットアップ
  public void SetupCanvas(CoreBitmapLayer layerCanvas, CoreRect rectCanvas=null){

    if (layerCanvas != null) {
      LayerCanvas = layerCanvas;
    }
    if (rectCanvas != null) {
      RectCanvas.Set(rectCanvas.x1, rectCanvas.y1, rectCanvas.x2, rectCanvas.y2);
    } else {
      RectCanvas.Set(0, 0, LayerCanvas.SizeX, LayerCanvas.SizeY);
    }
    SizeCanvas = Math.Sqrt((double)RectCanvas.Width()*(double)RectCanvas.Width()+(double)RectCanvas.Height()*(double)RectCanvas.Height());

    SpecToPoint();

  }

  //! UI付きキャンバスのセットアップ
  public void SetupUI(PictureBox pictureCanvas, CoreRect rectMonitor){

    PictureCanvas = pictureCanvas;
    SetupCanvas(null, rectMonitor);
    DrawUI();
    IsLButtonDown = false;
    MouseOP = MouseOpType.Nop;

  }

  //! 相対スケールからマイスポイント
  public void SpecToPoint(){

    //サイズ
    double ds = Math.Sqrt((double)LayerSign.SizeX*(double)LayerSign.SizeX+(double)LayerSign.SizeY*(double)LayerSign.SizeY);
    ds = Math.Max(1, ds);

    double k, dw, dh;

    k = SizeCanvas*Scale/10000;
    dw = k*LayerSign.SizeX/ds;
    dh = k*LayerSign.SizeY/ds;

    //パラメータ
    double x1 = SizeCanvas*PosX/10000;
    double y1 = SizeCanvas*PosY/10000;

    switch (TypeAnchor) {
      case 0:   //左上
        Fx2 = RectCanvas.Width()-x1;
        Fy1 = y1;
        Fx1 = Fx2-dw;
        Fy2 = Fy1+dh;
        break;
      case 1:   //中上
        Fx1 = (RectCanvas.Width()-dw)*0.5;
        Fy1 = y1;
        Fx2 = Fx1+dw;
        Fy2 = Fy1+dh;
        break;
      case 2:   //右上
        Fx1 = x1;
        Fy1 = y1;
        Fx2 = Fx1+dw;
        Fy2 = Fy1+dh;
        break;
      case 3:   //左下
        Fx2 = RectCanvas.Width()-x1;
        Fy2 = RectCanvas.Height()-y1;
        Fx1 = Fx2-dw;
        Fy1 = Fy2-dh;
        break;
      case 4:   //中下
        Fx1 = (RectCanvas.Width()-dw)*0.5;
        Fy2 = RectCanvas.Height()-y1;
        Fx2 = Fx1+dw;
        Fy1 = Fy2-dh;
        break;
      case 5:   //右下
        Fx1 = x1;
        Fy2 = RectCanvas.Height()-y1;
        Fx2 = Fx1+dw;
        Fy1 = Fy2-dh;
        break;
      case 6:   //重心
        Fx1 = (RectCanvas.Width()-dw)*PosX/10000;
        Fy1 = (RectCanvas.Height()-dh)*PosY/10000;
        Fx2 = Fx1+dw;
        Fy2 = Fy1+dh;
        break;
      default:
        Fx1 = x1;
        Fy1 = y1;
        Fx2 = Fx1+dw;
        Fy2 = Fy1+dh;
        break;
    }
    RectSign.Set(RectCanvas.x1+(int)Fx1,RectCanvas.y1+(int)Fy1,RectCanvas.x1+(int)Fx2,RectCanvas.y1+(int)Fy2);

  }

  //マイスポイントから相対スケール
  public void PointToSpec(){

    double ds = Math.Sqrt((Fx2-Fx1)*(Fx2-Fx1)+(Fy2-Fy1)*(Fy2-Fy1));
    SizeCanvas = Math.Max(1, SizeCanvas);

    Scale = (int)(10000*ds/SizeCanvas);

    int dcx = Math.Abs((int)(Fx1+Fx2)/2-RectCanvas.Width()/2)*5;

    if (Fy1 < RectCanvas.Height()-Fy2){
      PosY = (int)(10000*Fy1/SizeCanvas);

      if (Fx1 > RectCanvas.Width()-Fx2){
        TypeAnchor = 0;
        PosX = (int)(10000*(RectCanvas.Width()-Fx2)/SizeCanvas);
      }else{
        TypeAnchor = 2;
        PosX = (int)(10000*Fx1/SizeCanvas);
      }

      if (dcx < (int)Fx1 && dcx < RectCanvas.Width()-(int)Fx2){
        TypeAnchor = 1;
      }
    }else{
      PosY = (int)(10000*(RectCanvas.Height()-Fy2)/SizeCanvas);

      if (Fx1 > RectCanvas.Width()-Fx2){
        TypeAnchor = 3;
        PosX = (int)(10000*(RectCanvas.Width()-Fx2)/SizeCanvas);
      }else{
        TypeAnchor = 5;
        PosX = (int)(10000*Fx1/SizeCanvas);
      }

      if (dcx < (int)Fx1 && dcx < RectCanvas.Width()-(int)Fx2){
        TypeAnchor = 4;
      }
    }

  }

  //! シグネチャの描画
  public void Draw(){
    LayerCanvas.Overlay(LayerSign, RectSign, null, Wight);
  }

  //! ユーザーインターフェイスの描画
  public void DrawUI(){
    Graphics  graph = PictureCanvas.CreateGraphics();

    PictureCanvas.Refresh();

    int x1 = RectSign.x1;
    int y1 = PictureCanvas.Height-RectSign.y2;
    int x2 = RectSign.x2;
    int y2 = PictureCanvas.Height-RectSign.y1;

#if _DEBUG_DRAW
    Pen myPen = new Pen(System.Drawing.Color.White, 1);
    graph.DrawLine(myPen, x1, y1, x2, y1);
    graph.DrawLine(myPen, x2, y1, x2, y2);
    graph.DrawLine(myPen, x2, y2, x1, y2);
    graph.DrawLine(myPen, x1, y2, x1, y1);
    myPen.Dispose();
#endif

    int size =7;
    int s2 = size/2;
    SolidBrush myBrush = new SolidBrush(System.Drawing.Color.White);
    graph.FillEllipse(myBrush, x1-s2, y1-s2, size, size);
    graph.FillEllipse(myBrush, x2-s2, y1-s2, size, size);
    graph.FillEllipse(myBrush, x1-s2, y2-s2, size, size);
    graph.FillEllipse(myBrush, x2-s2, y2-s2, size, size);
    myBrush.Dispose();

    graph.Dispose();
  }

  //! マウス左ボタン押下
  public bool MouseDown(){
    if (!IsLButtonDown) {
      IsLButtonDown = true;
      Point pointScreen = Cursor.Position;
      Point pointClient = PictureCanvas.PointToClient(pointScreen);
      pointClient.Y = PictureCanvas.Height - pointClient.Y;

      MouseOrgPoint = pointClient;
      return SetOpType(pointClient);
    }
    return false;

  }
  //! マウス左ボタン離し
  public bool MouseUp(){
    if (IsLButtonDown){
      IsLButtonDown = false;
      if (MouseOP != MouseOpType.Nop){
        PointToSpec();
        MouseOP = MouseOpType.Nop;
        return true;
      }
    }
    return false;
  }
  //! マウスの移動
  public bool MouseMove(){
    Point pointScreen = Cursor.Position;
    Point pointClient = PictureCanvas.PointToClient(pointScreen);
    pointClient.Y = PictureCanvas.Height-pointClient.Y;

    if (IsLButtonDown){
      if (MouseOP != MouseOpType.Nop && pointClient!=MouseOrgPoint){
        double dx = pointClient.X-MouseOrgPoint.X;
        double dy = pointClient.Y-MouseOrgPoint.Y;

        double dw = Fx2-Fx1;
        double dh = Fy2-Fy1;
        double cw = RectCanvas.Width();
        double ch = RectCanvas.Height();

        switch (MouseOP) {
          case MouseOpType.Move:
            Fx1 += dx;
            Fy1 += dy;
            Fx2 += dx;
            Fy2 += dy;
            break;
          case MouseOpType.PointTL:    //左上
            Fx1 += dx;
            SizeLimitFX1();
            dw = Fx2-Fx1;
            dh = dw*LayerSign.SizeY/LayerSign.SizeX;
            Fy1 = Fy2-dh ;
            break;
          case MouseOpType.PointTR:    //右上
            Fx2 += dx;
            SizeLimitFX2();
            dw = Fx2-Fx1;
            dh = dw*LayerSign.SizeY/LayerSign.SizeX;
            Fy1 = Fy2-dh;
            break;
          case MouseOpType.PointBL:    //左下
            Fx1 += dx;
            SizeLimitFX1();
            dw = Fx2-Fx1;
            dh = dw*LayerSign.SizeY/LayerSign.SizeX;
            Fy2 = Fy1+dh;
            break;
          case MouseOpType.PointBR:    //右下
            Fx2 += dx;
            SizeLimitFX2();
            dw = Fx2-Fx1;
            dh = dw*LayerSign.SizeY/LayerSign.SizeX;
            Fy2 = Fy1+dh;
            break;
        }

        if (Fx1 < 0){
          Fx1 = 0;
          Fx2 = dw;
        }
        if (Fx2 > cw){
          Fx2 = cw;
          Fx1 = cw-dw;
        }
        if (Fy1 < 0){
          Fy1 = 0;
          Fy2 = dh;
        }
        if (Fy2 > ch){
          Fy2 = ch;
          Fy1 = ch-dh;
        }

        RectSign.Set(RectCanvas.x1+(int)Fx1, RectCanvas.y1+(int)Fy1, RectCanvas.x1+(int)Fx2, RectCanvas.y1+(int)Fy2);

        MouseOrgPoint = pointClient;

        DrawUI();
        return true;
      }
    }else{
      SetOpType(pointClient);
    }

    return false;

  }

  //サイズ限界
  private void SizeLimitFX1(){

    double dw = Fx2-Fx1;
    double cw = RectCanvas.Width();
    double nw = 50;

    if (dw < nw){
      dw = nw;
      Fx1 = Fx2-dw;
    }
    if (dw > cw){
      dw = cw;
      Fx1 = Fx2-dw;
    }

  }
  private void SizeLimitFX2(){

    double dw = Fx2-Fx1;
    double cw = RectCanvas.Width();
    double nw = 50;

    if (dw < nw){
      dw = nw;
      Fx2 = Fx1+dw;
    }
    if (dw > cw){
      dw = cw;
      Fx2 = Fx1+dw;
    }

  }


  //操作の種類の設定
  private bool SetOpType(Point cp){

    if (Math.Abs(cp.X-RectSign.x1)<5 && Math.Abs(cp.Y-RectSign.y1)<5){  //左上
      PictureCanvas.Cursor = Cursors.SizeNESW;
      MouseOP = MouseOpType.PointTL;
      return true;
    }
    if (Math.Abs(cp.X-RectSign.x1)<5 && Math.Abs(cp.Y-RectSign.y2)<5){  //左下
      PictureCanvas.Cursor = Cursors.SizeNWSE;
      MouseOP = MouseOpType.PointBL;
      return true;
    }
    if (Math.Abs(cp.X-RectSign.x2)<5 && Math.Abs(cp.Y-RectSign.y1)<5){  //右上
      PictureCanvas.Cursor = Cursors.SizeNWSE;
      MouseOP = MouseOpType.PointTR;
      return true;
    }
    if (Math.Abs(cp.X-RectSign.x2)<5 && Math.Abs(cp.Y-RectSign.y2)<5){  //右下
      PictureCanvas.Cursor = Cursors.SizeNESW;
      MouseOP = MouseOpType.PointBR;
      return true;
    }
    if (RectSign.In(cp.X,cp.Y)){    //内部
      PictureCanvas.Cursor = Cursors.SizeAll;
      MouseOP = MouseOpType.Move;
      return true;
    }
    if (RectCanvas.In(cp.X,cp.Y)){    //内部
      PictureCanvas.Cursor = Cursors.Default;
      MouseOP = MouseOpType.Nop;
    }else{
      PictureCanvas.Cursor = Cursors.Hand;
      MouseOP = MouseOpType.Out;
    }

    return false;
  }

  //! 背景画像の取出し
  public System.Drawing.Bitmap GetBackgroundImage(int sizeX, int sizeY){
    CoreRect rectOrg = new CoreRect(RectCanvas);
    SetupCanvas(null,null);
    System.Drawing.Bitmap bmpBack = new System.Drawing.Bitmap(sizeX, sizeY);
    System.Drawing.Bitmap bmpBase = new System.Drawing.Bitmap(RectSign.Width(), RectSign.Height());

    CoreBitmapLayerDT.Output(LayerCanvas, bmpBase, null, 0, 0, RectSign, true);

    Graphics   pGraph;
    pGraph =   Graphics.FromImage(bmpBack);
    pGraph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
    pGraph.DrawImage(bmpBase, 0, 0, sizeX, sizeY);

    bmpBase.Dispose();
    pGraph.Dispose();
    
    SetupCanvas(null,rectOrg);

    return bmpBack;
  }

}
}
