using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Geometric;

namespace BRANENO.Lib.Polygon {
//
// パラメータ
//
public class CorePolygonParam {
  public CoreBitmapLayer  Bitmap;      //!< ビットマップのポイント
  public int         NumberOfPoint; //!< ポイントの数
  public bool        IsScaled;   //!< ポイントがスケーリングされている
  public CorePointSt[] PolygonData; //!< ポリゴンの頂点
  public int         OffsetData; //!< ポリゴンデータへのオフセット
  public int         MoveX;      //!< X方向への移動量
  public int         MoveY;      //!< Y方向への移動量
  public int         IndexLayerRGB = -1;  //!< RGBレイヤーのインデックス
  public int         IndexLayerAlpha = -1;//!< αレイヤーのインデックス
  public int         ColorR;     //!< 赤
  public int         ColorG;     //!< 緑
  public int         ColorB;     //!< 青
  public int         AjagScale = 1;     //!< ジャギーの尺度
  public int         ColorA = 255;      //!< アルファの尺度 255:不透明 0:透明
  public int         Code;       //!< ビットマップのコードを書き変える場合
  public int         Bold;       //!< 線の太さが1以上の時太くする
}
}
